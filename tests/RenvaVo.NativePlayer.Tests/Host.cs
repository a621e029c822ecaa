/*
 * Plays the host app for the tests. The constructor writes a request file with one stream for each
 * URL. Start runs the built player under mono with redirected streams and queues every output line
 * in Messages. Without Start, SendLine queues lines in Commands instead. Input and Output then
 * stand in for the console of a player that runs in this process. WaitFor takes messages from
 * Messages in order and discards each one that does not match.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace RenvaVo.NativePlayer.Tests;

// Plays the host app: writes a request of test clips, sends commands and reads the player's messages.
internal sealed class Host : IDisposable
{
    /// <summary>
    /// The folder is created when the type initializes. The clips in it are reused across runs.
    /// </summary>
    private static readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "renvavo-tests")).FullName;
    /// <summary>
    /// Missing points to a file that is never created, so that view can never load.
    /// </summary>
    public static readonly string Long = Clip(30), Short = Clip(2), Missing = new Uri(Path.Combine(Folder, "missing.mp4")).AbsoluteUri;
    public readonly BlockingCollection<string?> Commands = new();
    public readonly BlockingCollection<string> Messages = new();
    public readonly string Request = Path.Combine(Folder, Guid.NewGuid() + ".json");
    public Process? Process;

    public Host(params string[] urls) =>
        File.WriteAllText(Request, JsonSerializer.Serialize(new { streams = urls.Select((url, i) => new { title = $"View {i + 1}", url }) }));

    public Host Start()
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "RenvaVo.NativePlayer.exe");
        // Standard error is redirected and drained by BeginErrorReadLine, so a full pipe cannot
        // block the child.
        var start = new ProcessStartInfo("mono", $"\"{exe}\" \"{Request}\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.EnvironmentVariables["RENVAVO_NATIVE_HIDDEN"] = "1";
        Process = Process.Start(start)!;
        Process.OutputDataReceived += (_, e) => { if (e.Data != null) Messages.Add(e.Data); };
        Process.BeginOutputReadLine();
        Process.BeginErrorReadLine();
        return this;
    }

    public void Send(string action, int value = 0) => SendLine($"{{\"action\":\"{action}\",\"value\":{value}}}");

    // null ends the player's standard input.
    public void SendLine(string? line)
    {
        // With no process, a null line reaches Input.ReadLine, which hands it back as end of
        // input.
        if (Process == null) Commands.Add(line);
        else if (line == null) Process.StandardInput.Close();
        else { Process.StandardInput.WriteLine(line); Process.StandardInput.Flush(); }
    }

    // Waits for a message whose fields have these values, as JSON: WaitFor("paused", "true", "playingViews", "0").
    public JsonElement WaitFor(params string[] fields) =>
        WaitFor(m => Enumerable.Range(0, fields.Length / 2).All(i => m.TryGetProperty(fields[2 * i], out var v) && v.GetRawText() == fields[2 * i + 1]));

    /// <summary>
    /// Each message taken is consumed, so a later WaitFor sees only newer ones. The 60-second limit
    /// is checked before each wait, so the total can exceed it by up to one wait.
    /// </summary>
    public JsonElement WaitFor(Func<JsonElement, bool> condition)
    {
        var clock = Stopwatch.StartNew();
        var last = "";
        while (clock.Elapsed.TotalSeconds < 60 && Messages.TryTake(out var line, TimeSpan.FromSeconds(60)))
        {
            // last keeps the latest line for the timeout message.
            var message = JsonDocument.Parse(last = line).RootElement;
            if (condition(message)) return message;
        }
        throw new TimeoutException("no such message; the last: " + last);
    }

    public void Dispose()
    {
        if (Process is { HasExited: false }) Process.Kill();
    }

    private static string Clip(int seconds)
    {
        var path = Path.Combine(Folder, $"clip{seconds}.mp4");
        // Generated only when the file is absent: a test-pattern video with a sine tone, encoded
        // as H.264 and AAC.
        if (!File.Exists(path))
            Process.Start(new ProcessStartInfo("ffmpeg", $"-loglevel error -y -f lavfi -i testsrc=size=320x240:rate=25 -f lavfi -i sine -t {seconds} -c:v libx264 -pix_fmt yuv420p -c:a aac \"{path}\"") { UseShellExecute = false })!.WaitForExit();
        return new Uri(path).AbsoluteUri;
    }

    // Standard input and output of a player that runs in this process.
    public sealed class Input(BlockingCollection<string?> lines) : TextReader
    {
        /// <summary>
        /// Take blocks until a line arrives. A queued null ends the player's input.
        /// </summary>
        public override string? ReadLine() => lines.Take();
    }

    public sealed class Output(BlockingCollection<string> lines) : TextWriter
    {
        public override Encoding Encoding => Encoding.UTF8;
        /// <summary>
        /// The player's Console.Out.WriteLine lands here as one message.
        /// </summary>
        public override void WriteLine(string? value) => lines.Add(value!);
    }
}

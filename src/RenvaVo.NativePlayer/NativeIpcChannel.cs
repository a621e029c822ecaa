/*
 * A background thread, started by the constructor, reads standard input one line at a time and
 * queues each line as a command, which the caller takes with TryDequeueCommand. A line that is not
 * valid JSON is dropped. When input ends, Disconnected turns true. Send writes each message as one
 * JSON line, under a lock so that lines from different threads never interleave.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading;
using App.Strings;

namespace RenvaVo.NativePlayer;

/// <summary>
/// JsonSerializerDefaults.Web matches fields case-insensitively. A field that is missing leaves
/// Action null or Value 0.
/// </summary>
internal sealed class NativeIpcCommand
{
    public string? Action { get; set; }
    public double Value { get; set; }
}

// The link to the host app: commands come in on standard input and messages go out on standard output, one JSON object a line.
internal sealed class NativeIpcChannel
{
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private readonly ConcurrentQueue<NativeIpcCommand?> commands = new();
    private readonly object writing = new();
    /// <summary>
    /// Volatile, so the polling thread sees the reader thread's write.
    /// </summary>
    private volatile bool disconnected;

    /// <summary>
    /// A background thread, so that blocking on ReadLine never keeps the process alive.
    /// </summary>
    public NativeIpcChannel() => new Thread(Read) { IsBackground = true }.Start();

    public bool Disconnected => disconnected;

    public bool TryDequeueCommand(out NativeIpcCommand? command) => commands.TryDequeue(out command);

    public void Send(string type, Dictionary<string, object> fields)
    {
        // The type goes in first, so a field with the same key overwrites it.
        var message = new Dictionary<string, object> { [StringTable.Text024()] = type };
        foreach (var field in fields) message[field.Key] = field.Value;
        lock (writing)
        {
            Console.Out.WriteLine(JsonSerializer.Serialize(message));
            Console.Out.Flush();
        }
    }

    private void Read()
    {
        string? line;
        while ((line = Console.In.ReadLine()) != null)
        {
            // The text "null" deserializes to null and is queued as a null command.
            try { commands.Enqueue(JsonSerializer.Deserialize<NativeIpcCommand>(line, Json)); }
            catch (JsonException) { }
        }
        disconnected = true;
    }
}

/*
 * Each test starts the player on test clips through Host, sends commands and waits for a message
 * whose fields match. WaitFor's TimeoutException fails a test when no such message comes. Most
 * tests run the built program as a separate mono process. The reload test runs Program.Main on a
 * thread in this process so that it can click a button on the player's form.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace RenvaVo.NativePlayer.Tests;

// Each job through the built program, driven as its host app drives it.
public class PlayerTests
{
    [Fact]
    public void EveryStreamLoadsAndPlays()
    {
        using var host = new Host(Host.Long, Host.Long, Host.Long, Host.Long).Start();
        host.WaitFor("streams", "4", "playingViews", "4");
    }

    [Fact]
    public void AudioCommandChoosesTheAudibleViewAndClampsPastTheLast()
    {
        using var host = new Host(Host.Long, Host.Long).Start();
        // There are two views, so index 9 lies past the last one and should clamp to 1.
        host.Send("audio", 9);
        host.WaitFor("audible", "1", "heardViews", "1");
        host.Send("audio", 0);
        host.WaitFor("audible", "0");
    }

    [Fact]
    public void FocusShowsTheAudibleViewAndReturnsToTheGrid()
    {
        using var host = new Host(Host.Long, Host.Long).Start();
        host.Send("audio", 1);
        // Focus shows the audible view, set to 1 above. Focus 0 returns to the grid, which is
        // reported as -1.
        host.Send("focus", 1);
        host.WaitFor("focused", "1");
        host.Send("focus", 0);
        host.WaitFor("focused", "-1");
    }

    [Fact]
    public void PausePlayAndToggleActOnAllViews()
    {
        using var host = new Host(Host.Long, Host.Long).Start();
        host.WaitFor("playingViews", "2");
        // An invalid line must be ignored, and the commands after it still act.
        host.SendLine("not a command");
        host.Send("pause");
        host.WaitFor("paused", "true", "playingViews", "0");
        host.Send("play");
        host.WaitFor("paused", "false", "playingViews", "2");
        host.Send("togglePause");
        host.WaitFor("paused", "true");
    }

    [Fact]
    public void VolumeZeroMutesAndMuteToggles()
    {
        using var host = new Host(Host.Long, Host.Long).Start();
        host.Send("volume", 40);
        host.WaitFor("volume", "40", "playerVolume", "40");
        // Volume 0 counts as muting, and toggleMute then unmutes.
        host.Send("volume", 0);
        host.WaitFor("muted", "true", "playerMuted", "true");
        host.Send("toggleMute");
        host.WaitFor("muted", "false", "playerMuted", "false");
    }

    [Fact]
    public void DeniedViewStopsAndIsReported()
    {
        using var host = new Host(Host.Long, Host.Long).Start();
        host.WaitFor("playingViews", "2");
        host.Send("denyView", 1);
        // denied holds one flag per view, compared as raw JSON.
        host.WaitFor("denied", "[false,true]", "playingViews", "1");
    }

    [Fact]
    public void EndedAndUnplayableViewsAreReloadedByThemselves()
    {
        using var host = new Host(Host.Short, Host.Missing).Start();
        // The short clip ends after two seconds and the missing file never loads, so both views
        // must be retried by themselves.
        host.WaitFor(m => Attempts(m, 0) >= 1 && Attempts(m, 1) >= 2);
    }

    [Theory]
    [InlineData("{\"action\":\"close\"}")]
    [InlineData(null)]
    public void CloseCommandOrEndOfInputClosesThePlayer(string? line)
    {
        using var host = new Host(Host.Long, Host.Long).Start();
        host.WaitFor("playingViews", "2");
        host.SendLine(line);
        host.WaitFor("type", "\"closed\"");
        Assert.True(host.Process!.WaitForExit(20000));
    }

    [Fact]
    public void ReloadButtonGivesTheViewANewBudget()
    {
        using var host = new Host(Host.Missing, Host.Missing);
        // Console streams are process-wide, so they are saved here and restored in finally.
        var (input, output) = (Console.In, Console.Out);
        Console.SetIn(new Host.Input(host.Commands));
        Console.SetOut(new Host.Output(host.Messages));
        Environment.SetEnvironmentVariable("RENVAVO_NATIVE_HIDDEN", "1");
        // Main blocks until the player closes, so it runs on its own thread and reads
        // host.Commands.
        var main = new Thread(() => Program.Main([host.Request]));
        main.Start();
        try
        {
            host.WaitFor(m => Attempts(m, 0) >= 1);
            Thread.Sleep(1000); // the reload that the attempt started is over
            var form = Application.OpenForms[0];
            // The click must run on the form's UI thread, so it goes through Invoke.
            form.Invoke(() => Buttons(form).First(button => button.Text == "Reload").PerformClick());
            // The reload resets view 0's budget to 0, while view 1 goes on retrying.
            host.WaitFor(m => Attempts(m, 0) == 0 && Attempts(m, 1) >= 1);
            host.Send("close");
            Assert.True(main.Join(20000));
        }
        finally
        {
            Console.SetIn(input);
            Console.SetOut(output);
        }
    }

    private static int Attempts(JsonElement state, int view) => state.GetProperty("attempts")[view].GetInt32();

    /// <summary>
    /// Searches recursively: buttons in nested controls come first, then the direct ones.
    /// </summary>
    private static Button[] Buttons(Control control) => control.Controls.Cast<Control>().SelectMany(Buttons).Concat(control.Controls.OfType<Button>()).ToArray();
}

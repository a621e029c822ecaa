/*
 * Reads a JSON playback request from the file named by the first argument, runs the multiview
 * form, then waits for its teardown.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;
using LibVLCSharp.Shared;
using MultiviewPlayer;

namespace RenvaVo.NativePlayer;

internal static class Program
{
    [STAThread]
    internal static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Core.Initialize();
        var request = JsonSerializer.Deserialize<PlaybackRequest>(File.ReadAllText(args[0]), NativeIpcChannel.Json)!;
        var form = new MultiviewForm(request, new NativeIpcChannel());
        Application.Run(form);
        // Blocks until the form's players and engine are disposed, after the message loop has
        // ended.
        form.Released.Wait();
    }
}

// Stand-in for LibVLCSharp.WinForms' VideoView, which NuGet does not serve here: a plain control
// that hands its native window to its MediaPlayer, so that LibVLC draws the video into it.
using System;
using System.Windows.Forms;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WinForms;

public class VideoView : Control
{
    private static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
    private MediaPlayer? mediaPlayer;

    public MediaPlayer? MediaPlayer
    {
        get => mediaPlayer;
        set
        {
            if (mediaPlayer == value) return;
            Attach(IntPtr.Zero);
            mediaPlayer = value;
            if (IsHandleCreated) Attach(Handle);
        }
    }

    protected override void OnHandleCreated(EventArgs e)
    {
        base.OnHandleCreated(e);
        Attach(Handle);
    }

    private void Attach(IntPtr window)
    {
        if (mediaPlayer == null) return;
        if (Windows) mediaPlayer.Hwnd = window;
        else mediaPlayer.XWindow = (uint)window;
    }
}

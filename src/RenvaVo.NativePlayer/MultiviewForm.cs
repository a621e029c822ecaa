/*
 * Plays several LibVLC streams side by side in a two-column grid, each cell with its own player,
 * status label and audio, focus and reload buttons, driven by local input and by commands read
 * from a NativeIpcChannel. The constructor builds the layout, but loading starts only once the
 * form is shown. After that, a 300 ms UI timer drains commands, keeps at most one stream audible,
 * feeds playback samples to a per-slot RetryPolicy to restart failing streams, and reports state
 * back over the channel. All per-slot lists share one index, so slot i means the same stream in
 * each. Closing stops the timer and hands teardown to the Released task.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Strings;
using LibVLCSharp.Shared;
using LibVLCSharp.WinForms;
using RenvaVo.NativePlayer;

namespace MultiviewPlayer;

/// <summary>
/// Sets process-wide WinForms options, which only take effect if called before the first window is
/// created, as Program does.
/// </summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}

internal sealed class MultiviewForm : Form
{
    private readonly NativeIpcChannel channel;
    private readonly LibVLC engine;
    private readonly TableLayoutPanel grid = new() { Dock = DockStyle.Fill, BackColor = Color.Black, ColumnCount = 2, RowCount = 2 };
    private readonly List<MediaPlayer> players = new();
    private readonly List<VideoView> videos = new();
    private readonly List<Panel> cells = new();
    private readonly List<Label> statuses = new();
    private readonly List<Button> audioButtons = new();
    /// <summary>
    /// Holds the latest background load or stop task per slot; reload and Pulse start nothing new
    /// until it has completed.
    /// </summary>
    private readonly List<Task> loads = new();
    private readonly List<RetryPolicy> recovery = new();
    private readonly List<string> streamUrls = new();
    /// <summary>
    /// Set by DenyView and never cleared; a denied slot is skipped by loads, status updates,
    /// pausing and retries.
    /// </summary>
    private readonly List<bool> deniedViews = new();
    private readonly Button pauseButton;
    private readonly System.Windows.Forms.Timer pulse = new() { Interval = 300 };
    private readonly Label summary = new() { Dock = DockStyle.Fill, ForeColor = Color.White, TextAlign = ContentAlignment.MiddleLeft };
    /// <summary>
    /// Volatile because load tasks on thread-pool threads read it to stop work once the form is
    /// closing.
    /// </summary>
    private volatile bool closing;
    /// <summary>
    /// Index of the only slot allowed to produce sound.
    /// </summary>
    private int audible;
    /// <summary>
    /// The slot shown full-grid, or -1 when all cells are visible.
    /// </summary>
    private int focused = -1;
    private bool paused;
    /// <summary>
    /// Volume and mute wanted for the audible slot; ApplyLeaderAudio pushes them onto whichever
    /// player leads.
    /// </summary>
    private int desiredVolume = 85;
    private bool desiredMuted;
    /// <summary>
    /// Completes when every player and the engine have been disposed; stays completed until the
    /// form starts closing.
    /// </summary>
    internal Task Released { get; private set; } = Task.CompletedTask;

    public MultiviewForm(PlaybackRequest request, NativeIpcChannel ipc)
    {
        engine = new LibVLC([StringTable.Text000(), StringTable.Text001(), StringTable.Text002(), StringTable.Text003()]);
        channel = ipc;
        Text = StringTable.Text004();
        BackColor = Color.FromArgb(17, 19, 32);
        ForeColor = Color.White;
        Font = new Font(StringTable.Text005(), 11);
        MinimumSize = new Size(800, 560);
        Size = new Size(1280, 800);
        StartPosition = FormStartPosition.CenterScreen;
        KeyPreview = true;
        if (Environment.GetEnvironmentVariable(StringTable.Text006()) == StringTable.Text007()) { ShowInTaskbar = false; Opacity = 0; }

        var controls = new TableLayoutPanel
        {
            Dock = DockStyle.Top, Height = 60, ColumnCount = 3, Padding = new Padding(10)
        };
        controls.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100)); controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120)); controls.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 140));
        controls.Controls.Add(summary, 0, 0);
        pauseButton = ActionButton(StringTable.Text008()); pauseButton.Click += (_, _) => Paused(!paused); controls.Controls.Add(pauseButton, 1, 0);
        var closeButton = ActionButton(StringTable.Text009()); closeButton.Click += (_, _) => Close(); controls.Controls.Add(closeButton, 2, 0);
        Controls.Add(grid); Controls.Add(controls);

        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50)); grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50)); grid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        for (var i = 0; i < request.Streams.Length; i++)
        {
            var slot = i; var stream = request.Streams[i];
            // Only the first stream starts with sound; the rest begin muted at volume 0 so no two
            // streams are heard together before ApplyLeaderAudio runs.
            var player = new MediaPlayer(engine) { Mute = i != 0, Volume = i == 0 ? desiredVolume : 0, EnableMouseInput = false, EnableKeyInput = false };
            players.Add(player);
            var cell = new Panel { Dock = DockStyle.Fill, BackColor = Color.FromArgb(32, 35, 50), Padding = new Padding(3), Margin = new Padding(4) };
            var video = new VideoView { Dock = DockStyle.Fill, BackColor = Color.Black, MediaPlayer = player }; videos.Add(video);
            var row = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 44, WrapContents = false };
            var audio = ActionButton($"{StringTable.Text010()}{i + 1}"); audio.Click += (_, _) => Audio(slot); audioButtons.Add(audio);
            var focus = ActionButton(StringTable.Text011()); focus.Click += (_, _) => Focus(focused == slot ? -1 : slot);
            // Ignored while a load is still running, while paused or when the slot is denied;
            // otherwise the retry policy is reset so a manual reload starts with a fresh count.
            var reload = ActionButton(StringTable.Text012()); reload.Click += (_, _) => { if (!loads[slot].IsCompleted || paused || deniedViews[slot]) return; recovery[slot].Reset(DateTime.UtcNow); loads[slot] = LoadStream(slot, stream.Url); };
            row.Controls.AddRange(new Control[] { audio, focus, reload });
            var title = new Label { Dock = DockStyle.Top, Height = 48, Text = stream.Title + StringTable.Text013(), AutoEllipsis = true, Padding = new Padding(8), ForeColor = Color.White };
            statuses.Add(title);
            // LibVLC raises these events on its own threads, so Status and Recover marshal back to
            // the UI thread.
            player.Playing += (_, _) => Status(slot, stream.Title, true);
            player.EncounteredError += (_, _) => Recover(slot);
            player.EndReached += (_, _) => Recover(slot);
            cell.Controls.Add(video); cell.Controls.Add(row); cell.Controls.Add(title);
            // Column is i % 2 and row is i / 2, so slots 0 to 3 land at (0,0), (1,0), (0,1) and
            // (1,1).
            cells.Add(cell); grid.Controls.Add(cell, i % 2, i / 2);
            loads.Add(Task.CompletedTask);
            recovery.Add(new RetryPolicy());
            streamUrls.Add(stream.Url);
            deniedViews.Add(false);
        }
        // With two streams the first row takes the whole height and the empty second row
        // collapses, so both cells sit side by side.
        if (request.Streams.Length == 2) { grid.RowStyles[0].Height = 100; grid.RowStyles[1].Height = 0; }

        // Loading waits for Shown so the window handle exists and the BeginInvoke calls in Status
        // and Recover can reach the UI thread.
        Shown += (_, _) => { Audio(0); for (var i = 0; i < players.Count; i++) loads[i] = LoadStream(i, request.Streams[i].Url); pulse.Start(); };
        pulse.Tick += (_, _) => Pulse();
        // Escape first leaves focus mode and closes only when nothing is focused. Keys 1 to 4 map
        // to slots 0 to 3, clamped to the last player, so with two streams pressing 4 selects slot
        // 1.
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) { if (focused >= 0) Focus(-1); else Close(); e.Handled = true; } if (e.KeyCode is >= Keys.D1 and <= Keys.D4) Audio(Math.Min(e.KeyCode - Keys.D1, players.Count - 1)); };
        FormClosing += OnClosing;
    }

    private static Button ActionButton(string text) => new() { Text = text, AutoSize = true, Height = 36, BackColor = Color.FromArgb(75, 54, 161), ForeColor = Color.White, FlatStyle = FlatStyle.Flat, TabStop = true };

    /// <summary>
    /// Resets the slot's retry window on the UI thread, then creates and plays the media on a
    /// thread-pool thread. The closing and denied checks are repeated between steps because either
    /// can change while the media is built or the old stream stops. A stream started while paused
    /// is paused at once. Any exception, such as a URL that new Uri rejects, becomes a status
    /// message.
    /// </summary>
    private Task LoadStream(int slot, string url)
    {
        recovery[slot].ResetWindow(DateTime.UtcNow);
        statuses[slot].Text = StringTable.Text014();
        return Task.Run(() =>
        {
            if (closing) return;
            try
            {
                using var media = new Media(engine, new Uri(url));
                media.AddOption(StringTable.Text114());
                media.AddOption(StringTable.Text115());
                media.AddOption(StringTable.Text116());
                media.AddOption(StringTable.Text117());
                media.AddOption(StringTable.Text118());
                if (closing || deniedViews[slot]) return;
                players[slot].Stop();
                if (closing || deniedViews[slot]) return;
                players[slot].Play(media);
                if (paused) players[slot].SetPause(true);
            }
            catch { Status(slot, StringTable.Text119(), false); }
        });
    }

    private void Status(int slot, string text, bool started = false)
    {
        if (closing || !IsHandleCreated) return;
        // A started stream reapplies pause and leader audio, because a player that has just begun
        // can bring up its own audio track. InvalidOperationException is swallowed when the handle
        // is lost between the check and BeginInvoke.
        try { BeginInvoke(() => { if (!closing && !deniedViews[slot]) { statuses[slot].Text = text; if (started && paused) players[slot].SetPause(true); if (started) ApplyLeaderAudio(); } }); }
        catch (InvalidOperationException) { }
    }

    /// <summary>
    /// Errors and end of stream both count as a failure; the restart decision is left to Pulse via
    /// TryAttemptRetry.
    /// </summary>
    private void Recover(int slot)
    {
        if (closing || !IsHandleCreated) return;
        try { BeginInvoke(() => { if (!closing && !deniedViews[slot]) { recovery[slot].RegisterFailure(DateTime.UtcNow); statuses[slot].Text = StringTable.Text120(); } }); }
        catch (InvalidOperationException) { }
    }

    private void DenyView(int slot)
    {
        if (deniedViews[slot]) return;
        deniedViews[slot] = true;
        statuses[slot].Text = StringTable.Text015();
        var pending = loads[slot];
        // The stop is chained after any pending load, so it cannot run before a Play still in
        // progress. Replacing loads[slot] makes IsCompleted checks wait for the stop too.
        loads[slot] = Task.Run(async () => { await pending; if (!closing) players[slot].Stop(); });
    }

    private void Paused(bool value)
    {
        paused = value;
        for (var i = 0; i < players.Count; i++)
        {
            // The sample is recorded for every slot, including ones that are loading or denied.
            recovery[i].RecordSample(DateTime.UtcNow, players[i].Time, true);
            // Slots still loading are skipped here; LoadStream reads the paused flag itself after
            // Play.
            if (loads[i].IsCompleted && !deniedViews[i]) players[i].SetPause(value);
        }
        pauseButton.Text = value ? StringTable.Text016() : StringTable.Text008();
    }

    private void Audio(int slot)
    {
        audible = slot; ApplyLeaderAudio();
        for (var i = 0; i < audioButtons.Count; i++) audioButtons[i].Text = i == slot ? $"{StringTable.Text010()}{i + 1}{StringTable.Text017()}" : $"{StringTable.Text010()}{i + 1}";
        summary.Text = $"{players.Count}{StringTable.Text018()}{slot + 1}{StringTable.Text019()}";
    }

    private void ApplyLeaderAudio()
    {
        for (var i = 0; i < players.Count; i++) if (i != audible)
        {
            // Every non-leader has its audio track disabled, is muted and has its volume set to 0.
            // Each value is written only when it differs, since this runs on every timer tick.
            if (players[i].AudioTrack >= 0) players[i].SetAudioTrack(-1);
            if (!players[i].Mute) players[i].Mute = true;
            if (players[i].Volume != 0) players[i].Volume = 0;
        }
        var leader = players[audible];
        if (leader.AudioTrack < 0)
        {
            // Picks the first track with a non-negative id; DefaultIfEmpty(-1) leaves the leader
            // unchanged when none exists yet.
            var track = leader.AudioTrackDescription.Where(t => t.Id >= 0).Select(t => t.Id).DefaultIfEmpty(-1).First();
            if (track >= 0) leader.SetAudioTrack(track);
        }
        if (leader.Volume != desiredVolume) leader.Volume = desiredVolume;
        if (leader.Mute != desiredMuted) leader.Mute = desiredMuted;
    }

    private void Focus(int slot)
    {
        focused = slot; grid.SuspendLayout();
        // Focusing a slot gives its cell a 2x2 span at (0,0) and hides the others; -1 restores
        // every cell to its grid position with a span of 1.
        for (var i = 0; i < cells.Count; i++) { cells[i].Visible = slot < 0 || slot == i; grid.SetCellPosition(cells[i], slot == i ? new TableLayoutPanelCellPosition(0, 0) : new TableLayoutPanelCellPosition(i % 2, i / 2)); grid.SetColumnSpan(cells[i], slot == i ? 2 : 1); grid.SetRowSpan(cells[i], slot == i ? 2 : 1); }
        // Putting the focused cell at child index 0 keeps it ahead of the hidden cells in the
        // grid's control order.
        if (slot >= 0) grid.Controls.SetChildIndex(cells[slot], 0);
        grid.ResumeLayout();
    }

    private void Pulse()
    {
        // A lost channel closes the form, which also stops this timer.
        if (channel.Disconnected) { Close(); return; }
        while (channel.TryDequeueCommand(out var command))
        {
            // A close command returns at once, so later queued commands are not processed.
            if (command?.Action == StringTable.Text054()) { Close(); return; }
            if (command?.Action == StringTable.Text064()) Audio(Math.Clamp((int)command.Value, 0, players.Count - 1));
            if (command?.Action == StringTable.Text065()) Focus(command.Value > 0 ? audible : -1);
            if (command?.Action == StringTable.Text056()) Paused(false);
            if (command?.Action == StringTable.Text055()) Paused(true);
            if (command?.Action == StringTable.Text058()) Paused(!paused);
            // A volume of 0 also sets the desired mute, so the status shows the stream as muted.
            if (command?.Action == StringTable.Text061()) { desiredVolume = Math.Clamp((int)command.Value, 0, 100); desiredMuted = desiredVolume == 0; }
            if (command?.Action == StringTable.Text062()) desiredMuted = !desiredMuted;
            if (command?.Action == StringTable.Text103()) DenyView(Math.Clamp((int)command.Value, 0, players.Count - 1));
        }
        ApplyLeaderAudio();

        for (var i = 0; i < players.Count; i++) if (loads[i].IsCompleted && !deniedViews[i])
        {
            using var media = players[i].Media;
            var statistics = media?.Statistics;
            // Summing time with the decoded video and audio counts yields a value that changes if
            // any of them advances, which the retry policy can use as a sign of progress.
            var position = players[i].Time + (statistics?.DecodedVideo ?? 0) + (statistics?.DecodedAudio ?? 0);
            recovery[i].RecordSample(DateTime.UtcNow, position, paused);
            // Slots the policy does not retry keep their current load; an exhausted policy only
            // changes the status text.
            if (!recovery[i].TryAttemptRetry(DateTime.UtcNow, paused, false)) { if (recovery[i].Exhausted) statuses[i].Text = StringTable.Text104(); continue; }
            loads[i] = LoadStream(i, streamUrls[i]);
        }

        channel.Send(StringTable.Text067(), new Dictionary<string, object>
        {
            [StringTable.Text105()] = true,
            [StringTable.Text106()] = players.Count,
            [StringTable.Text107()] = audible,
            [StringTable.Text070()] = desiredVolume,
            [StringTable.Text071()] = desiredMuted,
            [StringTable.Text108()] = paused,
            [StringTable.Text109()] = deniedViews.ToArray(),
            [StringTable.Text110()] = recovery.Select(state => state.Attempts).ToArray(),
            [StringTable.Text072()] = players[audible].Volume,
            [StringTable.Text073()] = players[audible].Mute,
            [StringTable.Text111()] = players.Count(player => player.AudioTrack >= 0 && !player.Mute && player.Volume > 0),
            [StringTable.Text112()] = players.Count(player => player.IsPlaying),
            [StringTable.Text113()] = focused,
            [StringTable.Text069()] = !paused && players.Any(player => player.IsPlaying),
            [StringTable.Text074()] = true,
            [StringTable.Text021()] = 0,
            [StringTable.Text022()] = 0,
            [StringTable.Text075()] = false
        });
    }

    private void OnClosing(object? sender, FormClosingEventArgs e)
    {
        // The guard makes later FormClosing events no-ops. The timer is stopped and disposed first
        // so no Pulse runs during teardown.
        if (closing) return; closing = true; pulse.Stop(); pulse.Dispose();
        // Views are detached from their players before the players are stopped and disposed.
        foreach (var view in videos) view.MediaPlayer = null;
        channel.Send(StringTable.Text020(), new Dictionary<string, object> { [StringTable.Text021()] = 0, [StringTable.Text022()] = 0, [StringTable.Text023()] = false });
        // Waits for every pending load or stop before stopping and disposing the players, and
        // disposes the engine last because every player and media was created from it.
        Released = Task.Run(async () => { await Task.WhenAll(loads); foreach (var player in players) { player.Stop(); player.Dispose(); } engine.Dispose(); });
    }
}

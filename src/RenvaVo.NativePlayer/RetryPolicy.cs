using System;

namespace RenvaVo.NativePlayer;

// When a view should be reloaded: after a reported failure, or when its progress has not moved for StallTimeout,
// at most Budget times, each at least Backoff after the one before.
internal sealed class RetryPolicy
{
    private static readonly TimeSpan StallTimeout = TimeSpan.FromSeconds(10);
    private static readonly TimeSpan Backoff = TimeSpan.FromSeconds(5);
    private const int Budget = 5;
    private DateTime healthyAt;
    /// <summary>
    /// Starting at MinValue means the first attempt is never held back by the backoff.
    /// </summary>
    private DateTime lastAttempt = DateTime.MinValue;
    /// <summary>
    /// The value -1 makes the first non-negative sample count as progress.
    /// </summary>
    private long lastPosition = -1;
    private bool failed;

    public int Attempts { get; private set; }
    public bool Exhausted { get; private set; }

    public void ResetWindow(DateTime now) => healthyAt = now;

    public void Reset(DateTime now)
    {
        Attempts = 0;
        Exhausted = false;
        failed = false;
        ResetWindow(now);
    }

    public void RegisterFailure(DateTime now) => failed = true;

    public void RecordSample(DateTime now, long position, bool paused)
    {
        if (paused || position != lastPosition) healthyAt = now;
        lastPosition = position;
    }

    public bool TryAttemptRetry(DateTime now, bool paused, bool seeking)
    {
        if (paused || seeking || Exhausted || (!failed && now - healthyAt < StallTimeout) || now - lastAttempt < Backoff) return false;
        // The budget is checked only when an attempt is otherwise due. Five attempts run, and the
        // sixth due one marks the policy exhausted.
        if (Attempts == Budget) { Exhausted = true; return false; }
        Attempts++;
        lastAttempt = now;
        // A retry clears the failure and restarts the stall window.
        failed = false;
        ResetWindow(now);
        return true;
    }
}

/*
 * Drives RetryPolicy with timestamps taken as offsets from a fixed start, so each result depends
 * only on the given times and not on the clock.
 */
using System;
using Xunit;

namespace RenvaVo.NativePlayer.Tests;

public class RetryPolicyTests
{
    private static readonly DateTime Start = new(2026, 1, 1);

    private static DateTime At(double seconds) => Start.AddSeconds(seconds);

    [Fact]
    public void FailureIsRetriedAtOnceThenOnlyAfterTheBackoff()
    {
        var policy = new RetryPolicy();
        policy.ResetWindow(Start);
        // There is no failure, and only 1 s has passed since the window opened, so there is no
        // retry.
        Assert.False(policy.TryAttemptRetry(At(1), false, false));
        policy.RegisterFailure(At(1));
        // No attempt has been made yet, so the failure is retried at once.
        Assert.True(policy.TryAttemptRetry(At(1), false, false));
        Assert.False(policy.TryAttemptRetry(At(2), false, false));
        policy.RegisterFailure(At(2));
        // Only 4 s have passed since the attempt at 1 s, under the 5 s backoff. At 6 s the gap is
        // exactly 5, so the retry goes ahead.
        Assert.False(policy.TryAttemptRetry(At(5), false, false));
        Assert.True(policy.TryAttemptRetry(At(6), false, false));
        Assert.Equal(2, policy.Attempts);
    }

    [Fact]
    public void ViewIsStalledOnlyWhenItsProgressStopsForTheTimeout()
    {
        var policy = new RetryPolicy();
        policy.ResetWindow(Start);
        policy.RecordSample(Start, 0, false);
        Assert.False(policy.TryAttemptRetry(At(9), false, false));
        // The position changes at 9 s, which moves the healthy time to 9. The same position at 18
        // s leaves it there.
        policy.RecordSample(At(9), 500, false);
        policy.RecordSample(At(18), 500, false);
        // 18 − 9 = 9 s is under the timeout. At 19 s it reaches 10 and the view counts as stalled.
        Assert.False(policy.TryAttemptRetry(At(18), false, false));
        Assert.True(policy.TryAttemptRetry(At(19), false, false));
    }

    [Fact]
    public void PauseAndSeekingPreventRetries()
    {
        var policy = new RetryPolicy();
        policy.ResetWindow(Start);
        policy.RecordSample(Start, 0, false);
        // A paused sample refreshes the healthy time, so at 25 s only 5 s have passed.
        policy.RecordSample(At(20), 0, true);
        Assert.False(policy.TryAttemptRetry(At(25), false, false));
        policy.RegisterFailure(At(25));
        Assert.False(policy.TryAttemptRetry(At(25), true, false));
        Assert.False(policy.TryAttemptRetry(At(25), false, true));
        Assert.Equal(0, policy.Attempts);
    }

    [Fact]
    public void SpentBudgetExhaustsUntilReset()
    {
        var policy = new RetryPolicy();
        // Five failures 10 s apart, each past the backoff, spend the whole budget. The sixth only
        // marks the policy exhausted.
        for (var i = 0; i < 5; i++)
        {
            policy.RegisterFailure(At(10 * i));
            Assert.True(policy.TryAttemptRetry(At(10 * i), false, false));
        }
        policy.RegisterFailure(At(50));
        Assert.False(policy.TryAttemptRetry(At(50), false, false));
        Assert.True(policy.Exhausted);
        policy.Reset(At(60));
        Assert.False(policy.Exhausted);
        Assert.Equal(0, policy.Attempts);
        // After Reset, a moment without failure is still inside the fresh window. A failure is
        // retried at once, since the last attempt was long ago.
        Assert.False(policy.TryAttemptRetry(At(61), false, false));
        policy.RegisterFailure(At(61));
        Assert.True(policy.TryAttemptRetry(At(61), false, false));
    }
}

/*
 * Checks that a paused Countdown keeps Remaining fixed, that Add applies at once while paused, and
 * that the added minute carries through Resume.
 */
using TimeToStart.Core;
using Xunit;

namespace TimeToStart.Tests;

public class CountdownTests
{
    [Fact]
    public void PauseFreezesTimeAndAddWhilePausedCarriesIntoResume()
    {
        var c = new Countdown();
        c.Start(TimeSpan.FromMinutes(5));
        c.Pause();
        var frozen = c.Remaining;
        Thread.Sleep(30);
        Assert.Equal(frozen, c.Remaining);

        c.Add(TimeSpan.FromMinutes(1));
        Assert.Equal(frozen + TimeSpan.FromMinutes(1), c.Remaining);

        c.Resume();
        Assert.False(c.IsPaused);
        // Time runs again after Resume, so up to a second may pass before Remaining is read.
        Assert.InRange(c.Remaining, frozen + TimeSpan.FromSeconds(59), frozen + TimeSpan.FromMinutes(1));
    }
}

/*
 * Checks CommandLine.TryParse on argument arrays, reading the parsed options or the exact error
 * text from its out parameters, including how optional flags treat a following option and which
 * command lines count as empty or as controlling the clock.
 */
using TimeToStart.Core;
using Xunit;

namespace TimeToStart.Tests;

public class CommandLineTests
{
    [Fact]
    public void ParsesACountdownStartWithACaption()
    {
        // -c fills Caption just as --caption would, and 4:30 is minutes and seconds: 4 × 60 + 30 =
        // 270 seconds.
        Assert.True(CommandLine.TryParse(["--minutes", "4:30", "-c", "Service starts in"], out var o, out var error));
        Assert.Null(error);
        Assert.Equal(TimeSpan.FromSeconds(270), o.Minutes);
        Assert.Equal("Service starts in", o.Caption);
        Assert.True(o.StartsCountdown);
    }

    [Theory]
    [InlineData(new[] { "--bogus" }, "Unknown option \"--bogus\".")]
    [InlineData(new[] { "--minutes", "soon" }, "\"soon\" isn't a duration TimeToStart understands. Try 5, 2.5 or 4:30.")]
    [InlineData(new[] { "--monitor", "0" }, "--monitor needs a screen number, starting at 1.")]
    [InlineData(new[] { "--click-through", "maybe" }, "--click-through must be on or off.")]
    [InlineData(new[] { "--install-worker", "everyone" }, "--install-worker needs machine or user.")]
    public void RefusesUnknownOptionsAndBadValues(string[] args, string expected)
    {
        // Error strings are compared whole, so rewording any of them in CommandLine breaks these
        // cases; --monitor counts screens from 1, so 0 is refused.
        Assert.False(CommandLine.TryParse(args, out _, out var error));
        Assert.Equal(expected, error);
    }

    [Fact]
    public void AddSumsAndTakesNegativeValues()
    {
        // Values may be negative, given as the next argument or after =, and they add up: 2 − 0.5
        // − 1 = 0.5 minutes.
        Assert.True(CommandLine.TryParse(["--add", "2", "--add=-0.5", "--add", "-1"], out var o, out _));
        Assert.Equal(0.5, o.AddMinutes);
    }

    [Fact]
    public void OptionalFlagLeavesAFollowingOptionAlone()
    {
        // An argument that starts with -- or / after an optional flag is parsed as its own option,
        // not taken as the flag's value.
        Assert.True(CommandLine.TryParse(["--click-through", "--pause"], out var o, out _));
        Assert.True(o.ClickThrough);
        Assert.True(o.Pause);

        Assert.True(CommandLine.TryParse(["--streaming", "/hide"], out o, out _));
        Assert.True(o.Streaming);
        Assert.True(o.Hide);
    }

    [Theory]
    [InlineData(new string[0], true, false)]
    [InlineData(new[] { "--quiet" }, true, false)]
    [InlineData(new[] { "--quit" }, false, false)]
    [InlineData(new[] { "--settings", "--new" }, false, false)]
    [InlineData(new[] { "--activate", "TTS-1" }, false, false)]
    [InlineData(new[] { "--caption", "Hi" }, false, true)]
    [InlineData(new[] { "--drift", "curvy" }, false, true)]
    [InlineData(new[] { "--stop" }, false, true)]
    public void TellsEmptyCommandLinesAndThoseThatControlTheClock(string[] args, bool empty, bool controls)
    {
        // --quiet alone still counts as empty, while --quit, --settings, --new and --activate are
        // neither empty nor clock controls.
        Assert.True(CommandLine.TryParse(args, out var o, out _));
        Assert.Equal(empty, o.IsEmpty);
        Assert.Equal(controls, o.ControlsTheClock);
    }
}

/*
 * Checks TimeMath's parsing and formatting: durations in several notations, clock times resolved
 * against a fixed now, the rounding of remaining and elapsed times, and the quarter-hour
 * suggestion.
 */
using TimeToStart.Core;
using Xunit;

namespace TimeToStart.Tests;

public class TimeMathTests
{
    [Theory]
    [InlineData("5", 300)]
    [InlineData("2.5", 150)]
    [InlineData("4:30", 270)]
    [InlineData("90:00", 5400)]
    [InlineData("1:15:00", 4500)]
    [InlineData("90s", 90)]
    [InlineData("1h 30m", 5400)]
    public void ParsesDurations(string text, int seconds)
    {
        // A bare number is minutes, two colon parts are minutes and seconds, and three are hours,
        // minutes and seconds; 90:00 shows the first part isn't capped at 59.
        Assert.True(TimeMath.TryParseDuration(text, out var d));
        Assert.Equal(TimeSpan.FromSeconds(seconds), d);
    }

    [Theory]
    [InlineData("")]
    [InlineData("0")]
    [InlineData("4:60")]
    [InlineData("1:2:3:4")]
    [InlineData("25h")]
    [InlineData("soon")]
    public void RefusesEmptyZeroMalformedAndOverADay(string text)
    {
        // Zero is refused like empty text, seconds must stay under 60, four parts are too many,
        // and 25 hours is over the limit.
        Assert.False(TimeMath.TryParseDuration(text, out _));
    }

    [Theory]
    [InlineData("7:15pm", 10, "2026-03-01 19:15")]
    [InlineData("7:15 p.m.", 10, "2026-03-01 19:15")]
    [InlineData("4", 10, "2026-03-01 16:00")]
    [InlineData("4", 22, "2026-03-02 04:00")]
    [InlineData("9:30", 10, "2026-03-01 21:30")]
    [InlineData("8:00", 22, "2026-03-02 08:00")]
    [InlineData("14:30", 22, "2026-03-02 14:30")]
    [InlineData("12am", 10, "2026-03-02 00:00")]
    public void ResolvesClockTimesToTheNextOccurrence(string text, int hourNow, string expected)
    {
        var now = new DateTime(2026, 3, 1, hourNow, 0, 0);
        // Without am or pm the next matching time is taken: at 10:00, 4 becomes 16:00 and 9:30
        // becomes 21:30, while at 22:00, 4 and 8:00 roll to the next morning.
        Assert.True(TimeMath.TryParseClock(text, now, out var at));
        Assert.Equal(DateTime.Parse(expected, System.Globalization.CultureInfo.InvariantCulture), at);
    }

    [Theory]
    [InlineData("24:00")]
    [InlineData("13pm")]
    [InlineData("10:61")]
    public void RefusesImpossibleClockTimes(string text)
    {
        // 24:00 is out of range, an hour above 12 can't take pm, and minutes stop at 59.
        Assert.False(TimeMath.TryParseClock(text, new DateTime(2026, 3, 1, 10, 0, 0), out _));
    }

    [Fact]
    public void RemainingRoundsUpAndElapsedRoundsDown()
    {
        // Remaining rounds up, so 89.2 s shows 1:30, yet 120.0002 s still shows 2:00; elapsed
        // rounds down, and negative seconds show 0:00.
        Assert.Equal("1:30", TimeMath.FormatRemaining(TimeSpan.FromSeconds(89.2)));
        Assert.Equal("2:00", TimeMath.FormatRemaining(TimeSpan.FromSeconds(120.0002)));
        Assert.Equal("1:30:00", TimeMath.FormatRemaining(TimeSpan.FromMinutes(90)));
        Assert.Equal("0:05", TimeMath.FormatElapsed(TimeSpan.FromSeconds(5.9)));
        Assert.Equal("0:00", TimeMath.FormatSeconds(-3));
    }

    [Theory]
    [InlineData(10, 52, "11:00")]
    [InlineData(10, 55, "11:00")]
    [InlineData(10, 56, "11:15")]
    [InlineData(23, 58, "00:15")]
    public void SuggestsAQuarterHourAtLeastFiveMinutesAway(int hour, int minute, string expected)
    {
        // At 10:55, 11:00 is exactly five minutes away and is taken; at 10:56 it's only four away,
        // so 11:15; at 23:58 it wraps past midnight to 00:15.
        var next = TimeMath.SuggestNextQuarterHour(new DateTime(2026, 3, 1, hour, minute, 0));
        Assert.Equal(expected, next.ToString("HH:mm"));
    }
}

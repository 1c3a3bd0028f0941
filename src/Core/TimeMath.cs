using System.Globalization;
using System.Text.RegularExpressions;

namespace TimeToStart.Core;

/// <summary>
/// Parsing and formatting for the two kinds of input TimeToStart accepts: a
/// length of time ("5", "2.5", "4:30", "1:15:00", "90s") and a time of day
/// ("10:30", "14:30", "7:15pm").
/// </summary>
public static class TimeMath
{
    /// <summary>A countdown never runs longer than a day: a typo must not start a week-long timer.</summary>
    public static readonly TimeSpan MaxDuration = TimeSpan.FromHours(24);

    private static readonly Regex ClockRx = new(
        @"^(?<h>\d{1,2})(?::?(?<m>\d{2}))?(?::(?<s>\d{2}))?(?<ap>a|am|p|pm)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex UnitRx = new(
        @"^(?:(?<h>\d+(?:\.\d+)?)\s*h(?:ours?|rs?)?)?\s*(?:(?<m>\d+(?:\.\d+)?)\s*m(?:in(?:ute)?s?)?)?\s*(?:(?<s>\d+)\s*s(?:ec(?:ond)?s?)?)?$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// The next quarter-hour boundary: at least five minutes from now, so the
    /// default start is always a real wait rather than an immediate tick.
    /// </summary>
    public static DateTime SuggestNextQuarterHour(DateTime now, int minimumLeadMinutes = 5)
    {
        // Steps from the top of the hour in 15-minute jumps. Example: at 10:52 with a 5-minute
        // lead, 10:57 is the earliest, so the result is 11:00.
        var start = new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, now.Kind);
        DateTime earliest = now.AddMinutes(minimumLeadMinutes);
        while (start < earliest) start = start.AddMinutes(15);
        return start;
    }

    /// <summary>
    /// Parses a time of day and resolves it against <paramref name="now"/>: a time
    /// that has already passed refers to the next occurrence of it (tomorrow).
    /// Bare hours up to 12 are ambiguous, so both readings are considered and the
    /// next upcoming one wins: at 10:00, "4" is 16:00, and "4" typed at 22:00
    /// becomes 04:00 tomorrow.
    /// </summary>
    public static bool TryParseClock(string? text, DateTime now, out DateTime result)
    {
        result = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Spaces and dots are removed so "7:15 p.m." matches as "7:15pm".
        string input = text.Trim().Replace(" ", "").Replace(".", "");

        var m = ClockRx.Match(input);
        if (m.Success)
        {
            int hour = int.Parse(m.Groups["h"].Value, CultureInfo.InvariantCulture);
            int minute = m.Groups["m"].Success ? int.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture) : 0;
            int second = m.Groups["s"].Success ? int.Parse(m.Groups["s"].Value, CultureInfo.InvariantCulture) : 0;
            if (minute > 59 || second > 59) return false;

            var candidates = new List<int>();
            string ap = m.Groups["ap"].Value.ToLowerInvariant();
            if (ap.Length > 0)
            {
                if (hour is < 1 or > 12) return false;
                // 12am becomes 0 and 12pm becomes 12; other pm hours gain 12.
                candidates.Add(hour % 12 + (ap[0] == 'p' ? 12 : 0));
            }
            else
            {
                if (hour > 23) return false;
                if (hour is >= 1 and <= 12)
                {
                    // Ambiguous: "4" might be 4am or 4pm. Prefer the reading
                    // that's still ahead of us, because that's the intent.
                    candidates.Add(hour);
                    // The second reading of a bare 12 is midnight.
                    candidates.Add(hour == 12 ? 0 : hour + 12);
                }
                else
                {
                    candidates.Add(hour);
                }
            }

            DateTime? best = null;
            foreach (int h in candidates)
            {
                // Each reading is tried today and tomorrow, and the earliest one still in the
                // future wins.
                for (int day = 0; day <= 1; day++)
                {
                    var when = now.Date.AddDays(day).AddHours(h).AddMinutes(minute).AddSeconds(second);
                    if (when <= now) continue;
                    if (best is null || when < best) best = when;
                }
            }
            if (best is null) return false;
            result = best.Value;
            return true;
        }

        // Anything else is left to .NET's own parsing.
        if (DateTime.TryParse(text, CultureInfo.CurrentCulture,
                DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.NoCurrentDateDefault, out var t)
            && t.Date == DateTime.MinValue.Date)
        {
            var when = now.Date + t.TimeOfDay;
            if (when <= now) when = when.AddDays(1);
            result = when;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Parses a duration. A plain number is minutes. Colon form is
    /// minutes:seconds, or hours:minutes:seconds when three parts are given;
    /// anything else needs an explicit h/m/s unit.
    /// </summary>
    public static bool TryParseDuration(string? text, out TimeSpan duration)
    {
        duration = default;
        if (string.IsNullOrWhiteSpace(text)) return false;
        string input = text.Trim();

        // The current culture is tried first, so "2,5" works where a comma is the decimal mark.
        // The invariant culture then still accepts "2.5".
        if (double.TryParse(input, NumberStyles.AllowDecimalPoint, CultureInfo.CurrentCulture, out double plainMinutes)
            || double.TryParse(input, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out plainMinutes))
        {
            duration = TimeSpan.FromMinutes(plainMinutes);
        }
        else if (input.Contains(':'))
        {
            var parts = input.Split(':');
            if (parts.Length is < 2 or > 3) return false;
            var values = new int[parts.Length];
            for (int i = 0; i < parts.Length; i++)
                if (!int.TryParse(parts[i].Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out values[i])) return false;
            if (parts.Length == 2)
            {
                // The first part may run past 59, so "90:00" is 90 minutes.
                if (values[1] > 59) return false;
                duration = new TimeSpan(0, values[0], values[1]);
            }
            else
            {
                if (values[1] > 59 || values[2] > 59) return false;
                duration = new TimeSpan(values[0], values[1], values[2]);
            }
        }
        else
        {
            var m = UnitRx.Match(input);
            // The regex matches an empty string, so at least one unit must be present.
            if (!m.Success || (!m.Groups["h"].Success && !m.Groups["m"].Success && !m.Groups["s"].Success))
                return false;
            double hours = m.Groups["h"].Success ? double.Parse(m.Groups["h"].Value, CultureInfo.InvariantCulture) : 0;
            double minutes = m.Groups["m"].Success ? double.Parse(m.Groups["m"].Value, CultureInfo.InvariantCulture) : 0;
            double seconds = m.Groups["s"].Success ? double.Parse(m.Groups["s"].Value, CultureInfo.InvariantCulture) : 0;
            duration = TimeSpan.FromSeconds(hours * 3600 + minutes * 60 + seconds);
        }

        // Zero and anything over MaxDuration fail, yet the out value still holds the parsed
        // duration.
        return duration > TimeSpan.Zero && duration <= MaxDuration;
    }

    /// <summary>
    /// The single place a number of seconds is turned into clock text.
    /// Negative values read as zero. Hours appear only from an hour up, so
    /// 90 minutes left reads "1:30:00", never "1:30".
    /// </summary>
    public static string FormatSeconds(long totalSeconds)
    {
        if (totalSeconds < 0) totalSeconds = 0;
        long h = totalSeconds / 3600;
        long m = totalSeconds % 3600 / 60;
        long s = totalSeconds % 60;
        return h > 0
            ? string.Create(CultureInfo.InvariantCulture, $"{h}:{m:00}:{s:00}")
            : string.Create(CultureInfo.InvariantCulture, $"{m}:{s:00}");
    }

    /// <summary>FormatSeconds over a remaining TimeSpan, rounded up to the next second so the last seconds count.</summary>
    public static string FormatRemaining(TimeSpan remaining) => FormatSeconds(CeilSeconds(remaining));

    /// <summary>Elapsed time floors instead: 5.02s is still 5, not 6.</summary>
    public static string FormatElapsed(TimeSpan elapsed) => FormatSeconds((long)Math.Floor(elapsed.TotalSeconds));

    /// <summary>
    /// Whole seconds still being shown, rounded up: 89.2 seconds left reads
    /// "1:30". The small tolerance keeps double round-off from showing 2:01
    /// at the two-minute mark.
    /// </summary>
    public static long CeilSeconds(TimeSpan t) => (long)Math.Ceiling(t.TotalSeconds - 0.0005);

    /// <summary>
    /// A short readable length: seconds below a minute, then whole minutes
    /// rounded up, then hours and minutes.
    /// </summary>
    public static string Describe(TimeSpan span)
    {
        long totalSeconds = Math.Max(0, CeilSeconds(span));
        if (totalSeconds < 60) return $"{totalSeconds} s";

        // Rounds up to whole minutes: 61 s reads "2 min".
        long totalMinutes = (totalSeconds + 59) / 60;
        if (totalMinutes < 60) return $"{totalMinutes} min";

        long totalHours = totalMinutes / 60;
        long rest = totalMinutes % 60;
        return rest == 0 ? $"{totalHours} h" : $"{totalHours} h {rest} min";
    }

    public static string FormatMinutesValue(double minutes)
        => minutes.ToString(Math.Abs(minutes % 1) < 0.0001 ? "0" : "0.##", CultureInfo.CurrentCulture);
}

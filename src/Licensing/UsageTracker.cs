using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TimeToStart.Licensing
{
    // The usage record: the first and the last local day this copy was run, plus the `M1` value the
    // record has to match when it is opened. First use is the trial's beginning. The record is stored
    // sealed as one value, and only that value's whole is stored.
    public sealed record UsageData(string FirstDay, string LastDay, string M1);
    public static class UsageTracker
    {
        /// <summary>
        /// Hashing a fixed string gives DPAPI a constant 32-byte entropy; changing the string makes
        /// every existing record unreadable, which Open reports as null.
        /// </summary>
        static readonly byte[] Entropy = SHA256.HashData(Encoding.UTF8.GetBytes("TimeToStart usage record v1 · 3f9c6a1e-5b2d"));

        /// <summary>
        /// A count that can't be a day count. TrialDay returns it when a stored day can't be parsed, so
        /// callers compare against this rather than testing "== Int32.MaxValue" by hand.
        /// </summary>
        public const int Over = int.MaxValue;

        /// <summary>
        /// Formats a clock instant to its calendar-day key — the form every day this record stores takes,
        /// compared lexicographically by Touch/TrialDay.
        /// </summary>
        static string Day(DateTime localNow)
            => localNow.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// Parses an already-Day()-shaped day key back into a DateTime. A malformed key throws.
        /// </summary>
        static DateTime Parse(string day)
            => DateTime.ParseExact(day, "yyyy-MM-dd", CultureInfo.InvariantCulture);

        /// <summary>
        /// A new sealed record whose first and last day are both today.
        /// </summary>
        public static string NewRecord(string? m1, DateTime localNow)
            => Seal(new UsageData(Day(localNow), Day(localNow), m1!));

        /// <summary>
        /// Seals the record as UTF-8 JSON with DPAPI, scoped to the current user, and returns it as base64.
        /// </summary>
        public static string Seal(UsageData data)
            => Convert.ToBase64String(ProtectedData.Protect(
                JsonSerializer.SerializeToUtf8Bytes(data),
                Entropy,
                DataProtectionScope.CurrentUser));

        /// <summary>
        /// Returns null for blank text, for text that fails base64, DPAPI or JSON, and for a record
        /// whose M1 differs from the one given, so callers treat all of these alike.
        /// </summary>
        public static UsageData? Open(string sealedText, string m1)
        {
            if (string.IsNullOrWhiteSpace(sealedText))
                return null;
            try
            {
                var data = JsonSerializer.Deserialize<UsageData>(
                    ProtectedData.Unprotect(Convert.FromBase64String(sealedText), Entropy, DataProtectionScope.CurrentUser));
                // A JSON "null" deserializes to null and is rejected along with an M1 mismatch.
                return data is not null && data.M1 == m1 ? data : null;
            }
            catch (Exception ex) when (ex is CryptographicException or FormatException or JsonException)
            {
                return null;
            }
        }

        /// <summary>
        /// Recorded once per local calendar day, and only changed when something actually changed.
        ///
        /// Only a later day is a "newer" day here, so a stored day that would go backwards keeps what's
        /// already stored rather than overwriting it.
        /// </summary>
        public static UsageData Touch(UsageData data, DateTime localNow)
        {
            // Day keys are fixed-width "yyyy-MM-dd", so ordinal comparison orders them by date:
            // "2025-03-09" < "2025-03-10".
            var today = Day(localNow);
            // `data.FirstDay` keeps whatever day the marker was already stored under rather than letting the
            // clock move it. `data.LastDay` takes any day after what's already stored.
            var first = string.IsNullOrEmpty(data.FirstDay) ? (string.IsNullOrEmpty(data.LastDay) ? today : data.LastDay) : data.FirstDay; // already `today` when both are absent
            // string.CompareOrdinal: a byte-order comparison of the day keys, not a culture-sensitive one.
            var last = string.CompareOrdinal(today, data.LastDay ?? "") > 0 ? today : data.LastDay;
            // Reached when LastDay was null or empty and today did not compare above it.
            if (string.IsNullOrEmpty(last))
                last = today;
            // The same instance comes back when nothing moved, so a caller can compare references
            // to decide whether to rewrite the record.
            return !string.Equals(first, data.FirstDay) || !string.Equals(last, data.LastDay) ? data with { FirstDay = first, LastDay = last } : data;
        }

        /// <summary>
        /// How long this copy has been in use. The start day counts: first use is day 1. A count that can't
        /// be trusted reads as over, and a record carrying no days at all as just starting.
        /// </summary>
        public static int TrialDay(UsageData data)
        {
            // A record missing either day counts as day 1 rather than as expired.
            if (string.IsNullOrEmpty(data.FirstDay) || string.IsNullOrEmpty(data.LastDay))
                return 1;
            try
            {
                // Both days parse to midnight, so the span is whole days: 2025-03-01 to 2025-03-15
                // gives 14 + 1 = 15. Math.Max keeps a LastDay before FirstDay at 1.
                return Math.Max(1, (int)(Parse(data.LastDay) - Parse(data.FirstDay)).TotalDays + 1);
            }
            catch (FormatException)
            {
                // A counter that can't be a day count is a counter that can't be trusted, not one that
                // reset.
                return Over;
            }
        }
    }
}

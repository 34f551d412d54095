/*
 * Stores one remembered block reason as a single semicolon-separated line: format version, numeric
 * reason, UTC check time, and a stamp for the environment it was measured on. Parse returns null
 * for anything malformed or of another version. IsFresh accepts an entry only while the stamp
 * matches and its age fits the given lifetime.
 */
using System;
using System.Globalization;

namespace Beltelio.Core
{
    // Кэш возможности tun: последний устойчивый отказ и снимок среды/бинарей, на котором он измерен.
    public sealed class TunnelCapabilityCache
    {
        private const int FormatVersion = 1;
        private const char Separator = ';';

        public TunnelBlockReason Reason;
        public DateTime CheckedUtc;
        public string Stamp = String.Empty;
        public static string Serialize(TunnelBlockReason reason, string stamp, DateTime checkedUtc)
        {
            // The stamp goes last and may itself contain semicolons; Parse rejoins every field
            // from the fourth onward.
            return FormatVersion.ToString(CultureInfo.InvariantCulture) + Separator +
                   ((int)reason).ToString(CultureInfo.InvariantCulture) + Separator +
                   checkedUtc.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + Separator +
                   Sanitize(stamp);
        }
        public static TunnelCapabilityCache Parse(string raw)
        {
            if (String.IsNullOrEmpty(raw)) return null;
            string[] parts = raw.Split(Separator);
            if (parts.Length < 4) return null;

            int format;
            if (!Int32.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out format) ||
                format != FormatVersion)
                return null;

            int code;
            // Codes not defined in TunnelBlockReason are rejected, so such an entry is dropped
            // rather than cast.
            if (!Int32.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out code) ||
                !Enum.IsDefined(typeof(TunnelBlockReason), code))
                return null;

            DateTime checkedUtc;
            if (!DateTime.TryParseExact(parts[2], "yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out checkedUtc))
                return null;

            return new TunnelCapabilityCache
            {
                Reason = (TunnelBlockReason)code,
                CheckedUtc = checkedUtc,
                Stamp = String.Join(Separator.ToString(), parts, 3, parts.Length - 3)
            };
        }
        public bool IsFresh(string currentStamp, DateTime nowUtc, int ttlDays)
        {
            if (!String.Equals(Stamp, Sanitize(currentStamp), StringComparison.Ordinal))
                return false;
            // A check time more than one day ahead of now counts as stale.
            if (CheckedUtc > nowUtc.AddDays(1))
                return false;
            // Example: with ttlDays 7, an entry checked exactly seven days ago is fresh, and one
            // checked eight days ago is not.
            return nowUtc - CheckedUtc <= TimeSpan.FromDays(ttlDays);
        }

        private static string Sanitize(string value)
        {
            if (String.IsNullOrEmpty(value)) return String.Empty;
            // Line breaks become spaces so the stamp stays on one line. IsFresh applies the same
            // rule to the current stamp before comparing.
            return value.Replace('\r', ' ').Replace('\n', ' ');
        }
    }
}

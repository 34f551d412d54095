/*
 * Tests of the remembered-reason cache line: its round trip, Parse's rejects and IsFresh.
 */
using System;

using Beltelio.Core;
using Xunit;

namespace Beltelio.Tests
{
    public class TunnelCapabilityCacheTests
    {
        private static readonly DateTime Checked = new DateTime(2026, 3, 1, 12, 0, 0, DateTimeKind.Utc);

        [Fact]
        public void TheCacheLineRoundTripsAFreshEntry()
        {
            // Serialize writes version 1, the reason's numeric code (4 here), the check time in
            // UTC ISO form and then the stamp; the stamp's newline becomes a space, and its
            // semicolon survives because the stamp is the last field.
            string line = TunnelCapabilityCache.Serialize(TunnelBlockReason.NoSha2Update, "build;1.4\nx64", Checked);
            Assert.Equal("1;4;2026-03-01T12:00:00Z;build;1.4 x64", line);
            TunnelCapabilityCache entry = TunnelCapabilityCache.Parse(line);
            Assert.Equal(TunnelBlockReason.NoSha2Update, entry.Reason);
            Assert.Equal(Checked, entry.CheckedUtc);
            Assert.Equal("build;1.4 x64", entry.Stamp);
            // The stamp given to IsFresh with a newline still matches the stored, space-joined
            // stamp; a different stamp fails even within the lifetime.
            Assert.True(entry.IsFresh("build;1.4\nx64", Checked.AddHours(1), 7));
            Assert.False(entry.IsFresh("build;1.5 x64", Checked.AddHours(1), 7));
        }

        [Fact]
        public void ParseRejectsAnotherVersionAnUndefinedCodeAndABadTime()
        {
            // Each line breaks one rule: version 2, an undefined code 99, a negative code, a time
            // not in the exact ISO form, a missing stamp field, and null input.
            Assert.Null(TunnelCapabilityCache.Parse("2;4;2026-03-01T12:00:00Z;s"));
            Assert.Null(TunnelCapabilityCache.Parse("1;99;2026-03-01T12:00:00Z;s"));
            Assert.Null(TunnelCapabilityCache.Parse("1;-4;2026-03-01T12:00:00Z;s"));
            Assert.Null(TunnelCapabilityCache.Parse("1;4;2026-03-01 12:00;s"));
            Assert.Null(TunnelCapabilityCache.Parse("1;4;2026-03-01T12:00:00Z"));
            Assert.Null(TunnelCapabilityCache.Parse(null));
        }

        [Fact]
        public void IsFreshHoldsToTheLifetimeEdgeAndRejectsATimeAhead()
        {
            TunnelCapabilityCache entry = TunnelCapabilityCache.Parse(TunnelCapabilityCache.Serialize(TunnelBlockReason.MissingFiles, "s", Checked));
            // The lifetime edge is inclusive: exactly 7 days after the check is fresh, and one
            // second more is stale.
            Assert.True(entry.IsFresh("s", Checked.AddDays(7), 7));
            Assert.False(entry.IsFresh("s", Checked.AddDays(7).AddSeconds(1), 7));
            // A clock up to one day behind the check time is tolerated, and one second further
            // back is rejected.
            Assert.True(entry.IsFresh("s", Checked.AddDays(-1), 7));
            Assert.False(entry.IsFresh("s", Checked.AddDays(-1).AddSeconds(-1), 7));
        }
    }
}

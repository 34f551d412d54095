/*
 * Tests of the session block, the prompt hold and the legacy cleanup log line.
 */
using Beltelio.Core;
using Xunit;

namespace Beltelio.Tests
{
    public class TunnelSessionBlockTests
    {
        [Fact]
        public void TheSessionBlockLatchesOnADriverFailureUntilCleared()
        {
            TunnelSessionBlock block = new TunnelSessionBlock();
            // Only a driver install failure latches the block, and each such Note returns true and
            // adds to Count.
            Assert.False(block.Note(TunnelBlockReason.AdapterTimeout, "1", 0));
            Assert.False(block.IsActive);
            Assert.True(block.Note(TunnelBlockReason.DriverInstallFailed, "5", 100));
            Assert.True(block.Note(TunnelBlockReason.DriverInstallFailed, " ,0x2", 1000));
            Assert.Equal(2, block.Count);
            // Age is measured from the latest note: 61000 − 1000 = 60000.
            Assert.Equal(60000, block.AgeMs(61000));
            TunnelDiagnosis diagnosis = block.Describe();
            Assert.Equal(TunnelBlockReason.DriverInstallFailed, diagnosis.Reason);
            Assert.Equal(TunnelFixKind.Reboot, diagnosis.Fix);
            // The short text carries the first non-blank code, so " ,0x2" gives 0x2.
            Assert.Equal("драйвер сетевого адаптера не установился (код 0x2)", diagnosis.Short);
            // Clear drops the latch, its time and its codes, so the age reads -1.
            block.Clear();
            Assert.False(block.ShouldSkipAttempt(true, 1000));
            Assert.Equal(-1, block.AgeMs(1000));
            Assert.Null(block.Codes);
        }

        [Fact]
        public void ShouldSkipAttemptSkipsManualAlwaysAndAutomaticForThirtyMinutes()
        {
            TunnelSessionBlock block = new TunnelSessionBlock();
            block.Note(TunnelBlockReason.DriverInstallFailed, null, 1000);
            // A manual attempt is always skipped while latched, and an automatic one is skipped
            // until AutoRetryAfterMs has passed since the note.
            Assert.True(block.ShouldSkipAttempt(true, 1000 + TunnelSessionBlock.AutoRetryAfterMs));
            Assert.True(block.ShouldSkipAttempt(false, 1000 + TunnelSessionBlock.AutoRetryAfterMs - 1));
            Assert.False(block.ShouldSkipAttempt(false, 1000 + TunnelSessionBlock.AutoRetryAfterMs));
            // A time before the note does not count as within the hold.
            Assert.False(block.ShouldSkipAttempt(false, 999));

            // The tick count wraps, and the age is taken with wraparound: (int.MinValue + 10) −
            // (int.MaxValue − 10) = 21.
            block.Note(TunnelBlockReason.DriverInstallFailed, null, int.MaxValue - 10);
            Assert.True(block.ShouldSkipAttempt(false, int.MinValue + 10));
            Assert.Equal(21, block.AgeMs(int.MinValue + 10));
        }

        [Fact]
        public void FirstCodeAndTheCodeSuffixSkipBlanks()
        {
            // Blank entries between commas are skipped, and an all-blank or null list has no code.
            Assert.Equal("0x1", TunnelSessionBlock.FirstCode(" , 0x1, 5"));
            Assert.Null(TunnelSessionBlock.FirstCode(" , "));
            Assert.Null(TunnelSessionBlock.FirstCode(null));
            // Without a code, the "(код …)" suffix is left out.
            Assert.Equal("драйвер сетевого адаптера не установился", TunnelSessionBlock.ShortText(" ,"));
            Assert.Contains("Beltelio (код 42).", TunnelSessionBlock.Describe(" ,42").Explanation);
            Assert.StartsWith("Драйвер сетевого адаптера не установился (код 7). ", TunnelSessionBlock.HonestText("7"));
        }

        [Fact]
        public void ThePromptHoldSkipsOnlyAutomaticAttempts()
        {
            TunnelPromptDeclinedHold hold = new TunnelPromptDeclinedHold();
            Assert.False(hold.ShouldSkipAttempt(false));
            // Any Note holds back automatic attempts only; manual ones always go ahead.
            hold.Note();
            hold.Note();
            Assert.True(hold.ShouldSkipAttempt(false));
            Assert.False(hold.ShouldSkipAttempt(true));
            // A null source is logged as "unknown".
            Assert.Equal("tun_driver_prompt skip source=unknown count=2", TunnelPromptDeclinedHold.SkipLine(null, hold.Count));
            // Clear returns true only when a hold was active.
            Assert.True(hold.Clear());
            Assert.False(hold.Clear());
            Assert.False(hold.ShouldSkipAttempt(false));
        }

        [Fact]
        public void SummaryPrintsTheCleanupAsOneLine()
        {
            LegacyTunCleanupResult result = new LegacyTunCleanupResult { InventoryAvailable = true, TotalAdapters = 3, WintunAdapters = 1, RemoveAttempted = true, Outcome = "removed" };
            // Unset fields print as marker=missing and zero counts.
            Assert.Equal("marker=missing inventory=ok total=3 wintun=1 owned_shape=0 legacy_addr=0 network_candidates=0 network_steps=0 network_failures=0 marker_match=0 remove=attempted outcome=removed", result.Summary());
            // A set native error adds a winerr field at the end as 8-digit hex: 5 gives
            // 0x00000005.
            result.NativeError = 5;
            Assert.EndsWith(" outcome=removed winerr=0x00000005", result.Summary());
        }
    }
}

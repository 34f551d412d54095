/*
 * Tests of TunnelCapability: Evaluate and its blocker order, Describe with UpdateLinkForPress, and
 * the remember policy.
 */
using System.IO;

using Beltelio.Core;
using Xunit;

namespace Beltelio.Tests
{
    public class TunnelCapabilityTests
    {
        // A complete Windows 7 x64 report with nothing blocking.
        internal static EnvironmentReport Ready()
        {
            // The core assembly's own file is used as the helper files, so both count as present
            // on disk.
            FileInfo present = new FileInfo(typeof(TunnelCapability).Assembly.Location);
            return new EnvironmentReport
            {
                Complete = true, Elevated = true, Tun = present, Wintun = present,
                IsWindows7 = true, DllSearchFlags = true, DriverInstalled = false,
                IsWindows10OrNewer = false, Sha2 = Sha2Support.Present, OsArch = "AMD64", OsHeader = "6.1.7601"
            };
        }

        [Fact]
        public void EvaluateReportsReadyOrTheRefinedRememberedReason()
        {
            EnvironmentReport env = Ready();
            // On a report with no blocker, a remembered AdapterBusy is dropped, and the result is
            // Ready with reason None and the retry hint.
            TunnelDiagnosis ready = TunnelCapability.Evaluate(env, TunnelBlockReason.AdapterBusy);
            Assert.True(ready.Ready);
            Assert.Equal(TunnelBlockReason.None, ready.Reason);
            Assert.Equal(TunnelCapability.ModeLineRetryHint, TunnelCapability.ModeLineClickHint(ready.Fix));

            // A remembered AdapterTimeout survives a clean report.
            Assert.Equal(TunnelBlockReason.AdapterTimeout, TunnelCapability.Evaluate(env, TunnelBlockReason.AdapterTimeout).Reason);
            env.IsWindows10OrNewer = true;
            // On Windows 10 or newer, a remembered driver install failure becomes
            // WrongBuildForThisWindows, which links to the main build and shows the help hint.
            TunnelDiagnosis wrongBuild = TunnelCapability.Evaluate(env, TunnelBlockReason.DriverInstallFailed);
            Assert.Equal(TunnelBlockReason.WrongBuildForThisWindows, wrongBuild.Reason);
            Assert.Equal(TunnelCapability.MainBuildUrl, wrongBuild.Link);
            Assert.Equal(TunnelCapability.ModeLineHelpHint, TunnelCapability.ModeLineClickHint(wrongBuild.Fix));
        }

        [Fact]
        public void EvaluateTakesTheFirstBlockerAndTrustsNoIncompleteReport()
        {
            // Four blockers are set at once and then removed one by one, which shows the order:
            // admin rights, then files, then the DLL search update, then SHA-2.
            EnvironmentReport env = Ready();
            env.Elevated = false;
            env.Tun = new FileInfo(Path.Combine(Path.GetTempPath(), "beltelio-absent", "tun.exe"));
            env.DllSearchFlags = false;
            env.Sha2 = Sha2Support.Missing;
            Assert.Equal(TunnelBlockReason.NoAdminRights, TunnelCapability.Evaluate(env, TunnelBlockReason.None).Reason);
            env.Elevated = true;
            Assert.Equal(TunnelBlockReason.MissingFiles, TunnelCapability.Evaluate(env, TunnelBlockReason.None).Reason);
            env.Tun = env.Wintun;
            // An unknown Windows 7 flag does not hide a DLL search flag reported as false.
            env.IsWindows7 = null;
            Assert.Equal(TunnelBlockReason.NoDllSearchUpdate, TunnelCapability.Evaluate(env, TunnelBlockReason.None).Reason);
            // A null DLL search flag counts as unknown rather than missing, so the SHA-2 check is
            // reached.
            env.DllSearchFlags = null;
            Assert.Equal(TunnelBlockReason.NoSha2Update, TunnelCapability.Evaluate(env, TunnelBlockReason.None).Reason);

            // An installed driver hides the SHA-2 page unless its install was remembered as failed.
            env.DriverInstalled = true;
            Assert.Equal(TunnelBlockReason.None, TunnelCapability.Evaluate(env, TunnelBlockReason.None).Reason);
            Assert.Equal(TunnelBlockReason.NoSha2Update, TunnelCapability.Evaluate(env, TunnelBlockReason.DriverInstallFailed).Reason);

            // An incomplete or null report is never trusted, so the result is Ready even when
            // MissingFiles was remembered.
            env.Complete = false;
            Assert.True(TunnelCapability.Evaluate(env, TunnelBlockReason.MissingFiles).Ready);
            Assert.True(TunnelCapability.Evaluate(null, TunnelBlockReason.MissingFiles).Ready);
        }

        [Fact]
        public void UpdateLinkForPressOffersTheSha2UpdateThenTheServicingStack()
        {
            TunnelDiagnosis x86 = TunnelCapability.Describe(TunnelBlockReason.NoSha2Update);
            Assert.Equal(TunnelFixKind.WindowsUpdate, x86.Fix);
            // Presses 0 and 1 give the SHA-2 update for the architecture the diagnosis was
            // described with. A diagnosis without one gets x86 even when the OS is AMD64.
            Assert.Equal(TunnelCapability.Sha2UpdateUrlX86, TunnelCapability.UpdateLinkForPress(x86, 0, "AMD64"));
            // Presses 2 and 3 give the servicing stack, chosen by the OS architecture argument:
            // AMD64 gives x64, and null gives x86.
            Assert.Equal(TunnelCapability.ServicingStackUrlX64, TunnelCapability.UpdateLinkForPress(x86, 2, "AMD64"));
            Assert.Equal(TunnelCapability.ServicingStackUrlX86, TunnelCapability.UpdateLinkForPress(x86, 3, null));
            Assert.Equal(TunnelCapability.Sha2UpdateUrlX64, TunnelCapability.UpdateLinkForPress(TunnelCapability.Describe(TunnelBlockReason.NoSha2Update, "x64"), 1, null));

            // A fix that is not a Windows update, or a null diagnosis, gives an empty link.
            Assert.Equal("", TunnelCapability.UpdateLinkForPress(TunnelCapability.Describe(TunnelBlockReason.NoDllSearchUpdate), 1, "AMD64"));
            Assert.Equal("", TunnelCapability.UpdateLinkForPress(null, 1, "AMD64"));
            // An OS header of 6.2.9200 puts "Windows 8:" at the front of the headline.
            Assert.StartsWith("Windows 8:", TunnelCapability.Describe(TunnelBlockReason.TunnelUnavailableOnThisWindows, null, "6.2.9200").Headline);
            // An undefined reason code is described as Unknown.
            Assert.Equal(TunnelBlockReason.Unknown, TunnelCapability.Describe((TunnelBlockReason)99).Reason);
        }

        [Fact]
        public void OnlyLastingReasonsOfACompleteReportAreRemembered()
        {
            EnvironmentReport env = Ready();
            // Only lasting reasons from a complete report are remembered. A driver install
            // failure, None, a null report and an incomplete report are all refused.
            Assert.True(TunnelCapability.CanRemember(TunnelBlockReason.NoSha2Update, env));
            Assert.False(TunnelCapability.CanRemember(TunnelBlockReason.DriverInstallFailed, env));
            Assert.False(TunnelCapability.CanRemember(TunnelBlockReason.None, env));
            Assert.False(TunnelCapability.CanRemember(TunnelBlockReason.NoSha2Update, null));
            env.Complete = false;
            Assert.False(TunnelCapability.CanRemember(TunnelBlockReason.NoSha2Update, env));
            // TunnelUnavailableOnThisWindows gets the short lifetime, and other reasons such as
            // NoAdminRights get the regular one.
            Assert.Equal(TunnelCapability.ShortCacheTtlDays, TunnelCapability.TtlDaysFor(TunnelBlockReason.TunnelUnavailableOnThisWindows));
            Assert.Equal(TunnelCapability.CacheTtlDays, TunnelCapability.TtlDaysFor(TunnelBlockReason.NoAdminRights));
        }
    }
}

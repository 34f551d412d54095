/*
 * Tests of TunnelFailure's classification of the helper's log tail and of ReasonFor.
 */
using Beltelio.Core;
using Xunit;

namespace Beltelio.Tests
{
    public class TunnelFailureTests
    {
        [Fact]
        public void ClassifyAndClassifyTimeoutReadTheTailAndTheReport()
        {
            // The clean Windows 7 x64 report from the capability tests is shared here.
            EnvironmentReport env = TunnelCapabilityTests.Ready();
            Assert.Equal(TunnelBlockReason.NoSha2Update,
                TunnelFailure.Classify("Failed to create adapter: A certificate chain processed, but terminated", env));
            // The 0x4C7 code in the log text means the driver prompt was declined.
            Assert.Equal(TunnelBlockReason.DriverPromptDeclined, TunnelFailure.Classify("Installing driver: code 0x4C7", env));
            // "Access is denied." maps to NoAdminRights only with the adapter-creation context; on
            // its own it stays Unknown, as does an empty tail.
            Assert.Equal(TunnelBlockReason.NoAdminRights, TunnelFailure.Classify("Creating adapter: Access is denied.", env));
            Assert.Equal(TunnelBlockReason.DriverInstallFailed, TunnelFailure.Classify("Error creating interface", env));
            Assert.Equal(TunnelBlockReason.Unknown, TunnelFailure.Classify("Access is denied.", env));
            Assert.Equal(TunnelBlockReason.Unknown, TunnelFailure.Classify("", env));

            // On a timeout with a clean report the result is AdapterTimeout. Missing SHA-2 in the
            // report turns both a timeout and a generic tun failure into NoSha2Update.
            Assert.Equal(TunnelBlockReason.AdapterTimeout, TunnelFailure.ClassifyTimeout(env));
            env.Sha2 = Sha2Support.Missing;
            Assert.Equal(TunnelBlockReason.NoSha2Update, TunnelFailure.ClassifyTimeout(env));
            Assert.Equal(TunnelBlockReason.NoSha2Update, TunnelFailure.Classify("open tun failed", env));
            env.DriverInstalled = true;
            env.IsWindows10OrNewer = true;
            // With the driver installed and Windows 10 or newer, a timeout points to the wrong
            // build.
            Assert.Equal(TunnelBlockReason.WrongBuildForThisWindows, TunnelFailure.ClassifyTimeout(env));
            // The code list matches the padded form 0X000004C7 after a space and comma, but not
            // the short 0x4c7.
            Assert.True(TunnelFailure.CodesShowPromptDeclined(" 5, 0X000004C7"));
            Assert.False(TunnelFailure.CodesShowPromptDeclined("5, 0x4c7"));
        }

        [Fact]
        public void ClassifyTriesFragmentsInOrderAndDropsAnIncompleteReport()
        {
            EnvironmentReport env = TunnelCapabilityTests.Ready();
            // When a tail holds several known fragments, the earlier fragment in the order wins:
            // an unsupported driver beats a failed library load, and a failed library load beats
            // "already exists".
            Assert.Equal(TunnelBlockReason.OutdatedClient,
                TunnelFailure.Classify("Failed to create adapter: Unsupported driver; unable to load library", env));
            Assert.Equal(TunnelBlockReason.MissingFiles,
                TunnelFailure.Classify("Unable to load library wintun.dll; file already exists", env));
            // This "already exists" message from adapter creation means another adapter holds the
            // name.
            Assert.Equal(TunnelBlockReason.AdapterBusy,
                TunnelFailure.Classify("Failed to create adapter: Cannot create a file when that file already exists (signature)", env));
            env.DllSearchFlags = false;
            // The Russian "specified module not found" message, with DLL search flags reported
            // false, means the DLL search update is missing.
            Assert.Equal(TunnelBlockReason.NoDllSearchUpdate, TunnelFailure.Classify("Не найден указанный модуль", env));

            env.Complete = false;
            // An incomplete report gives the text alone no report-based meaning, so a failed DLL
            // load stays Unknown.
            Assert.Equal(TunnelBlockReason.Unknown, TunnelFailure.Classify("Unable to load DLL", env));
            env.Sha2 = Sha2Support.Missing;
            env.IsWindows10OrNewer = true;
            // The report's missing SHA-2 and Windows 10 flags are ignored while it is incomplete.
            // A tun failure stays DriverInstallFailed, and a timeout stays AdapterTimeout.
            Assert.Equal(TunnelBlockReason.DriverInstallFailed, TunnelFailure.Classify("Failed to create tun", env));
            Assert.Equal(TunnelBlockReason.AdapterTimeout, TunnelFailure.ClassifyTimeout(env));
        }

        [Fact]
        public void ReasonForTellsAFailedRestoreFromFailedRoutes()
        {
            // Only a message with the Russian "could not restore network settings after the
            // previous run" prefix counts as a failed restore; any other message, or null, means
            // the routes failed.
            Assert.Equal(TunnelBlockReason.PreviousRestoreFailed, PreviousRestoreFailedTexts.ReasonFor(
                new NetworkRoutesException("Не удалось вернуть сетевые настройки после прошлого запуска: DNS")));
            Assert.Equal(TunnelBlockReason.RoutesFailed, PreviousRestoreFailedTexts.ReasonFor(new NetworkRoutesException("route add failed")));
            Assert.Equal(TunnelBlockReason.RoutesFailed, PreviousRestoreFailedTexts.ReasonFor(null));
            Assert.Equal(PreviousRestoreFailedTexts.Headline, TunnelCapability.Describe(TunnelBlockReason.PreviousRestoreFailed).Headline);
        }
    }
}

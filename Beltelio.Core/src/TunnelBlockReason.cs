/*
 * Why the whole-computer tunnel mode cannot start. The cache line stores the number, so a value
 * never moves once given.
 */
namespace Beltelio.Core
{
    public enum TunnelBlockReason
    {
        None = 0,
        NoAdminRights = 1,
        MissingFiles = 2,
        OutdatedClient = 3,
        NoSha2Update = 4,
        NoDllSearchUpdate = 5,
        DriverInstallFailed = 6,
        DriverPromptDeclined = 7,
        WrongBuildForThisWindows = 8,
        AdapterTimeout = 9,
        TunnelUnavailableOnThisWindows = 10,
        RoutesFailed = 11,
        PreviousRestoreFailed = 12,
        AdapterBusy = 13,
        OtherVpnActive = 14,
        Unknown = 15
    }
}

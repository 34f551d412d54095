/*
 * The kind of action a tunnel diagnosis offers the user.
 */
namespace Beltelio.Core
{
    public enum TunnelFixKind
    {
        Retry,
        Elevate,
        Download,
        WindowsUpdate,
        WindowsUpdatePanel,
        Reboot,
        Recheck,
        MainBuild
    }
}

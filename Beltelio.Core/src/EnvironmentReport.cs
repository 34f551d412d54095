/*
 * Plain data of one environment scan, filled by the library's caller. The nullable flags stay null
 * when the scan could not tell.
 */
using System.IO;

namespace Beltelio.Core
{
    public sealed class EnvironmentReport
    {
        public bool Complete;
        public bool Elevated;
        public FileInfo Tun;
        public FileInfo Wintun;
        public bool? IsWindows7;
        public bool? DllSearchFlags;
        public bool? DriverInstalled;
        public bool? IsWindows10OrNewer;
        public Sha2Support Sha2;
        public string OsArch;
        public string OsHeader;
    }
}

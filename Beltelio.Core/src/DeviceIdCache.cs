/*
 * Reads this computer's device id from the file Beltelio/device_id under the local application data
 * folder.
 */
using System;
using System.IO;

namespace Beltelio.Core
{
    public static class DeviceIdCache
    {
        // The trimmed id, or null when the file is missing or empty.
        public static string Load()
        {
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Beltelio", "device_id");
            if (!File.Exists(path)) return null;
            string id = File.ReadAllText(path).Trim();
            return id.Length == 0 ? null : id;
        }
    }
}

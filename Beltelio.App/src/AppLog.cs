/*
 * The program's log: UTC-timestamped lines appended to Beltelio/app.log under the local
 * application data folder. Writing never throws.
 */
using System;
using System.Globalization;
using System.IO;

namespace Beltelio.App {
  static class AppLog {
    static readonly object Sync = new object();

    internal static void Write(string line) {
      try {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Beltelio");
        lock (Sync) {
          Directory.CreateDirectory(folder);
          File.AppendAllText(Path.Combine(folder, "app.log"),
            DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture) + " " + line + Environment.NewLine);
        }
      } catch (Exception) { }
    }
  }
}

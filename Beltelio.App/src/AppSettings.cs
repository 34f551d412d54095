/*
 * The program's settings: key=value lines of Beltelio/settings.ini under the local application
 * data folder, read each time a value is asked for. No file gives the defaults; a read error throws.
 */
using System;
using System.IO;

namespace Beltelio.App {
  static class AppSettings {
    internal const string AppTag = "legacy/1.4.136";

    /// <summary>Null when unset.</summary>
    internal static string AccountEmail { get { return Read("AccountEmail"); } }

    internal static bool TelemetryEnabled {
      get { string value = Read("TelemetryEnabled"); return value == null || bool.Parse(value); }
    }

    /// <summary>The billing and sign-in service's base address.</summary>
    internal static string ApiUrl { get { return Read("ApiUrl") ?? "https://billing.example"; } }

    static string Read(string key) {
      string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Beltelio", "settings.ini");
      if (!File.Exists(path)) return null;
      foreach (string line in File.ReadAllLines(path)) {
        int eq = line.IndexOf('=');
        if (eq <= 0 || line.Substring(0, eq).Trim() != key) continue;
        string value = line.Substring(eq + 1).Trim();
        return value.Length == 0 ? null : value;
      }
      return null;
    }
  }
}

/*
 * The start of Beltelio.exe. The one start here is the uninstall retention check; any other start
 * exits at once.
 */
using System;

namespace Beltelio.App {
  static class Program {
    const int ExitUnknownStart = 2;

    [STAThread]
    static int Main(string[] args) {
      if (args.Length > 0 && args[0] == RetentionRunner.Argument) return RetentionRunner.Run();
      return ExitUnknownStart;
    }
  }
}

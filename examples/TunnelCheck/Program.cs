/*
 * Example: classifies the helper's log tail from the file named by the first argument against an
 * environment given as key=value arguments, then prints the diagnosis with that reason remembered
 * and the cache line when the reason may be remembered.
 */
using System;
using System.Collections.Generic;
using System.IO;

using Beltelio.Core;

namespace TunnelCheck
{
    /// <summary>
    /// Command-line example that exercises the tunnel classification, evaluation and cache-line
    /// calls from Beltelio.Core with hand-given environment values.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Exit code 2 means the log tail file argument is missing.
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: TunnelCheck <log tail file> [key=value ...]");
                return 2;
            }
            // Arguments after the first are parsed into a map. An argument without '=' or starting
            // with '=' is skipped, and a repeated key keeps its last value.
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            for (int i = 1; i < args.Length; i++)
            {
                int eq = args[i].IndexOf('=');
                if (eq > 0) values[args[i].Substring(0, eq)] = args[i].Substring(eq + 1);
            }
            // Only the exact text "true" sets Complete and Elevated; anything else leaves them
            // false. The sha2 key maps "present" and "missing", and any other value or absence
            // gives Unknown. Absent tun or wintun keys give FileInfo objects for tun.absent or
            // wintun.absent, relative to the working directory.
            EnvironmentReport env = new EnvironmentReport
            {
                Complete = Flag(values, "complete") == true,
                Elevated = Flag(values, "elevated") == true,
                Tun = new FileInfo(Value(values, "tun") ?? "tun.absent"),
                Wintun = new FileInfo(Value(values, "wintun") ?? "wintun.absent"),
                IsWindows7 = Flag(values, "win7"),
                DllSearchFlags = Flag(values, "dllsearch"),
                DriverInstalled = Flag(values, "driver"),
                IsWindows10OrNewer = Flag(values, "win10"),
                Sha2 = Value(values, "sha2") == "present" ? Sha2Support.Present
                    : Value(values, "sha2") == "missing" ? Sha2Support.Missing : Sha2Support.Unknown,
                OsArch = Value(values, "arch"),
                OsHeader = Value(values, "header")
            };

            // Reads the whole file, so a missing or unreadable path throws here before anything is
            // printed.
            TunnelBlockReason reason = TunnelFailure.Classify(File.ReadAllText(args[0]), env);
            Console.WriteLine("classified: " + reason);
            // The classified reason is passed on, so the printed diagnosis is the one given for
            // that remembered reason.
            TunnelDiagnosis diagnosis = TunnelCapability.Evaluate(env, reason);
            Console.WriteLine("reason: " + diagnosis.Reason);
            Console.WriteLine("headline: " + diagnosis.Headline);
            Console.WriteLine("action: " + diagnosis.Action);
            Console.WriteLine("fix: " + diagnosis.Fix);
            Console.WriteLine("hint: " + TunnelCapability.ModeLineClickHint(diagnosis.Fix));
            // Prints the update link for a first and then a second press of the same diagnosis,
            // using the arch value given on the command line.
            Console.WriteLine("first press: " + TunnelCapability.UpdateLinkForPress(diagnosis, 1, env.OsArch));
            Console.WriteLine("second press: " + TunnelCapability.UpdateLinkForPress(diagnosis, 2, env.OsArch));
            // The cache line is built only when CanRemember allows this reason and environment,
            // with the owner text "example" and the current UTC time.
            if (TunnelCapability.CanRemember(reason, env))
                Console.WriteLine("cache: " + TunnelCapabilityCache.Serialize(reason, "example", DateTime.UtcNow));
            else
                Console.WriteLine("cache: not remembered");
            return 0;
        }

        /// <summary>
        /// Null when the key was not given.
        /// </summary>
        private static string Value(Dictionary<string, string> values, string key)
        {
            string value;
            return values.TryGetValue(key, out value) ? value : null;
        }

        // true/false, or null when absent or anything else: unknown.
        private static bool? Flag(Dictionary<string, string> values, string key)
        {
            // The comparison is exact and case-sensitive, so "True" or "1" count as unknown, just
            // as an absent key does.
            string value = Value(values, key);
            if (value == "true") return true;
            if (value == "false") return false;
            return null;
        }
    }
}

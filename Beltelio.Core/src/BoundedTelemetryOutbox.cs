/*
 * Telemetry events waiting to be sent, kept on disk as one JSON line each in a file per owner hash.
 * A file holds at most MaxEvents; the oldest go first.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Beltelio.Core
{
    public sealed class BoundedTelemetryOutbox
    {
        public const int MaxEvents = 500;
        private readonly string _folder;

        public BoundedTelemetryOutbox(string folder)
        {
            _folder = folder;
        }

        public void Add(string ownerHash, string line)
        {
            List<string> lines = Pending(ownerHash);
            lines.Add(line);
            if (lines.Count > MaxEvents)
                lines.RemoveRange(0, lines.Count - MaxEvents);
            Write(ownerHash, lines);
        }

        // Oldest first.
        public List<string> Pending(string ownerHash)
        {
            string path = FileFor(ownerHash);
            return File.Exists(path) ? new List<string>(File.ReadAllLines(path)) : new List<string>();
        }

        // Drops the oldest count events, the ones a successful send delivered.
        public void Remove(string ownerHash, int count)
        {
            List<string> lines = Pending(ownerHash);
            lines.RemoveRange(0, Math.Min(count, lines.Count));
            Write(ownerHash, lines);
        }

        private void Write(string ownerHash, List<string> lines)
        {
            Directory.CreateDirectory(_folder);
            File.WriteAllLines(FileFor(ownerHash), lines);
        }

        private string FileFor(string ownerHash)
        {
            return Path.Combine(_folder, ownerHash + ".jsonl");
        }
    }
}

/*
 * Reads the cached telemetry owner hash, which holds only for the token whose SHA-256 it was stored
 * with.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using Newtonsoft.Json.Linq;

namespace Beltelio.Core
{
    public sealed class TelemetryOwnerCache
    {
        private readonly string _path;

        public TelemetryOwnerCache(string path)
        {
            _path = path;
        }

        // The owner when the file's token_sha256 is the lowercase hex SHA-256 of the UTF-8 token;
        // null when the token, the file or the match is missing.
        public string Load(string token)
        {
            if (String.IsNullOrEmpty(token) || !File.Exists(_path)) return null;
            JObject cache = JObject.Parse(File.ReadAllText(_path));
            StringBuilder hex = new StringBuilder(64);
            using (SHA256 sha = SHA256.Create())
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(token)))
                    hex.Append(b.ToString("x2"));
            return String.Equals((string)cache["token_sha256"], hex.ToString(), StringComparison.Ordinal)
                ? (string)cache["owner"]
                : null;
        }
    }
}

/*
 * Reads the account token that the current Windows user's data protection keeps in a file, by
 * default Beltelio/token.dat under the local application data folder.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Beltelio.Core
{
    public sealed class DpapiStore
    {
        private readonly string _path;

        public DpapiStore(string path)
        {
            _path = path ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Beltelio", "token.dat");
        }

        // Null when there is no file.
        public string Load()
        {
            if (!File.Exists(_path)) return null;
            byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(_path), null, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(clear);
        }
    }
}

/*
 * Saves and loads named text blobs as name.dat under Program.InstallDir, encrypted with DPAPI for
 * the current user. Each name gets its own entropy. Load falls back to a default on any failure,
 * and Save writes through a temporary file before putting it in place.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TeltaRio
{
    /// Stavy Panelu v souborech .dat, šifrované přes DPAPI pro aktuálního uživatele.
    internal static class Store
    {
        private static string FilePath(string name) { return Path.Combine(Program.InstallDir, name + ".dat"); }
        /// <summary>
        /// Because the entropy includes the name, a file renamed to another name, or read by
        /// another user, fails to decrypt.
        /// </summary>
        private static byte[] Entropy(string name) { return Encoding.UTF8.GetBytes("TeltaRio." + name + ".v1"); }

        internal static string Load(string name = "computers", string empty = "[]")
        {
            try
            {
                // A missing file, a read error or a decrypt failure all return empty, which is
                // "[]" by default.
                if (!File.Exists(FilePath(name))) return empty;
                byte[] clear = ProtectedData.Unprotect(File.ReadAllBytes(FilePath(name)), Entropy(name), DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(clear);
            }
            catch { return empty; }
        }

        internal static void Save(string json, string name = "computers")
        {
            string path = FilePath(name);
            // Empty json deletes the file for every name except computers, which is still
            // encrypted and written.
            if (string.IsNullOrEmpty(json) && name != "computers")
            {
                try { File.Delete(path); } catch { }
                return;
            }
            byte[] blob = ProtectedData.Protect(Encoding.UTF8.GetBytes(json), Entropy(name), DataProtectionScope.CurrentUser);
            string tmp = path + ".tmp";
            // The old file is only replaced after the whole new blob is on disk; File.Replace gets
            // no backup name, so no backup is kept.
            File.WriteAllBytes(tmp, blob);
            if (File.Exists(path)) File.Replace(tmp, path, null);
            else File.Move(tmp, path);
        }
    }
}

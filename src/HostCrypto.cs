using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TeltaRio
{
    /// <summary>
    /// Trvaly klic zarizeni (ECDSA P-256 v CNG, neexportovatelny) a podpisy ve tvaru, ktery cte
    /// TrustCrypto: verejny klic "p256:" + base64 nekomprimovaneho bodu, podpis IEEE P1363.
    /// </summary>
    internal static class HostCrypto
    {
        /// <summary>
        /// Jmeno klice v uloze uctu, pod kterym hostitel bezi (u sluzby SYSTEM); jiny ucet ho
        /// nevidi.
        /// </summary>
        internal const string KeyName = "TeltaRio Host";

        internal static ECDsaCng Identity()
        {
            var prov = CngProvider.MicrosoftSoftwareKeyStorageProvider;
            CngKey k = CngKey.Exists(KeyName, prov)
                ? CngKey.Open(KeyName, prov)
                : CngKey.Create(CngAlgorithm.ECDsaP256, KeyName, new CngKeyCreationParameters
                {
                    Provider = prov,
                    ExportPolicy = CngExportPolicies.None,
                    KeyUsage = CngKeyUsages.Signing,
                });
            return new ECDsaCng(k);
        }

        internal static string PublicKeyString(ECDsaCng k)
        {
            // BCRYPT_ECCPUBLIC_BLOB: magic (4), delka (4), X (32), Y (32).
            byte[] blob = k.Key.Export(CngKeyBlobFormat.EccPublicBlob);
            var raw = new byte[65];
            raw[0] = 4;
            Buffer.BlockCopy(blob, 8, raw, 1, 64);
            return "p256:" + Convert.ToBase64String(raw);
        }

        /// <summary>SHA-256 nad UTF-8 textem, podpis r||s (64 B) v base64.</summary>
        internal static string Sign(ECDsaCng k, string msg)
        {
            return Convert.ToBase64String(k.SignData(Encoding.UTF8.GetBytes(msg), HashAlgorithmName.SHA256));
        }

        internal static byte[] Random(int n)
        {
            var b = new byte[n];
            using (var r = RandomNumberGenerator.Create()) r.GetBytes(b);
            return b;
        }
    }

    /// <summary>
    /// Jednorazovy klic navratu ovladajiciho: relace ho vyda technikovi (Issue), ten se s nim po
    /// vypadku spojeni, odhlaseni/prihlaseni nebo restartu PC prihlasi bez hesla. Plati Life od
    /// vydani, jen pro ucet, kteremu byl vydan, a jen jednou (HostAgent ho po pouziti smaze).
    /// Lezi v Dir (slozka hostitele, nastavi HostAgent), sifrovany DPAPI uctu hostitele; bez Dir
    /// jen v pameti.
    /// </summary>
    internal static class Resume
    {
        internal const string FileName = "resume.bin";
        internal static readonly TimeSpan Life = TimeSpan.FromMinutes(10);
        static readonly byte[] Entropy = Encoding.UTF8.GetBytes("teltario-resume-v1");

        internal static string Dir;
        internal static Func<DateTime> Now = () => DateTime.UtcNow;

        static readonly object g = new object();
        static (string Key, long Acc, DateTime Until)? mem;

        static string FilePath => string.IsNullOrEmpty(Dir) ? null : Path.Combine(Dir, FileName);

        /// <summary>Novy klic pro ucet acc; predchozi tim prestava platit.</summary>
        internal static string Issue(long acc)
        {
            string key = Convert.ToBase64String(HostCrypto.Random(24));
            var e = (key, acc, Until: Now() + Life);
            lock (g)
            {
                mem = e;
                string p = FilePath;
                if (p != null)
                {
                    byte[] b = Encoding.UTF8.GetBytes("v1|" + acc + "|" + e.Until.Ticks + "|" + key);
                    File.WriteAllBytes(p, ProtectedData.Protect(b, Entropy, DataProtectionScope.CurrentUser));
                }
            }
            return key;
        }

        /// <summary>Platny klic (pro vyzvu heslem), jinak null.</summary>
        internal static string Alive() { lock (g) return Load()?.Key; }

        /// <summary>Platny klic vydany uctu acc, jinak null.</summary>
        internal static string Valid(long acc)
        {
            lock (g)
            {
                var e = Load();
                return e != null && e.Value.Acc == acc ? e.Value.Key : null;
            }
        }

        internal static void Clear()
        {
            lock (g)
            {
                mem = null;
                string p = FilePath;
                try { if (p != null && File.Exists(p)) File.Delete(p); } catch { }
            }
        }

        /// <summary>
        /// Caller holds g. Soubor ma prednost (po restartu je pamet prazdna); necitelny nebo
        /// prosly klic se smaze.
        /// </summary>
        static (string Key, long Acc, DateTime Until)? Load()
        {
            string p = FilePath;
            if (p != null)
            {
                mem = null;
                if (!File.Exists(p)) return null;
                try
                {
                    string s = Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(p), Entropy, DataProtectionScope.CurrentUser));
                    string[] f = s.Split('|');
                    if (f.Length == 4 && f[0] == "v1" && long.TryParse(f[1], out long acc) && long.TryParse(f[2], out long t)
                        && t > 0 && t <= DateTime.MaxValue.Ticks && f[3].Length > 0)
                        mem = (f[3], acc, new DateTime(t, DateTimeKind.Utc));
                }
                catch { }
            }
            if (mem != null && Now() < mem.Value.Until) return mem;
            mem = null;
            if (p != null) try { File.Delete(p); } catch { }
            return null;
        }
    }

    /// <summary>Log s rotaci: nad maxBytes se soubor posune na .1 (.1 na .2 ...), celkem keep souboru.</summary>
    internal static class LogFile
    {
        static readonly object g = new object();

        /// <summary>true, kdyz soubor prave vznikl (volajici mu nastavi prava).</summary>
        internal static bool Append(string path, string text, long maxBytes, int keep)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            lock (g)
            {
                var fi = new FileInfo(path);
                if (fi.Exists && fi.Length + b.Length > maxBytes)
                {
                    for (int i = keep - 1; i >= 1; i--)
                    {
                        string from = i == 1 ? path : path + "." + (i - 1), to = path + "." + i;
                        if (File.Exists(to)) File.Delete(to);
                        if (File.Exists(from)) File.Move(from, to);
                    }
                    if (File.Exists(path)) File.Delete(path);
                }
                bool created = !File.Exists(path);
                using (var f = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete))
                    f.Write(b, 0, b.Length);
                return created;
            }
        }
    }
}

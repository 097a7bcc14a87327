using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TeltaRio
{
    /// <summary>
    /// Aktualizace nainstalovaneho panelu: nova verze se podepisuje oddelenym podpisem CMS (base64)
    /// stejnym certifikatem jako program (PelroLia s.r.o., retez k pripnutemu korenu jako v instalacnim
    /// skriptu). Stary exe se prejmenuje na .old, novy se spusti a po konci stareho .old smaze.
    /// </summary>
    internal static partial class Updater
    {
        internal static Version Current => typeof(Updater).Assembly.GetName().Version;

        /// <summary>Novejsi verze nalezena na webu (pro stranku), jinak null.</summary>
        internal static string AvailableVer;

        static string Self => typeof(Updater).Assembly.Location;

        // Aktualizuje se jen nainstalovany panel, ne kopie spustena odjinud (bez instalace).
        static bool RunsInstalled => SetupGate.SamePath(Path.GetFullPath(Self), Program.InstalledExe);

        /// <summary>Null = vymeneno a nova verze spustena; jinak duvod (text pro uzivatele).</summary>
        internal static string Apply(byte[] exe, string sig, bool hidden)
        {
            string why = Check(exe, sig, out byte[] cms);
            if (why != null) return why;
            if (!RunsInstalled) return Tr.T("upd.apply.portable");
            if (!SignedByUs(exe, cms)) return Tr.T("upd.apply.sigfail");
            string target = Self, fresh = target + ".new", old = target + ".old";
            try
            {
                File.WriteAllBytes(fresh, exe);
                if (File.Exists(old)) File.Delete(old);
                // Bezici exe jde prejmenovat, ne prepsat.
                File.Move(target, old);
                try { File.Move(fresh, target); }
                catch { File.Move(old, target); throw; }
                Process.Start(new ProcessStartInfo(target, (hidden ? "--minimized " : "") + "--updated " + Process.GetCurrentProcess().Id)
                    { UseShellExecute = false, WorkingDirectory = Path.GetDirectoryName(target) })?.Dispose();
            }
            catch (Exception e)
            {
                try { File.Delete(fresh); } catch { }
                return Tr.F("upd.apply.swap", e.Message);
            }
            return null;
        }

        /// <summary>Kontroly bez prostredi: verze novejsi nez tato a podpis v base64. Null = projde.</summary>
        internal static string Check(byte[] exe, string sig, out byte[] cms)
        {
            cms = null;
            Version v = ExeVersion(exe);
            if (v == null || SetupGate.Norm(v) <= SetupGate.Norm(Current)) return Tr.T("upd.apply.notnewer");
            try { cms = Convert.FromBase64String(sig ?? ""); } catch (FormatException) { }
            if (cms == null || cms.Length == 0) return Tr.T("upd.apply.badsig");
            return null;
        }

        static Version ExeVersion(byte[] exe)
        {
            if (exe == null || exe.Length == 0) return null;
            string tmp = Path.Combine(Path.GetTempPath(), "TeltaRio-upd-" + Guid.NewGuid().ToString("N") + ".exe");
            try { File.WriteAllBytes(tmp, exe); return AssemblyName.GetAssemblyName(tmp).Version; }
            catch { return null; }
            finally { try { File.Delete(tmp); } catch { } }
        }

        /// <summary>
        /// Podpis sedi na bajty exe a podepsal ho nas certifikat: jediny podepisujici, EKU podepisovani kodu
        /// a Artifact Signing, subjekt O=PelroLia s.r.o., C=CZ (z DER) a retez konci pripnutym korenem.
        /// </summary>
        internal static bool SignedByUs(byte[] exe, byte[] sig)
        {
            try
            {
                var cms = new SignedCms(new ContentInfo(exe), true);
                cms.Decode(sig);
                cms.CheckSignature(true);
                if (cms.SignerInfos.Count != 1) return false;
                X509Certificate2 leaf = cms.SignerInfos[0].Certificate;
                if (leaf == null || !Eku(leaf, "1.3.6.1.5.5.7.3.3") || !Eku(leaf, "1.3.6.1.4.1.311.97.1.0")
                    || !OurSubject(leaf.SubjectName.RawData)) return false;
                using (var chain = new X509Chain())
                {
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.AllowUnknownCertificateAuthority
                        | X509VerificationFlags.IgnoreNotTimeValid;
                    chain.ChainPolicy.ExtraStore.AddRange(cms.Certificates);
                    chain.ChainPolicy.ExtraStore.Add(new X509Certificate2(Convert.FromBase64String(Elevate.RootB64)));
                    if (!chain.Build(leaf)) return false;
                    X509Certificate2 top = chain.ChainElements[chain.ChainElements.Count - 1].Certificate;
                    using (SHA256 sha = SHA256.Create())
                        return BitConverter.ToString(sha.ComputeHash(top.RawData)).Replace("-", "") == Elevate.RootHash;
                }
            }
            catch { return false; }
        }

        static bool Eku(X509Certificate2 c, string oid)
        {
            foreach (X509Extension e in c.Extensions)
                if (e is X509EnhancedKeyUsageExtension u)
                    foreach (Oid o in u.EnhancedKeyUsages) if (o.Value == oid) return true;
            return false;
        }

        // Name ::= SEQUENCE OF SET OF SEQUENCE { OID, retezec }; O i C prave jednou a presne takove.
        static bool OurSubject(byte[] der)
        {
            try
            {
                int p = 0, o = 0, c = 0;
                if (der[p++] != 0x30) return false;
                int end = Len(der, ref p) + p;
                while (p < end)
                {
                    if (der[p++] != 0x31) return false;
                    int setEnd = Len(der, ref p) + p;
                    while (p < setEnd)
                    {
                        if (der[p++] != 0x30) return false;
                        int next = Len(der, ref p) + p;
                        if (der[p++] != 0x06) return false;
                        int ol = Len(der, ref p);
                        string oid = BitConverter.ToString(der, p, ol);
                        p += ol + 1;
                        int t = der[p - 1], vl = Len(der, ref p);
                        string val = t == 0x0C || t == 0x13 ? Encoding.UTF8.GetString(der, p, vl) : "?";
                        if (oid == "55-04-0A" && (++o > 1 || val != "PelroLia s.r.o.")) return false;
                        if (oid == "55-04-06" && (++c > 1 || val != "CZ")) return false;
                        p = next;
                    }
                }
                return o == 1 && c == 1;
            }
            catch { return false; }
        }

        static int Len(byte[] d, ref int p)
        {
            int n = d[p++];
            if (n < 0x80) return n;
            int k = n & 0x7f, v = 0;
            if (k > 3) throw new FormatException();
            while (k-- > 0) v = (v << 8) | d[p++];
            return v;
        }

        /// <summary>Nainstalovany panel po startu: po aktualizaci pocka na konec predchozi verze a smaze .old.</summary>
        internal static void AfterStart(string[] args)
        {
            int i = Array.IndexOf(args, "--updated");
            if (i >= 0 && i + 1 < args.Length && int.TryParse(args[i + 1], out int pid))
                try { using (Process p = Process.GetProcessById(pid)) p.WaitForExit(15000); } catch { }
            try { string old = Self + ".old"; if (File.Exists(old)) File.Delete(old); } catch { }
        }
    }
}

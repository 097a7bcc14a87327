using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace TeltaRio
{
    /// <summary>
    /// Odkud se smí načítat knihovny: rozhodnutí při startu podle místa exe, jména knihoven,
    /// které nese exe, a kontroly identity managed knihovny před načtením. Jen čisté funkce.
    /// </summary>
    internal static class LibPaths
    {
        /// <summary>Reject = tento start odtud nesmí, Safe = hledání DLL omezit (exe mimo
        /// instalaci), InstalledPreload = nainstalované exe, nativní knihovny vedle něj.</summary>
        internal enum DllMode { Reject, Safe, InstalledPreload }

        /// <summary>Kde leží exe: jinde, v %LOCALAPPDATA%\TeltaRio, v Program Files\TeltaRio.</summary>
        internal enum Place { Elsewhere, AppData, ProgramDir }

        /// <summary>Nativní knihovny, které exe nese jako prostředky lib.&lt;jméno&gt;.</summary>
        internal static readonly string[] Native = { "nsrmedia.dll", "nsrp2p.dll", "WebView2Loader.dll" };

        // Managed knihovny (WebView2 SDK) a token klíče, kterým jsou podepsané.
        const string WebView2Token = "2a8ab48044d2601e";
        static readonly Dictionary<string, string> Managed = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Microsoft.Web.WebView2.Core", WebView2Token },
            { "Microsoft.Web.WebView2.WinForms", WebView2Token },
        };

        /// <summary>Rodič cesty ve tvaru Windows (i pod Mono); kořen disku zůstává "C:\".</summary>
        internal static string WinParent(string path)
        {
            if (path == null) return null;
            int i = path.LastIndexOf('\\');
            if (i < 0) return null;
            return i == 2 && path[1] == ':' ? path.Substring(0, 3) : path.Substring(0, i);
        }

        internal static Place Locate(string exeCan, string instCan, string appCan)
        {
            string dir = WinParent(exeCan);
            if (dir == null) return Place.Elsewhere;
            if (instCan != null && string.Equals(dir, instCan, StringComparison.OrdinalIgnoreCase)) return Place.ProgramDir;
            if (appCan != null && string.Equals(dir, appCan, StringComparison.OrdinalIgnoreCase)) return Place.AppData;
            return Place.Elsewhere;
        }

        /// <summary>
        /// Služba a její pomocník běží jen z Program Files\TeltaRio; nainstalované exe zavádí
        /// knihovny vedle sebe; cokoli odjinud (instalačka, jen spustit, staging) hledá DLL omezeně.
        /// </summary>
        internal static DllMode Decide(string[] args, Place where)
        {
            bool svc = Array.Exists(args ?? new string[0], a => a == "--service" || a == "--host-helper");
            if (svc) return where == Place.ProgramDir ? DllMode.InstalledPreload : DllMode.Reject;
            return where == Place.Elsewhere ? DllMode.Safe : DllMode.InstalledPreload;
        }

        /// <summary>Jméno souboru, které znamená „jen spustit bez instalace“ (NS Remote Fast,
        /// přenosná verze), třeba i s " (1)" od prohlížeče.</summary>
        internal static bool IsRunOnlyName(string file)
        {
            if (string.IsNullOrEmpty(file)) return false;
            return file.IndexOf("fast", StringComparison.OrdinalIgnoreCase) >= 0
                || file.IndexOf("portable", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Konfigurace, která by změnila načítání sestavení: soubor .config vedle exe, jiný
        /// konfigurační soubor, privatePath nebo appDomainManager. Null = nic takového.
        /// </summary>
        internal static string ConfigRefusal(string exe, Func<string, bool> exists, string cfgFile, string privateBinPath, bool domainManager)
        {
            string beside = exe + ".config";
            if (exists(beside)) return Tr.F("lib.cfg.file", beside.Substring(beside.LastIndexOfAny(new[] { '\\', '/' }) + 1));
            if (!string.IsNullOrEmpty(cfgFile) && !SetupGate.SamePath(cfgFile, beside) && exists(cfgFile))
                return Tr.F("lib.cfg.cfg", cfgFile);
            if (!string.IsNullOrEmpty(privateBinPath)) return Tr.T("lib.cfg.path");
            if (domainManager) return Tr.T("lib.cfg.dm");
            return null;
        }

        /// <summary>Cesta ke knihovně ve složce knihoven pro žádost o sestavení; null = cizí jméno.</summary>
        internal static string Candidate(string dir, string name)
        {
            if (dir == null || name == null) return null;
            string simple = name.Split(',')[0].Trim();
            return Managed.ContainsKey(simple) ? System.IO.Path.Combine(dir, simple + ".dll") : null;
        }

        /// <summary>
        /// Sestavení z disku odpovídá žádosti: naše jméno, žádost o náš klíč, stejné jméno,
        /// podpis naším klíčem, stejná verze a neutrální kultura.
        /// </summary>
        internal static bool IdentityOk(string requested, AssemblyName actual, out string why)
        {
            AssemblyName want = null;
            try { want = new AssemblyName(requested); } catch { }
            string token;
            if (want == null || want.Name == null || !Managed.TryGetValue(want.Name, out token)) { why = Tr.T("lib.why.name"); return false; }
            string asked = Hex(want.GetPublicKeyToken());
            if (asked != token) { why = Tr.F("lib.why.key", asked ?? Tr.T("lib.why.none")); return false; }
            if (actual == null) { why = Tr.T("lib.why.notnet"); return false; }
            if (!string.Equals(actual.Name, want.Name, StringComparison.OrdinalIgnoreCase)) { why = Tr.F("lib.why.othername", actual.Name); return false; }
            string has = Hex(actual.GetPublicKeyToken());
            if (has != token) { why = Tr.F("lib.why.sig", has ?? Tr.T("lib.why.none")); return false; }
            if (want.Version != null && actual.Version != want.Version) { why = Tr.F("lib.why.ver", actual.Version, want.Version); return false; }
            if (!string.IsNullOrEmpty(actual.CultureName)) { why = Tr.F("lib.why.culture", actual.CultureName); return false; }
            why = null;
            return true;
        }

        static string Hex(byte[] b)
        {
            return b == null || b.Length == 0 ? null : string.Concat(b.Select(x => x.ToString("x2")));
        }

        internal static bool SameBytes(byte[] a, byte[] b)
        {
            if (a == null || b == null || a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>
        /// Knihovny se jménem našich knihoven ve složce, ze které se spouští (mimo složku
        /// knihoven): Windows nebo CLR by je mohly načíst místo našich.
        /// </summary>
        internal static List<string> Planted(string exeDir, string libDir, Func<string, bool> exists)
        {
            var bad = new List<string>();
            if (exeDir == null || SetupGate.SamePath(exeDir, libDir)) return bad;
            foreach (string name in Native.Concat(Managed.Keys.Select(k => k + ".dll")))
            {
                string p = System.IO.Path.Combine(exeDir, name);
                if (exists(p)) bad.Add(p);
            }
            return bad;
        }
    }
}

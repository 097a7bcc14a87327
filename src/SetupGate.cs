/*
 * Static helpers for the installer, with no shared state. They compare versions after filling in
 * missing parts, read the silent and log switches from the command line, and turn install-script
 * exit codes into Czech messages. They also normalize paths so a requested path can be compared
 * with the resolved one, and check log file and folder attributes. The checks return a reason
 * text, or null when nothing is wrong, and the last two helpers build log file names and log
 * lines.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.ServiceProcess;
using System.Windows.Forms;

namespace TeltaRio
{
    internal static class SetupGate
    {
        internal const int ExitOk = 0, ExitFailed = 1, ExitService = 2, ExitNewer = 3;
        internal const string LogName = "TeltaRio-Setup.log";
        /// <summary>
        /// Kept apart from the script codes that ScriptExitText handles, so it gets its own message
        /// there.
        /// </summary>
        internal const int ScriptNotRun = -1;

        // X.Y.Z.0 proti X.Y.Z.W, jinak se dvě podoby téže verze nepoznají
        internal static Version Norm(Version v)
        {
            return v == null ? null : new Version(Math.Max(v.Major, 0), Math.Max(v.Minor, 0), Math.Max(v.Build, 0),
                Math.Max(v.Revision, 0));
        }

        internal static Version Parse(string s)
        {
            Version v;
            // Null, blank or unparseable input gives null instead of throwing.
            return Version.TryParse((s ?? "").Trim(), out v) ? Norm(v) : null;
        }

        // Nejvyšší z verzí Panelu a služby, která je novější než setup; jinak null
        internal static Version Newer(Version setup, Version panel, Version service)
        {
            var s = Norm(setup) ?? new Version(0, 0, 0, 0);
            Version best = null;
            foreach (var v in new[] { Norm(panel), Norm(service) })
                if (v != null && v > s && (best == null || v > best)) best = v;
            return best;
        }

        internal static string NewerText(Version v, string lang = null)
        {
            return string.Format(lang == null ? Tr.T("setup.newer") : Tr.In(lang, "setup.newer"), Norm(v).ToString(3));
        }

        internal static bool Silent(string[] args)
        {
            // Only whole arguments match, case-insensitively; null args counts as no arguments.
            return Array.Exists(args ?? new string[0],
                a => string.Equals(a, "/S", StringComparison.OrdinalIgnoreCase)
                  || string.Equals(a, "/silent", StringComparison.OrdinalIgnoreCase));
        }
        // /LOG="cesta" i /LOG:cesta, uvozovky kolem cesty se odříznou
        internal static string LogArg(string[] args)
        {
            // The length check guarantees raw[4] exists and at least one character follows the
            // separator. An argument that trims to empty is skipped and later arguments are still
            // tried.
            foreach (var raw in args ?? new string[0])
                if (raw != null && raw.Length > 5
                    && raw.StartsWith("/LOG", StringComparison.OrdinalIgnoreCase) && (raw[4] == '=' || raw[4] == ':'))
                {
                    var p = raw.Substring(5).Trim().Trim('"');
                    if (p.Length > 0) return p;
                }
            return null;
        }
        // Text ke kódu odchodu instalačního skriptu, jen česky.
        internal static string ScriptExitText(int code)
        {
            // Any code not listed falls to the default message, which still shows the number.
            switch (code)
            {
                case 0: return "služba nainstalovaná";
                case 1: return "služba neodpověděla nebo se nespustila (--install-service skončil chybou, podrobnosti v service.log)";
                case 10: return "kopie do Program Files\\TeltaRio se nepovedla nebo složka nemá bezpečná oprávnění (kód " + code + ")";
                case 11: return "služba v Program Files je novější než instalátor (kód " + code + ")";
                case 12: return "instalační soubor nemá platný podpis PelroLia s.r.o. (kód " + code + ")";
                case 13: return "službu se nepodařilo nainstalovat, např. starou službu nešlo zastavit (kód " + code + ")";
                case 14: return "Windows mají službu NS Remote rozpracovanou z dřívější instalace (označená ke smazání nebo bez klíče v registru), pomůže jen restart počítače (kód " + code + ", přesná příčina řádek výš, případně v service.log)";
                case ScriptNotRun: return "Windows nedostal svolení (dotaz UAC odmítnut) nebo PowerShell nešel spustit";
                default: return "službu se nepodařilo nainstalovat (kód " + code + ")";
            }
        }

        // Sjednotí zápis cesty (lomítka, \\?\, \\.\, \\?\UNC\), aby šly dvě cesty porovnat.
        internal static string NormFinal(string p)
        {
            if (string.IsNullOrEmpty(p)) return p;
            var q = p.Replace('/', '\\');
            // The prefix is 8 characters, so \\?\UNC\server\share becomes \\server\share.
            if (q.StartsWith(@"\\?\UNC\", StringComparison.OrdinalIgnoreCase)) q = @"\\" + q.Substring(8);
            else if (q.StartsWith(@"\\?\", StringComparison.Ordinal) || q.StartsWith(@"\\.\", StringComparison.Ordinal)) q = q.Substring(4);
            // Roots such as C:\ keep their backslash, while longer paths lose trailing ones, so
            // C:\a\ equals C:\a.
            return q.Length <= 3 ? q : q.TrimEnd('\\');
        }
        internal static bool SamePath(string requested, string final)
        {
            // Null on either side is never the same path.
            return requested != null && final != null && string.Equals(NormFinal(requested), NormFinal(final),
                StringComparison.OrdinalIgnoreCase);
        }

        // Log instalace nesmí být složka ani odkaz, nesmí vést jinam a jeho vlastníkem smí být jen SYSTEM,
        // Administrators nebo týž uživatel.
        internal static string LogFileProblem(bool isDir, bool reparse, uint links, string ownerSid,
            string requested, string final, string selfSid = null)
        {
            // The checks run in order and only the first failure is reported; its text has no
            // diacritics.
            if (isDir) return "je to slozka";
            var link = DataGuard.LinkProblem(false, links, reparse);
            if (link != null) return link;
            if (!SamePath(requested, final)) return "cesta vede jinam (" + (NormFinal(final) ?? "?") + ")";
            // The owner passes if DataGuard.TrustedSid accepts it or it equals selfSid ignoring
            // case; a null selfSid leaves only the first test.
            if (!DataGuard.TrustedSid(ownerSid) && (selfSid == null || !string.Equals(ownerSid, selfSid,
                    StringComparison.OrdinalIgnoreCase)))
                return "vlastnik " + (ownerSid ?? "?") + " neni SYSTEM ani Administrators";
            return null;
        }
        // Složka pro log musí být skutečná složka na požadované cestě, kterou smí měnit jen SYSTEM a Administrators.
        internal static string LogDirProblem(bool isDir, bool reparse, string requested, string final, string ownerSid,
            IEnumerable<DataGuard.Ace> aces)
        {
            // Unlike the file check, there is no exception for the current user: owner and ACEs go
            // to DataGuard.Decide, and anything but Verdict.Ok is rejected.
            if (!isDir) return "neni slozka";
            if (reparse) return "slozka je odkaz (reparse point)";
            if (!SamePath(requested, final)) return "slozka vede jinam (" + (NormFinal(final) ?? "?") + ")";
            if (DataGuard.Decide(ownerSid, aces) != DataGuard.Verdict.Ok)
                return "slozku smi menit i jini nez SYSTEM a Administrators";
            return null;
        }
        // Čas a kus GUID v názvu, aby se logy souběžných instalací nepřepisovaly.
        internal static string RandomLogName(DateTime now, Guid g)
        {
            // The timestamp has second precision; the first 12 of the GUID's 32 hex digits
            // separate runs started in the same second.
            return "TeltaRio-Setup-" + now.ToString("yyyyMMdd-HHmmss") + "-" + g.ToString("N").Substring(0, 12) + ".log";
        }
        internal static string LogLine(DateTime now, Version setup, string text)
        {
            // A missing setup version prints as 0.0.0. CR and LF become spaces so each entry stays
            // on one line.
            return now.ToString("yyyy-MM-dd HH:mm:ss") + " NS Remote " + (Norm(setup) ?? new Version(0, 0, 0, 0)).ToString(3)
                + " instalace: " + (text ?? "").Replace("\r", " ").Replace("\n", " ");
        }
    }
}

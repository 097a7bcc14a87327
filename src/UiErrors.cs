/*
 * Decides what to do after an exception on the UI thread. Recoverable admits only argument,
 * invalid-operation and disposed-object errors whose top frame is in Windows Forms. Decide then
 * continues, ends the session or crashes, depending on whether a session host is live and on the
 * frames in the stack. LogLine formats a short record of the error and the chosen action.
 */
using System;
using System.Collections.Generic;

namespace TeltaRio
{
    // Rozhodnutí, zda chyba v UI vlákně jde přežít, nebo ukončí relaci či proces.
    internal static class UiErrors
    {
        internal static bool Recoverable(Exception e)
        {
            if (e == null) return false;
            if (e is OutOfMemoryException || e is AccessViolationException ||
                e is StackOverflowException || e is System.Security.SecurityException)
                return false;
            if (!(e is ArgumentException || e is InvalidOperationException ||
                e is ObjectDisposedException)) return false;
            // Rozhoduje jen nejvyšší rámec zásobníku.
            string where = (e.StackTrace ?? "").TrimStart();
            int nl = where.IndexOf('\n');
            if (nl >= 0) where = where.Substring(0, nl);
            // A top frame outside System.Windows.Forms, for example in TeltaRio code, makes the
            // error unrecoverable.
            return where.Contains("System.Windows.Forms.");
        }

        internal enum Act
        {
            Continue,
            EndSession,
            Crash,
        }

        private static readonly string[] TechFrames = {
            "TeltaRio.SessionHost.", "TeltaRio.SessionForm.",
            "TeltaRio.MainForm.", "TeltaRio.WebForm."
        };

        internal static Act Decide(Exception e, bool hostProcess, bool hostLive)
        {
            // The checks are ordered. An unrecoverable error always crashes, and with no live host
            // nothing is ended. In the host process any recoverable error ends the session.
            // Elsewhere, only stacks that touch TechFrames and no HostFrames continue.
            if (!Recoverable(e)) return Act.Crash;
            if (!hostLive) return Act.Continue;
            if (hostProcess) return Act.EndSession;
            return TechOnly(e.StackTrace) ? Act.Continue : Act.EndSession;
        }

        private static readonly string[] HostFrames = {
            "TeltaRio.HostUI", "TeltaRio.ConsentForm", "TeltaRio.Consent", "TeltaRio.Banner",
            "TeltaRio.HostAgent", "TeltaRio.HostSession", "TeltaRio.HostExtra",
            "TeltaRio.HostPause"
        };

        internal static bool TechOnly(string stack)
        {
            string s = stack ?? "";
            // Host frames take precedence, so a stack containing both kinds gives false. Matching
            // is by substring, so "TeltaRio.Consent" also matches ConsentForm frames.
            foreach (string h in HostFrames) if (s.Contains(h)) return false;
            foreach (string t in TechFrames) if (s.Contains(t)) return true;
            return false;
        }

        // Záznam s nejvýše šesti řádky zásobníku.
        internal static string LogLine(Exception e, Act act)
        {
            switch (act)
            {
                case Act.EndSession: return LogLine(e, "relace ukoncena");
                case Act.Continue: return LogLine(e, "pokracuji");
                default: return LogLine(e, "konec");
            }
        }

        internal static string LogLine(Exception e, bool recovered)
        {
            return LogLine(e, recovered ? "pokracuji" : "konec");
        }

        private static string LogLine(Exception e, string what)
        {
            // Keeps the first six non-empty trimmed lines, joined by " | ". A null exception gives
            // "?" and no frames.
            string[] st = (e != null ? e.StackTrace ?? "" : "").Replace("\r", "").Split('\n');
            List<string> kept = new List<string>();
            foreach (string l in st)
            {
                string t = l.Trim();
                if (t.Length > 0) kept.Add(t);
                if (kept.Count == 6) break;
            }
            return "chyba v okne (" + what + "): " + (e == null ? "?" : e.GetType().FullName + ": " + e.Message)
                + " | " + string.Join(" | ", kept.ToArray());
        }
    }
}

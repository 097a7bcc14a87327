/*
 * Turns a firewall check into a note about direct connections. Decide reduces the raw facts (the
 * running program path, whether a rule exists and is enabled, which program it names, its profile
 * mask and the current profile) to a State. Note returns text only for failure reasons where the
 * firewall could be the cause. Probe is a settable delegate that defaults to ProbeWindows, so the
 * check can be replaced.
 */
using System;
using System.IO;
using System.Reflection;

namespace TeltaRio
{
    internal static partial class P2PFirewall
    {
        internal const string NoServiceNote = "prime spojeni: chybi pravidlo firewallu (aplikace bez instalace sluzby)";
        internal const string MissingNote = "prime spojeni: chybi pravidlo firewallu NS Remote (sluzba ho zalozi po aktualizaci, jinak pomuze instalace z webu)";
        internal const string OffNote = "prime spojeni: pravidlo firewallu NS Remote je vypnute";
        internal const string PublicNote = ("prime spojeni: sit je verejna, pravidlo " +
                                "firewallu plati jen v soukrome a domenove siti");

        internal enum State { Unknown, Ok, Missing, Off, Public, NoService }
        internal static Func<State> Probe = ProbeWindows;

        internal static bool Relevant(string why)
        {
            // These are the reasons P2PDiag.Reason gives when both sides had candidates.
            // "noremote", "nolocal" and every other reason get no firewall note.
            return why == "ice" || why == "lan" || why == "nosrflx";
        }

        internal static string Note(string why, State st)
        {
            if (!Relevant(why)) return null;
            switch (st)
            {
                case State.NoService: return NoServiceNote;
                case State.Public: return PublicNote;
                case State.Off: return OffNote;
                case State.Missing: return MissingNote;
            }
            // Ok and Unknown give no note.
            return null;
        }

        internal static string ExpectedProgram()
        {
            // Decide compares both the running program and the rule's program against this path.
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                "TeltaRio", "TeltaRio.exe");
        }

        static bool SamePath(string a, string b)
        {
            try
            {
                // Only the first argument has environment variables expanded, so a rule path
                // written with %ProgramFiles% still matches. A null or unparseable path compares
                // as different instead of throwing.
                return a != null && b != null &&
                    string.Equals(Path.GetFullPath(Environment.ExpandEnvironmentVariables(a)),
                        Path.GetFullPath(b), StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        internal static State Decide(string self, string expected, bool found, bool enabled,
            string app, int profiles, int current)
        {
            // The checks run in order. A copy running from anywhere but the expected path cannot
            // be covered by the rule, so NoService wins over every other state.
            if (!SamePath(self, expected)) return State.NoService;
            if (!found || !SamePath(app, expected)) return State.Missing;
            if (!enabled) return State.Off;
            // A current of 0 means the active profile is unknown and never gives Public. For
            // example, profiles 3 and current 4 share no bit, so the result is Public, while
            // current 2 gives Ok.
            if (current != 0 && (profiles & current) == 0) return State.Public;
            return State.Ok;
        }

        static object Get(object o, string prop)
        {
            // Reads a property by name through late binding, so it works on objects whose type is
            // known only at run time, such as COM objects.
            return o.GetType().InvokeMember(prop, BindingFlags.GetProperty, null, o, null);
        }
    }
}

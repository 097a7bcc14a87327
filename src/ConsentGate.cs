using System;
using System.Diagnostics;

namespace TeltaRio
{
    /// <summary>
    /// Evidence otevřených souhlasových dotazů. Dokud je některý na obrazovce, Any je true
    /// (schránka se technikovi neposílá) a odpověď platí jen z živého držení.
    /// </summary>
    internal static class ConsentGate
    {
        internal enum Kind { Pair, Claim, Session }

        // Držení žije o chvíli déle než odpočet dialogu; pozdější Ano už nic nepotvrdí.
        internal static readonly TimeSpan Window = TimeSpan.FromSeconds(ConsentLogic.Seconds + 5);

        static readonly object g = new object();
        static readonly Stopwatch mono = Stopwatch.StartNew();
        static Func<TimeSpan> clock = () => mono.Elapsed;
        static int open, era;

        internal sealed class Hold : IDisposable
        {
            readonly TimeSpan at;
            readonly int myEra;
            bool done;
            internal Hold(TimeSpan at, int era) { this.at = at; myEra = era; }
            /// <summary>Nezrušené, ze stejné éry (bez ResetForTest) a v časovém okně.</summary>
            internal bool Live { get { lock (g) return !done && myEra == era && clock() - at < Window; } }
            public void Dispose()
            {
                lock (g)
                {
                    if (done) return;
                    done = true;
                    // po ResetForTest se počítadlo začalo znovu od nuly, staré držení ho nesníží
                    if (myEra == era && open > 0) open--;
                }
            }
        }

        internal static Hold Enter(Kind kind)
        {
            lock (g) { open++; return new Hold(clock(), era); }
        }

        internal static bool Any { get { lock (g) return open > 0; } }

        /// <summary>
        /// O trvalý přístup žádá technik, který je právě připojený a ovládá myš a klávesnici:
        /// potvrdit to může i on, zdroj posledního vstupu se proto zaznamená. Ostatní dotazy
        /// smí potvrdit jen člověk u počítače, vstup na dálku se během nich blokuje.
        /// </summary>
        internal static bool RemoteMayConfirm(Kind kind) => kind == Kind.Pair;

        /// <summary>Self-test: nová éra, nic otevřeno; now = vlastní monotónní hodiny (null = skutečné).</summary>
        internal static void ResetForTest(Func<TimeSpan> now)
        {
            lock (g) { clock = now ?? (() => mono.Elapsed); open = 0; era++; }
        }

        internal static ConsentView PairView(string name, string email, string fp)
        {
            var v = new ConsentView
            {
                Title = Tr.T("host.pair.title"),
                Heading = Tr.T("consent.pair.heading"),
                Lead = Tr.F("consent.pair.lead", name, email),
                BlockNote = Tr.T("consent.pair.fphint"),
                Scam = Tr.T("consent.pair.scam"),
                Hint = Tr.T("consent.pair.revoke"),
            };
            v.Rows.Add((Tr.T("consent.ui.tech"), name ?? "", ConsentRow.Plain));
            v.Rows.Add((Tr.T("consent.ui.email"), email ?? "", ConsentRow.Plain));
            v.Rows.Add((Tr.T("consent.ui.techfp"), fp, ConsentRow.Code));
            return v;
        }

        /// <summary>Souhlas s každou relací (HostAgent.ConsentEach); kód technika jen u ověřeného klíče.</summary>
        internal static ConsentView SessionView(string name, string email, string fp, bool viewOnly, string ai)
        {
            var v = new ConsentView
            {
                Title = Tr.T("consent.sess.title"),
                Heading = Tr.T("consent.sess.heading"),
                Alert = ai != null ? AiNotice.Second : null,
                Lead = Tr.F(viewOnly ? "consent.sess.lead.view" : "consent.sess.lead", name, email),
                Scam = Tr.T("consent.claim.scam"),
                HumanOnly = Tr.T("consent.humanonly"),
            };
            v.Rows.Add((Tr.T("consent.ui.tech"), name ?? "", ConsentRow.Plain));
            v.Rows.Add((Tr.T("consent.ui.email"), email ?? "", ConsentRow.Plain));
            if (fp != null) v.Rows.Add((Tr.T("consent.ui.techfp"), fp, ConsentRow.Code));
            return v;
        }
    }

    /// <summary>Pravidla odpovědi na souhlasový dotaz a texty tlačítek a odpočtu.</summary>
    internal static class ConsentLogic
    {
        internal enum Answer { Yes, No }

        internal const int Seconds = 60;

        /// <summary>Platí jen Ano, zmáčknuté před vypršením odpočtu, z živého držení.</summary>
        internal static bool Accepted(Answer a, bool timedOut, bool gateLive) => a == Answer.Yes && !timedOut && gateLive;

        internal static string YesText => Tr.T("consent.ui.yes");
        internal static string NoText => Tr.T("consent.ui.no");
        internal static string Left(int sec) => Tr.F("consent.ui.left", sec + " s");
        // nejširší text odpočtu je ten dvoumístný na začátku
        internal static string CountdownWidest => Left(Seconds);
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TeltaRio
{
    /// <summary>
    /// Prirazeni pocitace k uctu (pripnuti klice majitele). Ask spoji odpoved serveru (akmatch)
    /// se souhlasem cloveka u pocitace; vysledek je jednorazovy (Take) a pripne ho TrustStore.PinOwner.
    /// Poradi kontrol: klic -> pauza -> blokace po heslu -> spojeni -> mistni limit -> server -> okno.
    /// </summary>
    internal sealed class OwnerClaim
    {
        internal string Acct, Ak, PrevAcct, PrevAk, Kind;
        internal object Chain;
        private int taken;

        /// Souhlas plati pro jedno pripnuti.
        internal bool Take() => Interlocked.Exchange(ref taken, 1) == 0;

        internal static readonly TimeSpan Cooldown = TimeSpan.FromMinutes(10);
        internal static readonly TimeSpan LocalWindow = TimeSpan.FromMinutes(10);
        const int LocalMax = 3;

        internal static string CheckHint => Tr.T("consent.claim.checkhint");
        internal static string NotYoursHint => Tr.T("consent.claim.notyours");
        internal static string PausedErr => Tr.T("consent.claim.paused");
        internal static string LocalLimitErr => Tr.T("consent.claim.locallimit");
        internal static string KeyMismatchErr => Tr.T("consent.claim.keymismatch");
        internal static string ServerTimeoutErr => Tr.T("consent.claim.srvtimeout");
        internal static string ServerOfflineErr => Tr.T("consent.claim.srvoffline");
        internal static string ServerUnverifiedErr => Tr.T("consent.claim.srvunverified");
        internal static string NotConfirmedErr => Tr.T("consent.claim.notconfirmed");
        internal static string BadKeyErr => Tr.T("consent.claim.badkey");
        internal static string CooldownErr => Tr.T("consent.claim.cooldown");

        // Pauza bezi na monotonnich hodinach; po restartu se jednou odvodi z trust.json (clmiss, clmisslast).
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly object gate = new object();
        /// <summary>
        /// Pauses and the local limit use mono; wall is only for the persisted deny time.
        /// </summary>
        static Func<TimeSpan> mono = () => clock.Elapsed;
        static Func<DateTime> wall = () => DateTime.UtcNow;
        static TimeSpan pauseUntil;
        static bool seeded;
        static readonly Queue<TimeSpan> lookups = new Queue<TimeSpan>();
        static int asking;

        internal static void ResetForTest(Func<TimeSpan> mono = null, Func<DateTime> wall = null)
        {
            lock (gate)
            {
                OwnerClaim.mono = mono ?? (() => clock.Elapsed);
                OwnerClaim.wall = wall ?? (() => DateTime.UtcNow);
                pauseUntil = TimeSpan.Zero;
                seeded = false;
                lookups.Clear();
                asking = 0;
            }
        }

        internal static void ResetLocalLimitForTest() { lock (gate) lookups.Clear(); }

        /// 0 -> bez pauzy, 1. odmitnuti 5 min, 2. 15 min, dalsi 60 min.
        internal static TimeSpan PauseFor(int denies) =>
            denies <= 0 ? TimeSpan.Zero : denies == 1 ? TimeSpan.FromMinutes(5) : denies == 2 ? TimeSpan.FromMinutes(15) : TimeSpan.FromMinutes(60);

        internal static bool Paused { get { lock (gate) return mono() < pauseUntil; } }

        internal static TimeSpan PauseLeft(TrustStore st)
        {
            lock (gate)
            {
                // Seeding happens once per process. pauseUntil is only ever moved later, never
                // earlier.
                if (!seeded && st != null)
                {
                    seeded = true;
                    var (n, last) = st.ClaimDenySnapshot();
                    TimeSpan left = PasswordCooldown.Left(last, wall(), PauseFor(n));
                    if (left > TimeSpan.Zero && mono() + left > pauseUntil) pauseUntil = mono() + left;
                }
                TimeSpan r = pauseUntil - mono();
                return r > TimeSpan.Zero ? r : TimeSpan.Zero;
            }
        }

        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Rounds up and never below 1: 30 s gives 1, and 4 min 1 s gives 5.
        /// </summary>
        static int Minutes(TimeSpan t) => Math.Max(1, (int)Math.Ceiling(t.TotalMinutes));

        static void Deny(TrustStore st)
        {
            // AddClaimDeny persists the deny and returns the new count; the third deny gives 60
            // min. Setting seeded stops PauseLeft from overwriting this with the stored snapshot.
            int n = st.AddClaimDeny((long)(wall() - Epoch).TotalSeconds);
            lock (gate) { seeded = true; pauseUntil = mono() + PauseFor(n); }
        }

        /// Okno jako text a titulek (vestaveny test).
        internal static Task<(OwnerClaim, string wire, string reason)> Ask(TrustStore st, string acct, string akpub, object chain,
            Func<Task<(string Email, string Name, bool? Match, string Err)>> lookup, bool hasViewer, bool coolingDown,
            Func<string, string, Task<bool>> prompt)
            => Run(st, acct, akpub, chain, lookup, hasViewer, coolingDown, (v, text) => prompt(text, v.Title));

        /// Okno jako ConsentView (HostUI.AskClaim).
        internal static Task<(OwnerClaim, string wire, string reason)> Ask(TrustStore st, string acct, string akpub, object chain,
            Func<Task<(string Email, string Name, bool? Match, string Err)>> lookup, bool hasViewer, bool coolingDown,
            Func<ConsentView, Task<bool>> prompt)
            => Run(st, acct, akpub, chain, lookup, hasViewer, coolingDown, (v, text) => prompt(v));

        static async Task<(OwnerClaim, string wire, string reason)> Run(TrustStore st, string acct, string akpub, object chain,
            Func<Task<(string Email, string Name, bool? Match, string Err)>> lookup, bool hasViewer, bool coolingDown,
            Func<ConsentView, string, Task<bool>> prompt)
        {
            string bad = TrustStore.OwnerKeyError(acct, akpub, chain);
            // An empty key gets its own message, and the detailed reason goes to the log.
            if (bad != null) return (null, string.IsNullOrEmpty(akpub) ? Tr.T("consent.claim.nokey") : BadKeyErr, bad);
            TimeSpan left = PauseLeft(st);
            if (left > TimeSpan.Zero)
                return (null, Tr.F("consent.claim.paused.wait", Minutes(left)), "pauza po odmitnutem prirazeni, zbyva " + Minutes(left) + " min");
            if (coolingDown) return (null, CooldownErr, "relace heslem v poslednich 10 min");
            if (lookup == null) return (null, ServerOfflineErr, "bez spojeni se serverem");
            lock (gate)
            {
                while (lookups.Count > 0 && mono() - lookups.Peek() >= LocalWindow) lookups.Dequeue();
                if (lookups.Count >= LocalMax)
                {
                    int wait = Minutes(lookups.Peek() + LocalWindow - mono());
                    return (null, Tr.F("consent.claim.locallimit.wait", wait), "mistni limit dotazu na server (" + LocalMax + " za " + LocalWindow.TotalMinutes + " min)");
                }
                // The slot is taken before the lookup, so failed or timed-out lookups count too.
                lookups.Enqueue(mono());
            }
            (string Email, string Name, bool? Match, string Err) r;
            try { r = await lookup(); }
            catch (Exception e) { return (null, ServerTimeoutErr, "dotaz na server selhal: " + e.Message); }
            if (r.Err == "offline") return (null, ServerOfflineErr, "bez spojeni se serverem");
            if (r.Err == "timeout" || r.Err == "rate" || r.Err == "error") return (null, ServerTimeoutErr, "server neodpovedel (" + r.Err + ")");
            // A missing akmatch or an old server records no deny; only an explicit false starts a
            // pause.
            if (r.Match == null || r.Err == "old") return (null, ServerUnverifiedErr, "server nepotvrdil klic uctu (bez akmatch)");
            if (r.Match == false)
            {
                Deny(st);
                return (null, KeyMismatchErr, "server: akmatch:false" + (r.Err != null ? " (" + r.Err + ")" : "") + " - klic nepatri uctu");
            }
            // Jedno okno prirazeni najednou.
            if (Interlocked.CompareExchange(ref asking, 1, 0) != 0) return (null, Tr.T("consent.claim.busy"), "jine prirazeni uz ceka na potvrzeni");
            try
            {
                var (prevAcct, prevAk) = st.OwnerSnapshot();
                // Jmeno od serveru se nikdy neukaze; e-mail jen od serveru a bez ridicich a bidi znaku.
                string email = CleanEmail(r.Email);
                string fp = TrustCrypto.Fingerprint(akpub);
                // No alert for a first owner or an identical claim. A new account shows the
                // previous account and fingerprint; a changed key on the same account shows both
                // fingerprints.
                string alert = prevAcct == null || (prevAcct == acct && prevAk == akpub) ? null
                    : prevAcct != acct ? Tr.F("consent.claim.owner", prevAcct, TrustCrypto.Fingerprint(prevAk))
                    : Tr.F("consent.claim.akchanged", TrustCrypto.Fingerprint(prevAk), fp);
                // With a viewer connected, the remote warning is appended to any other alert.
                if (hasViewer) alert = alert == null ? Tr.T("consent.claim.remote") : alert + "\n" + Tr.T("consent.claim.remote");
                var v = new ConsentView
                {
                    Title = Tr.T("consent.claim.title"),
                    Heading = Tr.F("consent.claim.question", acct),
                    Alert = alert,
                    Lead = Tr.T("consent.claim.you"),
                    BlockWarn = email == null ? Tr.F("consent.claim.noemail", acct) : null,
                    BlockNote = NotYoursHint,
                    Meaning = Tr.T("consent.claim.ownerrights"),
                    Scam = Tr.T("consent.claim.scam"),
                    Hint = CheckHint,
                    HumanOnly = Tr.T("consent.humanonly"),
                };
                v.Rows.Add((Tr.T("consent.ui.acct"), acct, ConsentRow.Big));
                if (email != null) v.Rows.Add((Tr.T("consent.ui.email"), email, ConsentRow.Plain));
                v.Rows.Add((Tr.T("consent.ui.fp"), fp, ConsentRow.Code));
                var text = new StringBuilder();
                text.Append(v.Heading).Append("\n\n");
                if (alert != null) text.Append(alert).Append("\n\n");
                text.Append(Tr.F("consent.claim.acctline", acct)).Append("\n");
                text.Append(email != null ? Tr.F("consent.claim.email", email) : v.BlockWarn).Append("\n");
                text.Append(Tr.F("consent.claim.fp", fp)).Append("\n\n");
                text.Append(NotYoursHint).Append("\n").Append(v.Meaning).Append("\n\n").Append(CheckHint).Append("\n\n").Append(v.Scam);
                bool yes;
                string why = "nepotvrzeno u pocitace";
                try { yes = await prompt(v, text.ToString()); }
                catch (Exception e) { yes = false; why = "chyba okna: " + e.Message; }
                if (!yes) { Deny(st); return (null, NotConfirmedErr, why); }
                string kind = prevAcct == null ? "novy majitel" : prevAcct != acct ? "zmena majitele" : prevAk != akpub ? "zmena klice" : "stejny majitel";
                return (new OwnerClaim { Acct = acct, Ak = akpub, Chain = chain, PrevAcct = prevAcct, PrevAk = prevAk, Kind = kind }, null, kind);
            }
            finally { Interlocked.Exchange(ref asking, 0); }
        }

        static string CleanEmail(string e)
        {
            // Any control, format or separator character rejects the whole address. The view then
            // shows the no-email warning instead.
            if (string.IsNullOrWhiteSpace(e) || e.Length > 254) return null;
            foreach (char ch in e)
            {
                var cat = char.GetUnicodeCategory(ch);
                if (cat == UnicodeCategory.Control || cat == UnicodeCategory.Format
                    || cat == UnicodeCategory.LineSeparator || cat == UnicodeCategory.ParagraphSeparator) return null;
            }
            return e;
        }
    }
}

/*
 * Self-tests for a remote-support host's trust logic, each method building its objects with
 * injected clocks, temporary files under the given directory and stub delegates, then asserting
 * expected results through Check. Session tests cover the two-slot session holder, the
 * lock-deferral window and the end-of-session log note. The claim tests drive OwnerClaim.Ask with
 * fake server lookups and prompt delegates, counting calls to prove when a prompt or lookup did or
 * did not happen. OwnerClaim keeps static state, so the tests replace its clocks with ResetForTest
 * and restore them in finally blocks so later tests are unaffected. NonCanonical builds altered
 * forms of one public-key string.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TeltaRio {
    internal static partial class TrustSelfTest {
        // Relace hostitele: nejvýš dvě relace (obsluhující a nová, která čeká na přijetí
        // serverem); zamknutí po konci relace se předá jen otevřené relaci téhož technika,
        // nejvýš na 30 s, a opakované připojování ho neoddálí.
        private static void SessionTests(string dir, string dev) {
            // Offer returns the session it pushes out, or null; Active is the serving session and
            // Pending the one waiting for the server's acceptance.
            var slots = new SessionSlots<string>();
            string a = "A", b = "B", c = "C";
            // With an empty holder the first session fills both Active and Pending, and promoting
            // it displaces nothing, so the out value is null.
            Check(slots.Offer(a) == null && slots.Active == a && slots.Pending == a
                  && slots.Promote(a, out string none) && none == null && slots.Pending == null,
                "relace: první relace obsluhuje hned, přijetím nic nevytlačí");
            // A second offer only fills Pending; a third replaces the pending one and returns it,
            // so A stays active and C waits while B is dropped.
            Check(slots.Offer(b) == null && slots.Offer(c) == b && slots.Active == a && slots.Pending == c,
                "relace: nová čeká vedle obsluhující, další vytlačí jen čekající (nejvýš dvě)");
            // Promote fails for B, which is no longer pending, and succeeds for C, handing back A
            // as the session it replaced.
            Check(!slots.Promote(b, out _) && slots.Promote(c, out string old) && old == a && slots.Active == c && slots.Pending == null,
                "relace: přijmout jde jen čekající, přijetí nahradí obsluhující");
            // A is offered again while C serves; ending C must leave A as both Active and Pending,
            // the only session left.
            slots.Offer(a);
            slots.End(c);
            Check(slots.Active == a && slots.Pending == a, "relace: konec obsluhující – čekající zůstane jako jediná relace");
            // A mutable millisecond counter serves as the clock, so the test moves time by plain
            // additions.
            long ms = 1000;
            var ld = new LockDefer(() => ms);
            // At 1000 ms the first deferral arms the window and reports the full WindowMs wait, so
            // the deadline is 1000 + WindowMs.
            Check(ld.TryDefer(out bool arm, out int wait) && arm && wait == LockDefer.WindowMs && !ld.Expired,
                "zamknutí: první odložení natáhne lhůtu 30 s");
            ms += 20000;
            // At 21000 ms a second deferral does not re-arm; the reported 10000 ms wait shows the
            // deadline stayed fixed at 31000 ms, which also pins WindowMs at 30000.
            Check(ld.TryDefer(out arm, out wait) && !arm && wait == 10000, "zamknutí: další odložení lhůtu neprodlouží");
            ms += 10000;
            // At 31000 ms the window is used up: Expired is true and TryDefer refuses, so the lock
            // happens at once.
            Check(ld.Expired && !ld.TryDefer(out arm, out wait), "zamknutí: po 30 s se zamyká hned");
            ld.Done();
            // Done clears the window, so the next deferral arms a fresh one.
            Check(!ld.Expired && ld.TryDefer(out arm, out wait) && arm, "zamknutí: po Done začne další odložení znovu");
            // Only the all-true case with equal non-zero accounts yields true; a different
            // account, a false last flag, a false first flag or account 0 each refuse the
            // handover.
            Check(SessionEnd.DeferLock(true, 7, 7, true) && !SessionEnd.DeferLock(true, 7, 8, true) && !SessionEnd.DeferLock(true, 7, 7, false)
                  && !SessionEnd.DeferLock(false, 7, 7, true) && !SessionEnd.DeferLock(true, 0, 0, true),
                "zamknutí se předá jen otevřené relaci téhož známého účtu");
            // Equal non-zero accounts inherit the lock, different or zero accounts do not, and a
            // true first argument yields true even with different accounts.
            Check(SessionEnd.InheritLock(false, true, 7, 7) && !SessionEnd.InheritLock(false, true, 7, 8)
                  && !SessionEnd.InheritLock(false, true, 0, 0) && SessionEnd.InheritLock(true, false, 7, 8),
                "nová relace zdědí zamknutí jen po relaci téhož technika");
            // The log sink is a list, so the test can count how many end lines were written.
            var ends = new List<string>();
            var note = new EndNote("S9", "odpojeno", ends.Add);
            // A null reason writes nothing; the first non-null reason is written and later ones
            // are ignored, leaving one entry that contains "limit".
            note.Resolve(null);
            note.Resolve("limit");
            note.Resolve("jiny");
            Check(ends.Count == 1 && ends[0].Contains("limit"), "konec relace: důvod od serveru se do logu dopíše jednou");
        }

        // Klíč návratu ovládajícího platí jen pro účet, kterému byl vydán, jen
        // poslední vydaný a 10 min, na disku je jen zašifrovaný. Během blokace po relaci heslem
        // se přiřazení k účtu odmítne bez okna i bez dotazu na server.
        private static void ResumeKeyTests(string dir, string dev) {
            // Resume's directory and clock are static, so the old values are saved here and
            // restored in the finally block.
            string oldDir = Resume.Dir;
            Func<DateTime> oldNow = Resume.Now;
            var now = new DateTime(2026, 11, 23, 8, 0, 0, DateTimeKind.Utc);
            string rpath = Path.Combine(dir, Resume.FileName);
            Resume.Dir = dir;
            Resume.Now = () => now;
            try {
                // Issuing for account 8 replaces the key issued for account 7, so only the newest
                // key is alive and Valid answers only for its own account.
                Resume.Issue(7);
                string k8 = Resume.Issue(8);
                Check(Resume.Alive() == k8 && Resume.Valid(8) == k8 && Resume.Valid(7) == null,
                    "R: platí jen poslední klíč návratu a jen pro účet, kterému byl vydán");
                // The stored file bytes read as UTF-8 must not contain the key text, which shows
                // it is not written in plain form.
                Check(!System.Text.Encoding.UTF8.GetString(File.ReadAllBytes(rpath)).Contains(k8), "R: resume.bin je zašifrovaný (DPAPI)");
                // Moving the clock forward by exactly Life makes the key dead, and the read also
                // deletes the file.
                now += Resume.Life;
                Check(Resume.Alive() == null && !File.Exists(rpath), "R: po 10 min klíč neplatí a soubor se smaže");
                Resume.Issue(8);
                // The protected file is overwritten with plain text; reading it must give no key
                // and remove the file.
                File.WriteAllText(rpath, "v1|8|0|x");
                Check(Resume.Valid(8) == null && !File.Exists(rpath), "R: nečitelný resume.bin = bez klíče a smaže se");
                Resume.Issue(8);
                Resume.Clear();
                Check(Resume.Valid(8) == null, "R: Clear (použitý nebo odvolaný klíč) klíč zruší");
            } finally {
                Resume.Clear();
                Resume.Dir = oldDir;
                Resume.Now = oldNow;
            }
            // A four-hour monotonic reading is injected; only the first clock is replaced and the
            // second is left null.
            TimeSpan mono = TimeSpan.FromHours(4);
            OwnerClaim.ResetForTest(() => mono, null);
            try {
                var st = new TrustStore(Path.Combine(dir, "c4.json"), null, null) { DeviceId = dev };
                st.Load(false);
                int asked = 0, looked = 0;
                // The seventh argument is true here; the expected CooldownErr, with the lookup and
                // prompt counters both still zero, shows the refusal happens before either
                // delegate is called.
                var r = OwnerClaim.Ask(st, MyAcct, MyAk, null,
                    () => { looked++; return System.Threading.Tasks.Task.FromResult<(string, string, bool?, string)>((null, null, true, null)); },
                    false, true, (t, ti) => { asked++; return System.Threading.Tasks.Task.FromResult(true); }).GetAwaiter().GetResult();
                // ClaimDenies staying 0 and Paused staying false show this refusal counts neither
                // as a denial nor as a pause.
                Check(r.Item1 == null && r.Item2 == OwnerClaim.CooldownErr && asked == 0 && looked == 0 && st.ClaimDenies == 0 && !OwnerClaim.Paused,
                    "heslo: během blokace po relaci heslem přiřazení odmítnuto bez okna i bez dotazu na server, bez pauzy");
            } finally {
                OwnerClaim.ResetForTest(null, null);
            }
        }

        // Žádné okno o připínání nebo změně majitele
        // s e-mailem z přenesené roury – ukazuje se jen číslo účtu, jeho kontrolní
        // kód a e-mail ověřený serverem. Po odmítnutém přiřazení nebo chybě okna
        // následuje pauza 5 min. Heslová blokace 10 min se ukládá do trust.json
        // a trvá i po restartu.
        private static void ClaimPromptTests(string dir, string dev) {
            // A one-hour monotonic start is injected, and the test later advances mono to move
            // OwnerClaim's pause clock.
            TimeSpan mono = TimeSpan.FromHours(1);
            OwnerClaim.ResetForTest(() => mono, null);
            try {
                int asked = 0; string shown = null;
                // Each prompt delegate counts its calls, keeps the shown text for later checks and
                // answers with the given yes or no.
                Func<bool, Func<string, string, System.Threading.Tasks.Task<bool>>> answer = yes =>
                    delegate(string t, string ti) { asked++; shown = t; return System.Threading.Tasks.Task.FromResult(yes); };
                // The fake lookup returns the given e-mail and name with true as the third element
                // and no error.
                Func<string, string, Func<System.Threading.Tasks.Task<(string, string, bool?, string)>>> serverOk =
                    (em, nm) => () => System.Threading.Tasks.Task.FromResult<(string, string, bool?, string)>((em, nm, true, null));
                var st = new TrustStore(Path.Combine(dir, "c5.json"), null, null) { DeviceId = dev };
                st.Load(false);
                var akKey = new Key();
                var tk = new Key();
                // The message carries an e-mail of its own, but only account, key and chain are
                // passed to Ask, so that e-mail must never reach the prompt.
                var chain = new ArrayList { TkCert("666", tk, akKey, "x") };
                var msg = new Dictionary<string, object> {
                    { "acc", 666 }, { "akpub", akKey.Pub }, { "chain", chain }, { "email", "pacient.vzor@poradna.example" }
                };
                asked = 0;
                // A lookup with no e-mail gives a prompt with the account number, the key's
                // fingerprint, the unverified-e-mail warning and CheckHint; answering no pins
                // nothing.
                var declined = OwnerClaim.Ask(st, "666", (string)msg["akpub"], msg["chain"], serverOk(null, null), false, false, answer(false)).GetAwaiter().GetResult();
                Check(asked == 1 && shown.Contains("666") && shown.Contains(TrustCrypto.Fingerprint(akKey.Pub))
                      && !shown.Contains("pacient.vzor@poradna.example") && shown.Contains("Účet č. 666 – e-mail se nepodařilo ověřit")
                      && shown.Contains(OwnerClaim.CheckHint),
                    "V1 PoC: e-mail z roury se ignoruje, okno ukáže č. 666, kontrolní kód AK a varování „nepodařilo ověřit“");
                Check(declined.Item1 == null && st.Owner == null, "V1 PoC: Ne = nic nepřipnuto");
                asked = 0;
                // After the refusal a yes-answering prompt is not even shown: Ask returns
                // PausedErr with the 5-minute remaining time.
                var paused = OwnerClaim.Ask(st, "666", akKey.Pub, chain, serverOk(null, null), false, false, answer(true)).GetAwaiter().GetResult();
                Check(asked == 0 && paused.Item1 == null && paused.Item2.StartsWith(OwnerClaim.PausedErr) && paused.Item2.Contains("za 5 min") && OwnerClaim.Paused,
                    "V1: po Ne se další přiřazení 5 min odmítá bez okna");
                mono += TimeSpan.FromMinutes(4);
                asked = 0;
                // Four minutes later the pause still blocks, even for a different account and with
                // no lookup delegate.
                Check(OwnerClaim.Ask(st, MyAcct, akKey.Pub, null, null, false, false, answer(true)).GetAwaiter().GetResult().Item2.StartsWith(OwnerClaim.PausedErr) && asked == 0,
                    "V1: pauza platí pro jakýkoli účet (po 4 min pořád)");
                // One more minute plus a second passes the 5-minute mark, so the pause is over.
                mono += TimeSpan.FromMinutes(1) + TimeSpan.FromSeconds(1);
                Check(!OwnerClaim.Paused, "V1: po 5 min pauza končí");
                asked = 0;
                // A prompt that throws counts as a refusal and starts a new pause.
                OwnerClaim.Ask(st, "666", akKey.Pub, chain, serverOk(null, null), false, false, (t, ti) => { asked++; throw new Exception("okno spadlo"); }).GetAwaiter().GetResult();
                Check(asked == 1 && OwnerClaim.Paused, "V1: chyba / vypršení okna spustí pauzu");
                // That was the second refusal, and PauseFor(2) is 15 minutes, so moving past it
                // clears the pause before the next case.
                mono += OwnerClaim.PauseFor(2) + TimeSpan.FromSeconds(1);
                // Ověřený e-mail ze serveru se ukáže v okně; Ano pauzu nespustí.
                var ak2 = new Key();
                var tk2 = new Key();
                var chain2 = new ArrayList { TkCert(MyAcct, tk2, ak2, "Notebook") };
                asked = 0;
                // With a lookup that returns an e-mail, the prompt shows that e-mail on its own
                // line but never the name, and a yes answer starts no pause.
                var mine = OwnerClaim.Ask(st, MyAcct, ak2.Pub, chain2, serverOk("j@x.cz", "Jan Novák"), false, false, answer(true)).GetAwaiter().GetResult();
                Check(asked == 1 && mine.Item1 != null && shown.Contains("účtu č. 42") && shown.Contains("E-mail účtu: j@x.cz\n")
                      && !shown.Contains("Jan Novák") && shown.Contains(TrustCrypto.Fingerprint(ak2.Pub)) && !OwnerClaim.Paused,
                    "V1: ověřený e-mail od serveru v okně (s číslem účtu a kontrolním kódem); Ano = bez pauzy");
                // A returned e-mail containing U+202E, the right-to-left override, is treated as
                // unverified and its text is not shown.
                OwnerClaim.Ask(st, MyAcct, ak2.Pub, chain2, serverOk("j@x.cz\u202Emoc.evil", "x"), false, false, answer(true)).GetAwaiter().GetResult();
                Check(shown.Contains("e-mail se nepodařilo ověřit") && !shown.Contains("evil"), "V1: e-mail s U+202E od serveru se neukáže");
                // Chyba dotazu na server = odmítnuto bez okna.
                OwnerClaim.ResetLocalLimitForTest();
                asked = 0;
                // A lookup that throws gives ServerTimeoutErr without a prompt.
                var noSrv = OwnerClaim.Ask(st, MyAcct, ak2.Pub, chain2,
                    () => { throw new Exception("spojeni"); }, false, false, answer(true)).GetAwaiter().GetResult();
                Check(asked == 0 && noSrv.Item1 == null && noSrv.Item2 == OwnerClaim.ServerTimeoutErr,
                    "V1 (sedmý audit): chyba dotazu na server = odmítnuto bez okna");
            } finally {
                OwnerClaim.ResetForTest(null, null);
            }

            // Heslová blokace 10 min: v běhu podle monotónních hodin, po restartu
            // podle uloženého času.
            var wall = new DateTime(2026, 11, 20, 10, 0, 0, DateTimeKind.Utc);
            // The cooldown reads two clocks: wall time for the saved moment and monotonic time
            // while the process runs.
            TimeSpan m1 = TimeSpan.FromHours(5);
            string lpath = Path.Combine(dir, "pw.json");
            var store1 = new TrustStore(lpath, null, () => wall) { DeviceId = dev };
            store1.Load(false);
            var pw = new PasswordCooldown(store1, () => wall, () => m1);
            // With no saved password session, only a running one (argument true) blocks.
            Check(!pw.Active(false) && pw.Active(true), "S1: bez relace heslem žádná blokace; běžící relace blokuje");
            // Mark stores the current wall time in the store; moving the wall clock forward a day
            // afterwards must not end the block.
            pw.Mark();
            wall = wall.AddDays(1); // přetočení hodin Windows nepomůže
            Check(pw.Active(false), "S1: v běhu rozhodují monotónní hodiny (přetočení hodin Windows nepomůže)");
            // Only the monotonic clock passing Cooldown plus one second ends the block within the
            // same run.
            m1 += OwnerClaim.Cooldown + TimeSpan.FromSeconds(1);
            Check(!pw.Active(false), "S1: v běhu po 10 min blokace končí");
            wall = new DateTime(2026, 11, 20, 10, 0, 0, DateTimeKind.Utc);
            // A second mark at the original wall time, then three minutes later a new store and
            // cooldown over the same file simulate a restart with a new monotonic clock.
            pw.Mark();
            wall = wall.AddMinutes(3);
            TimeSpan m2 = TimeSpan.FromSeconds(10);
            var store2 = new TrustStore(lpath, null, () => wall) { DeviceId = dev };
            store2.Load(false);
            var pw2 = new PasswordCooldown(store2, () => wall, () => m2);
            // PwLast holds whole Unix seconds of the marked moment, read back from the file by the
            // new store.
            Check(store2.PwLast == (long)(new DateTime(2026, 11, 20, 10, 0, 0, DateTimeKind.Utc) - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds
                  && pw2.Active(false), "S1: čas relace heslem je v trust.json a po restartu blokace trvá");
            // After the restart 7 of 10 minutes remain: at 6 minutes it still blocks, at 7 minutes
            // plus one second it stops.
            m2 += TimeSpan.FromMinutes(6);
            Check(pw2.Active(false), "S1: po restartu zbývá 7 min (po 6 min pořád blokováno)");
            m2 += TimeSpan.FromMinutes(1) + TimeSpan.FromSeconds(1);
            Check(!pw2.Active(false), "S1: po restartu blokace skončí 10 min od relace");
            // A restart with the wall clock 11 minutes after the mark starts with no block.
            Check(!new PasswordCooldown(store2, () => wall.AddMinutes(8), () => m2).Active(false), "S1: restart 11 min po relaci = bez blokace");
            TimeSpan m3 = TimeSpan.Zero;
            // A wall clock two hours before the saved moment blocks from the start, but only for
            // one full Cooldown on the monotonic clock.
            var pw3 = new PasswordCooldown(store2, () => wall.AddHours(-2), () => m3);
            bool future = pw3.Active(false);
            m3 += OwnerClaim.Cooldown + TimeSpan.FromSeconds(1);
            Check(future && !pw3.Active(false), "S1: hodiny před uloženým časem = blokace celých 10 min od startu, ne déle");
            // Saved at 1000 s and now at 1120 s is 120 s elapsed, so Left returns Cooldown minus 2
            // minutes.
            var left = PasswordCooldown.Left(1000L, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)
                .AddSeconds(1120));
            Check(left == OwnerClaim.Cooldown - TimeSpan.FromMinutes(2), "S1: zbývající doba z uloženého času");
            // A store loaded from a file that does not exist has no saved time, so nothing blocks.
            var store3 = new TrustStore(Path.Combine(dir, "pw-none.json"), null, () => wall) { DeviceId = dev };
            store3.Load(false);
            Check(!new PasswordCooldown(store3, () => wall, () => m2).Active(false),
                "S1: bez uloženého času (nový počítač) žádná blokace");
        }

        // Server musí potvrdit, že oznámený klíč
        // je skutečný AK účtu (akmatch); jinak se přiřazení odmítne bez okna.
        // Odmítnuté přiřazení spustí pauzu 5 -> 15 -> 60 min (max),
        // uloženou v trust.json, po restartu zůstává, po úspěšném přiřazení končí.
        private static void ClaimKeyMatchTests(string dir, string dev) {
            // Both clocks are injected here because denial pauses are also saved with wall time
            // and must survive a reload.
            TimeSpan mono = TimeSpan.FromHours(2);
            var wall = new DateTime(2026, 11, 21, 8, 0, 0, DateTimeKind.Utc);
            OwnerClaim.ResetForTest(() => mono, () => wall);
            try {
                int asked = 0; string shown = null;
                Func<bool, Func<string, string, System.Threading.Tasks.Task<bool>>> answer = yes =>
                    delegate(string t, string ti) { asked++; shown = t; return System.Threading.Tasks.Task.FromResult(yes); };
                // Server: jen skutečný AK účtu č. 42 je claimed i s e-mailem.
                var realAk = new Key();
                var ownerTk = new Key();
                var atkAk = new Key();
                var atkTk = new Key();
                // The fake lookup reports a match with an e-mail only for the real key; any other
                // key gets false and no e-mail.
                Func<string, Func<System.Threading.Tasks.Task<(string, string, bool?, string)>>> server = akpub =>
                    () => System.Threading.Tasks.Task.FromResult<(string, string, bool?, string)>(akpub == realAk.Pub
                        ? ("obet@example.cz", "Jana Obet", (bool?)true, (string)null)
                        : ((string)null, (string)null, (bool?)false, (string)null));
                var store = new TrustStore(Path.Combine(dir, "c6.json"), null, () => wall) { DeviceId = dev };
                store.Load(false);
                var atkChain = new ArrayList { TkCert(MyAcct, atkTk, atkAk, "PC") };
                // Útočník se svým klíčem k účtu oběti – server vrátí akmatch:false,
                // okno nevznikne, nic se nepřipne a útočník se nepřipojí.
                asked = 0;
                // A different key offered for the account gets KeyMismatchErr with no prompt,
                // nothing is pinned, and a session signed under that key fails to verify.
                var foreign = OwnerClaim.Ask(store, MyAcct, atkAk.Pub, atkChain, server(atkAk.Pub), false, false, answer(true)).GetAwaiter().GetResult();
                bool pinned = foreign.Item1 != null && store.PinOwner(foreign.Item1, out string poisoned);
                var atkConn = store.VerifySession("S1", "DEVPUB", "PANELPUB", MyAcct, Auth2("S1", MyAcct, atkTk, new object[] { TkCert(MyAcct, atkTk, atkAk, "PC") }));
                Check(asked == 0 && !pinned && foreign.Item2 == OwnerClaim.KeyMismatchErr
                      && foreign.Item3.Contains("akmatch:false") && store.Owner == null && !atkConn.Ok,
                    "V1 PoC: cizí akpub k účtu oběti – server akmatch:false, odmítnuto BEZ okna, nic nepřipnuto, útočník se nepřipojí");
                // The mismatch still counts as one denial and starts a pause, even though no
                // prompt appeared.
                Check(OwnerClaim.Paused && store.ClaimDenies == 1, "V1 (sedmý audit): neshoda klíče okno neukáže, ale spustí pauzu");
                // Resetting OwnerClaim and zeroing the stored counters gives each following case a
                // fresh start.
                OwnerClaim.ResetForTest(() => mono, () => wall);
                store.ClaimDenies = 0; store.ClaimDenyLast = 0;
                // Odpověď serveru bez akmatch (starý nebo falešný) = bez okna.
                asked = 0;
                // A lookup whose match value is null gives ServerUnverifiedErr, again without a
                // prompt.
                var noMatch = OwnerClaim.Ask(store, MyAcct, atkAk.Pub, atkChain, () => System.Threading.Tasks.Task.FromResult<(string, string, bool?, string)>(("obet@example.cz", "Jana Obet", null, "old")), false, false, answer(true)).GetAwaiter().GetResult();
                Check(asked == 0 && noMatch.Item1 == null && noMatch.Item2 == OwnerClaim.ServerUnverifiedErr && store.Owner == null,
                    "V1 (sedmý audit): odpověď bez akmatch = odmítnuto bez okna");
                OwnerClaim.ResetForTest(() => mono, () => wall);
                store.ClaimDenies = 0; store.ClaimDenyLast = 0;
                // Timeout dotazu na server = odmítnuto bez okna, bez pauzy.
                asked = 0;
                // Both a lookup that returns a timeout error and one that throws TimeoutException
                // map to ServerTimeoutErr, with no pause started.
                var slow = OwnerClaim.Ask(store, MyAcct, atkAk.Pub, atkChain, () => System.Threading.Tasks.Task.FromResult<(string, string, bool?, string)>((null, null, null, "timeout")), false, false, answer(true)).GetAwaiter().GetResult();
                var expiredQ = OwnerClaim.Ask(store, MyAcct, atkAk.Pub, atkChain, () => { throw new TimeoutException(); }, false, false, answer(true)).GetAwaiter().GetResult();
                Check(asked == 0 && slow.Item2 == OwnerClaim.ServerTimeoutErr && expiredQ.Item2 == OwnerClaim.ServerTimeoutErr
                      && slow.Item2.Contains("Server teď nejde ověřit") && store.Owner == null && !OwnerClaim.Paused,
                    "V1 (sedmý audit): timeout = bez okna, „Server teď nejde ověřit, zkuste přiřazení za chvíli“, bez pauzy");
                OwnerClaim.ResetForTest(() => mono, () => wall);
                // Skutečný majitel se správným klíčem dostane okno a projde.
                var realCh = new ArrayList { TkCert(MyAcct, ownerTk, realAk, "PC") };
                asked = 0;
                // The real key gets a prompt with the verified e-mail and CheckHint, and the
                // result can be pinned as owner with that key.
                var legit = OwnerClaim.Ask(store, MyAcct, realAk.Pub, realCh, server(realAk.Pub), false, false, answer(true)).GetAwaiter().GetResult();
                Check(asked == 1 && legit.Item1 != null && shown.Contains("E-mail účtu: obet@example.cz\n") && !shown.Contains("Jana Obet")
                      && shown.Contains(OwnerClaim.CheckHint) && store.PinOwner(legit.Item1, out string legitError) && store.Owner.Ak == realAk.Pub,
                    "V1: správný klíč = okno s ověřeným e-mailem, Ano hned; připnut skutečný AK");
                // Once the real key is pinned, a session signed by a key from its chain verifies.
                var good = store.VerifySession("S2", "DEVPUB", "PANELPUB", MyAcct,
                    Auth2("S2", MyAcct, ownerTk, new object[] { TkCert(MyAcct, ownerTk, realAk, "PC") }));
                Check(good.Ok, "V1: skutečný majitel se připojí " + good.Why);
                // Pauza po odmítnutém přiřazení roste — po prvním Odmítám 5 min…
                TrustStore store2 = new TrustStore(Path.Combine(dir, "c6b.json"), null, () => wall) { DeviceId = dev };
                store2.Load(false);
                // Every call to this helper reaches the prompt and answers no, so each one adds a
                // denial.
                Func<(OwnerClaim, string, string)> denyAsk = () =>
                    OwnerClaim.Ask(store2, MyAcct, realAk.Pub, realCh, server(realAk.Pub), false, false, answer(false)).GetAwaiter().GetResult();
                bool steps = true;
                // Each pass refuses once, waits until 5 s before the expected pause ends, checks
                // it still blocks with "za 1 min" left, then steps 6 s past its end; the expected
                // lengths are 5, 15, 60 and 60 minutes.
                foreach (int expect in new[] { 5, 15, 60, 60 }) {
                    asked = 0;
                    var r = denyAsk();
                    steps &= asked == 1 && r.Item2 == OwnerClaim.NotConfirmedErr;
                    // Both clocks are advanced together because the pause is held in memory and in
                    // the store.
                    mono += TimeSpan.FromMinutes(expect) - TimeSpan.FromSeconds(5); wall += TimeSpan.FromMinutes(expect) - TimeSpan.FromSeconds(5);
                    asked = 0;
                    var during = denyAsk();
                    steps &= asked == 0 && during.Item2.StartsWith(OwnerClaim.PausedErr) && during.Item2.Contains("za 1 min");
                    mono += TimeSpan.FromSeconds(6); wall += TimeSpan.FromSeconds(6);
                    steps &= !OwnerClaim.Paused;
                }
                Check(steps && store2.ClaimDenies == 4, "S1: pauza po každém dalším odmítnutí roste 5 -> 15 -> 60 min, pak zůstává 60 min");
                asked = 0;
                // The fifth refusal starts another 60-minute pause, the cap.
                denyAsk();
                // Pauza je v trust.json — restart ji nesmaže, běží z 60 do 0.
                wall += TimeSpan.FromMinutes(20);
                mono = TimeSpan.FromSeconds(3);
                OwnerClaim.ResetForTest(() => mono, () => wall);
                var store2b = new TrustStore(Path.Combine(dir, "c6b.json"), null, () => wall) { DeviceId = dev };
                store2b.Load(false); // restart
                asked = 0;
                // The count of 5 and the saved time come back from the file, so 40 of the 60
                // minutes remain and the message says the block holds after a restart.
                var afterRestart = OwnerClaim.Ask(store2b, MyAcct, realAk.Pub, realCh, server(realAk.Pub), false, false, answer(true)).GetAwaiter().GetResult();
                Check(store2b.ClaimDenies == 5 && asked == 0 && afterRestart.Item2.StartsWith(OwnerClaim.PausedErr)
                      && afterRestart.Item2.Contains("za 40 min") && afterRestart.Item2.Contains("i po restartu"),
                    "S1: počet odmítnutí a čas v trust.json – po restartu zbývá 40 min z 60");
                mono += TimeSpan.FromMinutes(40) + TimeSpan.FromSeconds(1);
                asked = 0;
                // After those 40 minutes a yes answer goes through, and pinning resets both the
                // denial count and its time.
                var allowed = OwnerClaim.Ask(store2b, MyAcct, realAk.Pub, realCh, server(realAk.Pub), false, false, answer(true)).GetAwaiter().GetResult();
                Check(asked == 1 && allowed.Item1 != null && store2b.PinOwner(allowed.Item1, out string _)
                      && store2b.ClaimDenies == 0 && store2b.ClaimDenyLast == 0,
                    "S1: po pauze přiřazení projde a vynuluje počet odmítnutí");
                // Reloading the file shows the reset was saved.
                var store2c = new TrustStore(Path.Combine(dir, "c6b.json"), null, () => wall) { DeviceId = dev };
                store2c.Load(false);
                Check(store2c.ClaimDenies == 0, "S1: vynulování je uložené v trust.json");
                // Po úspěšném přiřazení pauza začíná znovu od 5 min.
                OwnerClaim.ResetForTest(() => mono, () => wall);
                asked = 0;
                // The first refusal after the reset shows a prompt; the second attempt is blocked
                // at once with 5 minutes left, so asked stays 1.
                OwnerClaim.Ask(store2c, MyAcct, realAk.Pub, realCh, server(realAk.Pub), false, false, answer(false)).GetAwaiter().GetResult();
                var again = OwnerClaim.Ask(store2c, MyAcct, realAk.Pub, realCh, server(realAk.Pub), false, false, answer(false)).GetAwaiter().GetResult();
                Check(asked == 1 && again.Item2.Contains("za 5 min"), "S1: po úspěšném přiřazení začíná pauza znovu od 5 min");
                // PauseFor maps counts 0, 1, 2 and 3 to 0, 5, 15 and 60 minutes, and larger counts
                // stay at 60.
                Check(OwnerClaim.PauseFor(0) == TimeSpan.Zero && OwnerClaim.PauseFor(1) == TimeSpan.FromMinutes(5)
                      && OwnerClaim.PauseFor(2) == TimeSpan.FromMinutes(15) && OwnerClaim.PauseFor(3) == TimeSpan.FromMinutes(60)
                      && OwnerClaim.PauseFor(100) == TimeSpan.FromMinutes(60), "S1: délky pauzy");
            } finally {
                OwnerClaim.ResetForTest(null, null);
            }
        }

        // Nekanonické podoby oznámeného AK: mezera, nový řádek, CRLF na konci,
        // tabulátor, bod mimo křivku, base64 bez paddingu, zbytkové bity,
        // komprimovaný a nulový bod a velká předpona.
        private static Dictionary<string, string> NonCanonical(string pub) {
            // Expects the "p256:" form of a 65-byte uncompressed point (0x04, then X and Y) and
            // drops the 5-character prefix to get the base64 body.
            string body = pub.Substring(5);
            byte[] raw = Convert.FromBase64String(body);
            // Flipping the lowest bit of the last Y byte changes the point's Y value while keeping
            // the same length.
            byte[] off = (byte[])raw.Clone(); off[64] ^= 0x01;
            // 65 bytes give 88 base64 characters with one '='; the last group holds 16 data bits
            // in 3 characters (18 bits), so the last character before '=' has 2 unused low bits.
            int last = body.TrimEnd('=').Length - 1;
            const string chars = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789+/";
            int v = chars.IndexOf(body[last]);
            // Flipping bit 0 of that character's index changes only unused bits, so the string
            // still decodes to the same bytes but is not the canonical encoding.
            string nonCanon = body.Substring(0, last) + chars[v ^ 1] + body.Substring(last + 1);
            // The compressed form is 33 bytes: prefix 0x02 for an even Y or 0x03 for an odd Y,
            // taken from the last Y byte, then the 32 X bytes.
            var comp = new byte[33]; comp[0] = (byte)(0x02 + (raw[64] & 1)); Buffer.BlockCopy(raw, 1, comp, 1, 32);
            // A 65-byte uncompressed-form encoding with every coordinate byte left at zero.
            var zero = new byte[65]; zero[0] = 0x04;
            // The keys are Czech labels naming each variant; every value except "velká předpona"
            // keeps the lowercase prefix, so only that entry alters the prefix.
            return new Dictionary<string, string> {
                { "mezera", "p256:" + body.Substring(0, 5) + " " + body.Substring(5) },
                { "nový řádek", "p256:" + body.Substring(0, 40) + "\n" + body.Substring(40) },
                { "CRLF na konci", pub + "\r\n" },
                { "tabulátor", "p256:\t" + body },
                { "bod mimo křivku", "p256:" + Convert.ToBase64String(off) },
                { "base64 bez paddingu", "p256:" + body.TrimEnd('=') },
                { "nekanonické kódování (zbytkové bity)", "p256:" + nonCanon },
                { "komprimovaný bod", "p256:" + Convert.ToBase64String(comp) },
                { "nulový bod", "p256:" + Convert.ToBase64String(zero) },
                { "velká předpona", "P256:" + body }
            };
        }
    }
}

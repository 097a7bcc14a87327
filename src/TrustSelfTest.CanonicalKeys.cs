/*
 * A self-test of owner pinning and key checks that needs no network or UI. CanonicalKeyTests
 * drives OwnerClaim.Ask, TrustStore and TrustCrypto with injected monotonic and wall clocks. It
 * also supplies fake server lookups and confirm windows that count their calls, then records each
 * expectation through Check. The checks are that non-canonical keys are refused before any window
 * or lookup, that an owner is pinned only after akmatch:true, and that pauses and the local limit
 * stop lookups. OwnerClaim keeps static state between calls, so the tests call ResetForTest at
 * section boundaries and again in finally. Run sets up the output, a temporary directory and the
 * Czech language, and returns 0 or 1 from the failure count.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace TeltaRio {

    // Test bez sítě a bez UI – vestavěný test důvěry.
    // Vrací kód: 0 = vše v pořádku, 1 = něco selhalo.
    internal static partial class TrustSelfTest {

        // ----------------------------------------------------------------
        // Nekanonické klíče se odmítnou bez okna i bez
        // dotazu na server, majitel se připne jen po akmatch:true, po
        // akmatch:false následuje pauza a dotazy na server hlídá místní limit.
        // ----------------------------------------------------------------
        static void CanonicalKeyTests(string dir, string dev) {
            // monotónní i nástěnný čas řídí test
            TimeSpan mono = TimeSpan.FromHours(3);
            // The lambdas capture the local variables mono and wall rather than their values, so
            // the later `mono +=` and `wall +=` lines move the clocks OwnerClaim reads without
            // another reset.
            DateTime wall = new DateTime(2026, 11, 22, 9, 0, 0, DateTimeKind.Utc);
            OwnerClaim.ResetForTest(() => mono, () => wall);
            try {
                // okno: přijmout/odmítnout a co v něm strana vidí (otisk + akmatch)
                int asked = 0, looked = 0;
                string shown = null;
                // ans(yes) builds a confirm-window delegate that counts calls in asked, keeps the
                // text it was shown in shown, and answers yes; a nonzero asked therefore proves a
                // window was opened.
                var ans = (Func<bool, Func<string, string, Task<bool>>>)(yes => (t, ti) => {
                    asked++; shown = t; return Task.FromResult(yes);
                });
                // zjišťovací dotaz na server: pravda akmatch + chyba
                var lk = (Func<bool?, string, Func<Task<(string, string, bool?, string)>>>)((m, e) => () => {
                    // lk(m, e) builds a server lookup that counts calls in looked and returns only
                    // an akmatch value m and an error e, with null in the other two fields. looked
                    // == 0 proves the server was never asked.
                    looked++;
                    return Task.FromResult<(string, string, bool?, string)>((null, null, m, e));
                });
                var B = new Key();                 // strana B: klíč majitele
                var A = new Key();                 // strana A: účetní klíč (tk)
                string bAk = B.Pub;                // kanonický klíč majitele
                // The spaced key differs from the canonical key only by one inserted space, so any
                // acceptance of it would come from lenient parsing and not from a different key.
                string bMezera = bAk.Substring(0, 10) + " " + bAk.Substring(10);
                Check(TrustCrypto.ParsePub(bMezera) == null && TrustCrypto.Fingerprint(bMezera) == null,
                      "V1 PoC: akpub s mezerou C# ParsePub odmítne (a nemá otisk)");

                // --- A. Certifikát na mezerovaném/nekanonickém akpub: zamítnout bez okna i bez dotazu na server ---
                var tkts = "1763500000";
                // The certificate text is signed by the real owner key B over the spaced signer,
                // so the signature itself is valid; only the canonical-form check can reject this
                // chain.
                var tkcan = Canon.Tk(MyAcct, A.Pub, "PC", tkts, bMezera);
                var chMezera = new ArrayList { new Dictionary<string, object> {
                    { "t", "tk" }, { "acct", MyAcct }, { "tkpub", A.Pub }, { "name", "PC" },
                    { "ts", tkts }, { "signer", bMezera }, { "sig", B.Sign(tkcan) } } };
                var storeG = new TrustStore(Path.Combine(dir, "c7.json"), null, () => wall) { DeviceId = dev };
                storeG.Load(false);
                asked = 0; looked = 0;
                // The lookup would return no akmatch and the window would accept, so a BadKeyErr
                // result together with asked and looked both 0 shows that rejection happens before
                // either is reached.
                var spaced = OwnerClaim.Ask(storeG, MyAcct, bMezera, chMezera, lk(null, null), false, false, ans(true)).GetAwaiter().GetResult();
                // PinOwner is reached only when Ask returned a key; a refused claim must leave
                // pinnedG false and the store without an owner.
                bool pinnedG = spaced.Item1 != null && storeG.PinOwner(spaced.Item1, out _);
                // Certifikát podepsaný na mezerovaný klíč nesmí útočníka pustit dovnitř
                var reqSpaced = Canon.Sess("S1", "DEVPUB", "PANELPUB", MyAcct);
                var authSpaced = new Dictionary<string, object> {
                    { "t", "auth2" }, { "acct", MyAcct }, { "tk", A.Pub },
                    { "chain", chMezera }, { "sig", A.Sign(reqSpaced) } };
                // The same spaced chain is used for a session signed correctly by A, and
                // VerifySession must still not return Ok.
                var spacedVerdict = storeG.VerifySession("S1", "DEVPUB", "PANELPUB", MyAcct, authSpaced);
                Check(asked == 0 && looked == 0 && !pinnedG
                      && spaced.Item2 == OwnerClaim.BadKeyErr && storeG.Owner == null && !spacedVerdict.Ok,
                      "V1 PoC: nekanonický akpub = odmítnuto bez okna i bez dotazu na server, nic nepřipnuto, útočník se nepřipojí");

                // --- B. Server bez „akmatch“, timeout, bez spojení a rate-limit: vždy bez okna, nic nepřiřazeno ---
                var chOk = new ArrayList { TkCert(MyAcct, A, B, "PC") };
                // Only asked is reset here; the checks in this section look at asked and the error
                // text, not at looked.
                asked = 0;
                // An akmatch of null with the error "old" stands for a server that does not report
                // akmatch, and it must map to ServerUnverifiedErr rather than to a window.
                var noAkmatch = OwnerClaim.Ask(storeG, MyAcct, bAk, chOk,
                    lk(null, "old"), false, false, ans(true)).GetAwaiter().GetResult();
                Check(asked == 0 && noAkmatch.Item1 == null && noAkmatch.Item2 == OwnerClaim.ServerUnverifiedErr && storeG.Owner == null,
                      "V1 PoC: chybějící akmatch (starý server) = bez okna, nic nepřiřazeno");
                var timedOut = OwnerClaim.Ask(storeG, MyAcct, bAk, chOk,
                    lk(null, "timeout"), false, false, ans(true)).GetAwaiter().GetResult();
                // The timeout error maps to a fixed Czech message, which is why Run switches the
                // texts to Czech before running.
                Check(asked == 0 && timedOut.Item1 == null && timedOut.Item2 == "Server teď nejde ověřit, zkuste přiřazení za chvíli.", "V1: timeout = „Server teď nejde ověřit, zkuste přiřazení za chvíli.“");
                // bez spojení se serverem
                OwnerClaim.ResetForTest(() => mono, () => wall);
                // Passing null as the lookup means there is no server connection at all, and the
                // result must be ServerOfflineErr.
                var offline = OwnerClaim.Ask(storeG, MyAcct, bAk, chOk, null /* bez spojení */, false, false, ans(true)).GetAwaiter().GetResult();
                Check(asked == 0 && offline.Item1 == null && offline.Item2 == OwnerClaim.ServerOfflineErr,
                      "V1: bez spojení se serverem = bez okna");
                var rateLimited = OwnerClaim.Ask(storeG, MyAcct, bAk, chOk,
                    lk(false, "rate"), false, false, ans(true)).GetAwaiter().GetResult();
                // Unlike a plain akmatch:false in section I, akmatch:false with the error "rate"
                // must yield ServerTimeoutErr and leave OwnerClaim not paused.
                Check(asked == 0 && rateLimited.Item1 == null && rateLimited.Item2 == OwnerClaim.ServerTimeoutErr && !OwnerClaim.Paused,
                      "V1: rate-limit serveru = bez okna, bez pauzy");
                OwnerClaim.ResetForTest(() => mono, () => wall);

                // --- C. Nekanonické tvary klíče parser odmítne ---
                var canon = new Key();
                Check(TrustCrypto.ParsePub(canon.Pub) != null && TrustCrypto.ParsePub(MyAk) != null,
                      "V1: kanonický klíč projde");
                // Each non-canonical variant must fail ParsePub and OwnerKeyError, and must also
                // fail Verify against a signature made by the genuine key. The variant is rejected
                // even though the signature bytes match.
                foreach (var kv in NonCanonical(canon.Pub)) {
                    Check(TrustCrypto.ParsePub(kv.Value) == null
                          && TrustStore.OwnerKeyError(MyAcct, kv.Value, null) != null
                          && !TrustCrypto.Verify(kv.Value, "ahoj", canon.Sign("ahoj")),
                          "V1: nekanonický klíč odmítnut – " + kv.Key);
                }
                // nekanonický tk: certifikát neplatí
                var tkBad = NonCanonical(A.Pub)["nový řádek"];
                // The signature covers the tk text with the newline stripped, so a parser that
                // strips whitespace would see a matching signature; the check accepts either a
                // null certificate or an invalid one.
                var certTkBad = Cert.Parse(new Dictionary<string, object> {
                    { "t", "tk" }, { "acct", MyAcct }, { "tkpub", tkBad }, { "name", "PC" },
                    { "ts", tkts }, { "signer", bAk },
                    { "sig", B.Sign(Canon.Tk(MyAcct, tkBad.Replace("\n", ""), "PC", tkts, bAk)) } });
                Check(certTkBad == null || !certTkBad.Valid(), "V1: certifikát s nekanonickým tkpub neplatí");

                // --- D. trust.json s majitelem na nekanonickém klíči se NAČTE bez majitele ---
                var badStorePath = Path.Combine(dir, "c7nc.json");
                // This hand-written store names an owner whose ak is the spaced key, so Load must
                // drop that owner instead of trusting the file.
                File.WriteAllText(badStorePath,
                    "{\"v\":1,\"ver\":1,\"device\":\"" + dev + "\","
                    + "\"owner\":{\"acct\":\"42\",\"ak\":\"" + bMezera + "\",\"src\":\"claim\",\"ts\":1},"
                    + "\"pins\":[],\"grants\":[],\"revoked\":[],\"tomb\":{}}");
                var storeNc = new TrustStore(badStorePath, null, () => wall) { DeviceId = dev };
                storeNc.Load(false);
                Check(storeNc.Owner == null, "V1: trust.json s nekanonickým klíčem majitele = majitel se nenačte");

                // --- E. Skutečný majitel s kanonickým klíčem se připne ---
                var storeO = new TrustStore(Path.Combine(dir, "c7own.json"), null, () => wall) { DeviceId = dev };
                storeO.Load(false);
                Check(Own(storeO, MyAcct, bAk, chOk), "V1: skutečný majitel s kanonickým klíčem připnut");
                OwnerClaim.ResetForTest(() => mono, () => wall);

                // --- F. auth2: nekanonický tk se odmítne ---
                var reqNc = new Dictionary<string, object> {
                    { "t", "auth2" }, { "acct", MyAcct }, { "tk", NonCanonical(A.Pub)["mezera"] },
                    { "chain", chOk }, { "sig", A.Sign(Canon.Sess("S2", "DEVPUB", "PANELPUB", MyAcct)) } };
                // The first request carries the "mezera" variant of A's key as tk, with a
                // signature by A and the valid chain chOk; it must fail, while the canonical
                // request against the same store must pass.
                Check(!storeO.VerifySession("S2", "DEVPUB", "PANELPUB", MyAcct, reqNc).Ok
                      && storeO.VerifySession("S2", "DEVPUB", "PANELPUB", MyAcct,
                            Auth2("S2", MyAcct, A, new object[] { TkCert(MyAcct, A, B, "PC") })).Ok,
                      "V1: auth2 s nekanonickým tk neprojde, s kanonickým ano");

                // --- G. Grant s nekanonickým rootem neprojde ---
                var C = new Key();
                // ts is the wall clock in whole Unix seconds, the same form that is later compared
                // with the Added value of the access rows.
                string ts = ((long)(wall - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds).ToString();
                var grNc = GrantObj(dev, "account", "7", C, "shared", A, ts);
                grNc["rootpub"] = NonCanonical(C.Pub)["base64 bez paddingu"];
                // The grant is re-signed over the unpadded rootpub, so its signature matches and
                // only the canonical-key check can reject it.
                grNc["sig"] = A.Sign(Canon.Grant(dev, "account", "7", (string)grNc["rootpub"], "shared", ts, A.Pub));
                var log = new List<string>();
                // storeGr opens the same file as storeO and collects its log lines in log for the
                // check at 147.
                var storeGr = new TrustStore(Path.Combine(dir, "c7own.json"), log.Add, () => wall) { DeviceId = dev };
                storeGr.Load(false);
                storeGr.ApplyServerAcl(new List<Dictionary<string, object>> {
                    Item(42, "owner", null, null, null),
                    Item(7, "shared", grNc, new ArrayList { TkCert(MyAcct, A, B, "PC") }, null) }, null, false);
                // No grant targeting account 7 may be stored from the ACL item that carries the
                // non-canonical root.
                Check(!storeGr.Grants.Any(g => g.Target == "7"), "V1: grant s nekanonickým rootpub neprojde");
                var grOk = Item(7, "shared", GrantObj(dev, "account", "7", C, "shared", A, ts), new ArrayList { TkCert(MyAcct, A, B, "PC") }, null);
                // The log is cleared so that the check below sees only lines written by the second
                // ApplyServerAcl.
                log.Clear();
                storeGr.ApplyServerAcl(new List<Dictionary<string, object>> { Item(42, "owner", null, null, null), grOk }, null, false);
                Check(log.Any(l => l.Contains("NOVY PRISTUP") && l.Contains("account 7") && l.Contains(TrustCrypto.Fingerprint(C.Pub))),
                      "S2: nový grant je v logu jako NOVY PRISTUP s kontrolním kódem");

                // --- H. Seznam přístupů (podklad pro okno pomocníka) obsahuje majitele i granty s otiskem a datem přidání ---
                var seznam = storeGr.AccessRows();
                var wallNowSec = (long)(wall - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                // There must be exactly two rows, owner and grant, and because the wall clock is
                // frozen both must have Added equal to wallNowSec.
                Check(seznam.Count == 2
                      && seznam.Any(x => x.Acct == MyAcct && x.What.StartsWith("Majitel") && x.Added == wallNowSec
                                         && x.Fp == TrustCrypto.Fingerprint(bAk))
                      && seznam.Any(x => x.Acct == "7" && x.Added == wallNowSec
                                         && x.Fp == TrustCrypto.Fingerprint(C.Pub)),
                      "S2: seznam přístupů (okno pomocníka) ukáže majitele i grant s datem přidání");
                OwnerClaim.ResetForTest(() => mono, () => wall);
                var storeL = new TrustStore(Path.Combine(dir, "c7lim.json"), null, () => wall) { DeviceId = dev };
                storeL.Load(false);
                looked = 0; asked = 0;
                // Three lookups with fresh random keys and no chain each reach the server and time
                // out. looked becomes 3, which uses up the local allowance.
                for (int i = 0; i < 3; i++) {        // tři dotazy s cizím klíčem (timeout, bez akmatch)
                    OwnerClaim.Ask(storeL, MyAcct, new Key().Pub, null, lk(null, "timeout"), false, false, ans(true))
                              .GetAwaiter().GetResult();
                }
                // This fourth claim would get akmatch:true, but it must be refused by the local
                // limit without a lookup, so looked stays 3.
                var lim = OwnerClaim.Ask(storeL, MyAcct, bAk, chOk,
                    lk(true, null), false, false, ans(true)).GetAwaiter().GetResult();
                Check(looked == 3 && asked == 0 && lim.Item1 == null && lim.Item2.StartsWith(OwnerClaim.LocalLimitErr)
                      && lim.Item2.Contains("za 10 min"),
                      "V1: místní limit – čtvrtý hostclaim? do 10 min se na server vůbec nezeptá");
                // Only the monotonic clock moves, by one second more than LocalWindow, which is
                // enough for the next claim to reach the server.
                mono += OwnerClaim.LocalWindow + TimeSpan.FromSeconds(1);
                var afterWindow = OwnerClaim.Ask(storeL, MyAcct, bAk, chOk,
                    lk(true, null), false, false, ans(true)).GetAwaiter().GetResult();
                // Here one lookup and one window happen: looked goes from 3 to 4 and asked from 0
                // to 1. The window text must contain the instruction and the owner's fingerprint.
                Check(looked == 4 && asked == 1 && afterWindow.Item1 != null
                      && shown.Contains("Potvrďte jen tehdy, když kontrolní kód odpovídá kódu ve vašem účtu (Nastavení účtu → Kontrolní kód).")
                      && shown.Contains(TrustCrypto.Fingerprint(bAk)),
                      "V1: po 10 min dotaz projde; okno jen při akmatch:true a s pokynem ke kontrolnímu kódu");

                // --- I. akmatch:false je „jiný klíč“: pauza 5 min s počítadlem, další pokus se na server ani nezeptá ---
                OwnerClaim.ResetForTest(() => mono, () => wall);
                var storeM = new TrustStore(Path.Combine(dir, "c7miss.json"), null, () => wall) { DeviceId = dev };
                storeM.Load(false);
                asked = 0; looked = 0;
                // akmatch:false with no error counts as a different key: KeyMismatchErr,
                // ClaimDenies 1 and a pause.
                var miss = OwnerClaim.Ask(storeM, MyAcct, new Key().Pub, null,
                    lk(false, null), false, false, ans(true)).GetAwaiter().GetResult();
                // The pause stops this claim before the server is asked, so looked stays at 1 even
                // though this lookup would return akmatch:true.
                var blok = OwnerClaim.Ask(storeM, MyAcct, bAk, chOk,
                    lk(true, null), false, false, ans(true)).GetAwaiter().GetResult();
                Check(miss.Item2 == OwnerClaim.KeyMismatchErr && storeM.ClaimDenies == 1
                      && blok.Item2.StartsWith(OwnerClaim.PausedErr) && blok.Item2.Contains("za 5 min")
                      && asked == 0 && looked == 1,
                      "V1: akmatch:false = bez okna, ale pauza 5 min (clmiss) – další pokus se ani neptá serveru");
                // Both clocks move one second past PauseFor(1), so the first pause has ended and
                // the next mismatch is a new denial.
                mono += OwnerClaim.PauseFor(1) + TimeSpan.FromSeconds(1);
                wall += OwnerClaim.PauseFor(1) + TimeSpan.FromSeconds(1);
                OwnerClaim.Ask(storeM, MyAcct, new Key().Pub, null, lk(false, "bad_akpub"), false, false, ans(true)).GetAwaiter().GetResult();
                // The second denial raises ClaimDenies to 2, and the remaining pause must exceed
                // 14 minutes, longer than the first five-minute pause.
                Check(storeM.ClaimDenies == 2 && OwnerClaim.PauseLeft(storeM) > TimeSpan.FromMinutes(14),
                      "V1: další akmatch:false (bad_akpub) = pauza 15 min");
            } finally {
                // This runs even when a check throws, so the clocks and state set up here do not
                // carry into code that runs later.
                OwnerClaim.ResetForTest();
            }
        }

        internal static int Run(Action<string> output) {
            say = output;
            fails = passes = 0;
            // A new GUID in the name gives each run its own directory, so store files from other
            // runs cannot be loaded.
            string dir = Path.Combine(Path.GetTempPath(), "teltario-trust-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Kontroly porovnávají české texty: během běhu mluví Tr česky (bez uložení volby).
            string lang = Tr.Lang;
            // The current language is saved first and restored in finally; false leaves the stored
            // language choice unchanged.
            Tr.Set("cs", false);
            try {
                Body(dir);
            } catch (Exception e) {
                // An exception becomes one failed check instead of ending the run, so the summary
                // line is still printed and the result is 1.
                Check(false, "výjimka: " + e);
            } finally {
                // Cleanup errors are ignored so that they cannot hide the test result or skip
                // restoring the language.
                try { Directory.Delete(dir, true); } catch { }
                Tr.Set(lang, false);
            }
            say("--- " + passes + " v pořádku, " + fails + " chyb");
            // Any single failed check makes the result 1.
            return fails == 0 ? 0 : 1;
        }

    }

}

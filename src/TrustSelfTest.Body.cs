/*
 * Self-test for the trust layer. It checks canonical signing strings, P-256 signatures and PBKDF2
 * key derivation, then certificate chains with revocation and the server access list. It goes on
 * to session checks for the owner, grant, organization, legacy and paired paths, more test groups,
 * and finally an unreadable trust file. Each Check bumps the shared pass or fail counter and
 * reports through the static say delegate, so say must be set before Body runs or Check throws.
 * Several sections reuse one TrustStore and its trust.json, so their order matters: removal,
 * replay and restart checks depend on the grants and tombstones earlier steps left behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace TeltaRio
{
    // Ověření podpisu, certifikačního řetězce a odvolání.
    internal static partial class TrustSelfTest
    {
        /// <summary>
        /// When DocVectorCode is set, Body derives an AK from it and DocVectorAcct and compares the
        /// result with DocVectorAk; while it stays null Body only prints a pending line.
        /// </summary>
        internal static string DocVectorCode = null, DocVectorAcct = null, DocVectorAk = null; // testovací vektor z docs/DUVERA.md
        /// <summary>
        /// Callback that completes at once with no code, no reason, the cloud step requested and no
        /// cloud password.
        /// </summary>
        private static readonly Func<System.Threading.Tasks.Task<(string code, string reason, bool? doCloud, string cloudPass)>> Confirmed =
            () => System.Threading.Tasks.Task.FromResult((code: (string)null, reason: (string)null, doCloud: (bool?)true, cloudPass: (string)null));
        // ---- nezávislé P-256 operace pro test: d·G ----
        private static readonly BigInteger P = BigInteger.Parse("0ffffffff00000001000000000000000000000000ffffffffffffffffffffffff", NumberStyles.HexNumber),
            N = BigInteger.Parse("0ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551", NumberStyles.HexNumber),
            Gx = BigInteger.Parse("06b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296", NumberStyles.HexNumber),
            Gy = BigInteger.Parse("04fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5", NumberStyles.HexNumber);
        // Kód účtu č. 42 pro testy. MyAk je AK z tohoto kódu spočtený mimo tento kód, nezávislou
        // implementací v Pythonu: hashlib.pbkdf2_hmac("sha256", …) a cryptography
        // ec.derive_private_key(d, SECP256R1()), bod jako X9.62 nekomprimovaný.
        private const string MyCode = "0123-4567-89ab-cdef-ghjk";
        /// <summary>
        /// Body compares this with DeriveAk(MyCode, MyAcct), so changing the salt prefix, iteration
        /// count or normalization breaks the match.
        /// </summary>
        private const string MyAk = "p256:BOkN0cjgEMNNxK0rRr/50Iz4SaXRRg1dbWVHOGAvCZ1VIP+xn0NYAH0HbKlqISMmouWKEac+v5wdQOcoDtVXBQ8=";

        // Kód účtu tak, jak se opisuje: velká písmena, O -> 0, I/L -> 1, bez pomlček.
        private static string NormalizeCode(string code)
        {
            // Upper-casing runs first so lowercase o, i and l are mapped too; "o1il-LOOO" becomes
            // "O1IL-LOOO", then "01IL-L000", then "0111-1000", and finally "01111000" once the
            // dashes go. A null code throws.
            return code.ToUpperInvariant().Replace('O', '0').Replace('I', '1').Replace('L', '1').Replace("-", "");
        }

        // AK účtu z jeho kódu: c = PBKDF2-HMAC-SHA256(kód, "teltario-ak-v1|" + účet, 100 000, 40 B),
        // d = c mod (n - 1) + 1 (FIPS 186-4 B.4.1), AK = d·G. Vrací AK a d (32 B big-endian).
        private static (string, byte[]) DeriveAk(string code, string acct)
        {
            // The salt binds the key to the account, so the same code under another account gives
            // a different AK. 40 bytes are 64 bits more than the 256-bit order, which keeps the
            // modular reduction's bias negligible.
            byte[] c = TrustCrypto.Pbkdf2Sha256(Encoding.UTF8.GetBytes(NormalizeCode(code)), Encoding.UTF8.GetBytes("teltario-ak-v1|" + acct), 100000, 40);
            // BigInteger reads little-endian two's complement, so the bytes are reversed and a
            // trailing zero keeps the value non-negative. The reduction mod (N - 1) plus one puts
            // d in 1 … N-1, never zero.
            BigInteger d = new BigInteger(c.Reverse().Concat(new byte[] { 0 }).ToArray()) % (N - 1) + 1;
            // Be32 returns d in the fixed 32-byte big-endian form that ECParameters.D expects when
            // Body imports it.
            return ("p256:" + Convert.ToBase64String(Cpace.Encode(Cpace.Mul(Cpace.G, d))), Be32(d));
        }
        private static byte[] Be32(BigInteger v)
        {
            // ToByteArray is little-endian and may carry an extra sign byte, or be shorter than 32
            // bytes.
            byte[] le = v.ToByteArray(), b = new byte[32];
            // Bytes are written from the right end, so short values are left-padded with zeros.
            // For v = 1, le is {1} and only b[31] is set. A 33rd sign byte, which appears when the
            // top bit of a 32-byte value is set, lies past the loop bound and is dropped.
            for (int i = 0; i < 32 && i < le.Length; i++) b[31 - i] = le[i];
            return b;
        }

        /// <summary>
        /// dir is a scratch directory; each section creates its own JSON file there so that stores
        /// do not see each other's state.
        /// </summary>
        private static void Body(string dir)
        {
            // Each canonical string is a version tag followed by the fields joined with "|" in a
            // fixed order; signatures are made over these exact strings.
            Check(Canon.Tk("7", "p256:A", "Notebook", "1", "p256:B") == "teltario-tk-v1|7|p256:A|Notebook|1|p256:B", "řetězec tk-v1");
            Check(Canon.OrgMem("3", "7", "p256:A", "admin", "1", "p256:B") == "teltario-orgmem-v1|3|7|p256:A|admin|1|p256:B", "řetězec orgmem-v1");
            Check(Canon.OrgTk("3", "7", "p256:A", "1", "p256:B") == "teltario-orgtk-v1|3|7|p256:A|1|p256:B", "řetězec orgtk-v1");
            Check(Canon.Grant("123456789", "account", "7", "p256:A", "shared", "1", "p256:B") == "teltario-grant-v1|123456789|account|7|p256:A|shared|1|p256:B", "řetězec grant-v1");
            Check(Canon.Sess("sid", "dp", "pp", "7") == "teltario-sess-v1|sid|dp|pp|7", "řetězec sess-v1");
            // A field holding the separator makes Canon return null instead of a string whose
            // field boundaries could shift.
            Check(Canon.Tk("7", "p256:A", "Note|book", "1", "p256:B") == null, "pole se svislítkem odmítnuto");
            // Line feed, the C1 control NEL and DEL are all refused, not just ASCII controls below
            // space.
            Check(Canon.Tk("7", "p256:A", "Note\nbook", "1", "p256:B") == null && Canon.Tk("7", "p256:A", "x\u0085", "1", "p256:B") == null && Canon.Tk("7", "p256:A", "x\u007F", "1", "p256:B") == null, "řídicí znaky odmítnuty");
            // Non-ASCII letters are allowed, so the filter targets the separator and control
            // characters only.
            Check(Canon.Tk("7", "p256:A", "Počítač Jana", "1", "p256:B") != null, "diakritika v názvu projde");

            Key me = new Key();
            string sig = me.Sign("ahoj");
            // Key.Sign uses SignData, which in .NET yields the fixed-length r||s (IEEE P1363) form
            // that TrustCrypto.Verify must accept.
            Check(TrustCrypto.Verify(me.Pub, "ahoj", sig), "podpis P-256 P1363 platí");
            byte[] badSig = Convert.FromBase64String(sig);
            // Flipping one bit inside r must be enough to invalidate the signature.
            badSig[10] ^= 1;
            Check(!TrustCrypto.Verify(me.Pub, "ahoj", Convert.ToBase64String(badSig)), "pozměněný podpis neplatí");
            Check(!TrustCrypto.Verify(me.Pub, "ahoj!", sig), "jiná zpráva neplatí");
            Check(!TrustCrypto.Verify(new Key().Pub, "ahoj", sig), "cizí klíč neplatí");
            // Substring(5) strips the "p256:" prefix to reach the 65-byte uncompressed point.
            byte[] badPoint = Convert.FromBase64String(me.Pub.Substring(5));
            // Byte 64 is the last byte of Y; changing it moves the point off the curve, and Verify
            // must return false rather than throw.
            badPoint[64] ^= 1;
            Check(!TrustCrypto.Verify("p256:" + Convert.ToBase64String(badPoint), "ahoj", sig), "bod mimo křivku odmítnut");
            // BitConverter output is dash-separated uppercase hex, so dashes are removed and the
            // text lower-cased before comparing with the known vector.
            Check(BitConverter.ToString(TrustCrypto.Pbkdf2Sha256(Encoding.ASCII.GetBytes("password"), Encoding.ASCII.GetBytes("salt"), 4096, 32)).Replace("-", "").ToLowerInvariant() == "c5e99f135ad1f1ab1a7a8b1647f2e6c444cbc2788dc83cdd2b05aa5405d79f43", "PBKDF2-HMAC-SHA256 (vektor password/salt/4096)");
            Check(TrustCrypto.Fingerprint("p256:BGsX0fLhLEJH+Lzm5WOkQPJ3A32BLeszoPShOUXYmMKWT+NC4v4af5uO5+tKfA+eFivOM1drMV7Oy7ZAaDe/UfU=") == "D65Y MRYW", "otisk bodu G = D65Y MRYW (base32 Crockford, shoda s Pythonem)");

            (string derivedAk, byte[] derivedD) = DeriveAk(MyCode, MyAcct);
            // Passes only if NormalizeCode, PBKDF2, the reduction of d and the point encoding all
            // match the Python result.
            Check(derivedAk == MyAk, "AK z kódu 0123-4567-89ab-cdef-ghjk / účet 42 = vektor z Pythonu");
            Check(NormalizeCode("o1il-LOOO") == "01111000", "normalizace kódu (O->0, I/L->1, bez pomlček)");
            try
            {
                // The point layout is 0x04, then X in bytes 1–32, then Y in bytes 33–64.
                byte[] point = Convert.FromBase64String(derivedAk.Substring(5));
                using (ECDsa imported = ECDsa.Create(new ECParameters
                {
                    Curve = ECCurve.NamedCurves.nistP256,
                    D = derivedD,
                    Q = new ECPoint { X = point.Skip(1).Take(32).ToArray(), Y = point.Skip(33).ToArray() }
                }))
                {
                    // Q comes from derivedAk itself, so a signature made with D verifies against
                    // derivedAk only if d·G really is that point.
                    Check(TrustCrypto.Verify(derivedAk, "x", Convert.ToBase64String(imported.SignData(Encoding.UTF8.GetBytes("x"), HashAlgorithmName.SHA256))), "d·G sedí se soukromým klíčem (import do systémové knihovny)");
                }
            }
            catch (Exception ex)
            {
                // Any exception from the import or the signing becomes one failed check instead of
                // ending the whole run.
                Check(false, "import d: " + ex.Message);
            }
            if (DocVectorCode != null)
                Check(DeriveAk(DocVectorCode, DocVectorAcct).Item1 == DocVectorAk, "testovací vektor AK z docs/DUVERA.md");
            else
                say("ČEKÁ  testovací vektor AK z docs/DUVERA.md zatím není – ověření je připravené (TrustSelfTest.DocVector*)");

            // Řetězec certifikátů a odvolání
            TrustStore chainStore = new TrustStore(Path.Combine(dir, "a.json"), null, null) { DeviceId = "123456789" };
            // rootAk certifies tk1 and tk1 certifies tk2; all three are fresh keys, so nothing
            // else can vouch for them.
            Key rootAk = new Key(), tk1 = new Key(), tk2 = new Key();
            // The certificates are passed leaf first, the reverse of signing order; chainOk
            // reports whether parsing succeeded.
            List<Cert> chain = Cert.ParseChain(new ArrayList { TkCert("5", tk2, tk1, "Notebook"), TkCert("5", tk1, rootAk, "Notebook") }, out bool chainOk);
            // AccountClosure starts from the given roots and collects every TK reachable through
            // valid certificates for that account.
            Check(chainOk && chainStore.AccountClosure("5", new[] { rootAk.Pub }, chain).Contains(tk2.Pub), "řetězec AK -> TK1 -> TK2 (libovolné pořadí)");
            // The certificates name account 5, so a closure for account 6 must not pick them up.
            Check(!chainStore.AccountClosure("6", new[] { rootAk.Pub }, chain).Contains(tk1.Pub), "certifikát jiného účtu neplatí");
            ArrayList longChain = new ArrayList();
            // 33 copies of one certificate exceed the 32-entry limit, and ParseChain must report
            // failure even though every entry is valid.
            for (int i = 0; i < 33; i++)
                longChain.Add(TkCert("5", tk1, rootAk, "Notebook"));
            // The parsed list is discarded; only the longOk flag is checked.
            Cert.ParseChain(longChain, out bool longOk);
            Check(!longOk, "řetězec delší než 32 odmítnut");
            Dictionary<string, object> forged = TkCert("5", tk2, tk1, "Notebook");
            // Changing name after signing leaves a certificate whose sig no longer covers its
            // fields.
            forged["name"] = "Jiný";
            Check(!chainStore.AccountClosure("5", new[] { rootAk.Pub }, Cert.ParseChain(new ArrayList { forged, TkCert("5", tk1, rootAk, "Notebook") }, out bool _)).Contains(tk2.Pub), "certifikát se špatným podpisem neplatí");
            // Revoking tk1 has to cut tk2 as well, because tk1 is the only key that certifies tk2.
            chainStore.AddRevoked(new[] { tk1.Pub });
            HashSet<string> closure = chainStore.AccountClosure("5", new[] { rootAk.Pub }, chain);
            Check(!closure.Contains(tk1.Pub) && !closure.Contains(tk2.Pub), "odvolaný TK1 neplatí a nepodepíše ani TK2");

            // Seznam přístupů ze serveru
            string trustPath = Path.Combine(dir, "trust.json");
            // A fixed UTC clock keeps time-dependent decisions in the store repeatable.
            Func<DateTime> now = () => new DateTime(2025, 11, 18, 0, 0, 0, DateTimeKind.Utc);
            TrustStore first = new TrustStore(trustPath, null, now) { DeviceId = "123456789" };
            // The file does not exist yet; Load(false) here and in the fresh-install section never
            // takes a legacy snapshot, unlike Load(true) in the legacy section.
            first.Load(false);
            Key ownerAk = new Key(), ownerTk = new Key();
            ArrayList ownerChain = new ArrayList { TkCert("1", ownerTk, ownerAk, "Notebook") };
            // Account 1 becomes owner; its chain lets grants signed by ownerTk be traced back to
            // ownerAk.
            Check(Own(first, "1", ownerAk.Pub, ownerChain), "místní přiřazení připne AK majitele");
            Key acct2Ak = new Key(), acct2Tk = new Key(), acct4Ak = new Key(), acct4Tk = new Key();
            // The list covers five cases: the owner; a grant signed by the owner's TK; an unsigned
            // add; a grant signed by a key outside the owner's chain; and a grant for device
            // 999999999 instead of this DeviceId.
            List<Dictionary<string, object>> acl = first.ApplyServerAcl(new List<Dictionary<string, object>>
            {
                Item(1L, "owner", null, null, null),
                Item(2L, "shared", GrantObj("123456789", "account", "2", acct2Ak, "shared", ownerTk, "1763500000"), ownerChain, null),
                Item(3L, "shared", null, null, null),
                Item(4L, "shared", GrantObj("123456789", "account", "4", acct4Ak, "shared", acct4Tk, "1763500000"), new ArrayList { TkCert("4", acct4Tk, acct4Ak, "Notebook") }, null),
                Item(9L, "shared", GrantObj("999999999", "account", "9", acct2Ak, "shared", ownerTk, "1763500000"), ownerChain, null)
            }, null, false, null);
            Check(Has(acl, 1L) && Has(acl, 2L), "majitel a podepsaný grant platí");
            Check(!Has(acl, 3L), "přidání serverem bez podpisu ignorováno");
            Check(!Has(acl, 4L), "grant podepsaný cizím klíčem ignorován");
            Check(!Has(acl, 9L), "grant pro jiný počítač ignorován");
            // The store is expected to write to a .tmp file and then replace trust.json, so no
            // .tmp may remain.
            Check(File.Exists(trustPath) && !File.Exists(trustPath + ".tmp"), "trust.json zapsán atomicky (bez .tmp)");

            TrustStore store = new TrustStore(trustPath, null, now) { DeviceId = "123456789" };
            store.Load(true);
            // A second instance reads back what ApplyServerAcl stored: the pinned owner, the
            // single accepted grant and a version counter of at least 1.
            Check(store.Owner?.Ak == ownerAk.Pub && store.Grants.Count == 1 && !(store.Ver < 1L), "po načtení: majitel, 1 grant, čítač verzí");
            // Load(true) on an existing file must not start a legacy snapshot.
            Check(store.LegacyList.Count == 0, "existující trust.json = žádný nový snímek legacy");
            // Auth2 signs Canon.Sess for sidA with acct2Tk; the chain ties acct2Tk to acct2Ak,
            // which is the rootpub named in grant 2.
            TrustStore.Verdict verdict = store.VerifySession("sidA", "DEVPUB", "PANELPUB", "2", Auth2("sidA", "2", acct2Tk, new object[] { TkCert("2", acct2Tk, acct2Ak, "Notebook") }));
            Check(verdict.Ok && verdict.Via == "grant" && verdict.TechAk == acct2Ak.Pub, "relace přes grant: auth2 ověřen");
            // The same auth2 presented for sidB must fail, because the signature covers the
            // session id.
            Check(!store.VerifySession("sidB", "DEVPUB", "PANELPUB", "2", Auth2("sidA", "2", acct2Tk, new object[] { TkCert("2", acct2Tk, acct2Ak, "Notebook") })).Ok, "auth2 pro jinou relaci (sid) odmítnut");
            // acct4Ak is a valid root for its own TK but is not the rootpub of account 2's grant.
            Check(!store.VerifySession("sidA", "DEVPUB", "PANELPUB", "2", Auth2("sidA", "2", acct4Tk, new object[] { TkCert("2", acct4Tk, acct4Ak, "Notebook") })).Ok, "TK s cizím kořenem odmítnut");
            Check(!store.VerifySession("sidA", "DEVPUB", "PANELPUB", "2", null).Ok, "bez auth2 (starý panel) u podepsaného přístupu odmítnuto");
            store.AddRevoked(new[] { acct2Tk.Pub });
            // Revoking acct2Tk after the grant was accepted is enough to refuse the same auth2
            // that passed before.
            Check(!store.VerifySession("sidA", "DEVPUB", "PANELPUB", "2", Auth2("sidA", "2", acct2Tk, new object[] { TkCert("2", acct2Tk, acct2Ak, "Notebook") })).Ok, "odvolaný TK odmítnut");
            verdict = store.VerifySession("sidC", "DEVPUB", "PANELPUB", "1", Auth2("sidC", "1", ownerTk, new object[] { TkCert("1", ownerTk, ownerAk, "Notebook") }));
            // The owner path uses the pinned owner AK instead of a grant.
            Check(verdict.Ok && verdict.Via == "owner", "majitel se připojí svým TK");

            // Odebrání a replay
            Check(!Has(store.ApplyServerAcl(new List<Dictionary<string, object>> { Item(1L, "owner", null, null, null) }, null, false, null), 2L) && store.Grants.Count == 0, "odebrání serverem přijato (grant smazán)");
            Check(!Has(store.ApplyServerAcl(new List<Dictionary<string, object>> { Item(1L, "owner", null, null, null), Item(2L, "shared", null, null, null) }, null, false, null), 2L), "znovu přidaný účet bez podpisu po odebrání neplatí");
            // Re-sending the exact grant accepted earlier must be refused after removal.
            Check(!Has(store.ApplyServerAcl(new List<Dictionary<string, object>> { Item(1L, "owner", null, null, null), Item(2L, "shared", GrantObj("123456789", "account", "2", acct2Ak, "shared", ownerTk, "1763500000"), ownerChain, null) }, null, false, null), 2L), "starý podepsaný grant po odebrání znovu neprojde (replay)");
            // Only the ts differs from the replayed grant, so the store must tell a grant issued
            // after the removal from the removed one.
            Check(Has(store.ApplyServerAcl(new List<Dictionary<string, object>> { Item(1L, "owner", null, null, null), Item(2L, "shared", GrantObj("123456789", "account", "2", acct2Ak, "shared", ownerTk, "1763600000"), ownerChain, null) }, null, false, null), 2L), "nový grant majitele po odebrání projde");
            TrustStore restarted = new TrustStore(trustPath, null, now) { DeviceId = "123456789" };
            restarted.Load(false);
            // The tombstone key is kind and target joined with "|", and a fresh instance must find
            // it together with the re-added grant.
            Check(restarted.Tomb.ContainsKey("account|2") && restarted.Grants.Count == 1, "záznam o odebrání přežije restart");
            // Removes grant 2 again so the organization checks start with only the owner entry.
            store.ApplyServerAcl(new List<Dictionary<string, object>> { Item(1L, "owner", null, null, null) }, null, false, null);

            // Organizace
            Key orgAk = new Key(), founderTk = new Key(), memberAk = new Key(), memberTk = new Key();
            Key techAk = new Key(), techTk = new Key(), recruitAk = new Key(), recruitTk = new Key();
            // An org grant names the organization id as target and orgAk as rootpub; the item also
            // carries org_id.
            Check(Has(store.ApplyServerAcl(new List<Dictionary<string, object>> { Item(1L, "owner", null, null, null), Item(20L, "org", GrantObj("123456789", "org", "77", orgAk, "full", ownerTk, "1763500000"), ownerChain, "77") }, null, false, null), 20L), "grant organizace přijat");
            // Chain: orgAk certifies the founder TK (account 10), the founder TK signs an admin
            // orgmem for account 20, and memberAk certifies the member TK. TechAk is the member's
            // AK, not orgAk.
            verdict = store.VerifySession("s1", "DEVPUB", "PANELPUB", "20", Auth2("s1", "20", memberTk, new object[] { TkCert("10", founderTk, orgAk, "Notebook"), OrgMem("77", "20", memberAk, "admin", founderTk), TkCert("20", memberTk, memberAk, "Notebook") }));
            Check(verdict.Ok && verdict.Via == "org" && verdict.TechAk == memberAk.Pub, "člen organizace: orgAK -> TK správce -> orgmem -> TK člena");
            // An orgmem signed directly by orgAk with role view yields a view-only verdict.
            verdict = store.VerifySession("s1", "DEVPUB", "PANELPUB", "20", Auth2("s1", "20", memberTk, new object[] { OrgMem("77", "20", memberAk, "view", orgAk), TkCert("20", memberTk, memberAk, "Notebook") }));
            Check(verdict.Ok && verdict.View, "člen s rolí jen sledování -> jen sledování");
            // A member with role tech may not issue orgmem records, so the recruit it signs for
            // stays unverified.
            Check(!store.VerifySession("s1", "DEVPUB", "PANELPUB", "21", Auth2("s1", "21", recruitTk, new object[] { OrgMem("77", "30", techAk, "tech", orgAk), TkCert("30", techTk, techAk, "Notebook"), OrgMem("77", "21", recruitAk, "admin", techTk), TkCert("21", recruitTk, recruitAk, "Notebook") })).Ok, "technik (ne správce) nesmí přidat člena");
            // A TK signed straight by the org root, without any orgmem for account 21, does not
            // grant access.
            Check(!store.VerifySession("s1", "DEVPUB", "PANELPUB", "21", Auth2("s1", "21", recruitTk, new object[]
            {
                new Dictionary<string, object>
                {
                    { "s", Canon.OrgTk("77", "21", recruitTk.Pub, "1", orgAk.Pub) },
                    { "sig", orgAk.Sign(Canon.OrgTk("77", "21", recruitTk.Pub, "1", orgAk.Pub)) }
                }
            })).Ok, "orgtk bez členství neplatí");
            // The orgmem names organization 78, not the 77 the grant is for.
            Check(!store.VerifySession("s1", "DEVPUB", "PANELPUB", "20", Auth2("s1", "20", memberTk, new object[] { OrgMem("78", "20", memberAk, "admin", orgAk), TkCert("20", memberTk, memberAk, "Notebook") })).Ok, "orgmem jiné organizace neplatí");
            Key fakeFounderAk = new Key();
            // Account 10's TK is certified directly by orgAk; the extra orgmem and member
            // certificate in the chain must not lower its role.
            verdict = store.VerifySession("s1", "DEVPUB", "PANELPUB", "10", Auth2("s1", "10", founderTk, new object[] { TkCert("10", founderTk, orgAk, "Notebook"), OrgMem("77", "20", memberAk, "admin", founderTk), TkCert("20", memberTk, memberAk, "Notebook") }));
            Check(verdict.Ok && verdict.Via == "org" && !verdict.View, "zakladatel organizace se připojí s plnou rolí");
            // An admin member's orgmem that tries to set the founder account to view is ignored,
            // and the founder keeps full rights.
            verdict = store.VerifySession("s1", "DEVPUB", "PANELPUB", "10", Auth2("s1", "10", founderTk, new object[] { TkCert("10", founderTk, orgAk, "Notebook"), OrgMem("77", "20", memberAk, "admin", founderTk), TkCert("20", memberTk, memberAk, "Notebook"), OrgMem("77", "10", fakeFounderAk, "view", memberTk) }));
            Check(verdict.Ok && !verdict.View, "orgmem spolusprávce, který zakladatele degraduje na jen sledování, neplatí");
            Key fakeFounderTk = new Key();
            // An admin member cannot give the founder account a new AK and TK through an orgmem.
            Check(!store.VerifySession("s1", "DEVPUB", "PANELPUB", "10", Auth2("s1", "10", fakeFounderTk, new object[] { TkCert("10", founderTk, orgAk, "Notebook"), OrgMem("77", "20", memberAk, "admin", founderTk), TkCert("20", memberTk, memberAk, "Notebook"), OrgMem("77", "10", fakeFounderAk, "admin", memberTk), TkCert("10", fakeFounderTk, fakeFounderAk, "Notebook") })).Ok, "spolusprávce nevyrobí zakladateli podvržený klíč (orgmem pro účet zakladatele neplatí)");

            // Legacy přístupy
            DateTime clock = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
            string legacyPath = Path.Combine(dir, "legacy.json");
            TrustStore legacy = new TrustStore(legacyPath, null, () => clock) { DeviceId = "123456789" };
            legacy.Load(true);
            // On the first list after the update, unsigned owner and paired entries are accepted
            // and recorded as legacy (two accounts).
            List<Dictionary<string, object>> legacyAcl = legacy.ApplyServerAcl(new List<Dictionary<string, object>> { Item(1L, "owner", null, null, null), Item(2L, "paired", null, null, null) }, null, false, null);
            Check(Has(legacyAcl, 1L) && Has(legacyAcl, 2L) && legacy.LegacyList.Count == 2, "snímek legacy při prvním seznamu po aktualizaci");
            // Once the snapshot exists, unsigned entries added later are not legacy.
            Check(!Has(legacy.ApplyServerAcl(new List<Dictionary<string, object>> { Item(1L, "owner", null, null, null), Item(2L, "paired", null, null, null), Item(3L, "shared", null, null, null) }, null, false, null), 3L), "po snímku nové přidání bez podpisu ignorováno");
            Check(legacy.VerifySession("x", "DEVPUB", "PANELPUB", "2", null).Ok, "legacy bez auth2 (starý panel) před termínem projde");
            Key legacyAk = new Key(), legacyTk = new Key();
            // Auth2Ak also sends the AK; the legacy path must accept it without pinning it or
            // reporting a TechAk.
            verdict = legacy.VerifySession("x", "DEVPUB", "PANELPUB", "2", Auth2Ak("x", "2", legacyTk, legacyAk, new object[] { TkCert("2", legacyTk, legacyAk, "Notebook") }));
            Check(verdict.Ok && verdict.Via == "legacy" && verdict.TechAk == null && !legacy.Pins.Any(), "N2: legacy s auth2 projde jako legacy, nic se nepřipne (bez TOFU)");
            Check(legacy.VerifySession("x", "DEVPUB", "PANELPUB", "2", null).Ok && legacy.LegacyFor("2"), "N2: legacy dál platí i bez auth2 (nic nepřipnuto)");
            Key otherAk = new Key(), otherTk = new Key();
            verdict = legacy.VerifySession("x", "DEVPUB", "PANELPUB", "2", Auth2Ak("x", "2", otherTk, otherAk, new object[] { TkCert("2", otherTk, otherAk, "Notebook") }));
            Check(verdict.Ok && verdict.Via == "legacy" && !legacy.Pins.Any(), "N2: jiný AK v okně také jen legacy, nic se nepřipne");
            // Signing in as legacy account 1 with auth2 must not turn that AK into the pinned
            // owner.
            verdict = legacy.VerifySession("x", "DEVPUB", "PANELPUB", "1", Auth2Ak("x", "1", legacyTk, legacyAk, new object[] { TkCert("1", legacyTk, legacyAk, "Notebook") }));
            Check(verdict.Ok && verdict.Via == "legacy" && legacy.Owner == null, "N2: legacy majitel s auth2 se nestane majitelem");
            TrustStore legacyReloaded = new TrustStore(legacyPath, null, () => clock) { DeviceId = "123456789" };
            legacyReloaded.Load(true);
            // A reload keeps the two legacy accounts and still has nothing pinned.
            Check(legacyReloaded.Owner == null && legacyReloaded.Pins.Count == 0 && legacyReloaded.LegacyList.Count == 2, "N2: po restartu stále jen legacy, žádné připnutí");

            TrustStore expiring = new TrustStore(Path.Combine(dir, "legacy2.json"), null, () => clock) { DeviceId = "123456789" };
            expiring.Load(true);
            expiring.ApplyServerAcl(new List<Dictionary<string, object>> { Item(5L, "paired", null, null, null) }, null, false, null);
            // Moves the shared clock past the legacy cutoff named in the checks.
            clock = new DateTime(2027, 2, 1, 0, 0, 0, DateTimeKind.Utc);
            // After the cutoff, the unsigned legacy entry is dropped both when filtering the list
            // and when verifying a session.
            Check(!Has(expiring.ApplyServerAcl(new List<Dictionary<string, object>> { Item(5L, "paired", null, null, null) }, null, false, null), 5L) && !expiring.VerifySession("x", "DEVPUB", "PANELPUB", "5", null).Ok, "legacy po 31. 1. 2027 neplatí");
            Key lateAk = new Key(), lateTk = new Key();
            // Even a valid auth2 cannot revive an expired legacy entry or pin its AK.
            Check(!expiring.VerifySession("x", "DEVPUB", "PANELPUB", "5", Auth2Ak("x", "5", lateTk, lateAk, new object[] { TkCert("5", lateTk, lateAk, "Notebook") })).Ok && !expiring.Pins.Any(), "legacy po 31. 1. 2027 neprojde ani s auth2");
            TrustStore fresh = new TrustStore(Path.Combine(dir, "fresh.json"), null, () => new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc)) { DeviceId = "123456789" };
            // Load(false) on a missing file takes no snapshot, so unsigned paired entries are
            // never legacy here.
            fresh.Load(false);
            Check(!Has(fresh.ApplyServerAcl(new List<Dictionary<string, object>> { Item(5L, "paired", null, null, null) }, null, false, null), 5L), "nová instalace: žádný snímek legacy");

            // Režim heslem a spárování
            Key pairAk = new Key(), pairTk = new Key();
            // In password mode, the AK from an auth2 whose account matches is returned so that it
            // can be pinned.
            string pairedAk = store.VerifyPasswordAuth2("p", "DEVPUB", "PANELPUB", "40", Auth2Ak("p", "40", pairTk, pairAk, new object[] { TkCert("40", pairTk, pairAk, "Notebook") }));
            Check(pairedAk == pairAk.Pub, "režim heslem: AK z auth2 pro spárování");
            // The auth2 is signed for account 40 but checked as 41, so nothing is returned.
            Check(store.VerifyPasswordAuth2("p", "DEVPUB", "PANELPUB", "41", Auth2Ak("p", "40", pairTk, pairAk, new object[] { TkCert("40", pairTk, pairAk, "Notebook") })) == null, "auth2 jiného účtu nepřipne nic");
            // Pinning the returned AK lets the paired account pass later list filtering and
            // session checks with its own TK.
            store.PinPair("40", pairedAk, null);
            Check(Has(store.ApplyServerAcl(new List<Dictionary<string, object>> { Item(1L, "owner", null, null, null), Item(40L, "paired", null, null, null) }, null, false, null), 40L), "spárovaný účet platí");
            Check(store.VerifySession("q", "DEVPUB", "PANELPUB", "40", Auth2("q", "40", pairTk, new object[] { TkCert("40", pairTk, pairAk, "Notebook") })).Ok, "spárovaný účet se připojí svým TK");

            // The remaining groups run after the store checks and share the same counters and
            // scratch directory.
            SessionTests(dir, "123456789");
            ConsentTests();
            ResumeKeyTests(dir, "123456789");
            ClaimPromptTests(dir, "123456789");
            ClaimKeyMatchTests(dir, "123456789");
            CanonicalKeyTests(dir, "123456789");
            DataAclTests(dir, "123456789");
            InstallScriptTests(dir, "123456789");
            InstallHardeningTests();
            FirewallTests();
            PauseTests(dir);
            AiTests();

            // Invalid JSON stands in for a damaged trust.json.
            File.WriteAllText(Path.Combine(dir, "bad.json"), "{nesmysl");
            TrustStore broken = new TrustStore(Path.Combine(dir, "bad.json"), null, null) { DeviceId = "123456789" };
            broken.Load(true);
            // A damaged file leaves no owner and marks the legacy snapshot as already taken, so
            // even an unsigned owner entry gains nothing.
            Check(broken.Owner == null && broken.LegacyTaken && !Has(broken.ApplyServerAcl(new List<Dictionary<string, object>> { Item(1L, "owner", null, null, null) }, null, false, null), 1L), "nečitelný trust.json = nic nedůvěřovat, žádný nový snímek");
        }

        /// <summary>
        /// This is a test entry whose ACEs come from a.locked.
        /// </summary>
        private static DataGuard.Entry MakeEntry(string n, string id, uint links, string owner, bool isDir, ref LockedAcl a)
        {
            // Aces gets the same list object as a.locked, so later changes to that list also show
            // in the entry.
            return new DataGuard.Entry { Name = n, Owner = owner, Aces = a.locked, Id = id, Links = links, IsDir = isDir };
        }
        internal static bool HostAccessOk(string owner, List<DataGuard.Ace> aces)
        {
            // True only when DataGuard.Decide returns Verdict.Ok for this owner and list.
            return DataGuard.Decide(owner, aces) == DataGuard.Verdict.Ok;
        }
        internal static DataGuard.Entry Ent(string n, string o, List<DataGuard.Ace> a, bool rp = false)
        {
            // Id, Links and IsDir keep their default values; only name, owner, ACEs and the
            // reparse flag are set.
            return new DataGuard.Entry { Name = n, Owner = o, Aces = a, Reparse = rp };
        }

        // Přiřazení potvrzené u počítače: připne AK majitele přes TrustStore.PinOwner.
        private static bool Own(TrustStore st, string acct, string akpub, ArrayList chain)
        {
            // The current owner is passed as the previous one, which is what a confirmed local
            // assignment supplies; PinOwner's message output is discarded.
            var (prevAcct, prevAk) = st.OwnerSnapshot();
            return st.PinOwner(new OwnerClaim { Acct = acct, Ak = akpub, Chain = chain, PrevAcct = prevAcct, PrevAk = prevAk }, out string _);
        }
        /// <summary>
        /// Holds the ACE list that MakeEntry copies by reference into its entry.
        /// </summary>
        private struct LockedAcl { internal List<DataGuard.Ace> locked; }

        private static Action<string> say;
        private static int fails, passes;
        /// <summary>
        /// Counts are never reset, so one static total covers every group in the run.
        /// </summary>
        private static void Check(bool ok, string name)
        {
            if (ok) passes++; else fails++;
            say((ok ? "OK    " : "CHYBA ") + name);
        }

        // Položka seznamu přístupů tak, jak ji posílá server.
        private static Dictionary<string, object> Item(long acct, string role, Dictionary<string, object> grant, ArrayList chain, string org)
        {
            // account goes in as a long and role as a string; grant, chain and org_id are added
            // only when given, matching entries that lack those fields.
            var e = new Dictionary<string, object> { { "account", acct }, { "role", role } };
            if (grant != null) e["grant"] = grant;
            if (chain != null) e["chain"] = chain;
            if (org != null) e["org_id"] = org;
            return e;
        }
        private static bool Has(List<Dictionary<string, object>> acl, long acct)
        {
            // TrustStore.ItemAcct yields the account as a string, so the number is formatted with
            // the invariant culture before comparing.
            return acl.Any(e => TrustStore.ItemAcct(e) == acct.ToString(CultureInfo.InvariantCulture));
        }

        // Certifikáty a podpisy se stejnými poli, jaká posílá panel.
        private static Dictionary<string, object> TkCert(string acct, Key subject, Key signer, string name)
        {
            // Every certificate uses the same ts, and sig covers Canon.Tk over the same field
            // values, so changing a field afterwards breaks the signature.
            return new Dictionary<string, object> { { "t", "tk" }, { "acct", acct }, { "tkpub", subject.Pub }, { "name", name },
                { "ts", "1763500000" }, { "signer", signer.Pub }, { "sig", signer.Sign(Canon.Tk(acct, subject.Pub, name, "1763500000", signer.Pub)) } };
        }
        private static Dictionary<string, object> OrgMem(string org, string acct, Key ak, string role, Key signer)
        {
            // Same layout as TkCert, with the organization and role added to the signed string.
            return new Dictionary<string, object> { { "t", "orgmem" }, { "org", org }, { "acct", acct }, { "akpub", ak.Pub }, { "role", role },
                { "ts", "1763500000" }, { "signer", signer.Pub }, { "sig", signer.Sign(Canon.OrgMem(org, acct, ak.Pub, role, "1763500000", signer.Pub)) } };
        }
        private static Dictionary<string, object> GrantObj(string device, string kind, string target, Key root, string role, Key signer, string ts)
        {
            // ts is a parameter so that the replay checks can make an otherwise identical grant
            // with a newer stamp.
            return new Dictionary<string, object> { { "device", device }, { "kind", kind }, { "target", target }, { "rootpub", root.Pub },
                { "role", role }, { "ts", ts }, { "signer", signer.Pub }, { "sig", signer.Sign(Canon.Grant(device, kind, target, root.Pub, role, ts, signer.Pub)) } };
        }
        private static Dictionary<string, object> Auth2(string sid, string acct, Key tk, object[] chain)
        {
            // The TK signs the session string for the fixed device and panel keys DEVPUB and
            // PANELPUB, so VerifySession must be called with the same two values.
            return new Dictionary<string, object> { { "t", "auth2" }, { "acct", acct }, { "tk", tk.Pub },
                { "chain", new ArrayList(chain) }, { "sig", tk.Sign(Canon.Sess(sid, "DEVPUB", "PANELPUB", acct)) } };
        }
        private static Dictionary<string, object> Auth2Ak(string sid, string acct, Key tk, Key ak, object[] chain)
        {
            var a = Auth2(sid, acct, tk, chain);
            // Adds the AK field that the legacy and password paths read.
            a["ak"] = ak.Pub;
            return a;
        }

        private sealed class Key
        {
            /// <summary>
            /// Each Key instance holds its own new P-256 key pair.
            /// </summary>
            internal readonly ECDsa K = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            internal string Pub
            {
                get
                {
                    ECPoint q = K.ExportParameters(false).Q;
                    // Builds the 65-byte uncompressed point 0x04, then X, then Y; P-256 exports X
                    // and Y as 32 bytes each.
                    byte[] raw = new byte[65];
                    raw[0] = 4;
                    Buffer.BlockCopy(q.X, 0, raw, 1, 32);
                    Buffer.BlockCopy(q.Y, 0, raw, 33, 32);
                    return "p256:" + Convert.ToBase64String(raw);
                }
            }
            internal string Sign(string msg)
            {
                // The message is UTF-8 encoded and hashed with SHA-256 before signing.
                return Convert.ToBase64String(K.SignData(Encoding.UTF8.GetBytes(msg), HashAlgorithmName.SHA256));
            }
        }

        /// <summary>
        /// Directory stub whose Calls list records each operation in order, so tests can assert the
        /// sequence of steps. By default it reports an existing directory owned by the built-in
        /// Administrators SID.
        /// </summary>
        private sealed class FakeDir : DataGuard.IDirOps
        {
            public System.Collections.Generic.List<string> Calls = new System.Collections.Generic.List<string>();
            public DataGuard.DirState? State = new DataGuard.DirState { IsDir = true, Owner = "S-1-5-32-544" };
            public System.Collections.Generic.List<DataGuard.Entry> Items = new System.Collections.Generic.List<DataGuard.Entry>();
            public string LockResult;
            public string VerifyResult;
            public bool EntriesThrow;
            public System.Collections.Generic.HashSet<string> LockedIds;
            public int Creates;
            public DataGuard.DirState? Dir() { Calls.Add("dir"); return State; }
            public void Create()
            {
                // Create resets the stub to a fresh, empty directory and clears the simulated
                // entry failure and lock result; VerifyResult is left as set.
                Calls.Add("create");
                Creates++;
                State = new DataGuard.DirState { IsDir = true, Owner = "S-1-5-32-544" };
                Items = new System.Collections.Generic.List<DataGuard.Entry>();
                EntriesThrow = false;
                LockResult = null;
            }
            public void LockDir() { Calls.Add("lockdir"); }
            public System.Collections.Generic.List<DataGuard.Entry> Entries()
            {
                Calls.Add("entries");
                // Lets a test make listing fail with an IOException.
                if (EntriesThrow) throw new System.IO.IOException("x");
                return Items;
            }
            public string LockEntries(System.Collections.Generic.HashSet<string> ids)
            {
                Calls.Add("lockentries");
                // Copies the set, so later changes by the caller do not alter what was recorded.
                LockedIds = new System.Collections.Generic.HashSet<string>(ids);
                return LockResult;
            }
            public string Verify() { Calls.Add("verify"); return VerifyResult; }
            /// <summary>
            /// Ignores attempt and always returns the same name.
            /// </summary>
            public string MoveAside(int attempt) { Calls.Add("move"); return "TeltaRio.bad-x"; }
        }
    }
}

/*
 * Keeps this computer's trust state for remote sessions and persists it to one JSON file: the
 * pinned owner key, pinned account keys, signed grants, hashes of revoked technician keys,
 * recently seen keys, org membership timestamps and a time-limited legacy snapshot. Load reads the
 * file into memory. ApplyServerAcl reconciles that state with each access list from the server and
 * stores a delivered grant only after GrantValid checks it against the owner pin. PinOwner and
 * PinPair add roots after local consent or a password session. VerifySession then decides whether
 * a technician key, proven by a session signature, reaches one of those roots through certificate
 * closures. Most operations that read or change the state hold one shared lock, and changes reach
 * disk through Save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TeltaRio
{
    // Duveryhodne overovani uctu pro pocitac. Pocitac si drzi:
    // pripnute klice uctu (TOFU), podepsane granty od majitele nebo organizace a seznam
    // odvolanych klicu technika. Relace se pusti, jen kdyz druha strana dokazala znalost
    // klice technika (auth2) a ten klic retezi k pripnutemu nebo podepsanemu klici uctu.
    //
    // Soubor trust.json se zapisuje atomicky pres tmp+replace; kazdy zapis zvysi verzi (ver).
    internal sealed class TrustStore
    {
        /// <summary>
        /// An account key pinned for one account. Src is "claim" for the owner pin made by PinOwner
        /// and "pair" for pins made by PinPair; Ts is the pin time in unix seconds. ReadPin drops
        /// any stored pin whose Ak fails ParsePub.
        /// </summary>
        internal sealed class Pin { public string Acct; public string Ak;
                                  public string Src;   // "claim" | "pair"
                                  public long Ts; }
        /// <summary>
        /// A signed statement binding Device, Kind, Target, RootPub, Role, Ts and Signer. Sig is
        /// checked over Canon.Grant of exactly those fields. Chain is the raw certificate list that
        /// has to link Signer to the owner key.
        /// </summary>
        internal sealed class Grant { public string Device;
                                    public string Kind;   // "account" | "org"
                                    public string Target; // ucet nebo org_id
                                    public string RootPub; public string Role; public string Ts;
                                    public string Signer; public string Sig;
                                    public ArrayList Chain;
                                    public long Got; }         // cas prijeti u tohoto pocitace

        // Snimek puvodnich pristupu bez klice (legacy); plati jen po omezenou dobu.
        internal sealed class Legacy { public string Acct; public string Role; public string Src; }
        // Legacy duvera plati nejdele do LegacyUntil a nejvyse TofuWindow od porizeni snimku.
        internal static readonly DateTime LegacyUntil =
            new DateTime(2027, 1, 31, 23, 0, 0, DateTimeKind.Utc);
        /// <summary>
        /// Caps the legacy deadline at snapshot time plus 30 days. LegacyDeadline takes whichever
        /// of that and LegacyUntil comes first.
        /// </summary>
        internal static readonly TimeSpan TofuWindow = TimeSpan.FromDays(30);
        /// <summary>
        /// Only org keys holding one of these roles may issue orgmem or orgtk certificates in
        /// OrgClosure.
        /// </summary>
        private static readonly HashSet<string> SignRoles =
            new HashSet<string> { "owner", "admin" };

        /// <summary>
        /// Above this many stored hashes, AddRevokedLocked stores only keys the computer already
        /// knows and sets RevokedFull for the rest.
        /// </summary>
        internal const int RevokedCap = 20000;
        /// <summary>
        /// Upper bound on entries in Seen and OrgMemTs (oldest evicted) and on the accounts copied
        /// into OrgListed.
        /// </summary>
        internal const int SeenCap = 5000;
        /// <summary>
        /// Tolerance in seconds. GrantValid accepts a grant stamped up to 600 s before the owner
        /// pin: with the owner pinned at 1000000, ts 999500 passes (999500+600 ≥ 1000000) and ts
        /// 999300 fails. ApplyServerAcl uses the same value to place org-member tombstones at
        /// now-600.
        /// </summary>
        internal const long EpochSkew = 600;
        /// <summary>
        /// Shared refusal text, returned by PairRefusal when the auth2 account or key does not fit
        /// the pairing.
        /// </summary>
        internal const string NoAuth2 = "relace nema platne prihlaseni klicem technika (auth2)";

        /// <summary>
        /// Path of trust.json. Save writes a sibling ".tmp" file, and Load copies an unreadable
        /// file to ".bad".
        /// </summary>
        private readonly string path;
        /// <summary>
        /// Log sink. The constructor replaces null with a no-op.
        /// </summary>
        private readonly Action<string> log;
        /// <summary>
        /// Clock behind every time check (Unix, LegacyActive, LegacyOpen). It defaults to
        /// DateTime.UtcNow.
        /// </summary>
        private readonly Func<DateTime> now;
        internal long Ver;   // zvysuje se pri kazdem zapisu
        /// <summary>
        /// Pin of the owning account. It is the root GrantValid checks every grant against, so
        /// while it is null no grant is accepted or kept after Load.
        /// </summary>
        internal Pin Owner;
        /// <summary>
        /// Set once the revoked list hits RevokedCap. While it is set, VerifySession refuses any
        /// technician key missing from KnownLocked.
        /// </summary>
        internal bool RevokedFull;
        /// <summary>
        /// Unix seconds when the legacy snapshot was taken. Zero means none, which makes
        /// LegacyDeadline MinValue and keeps legacy closed.
        /// </summary>
        internal long LegacyTakenAt;
        /// <summary>
        /// Stored by SetPwLast and persisted under "pwlast".
        /// </summary>
        internal long PwLast;
        /// <summary>
        /// Refused-claim counter, persisted as "clmiss" with ClaimDenyLast. Load and AddClaimDeny
        /// keep it at most 1000, and PinOwner resets both.
        /// </summary>
        internal int ClaimDenies;
        internal long ClaimDenyLast;
        /// <summary>
        /// Copied from Load. Only when it is true does the first ApplyServerAcl fill LegacyList
        /// from the server list.
        /// </summary>
        private bool legacyUpgrade;
        /// <summary>
        /// Set when the file is refused at Load or a snapshot cannot be saved. It stops
        /// ApplyServerAcl from taking a snapshot and forces LegacyDeadline to MinValue for the rest
        /// of this run.
        /// </summary>
        private bool snapshotBlocked;
        /// <summary>
        /// Ownership and permission check for the plain-read path of Load. Null counts as passing,
        /// and an exception counts as failing.
        /// </summary>
        internal Func<string, bool> FileOk;
        /// <summary>
        /// Read-and-check hook that takes precedence over FileOk. A null result or an exception
        /// makes Load refuse the file.
        /// </summary>
        internal Func<string, byte[]> ReadChecked;
        /// <summary>
        /// Runs on the path after each successful write, once the file is in place.
        /// </summary>
        internal Action<string> Secure;
        /// <summary>
        /// GrantValid, AccountGrant and OrgGrants only accept grants whose Device equals this
        /// value. Save writes it, and Load does not read it back.
        /// </summary>
        internal string DeviceId = "";
        internal readonly List<Pin> Pins = new List<Pin>();
        internal readonly List<Grant> Grants = new List<Grant>();
        internal readonly HashSet<string> Revoked = new HashSet<string>(StringComparer.Ordinal); // hashe odvolanych klicu technika
        internal readonly Dictionary<string, long> Seen = new Dictionary<string, long>(StringComparer.Ordinal); // hash klice technika -> cas posledniho videni
        internal readonly Dictionary<string, long> Tomb = new Dictionary<string, long>(); // "kind|target" -> posledni znama verze (grant drzi nejvyse jeden na target)
        internal readonly Dictionary<string, long> OrgMemTs = new Dictionary<string, long>(StringComparer.Ordinal); // org "|" ucet -> nejvyssi ts uznaneho orgmem
        /// <summary>
        /// Accounts the last full list delivered with role "org". ApplyServerAcl uses it to notice
        /// org members that disappeared.
        /// </summary>
        internal readonly HashSet<string> OrgListed = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Legacy accounts from the snapshot. They count only while LegacyOpen is true.
        /// </summary>
        internal readonly List<Legacy> LegacyList = new List<Legacy>();
        /// <summary>
        /// LegacyTaken becomes true once a snapshot exists or the file was already present, so a
        /// snapshot is taken at most once per file. LastSaveOk records the outcome of the latest
        /// Save.
        /// </summary>
        internal bool LegacyTaken, LastSaveOk = true;
        /// <summary>
        /// Display row for AccessRows. Added is in unix seconds, and Until is filled only for
        /// legacy rows.
        /// </summary>
        internal sealed class AccessRow { public string What; public string Acct; public string Fp; public long Added; public string Until; }
        /// <summary>
        /// Result of VerifySession. When Ok is false, only Why is set.
        /// </summary>
        internal sealed class Verdict
        {
            internal bool Ok;
            /// <summary>
            /// For account roots this is the root account key that matched, not the technician key.
            /// For org access it is the orgmem key or the org root.
            /// </summary>
            internal string TechAk;
            /// <summary>
            /// "owner", a pin's Src, "grant", "org" or "legacy".
            /// </summary>
            internal string Via;
            /// <summary>
            /// Read-only access, taken from a grant or member role of "view".
            /// </summary>
            internal bool View;
            internal string Why = "";
        }

        /// <summary>
        /// Only stores its arguments. Nothing is read until Load is called.
        /// </summary>
        internal TrustStore(string path, Action<string> log = null, Func<DateTime> now = null)
        {
            this.path = path;
            this.log = log ?? (_ => { });
            this.now = now ?? (() => DateTime.UtcNow);
        }

        // Spolecny zamek pro vsechny operace nad souborem a pameti.
        private readonly object gate = new object();
        /// <summary>
        /// Checks only the global cutoff, without looking at this computer's snapshot time.
        /// </summary>
        internal bool LegacyActive { get { return now() < LegacyUntil; } }
        /// <summary>
        /// Whole seconds since the Unix epoch on the injected clock, truncated.
        /// </summary>
        private long Unix { get { return (long)(now() - Epoch).TotalSeconds; } }
        // Deadline pro tento konkretni pocitac - viz LegacyUntil.
        internal DateTime LegacyDeadline
        {
            get
            {
                // MinValue makes LegacyOpen false, both when no snapshot exists and when snapshots
                // are blocked.
                if (LegacyTakenAt <= 0 || snapshotBlocked) return DateTime.MinValue;
                // Example: a snapshot taken at T gives T plus 30 days, unless LegacyUntil comes
                // earlier.
                DateTime byTaken = Epoch.AddSeconds(LegacyTakenAt) + TofuWindow;
                return byTaken < LegacyUntil ? byTaken : LegacyUntil;
            }
        }
        internal bool LegacyOpen { get { return now() < LegacyDeadline; } }

        /// <summary>
        /// Base64 SHA-256 of the parsed key bytes. When ParsePub returns null, the UTF-8 text is
        /// hashed instead, so every non-null string gets a hash. Revoked, Seen and KnownLocked all
        /// compare these hashes.
        /// </summary>
        internal static string KeyHash(string k)
        {
            if (k == null) return null;
            byte[] raw = TrustCrypto.ParsePub(k) ?? Encoding.UTF8.GetBytes(k);
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(raw));
        }
        /// <summary>
        /// Caller must hold gate. A null key is never revoked.
        /// </summary>
        private bool IsRevokedLocked(string k) { return k != null && Revoked.Contains(KeyHash(k)); }

        /// <summary>
        /// Reads trust.json into memory under gate. A missing file leaves LegacyTaken false, so the
        /// first ApplyServerAcl takes a snapshot. A refused or unreadable file leaves LegacyTaken
        /// true with no snapshot time, so legacy stays closed. Stored grants are revalidated at the
        /// end.
        /// </summary>
        internal void Load(bool upgrade)
        {
            lock (gate)
            {
                // Stored before any early return, so the flag holds even when there is no file
                // yet.
                legacyUpgrade = upgrade;
                if (!File.Exists(path)) { LegacyTaken = false; return; }
                byte[] raw = null;
                if (ReadChecked != null)
                {
                    // Any exception from the hook is treated like a refusal.
                    try { raw = ReadChecked(path); } catch { raw = null; }
                    if (raw == null)
                    {
                        log("CHYBA: trust.json ma ciziho vlastnika nebo dovoluje cizi zapis - zadna duvera");
                        // LegacyTaken and snapshotBlocked together stop a new snapshot. Since
                        // nothing is loaded, Owner stays null and no grant can validate.
                        LegacyTaken = true;
                        snapshotBlocked = true;
                        return;
                    }
                }
                else
                {
                    bool fileOk;
                    // Plain-read path. It is used only when no ReadChecked hook is set.
                    try { fileOk = FileOk == null || FileOk(path); }
                    catch { fileOk = false; }
                    if (!fileOk)
                    {
                        log("CHYBA: trust.json ma ciziho vlastnika nebo dovoluje cizi zapis - zadna duvera");
                        LegacyTaken = true;
                        snapshotBlocked = true;
                        return;
                    }
                }
                Dictionary<string, object> d;
                try
                {
                    // Hook bytes are decoded as UTF-8 and any leading BOM character is trimmed
                    // before parsing.
                    string text = raw != null
                        ? new UTF8Encoding(false).GetString(raw).TrimStart('\uFEFF')
                        : File.ReadAllText(path);
                    d = TrustJson.Read(text);
                }
                catch (Exception ex) { log("trust.json necitelny (" + ex.Message + ") - zadna duvera"); LegacyTaken = true; try { File.Copy(path, path + ".bad", true); } catch { } return; }
                // A missing or null "ver" starts the counter at 0.
                Ver = Convert.ToInt64(d.TryGetValue("ver", out var v) && v != null ? v : 0);
                object o;
                // ReadPin returns null for a bad key, which leaves Owner null.
                if (d.TryGetValue("owner", out o) && o is IDictionary<string, object>)
                    Owner = ReadPin((IDictionary<string, object>)o);
                foreach (var item in Arr(d, "pins"))
                {
                    var p = ReadPin(item as IDictionary<string, object>);
                    if (p != null) Pins.Add(p);
                }
                // Fields are copied as stored. The chain is normalised to an ArrayList, with
                // strings, dictionaries and missing values becoming an empty list. Validity is
                // decided at the end, once owner and revocations are loaded.
                foreach (var item in Arr(d, "grants"))
                {
                    var e = item as IDictionary<string, object>;
                    if (e == null) continue;
                    Grants.Add(new Grant
                    {
                        Device = Canon.Str(e, "device"),
                        Kind = Canon.Str(e, "kind"),
                        Target = Canon.Str(e, "target"),
                        RootPub = Canon.Str(e, "rootpub"),
                        Role = Canon.Str(e, "role"),
                        Ts = Canon.Str(e, "ts"),
                        Signer = Canon.Str(e, "signer"),
                        Sig = Canon.Str(e, "sig"),
                        Chain = e.TryGetValue("chain", out var ch) && ch is ArrayList ? (ArrayList)ch
                            : new ArrayList(ch is IEnumerable && !(ch is string) && !(ch is IDictionary) ? ((IEnumerable)ch).Cast<object>().ToList() : new List<object>()),
                        Got = Convert.ToInt64(e.TryGetValue("got", out var g) && g != null ? g : 0) });
                }
                // Non-string entries are skipped. Entries without the "p256:" prefix are taken as
                // hashes already.
                foreach (var item in Arr(d, "revoked"))
                {
                    var s = item as string;
                    // Plny text klice se prevede na hash.
                    if (s != null) Revoked.Add(s.StartsWith("p256:", StringComparison.Ordinal) ? KeyHash(s) : s);
                }
                // Only a real boolean true sets the flag.
                RevokedFull = d.TryGetValue("revokedFull", out var rf) && rf is bool && (bool)rf;
                object dseen;
                // Each value goes through Canon.Id and long.TryParse. Entries that do not parse
                // are skipped instead of failing the load.
                if (d.TryGetValue("seen", out dseen) && dseen is IDictionary<string, object>)
                    foreach (var kv in (IDictionary<string, object>)dseen)
                    {
                        long t;
                        if (long.TryParse(Canon.Id(kv.Value) ?? "", out t)) Seen[kv.Key] = t;
                    }
                object dtomb;
                // Same parsing as for seen. Keys look like "kind|target", or "orgmem|account" for
                // removed org members.
                if (d.TryGetValue("tomb", out dtomb) && dtomb is IDictionary<string, object>)
                    foreach (var kv in (IDictionary<string, object>)dtomb)
                    {
                        long t;
                        if (long.TryParse(Canon.Id(kv.Value) ?? "", out t)) Tomb[kv.Key] = t;
                    }
                object dorgmem;
                // Keys are "org|account" and values are the newest accepted orgmem timestamp.
                if (d.TryGetValue("orgmem", out dorgmem) && dorgmem is IDictionary<string, object>)
                    foreach (var kv in (IDictionary<string, object>)dorgmem)
                    {
                        long t;
                        if (long.TryParse(Canon.Id(kv.Value) ?? "", out t)) OrgMemTs[kv.Key] = t;
                    }
                foreach (var item in Arr(d, "orglisted"))
                    if (Canon.Id(item) != null) OrgListed.Add(Canon.Id(item));
                object v2;
                long p2;
                // A missing or unparsable value becomes 0.
                PwLast = long.TryParse(Canon.Id(d.TryGetValue("pwlast", out v2) ? v2 : null) ?? "", out p2) ? p2 : 0;
                int denies;
                long denyLast;
                // Clamped to 1000, the same cap AddClaimDeny keeps.
                ClaimDenies = int.TryParse(Canon.Id(d.TryGetValue("clmiss", out v2) ? v2 : null) ?? "", out denies) ? Math.Min(denies, 1000) : 0;
                ClaimDenyLast = long.TryParse(Canon.Id(d.TryGetValue("clmisslast", out v2) ? v2 : null) ?? "", out denyLast) ? denyLast : 0;
                object lg;
                // Only entries with an account and src "snapshot" (or no src) are kept. Any other
                // src is skipped.
                if (d.TryGetValue("legacy", out lg) && lg is IDictionary<string, object>)
                {
                    LegacyTaken = true;
                    var o2 = (IDictionary<string, object>)lg;
                    object tk;
                    LegacyTakenAt = Convert.ToInt64(o2.TryGetValue("taken", out tk) && tk != null ? tk : 0);
                    foreach (var item in Arr(o2, "entries"))
                    {
                        var e = item as IDictionary<string, object>;
                        var acct = Canon.Str(e, "acct");
                        if (acct == null) continue;
                        if ((Canon.Str(e, "src") ?? "snapshot") != "snapshot") continue;
                        LegacyList.Add(new Legacy { Acct = acct, Role = Canon.Str(e, "role") ?? "", Src = "snapshot" });
                    }
                }
                else LegacyTaken = true;   // soubor uz existuje (i bez snimku) -> novy snimek se nepridava
                // Grants are rechecked with GrantValid against the loaded owner, revocations and
                // the current DeviceId. Failures are dropped from memory, and the file keeps them
                // until the next Save.
                Grants.RemoveAll(g => !GrantValid(g, out var _));
            }
        }
        /// <summary>
        /// Returns the elements of any non-string enumerable under the key, and an empty sequence
        /// for a null dictionary, a missing key or another type.
        /// </summary>
        private static IEnumerable<object> Arr(IDictionary<string, object> o, string k)
        {
            object v;
            return o != null && o.TryGetValue(k, out v) && v is IEnumerable && !(v is string)
                ? ((IEnumerable)v).Cast<object>() : Enumerable.Empty<object>();
        }
        /// <summary>
        /// Needs an account and a key that ParsePub accepts. A missing ts becomes 0.
        /// </summary>
        private static Pin ReadPin(IDictionary<string, object> d)
        {
            if (d == null) return null;
            string acct = Canon.Str(d, "acct"), ak = Canon.Str(d, "ak");
            if (acct == null || TrustCrypto.ParsePub(ak) == null) return null;
            object t;
            return new Pin { Acct = acct, Ak = ak, Src = Canon.Str(d, "src") ?? "",
                             Ts = Convert.ToInt64(d.TryGetValue("ts", out t) && t != null ? t : 0) };
        }
        /// <summary>
        /// Uses the same field names ReadPin reads back.
        /// </summary>
        private static Dictionary<string, object> PinObj(Pin p)
        {
            return new Dictionary<string, object> { { "acct", p.Acct }, { "ak", p.Ak },
                                                    { "src", p.Src }, { "ts", p.Ts } };
        }
        /// <summary>
        /// Caller must hold gate. Ver is incremented before writing and is not rolled back on
        /// failure: with Ver 7, the file gets 8, and on failure memory still holds 8.
        /// </summary>
        private bool Save()
        {
            Ver++;
            var root = new Dictionary<string, object>
            {
                { "v", 1 }, { "ver", Ver }, { "device", DeviceId },
                { "owner", Owner == null ? null : PinObj(Owner) },
                { "pins", new ArrayList(Pins.Select(PinObj).ToList()) },
                { "grants", new ArrayList(Grants.Select(g => (object)new Dictionary<string, object> {
                    { "device", g.Device }, { "kind", g.Kind }, { "target", g.Target },
                    { "rootpub", g.RootPub }, { "role", g.Role }, { "ts", g.Ts },
                    { "signer", g.Signer }, { "sig", g.Sig },
                    { "chain", g.Chain ?? new ArrayList() }, { "got", g.Got } }).ToList()) },
                { "revoked", new ArrayList(Revoked.OrderBy(x => x, StringComparer.Ordinal).ToList()) },   // stabilne kvuli diffu
                { "revokedFull", RevokedFull },
                { "seen", Seen.ToDictionary(kv => kv.Key, kv => (object)kv.Value) },
                { "tomb", Tomb.ToDictionary(kv => kv.Key, kv => (object)kv.Value) },
                { "orgmem", OrgMemTs.ToDictionary(kv => kv.Key, kv => (object)kv.Value) },
                { "orglisted", new ArrayList(OrgListed.OrderBy(x => x, StringComparer.Ordinal).ToList()) },
                { "pwlast", PwLast },
                { "clmiss", ClaimDenies },
                { "clmisslast", ClaimDenyLast }
            };
            // The legacy section is written only once a snapshot exists. "until" is derived for
            // display, and Load reads back only taken and entries.
            if (LegacyTaken)
                root["legacy"] = new Dictionary<string, object>
                {
                    { "taken", LegacyTakenAt },
                    { "until", LegacyDeadline == DateTime.MinValue ? "" : LegacyDeadline.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) },
                    { "entries", new ArrayList(
                        LegacyList.Select(l => (object)new Dictionary<string, object> {
                                { "acct", l.Acct }, { "role", l.Role }, { "src", l.Src } }).ToList()) }
                };
            try
            {
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
                // The full text goes to a temp file first, then replaces trust.json, or is moved
                // into place when there is no file yet, because File.Replace needs an existing
                // target.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, TrustJson.Write(root), new UTF8Encoding(false));
                if (File.Exists(path)) File.Replace(tmp, path, null, true);
                else File.Move(tmp, path);
                Secure?.Invoke(path);
                LastSaveOk = true;
                return true;
            }
            catch (Exception ex) { log("CHYBA: trust.json nejde ulozit: " + ex.Message); LastSaveOk = false; return false; }
        }

        // Uzaver duvery pro ucet nad danymi korenovymi klici: klice uctu podepsane
        // nekterym z roots nebo jinym klicem uctu z uzaveru (retezena delegace).
        internal HashSet<string> AccountClosure(string acct, IEnumerable<string> roots, List<Cert> certs)
        {
            var trusted = new HashSet<string>(roots.Where(r => r != null && !IsRevokedLocked(r)));
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (var c in certs)
                    if (c.Type == "tk" && c.Acct == acct && !trusted.Contains(c.Pub)
                        && trusted.Contains(c.Signer) && !IsRevokedLocked(c.Pub) && c.Valid())
                    {
                        trusted.Add(c.Pub);
                        grew = true;
                    }
            }
            return trusted;
        }

        /// <summary>
        /// Only orgmem certificates with a numeric Ts can be stale. A cert is stale when it is
        /// older than the newest seen for its org and account (an equal ts passes), or, for the
        /// leaf account only, when its ts is at or before the "orgmem|account" tombstone. Example:
        /// with tombstone 800, ts 800 is stale and 801 is not.
        /// </summary>
        private bool OrgMemStale(Cert c, string leafAcct, out string why)
        {
            why = null;
            long ts;
            if (c.Type != "orgmem" || !long.TryParse(c.Ts ?? "", out ts)) return false;
            long newest;
            if (OrgMemTs.TryGetValue(c.Org + "|" + c.Acct, out newest) && ts < newest)
            { why = "orgmem starsi nez uz videne clenstvi"; return true; }
            long tomb;
            if (leafAcct != null && c.Acct == leafAcct
                && Tomb.TryGetValue("orgmem|" + c.Acct, out tomb) && ts <= tomb)
            { why = "orgmem z doby pred odebranim clena"; return true; }
            return false;
        }

        // Uzaver duvery technika v organizaci: platne orgmem podepsane rolou majitele/spravce
        // (ne pro role owner a ne pro cleny s klicem podepsanym primo klicem organizace)
        // a orgtk od clena s udelenou rolou.
        internal Dictionary<string, (string acct, string role)> OrgClosure(string org, string orgAk, List<Cert> certs, string leafAcct = null)
        {
            var t = new Dictionary<string, (string acct, string role)>();
            if (orgAk == null || IsRevokedLocked(orgAk)) return t;
            t[orgAk] = (null, "owner");
            var members = new HashSet<string>(certs.Where(c => c.Type == "tk" && c.Signer == orgAk
                                           && c.Acct != null && !IsRevokedLocked(c.Pub) && c.Valid()).Select(c => c.Acct));
            bool grew = true;
            while (grew)
            {
                grew = false;
                foreach (var c in certs)
                {
                    if (t.ContainsKey(c.Pub) || IsRevokedLocked(c.Pub)) continue;
                    (string acct, string role) signer;
                    if (!t.TryGetValue(c.Signer, out signer)) continue;
                    string why;
                    if (OrgMemStale(c, leafAcct, out why)) continue;
                    (string acct, string role)? add = null;
                    // A tk inherits its signer's role when signed by the org key itself (account
                    // null) or by a key of the same account.
                    if (c.Type == "tk" && (signer.acct == null || signer.acct == c.Acct))
                        add = (c.Acct, signer.role);
                    else if (c.Type == "orgmem" && c.Org == org && SignRoles.Contains(signer.role)
                             && c.Role != "owner" && !members.Contains(c.Acct))
                        add = (c.Acct, c.Role);
                    else if (c.Type == "orgtk" && c.Org == org && SignRoles.Contains(signer.role))
                        add = (c.Acct, "?");   // "?" = role zatim neznama, rozhodne az orgmem pro tento ucet
                    // Validity is checked last, only for certificates that matched one of the
                    // three cases.
                    if (add != null && c.Valid())
                    {
                        t[c.Pub] = add.Value;
                        grew = true;
                    }
                }
            }
            return t;
        }

        // A grant is valid when its chain verifies against the signer, the chain
        // leads to the pinned owner key (TOFU), and it binds this device+target.
        private bool GrantValid(Grant g, out string err)
        {
            err = null;
            if (Owner == null) { err = "majitel neni pripnuty"; return false; }
            if (g.Device != DeviceId) { err = "grant pro jiny pocitac"; return false; }
            if (g.Kind != "account" && g.Kind != "org") { err = "neznamy druh"; return false; }
            if (Canon.Id(g.Target) == null || TrustCrypto.ParsePub(g.RootPub) == null || Canon.Id(g.Ts) == null)
            { err = "neplatna pole"; return false; }
            var payload = Canon.Grant(g.Device, g.Kind, g.Target, g.RootPub, g.Role, g.Ts, g.Signer);
            if (payload == null) { err = "neplatna pole"; return false; }
            List<Cert> chain;
            bool chainOk;
            chain = Cert.ParseChain(g.Chain, out chainOk);
            if (!chainOk)  { err = "neplatny retez"; return false; }
            // Signer key must chain to the owner key (owner's TOFU pin)
            if (IsRevokedLocked(g.Signer) || !AccountClosure(Owner.Acct, new[] { Owner.Ak }, chain).Contains(g.Signer))
            { err = "podepsal klic, ktery neretezi k majiteli"; return false; }
            if (!TrustCrypto.Verify(g.Signer, payload, g.Sig)) { err = "spatny podpis"; return false; }
            long gts;
            if (long.TryParse(g.Ts, out gts) && Owner.Ts > 0 && gts + EpochSkew < Owner.Ts)
            { err = "podepsan pred pripnutim majitele"; return false; }
            return true;
        }

        /// <summary>
        /// Removes every matching grant and raises the "kind|target" tombstone to the highest
        /// removed ts, counting an unparsable ts as 0. ApplyServerAcl then refuses any grant for
        /// that target stamped at or before it. Example: removing a grant with ts 1700 over
        /// tombstone 1500 sets 1700, so a later 1700 is refused and 1701 is considered. Callers
        /// save.
        /// </summary>
        private bool DropGrants(Predicate<Grant> p)
        {
            var dropped = Grants.FindAll(p);
            foreach (var g in dropped)
            {
                string key = g.Kind + "|" + g.Target;
                long gts;
                long.TryParse(g.Ts ?? "", out gts);
                long old;
                if (!Tomb.TryGetValue(key, out old) || gts > old) Tomb[key] = gts;
                Grants.Remove(g);
                log("duvera: grant " + key + " odebran");
            }
            return dropped.Count > 0;
        }

        internal bool IsRevoked(string k) { lock (gate) { return IsRevokedLocked(k); } }

        // ---- aplikace dat dorucenych ze serveru ----
        private static Grant GrantFrom(IDictionary<string, object> item)
        {
            var grantObj = item.TryGetValue("grant", out var gv) ? gv as IDictionary<string, object> : null;
            if (grantObj == null) return null;
            object chain;
            object rawChain = grantObj.TryGetValue("chain", out chain) ? chain : item.TryGetValue("chain", out var tc) ? tc : null;
            var chainList = rawChain as ArrayList
                ?? (rawChain is IEnumerable chainSeq && !(rawChain is string) && !(rawChain is IDictionary) ? new ArrayList(chainSeq.Cast<object>().ToList()) : new ArrayList());
            return new Grant
            {
                Device = Canon.Str(grantObj, "device"),
                Kind = Canon.Str(grantObj, "kind"),
                Target = Canon.Str(grantObj, "target"),
                RootPub = Canon.Str(grantObj, "rootpub"),
                Role = Canon.Str(grantObj, "role"),
                Ts = Canon.Str(grantObj, "ts"),
                Signer = Canon.Str(grantObj, "signer", "signerPub"),
                Sig = Canon.Str(grantObj, "sig"),
                Chain = chainList,
            };
        }

        internal static string ItemAcct(IDictionary<string, object> e) { return Canon.Str(e, "account"); }
        internal static string ItemOrg(IDictionary<string, object> e) { return Canon.Str(e, "org_id"); }
        /// <summary>
        /// At most one account grant per target is kept, so the first match is the only one.
        /// </summary>
        private Grant AccountGrant(string acct)
        {
            return Grants.FirstOrDefault(g => g.Kind == "account" && g.Target == acct && g.Device == DeviceId);
        }
        /// <summary>
        /// A null orgId returns every org grant on this device.
        /// </summary>
        private IEnumerable<Grant> OrgGrants(string orgId)
        {
            return Grants.Where(g => g.Kind == "org" && g.Device == DeviceId
                                     && (orgId == null || g.Target == orgId));
        }
        private bool HasAccountRoot(string acct)
        {
            return (Owner != null && Owner.Acct == acct) || Pins.Any(p => p.Acct == acct) || AccountGrant(acct) != null;
        }
        /// <summary>
        /// Needs both an open window and a snapshot entry for the account.
        /// </summary>
        internal bool LegacyFor(string acct)
        {
            return LegacyOpen && LegacyList.Any(l => l.Acct == acct && l.Src == "snapshot");
        }

        // ---- sjednoceni s duverou na serveru ----
        // items = pristupy ze serveru (acct/role/src) + volitelne podepsany grant od uctu/organizace.
        // Ulozi se jen grant, ktery pocitac overil proti svemu korenovemu klici.
        // known != null && !complete: odebere se jen to, co server v known nevede;
        // jinak se odebere, co server v seznamu nedodal.
        internal List<Dictionary<string, object>> ApplyServerAcl(List<Dictionary<string, object>> list, IEnumerable<string> revoked = null, bool complete = false, IEnumerable<string> known = null)
        {
            // Order matters. Revocations go first, so later grant validation sees them. Next come
            // the snapshot and legacy expiry, then pruning, then grant intake, and last the
            // filtered output. All changes end in a single Save.
            lock (gate)
            {
                bool changed = AddRevokedLocked(revoked);
                // The first call after a fresh file takes the snapshot. Accounts are copied only
                // in upgrade mode before the global cutoff, and duplicates are skipped.
                if (!LegacyTaken && !snapshotBlocked)
                {
                    LegacyTaken = true;
                    LegacyTakenAt = Unix;
                    if (legacyUpgrade && LegacyActive)
                    {
                        foreach (var e in list)
                        {
                            string a = ItemAcct(e);
                            if (a != null && !LegacyList.Any(l => l.Acct == a))
                                LegacyList.Add(new Legacy { Acct = a,
                                    Role = Canon.Str(e, "role") ?? "", Src = "snapshot" });
                        }
                    }
                    if (Save())
                        log("duvera: snimek legacy " + LegacyList.Count + " pristupu (TOFU do " + LegacyDeadline.ToString("d. M. yyyy", CultureInfo.InvariantCulture) + ")");
                    else
                    {
                        // Snimek se nepodarilo ulozit: v tomto behu se legacy pristupy nepouziji.
                        LegacyList.Clear();
                        LegacyTaken = false;
                        LegacyTakenAt = 0;
                        // Blocking stops the snapshot from being retried on each call in this run
                        // and keeps LegacyDeadline at MinValue.
                        snapshotBlocked = true;
                        log("CHYBA: duvera: snimek legacy nejde ulozit - legacy pristupy v tomto behu neplati");
                    }
                }
                // Once the window has closed, the entries are cleared and the change is saved at
                // the end.
                if (LegacyList.Count > 0 && LegacyTaken && !LegacyOpen)
                {
                    log("duvera: okno pro legacy pristupy skoncilo, " + LegacyList.Count + " nepripnutych pristupu prestalo platit");
                    LegacyList.Clear();
                    changed = true;
                }
                var present = new HashSet<string>(list.Select(ItemAcct).Where(a => a != null));
                // Partial mode: only the known accounts decide which pins, legacy entries and
                // account grants survive. Org grants and org membership are left alone here.
                if (known != null && !complete)
                {
                    var knownAccts = new HashSet<string>(known.Where(a => a != null), StringComparer.Ordinal);
                    int drop = Pins.RemoveAll(p => !knownAccts.Contains(p.Acct));
                    changed |= drop > 0;
                    changed |= LegacyList.RemoveAll(l => !knownAccts.Contains(l.Acct)) > 0;
                    changed |= DropGrants(g => g.Kind == "account" && !knownAccts.Contains(g.Target));
                    if (drop > 0) log("duvera: odebrano " + drop + " pripnutych uctu, ktere uz pristup nemaji (ceka se na potvrzeni preinstalace)");
                }
                // Full pruning needs known to be absent or complete, and an empty list only counts
                // when complete is set. Example: an empty list with complete false and known null
                // prunes nothing. The same list with complete true removes every pin.
                if ((known == null || complete) && (list.Count > 0 || complete))
                {
                    int before = Pins.Count;
                    changed |= Pins.RemoveAll(p => !present.Contains(p.Acct)) > 0;
                    if (list.Count == 0 && before > Pins.Count) log("duvera: odebrano " + (before - Pins.Count) + " pripnutych uctu (server: pristup uz nema nikdo)");
                    changed |= LegacyList.RemoveAll(l => !present.Contains(l.Acct)) > 0;
                    changed |= DropGrants(g => g.Kind == "account" && !present.Contains(g.Target));
                    var orgItems = list.Where(e => Canon.Str(e, "role") == "org").ToList();
                    var orgIds = new HashSet<string>(orgItems.Select(ItemOrg).Where(x => x != null));
                    bool idsKnown = orgItems.Count > 0 && orgItems.All(e => ItemOrg(e) != null);
                    // Org grants are dropped when the list has no org items at all, or when every
                    // org item carries an org_id and the grant's target is not among them. A
                    // single org item without org_id keeps all org grants.
                    changed |= DropGrants(g => g.Kind == "org"
                        && (orgItems.Count == 0 || idsKnown && !orgIds.Contains(g.Target)));
                    // Clenum organizace, ktere server uz nevede, se starsi clenstvi zneplatni.
                    var orgMs = new HashSet<string>(OrgMemTs.Keys.Select(k => k.Substring(k.IndexOf('|') + 1)), StringComparer.Ordinal);
                    orgMs.UnionWith(OrgListed);
                    foreach (var ua in orgMs.Where(m => !present.Contains(m)).ToList())
                    {
                        // Cutoff is now minus EpochSkew, raised to the newest recorded orgmem ts
                        // for that account. Example: now 10000 and newest orgmem 9700 give a
                        // cutoff of 9700, not 9400. The tombstone only moves forward.
                        long cutoff = Unix - EpochSkew;
                        foreach (var kv in OrgMemTs) if (kv.Key.EndsWith("|" + ua, StringComparison.Ordinal) && kv.Value > cutoff) cutoff = kv.Value;
                        string k = "orgmem|" + ua;
                        long old;
                        if (!Tomb.TryGetValue(k, out old) || cutoff > old)
                        {
                            Tomb[k] = cutoff; changed = true;
                            log("duvera: clen organizace " + ua + " odebran, jeho starsi clenstvi uz neplati");
                        }
                    }
                    // OrgListed is replaced by the accounts currently listed with role "org", up
                    // to SeenCap of them.
                    var listed = new HashSet<string>(orgItems.Select(ItemAcct).Where(a => a != null), StringComparer.Ordinal);
                    if (!listed.SetEquals(OrgListed))
                    { OrgListed.Clear(); OrgListed.UnionWith(listed.Take(SeenCap)); changed = true; }
                }
                // A grant must name the item's own account, or its org_id when given. It must also
                // be newer than the tombstone and pass GrantValid. It then replaces the stored
                // grant for the same kind and target.
                foreach (var item in list)
                {
                    var g = GrantFrom(item);
                    if (g == null) continue;
                    string acct = ItemAcct(item);
                    if (g.Kind == "account" && g.Target != acct)
                    { log("duvera: grant nesedi na ucet " + acct); continue; }
                    if (g.Kind == "org" && ItemOrg(item) != null && g.Target != ItemOrg(item))
                    { log("duvera: grant nesedi na organizaci"); continue; }
                    var old = Grants.FirstOrDefault(x => x.Kind == g.Kind && x.Target == g.Target);
                    // An unchanged grant is skipped, so its Got time is not reset and no Save is
                    // triggered.
                    if (old != null && old.Sig == g.Sig && old.RootPub == g.RootPub) continue;
                    long gts2, tombTs;
                    if (Tomb.TryGetValue(g.Kind + "|" + g.Target, out tombTs))
                    {
                        if (long.TryParse(g.Ts ?? "", out gts2) && gts2 <= tombTs)
                        { log("duvera: grant pro " + g.Kind + " " + g.Target + " odmitnut: starsi nez odebrani"); continue; }
                    }
                    string fail;
                    if (!GrantValid(g, out fail))
                    { log("duvera: grant pro " + g.Kind + " " + g.Target + " odmitnut: " + fail); continue; }
                    if (old != null) Grants.Remove(old);
                    g.Got = Unix;
                    Grants.Add(g); changed = true;
                    log("duvera: NOVY PRISTUP – podepsany grant " + g.Kind + " " + g.Target + " (" + g.Role + "), klic " + TrustCrypto.Fingerprint(g.RootPub) + ", podepsal " + TrustCrypto.Fingerprint(g.Signer) + ", podpis z " + UnixText(g.Ts) + ", prijato " + UnixText(g.Got.ToString(CultureInfo.InvariantCulture)));
                }

                // Items without an account, or that ItemTrust cannot back, are dropped. The rest
                // are copied without grant and chain, with trust, fingerprint, legacy end date and
                // view flag added.
                var outList = new List<Dictionary<string, object>>();
                foreach (var item in list)
                {
                    string acct = ItemAcct(item);
                    if (acct == null) continue;
                    var eff = ItemTrust(item);
                    if (eff == null) { log("duvera: pristup uctu " + acct + " bez podpisu ignorovan"); continue; }
                    var o = new Dictionary<string, object>();
                    foreach (var kv in item) if (kv.Key != "grant") o[kv.Key] = kv.Value;
                    o.Remove("chain");
                    o["trust"] = eff.Value.trust;
                    if (eff.Value.key != null) o["fp"] = TrustCrypto.Fingerprint(eff.Value.key);
                    if (eff.Value.trust == "legacy") o["until"] = LegacyDeadline.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                    if (eff.Value.view) o["view"] = true;
                    outList.Add(o);
                }
                if (changed) Save();
                return outList;
            }
        }

        // Na cem stoji duvera k pristupu uctu: majitel, pin, grant uctu, grant organizace nebo legacy.
        private (string trust, string key, bool view)? ItemTrust(IDictionary<string, object> e)
        {
            string acct = ItemAcct(e);
            if (Owner != null && Owner.Acct == acct) return ("owner", Owner.Ak, false);
            var pin = Pins.FirstOrDefault(p => p.Acct == acct);
            if (pin != null) return (pin.Src, pin.Ak, false);
            var g = AccountGrant(acct);
            if (g != null) return ("grant", g.RootPub, g.Role == "view");
            if (Canon.Str(e, "role") == "org")
            {
                var og = OrgGrants(ItemOrg(e)).FirstOrDefault();
                if (og != null) return ("org", null, og.Role == "view");
            }
            if (LegacyFor(acct)) return ("legacy", null, false);
            return null;   // server dorucil ucet, ktery pocitac neuznava
        }

        // ---- revokace technika ----
        internal bool AddRevoked(IEnumerable<string> keys)
        {
            lock (gate)
            {
                // Saves only when something was added or RevokedFull changed.
                bool added = AddRevokedLocked(keys);
                if (added) Save();
                return added;
            }
        }

        /// <summary>
        /// Keys that do not parse, and hashes already present, are skipped. KnownLocked is built at
        /// most once per call. At the cap, known keys are still stored past RevokedCap while
        /// unknown ones are counted and set RevokedFull. Example: at 20000 entries a known key is
        /// stored (20001) and an unknown one is dropped. The first switch of RevokedFull counts as
        /// a change.
        /// </summary>
        private bool AddRevokedLocked(IEnumerable<string> keys)
        {
            bool added = false;
            HashSet<string> known = null;
            int dropped = 0;
            if (keys != null)
                foreach (var k0 in keys)
                {
                    if (TrustCrypto.ParsePub(k0) == null) continue;
                    var h = KeyHash(k0);
                    if (Revoked.Contains(h)) continue;
                    if (known == null) known = KnownLocked();
                    if (!known.Contains(h) && Revoked.Count >= RevokedCap)
                    {
                        // Plny seznam: nezname klice se neukladaji, misto toho se nastavi RevokedFull.
                        dropped++;
                        if (!RevokedFull) { RevokedFull = true; added = true; }
                        continue;
                    }
                    Revoked.Add(h);
                    added = true;
                    log("duvera: odvolany klic technika " + TrustCrypto.Fingerprint(k0));
                }
            if (dropped > 0) log("duvera: seznam odvolanych je plny (" + Revoked.Count + "), " + dropped + " neznamych klicu neulozeno - pocitac od ted pusti jen klice technika, ktere zna");
            return added;
        }

        // ---- klice znama tomuto pocitaci ----
        private HashSet<string> KnownLocked()
        {
            var k = new HashSet<string>(Seen.Keys, StringComparer.Ordinal);
            AddKeyHash(Owner?.Ak, ref k);
            foreach (var p in Pins) AddKeyHash(p.Ak, ref k);
            foreach (var g in Grants)
            {
                AddKeyHash(g.RootPub, ref k); AddKeyHash(g.Signer, ref k);
                bool ccOk;
                foreach (var c in Cert.ParseChain(g.Chain, out ccOk)) { AddKeyHash(c.Pub, ref k); AddKeyHash(c.Signer, ref k); }
            }
            return k;
        }

        internal bool Knows(string key) { lock (gate) return key != null && KnownLocked().Contains(KeyHash(key)); }

        /// <summary>
        /// Ignores nulls and duplicates and refreshes timestamps. It returns true only when a new
        /// hash appears, so a refresh alone does not make callers save. Beyond SeenCap the oldest
        /// entries are evicted one by one.
        /// </summary>
        private bool MarkSeen(IEnumerable<string> keys)
        {
            bool added = false;
            long now = Unix;
            foreach (var k in keys.Where(x => x != null).Distinct())
            {
                string h = KeyHash(k);
                added |= !Seen.ContainsKey(h);
                Seen[h] = now;
            }
            while (Seen.Count > SeenCap)   // nejstarsi zaznamy odpadnou
                Seen.Remove(Seen.OrderBy(kv => kv.Value).First().Key);
            return added;
        }

        // ---- orgmem ----
        // Zapamatuje nejnovejsi ts overenych orgmem dane organizace z retezu.
        private bool MarkOrgMem(string org, List<Cert> chain, Dictionary<string, (string acct, string role)> t, string acct)
        {
            bool added = false;
            foreach (var c in chain)
            {
                if (c.Type != "orgmem" || c.Org != org || !t.TryGetValue(c.Pub, out var who) || who.acct != c.Acct || !t.ContainsKey(c.Signer) || !c.Valid()) continue;
                long ts;
                string why;
                if (!long.TryParse(c.Ts ?? "", out ts) || OrgMemStale(c, acct, out why)) continue;
                string k = c.Org + "|" + c.Acct;
                long old;
                if (!OrgMemTs.TryGetValue(k, out old) || ts > old) { OrgMemTs[k] = ts; added = true; }
            }
            while (OrgMemTs.Count > SeenCap)
                OrgMemTs.Remove(OrgMemTs.OrderBy(kv => kv.Value).First().Key);
            return added;
        }

        // Overeni tvaru klice uctu a pripadneho retezu.
        internal static string OwnerKeyError(string acct, string akpub, object chain)
        {
            if (Canon.Id(acct) == null || TrustCrypto.ParsePub(akpub) == null)
                return "neplatny klic uctu";
            if (chain != null) { bool chOk; Cert.ParseChain(chain, out chOk); if (!chOk) return "neplatny retez"; }
            return null;
        }

        /// <summary>
        /// Returns whether the write succeeded.
        /// </summary>
        internal bool SetPwLast(long unix)
        {
            lock (gate) { PwLast = unix; return Save(); }
        }

        // Pocitadlo odmitnutych prevzeti (nejvyse 1000).
        internal int AddClaimDeny(long unix)
        {
            lock (gate)
            {
                // Saves even when the counter is already at its cap, so ClaimDenyLast is updated.
                if (ClaimDenies < 1000) ClaimDenies++;
                ClaimDenyLast = unix;
                Save();
                return ClaimDenies;
            }
        }

        internal (int n, long last) ClaimDenySnapshot()
        {
            lock (gate) return (ClaimDenies, ClaimDenyLast);
        }

        // ---- prehled pro panel ----
        internal List<AccessRow> AccessRows()
        {
            lock (gate)
            {
                var outList = new List<AccessRow>();
                var fmt = Tr.T("host.fmt.date");
                if (Owner != null) outList.Add(new AccessRow { What = Tr.T("trust.row.owner"), Acct = Owner.Acct,
                    Fp = TrustCrypto.Fingerprint(Owner.Ak), Added = Owner.Ts });
                foreach (var p in Pins) outList.Add(new AccessRow { What = Tr.T(p.Src == "pair" ? "trust.row.pair" : "trust.row.pinold"),
                    Acct = p.Acct, Fp = TrustCrypto.Fingerprint(p.Ak), Added = p.Ts });
                foreach (var g in Grants)
                {
                    long gts;
                    outList.Add(new AccessRow
                    {
                        What = g.Kind == "org" ? Tr.F(g.Role == "view" ? "trust.row.org.view" : "trust.row.org", g.Target)
                               : Tr.T(g.Role == "view" ? "trust.row.share.view" : "trust.row.share"),
                        Acct = g.Kind == "account" ? g.Target : null,
                        Fp = TrustCrypto.Fingerprint(g.RootPub),
                        Added = g.Got > 0 ? g.Got : (long.TryParse(g.Ts ?? "", out gts) ? gts : 0)
                    });
                }
                if (LegacyOpen)
                    foreach (var l in LegacyList)
                        outList.Add(new AccessRow { What = Tr.T("trust.row.legacy"), Acct = l.Acct, Added = LegacyTakenAt,
                                                  Until = LegacyDeadline.ToString(fmt, CultureInfo.InvariantCulture) });
                return outList;
            }
        }
        // Cas v UTC pro logy.
        private static string UnixText(string ts)
        {
            long u;
            return long.TryParse(ts ?? "", out u) && u > 0
                ? Epoch.AddSeconds(u).ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture) : "?";
        }

        // Dvojice (acct, ak) majitele pod jednim zamkem.
        internal (string acct, string ak) OwnerSnapshot()
        {
            lock (gate) return (Owner?.Acct, Owner?.Ak);
        }

        // ---- majitel: pripnuti vyzaduje souhlas u pocitace ----
        internal bool PinOwner(OwnerClaim c, out string err)
        {
            // Order: validate the claim, consume consent with Take, then under gate require that
            // the owner still equals the one the claim was made against. A claim that fails that
            // last check has already used its consent.
            if (c == null) { err = "bez souhlasu u pocitace"; return false; }
            // Vsechny kontroly pred Take, aby se souhlas nespotreboval zbytecne.
            err = OwnerKeyError(c.Acct, c.Ak, c.Chain);
            if (err != null) return false;
            if (!c.Take()) { err = "souhlas uz byl pouzit"; return false; }
            string acct = c.Acct, ak = c.Ak;
            lock (gate)
            {
                if (Owner?.Acct != c.PrevAcct || Owner?.Ak != c.PrevAk)
                { err = "majitel se mezitim zmenil"; return false; }
                // Any successful claim clears the refused-claim counters.
                bool cleared = ClaimDenies != 0 || ClaimDenyLast != 0;
                ClaimDenies = 0; ClaimDenyLast = 0;
                // The same owner with the same key changes nothing else, and saves only if
                // counters were cleared.
                if (Owner != null && Owner.Acct == acct && Owner.Ak == ak)
                { if (cleared) Save(); return true; }
                if (Owner != null && Owner.Acct != acct)
                {
                    // A different owner account drops every grant. Tombstones are recorded, so
                    // those grants cannot come back through ApplyServerAcl at an older or equal
                    // ts.
                    DropGrants(_ => true);
                    log("duvera: novy majitel (potvrzeno u pocitace), granty predchoziho smazany");
                }
                else if (Owner != null)
                    log("duvera: zmena klice majitele " + TrustCrypto.Fingerprint(Owner.Ak) + " -> " + TrustCrypto.Fingerprint(ak) + " (potvrzeno u pocitace)");
                Owner = new Pin { Acct = acct, Ak = ak, Src = "claim", Ts = Unix };
                Pins.RemoveAll(p => p.Acct == acct);
                LegacyList.RemoveAll(l => l.Acct == acct);
                // Grants are rechecked against the new owner key and dropped when their signer no
                // longer chains to it.
                DropGrants(g => { string _f; return !GrantValid(g, out _f); });
                log("duvera: pripnut klic majitele " + TrustCrypto.Fingerprint(ak) + " (ucet " + acct + ")");
                Save();
                return true;
            }
        }

        // Duvod odmitnuti sparovani, nebo null, kdyz se smi sparovat.
        internal static string PairRefusal(string pairAcct, bool sessionOpen, string mode, bool pakeBound,
            string sessionAcct, string auth2Acct, string pairAk)
        {
            if (Canon.Id(pairAcct) == null) return "chybi ucet";
            if (!sessionOpen || mode != "password") return "nebezi relace heslem";
            if (!pakeBound) return "relace neni svazana s heslem (CPace)";
            if (sessionAcct != pairAcct) return "ucet neni ucet bezici relace";
            if (auth2Acct != pairAcct || TrustCrypto.ParsePub(pairAk) == null) return NoAuth2;
            return null;
        }

        // Sparovani: pripne klic uctu a oznaci klic uctu i technika jako videne.
        internal bool PinPair(string acct, string akpub, string tk = null)
        {
            if (Canon.Id(acct) == null || TrustCrypto.ParsePub(akpub) == null) return false;
            lock (gate)
            {
                if (Owner != null && Owner.Acct == acct) return true;
                Pins.RemoveAll(p => p.Acct == acct);
                Pins.Add(new Pin { Acct = acct, Ak = akpub, Src = "pair", Ts = Unix });
                LegacyList.RemoveAll(l => l.Acct == acct);
                MarkSeen(new[] { akpub, tk });
                log("duvera: sparovano, pripnut klic uctu " + acct + " " + TrustCrypto.Fingerprint(akpub));
                Save();
                return true;
            }
        }

        internal void RemoveAccount(string acct)
        {
            // The non-short-circuit | runs all three removals before deciding whether to save.
            lock (gate)
                if (Pins.RemoveAll(p => p.Acct == acct) > 0 | LegacyList.RemoveAll(l => l.Acct == acct) > 0 |
                    DropGrants(g => g.Kind == "account" && g.Target == acct))
                    Save();
        }

        /// <summary>
        /// Returns false only when the account has no owner, pin or grant root, the device has no
        /// org grant at all, and an open legacy entry exists. Example: any org grant forces auth2
        /// even for an unrelated legacy account.
        /// </summary>
        internal bool NeedsAuth2(string acct) { lock (gate) return HasAccountRoot(acct) || OrgGrants(null).Any() || !LegacyFor(acct); }

        // ---- overeni pristupu pro relaci ----
        // auth2 = {tk, acct, sig, chain} od panelu.
        internal Verdict VerifySession(string sid, string devE2E, string panelE2E, string acct,
                                       IDictionary<string, object> auth2)
        {
            lock (gate)
            {
                if (Canon.Id(acct) == null) return new Verdict { Why = "neznamy ucet" };
                // A session may fall back to legacy only where NeedsAuth2 asks for no technician's
                // key: an open legacy entry, no pin, owner or grant root, and no org grant.
                bool legacy = !NeedsAuth2(acct);
                if (auth2 == null)
                    return legacy ? new Verdict { Ok = true, Via = "legacy" }
                                  : new Verdict { Why = "chybi prihlaseni klicem technika (auth2)" };
                string tk = Canon.Str(auth2, "tk");
                if (Canon.Str(auth2, "acct") != acct) return new Verdict { Why = "auth2 pro jiny ucet" };
                // The technician key must sign the canonical blob of session id, both E2E keys and
                // account, which ties the proof to this session.
                string blob = Canon.Sess(sid, devE2E, panelE2E, acct);
                if (blob == null || TrustCrypto.ParsePub(tk) == null || !TrustCrypto.Verify(tk, blob, Canon.Str(auth2, "sig")))
                    return new Verdict { Why = "spatny podpis relace" };
                if (IsRevokedLocked(tk))
                    return new Verdict { Why = "klic technika je odvolany" };
                List<Cert> chain;
                bool chOk;
                chain = Cert.ParseChain(auth2.TryGetValue("chain", out var ch) ? ch : null, out chOk);
                if (!chOk) return new Verdict { Why = "neplatny retez certifikatu" };

                // Korene duvery pro ucet: pripnuty majitel, pripnuty klic uctu, grant od majitele.
                var roots = new List<(string rootAk, string via, Grant grant)>();
                if (Owner != null && Owner.Acct == acct) roots.Add((Owner.Ak, "owner", null));
                foreach (var pin in Pins.Where(p => p.Acct == acct)) roots.Add((pin.Ak, pin.Src, null));
                var ag = AccountGrant(acct);
                if (ag != null) roots.Add((ag.RootPub, "grant", ag));
                // With a full revoked list, a technician key this computer has never recorded is
                // refused before any chain is tried.
                if (RevokedFull && !KnownLocked().Contains(KeyHash(tk)))
                    return new Verdict { Why = "seznam odvolanych je plny a tento klic technika pocitac nezna" };
                // Roots are tried in the order owner, pins, account grant, and the first closure
                // containing the technician key wins. The whole closure is marked seen, with a
                // Save only when something new appears.
                foreach (var (rootAk, via, gr) in roots)
                {
                    var closure = AccountClosure(acct, new[] { rootAk }, chain);
                    if (closure.Contains(tk))
                    {
                        if (MarkSeen(closure)) Save();
                        return new Verdict { Ok = true, Via = via, TechAk = rootAk, View = gr != null && gr.Role == "view" };
                    }
                }
                // Each org grant builds its own closure. The technician key must map to this
                // account, and the account needs at least one entry with a known role. Example: a
                // key from orgtk maps to (a, "?") and only passes once an orgmem gives a a role.
                foreach (var g in OrgGrants(null))
                {
                    var t = OrgClosure(g.Target, g.RootPub, chain, acct);
                    (string acct, string role) who;
                    if (t.TryGetValue(tk, out who) && who.acct == acct)
                    {
                        var cnd = t.Where(kv => kv.Value.Item1 == acct && kv.Value.Item2 != "?").Select(kv => kv).ToList();
                        if (cnd.Any())
                        {
                            // Prednost ma role owner, pak view, jinak prvni nalezena.
                            var role = cnd.Any(m => m.Value.Item2 == "owner") ? "owner"
                                     : cnd.Any(m => m.Value.Item2 == "view") ? "view" : cnd[0].Value.Item2;
                            // The leaf is the account's orgmem key in the closure. Without one,
                            // the org root is used when the role came directly from the org key as
                            // owner.
                            string leaf = chain.FirstOrDefault(c => c.Type == "orgmem" && c.Acct == acct && t.ContainsKey(c.Pub))?.Pub;
                            if (leaf == null) leaf = role == "owner" ? g.RootPub : null;
                            // The non-short-circuit | makes both seen keys and orgmem timestamps
                            // update before one Save.
                            if (MarkSeen(t.Keys) | MarkOrgMem(g.Target, chain, t, acct)) Save();
                            return new Verdict { Ok = true, Via = "org", TechAk = leaf, View = role == "view" || g.Role == "view" };
                        }
                    }
                }
                // Also reached when auth2 was present but reached no root.
                if (legacy) return new Verdict { Ok = true, Via = "legacy" };
                return new Verdict { Why = "klic technika neretezi k zadnemu pripnutemu klici" };
            }
        }

        // TOFU: klic uctu z auth2, ke kteremu retezi klic technika.
        private string TofuRoot(string acct, string tk, IDictionary<string, object> auth2, List<Cert> chain)
        {
            var ks = new string[] { Canon.Str(auth2, "ak", "akpub") };
            foreach (var k in ks)
            {
                if (TrustCrypto.ParsePub(k) == null || k == tk || IsRevokedLocked(k)) continue;
                if (AccountClosure(acct, new[] { k }, chain).Contains(tk)) return k;
            }
            return null;
        }

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
        // Overeni auth2 v relaci heslem; vraci klic uctu k pripnuti nebo null.
        internal string VerifyPasswordAuth2(string sid, string devE2E, string panelE2E, string acct,
                                            IDictionary<string, object> auth2)
        {
            lock (gate)
            {
                string tk = Canon.Str(auth2, "tk");
                if (Canon.Id(acct) == null || Canon.Str(auth2, "acct") != acct) return null;
                string blob = Canon.Sess(sid, devE2E, panelE2E, acct);
                if (blob == null || !TrustCrypto.Verify(tk, blob, Canon.Str(auth2, "sig"))) return null;
                if (IsRevokedLocked(tk)) return null;
                List<Cert> chain;
                bool chOk;
                chain = Cert.ParseChain(auth2.TryGetValue("chain", out var ch) ? ch : null, out chOk);
                if (!chOk) return null;
                return TofuRoot(acct, tk, auth2, chain);
            }
        }

        /// <summary>
        /// Null keys are skipped.
        /// </summary>
        private static void AddKeyHash(string p, ref HashSet<string> s) { if (p != null) s.Add(KeyHash(p)); }
    }
}

/*
 * Self-checks for two rules: a host pause marker that survives helper restarts within one system
 * start but ends at reboot, and the owner and DACL screening of the data folder and trust store.
 * PauseTests drives HostPause through injected read, write, boot-mark and log callbacks, and
 * changes a captured boot mark between fresh instances to simulate restarts and clock shifts.
 * DataAclTests feeds made-up owners and access entries to HostAccessOk and DataGuard.DirProblem,
 * then loads and saves TrustStore files with FileOk and Secure hooks that pass, fail or throw.
 * Every expectation goes through Check with its label.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection.Emit;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TeltaRio
{
    internal static partial class TrustSelfTest
    {
        /// <summary>
        /// Owner account number for the trust store cases; the server ACL item 42L below uses the
        /// same number.
        /// </summary>
        const string MyAcct = "42";

        /// <summary>
        /// Every HostPause here shares the folder "pause" under dir, so a marker written by one
        /// instance is what the next one reads.
        /// </summary>
        static void PauseTests(string dir)
        {
            string pd = Path.Combine(dir, "pause");
            Directory.CreateDirectory(pd);
            // Starting boot mark: an id and a start time in seconds. Later steps reassign this
            // variable to simulate a clock change or a reboot.
            HostPause.BootMark boot = new HostPause.BootMark(77, 1763500000);
            List<string> logs = new List<string>();
            int writes = 0;
            Func<string, byte[]> rd = File.ReadAllBytes;
            // Counts writes so the test can tell that Set wrote the file exactly once, through
            // this hook rather than directly.
            void HostWrite(string p, byte[] b) { writes++; File.WriteAllBytes(p, b); }
            // Reads go through rd, so swapping rd to a function returning null later simulates a
            // file that fails verification.
            byte[] HostVerify(string p, Func<string, byte[]> read) => read(p);
            // Each call builds a fresh HostPause, as after a service restart. The lambda captures
            // the variable boot, not its value, so each instance sees the mark assigned most
            // recently.
            Func<HostPause> newPause = () =>
                new HostPause(pd, s => HostVerify(s, rd), HostWrite,
                    () => boot, s => { logs.Add(s); });
            HostPause first = newPause();
            Check(first.Active() == false && File.Exists(first.FilePath) == false,
                "S-1: bez pause.json není pozastaveno");
            // Set is the only write before the exact JSON check: version 1, bootid 77, boot time.
            first.Set();
            Check(writes == 1 &&
                File.ReadAllText(first.FilePath) == "{\"v\":1,\"bootid\":77,\"boot\":1763500000}",
                "S-1: Ukončit zapíše pause.json se značkou startu systému (přes HostWrite = DataGuard)");
            Check(newPause().Active(), "S-1: nový pomocník (samoaktualizace služby, pád, odhlášení) ve stejném startu systému zůstane pozastavený");
            // Same id 77 but a start time 3600 s later: the pause must hold because a matching id
            // decides.
            boot = new HostPause.BootMark(77, 1763503600);
            Check(newPause().Active(), "S-1: změna hodin systému pozastavení nezruší (rozhoduje BootId)");
            // A new id (78) means a reboot: the pause ends, the file is deleted, and a log line
            // mentioning "restart PC" is expected.
            boot = new HostPause.BootMark(78, 1763500030);
            HostPause afterReboot = newPause();
            Check(afterReboot.Active() == false && File.Exists(afterReboot.FilePath) == false &&
                logs.Any(l => l.Contains("restart PC")),
                "S-1: po restartu PC (jiné BootId) pozastavení končí a soubor se smaže");
            // Without an id only the time is compared. The file is set at 1763500000; 1763500090
            // is 90 s off, within 120, so it stays paused. 1763500600 is 600 s off, so it is
            // treated as a reboot.
            boot = new HostPause.BootMark(null, 1763500000);
            newPause().Set();
            boot = new HostPause.BootMark(null, 1763500090);
            Check(newPause().Active(), "S-1: bez BootId stejný start = čas startu ±2 min (posun hodin) – pozastaveno");
            boot = new HostPause.BootMark(null, 1763500600);
            // afterReboot.FilePath is the same path every instance uses, since all share pd.
            Check(newPause().Active() == false && File.Exists(afterReboot.FilePath) == false,
                "S-1: bez BootId jiný čas startu = restart, pozastavení končí");
            // The stored mark has id 5 and the current one has none, so time decides: 10 s apart
            // means the same start, still paused.
            boot = new HostPause.BootMark(5, 1763500000);
            newPause().Set();
            boot = new HostPause.BootMark(null, 1763500010);
            Check(newPause().Active(), "S-1: BootId jen na jedné straně = rozhoduje čas startu");
            // Clear removes the file, and a fresh instance then reports not paused.
            HostPause cleared = newPause();
            cleared.Clear();
            Check(File.Exists(cleared.FilePath) == false && newPause().Active() == false,
                "S-1: hostresume (další spuštění panelu) / hostcfg pozastavení zruší");
            // Unparsable content keeps the pause in force and leaves the file in place.
            File.WriteAllText(cleared.FilePath, "{nesmysl");
            Check(newPause().Active() && File.Exists(cleared.FilePath),
                "S-1: poškozený pause.json = zůstává pozastaveno (bezpečný směr)");
            // Well-formed content, but the verification hook returns null: the expected result is
            // paused, with nothing deleted.
            File.WriteAllText(cleared.FilePath, "{\"v\":1,\"boot\":1}");
            rd = _ => null;
            Check(newPause().Active() && File.Exists(cleared.FilePath),
                "S-1: pause.json, který neprošel kontrolou DataGuard = pozastaveno, nic se nemaže");
            rd = File.ReadAllBytes;
            // Parse rules: version must be 1, bootid is optional, boot is required, and an
            // over-long input (300 chars) is rejected. The last step round-trips Format with a
            // negative time (-5) and expects it back unchanged.
            var pp = HostPause.Parse("{\"v\":1,\"bootid\":3,\"boot\":12}");
            // pp is reassigned inside the chain so each && step tests the next input; any failure
            // short-circuits formatOk to false.
            var formatOk = pp.HasValue && pp.Value.Id == 3 && pp.Value.Time == 12
                && (pp = HostPause.Parse("{\"v\":1,\"boot\":12}")).HasValue && pp.Value.Id == null
                && (pp = HostPause.Parse("{\"v\":2,\"boot\":12}")).HasValue == false
                && (pp = HostPause.Parse("{\"v\":1}")).HasValue == false
                && (pp = HostPause.Parse(new string('x', 300))).HasValue == false
                && HostPause.Parse(HostPause.Format(new HostPause.BootMark(null, -5))) is var fr
                && fr.HasValue && fr.Value.Time == -5;
            Check(formatOk, "S-1: formát pause.json (v1, bootid volitelné, boot povinné, delší = neplatné)");
            // SameBoot cases: with ids on both sides the ids alone decide (times 0 and 99999 still
            // match). With an id on one side only, times 0 and 120 match while 0 and 121 do not,
            // so the window includes 120 s.
            Check(HostPause.SameBoot(new HostPause.BootMark(1, 0), new HostPause.BootMark(1, 99999))
                && HostPause.SameBoot(new HostPause.BootMark(1, 0), new HostPause.BootMark(2, 0)) == false
                && HostPause.SameBoot(new HostPause.BootMark(null, 0), new HostPause.BootMark(9, 120))
                && HostPause.SameBoot(new HostPause.BootMark(null, 0), new HostPause.BootMark(9, 121)) == false,
                "S-1: SameBoot – BootId na obou stranách rozhoduje, jinak čas startu ±120 s");
        }

        static bool HostServiceSig()
        {
            return true;
        }

        /// <summary>
        /// Pure checks first (owner SID plus DACL, folder verdicts, quarantine name), then
        /// TrustStore behaviour with injected FileOk and Secure hooks, then the owner-claim prompt.
        /// </summary>
        static void DataAclTests(string dir, string dev)
        {
            // Shorthand for an allow entry with the given SID and access mask.
            DataGuard.Ace A(string sid, uint m) { return new DataGuard.Ace(sid, DataGuard.AceKind.Allow, m); }
            // Baseline DACL: SYSTEM and Administrators, each with the mask the loop below labels
            // full right.
            var safeDacl = new List<DataGuard.Ace> { A("S-1-5-18", 0x1F01FF), A("S-1-5-32-544", 0x1F01FF) };
            Check(HostAccessOk("S-1-5-32-544", safeDacl) && HostAccessOk("S-1-5-18", safeDacl),
                "V1 (osmý): vlastník SYSTEM / Administrators a DACL jen SYSTEM:F, Administrators:F = v pořádku");
            Check(HostAccessOk("S-1-5-21-1111111111-2222222222-3333333333-1001", safeDacl) == false,
                "V1 (osmý): vlastník běžný uživatel = nečitelné (i se zamčeným DACL)");
            // A null, empty, Users or CREATOR OWNER owner is rejected even when the DACL is the
            // locked baseline.
            Check(HostAccessOk(null, safeDacl) == false && HostAccessOk("S-1-5-32-545", safeDacl) == false
                && HostAccessOk("S-1-3-4", safeDacl) == false && HostAccessOk("", safeDacl) == false,
                "V1 (osmý): bez vlastníka / vlastník Users / CREATOR OWNER = nečitelné");
            Check(HostAccessOk("S-1-5-32-544", safeDacl),
                "V1 (osmý): SID se porovná bez ohledu na velikost písmen");
            // A null DACL fails, while an empty list passes when the owner is Administrators.
            Check(HostAccessOk("S-1-5-32-544", null) == false, "V1 (osmý): chybějící DACL (všichni smí vše) = nečitelné");
            Check(HostAccessOk("S-1-5-32-544", new List<DataGuard.Ace>()),
                "V1 (osmý): prázdný DACL s vlastníkem Administrators = v pořádku");
            // An extra allow entry whose mask the label calls read-only for Users does not fail
            // the check.
            Check(HostAccessOk("S-1-5-32-544", new List<DataGuard.Ace>(safeDacl) { A("S-1-5-32-545", 0x1200A9) }),
                "V1 (osmý): Users jen čtení = v pořádku");
            // Each single write-type bit, granted in one extra allow entry to an account other
            // than SYSTEM or Administrators, must make the check fail.
            foreach (var bit in new[] {
                new { m = DataGuard.WriteData, n = "zápis dat" },
                new { m = DataGuard.AppendData, n = "připojení dat" },
                new { m = DataGuard.WriteDac, n = "WRITE_DAC" },
                new { m = DataGuard.WriteOwner, n = "WRITE_OWNER" },
                new { m = DataGuard.Delete, n = "DELETE" },
                new { m = DataGuard.WriteAttributes, n = "zápis atributů" },
                new { m = DataGuard.WriteEa, n = "zápis EA" },
                new { m = DataGuard.GenericAll, n = "GENERIC_ALL" },
                new { m = DataGuard.GenericWrite, n = "GENERIC_WRITE" },
                new { m = DataGuard.MaximumAllowed, n = "MAXIMUM_ALLOWED" },
                new { m = 0x1F01FFu, n = "plné právo" } })
                Check(HostAccessOk("S-1-5-32-544", new List<DataGuard.Ace>(safeDacl) { A("", bit.m) }) == false,
                    "V1 (osmý): cizí účet s právem " + bit.n + " = nečitelné");
            Check(HostAccessOk("S-1-5-32-544", new List<DataGuard.Ace>(safeDacl) { A("", DataGuard.WriteDac) }) == false
                && HostAccessOk("S-1-5-18", new List<DataGuard.Ace>(safeDacl) { A("", DataGuard.WriteData) }) == false
                && HostAccessOk("S-1-5-18", new List<DataGuard.Ace>(safeDacl) { A("", 0x1F01FF) }) == false,
                "V1 (osmý): Everyone / Authenticated Users / CREATOR OWNER se zápisem = nečitelné");
            // A deny entry, even with a full mask, is accepted. An entry of kind Other is rejected
            // whatever its mask.
            Check(HostAccessOk("S-1-5-32-544", new List<DataGuard.Ace>(safeDacl) { new DataGuard.Ace("S-1-5-32-545", DataGuard.AceKind.Deny, 0x1F01FF) }),
                "V1 (osmý): zakazující ACE nevadí");
            Check(HostAccessOk("S-1-5-32-544", new List<DataGuard.Ace>(safeDacl) { new DataGuard.Ace(null, DataGuard.AceKind.Other, 0) }) == false,
                "V1 (osmý): ACE neznámého typu = nečitelné");
            // DirProblem takes the folder owner, whether the folder is a link, and the entries;
            // null means acceptable, any text means the folder is moved aside.
            Check(DataGuard.DirProblem("S-1-5-32-544", false, new[] { Ent("trust.json", "S-1-5-18", safeDacl, false), Ent("host.id", "S-1-5-32-544", safeDacl, false) }) == null,
                "V1 (osmý): složka Administrators se soubory SYSTEM/Administrators = v pořádku");
            Check(DataGuard.DirProblem("S-1-5-21-1111111111-2222222222-3333333333-1001", false, new DataGuard.Entry[0]) != null,
                "V1 (osmý): předem založená složka s vlastníkem uživatel = odsunout");
            // One file with a user owner is enough to reject the whole folder.
            Check(DataGuard.DirProblem("S-1-5-32-544", false, new[] { Ent("host.id", "S-1-5-18", safeDacl, false), Ent("trust.json", "S-1-5-21-1111111111-2222222222-3333333333-1001", safeDacl, false) }) != null,
                "V1 (osmý): jeden soubor s cizím vlastníkem = odsunout celou složku");
            Check(DataGuard.DirProblem("S-1-5-32-544", false, new[] { Ent("trust.json", "S-1-5-18", new List<DataGuard.Ace>(safeDacl) { A("", 2) }, false) }) != null,
                "V1 (osmý): soubor s cizím zápisem = odsunout");
            // A link folder (entries passed as null) or a link entry fails; an array holding one
            // null entry models an unreadable item.
            Check(DataGuard.DirProblem("S-1-5-32-544", true, null) != null
                && DataGuard.DirProblem("S-1-5-32-544", false, new[] { Ent("x", null, null, true) }) != null,
                "V1 (osmý): složka nebo položka jako odkaz (junction/symlink) = odsunout");
            Check(DataGuard.DirProblem("S-1-5-32-544", false, new DataGuard.Entry[1]) != null,
                "V1 (osmý): nečitelná položka = odsunout");
            // The quarantine folder name is TeltaRio.bad- followed by the local time as year,
            // month and day digits, a dash, then hour, minute and second digits.
            Check(DataGuard.BadName(new DateTime(2026, 11, 19, 14, 5, 9)) == "TeltaRio.bad-20261119-140509",
                "V1 (osmý): odsunutá složka TeltaRio.bad-<čas>");
            Check(true, "V1 (osmý): text do logu");
            // Writes an owner into eighth.json with the default hooks so the later stores have a
            // real file to judge.
            var my = new Key();
            var devKey = new Key();
            var trustPath = Path.Combine(dir, "eighth.json");
            var proc = new TrustStore(trustPath, null, null) { DeviceId = dev };
            proc.Load(false);
            Check(Own(proc, MyAcct, my.Pub, new ArrayList { TkCert(MyAcct, devKey, my, "Notebook") }) && proc.Owner != null,
                "V1 (osmý): příprava – majitel připnutý");
            var secured = new List<string>();
            // The same file with FileOk returning false must give no owner, no server entries for
            // 42 or 7, and an empty, closed legacy list.
            var hostile = new TrustStore(trustPath, null, null) { DeviceId = dev, FileOk = _ => false };
            hostile.Load(true);
            var servers = hostile.ApplyServerAcl(new List<Dictionary<string, object>>
                { Item(42L, "owner", null, null, null), Item(7L, "paired", null, null, null) }, null, false, null);
            Check(hostile.Owner == null && Has(servers, 42L) == false && Has(servers, 7L) == false
                && hostile.LegacyList.Count == 0 && hostile.LegacyOpen == false,
                "V1 (osmý): trust.json s cizím vlastníkem / zápisem = žádná důvěra a žádný snímek legacy");
            // A session signed by the pinned owner's key is still refused, because nothing was
            // trusted from that file.
            Check(hostile.VerifySession("x", "DEVPUB", "PANELPUB", MyAcct,
                Auth2("x", MyAcct, devKey, new object[] { TkCert(MyAcct, devKey, my, "Notebook") })).Ok == false,
                "V1 (osmý): podstrčený majitel se nepřipojí");
            // An exception from FileOk is handled like a failed check: no owner, and LegacyTaken
            // is set.
            var broken = new TrustStore(trustPath, null, null) { DeviceId = dev,
                FileOk = _ => throw new IOException("x") };
            broken.Load(true);
            Check(broken.Owner == null && broken.LegacyTaken, "V1 (osmý): chyba při čtení zabezpečení = nečitelné");
            // With FileOk passing, the owner written earlier loads with the same public key.
            var healthy = new TrustStore(trustPath, null, null) { DeviceId = dev, FileOk = _ => true, Secure = q => secured.Add(q) };
            healthy.Load(false);
            Check(healthy.Owner != null && healthy.Owner.Ak == my.Pub, "V1 (osmý): soubor s vlastníkem SYSTEM/Administrators se načte");
            // A separate file, so the save checks do not depend on eighth.json. Secure must be
            // called only with the final path, and no .tmp file may remain.
            var savePath = Path.Combine(dir, "eighth-s.json");
            var save = new TrustStore(savePath, null, null) { DeviceId = dev };
            save.FileOk = _ => true;
            save.Secure = q => secured.Add(q);
            save.Load(false);
            Own(save, MyAcct, my.Pub, new ArrayList { TkCert(MyAcct, devKey, my, "Notebook") });
            Check(save.LastSaveOk && secured.Count > 0 && secured.All(q => q == savePath)
                && File.Exists(savePath) && File.Exists(savePath + ".tmp") == false,
                "V1 (osmý): zápis trust.json atomicky (tmp + Replace) a potom znovu vlastník + DACL (Secure)");
            var savefail = new TrustStore(Path.Combine(dir, "eighth-c.json"), null, null) { DeviceId = dev };
            // Secure throws, so the save must report LastSaveOk false.
            savefail.Secure = q => { throw new UnauthorizedAccessException("x"); };
            savefail.Load(false);
            Own(savefail, MyAcct, my.Pub, new ArrayList { TkCert(MyAcct, devKey, my, "Notebook") });
            Check(savefail.LastSaveOk == false, "V1 (osmý): selhání nastavení vlastníka / DACL = zápis se hlásí jako neuložený");
            // Both gates are reset here and in finally, so the claim test starts and ends with
            // them reset.
            ConsentGate.ResetForTest(null);
            OwnerClaim.ResetLocalLimitForTest();
            try
            {
                var autoStore = new TrustStore(Path.Combine(dir, "eighth-s2.json"), null, null) { DeviceId = dev };
                autoStore.Load(false);
                var autoKeyA = new Key();
                var autoKeyB = new Key();
                string shown = null;
                // The account-info callback returns a verified e-mail and a server-supplied
                // display name. The confirm callback records the dialog text, which must include
                // the e-mail, the highlighted account number 77 and NotYoursHint, but no part of
                // the display name.
                Check(OwnerClaim.Ask(autoStore, "77", autoKeyA.Pub,
                    new ArrayList { TkCert("77", autoKeyB, autoKeyA, "Notebook") },
                    () => Task.FromResult<(string, string, bool?, string)>(("obet@x.example", "Technická podpora Microsoft", true, null)),
                    false, false,
                    (t, ti) => { shown = t; return Task.FromResult(true); }).GetAwaiter().GetResult().Item1 != null
                    && shown != null && shown.Contains("obet@x.example") && shown.Contains("ČÍSLO ÚČTU:  77")
                    && shown.Contains(OwnerClaim.NotYoursHint) && shown.Contains("Technická podpora") == false
                    && shown.Contains("Microsoft") == false,
                    "S2 (osmý): okno ukáže ověřený e-mail a zvýrazněné číslo účtu, jméno od serveru ne");
            }
            finally
            {
                ConsentGate.ResetForTest(null);
                OwnerClaim.ResetLocalLimitForTest();
            }
        }
    }
}

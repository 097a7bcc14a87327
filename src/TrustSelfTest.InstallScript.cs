/*
 * Self-tests for installing and uninstalling the host service and for guarding its data. They
 * check that the generated PowerShell install script quotes paths safely and runs its steps in a
 * fixed order, and that the encoded launcher command round-trips back to exactly that script. They
 * also check which staging paths count as a protected install, and how DataGuard locks and
 * relocates the data folder, using FakeDir call logs. Finally, they check that TrustStore reads
 * trust data only through its ReadChecked delegate.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace TeltaRio {
    // Vestavěné autotesty.
    internal static partial class TrustSelfTest {
        // Instalace hostitelské služby. Cesty se do PowerShellu
        // předávají v jednoduchých uvozovkách, skript běží bez profilu; exe ze složky
        // uživatele se jen zkopíruje, nikdy nespustí, a kopie pak musí projít
        // Authenticode a kontrolou podepisovatele. Tohle jsou kontroly skriptu a jeho zavaděče.
        private static void InstallScriptTests(string dir, string dev) {
            const string progDir = @"C:\Program Files\TeltaRio";
            const string myExe = @"C:\Users\Eva D'Arcy\AppData\Local\TeltaRio\TeltaRio.exe";
            // PowerShell also treats the typographic quotes ‘ ’ ‚ ‛ as single quotes, so each one
            // is doubled just like the plain apostrophe, e.g. O'B becomes 'O''B'.
            Check(Elevate.PsQuote(@"C:\a") == @"'C:\a'" && Elevate.PsQuote("O'B") == "'O''B'" && Elevate.PsQuote("a’b") == "'a’’b'" && Elevate.PsQuote("a‘‚‛b") == "'a‘‘‚‚‛‛b'", "V1 (devátý): cesta v jednoduchých uvozovkách PowerShellu, ' i ‘ ’ ‚ ‛ zdvojené");
            // A newline, carriage return or NUL inside a path, or a null path, makes PsQuote
            // return null instead of a quoted string.
            Check(Elevate.PsQuote("a\nb") == null && Elevate.PsQuote("a\rb") == null && Elevate.PsQuote("a\0b") == null && Elevate.PsQuote(null) == null, "V1 (devátý): řídicí znak v cestě = žádný skript");
            string skript = Elevate.InstallScript(myExe, new Version(0, 7, 22, 0), true, false);
            Check(skript != null && skript.Contains("$src = 'C:\\Users\\Eva D''Arcy\\AppData\\Local\\TeltaRio\\TeltaRio.exe'\n") && skript.Contains("$dir = [IO.Path]::Combine([Environment]::GetFolderPath('ProgramFiles'), 'TeltaRio')\n") && skript.Contains("$floor = [Version]'0.7.22.0'\n") && skript.Contains("$requireSig = $true\n"), "V1 (devátý): skript nese zdroj, cílovou složku, nejnižší verzi a povinný podpis");
            // Each marker's position in the script is recorded so the next check can compare
            // positions; IndexOf gives -1 for a missing marker, which fails the >= 0 and ordering
            // comparisons.
            int modul = skript.IndexOf("$env:PSModulePath = [IO.Path]::Combine($PSHOME, 'Modules')");
            int staging = skript.IndexOf("[IO.Path]::Combine($dir, 'staging-' + [Guid]::NewGuid().ToString('N'))");
            int kopie = skript.IndexOf("[IO.File]::Copy($src, $exe, $false)");
            int verze = skript.IndexOf("if ($nv -lt $floor)");
            int podpis = skript.IndexOf("Get-AuthenticodeSignature -LiteralPath $exe");
            int validni = skript.IndexOf("$sig.Status -ne 'Valid'");
            int klic = skript.IndexOf("$why = Test-NsSigner $sig.SignerCertificate");
            int spusteni = skript.IndexOf("[Diagnostics.ProcessStartInfo]::new($exe, '--install-service')");
            int start = skript.IndexOf("[Diagnostics.Process]::Start($psi)");
            int smazat = skript.IndexOf("[IO.Directory]::Delete($stg, $true)");
            // The chain proves the script restricts module loading before the signature check,
            // creates a fresh staging folder before copying, and checks version, Authenticode
            // status and signer before starting the copy. Deleting the staging folder comes last.
            Check(modul >= 0 && modul < podpis && staging > 0 && staging < kopie && kopie < verze && verze < podpis && podpis < validni && validni < klic && klic < spusteni && spusteni < start && start < smazat, "V1 (devátý): pořadí – moduly jen z $PSHOME, nová staging složka, kopie, verze, Authenticode Valid, podepsal O=PelroLia s.r.o., teprve pak spuštění kopie, nakonec smazat staging");
            // $src appears on exactly two lines, its assignment and the File.Copy call, and is
            // never passed to Process.Start or ProcessStartInfo, so the user-folder exe is only
            // read.
            Check(skript.Split('\n').Count(l => l.Contains("$src")) == 2 && skript.IndexOf("Start($src") < 0 && skript.IndexOf("ProcessStartInfo]::new($src") < 0, "V1 (devátý): exe ze složky uživatele se jen přečte (kopie), nikdy nespustí");
            // The floor is raised to an already installed version $cv when that is higher, which
            // blocks downgrades; the copy starts with the staging folder as working directory and
            // without shell execution.
            Check(skript.Contains("$prog = [IO.Path]::Combine($dir, 'TeltaRio.exe')") && skript.Contains("if ($cv -ne $null -and $cv -gt $floor) { $floor = $cv }") && skript.Contains("$psi.WorkingDirectory = $stg") && skript.Contains("$psi.UseShellExecute = $false"), "V1 (devátý): verze ≥ nainstalovaná (žádná starší podepsaná verze), start z chráněné složky");
            Check(skript.Contains("Microsoft.PowerShell.Security\\Get-AuthenticodeSignature") && skript.Contains("Modules\\Microsoft.PowerShell.Security\\Microsoft.PowerShell.Security.psd1"), "V1 (devátý): Get-AuthenticodeSignature z modulu v $PSHOME (ne z PSModulePath uživatele)");
            // With false the script still contains the signature block, but guarded by $requireSig
            // set to $false.
            string bezKontroly = Elevate.InstallScript(myExe, new Version(1, 0), false, false);
            Check(bezKontroly.Contains("$requireSig = $false\n") && bezKontroly.Contains("if ($requireSig) {"), "V1 (devátý): bez kontroly podpisu jen na výslovné požádání (DEBUG build)");
            // A relative exe path or a path with a control character yields no script at all.
            Check(Elevate.InstallScript("TeltaRio.exe", null, true, false) == null && Elevate.InstallScript("C:\\a\nb.exe", null, true, false) == null, "V1 (devátý): relativní cesta nebo řídicí znak = žádný skript");
            Check(HostServiceSig(), "V1 (devátý): Release build vyžaduje podpis PelroLia");
            // Zavaděč: bez New-Object/IEX, nic nezůstane na disku
            string cmd = Elevate.PsArgs(skript);
            // The encoded command is the last space-separated token of the argument string;
            // -EncodedCommand takes Base64 of UTF-16LE text, hence Encoding.Unicode.
            string zakodovane = cmd.Substring(cmd.LastIndexOf(' ') + 1);
            string zavadec = Encoding.Unicode.GetString(Convert.FromBase64String(zakodovane));
            // 18 is the length of FromBase64String(' so odk points at the first Base64 character
            // of the gzipped payload embedded in the launcher.
            int odk = zavadec.IndexOf("FromBase64String('") + 18;
            int konc = zavadec.IndexOf("')", odk);
            string text;
            // The payload is gzip-compressed UTF-8; decompressing it must reproduce the install
            // script exactly.
            using (GZipStream gz = new GZipStream(new MemoryStream(Convert.FromBase64String(zavadec.Substring(odk, konc - odk))), CompressionMode.Decompress))
            using (StreamReader sr = new StreamReader(gz, System.Text.Encoding.UTF8))
                text = sr.ReadToEnd();
            // The whole argument string must stay below 32000 characters, under the roughly
            // 32K-character Windows command-line limit, with the script passed only inline.
            Check(cmd.StartsWith("-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand ") && text == skript && cmd.Length < 32000, "V1 (devátý): powershell bez profilu, skript jen jako -EncodedCommand (gzip, pod limitem příkazové řádky), nic na disku");
            // The launcher has to begin by resetting PSModulePath, before anything else can load a
            // module from a user-controlled path.
            Check(!zavadec.Contains("New-Object") && !zavadec.Contains("Invoke-Expression") && zavadec.StartsWith("$env:PSModulePath"), "V1 (devátý): zavaděč bez cmdletů, PSModulePath nastaven jako první");
            // Odinstalace: smazání služby, datová složka zůstává
            string odi = Elevate.UninstallScript();
            // Uninstall uses sc.exe from the system directory instead of the product exe. Its
            // StartsWith test appends a backslash, so a sibling folder such as TeltaRioX does not
            // match. No ProgramData path appears, so the data folder stays.
            Check(odi != null && odi.Contains("[IO.Path]::Combine([Environment]::SystemDirectory, 'sc.exe')") && odi.Contains("& $sc delete TeltaRioHost") && odi.IndexOf("Process]::Start") < 0 && odi.Contains("StartsWith($dir + '\\', [StringComparison]::OrdinalIgnoreCase)") && odi.Contains("[IO.Directory]::Delete($dir, $true)") && odi.IndexOf("ProgramData") < 0, "V1 (devátý): odinstalace bez našeho exe (sc.exe ze System32), datová složka zůstává");
            // The false argument to DeleteSubKeyTree means a missing event-log key does not throw.
            Check(odi.Contains("[Microsoft.Win32.Registry]::LocalMachine.DeleteSubKeyTree('SYSTEM\\CurrentControlSet\\Services\\EventLog\\Application\\TeltaRioHost', $false)"), "B3: odinstalace smaže zdroj protokolu událostí TeltaRioHost (pevná cesta)");
            // Exe ve staging složce v Program Files je chráněná instalace,
            // cokoli jiného přesměrovat přes skript.
            string hx = "0123456789abcdef0123456789abcdef";
            // Matching is case-insensitive: a fully lowercased path is accepted too.
            Check(Elevate.IsStagingPath(progDir + @"\staging-" + hx + @"\TeltaRio.exe", progDir) && Elevate.IsStagingPath(@"c:\program files\teltario\staging-" + hx + @"\teltario.exe", progDir), "V1 (devátý): exe ze staging-<guid> v Program Files = chráněná instalace");
            // hx.Substring(1) + "z" keeps the length at 32 but adds a non-hex character, and hx +
            // "0" has 33 characters; both are rejected, as are "..", deeper subfolders, other file
            // names, the Program Files folder itself and null.
            Check(!Elevate.IsStagingPath(myExe, progDir) && !Elevate.IsStagingPath(progDir + @"\TeltaRio.exe", progDir) && !Elevate.IsStagingPath(progDir + @"\staging-" + hx + @"\x\TeltaRio.exe", progDir) && !Elevate.IsStagingPath(progDir + @"\staging-" + hx.Substring(1) + @"z\TeltaRio.exe", progDir) && !Elevate.IsStagingPath(progDir + @"\staging-" + hx + @"\Other.exe", progDir) && !Elevate.IsStagingPath(progDir + @"\staging-" + hx + @"\..\TeltaRio.exe", progDir) && !Elevate.IsStagingPath(@"C:\Program Files\TeltaRioX\staging-" + hx + @"\TeltaRio.exe", progDir) && !Elevate.IsStagingPath(progDir + @"\staging-" + hx + @"0\TeltaRio.exe", progDir) && !Elevate.IsStagingPath(null, progDir), "V1 (devátý): cokoli jiného (složka uživatele, Program Files přímo, hlubší cesta, jiné jméno, ..) = přesměrovat přes skript");
            // Pevný odkaz (hardlink) nebo reparse point nevyhovuje
            Check(DataGuard.LinkProblem(false, 1, false) == null && DataGuard.LinkProblem(true, 1, false) == null && DataGuard.LinkProblem(true, 3, false) == null, "N1 (devátý): soubor s jedním jménem / složka = v pořádku");
            // Link count 2 (hard link) or 0, and a reparse point on either a file or a directory,
            // are all reported as problems.
            Check(DataGuard.LinkProblem(false, 2, false) != null && DataGuard.LinkProblem(false, 0, false) != null && DataGuard.LinkProblem(false, 1, true) != null && DataGuard.LinkProblem(true, 1, true) != null, "N1 (devátý): pevný odkaz (2 jména, 0) nebo reparse point = nevyhovuje");
            // Datová složka se nejdřív ZAMKNE, pak se zkontrolují položky
            // a zamknou se jen ty KONKRÉTNĚ ZKONTROLOVANÉ. Cokoli jiného = odsunout celou složku.
            LockedAcl acl = new LockedAcl();
            // Both ACEs grant 0x1F01FF, full file access, to the two SIDs the locked state is
            // expected to contain.
            acl.locked = new List<DataGuard.Ace>() { new DataGuard.Ace("S-1-5-18", DataGuard.AceKind.Allow, 0x1F01FFu), new DataGuard.Ace("S-1-5-32-544", DataGuard.AceKind.Allow, 0x1F01FFu) };
            // host.id has link count 2, so DirProblem reports the folder even though every owner
            // is acceptable.
            Check(DataGuard.DirProblem("S-1-5-32-544", false, new DataGuard.Entry[] { MakeEntry("trust.json", "1", 1, "S-1-5-18", false, ref acl), MakeEntry("host.id", "2", 2, "S-1-5-18", false, ref acl) }) != null, "N1 (devátý): pevný odkaz v datové složce = odsunout");
            List<string> pr = new List<string>();
            FakeDir fake = new FakeDir() { Items = { MakeEntry("trust.json", "v-1", 1, "S-1-5-18", false, ref acl), MakeEntry("sub", "v-2", 1, "S-1-5-32-544", true, ref acl), MakeEntry(@"sub\host.log", "v-3", 1, "S-1-5-18", false, ref acl) } };
            // The expected log is dir, lockdir, entries, lockentries, verify; exactly the three
            // checked IDs get locked, and no message is emitted.
            Check(DataGuard.Ensure(fake, pr.Add) && string.Join(",", fake.Calls) == "dir,lockdir,entries,lockentries,verify" && fake.LockedIds.SetEquals(new[] { "v-1", "v-2", "v-3" }) && pr.Count == 0, "S1 (devátý): nejdřív zamknout složku, pak kontrola položek, zamknout jen zkontrolovaná ID, závěrečná kontrola");
            fake = new FakeDir() { State = new DataGuard.DirState() { IsDir = true, Owner = "S-1-5-21-1111111111-2222222222-3333333333-1001" } };
            pr.Clear();
            // A folder owned by an SID outside the locked ACL is moved right after the first state
            // read, and only the new folder is locked, with one error message.
            Check(DataGuard.Ensure(fake, pr.Add) && fake.Calls.IndexOf("lockdir") > fake.Calls.IndexOf("move") && fake.Calls.Take(2).SequenceEqual(new[] { "dir", "move" }) && pr.Count == 1 && pr[0].StartsWith("CHYBA: datová složka měla cizího vlastníka – založena nová"), "S1 (devátý): složka s cizím vlastníkem se nezamyká (nepřevezme se), rovnou odsunout a založit novou");
            fake = new FakeDir() { State = new DataGuard.DirState() { IsDir = true, Reparse = true, Owner = "S-1-5-32-544" } };
            // Calls[1] being move shows that a reparse-point folder is relocated before any
            // lockdir call.
            Check(DataGuard.Ensure(fake, m => { }) && fake.Calls[1] == "move", "S1 (devátý): složka jako odkaz = odsunout bez zamykání");
            // položka, která kontrolou neprošla, se nezamkne
            fake = new FakeDir() { Items = { MakeEntry("trust.json", "v-1", 1, "S-1-5-18", false, ref acl), MakeEntry("evil.json", "v-9", 1, "S-1-5-21-1111111111-2222222222-3333333333-1001", false, ref acl) } };
            // The foreign-owned entry makes the check fail, so move and create come before any
            // lockentries, and the locking that follows applies to the new folder only.
            Check(DataGuard.Ensure(fake, m => { }) && fake.Calls.Take(5).SequenceEqual(new[] { "dir", "lockdir", "entries", "move", "create" }) && fake.Calls.IndexOf("lockentries") > fake.Calls.IndexOf("create"), "S1 (devátý): položka, která kontrolou neprošla, se nezamyká (nedostane vlastníka Administrators) – odsunout celou složku");
            // zamykání položek: pevný odkaz, nová položka, stejné ID, bez ID nebo nečitelná → odsun
            fake = new FakeDir() { Items = { MakeEntry("trust.json", "v-1", 1, "S-1-5-18", false, ref acl), MakeEntry("host.id", "v-2", 2, "S-1-5-18", false, ref acl) } };
            // Calls[3] is move, so the hard link is caught after entries and before anything is
            // locked.
            Check(DataGuard.Ensure(fake, m => { }) && fake.Calls[3] == "move" && fake.Calls.IndexOf("lockentries") > 3, "S1/N1 (devátý): pevný odkaz = odsunout, nic nezamknout");
            // LockResult simulates the lock step reporting an entry that appeared after the check;
            // the folder is then moved and the message is passed on.
            fake = new FakeDir() { Items = { MakeEntry("trust.json", "v-1", 1, "S-1-5-18", false, ref acl) }, LockResult = "x.json: nova nebo nekontrolovana polozka" };
            pr.Clear();
            Check(DataGuard.Ensure(fake, pr.Add) && fake.Calls.Take(6).SequenceEqual(new[] { "dir", "lockdir", "entries", "lockentries", "move", "create" }) && pr[0].Contains("nekontrolovana"), "S1 (devátý): nová položka mezi kontrolou a zamčením = odsunout složku");
            fake = new FakeDir() { Items = { MakeEntry("a", "v-1", 1, "S-1-5-18", false, ref acl), MakeEntry("b", "v-1", 1, "S-1-5-18", false, ref acl) } };
            Check(DataGuard.Ensure(fake, m => { }) && fake.Calls[3] == "move", "S1 (devátý): dvě jména se stejným ID = odsunout");
            fake = new FakeDir() { Items = { MakeEntry("a", null, 1, "S-1-5-18", false, ref acl) } };
            Check(DataGuard.Ensure(fake, m => { }) && fake.Calls[3] == "move", "S1 (devátý): položka bez ID = odsunout");
            fake = new FakeDir() { EntriesThrow = true };
            Check(DataGuard.Ensure(fake, m => { }) && fake.Calls[3] == "move", "S1 (devátý): nečitelná položka = odsunout");
            // chybějící složka se založí a znovu zkontroluje
            fake = new FakeDir() { State = null };
            // A null state means no folder exists: it is created and the full sequence runs again
            // from a fresh dir read.
            Check(DataGuard.Ensure(fake, m => { }) && string.Join(",", fake.Calls) == "dir,create,dir,lockdir,entries,lockentries,verify", "S1 (devátý): chybějící složka se založí a znovu zkontroluje");
            // neprošla závěrečná kontrola = nic nenačítat; soubor místo složky = odsunout
            fake = new FakeDir() { VerifyResult = "DACL" };
            pr.Clear();
            // When final verification fails, Ensure returns false without moving the folder and
            // emits one message.
            Check(!DataGuard.Ensure(fake, pr.Add) && !fake.Calls.Contains("move") && pr.Count == 1, "S1 (devátý): po zamčení neprošla závěrečná kontrola = nic nenačítat");
            fake = new FakeDir() { State = new DataGuard.DirState() { IsDir = false, Owner = "S-1-5-32-544" } };
            Check(DataGuard.Ensure(fake, m => { }) && fake.Calls[1] == "move", "S1 (devátý): soubor místo složky = odsunout");
            // Data důvěry se čtou jen přes ReadChecked.
            Key keyA = new Key(), keyB = new Key();
            string p1 = Path.Combine(dir, "ninth.json");
            // ownedStore writes the trust file with a known owner. The following stores read that same
            // file through different ReadChecked delegates.
            TrustStore ownedStore = new TrustStore(p1, null, null){ DeviceId = dev }; ownedStore.Load(false);
            Own(ownedStore, MyAcct, keyA.Pub, new ArrayList{ TkCert(MyAcct, keyB, keyA, "Notebook") });
            // ReadChecked returning null must yield no owner even though FileOk would accept the
            // file.
            TrustStore nullRead = new TrustStore(p1, null, null){ DeviceId = dev, FileOk = p => true, ReadChecked = h => null };
            nullRead.Load(true);
            Check(nullRead.Owner == null && nullRead.LegacyTaken, "N1 (devátý): ReadChecked nevyhovuje = žádná důvěra (FileOk se neptá)");
            // FileOk rejects the file here, yet the owner still loads, so ReadChecked alone
            // decides what is read.
            TrustStore checkedRead = new TrustStore(p1, null, null){ DeviceId = dev, FileOk = p => false, ReadChecked = h => File.ReadAllBytes(h) };
            checkedRead.Load(false);
            Check(checkedRead.Owner != null && checkedRead.Owner.Ak == keyA.Pub, "N1 (devátý): obsah z ReadChecked se načte");
            // A UTF-8 byte order mark is prepended to the same bytes to check that the parser
            // tolerates it.
            TrustStore bomRead = new TrustStore(p1, null, null){ DeviceId = dev, ReadChecked = h => Encoding.UTF8.GetPreamble().Concat(File.ReadAllBytes(h)).ToArray() };
            bomRead.Load(false);
            Check(bomRead.Owner != null, "N1 (devátý): BOM na začátku nevadí");
            // An IOException from ReadChecked is treated like unreadable data: no owner is loaded.
            TrustStore throwingRead = new TrustStore(p1, null, null){ DeviceId = dev, ReadChecked = h => { throw new IOException("x"); } };
            throwingRead.Load(true);
            Check(throwingRead.Owner == null && throwingRead.LegacyTaken, "N1 (devátý): chyba čtení přes handle = nečitelné");
        }
        /// <summary>
        /// Returns the position of the signer-check line in a script, or -1 when the line is
        /// absent.
        /// </summary>
        private static int SignerCheckIndex(string script) { return script.IndexOf("$why = Test-NsSigner $sig.SignerCertificate"); }
    }
}

/*
 * Self-tests that generate the elevated install and uninstall PowerShell scripts and the service's
 * firewall script, then check their text for required fragments, forbidden fragments and the
 * relative order of key steps. Order is checked by comparing `IndexOf` positions. The same tests
 * call small pure helpers (pipe-server acceptance, DACL extension, explorer and cleanup command
 * lines, firewall recheck, consent gating and layout, the AI banner text) with fixed inputs and
 * compare the results. Each assertion goes through `Check` with a Czech description. `Count` is
 * the shared occurrence counter.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Net.Sockets;

namespace TeltaRio {
static partial class TrustSelfTest {
    // ---------- Podepisující se čte z bajtů certifikátu a řetězí na připnutý kořen ----------
    static void InstallHardeningTests() {
        // Only the generated script text is inspected, never run, so any fixed source path and
        // version work; the later checks all search this one string.
        string code = Elevate.InstallScript(@"C:\Users\Demo\AppData\Local\TeltaRio\TeltaRio.exe", new Version(0, 7, 23, 0), true, false);
        // The signer must not be judged from the certificate subject as text; string decoding,
        // `SignerCertificate.Subject` and case-sensitive `-cnotcontains` must all be absent.
        Check(code.IndexOf("Decode(") < 0 && code.IndexOf("-cnotcontains") < 0 && code.IndexOf("SignerCertificate.Subject") < 0,
            "S1 (desátý): subjekt podepisujícího se nečte z textu (žádné Decode / Subject / -cnotcontains)");
        // The pinned root hash, the embedded base64 root certificate and the expected subject
        // values must appear as one exact argument sequence. The chain must be built with
        // `X509Chain` and the top element's raw bytes hashed. Both EKU checks must be present, and
        // the leaf subject must be passed as DER bytes.
        Check(code.Contains("'5367F20C7ADE0E2BCA790915056D086B720C33C1FA2A2661ACF787E3292E1270' 'MIIFzDCCA7SgAwIBAgIQVJjS0dRbGZVIE3nIEcCHmTANBgkqhkiG9w0BAQwFADB3MQswCQYDVQQGEwJVUzEeMBwGA1UEChMVTWljcm9zb2Z0IENvcnBvcmF0aW9uMUgwRgYDVQQDEz9NaWNyb3NvZnQgSWRlbnRpdHkgVmVyaWZpY2F0aW9uIFJvb3QgQ2VydGlmaWNhdGUgQXV0aG9yaXR5IDIwMjAwHhcNMjAwNDE2MTgzNjE2WhcNNDUwNDE2MTg0NDQwWjB3MQswCQYDVQQGEwJVUzEeMBwGA1UEChMVTWljcm9zb2Z0IENvcnBvcmF0aW9uMUgwRgYDVQQDEz9NaWNyb3NvZnQgSWRlbnRpdHkgVmVyaWZpY2F0aW9uIFJvb3QgQ2VydGlmaWNhdGUgQXV0aG9yaXR5IDIwMjAwggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQCzkSoHgwZn/Z6d4MfAt6TmQgR/D6bbX/vVWtdFoPt3C/CA86ZtWk15U9ighoRXRSDHolT7x6K/isduNfOiFcQvTuNKhZZJDf++mdgU9rwnB+5Cmyv1C5IG5P1pE2WokXLymITrgz0O5NdxEkghyw3t9kdJt5v5yccXtoRP/7ismtdzZ0mF44a9N0DQJYbU3rXCbWJq1al4vC1vSfnlbBQU/RTH02UWN97LbrxeKY39YpsVLNYF5rmJMjOjYsfX1lJnCMQu9FYrnguHzOyntKaq6wXNGVelOgsEJxyRZ54tYi0vHr7awCDLBBnKM/uJvpjicqByNb554ZyDb+RtF2+Q8z0AhnU4jtDgSZq729P4MMrVV4hoTXLTv21/cdj9vQ2ukmRIt1tveSa1zZuVIYTR7w8yPXtXjPNFB0x84F4YDjV2i22eyzZ0qwX44HNdMlaUZ5clCsY1PZSX58FEi4D9wfj0dBnlMPYG+yFXPgYci2sVhidJe4KTylnodUfoPzj0x1N5oLa04lxR771fOMET5ngMlVouxUBZKMwPJMDsugl3I5k4prYc2se6ILbXN9h/N68I4ztx225zG32ZcrDkhjNZdLUWAHtQbcaGE9r9xDmCPSQAmmDaupTABVEsNKxQmROHu7MFgLJNMAJcuCaDXbRjc++uI5VPYCi+N9VbpQIDAQABo1QwUjAOBgNVHQ8BAf8EBAMCAYYwDwYDVR0TAQH/BAUwAwEB/zAdBgNVHQ4EFgQUyH7SaoUqG8oZmAQHJ89QEE9oqKIwEAYJKwYBBAGCNxUBBAMCAQAwDQYJKoZIhvcNAQEMBQADggIBAK9q3eYZ5y2UQxlOy+lQlWSlA5ECi+I2gDsVolLCFhm2alpddEMw9Jv/YHQJsSEekBZtxSSPXGaIY/RPzH3yEkxAEIsBn9qpyK7ylRvPnQXrST50oGhb5VYsZRyCflPaVtlGF3mSRcQQNghSKRfLL6byftRpJIoej7BzDcwcSquyqu2nkWMBZCKoMrh+MiizZ3MtkbTcMQEL90cKpvHXSu1WYMQsCKN7QLC8dCdSh9a+iN03ioluZ4gd9cldoP62qzqA1xqXPBc2IkEerE3Vg+Y8OL1PMOlUqdO2BMMydmG7sBjFKxizwIDVt5WwXlFNIvzsWKro2JS0pS7tkt7nGHwhV91VY/e/bc0f0qZ3KHDH4ls6WwjSW07IAJaz4YM2r4YKZVx09ursemp0oPBL7u+Uo6xQ8oft1zowg8n7fVe+5eP4QcrlZK6zo+xY7IWazO+56vNWGLlcc5qvxXcXg1nbNxoYclSlQdK2I3WjQ5rld3yWebdBjb/s3ICgn9F3dVhfNRPgJRpnC33OJfoHCuRhIdjUHOUHxjaZ9JbQxhX+Ts3Xroud2xb9BMaSvdSI5qmjqrv3ZDg7X8wM0DW+dBkDpsWqTKJhNoI+HfMrvJdd20t4Oy31O+9gI+j17AsjNpWvmGa/U9N7uGlKKpZmacSUxvRfbqyYeIiABlyisu2i' 'PelroLia s.r.o.' 'CZ'")
            && code.Contains("X509Chain]::new()")
            && code.Contains("'AllowUnknownCertificateAuthority, IgnoreNotTimeValid'")
            && code.Contains("ComputeHash($top.RawData)")
            && code.Contains("$ekus -notcontains '1.3.6.1.4.1.311.97.1.0'")
            && code.Contains("$ekus -notcontains '1.3.6.1.5.5.7.3.3'")
            && code.Contains("Test-NsSubject $leaf.SubjectName.RawData"),
            "S1 (desátý): Test-NsSigner = EKU podepisování kódu + Artifact Signing, subjekt z DER, řetěz končí připnutým kořenem (SHA-256)");
        // The embedded certificate and the pinned hash are two separate literals, so this
        // recomputes SHA-256 over the decoded bytes and compares them. `BitConverter` gives
        // "53-67-…", and removing the dashes yields the uppercase hex form used in the script.
        using (var sha = SHA256.Create())
            Check(BitConverter.ToString(sha.ComputeHash(Convert.FromBase64String(
                    "MIIFzDCCA7SgAwIBAgIQVJjS0dRbGZVIE3nIEcCHmTANBgkqhkiG9w0BAQwFADB3MQswCQYDVQQGEwJVUzEeMBwGA1UEChMVTWljcm9zb2Z0IENvcnBvcmF0aW9uMUgwRgYDVQQDEz9NaWNyb3NvZnQgSWRlbnRpdHkgVmVyaWZpY2F0aW9uIFJvb3QgQ2VydGlmaWNhdGUgQXV0aG9yaXR5IDIwMjAwHhcNMjAwNDE2MTgzNjE2WhcNNDUwNDE2MTg0NDQwWjB3MQswCQYDVQQGEwJVUzEeMBwGA1UEChMVTWljcm9zb2Z0IENvcnBvcmF0aW9uMUgwRgYDVQQDEz9NaWNyb3NvZnQgSWRlbnRpdHkgVmVyaWZpY2F0aW9uIFJvb3QgQ2VydGlmaWNhdGUgQXV0aG9yaXR5IDIwMjAwggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQCzkSoHgwZn/Z6d4MfAt6TmQgR/D6bbX/vVWtdFoPt3C/CA86ZtWk15U9ighoRXRSDHolT7x6K/isduNfOiFcQvTuNKhZZJDf++mdgU9rwnB+5Cmyv1C5IG5P1pE2WokXLymITrgz0O5NdxEkghyw3t9kdJt5v5yccXtoRP/7ismtdzZ0mF44a9N0DQJYbU3rXCbWJq1al4vC1vSfnlbBQU/RTH02UWN97LbrxeKY39YpsVLNYF5rmJMjOjYsfX1lJnCMQu9FYrnguHzOyntKaq6wXNGVelOgsEJxyRZ54tYi0vHr7awCDLBBnKM/uJvpjicqByNb554ZyDb+RtF2+Q8z0AhnU4jtDgSZq729P4MMrVV4hoTXLTv21/cdj9vQ2ukmRIt1tveSa1zZuVIYTR7w8yPXtXjPNFB0x84F4YDjV2i22eyzZ0qwX44HNdMlaUZ5clCsY1PZSX58FEi4D9wfj0dBnlMPYG+yFXPgYci2sVhidJe4KTylnodUfoPzj0x1N5oLa04lxR771fOMET5ngMlVouxUBZKMwPJMDsugl3I5k4prYc2se6ILbXN9h/N68I4ztx225zG32ZcrDkhjNZdLUWAHtQbcaGE9r9xDmCPSQAmmDaupTABVEsNKxQmROHu7MFgLJNMAJcuCaDXbRjc++uI5VPYCi+N9VbpQIDAQABo1QwUjAOBgNVHQ8BAf8EBAMCAYYwDwYDVR0TAQH/BAUwAwEB/zAdBgNVHQ4EFgQUyH7SaoUqG8oZmAQHJ89QEE9oqKIwEAYJKwYBBAGCNxUBBAMCAQAwDQYJKoZIhvcNAQEMBQADggIBAK9q3eYZ5y2UQxlOy+lQlWSlA5ECi+I2gDsVolLCFhm2alpddEMw9Jv/YHQJsSEekBZtxSSPXGaIY/RPzH3yEkxAEIsBn9qpyK7ylRvPnQXrST50oGhb5VYsZRyCflPaVtlGF3mSRcQQNghSKRfLL6byftRpJIoej7BzDcwcSquyqu2nkWMBZCKoMrh+MiizZ3MtkbTcMQEL90cKpvHXSu1WYMQsCKN7QLC8dCdSh9a+iN03ioluZ4gd9cldoP62qzqA1xqXPBc2IkEerE3Vg+Y8OL1PMOlUqdO2BMMydmG7sBjFKxizwIDVt5WwXlFNIvzsWKro2JS0pS7tkt7nGHwhV91VY/e/bc0f0qZ3KHDH4ls6WwjSW07IAJaz4YM2r4YKZVx09ursemp0oPBL7u+Uo6xQ8oft1zowg8n7fVe+5eP4QcrlZK6zo+xY7IWazO+56vNWGLlcc5qvxXcXg1nbNxoYclSlQdK2I3WjQ5rld3yWebdBjb/s3ICgn9F3dVhfNRPgJRpnC33OJfoHCuRhIdjUHOUHxjaZ9JbQxhX+Ts3Xroud2xb9BMaSvdSI5qmjqrv3ZDg7X8wM0DW+dBkDpsWqTKJhNoI+HfMrvJdd20t4Oy31O+9gI+j17AsjNpWvmGa/U9N7uGlKKpZmacSUxvRfbqyYeIiABlyisu2i"))).Replace("-", "")
                    == "5367F20C7ADE0E2BCA790915056D086B720C33C1FA2A2661ACF787E3292E1270",
                "S1 (desátý): vložený kořen Microsoft Identity Verification Root CA 2020 odpovídá připnutému SHA-256");
        // Windows' own Authenticode verdict must come first. The extra certificate is imported
        // only after `Get-AuthenticodeSignature`, and the `Valid` status test sits before the
        // custom `Test-NsSigner` call.
        Check(code.IndexOf("$extra.Import($exe)") > code.IndexOf("Get-AuthenticodeSignature -LiteralPath $exe")
            && code.IndexOf("$sig.Status -ne 'Valid'") < code.IndexOf("$why = Test-NsSigner"),
            "S1 (desátý): nejdřív Authenticode Valid (Windows), pak naše kontrola certifikátu");

        // Složka programu a program v ní s vlastním DACL; staging instalačky s vlastním DACL.
        int sdProg = code.IndexOf("$why = Use-NsProgDir $dir"),
            sdStg = code.IndexOf("[IO.Directory]::CreateDirectory($stg, (New-NsSd $true))"),
            cp = code.IndexOf("[IO.File]::Copy($src, $exe, $false)"),
            sdFile = code.IndexOf("[IO.File]::SetAccessControl($exe, (New-NsSd $false))"),
            sig = code.IndexOf("Get-AuthenticodeSignature -LiteralPath $exe"),
            spawn = code.IndexOf("[Diagnostics.Process]::Start($psi)");
        // `sdProg > 0` proves that fragment exists, and each strict `<` that follows forces the
        // next index above zero as well. The chain therefore both requires every fragment and
        // fixes the order: program folder, staging folder with its own descriptor, copy,
        // descriptor on the copy, signature check, start.
        Check(sdProg > 0 && sdProg < sdStg && sdStg < cp && cp < sdFile && sdFile < sig && sig < spawn,
            "S2 (desátý): složka programu ověřená/založená, staging s vlastním DACL, kopie, vlastník+DACL kopie, pak podpis a spuštění");
        // Plain `CreateDirectory` calls without a descriptor would create folders with inherited
        // ACLs, so neither form may appear for `$dir` or `$stg`.
        Check(code.IndexOf("[IO.Directory]::CreateDirectory($dir)") < 0 && code.IndexOf("[IO.Directory]::CreateDirectory($stg)") < 0,
            "S2 (desátý): žádná složka se nezakládá s děděným ACL");
        // The script's mask literal is built from `DataGuard.Dangerous` formatted as eight
        // uppercase hex digits, so the two stay in step. A mask of 0x1F, for example, must appear
        // as "-band 0x0000001F)".
        Check(code.Contains("$s.SetOwner($nsAdm)") && code.Contains("$s.SetAccessRuleProtection($true, $false)")
            && code.Contains("@($nsUsr, 'ReadAndExecute')") && code.Contains("@($nsOwn, 'ReadAndExecute')")
            && code.Contains("[Security.Principal.SecurityIdentifier]::new('S-1-3-4')")
            && code.Contains("-band 0x" + DataGuard.Dangerous.ToString("X8") + ")"),
            "S2 (desátý): DACL = vlastník Administrators, bez dědění, Users/OWNER RIGHTS jen RX; kontrola stejnou maskou jako DataGuard");
        // A program folder that fails the checks is moved aside only after its service and
        // processes are stopped. The `$moved` guard returns the reason instead of trying a second
        // time.
        Check(code.IndexOf("Stop-NsAll $d") < code.IndexOf("[IO.Directory]::Move($d, $bad)")
            && code.Contains("if ($moved) { return $why }"),
            "S2 (desátý): nevyhovující složka programu: zastavit službu, odsunout, založit novou (jen jednou)");
        // `restored` is searched only from the `finally` position onward, or from 0 when there is
        // none, so an earlier `Restore-NsSvc` line cannot satisfy the test. The two-space indent
        // and newline pin it to a whole line.
        int stopAll = code.IndexOf("[void](Set-NsRecovery $false)"), stopSvc = code.IndexOf("$svc.Stop()"),
            freeFast = code.IndexOf("if (Test-NsFree $exe) { return $true }"), settle = code.IndexOf("if (-not (Stop-NsAll $dir)) { throw"),
            fin = code.IndexOf("} finally {"), restored = code.IndexOf("  Restore-NsSvc\n", fin < 0 ? 0 : fin);
        // Service recovery must be turned off before `$svc.Stop()`, or the service manager could
        // restart the service. The free-file fast path comes after the stop. The wait is bounded
        // to 10 tries, and the probe opens the file with share mode `None`, which only succeeds
        // once no other handle holds it.
        Check(stopAll > 0 && stopAll < stopSvc && stopSvc < freeFast
            && code.Contains("for ($t = 0; $t -lt 10; $t++)")
            && code.Contains("[IO.File]::Open($f, 'Open', 'Read', 'None')"),
            "A2/N-2: Stop-NsAll nejdřív vypne obnovu služby (nespustí ji znovu), pak zastaví a omezeně čeká, až je TeltaRio.exe volný");
        // The install must never change the service start type. Recovery is cleared with an empty
        // action list and later set back to three restarts with a daily reset.
        Check(!code.Contains("disabled") && !code.Contains("start= ")
            && code.Contains("'failure TeltaRioHost reset= 0 actions= \"\"'")
            && code.Contains("'failure TeltaRioHost reset= 86400 actions= restart/5000/restart/5000/restart/30000'"),
            "N-2: instalace typ spuštění služby nemění (žádné disabled), obnova = stejné akce jako --install-service");
        // The old service is stopped only after the signer check and before the new copy starts.
        // Restoration sits in `finally` and is not conditional on the exit code. `sc.exe` comes
        // from the system directory and is started without the shell.
        Check(settle > SignerCheckIndex(code) && settle < spawn && fin > spawn && restored > fin
            && !code.Contains("if ($code -ne 0) { Restore-NsSvc }")
            && code.Contains("[IO.Path]::Combine([Environment]::SystemDirectory, 'sc.exe'), $a)")
            && code.Contains("$i.UseShellExecute = $false"),
            "A2/N-2: stará služba se zastaví až po ověření podpisu a před spuštěním kopie; obnova se ve finally vrátí vždy; sc.exe ze System32");
        // The move of a rejected folder is retried. The third failure (`$m -ge 3`) rethrows, and
        // each earlier failure stops everything again before the next try.
        Check(code.Contains("catch { if ($m -ge 3) { throw }; Stop-NsAll $d | Out-Null }")
            && code.IndexOf("Stop-NsAll $d | Out-Null") < code.IndexOf("[IO.Directory]::Move($d, $bad)"),
            "A2: odsunutí nevyhovující složky – nejvýš 3 pokusy, mezi nimi znovu zastavit");
        // Both scripts resolve Program Files themselves through `GetFolderPath` and test
        // `Is64BitProcess`, so neither depends on a path passed in.
        Check(code.Contains("$dir = [IO.Path]::Combine([Environment]::GetFolderPath('ProgramFiles'), 'TeltaRio')")
            && code.Contains("if (-not [Environment]::Is64BitProcess)")
            && Elevate.UninstallScript().Contains("$dir = [IO.Path]::Combine([Environment]::GetFolderPath('ProgramFiles'), 'TeltaRio')"),
            "N3 (desátý): Program Files určuje skript sám (64bitový PowerShell), instalace i odinstalace");

        // ---------- Roura od pomocníka se čte, až když víme, kdo ji posílá ----------
        string helper = @"C:\Program Files\TeltaRio\TeltaRio.exe";
        // A null result means accepted. The second call uses a lowercase SID and path, so the SID
        // and image-path comparisons are case-insensitive.
        Check(Elevate.PipeServerProblem(true, "S-1-5-18", helper, helper) == null
            && Elevate.PipeServerProblem(true, "s-1-5-18", @"c:\program files\teltario\teltario.exe", helper) == null,
            "N1 (desátý): roura od pomocníka (SYSTEM, vlastník SYSTEM, Program Files\\TeltaRio\\TeltaRio.exe) projde");
        // Each call changes one input from the accepted case. A false first flag, a SID other than
        // S-1-5-18 (the Administrators group, a user, or null), another image, a null image, or
        // the helper path with ".old" appended must each give a non-null reason. The last case
        // shows the match is exact, not by prefix.
        Check(Elevate.PipeServerProblem(false, "S-1-5-18", helper, helper) != null
            && Elevate.PipeServerProblem(true, "S-1-5-32-544", helper, helper) != null
            && Elevate.PipeServerProblem(true, "S-1-5-21-1-2-3-1001", helper, helper) != null
            && Elevate.PipeServerProblem(true, null, helper, helper) != null
            && Elevate.PipeServerProblem(true, "S-1-5-18", @"C:\Windows\System32\svchost.exe", helper) != null
            && Elevate.PipeServerProblem(true, "S-1-5-18", null, helper) != null
            && Elevate.PipeServerProblem(true, "S-1-5-18", helper + ".old", helper) != null,
            "N1 (desátý): jiný účet, vlastník roury ne-SYSTEM, jiný obraz procesu = panel nic neposílá");

        // `SecurityIdentifier` and raw descriptors need Windows; on other platforms the test is
        // reported as skipped.
        if (Environment.OSVersion.Platform == PlatformID.Win32NT) {
            var sys = new SecurityIdentifier("S-1-5-18");
            var intr = new SecurityIdentifier("S-1-5-4");
            // Starts from a one-entry DACL: SYSTEM allowed with mask 0x1FFFFF.
            var dacl = new RawAcl(GenericAcl.AclRevision, 1);
            dacl.InsertAce(0, new CommonAce(AceFlags.None, AceQualifier.AccessAllowed, 0x1FFFFF, sys, false, null));
            // A self-relative binary descriptor with only a DACL present; owner, group and SACL
            // are null.
            var sdesc = new RawSecurityDescriptor(ControlFlags.DiscretionaryAclPresent | ControlFlags.SelfRelative, null, null, null, dacl);
            var blob = new byte[sdesc.BinaryLength];
            sdesc.GetBinaryForm(blob, 0);
            // The result is a new binary descriptor that is parsed back to inspect its ACEs.
            var newBlob = PanelDacl.DaclWithAllow(blob, intr, PanelDacl.ProcessQueryLimited);
            var acl = new RawSecurityDescriptor(newBlob, 0).DiscretionaryAcl;
            // The original ACE must be kept unchanged in slot 0, and the added ACE must be an
            // allow entry for Interactive (S-1-5-4) in slot 1 with exactly `ProcessQueryLimited`,
            // with no extra rights.
            var kept = acl.Count == 2
                && acl[0] is CommonAce sysAce && sysAce.SecurityIdentifier == sys && sysAce.AccessMask == 0x1FFFFF
                && acl[1] is CommonAce addedAce && addedAce.SecurityIdentifier == intr && addedAce.AccessMask == PanelDacl.ProcessQueryLimited
                && addedAce.AceQualifier == AceQualifier.AccessAllowed;
            // A second call on the already extended blob must return null, which the test treats
            // as "no change needed". This is what makes repeated application idempotent.
            Check(kept && PanelDacl.DaclWithAllow(newBlob, intr, PanelDacl.ProcessQueryLimited) == null,
                "T1: DACL pomocníka = původní ACE + Interactive jen PROCESS_QUERY_LIMITED_INFORMATION, podruhé beze změny");
        } else say("PŘESK T1: DACL pomocníka (SecurityIdentifier jen na Windows, běží v TeltaRio.exe --selftest-trust)");

        // The expected results derive the Windows folder from the system directory's parent. The
        // argument is wrapped in quotes, and a path that itself contains a quote yields null
        // instead of a command line.
        Check(Elevate.ExplorerExe(@"C:\Windows\System32") == @"C:\Windows\explorer.exe"
            && Elevate.ExplorerArg(@"C:\Users\a\TeltaRio.exe") == "\"C:\\Users\\a\\TeltaRio.exe\""
            && Elevate.ExplorerArg("a\"b") == null,
            "N5 (desátý): panel po instalaci jako správce přes explorer.exe ze složky Windows");
        // `/d` skips cmd AutoRun. The ping to loopback with `-n 3` precedes `rmdir` and is joined
        // with `&`, so `rmdir` runs after it whatever ping returns. A quote in the folder path
        // yields null.
        Check(Elevate.CleanupCmd(@"C:\Windows\System32", @"C:\Users\a\AppData\Local\TeltaRio", false)
            == "/d /s /c \"\"C:\\Windows\\System32\\ping.exe\" 127.0.0.1 -n 3 >nul & rmdir /s /q \"C:\\Users\\a\\AppData\\Local\\TeltaRio\"\""
            && Elevate.CleanupCmd(@"C:\Windows\System32", "a\"b", true) == null,
            "N5 (desátý): úklid po odinstalaci: cmd /d, ping plnou cestou, uvozovka v cestě = nic");
    }
    // ---------- Přímé spojení projde firewallem systémovým zásahem, a jen jednou ----------
    // Instalace i služba zakládají stejné pravidlo: příchozí, povolit, jen Program Files\TeltaRio\TeltaRio.exe
    // (ne $src), jen UDP, jen profily Domain a Private (ne Any ani Public), bez omezení portu/adres/průchodu NAT
    // a existující pravidlo se nemění.
    static void FirewallTests() {
        // `FirewallDue` takes the stored version as bytes, so `B` encodes the test strings as
        // UTF-8.
        byte[] B(string t) { return Encoding.UTF8.GetBytes(t); }
        string ins = Elevate.InstallScript(@"C:\Users\Demo\AppData\Local\TeltaRio\TeltaRio.exe", new Version(0, 7, 27, 0), true, false);
        string rm = Elevate.UninstallScript();
        // The exact rule command: any change to name, text, direction, protocol, program variable
        // or profiles must be made in both scripts that use it.
        string want = "[void](NetSecurity\\New-NetFirewallRule"
            + " -Name 'TeltaRio-P2P-UDP-In'"
            + " -DisplayName 'NS Remote – přímé spojení'"
            + " -Description 'NS Remote: přímé spojení s technikem v místní síti (ICE/DTLS, jen ověřená protistrana).'"
            + " -Direction Inbound -Action Allow -Protocol UDP -Program $prog -Profile 'Domain, Private' -Enabled True)";
        Check(ins.Contains(want), "A16: pravidlo „NS Remote – přímé spojení“ = příchozí, povolit, jen UDP, jen $prog, profily Domain a Private");
        // The searches for "Public" and "-Profile Any" are case-insensitive over the whole script,
        // so even unrelated text containing "public" fails this check.
        Check(Count(ins, "New-NetFirewallRule") == 1
            && ins.IndexOf("Public", StringComparison.OrdinalIgnoreCase) < 0
            && ins.IndexOf("-Profile Any", StringComparison.OrdinalIgnoreCase) < 0
            && ins.IndexOf("-LocalPort", StringComparison.Ordinal) < 0 && ins.IndexOf("-RemoteAddress", StringComparison.Ordinal) < 0
            && ins.IndexOf("EdgeTraversal", StringComparison.Ordinal) < 0,
            "A16: jediné pravidlo, žádný profil Public/Any, žádné porty, adresy ani průchod NAT (Edge traversal)");
        // `progIdx` locates where the script builds `$prog` from `$dir`, so the rule is bound to that
        // path and not to the source path.
        int progIdx = ins.IndexOf("$prog = [IO.Path]::Combine($dir, 'TeltaRio.exe')"),
            exitCodeIdx = ins.IndexOf("  $code = $p.ExitCode\n"),
            firewallIdx = ins.IndexOf("  if ($code -eq 0) { [void](Set-NsFirewall $prog) }\n"),
            errIdx = ins.IndexOf("} catch {\n  if ($code -eq");
        // `firewallIdx` must equal `exitCodeIdx` plus the length of the exit-code line. That forces the firewall
        // call to be the very next line after reading `ExitCode`, so no other step can sit between
        // them.
        Check(progIdx > 0 && exitCodeIdx > progIdx && firewallIdx == exitCodeIdx + "  $code = $p.ExitCode\n".Length && errIdx > firewallIdx && Count(ins, "Set-NsFirewall $") == 1,
            "A16: pravidlo až po úspěšné instalaci (kód 0), program = $prog z Program Files určené systémem (ne $src)");
        // The rule is created only when `Get-NetFirewallRule` finds none in the persistent store.
        // The module loads from `$PSHOME`, and the catch returns false, so a firewall failure does
        // not abort the install.
        Check(ins.Contains("Import-Module ([IO.Path]::Combine($PSHOME, 'Modules\\NetSecurity\\NetSecurity.psd1'))")
            && ins.Contains("NetSecurity\\Remove-NetFirewallRule"
                + " -Name 'TeltaRio-P2P-UDP-In' -ErrorAction SilentlyContinue")
            && ins.Contains("    Import-NsNet\n    if (@(NetSecurity\\Get-NetFirewallRule"
                + " -Name 'TeltaRio-P2P-UDP-In' -PolicyStore PersistentStore -ErrorAction SilentlyContinue).Count -gt 0) { return $true }\n"
                + "    [void](NetSecurity\\New-NetFirewallRule ")
            && ins.Contains("} catch { return $false }"),
            "A16: idempotentní (založí jen chybějící pravidlo), NetSecurity jen z $PSHOME, selhání instalaci nezastaví");
        // The function body runs from its declaration to the first line consisting of `}`; `end`
        // is -1 when the declaration is missing.
        int fn = ins.IndexOf("function Set-NsFirewall("),
            end = fn < 0 ? -1 : ins.IndexOf("\n}\n", fn);
        // An empty body when the function cannot be found makes the `Length > 0` test fail instead
        // of passing vacuously.
        string body = fn >= 0 && end > fn ? ins.Substring(fn, end - fn) : "";
        Check(body.Length > 0 && !body.Contains("Remove-NsFirewall") && !body.Contains("Remove-NetFirewallRule")
            && !body.Contains("Set-NetFirewallRule") && !body.Contains("Enable-NetFirewallRule"),
            "A16 I5: Set-NsFirewall existující pravidlo neodebírá, nemění ani nezapíná");
        // `/S` alone or with `/service` installs the service, as does `/silent`. `/noservice` in
        // either case suppresses it.
        Check(Elevate.SilentService(new[] { "/S" })
            && Elevate.SilentService(new[] { "/S", "/service" }) && Elevate.SilentService(new[] { "/silent" })
            && !Elevate.SilentService(new[] { "/S", "/noservice" }) && !Elevate.SilentService(new[] { "/S", "/NOSERVICE" }),
            "P3: /S instaluje i službu jako průvodce, /noservice jen panel");
        // The uninstall script must call `Remove-NsFirewall` on its own line and must never create
        // or set a rule.
        Check(rm.Contains("function Remove-NsFirewall") && rm.Contains("\nRemove-NsFirewall\n")
            && rm.IndexOf("New-NetFirewallRule -", StringComparison.Ordinal) < 0 && Count(rm, "Set-NsFirewall $") == 0,
            "A16: odinstalace pravidlo odebere");

        // služba zakládá stejné pravidlo jako instalace, existující pravidla nemění
        string fw = Elevate.FirewallEnsureScript();
        // The service's script must contain the identical rule command once, and must resolve
        // `$dir` and `$prog` the same way the installer does.
        Check(fw.Contains(want) && Count(fw, "New-NetFirewallRule") == 1 && Count(fw, "Set-NsFirewall $prog") == 1
            && fw.Contains("$prog = [IO.Path]::Combine($dir, 'TeltaRio.exe')")
            && fw.Contains("$dir = [IO.Path]::Combine([Environment]::GetFolderPath('ProgramFiles'), 'TeltaRio')")
            && fw.Contains("if (-not [Environment]::Is64BitProcess)"),
            "G1: služba zakládá stejné pravidlo jako instalace (UDP, jen Program Files\\TeltaRio\\TeltaRio.exe, Domain+Private)");
        // The script must stay read-only toward existing rules and must not reference installer
        // inputs such as `$src`. Its encoded argument string must also stay under the limit.
        Check(fw.IndexOf("Public", StringComparison.OrdinalIgnoreCase) < 0 && fw.IndexOf("\nRemove-NsFirewall", StringComparison.Ordinal) < 0
            && fw.IndexOf("Set-NetFirewallRule", StringComparison.Ordinal) < 0 && fw.IndexOf("Enable-NetFirewallRule", StringComparison.Ordinal) < 0
            && fw.IndexOf("--install-service", StringComparison.Ordinal) < 0 && fw.IndexOf("netsh", StringComparison.OrdinalIgnoreCase) < 0
            && fw.IndexOf("$src", StringComparison.Ordinal) < 0 && Elevate.PsArgs(fw).Length < 32000,
            "G1: skript služby nic neodebírá, existující pravidlo (i vypnuté) nemění, nic nespouští, žádný vstup zvenku");
        // A missing stored version or one that differs means a check is due. A stored version
        // equal after trimming CR/LF is not due, and a null or empty current version is never due.
        // A 100-byte zero-filled buffer also counts as due.
        Check(Elevate.FirewallDue(null, "0.7.28.0") && Elevate.FirewallDue(B("0.7.27.0"), "0.7.28.0")
            && !Elevate.FirewallDue(B("0.7.28.0\r\n"), "0.7.28.0") && !Elevate.FirewallDue(null, "") && !Elevate.FirewallDue(null, null)
            && Elevate.FirewallDue(new byte[100], "0.7.28.0"),
            "G1: kontrola pravidla po každé změně verze služby (fw.ver), jinak ne");
        // celý zavaděč pod limitem a bez netsh
        string args = Elevate.PsArgs(ins), argsRm = Elevate.PsArgs(rm);
        // 32000 keeps the whole encoded launcher below the Windows command-line limit of 32,767
        // characters. The fixed prefix pins the PowerShell switches and shows the script travels
        // as `-EncodedCommand`.
        Check(args.Length < 32000 && argsRm.Length < 32000
            && args.StartsWith("-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand "),
            "A16: zavaděč s pravidlem firewallu pořád pod limitem příkazové řádky (" + args.Length + " znaků)");
        Check(ins.Contains("$dir = [IO.Path]::Combine([Environment]::GetFolderPath('ProgramFiles'), 'TeltaRio')")
            && ins.IndexOf("$env:ProgramFiles", StringComparison.OrdinalIgnoreCase) < 0
            && ins.IndexOf("netsh", StringComparison.OrdinalIgnoreCase) < 0
            && ins.IndexOf("Invoke-Expression", StringComparison.Ordinal) < 0,
            "A16: cesta k programu ze systému, žádné netsh / Invoke-Expression / proměnné prostředí");
    }
    // ---------- Souhlas u počítače: dokud je dotaz na obrazovce, platí ConsentGate.Any; platí jen Ano
    // před vypršením odpočtu z živého držení; dialog se vejde na obrazovku a tlačítka zůstanou vidět ----------
    static void ConsentTests() {
        // A fake clock: the lambda captures `t`, so `t += …` later moves time for `ConsentGate`
        // without waiting.
        TimeSpan t = TimeSpan.FromHours(1);
        ConsentGate.ResetForTest(() => t);
        try {
            var h1 = ConsentGate.Enter(ConsentGate.Kind.Claim);
            var h2 = ConsentGate.Enter(ConsentGate.Kind.Pair);
            h1.Dispose();
            // Disposing twice must release the hold only once; the check after this confirms that
            // `h2` still keeps `Any` true.
            h1.Dispose();
            Check(ConsentGate.Any && h2.Live && !h1.Live, "souhlas: Any platí, dokud je otevřený aspoň jeden dotaz (dvojí zavření se nepočítá dvakrát)");
            // Advancing by exactly `Window` expires `h2`'s liveness. `Any` stays true because `h2`
            // is still open.
            t += ConsentGate.Window;
            Check(!h2.Live && ConsentGate.Any, "souhlas: po uplynutí okna držení neplatí – pozdní Ano nic nepotvrdí");
            ConsentGate.ResetForTest(() => t);
            var h3 = ConsentGate.Enter(ConsentGate.Kind.Claim);
            // `h2` was taken before the second reset; disposing it must not close `h3`, so holds
            // are tied to the reset in which they were created.
            h2.Dispose();
            Check(ConsentGate.Any && h3.Live, "souhlas: držení z doby před ResetForTest nový dotaz nezavře");
            h3.Dispose();
            Check(!ConsentGate.Any, "souhlas: po zavření všech dotazů Any neplatí");
        } finally {
            // Restores the gate's normal clock even when a check throws.
            ConsentGate.ResetForTest(null);
        }
        // Pair requests may be confirmed remotely; Claim requests may not.
        Check(ConsentGate.RemoteMayConfirm(ConsentGate.Kind.Pair) && !ConsentGate.RemoteMayConfirm(ConsentGate.Kind.Claim),
            "souhlas: přiřazení k účtu smí potvrdit jen člověk u počítače");
        // Only `Yes` with the second flag false and the third true is accepted. `No`, or `Yes`
        // with either flag flipped, is rejected.
        Check(ConsentLogic.Accepted(ConsentLogic.Answer.Yes, false, true) && !ConsentLogic.Accepted(ConsentLogic.Answer.No, false, true)
            && !ConsentLogic.Accepted(ConsentLogic.Answer.Yes, true, true) && !ConsentLogic.Accepted(ConsentLogic.Answer.Yes, false, false),
            "souhlas: platí jen Ano před vypršením odpočtu a z živého držení");
        Check(ConsentLogic.YesText == "Ano" && ConsentLogic.NoText == "Ne" && ConsentLogic.CountdownWidest == "Zbývá 60 s – potom se to bere jako Ne.",
            "souhlas: tlačítka Ano / Ne, odpočet od 60 s");
        var v = ConsentGate.PairView("Jan Novák", "jan@example.cz", "D65Y MRYW");
        // Three rows in fixed order, and the third row is styled as a code.
        Check(v.Rows.Count == 3 && v.Rows[0].V == "Jan Novák" && v.Rows[1].V == "jan@example.cz" && v.Rows[2].V == "D65Y MRYW" && v.Rows[2].S == ConsentRow.Code,
            "souhlas: okno spárování ukáže technika, jeho e-mail a kontrolní kód účtu");
        // Layout at 96 DPI on a 1366×728 work area, measured by the real form's `Measure`. It must
        // fit without scrolling, with equal button widths, `Yes` fully left of `No`, and `No`
        // inside the width.
        ConsentGeom g = ConsentLayout.For(v, 96, 0, 0, 1366, 728, ConsentForm.Measure);
        Check(g.Fits && !g.Scroll && g.Yes.W == g.No.W && g.Yes.X + g.Yes.W < g.No.X && g.No.X + g.No.W <= g.W && g.OuterH <= 728,
            "souhlas: okno se vejde na obrazovku 1366×728, Ano a Ne stejně široké, Ne vpravo");
        // At 800×260 the body scrolls (`BodyH < ContentH`) while both buttons stay within the
        // window height.
        g = ConsentLayout.For(v, 96, 0, 0, 800, 260, ConsentForm.Measure);
        Check(g.Scroll && g.OuterH <= 260 && g.Yes.Y + g.Yes.H <= g.H && g.No.Y + g.No.H <= g.H && g.BodyH < g.ContentH,
            "souhlas: na malé obrazovce se tělo posouvá a tlačítka zůstanou v okně");
    }

    // ---------- AI asistent: řádek banneru podle toho, kdo a čím ovládá; jméno klienta bez řídicích znaků ----------
    static void AiTests() {
        // The first argument is the client name, or null when none is known. The flag switches to
        // the wording for disabled mouse and keyboard, and the last argument is the person in
        // control.
        Check(AiNotice.Line("Claude", false, "Jan") == "Počítač ovládá přes AI asistenta (Claude): Jan"
            && AiNotice.Line(null, false, "Jan") == "Počítač ovládá: Jan"
            && AiNotice.Line("Claude", true, "Jan").StartsWith("Myš a klávesnice jsou vypnuté – počítač ovládá přes AI asistenta (Claude)")
            && AiNotice.Line(null, true, "Jan") == "Myš a klávesnice jsou vypnuté – ovládá: Jan",
            "AI: banner řekne, kdo ovládá, zda přes AI asistenta a zda jsou myš a klávesnice vypnuté");
        Check(AiNotice.Second.StartsWith("Obraz této obrazovky vidí AI asistent technika."), "AI: druhý řádek – obrazovku vidí AI asistent");
        // U+202E is dropped, which rejoins "Cla" and "ude". The CR/LF and the two spaces collapse
        // into one space, giving "Claude X". Sixty characters are cut to forty.
        Check(AiNotice.CleanName("Cla\u202Eude\r\n  X") == "Claude X" && AiNotice.CleanName(new string('a', 60)) == new string('a', 40),
            "AI: jméno klienta bez řídicích a bidi znaků, mezery sloučené, nejvýš 40 znaků");
        // Input that is null, or only a zero-width space and a tab, falls back to the default
        // name.
        Check(AiNotice.CleanName(null) == "AI asistent" && AiNotice.CleanName(" \u200B\t") == "AI asistent",
            "AI: prázdné jméno = AI asistent");
    }
    /// <summary>
    /// Counts non-overlapping ordinal matches: after each hit the search resumes past the match.
    /// Counting "aa" in "aaaa" gives 2, and in "aaa" gives 1.
    /// </summary>
    static int Count(string s, string what) {
        int n = 0, i = 0;
        while ((i = s.IndexOf(what, i, StringComparison.Ordinal)) >= 0) { n++; i += what.Length; }
        return n;
    }
}
}

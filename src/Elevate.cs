using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TeltaRio
{
    /// <summary>
    /// Kroky, které potřebují práva správce: instalační a odinstalační skript služby pro
    /// PowerShell, jejich zavaděč, pravidlo firewallu a spouštění přes explorer.exe.
    /// Skripty jsou jen text; spouští je HostService (zvýšeně přes UAC, nebo jako služba).
    /// </summary>
    internal static class Elevate
    {
        const string Svc = HostService.SvcName;
        const string FwRule = "TeltaRio-P2P-UDP-In";
        // Kořen Microsoft Identity Verification Root CA 2020 (Artifact Signing) a jeho SHA-256.
        internal const string RootHash = "5367F20C7ADE0E2BCA790915056D086B720C33C1FA2A2661ACF787E3292E1270";
        /// <summary>
        /// The signer check adds this certificate to the chain's extra store and then requires the
        /// top of the built chain to hash to RootHash, so the two constants must change together or
        /// every signed copy fails.
        /// </summary>
        internal const string RootB64 = "MIIFzDCCA7SgAwIBAgIQVJjS0dRbGZVIE3nIEcCHmTANBgkqhkiG9w0BAQwFADB3MQswCQYDVQQGEwJVUzEeMBwGA1UEChMVTWljcm9zb2Z0IENvcnBvcmF0aW9uMUgwRgYDVQQDEz9NaWNyb3NvZnQgSWRlbnRpdHkgVmVyaWZpY2F0aW9uIFJvb3QgQ2VydGlmaWNhdGUgQXV0aG9yaXR5IDIwMjAwHhcNMjAwNDE2MTgzNjE2WhcNNDUwNDE2MTg0NDQwWjB3MQswCQYDVQQGEwJVUzEeMBwGA1UEChMVTWljcm9zb2Z0IENvcnBvcmF0aW9uMUgwRgYDVQQDEz9NaWNyb3NvZnQgSWRlbnRpdHkgVmVyaWZpY2F0aW9uIFJvb3QgQ2VydGlmaWNhdGUgQXV0aG9yaXR5IDIwMjAwggIiMA0GCSqGSIb3DQEBAQUAA4ICDwAwggIKAoICAQCzkSoHgwZn/Z6d4MfAt6TmQgR/D6bbX/vVWtdFoPt3C/CA86ZtWk15U9ighoRXRSDHolT7x6K/isduNfOiFcQvTuNKhZZJDf++mdgU9rwnB+5Cmyv1C5IG5P1pE2WokXLymITrgz0O5NdxEkghyw3t9kdJt5v5yccXtoRP/7ismtdzZ0mF44a9N0DQJYbU3rXCbWJq1al4vC1vSfnlbBQU/RTH02UWN97LbrxeKY39YpsVLNYF5rmJMjOjYsfX1lJnCMQu9FYrnguHzOyntKaq6wXNGVelOgsEJxyRZ54tYi0vHr7awCDLBBnKM/uJvpjicqByNb554ZyDb+RtF2+Q8z0AhnU4jtDgSZq729P4MMrVV4hoTXLTv21/cdj9vQ2ukmRIt1tveSa1zZuVIYTR7w8yPXtXjPNFB0x84F4YDjV2i22eyzZ0qwX44HNdMlaUZ5clCsY1PZSX58FEi4D9wfj0dBnlMPYG+yFXPgYci2sVhidJe4KTylnodUfoPzj0x1N5oLa04lxR771fOMET5ngMlVouxUBZKMwPJMDsugl3I5k4prYc2se6ILbXN9h/N68I4ztx225zG32ZcrDkhjNZdLUWAHtQbcaGE9r9xDmCPSQAmmDaupTABVEsNKxQmROHu7MFgLJNMAJcuCaDXbRjc++uI5VPYCi+N9VbpQIDAQABo1QwUjAOBgNVHQ8BAf8EBAMCAYYwDwYDVR0TAQH/BAUwAwEB/zAdBgNVHQ4EFgQUyH7SaoUqG8oZmAQHJ89QEE9oqKIwEAYJKwYBBAGCNxUBBAMCAQAwDQYJKoZIhvcNAQEMBQADggIBAK9q3eYZ5y2UQxlOy+lQlWSlA5ECi+I2gDsVolLCFhm2alpddEMw9Jv/YHQJsSEekBZtxSSPXGaIY/RPzH3yEkxAEIsBn9qpyK7ylRvPnQXrST50oGhb5VYsZRyCflPaVtlGF3mSRcQQNghSKRfLL6byftRpJIoej7BzDcwcSquyqu2nkWMBZCKoMrh+MiizZ3MtkbTcMQEL90cKpvHXSu1WYMQsCKN7QLC8dCdSh9a+iN03ioluZ4gd9cldoP62qzqA1xqXPBc2IkEerE3Vg+Y8OL1PMOlUqdO2BMMydmG7sBjFKxizwIDVt5WwXlFNIvzsWKro2JS0pS7tkt7nGHwhV91VY/e/bc0f0qZ3KHDH4ls6WwjSW07IAJaz4YM2r4YKZVx09ursemp0oPBL7u+Uo6xQ8oft1zowg8n7fVe+5eP4QcrlZK6zo+xY7IWazO+56vNWGLlcc5qvxXcXg1nbNxoYclSlQdK2I3WjQ5rld3yWebdBjb/s3ICgn9F3dVhfNRPgJRpnC33OJfoHCuRhIdjUHOUHxjaZ9JbQxhX+Ts3Xroud2xb9BMaSvdSI5qmjqrv3ZDg7X8wM0DW+dBkDpsWqTKJhNoI+HfMrvJdd20t4Oy31O+9gI+j17AsjNpWvmGa/U9N7uGlKKpZmacSUxvRfbqyYeIiABlyisu2i";

        // explorer.exe ze složky Windows (rodič System32)
        internal static string ExplorerExe(string sysDir)
        {
            return LibPaths.WinParent(sysDir.TrimEnd('\\')).TrimEnd('\\') + @"\explorer.exe";
        }

        // Jeden argument v uvozovkách; uvozovka uvnitř by ho rozdělila = nic.
        internal static string ExplorerArg(string s)
        {
            if (s == null || s.IndexOf('"') >= 0) return null;
            return "\"" + s + "\"";
        }

        // /S a /silent instalují službu jako průvodce, /noservice jen panel.
        internal static bool SilentService(string[] args)
        {
            // Only /noservice, in any case, turns the service off; null args or no switches at all
            // give true.
            return !Array.Exists(args ?? new string[0], a => string.Equals(a, "/noservice", StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Příkaz pro cmd.exe, který po skončení tohoto procesu smaže složku (nebo jen exe, když
        /// identita zůstává). Ping plnou cestou jen počká, než se exe uvolní.
        /// </summary>
        internal static string CleanupCmd(string sysDir, string target, bool fileOnly)
        {
            // Both paths are placed inside quotes, so one embedded quote would break the command;
            // null is returned instead.
            if (sysDir == null || target == null || sysDir.IndexOf('"') >= 0 || target.IndexOf('"') >= 0) return null;
            // The full path means cmd never runs a ping.exe found in the current folder or on
            // PATH. -n 3 sends three echoes one second apart, roughly two seconds of waiting.
            string wait = "\"" + sysDir.TrimEnd('\\') + "\\ping.exe\" 127.0.0.1 -n 3 >nul";
            string rm = fileOnly ? "del /f /q \"" + target + "\"" : "rmdir /s /q \"" + target + "\"";
            // With /s, cmd strips only the first and last quote of the /c text, so the inner
            // quoted paths survive; /d skips AutoRun commands. The & runs the delete even if ping
            // fails.
            return "/d /s /c \"" + wait + " & " + rm + "\"";
        }

        /// <summary>
        /// Text v jednoduchých uvozovkách PowerShellu. ' a typografické ‘ ’ ‚ ‛ PowerShell bere
        /// také jako uvozovku, proto se zdvojí; řídicí znak = null (žádný skript).
        /// </summary>
        internal static string PsQuote(string s)
        {
            if (s == null) return null;
            var sb = new StringBuilder("'");
            foreach (char c in s)
            {
                // A control character such as a newline could end the statement inside the
                // generated script, so the whole value is refused.
                if (char.IsControl(c)) return null;
                // Quote-like characters are written twice and kept as they are, for example O'Neil
                // becomes 'O''Neil'.
                if (c == '\'' || c == '\u2018' || c == '\u2019' || c == '\u201A' || c == '\u201B') sb.Append(c);
                sb.Append(c);
            }
            return sb.Append('\'').ToString();
        }

        /// <summary>
        /// Every block ends with \n, so blocks joined with + never merge one block's last line with
        /// the next block's first.
        /// </summary>
        static string Lines(params string[] l) { return string.Join("\n", l) + "\n"; }

        // Společný začátek: moduly jen z $PSHOME, Program Files podle 64bitového procesu.
        static string Head(int bitsExit)
        {
            // ErrorActionPreference Stop turns cmdlet errors into exceptions for the try/catch
            // blocks. A 32-bit PowerShell on 64-bit Windows exits with bitsExit, because
            // ProgramFiles would point to the x86 folder there and $dir would be wrong. On a
            // 32-bit system the script goes on.
            return Lines(
                "$env:PSModulePath = [IO.Path]::Combine($PSHOME, 'Modules')",
                "$ErrorActionPreference = 'Stop'",
                "if (-not [Environment]::Is64BitProcess) { if ([Environment]::Is64BitOperatingSystem) { exit " + bitsExit + " } }",
                "$dir = [IO.Path]::Combine([Environment]::GetFolderPath('ProgramFiles'), 'TeltaRio')",
                "$prog = [IO.Path]::Combine($dir, 'TeltaRio.exe')");
        }

        /// <summary>
        /// The module is loaded by its manifest path under $PSHOME, and commands are called with
        /// the NetSecurity\ prefix, so a function or module of the same name elsewhere is not used.
        /// </summary>
        static readonly string FwImport = Lines(
            "function Import-NsNet {",
            "  Import-Module ([IO.Path]::Combine($PSHOME, 'Modules\\NetSecurity\\NetSecurity.psd1'))",
            "}");

        // Pravidlo: příchozí UDP jen pro Program Files\TeltaRio\TeltaRio.exe, profily Domain a
        // Private; existující pravidlo se nemění. Chyba firewallu instalaci nezastaví.
        static readonly string FwSet = Lines(
            "function Set-NsFirewall($prog) {",
            "  try {",
            "    Import-NsNet",
            "    if (@(NetSecurity\\Get-NetFirewallRule -Name '" + FwRule + "' -PolicyStore PersistentStore -ErrorAction SilentlyContinue).Count -gt 0) { return $true }",
            "    [void](NetSecurity\\New-NetFirewallRule -Name '" + FwRule + "'"
                + " -DisplayName '" + P2PFirewall.RuleName + "'"
                + " -Description 'NS Remote: přímé spojení s technikem v místní síti (ICE/DTLS, jen ověřená protistrana).'"
                + " -Direction Inbound -Action Allow -Protocol UDP -Program $prog -Profile 'Domain, Private' -Enabled True)",
            "    return $true",
            "  } catch { return $false }",
            "}");

        /// <summary>
        /// SilentlyContinue plus an empty catch means that a missing rule, or any firewall error,
        /// never fails the uninstall.
        /// </summary>
        static readonly string FwRemove = Lines(
            "function Remove-NsFirewall {",
            "  try {",
            "    Import-NsNet",
            "    NetSecurity\\Remove-NetFirewallRule -Name '" + FwRule + "' -ErrorAction SilentlyContinue",
            "  } catch { }",
            "}");

        // Služba: sc.exe ze System32, obnova po pádu, zastavení a čekání na volný TeltaRio.exe.
        static readonly string SvcFns = Lines(
            "function Invoke-NsSc($a) {",
            "  $i = [Diagnostics.ProcessStartInfo]::new([IO.Path]::Combine([Environment]::SystemDirectory, 'sc.exe'), $a)",
            "  $i.UseShellExecute = $false",
            "  $i.CreateNoWindow = $true",
            "  $x = [Diagnostics.Process]::Start($i)",
            "  $x.WaitForExit()",
            "  return $x.ExitCode",
            "}",
            "function Set-NsRecovery($on) {",
            "  if ($on) { $a = '" + HostService.Recovery + "' }",
            "  else { $a = 'failure " + Svc + " reset= 0 actions= \"\"' }",
            "  return (Invoke-NsSc $a) -eq 0",
            "}",
            "function Get-NsSvc {",
            "  foreach ($s in [ServiceProcess.ServiceController]::GetServices()) { if ($s.ServiceName -eq '" + Svc + "') { return $s } }",
            "  return $null",
            "}",
            "function Test-NsFree($f) {",
            "  if (-not [IO.File]::Exists($f)) { return $true }",
            "  try { [IO.File]::Open($f, 'Open', 'Read', 'None').Dispose(); return $true } catch { return $false }",
            "}",
            "function Stop-NsAll($d) {",
            "  $svc = Get-NsSvc",
            "  if ($null -ne $svc) {",
            "    $script:touched = $true",
            "    [void](Set-NsRecovery $false)",
            "    if ($svc.Status -ne 'Stopped') {",
            "      $script:wasRunning = $true",
            "      try { $svc.Stop() } catch { }",
            "      try { $svc.WaitForStatus('Stopped', [TimeSpan]::FromSeconds(30)) } catch { }",
            "    }",
            "  }",
            "  $exe = [IO.Path]::Combine($d, 'TeltaRio.exe')",
            "  if (Test-NsFree $exe) { return $true }",
            "  for ($t = 0; $t -lt 10; $t++) {",
            "    [Threading.Thread]::Sleep(1000)",
            "    if (Test-NsFree $exe) { return $true }",
            "  }",
            "  return $false",
            "}",
            "function Restore-NsSvc {",
            "  if (-not $script:touched) { return }",
            "  [void](Set-NsRecovery $true)",
            "  $svc = Get-NsSvc",
            "  if ($script:wasRunning -and $null -ne $svc -and $svc.Status -eq 'Stopped') { try { $svc.Start() } catch { } }",
            "}");

        // Vlastník a DACL: stejná maska nebezpečných práv jako DataGuard.Decide.
        static readonly string AclFns = Lines(
            "function New-NsSd($isDir) {",
            "  $nsSys = [Security.Principal.SecurityIdentifier]::new('" + DataGuard.SystemSid + "')",
            "  $nsAdm = [Security.Principal.SecurityIdentifier]::new('" + DataGuard.AdminsSid + "')",
            "  $nsUsr = [Security.Principal.SecurityIdentifier]::new('S-1-5-32-545')",
            "  $nsOwn = [Security.Principal.SecurityIdentifier]::new('S-1-3-4')",
            "  if ($isDir) { $s = [Security.AccessControl.DirectorySecurity]::new(); $inh = 'ContainerInherit, ObjectInherit' }",
            "  else { $s = [Security.AccessControl.FileSecurity]::new(); $inh = 'None' }",
            "  $s.SetOwner($nsAdm)",
            "  $s.SetAccessRuleProtection($true, $false)",
            "  foreach ($r in @(@($nsSys, 'FullControl'), @($nsAdm, 'FullControl'), @($nsUsr, 'ReadAndExecute'), @($nsOwn, 'ReadAndExecute'))) {",
            "    $s.AddAccessRule([Security.AccessControl.FileSystemAccessRule]::new($r[0], $r[1], $inh, 'None', 'Allow'))",
            "  }",
            "  return $s",
            "}",
            "function Test-NsSd($b) {",
            "  $r = [Security.AccessControl.RawSecurityDescriptor]::new($b, 0)",
            "  $o = if ($null -ne $r.Owner) { $r.Owner.Value } else { '?' }",
            "  if ($o -ne '" + DataGuard.SystemSid + "' -and $o -ne '" + DataGuard.AdminsSid + "') { return 'vlastnik ' + $o + ' neni SYSTEM ani Administrators' }",
            "  if ($null -eq $r.DiscretionaryAcl) { return 'bez DACL' }",
            "  foreach ($a in $r.DiscretionaryAcl) {",
            "    if ($a -isnot [Security.AccessControl.QualifiedAce]) { return 'neznamy zaznam v DACL' }",
            "    if ($a.AceQualifier -eq 'AccessDenied') { continue }",
            "    if ($a.AceQualifier -ne 'AccessAllowed') { return 'neznamy zaznam v DACL' }",
            "    $v = $a.SecurityIdentifier.Value",
            "    if ($v -ne '" + DataGuard.SystemSid + "' -and $v -ne '" + DataGuard.AdminsSid + "' -and ($a.AccessMask -band 0x" + DataGuard.Dangerous.ToString("X8") + ") -ne 0) { return 'zapis pro ' + $v }",
            "  }",
            "  return $null",
            "}",
            "function Test-NsPath($p, $isDir) {",
            "  $at = [IO.File]::GetAttributes($p)",
            "  if (($at -band [IO.FileAttributes]::ReparsePoint) -ne 0) { return 'odkaz (reparse point)' }",
            "  if ((($at -band [IO.FileAttributes]::Directory) -ne 0) -ne $isDir) { return 'jiny druh polozky' }",
            "  if ($isDir) { $s = [IO.Directory]::GetAccessControl($p) } else { $s = [IO.File]::GetAccessControl($p) }",
            "  return Test-NsSd ($s.GetSecurityDescriptorBinaryForm())",
            "}",
            // Nevyhovující složku programu odsune (zastaví vše, nejvýš 3 pokusy) a založí novou, jen jednou.
            "function Use-NsProgDir($d) {",
            "  $moved = $false",
            "  while ($true) {",
            "    if (-not [IO.Directory]::Exists($d) -and -not [IO.File]::Exists($d)) { [void][IO.Directory]::CreateDirectory($d, (New-NsSd $true)) }",
            "    $why = Test-NsPath $d $true",
            "    if (-not $why) { return $null }",
            "    if ($moved) { return $why }",
            "    Stop-NsAll $d | Out-Null",
            "    for ($m = 1; ; $m++) {",
            "      $bad = [IO.Path]::Combine([IO.Path]::GetDirectoryName($d), 'TeltaRio.bad-' + [DateTime]::Now.ToString('yyyyMMdd-HHmmss') + '-' + $m)",
            "      try { [IO.Directory]::Move($d, $bad); break } catch { if ($m -ge 3) { throw }; Stop-NsAll $d | Out-Null }",
            "    }",
            "    $moved = $true",
            "  }",
            "}");

        // Podepisující: EKU podpisu kódu a Artifact Signing, O a C z DER subjektu, řetěz končí
        // připnutým kořenem (SHA-256 jeho bajtů).
        static readonly string SignerFns = Lines(
            "function Get-NsTlv($b, $p) {",
            "  $t = $b[$p]; $l = [int]$b[$p + 1]; $p += 2",
            "  if ($l -ge 0x80) { $k = $l - 0x80; if ($k -lt 1 -or $k -gt 3) { throw 'DER' }; $l = 0; for ($j = 0; $j -lt $k; $j++) { $l = $l * 256 + $b[$p + $j] }; $p += $k }",
            "  if ($p + $l -gt $b.Length) { throw 'DER' }",
            "  return @($t, $p, $l)",
            "}",
            "function Test-NsSubject($der, $org, $country) {",
            "  try {",
            "    $o = @(); $c = @()",
            "    $n = Get-NsTlv $der 0",
            "    if ($n[0] -ne 0x30) { return 'subjekt neni SEQUENCE' }",
            "    $p = $n[1]",
            "    while ($p -lt $n[1] + $n[2]) {",
            "      $set = Get-NsTlv $der $p",
            "      $q = $set[1]",
            "      while ($q -lt $set[1] + $set[2]) {",
            "        $atv = Get-NsTlv $der $q",
            "        $oid = Get-NsTlv $der $atv[1]",
            "        $val = Get-NsTlv $der ($oid[1] + $oid[2])",
            "        $id = [BitConverter]::ToString($der, $oid[1], $oid[2])",
            "        $s = if ($val[0] -eq 0x0C -or $val[0] -eq 0x13) { [Text.Encoding]::UTF8.GetString($der, $val[1], $val[2]) } else { '?' }",
            "        if ($id -eq '55-04-0A') { $o += $s } elseif ($id -eq '55-04-06') { $c += $s }",
            "        $q = $atv[1] + $atv[2]",
            "      }",
            "      $p = $set[1] + $set[2]",
            "    }",
            "    if ($o.Count -ne 1 -or $o[0] -cne $org) { return 'O=' + ($o -join '|') }",
            "    if ($c.Count -ne 1 -or $c[0] -cne $country) { return 'C=' + ($c -join '|') }",
            "    return $null",
            "  } catch { return 'subjekt nejde precist' }",
            "}",
            "function Test-NsSigner($leaf, $extra, $pin, $root, $org, $country) {",
            "  if ($null -eq $leaf) { return 'bez certifikatu' }",
            "  $ekus = @()",
            "  foreach ($x in $leaf.Extensions) { if ($x -is [Security.Cryptography.X509Certificates.X509EnhancedKeyUsageExtension]) { foreach ($u in $x.EnhancedKeyUsages) { $ekus += $u.Value } } }",
            "  if ($ekus -notcontains '1.3.6.1.5.5.7.3.3') { return 'certifikat neni pro podpis kodu' }",
            "  if ($ekus -notcontains '1.3.6.1.4.1.311.97.1.0') { return 'certifikat neni z Artifact Signing' }",
            "  $why = Test-NsSubject $leaf.SubjectName.RawData $org $country",
            "  if ($why) { return $why }",
            "  $ch = [Security.Cryptography.X509Certificates.X509Chain]::new()",
            "  $ch.ChainPolicy.RevocationMode = 'NoCheck'",
            "  $ch.ChainPolicy.VerificationFlags = 'AllowUnknownCertificateAuthority, IgnoreNotTimeValid'",
            "  [void]$ch.ChainPolicy.ExtraStore.Add([Security.Cryptography.X509Certificates.X509Certificate2]::new([Convert]::FromBase64String($root)))",
            "  $ch.ChainPolicy.ExtraStore.AddRange($extra)",
            "  if (-not $ch.Build($leaf)) { return 'retez certifikatu: ' + ($ch.ChainStatus.Status -join ', ') }",
            "  $top = $ch.ChainElements[$ch.ChainElements.Count - 1].Certificate",
            "  $h = [BitConverter]::ToString([Security.Cryptography.SHA256]::Create().ComputeHash($top.RawData)).Replace('-', '')",
            "  if ($h -ne $pin) { return 'retez nekonci pripnutym korenem (' + $h + ')' }",
            "  return $null",
            "}",
            "function Show-NsError($m) {",
            "  [Console]::Error.WriteLine($m)",
            "  if (-not $quiet) {",
            "    Add-Type -AssemblyName System.Windows.Forms",
            "    [void][Windows.Forms.MessageBox]::Show($m, 'NS Remote', 'OK', 'Error')",
            "  }",
            "}");

        /// <summary>
        /// Instalace služby: exe ze složky uživatele se jen zkopíruje do nové staging složky v
        /// Program Files\TeltaRio (vlastní DACL), kopie musí mít verzi aspoň floor a nainstalovanou,
        /// projít Authenticode a kontrolou podepisovatele; teprve pak se stará služba zastaví a
        /// kopie spustí s --install-service. Kódy: 10 složka/kopie, 11 starší verze, 12 podpis,
        /// 13 jiná chyba, jinak kód --install-service. Null = cesta není úplná nebo má řídicí znak.
        /// </summary>
        internal static string InstallScript(string exe, Version floor, bool requireSig, bool quiet)
        {
            // The source path ends up in a single-quoted string, so a path that PsQuote refuses,
            // or one that is not fully rooted, gives no script at all.
            string src = PsQuote(exe);
            // The chain check uses no revocation check and ignores time validity, so an expired
            // signing certificate still passes; Authenticode status must still be Valid first. The
            // leaf needs both required EKUs and a subject with exactly one O and one C, each
            // matching case-sensitively. Subject values are read only as UTF8String (0x0C) or
            // PrintableString (0x13); any other string type reads as '?' and fails the match. DER
            // lengths in long form may use 1 to 3 bytes, and a length that runs past the buffer
            // throws, which gives the "cannot read" reason.
            if (src == null || !WinRooted(exe)) return null;
            // Translations are quoted as well, because they may contain an apostrophe. The script
            // fills them with -f, so their {0} and {1} receive the path, version or reason.
            string T(string key) { return PsQuote(Tr.T(key)); }
            return Head(10)
                + Lines(
                "$src = " + src,
                "$floor = [Version]'" + (floor ?? new Version(0, 0, 0, 0)) + "'",
                "$requireSig = " + (requireSig ? "$true" : "$false"),
                "$quiet = " + (quiet ? "$true" : "$false"),
                "$tDir = " + T("elev.dir"),
                "$tStg = " + T("elev.stg"),
                "$tCopy = " + T("elev.copy"),
                "$tOld = " + T("elev.old"),
                "$tNoSig = " + T("elev.nosig"),
                "$tSigner = " + T("elev.signer"),
                "$tStop = " + T("elev.stop"),
                "$tFail = " + T("elev.fail"),
                "Add-Type -AssemblyName System.ServiceProcess")
                + SvcFns + AclFns + SignerFns + FwImport + FwSet + FwRemove
                + Lines(
                "$code = 10",
                "$stg = $null",
                "$script:touched = $false",
                "$script:wasRunning = $false",
                "try {",
                "  $why = Use-NsProgDir $dir",
                "  if ($why) { throw ($tDir -f $dir, $why) }",
                "  $stg = [IO.Path]::Combine($dir, 'staging-' + [Guid]::NewGuid().ToString('N'))",
                "  [void][IO.Directory]::CreateDirectory($stg, (New-NsSd $true))",
                "  $why = Test-NsPath $stg $true",
                "  if ($why) { throw ($tStg -f $why) }",
                "  $exe = [IO.Path]::Combine($stg, 'TeltaRio.exe')",
                "  [IO.File]::Copy($src, $exe, $false)",
                "  [IO.File]::SetAccessControl($exe, (New-NsSd $false))",
                "  $why = Test-NsPath $exe $false",
                "  if ($why) { throw ($tCopy -f $why) }",
                "  $code = 11",
                "  $cv = $null",
                "  if ([IO.File]::Exists($prog)) { try { $cv = [Version][Diagnostics.FileVersionInfo]::GetVersionInfo($prog).FileVersion } catch { $cv = $null } }",
                "  if ($cv -ne $null -and $cv -gt $floor) { $floor = $cv }",
                "  $nv = [Version][Diagnostics.FileVersionInfo]::GetVersionInfo($exe).FileVersion",
                "  if ($null -eq $nv) { throw ($tOld -f '?', $floor) }",
                "  if ($nv -lt $floor) { throw ($tOld -f $nv, $floor) }",
                "  $code = 12",
                "  if ($requireSig) {",
                "    Import-Module ([IO.Path]::Combine($PSHOME, 'Modules\\Microsoft.PowerShell.Security\\Microsoft.PowerShell.Security.psd1'))",
                "    $sig = Microsoft.PowerShell.Security\\Get-AuthenticodeSignature -LiteralPath $exe",
                "    if ($sig.Status -ne 'Valid') { throw ($tNoSig -f $sig.Status) }",
                "    $extra = [Security.Cryptography.X509Certificates.X509Certificate2Collection]::new()",
                "    $extra.Import($exe)",
                "    $why = Test-NsSigner $sig.SignerCertificate $extra '" + RootHash + "' '" + RootB64 + "' 'PelroLia s.r.o.' 'CZ'",
                "    if ($why) { throw ($tSigner -f $why) }",
                "  }",
                "  $code = 13",
                "  if (-not (Stop-NsAll $dir)) { throw ($tStop -f $prog) }",
                "  $psi = [Diagnostics.ProcessStartInfo]::new($exe, '--install-service" + (quiet ? " --quiet" : "") + "')",
                "  $psi.WorkingDirectory = $stg",
                "  $psi.UseShellExecute = $false",
                "  $psi.CreateNoWindow = $true",
                "  $p = [Diagnostics.Process]::Start($psi)",
                "  $p.WaitForExit()",
                "  $code = $p.ExitCode",
                "  if ($code -eq 0) { [void](Set-NsFirewall $prog) }",
                "} catch {",
                "  if ($code -eq 0) { $code = 13 }",
                "  Show-NsError ($tFail -f $_.Exception.Message)",
                "} finally {",
                "  Restore-NsSvc",
                "  if ($null -ne $stg -and [IO.Directory]::Exists($stg)) { try { [IO.Directory]::Delete($stg, $true) } catch { } }",
                "}",
                "exit $code");
        }

        /// <summary>
        /// Odinstalace služby bez našeho exe: sc.exe ze System32, pravidlo firewallu, zdroj
        /// protokolu událostí a Program Files\TeltaRio. Datová složka zůstává.
        /// </summary>
        internal static string UninstallScript()
        {
            // Stop-NsAll waits up to 30 s for the service and then up to 10 s for the exe to open
            // with no sharing. Here instead, the script polls every 0.5 s for 30 rounds (about 15
            // s) for processes whose image is under $dir, and kills them from round 20 (about 10
            // s) on. Matching on $dir plus a backslash keeps a sibling folder with a longer name
            // out. An sc delete result other than success, service missing or already marked for
            // delete exits 1 before the firewall rule or folder are touched. The folder delete is
            // retried 10 times, 0.5 s apart, and the script exits 0 even if the folder remains.
            return Head(1) + FwImport + FwRemove + Lines(
                "$sc = [IO.Path]::Combine([Environment]::SystemDirectory, 'sc.exe')",
                "& $sc stop " + Svc + " | Out-Null",
                // Procesy z $dir (pomocník zastavené služby) dostanou chvíli, pak se ukončí.
                "for ($t = 0; $t -lt 30; $t++) {",
                "  $left = @(CimCmdlets\\Get-CimInstance Win32_Process -Filter \"Name = 'TeltaRio.exe'\" | Where-Object { $_.ExecutablePath -and $_.ExecutablePath.StartsWith($dir + '\\', [StringComparison]::OrdinalIgnoreCase) })",
                "  if ($left.Count -eq 0) { break }",
                "  if ($t -ge 20) { foreach ($x in $left) { try { [Diagnostics.Process]::GetProcessById([int]$x.ProcessId).Kill() } catch { } } }",
                "  [Threading.Thread]::Sleep(500)",
                "}",
                "& $sc delete " + Svc + " | Out-Null",
                "if ($LASTEXITCODE -ne 0 -and $LASTEXITCODE -ne " + SvcState.ErrServiceMissing + " -and $LASTEXITCODE -ne " + SvcState.ErrMarkedForDelete + ") { exit 1 }",
                "Remove-NsFirewall",
                "try { [Microsoft.Win32.Registry]::LocalMachine.DeleteSubKeyTree('SYSTEM\\CurrentControlSet\\Services\\EventLog\\Application\\" + Svc + "', $false) } catch { }",
                "for ($t = 0; $t -lt 10 -and [IO.Directory]::Exists($dir); $t++) {",
                "  try { [IO.Directory]::Delete($dir, $true) } catch { [Threading.Thread]::Sleep(500) }",
                "}",
                "exit 0");
        }

        /// <summary>Skript služby: založí chybějící pravidlo firewallu, nic jiného nemění.</summary>
        internal static string FirewallEnsureScript()
        {
            // Exits 0 also when the rule already exists, since Set-NsFirewall returns true without
            // changing it.
            return Head(1) + FwImport + FwSet + Lines(
                "if (Set-NsFirewall $prog) { exit 0 }",
                "exit 1");
        }

        // Pravidlo se kontroluje po každé změně verze služby (obsah fw.ver), jinak ne.
        internal static bool FirewallDue(byte[] stored, string cur)
        {
            // An empty current version never asks for a check, and a missing stored value always
            // does. Stored bytes are read as UTF-8 and trimmed, so a trailing newline is not a
            // change.
            if (string.IsNullOrEmpty(cur)) return false;
            return stored == null || Encoding.UTF8.GetString(stored).Trim() != cur;
        }

        /// <summary>
        /// Argumenty pro powershell.exe: bez profilu, skript jen jako -EncodedCommand. Zavaděč
        /// nejdřív nastaví PSModulePath, pak rozbalí skript (gzip, base64) a spustí ho;
        /// bez New-Object a Invoke-Expression, nic na disku.
        /// </summary>
        internal static string PsArgs(string script)
        {
            var ms = new MemoryStream();
            // leaveOpen is true and the gzip stream is closed before ToArray, so the gzip trailer
            // is written and ms can still be read.
            using (var gz = new GZipStream(ms, CompressionMode.Compress, true))
            {
                byte[] b = Encoding.UTF8.GetBytes(script);
                gz.Write(b, 0, b.Length);
            }
            // The loader sets PSModulePath itself because it runs before Head. ScriptBlock::Create
            // followed by & runs the text from memory.
            string loader = "$env:PSModulePath = [IO.Path]::Combine($PSHOME, 'Modules'); "
                + "$z = [IO.Compression.GZipStream]::new([IO.MemoryStream]::new([Convert]::FromBase64String('"
                + Convert.ToBase64String(ms.ToArray()) + "')), [IO.Compression.CompressionMode]::Decompress); "
                + "$t = [IO.StreamReader]::new($z, [Text.Encoding]::UTF8).ReadToEnd(); "
                + "& ([ScriptBlock]::Create($t))";
            // -EncodedCommand expects base64 of UTF-16LE, hence Encoding.Unicode. Each gzip byte
            // becomes about 4/3 × 2 × 4/3 ≈ 3.6 command-line characters.
            return "-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand "
                + Convert.ToBase64String(Encoding.Unicode.GetBytes(loader));
        }

        /// <summary>
        /// Exe ze staging-&lt;32 hex&gt; přímo v Program Files\TeltaRio = chráněná instalace
        /// (spustil ji instalační skript); cokoli jiného se přesměruje přes skript.
        /// </summary>
        internal static bool IsStagingPath(string exe, string progDir)
        {
            if (exe == null || progDir == null) return false;
            string pre = progDir.TrimEnd('\\') + @"\staging-", tail = @"\TeltaRio.exe";
            // The length must be exactly prefix + 32 + tail, which matches Guid "N" names. An
            // extra folder level or a shorter name fails here before the hex check.
            if (!exe.StartsWith(pre, StringComparison.OrdinalIgnoreCase) || exe.Length != pre.Length + 32 + tail.Length) return false;
            for (int i = pre.Length; i < pre.Length + 32; i++)
                if (!Uri.IsHexDigit(exe[i])) return false;
            return exe.EndsWith(tail, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Panel posílá do roury jen pomocníkovi: server roury běží jako SYSTEM, roura patří
        /// SYSTEM a obraz procesu je Program Files\TeltaRio\TeltaRio.exe. Null = v pořádku.
        /// </summary>
        internal static string PipeServerProblem(bool ownerIsSystem, string sid, string image, string expected)
        {
            // The checks run in this order and the first failure is returned.
            if (!ownerIsSystem) return "roura nepatri SYSTEM";
            if (!string.Equals(sid, DataGuard.SystemSid, StringComparison.OrdinalIgnoreCase)) return "server roury nebezi jako SYSTEM (" + (sid ?? "?") + ")";
            if (!SetupGate.SamePath(expected, image)) return "server roury je jiny program (" + (image ?? "?") + ")";
            return null;
        }

        // C:\… nebo \\server\… (i pod Mono, kde Path.IsPathRooted zpětná lomítka nezná)
        static bool WinRooted(string p)
        {
            // Length > 3 requires something after the root: C:\a passes, while C:\, C:a and \a do
            // not.
            return p.Length > 3 && ((char.IsLetter(p[0]) && p[1] == ':' && p[2] == '\\') || p.StartsWith(@"\\", StringComparison.Ordinal));
        }
    }
}

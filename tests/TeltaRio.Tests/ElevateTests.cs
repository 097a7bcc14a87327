using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using TeltaRio;
using Xunit;

public class ElevateTests
{
    const string Src = @"C:\Users\Eva\AppData\Local\TeltaRio\TeltaRio.exe";

    [Fact]
    public void InstallScriptOnlyCopiesTheUserExeAndRunsTheCopyAfterItsChecks()
    {
        string s = Elevate.InstallScript(Src, new Version(1, 2, 3, 0), true, false);
        // These are the positions of the markers in the script. They must rise in this order:
        // module path first, copy, version and signature checks, stopping, start, and the staging
        // folder deleted in finally.
        int[] at = new[]
        {
            "$env:PSModulePath", "$why = Use-NsProgDir $dir", "[IO.File]::Copy($src, $exe, $false)",
            "if ($nv -lt $floor)", "Get-AuthenticodeSignature -LiteralPath $exe", "$why = Test-NsSigner",
            "if (-not (Stop-NsAll $dir))", "[Diagnostics.Process]::Start($psi)", "} finally {", "[IO.Directory]::Delete($stg, $true)",
        }.Select(f => s.IndexOf(f, StringComparison.Ordinal)).ToArray();
        Assert.Equal(0, at[0]);
        for (int i = 1; i < at.Length; i++) Assert.True(at[i] > at[i - 1], "krok " + i);
        // The user's source path appears on exactly two lines, so the script only reads it for the
        // copy.
        Assert.Equal(2, s.Split('\n').Count(l => l.Contains("$src")));
        Assert.Contains("'--install-service --quiet')", Elevate.InstallScript(Src, null, true, true));
        // A relative path, or one holding a carriage return, yields no script.
        Assert.Null(Elevate.InstallScript("TeltaRio.exe", null, true, false));
        Assert.Null(Elevate.InstallScript(@"C:\a" + "\r" + "b.exe", null, true, false));

        string rm = Elevate.UninstallScript();
        Assert.Contains("\nRemove-NsFirewall\n", rm);
        Assert.DoesNotContain("New-NetFirewallRule", rm);
        Assert.DoesNotContain("$src", Elevate.FirewallEnsureScript());
    }

    [Fact]
    public void PsArgsCarriesTheScriptByteForByteInsideTheEncodedLoader()
    {
        // The curly apostrophe, which PowerShell also treats as a quote, and the č must survive
        // the base64, gzip and UTF-8 trip unchanged.
        string script = "$x = 'č’'\nexit 7\n";
        string args = Elevate.PsArgs(script);
        Assert.StartsWith("-NoLogo -NoProfile -NonInteractive -ExecutionPolicy Bypass -WindowStyle Hidden -EncodedCommand ", args);
        string loader = Encoding.Unicode.GetString(Convert.FromBase64String(args.Substring(args.LastIndexOf(' ') + 1)));
        Assert.StartsWith("$env:PSModulePath", loader);
        // 18 is the length of "FromBase64String('", so a points at the first payload character.
        int a = loader.IndexOf("FromBase64String('") + 18;
        using (var gz = new GZipStream(new MemoryStream(Convert.FromBase64String(loader.Substring(a, loader.IndexOf("')", a) - a))), CompressionMode.Decompress))
        using (var r = new StreamReader(gz, Encoding.UTF8))
            Assert.Equal(script, r.ReadToEnd());
    }

    [Fact]
    public void OnlyTheExeOfAFreshStagingFolderCountsAsTheProtectedInstall()
    {
        const string prog = @"C:\Program Files\TeltaRio";
        string hx = Guid.NewGuid().ToString("N");
        // A staging folder is "staging-" plus exactly 32 hex digits in any case, directly under
        // the program folder, and the file must be the exe itself. A trailing backslash on the
        // program folder doesn't matter.
        Assert.True(Elevate.IsStagingPath(prog + @"\staging-" + hx + @"\TeltaRio.exe", prog));
        Assert.True(Elevate.IsStagingPath(@"c:\PROGRAM FILES\teltario\staging-" + hx.ToUpperInvariant() + @"\teltario.exe", prog + @"\"));
        foreach (string bad in new[]
        {
            Src, prog + @"\TeltaRio.exe", prog + @"\staging-" + hx + @"\sub\TeltaRio.exe", prog + @"\staging-" + hx.Substring(2) + @"\TeltaRio.exe",
            prog + @"\staging-" + hx.Substring(1) + @"g\TeltaRio.exe", prog + @"\staging-" + hx + @"\TeltaRio.exe.old", prog + @"X\staging-" + hx + @"\TeltaRio.exe", null,
        })
            Assert.False(Elevate.IsStagingPath(bad, prog), bad);
    }

    [Fact]
    public void PanelTalksOnlyToTheHelperRunningAsSystemFromProgramFiles()
    {
        const string helper = @"C:\Program Files\TeltaRio\TeltaRio.exe";
        // S-1-5-18 is LocalSystem. The \\?\ prefix counts as the same path. Administrators
        // (S-1-5-32-544), a staging copy, or an unknown path is refused.
        Assert.Null(Elevate.PipeServerProblem(true, "S-1-5-18", @"\\?\" + helper, helper));
        Assert.NotNull(Elevate.PipeServerProblem(false, "S-1-5-18", helper, helper));
        Assert.NotNull(Elevate.PipeServerProblem(true, "S-1-5-32-544", helper, helper));
        Assert.NotNull(Elevate.PipeServerProblem(true, "S-1-5-18", @"C:\Program Files\TeltaRio\staging-1\TeltaRio.exe", helper));
        Assert.NotNull(Elevate.PipeServerProblem(true, "S-1-5-18", null, helper));
    }

    [Fact]
    public void ExplorerArgAndCleanupCmdRefuseAQuote()
    {
        Assert.Null(Elevate.ExplorerArg("https://x/?a=\"b"));
        Assert.Null(Elevate.ExplorerArg(null));
        Assert.Null(Elevate.CleanupCmd(@"C:\Windows\System32", @"C:\a""b\TeltaRio", false));
        Assert.Null(Elevate.CleanupCmd(@"C:\Win""dows", @"C:\a\TeltaRio", false));
        Assert.Equal("/d /s /c \"\"C:\\Windows\\System32\\ping.exe\" 127.0.0.1 -n 3 >nul & del /f /q \"C:\\a\\TeltaRio.exe\"\"",
            Elevate.CleanupCmd(@"C:\Windows\System32", @"C:\a\TeltaRio.exe", true));
    }
}

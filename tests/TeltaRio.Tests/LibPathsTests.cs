using System;
using System.IO;
using System.Linq;
using System.Reflection;
using TeltaRio;
using Xunit;

public class LibPathsTests
{
    const string Prog = @"C:\Program Files\TeltaRio", App = @"C:\Users\Eva\AppData\Local\TeltaRio";

    static LibPaths.DllMode Mode(string exe, params string[] args)
    {
        return LibPaths.Decide(args, LibPaths.Locate(exe, Prog, App));
    }

    [Fact]
    public void StartDecidesTheDllSearchByWhereTheExeLies()
    {
        // Both install folders preload. The host helper is refused unless it runs from Program
        // Files, and any other exe location uses the safe search.
        Assert.Equal(LibPaths.DllMode.InstalledPreload, Mode(Prog + @"\TeltaRio.exe", "--service"));
        Assert.Equal(LibPaths.DllMode.InstalledPreload, Mode(App + @"\TeltaRio.exe", "--minimized"));
        Assert.Equal(LibPaths.DllMode.Reject, Mode(App + @"\TeltaRio.exe", "--host-helper"));
        // A service start whose exe path is unknown is refused rather than given the safe search.
        Assert.Equal(LibPaths.DllMode.Reject, Mode(null, "--service"));
        Assert.Equal(LibPaths.DllMode.Safe, Mode(@"C:\Users\Eva\Downloads\TeltaRio.exe"));
        // A staging copy isn't the install, so it gets the safe search.
        Assert.Equal(LibPaths.DllMode.Safe, Mode(Prog + @"\staging-0123\TeltaRio.exe", "--install-service"));
        Assert.Equal(LibPaths.DllMode.Safe, Mode(null));
    }

    [Fact]
    public void RunOnlyNamesSkipTheWizard()
    {
        // A copy suffix such as " (1)" keeps a run-only name. A setup name never counts.
        Assert.True(LibPaths.IsRunOnlyName("NSRemoteFast.exe"));
        Assert.True(LibPaths.IsRunOnlyName("TeltaRio-portable (1).exe"));
        Assert.False(LibPaths.IsRunOnlyName("NSRemote-Setup.exe"));
        Assert.False(LibPaths.IsRunOnlyName(null));
    }

    [Fact]
    public void AConfigurationThatChangesLoadingIsRefused()
    {
        const string exe = @"C:\Dl\TeltaRio.exe";
        Func<string, bool> none = p => false, beside = p => p == exe + ".config", other = p => p == @"C:\x.config";
        // Each refusal names its own cause, and with no config file and no overrides the result is
        // null.
        Assert.Equal(Tr.F("lib.cfg.file", "TeltaRio.exe.config"), LibPaths.ConfigRefusal(exe, beside, exe + ".config", null, false));
        Assert.Equal(Tr.F("lib.cfg.cfg", @"C:\x.config"), LibPaths.ConfigRefusal(exe, other, @"C:\x.config", null, false));
        Assert.Equal(Tr.T("lib.cfg.path"), LibPaths.ConfigRefusal(exe, none, exe + ".config", "bin", false));
        Assert.Equal(Tr.T("lib.cfg.dm"), LibPaths.ConfigRefusal(exe, none, exe + ".config", "", true));
        Assert.Null(LibPaths.ConfigRefusal(exe, none, exe + ".config", null, false));
    }

    [Fact]
    public void OurLibraryNamesBesideTheSetupAreReportedAsPlanted()
    {
        string d = Path.Combine(Path.GetTempPath(), "libpaths-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(d);
        try
        {
            File.WriteAllText(Path.Combine(d, "nsrmedia.dll"), "x");
            File.WriteAllText(Path.Combine(d, "Microsoft.Web.WebView2.Core.dll"), "x");
            File.WriteAllText(Path.Combine(d, "other.dll"), "x");
            // Only our own library names count, and nothing is reported when the setup folder is
            // the app folder itself.
            Assert.Equal(new[] { "Microsoft.Web.WebView2.Core.dll", "nsrmedia.dll" },
                LibPaths.Planted(d, App, File.Exists).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Empty(LibPaths.Planted(d, d, File.Exists));
        }
        finally { Directory.Delete(d, true); }
    }

    [Fact]
    public void IdentityOkRefusesEveryMismatch()
    {
        const string tail = ", Culture=neutral, PublicKeyToken=2a8ab48044d2601e";
        string req = "Microsoft.Web.WebView2.Core, Version=1.0.0.0" + tail;
        AssemblyName N(string s) => new AssemblyName(s);
        string why;
        Assert.True(LibPaths.IdentityOk(req, N(req), out why));
        // A candidate exists only for a known library name.
        Assert.NotNull(LibPaths.Candidate(App, req));
        Assert.Null(LibPaths.Candidate(App, "Evil" + tail));

        void No(string r, AssemblyName disk, string expected)
        {
            Assert.False(LibPaths.IdentityOk(r, disk, out string w));
            Assert.Equal(expected, w);
        }
        // Each mismatch has its own reason: requested name, requested key, missing key, non-.NET
        // file, other name on disk, unsigned file, version and culture.
        No("Evil, Version=1.0.0.0" + tail, N(req), Tr.T("lib.why.name"));
        No("Microsoft.Web.WebView2.Core, Version=1.0.0.0, Culture=neutral, PublicKeyToken=0011223344556677", N(req), Tr.F("lib.why.key", "0011223344556677"));
        No("Microsoft.Web.WebView2.Core", N(req), Tr.F("lib.why.key", Tr.T("lib.why.none")));
        No(req, null, Tr.T("lib.why.notnet"));
        No(req, N("Microsoft.Web.WebView2.WinForms, Version=1.0.0.0" + tail), Tr.F("lib.why.othername", "Microsoft.Web.WebView2.WinForms"));
        No(req, N("Microsoft.Web.WebView2.Core, Version=1.0.0.0"), Tr.F("lib.why.sig", Tr.T("lib.why.none")));
        // The version must match exactly, so a higher revision on disk is refused too.
        No(req, N("Microsoft.Web.WebView2.Core, Version=1.0.0.1" + tail), Tr.F("lib.why.ver", "1.0.0.1", "1.0.0.0"));
        No(req, N("Microsoft.Web.WebView2.Core, Version=1.0.0.0, Culture=cs, PublicKeyToken=2a8ab48044d2601e"), Tr.F("lib.why.culture", "cs"));
    }
}

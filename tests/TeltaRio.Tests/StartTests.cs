using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using TeltaRio;
using Xunit;

// The program's command-line jobs, started as a user starts them: stubs/run.sh (Mono with the
// Windows API stand-in) in a fresh home folder.
public class StartTests
{
    internal static readonly string Root = FindRoot();

    static string FindRoot()
    {
        string d = AppDomain.CurrentDomain.BaseDirectory;
        while (d != null && !File.Exists(Path.Combine(d, "TeltaRio.csproj"))) d = Path.GetDirectoryName(d);
        return d;
    }

    internal sealed class Run
    {
        internal int Code;
        internal byte[] Out;
        internal string Err;
    }

    // A user who installs the program is no administrator; under Mono root counts as one (and
    // takes the paths that need Windows), so a run as root starts the program as "nobody".
    internal static Run Start(string home, params string[] args)
    {
        string cmd = Path.Combine(Root, "stubs", "run.sh") + " " + string.Join(" ", args);
        bool root = Environment.UserName == "root";
        var si = new ProcessStartInfo(root ? "runuser" : "env", (root ? "-u nobody -- env " : "")
            + "HOME=" + home + " TMPDIR=" + home + " XDG_DATA_HOME= XDG_CONFIG_HOME= sh " + cmd)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        using (var p = Process.Start(si))
        {
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEndAsync();
            var ms = new MemoryStream();
            var copy = p.StandardOutput.BaseStream.CopyToAsync(ms);
            // an error dialog would wait for a click
            if (!p.WaitForExit(60000)) { try { p.Kill(); } catch { } Assert.True(false, "timeout: " + cmd); }
            copy.Wait();
            return new Run { Code = p.ExitCode, Out = ms.ToArray(), Err = err.Result };
        }
    }

    internal static string NewHome()
    {
        string h = Path.Combine(Path.GetTempPath(), "teltario-home-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(h);
        Process.Start("chmod", "777 " + h).WaitForExit();
        return h;
    }

    [Fact]
    public void ChildJobsEndWithTheirCodes()
    {
        string home = NewHome();
        // --clip-read: one ClipWire frame on stdout (the stand-in's clipboard is empty)
        Run clip = Start(home, "--clip-read");
        Assert.Equal(0, clip.Code);
        Assert.Null(ClipWire.Decode(clip.Out, out string err, out bool tooLong));
        Assert.Null(err);
        Assert.False(tooLong);

        Assert.Equal(0, Start(home, "--wallpaper", "show").Code);

        // --selftest-trust: every line printed and kept in %TEMP%; ECDSA is absent under Mono, so
        // the run stops at its first signing key with one failed check
        Run self = Start(home, "--selftest-trust");
        string[] lines = Encoding.UTF8.GetString(self.Out).Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("--- ", lines.Last());
        Assert.Equal(lines.Count(l => l.StartsWith("CHYBA ")) == 0 ? 0 : 1, self.Code);
        Assert.Equal(lines.Last(), File.ReadAllLines(Path.Combine(home, "teltario-selftest-trust.txt")).Last());
    }

    [Fact]
    public void SilentSetupLogsItsExitCodeAndUninstallCleansTheProfile()
    {
        string home = NewHome(), log = Path.Combine(home, "setup.log");
        string inst = Path.Combine(home, ".local", "share", "TeltaRio");
        Run setup = Start(home, "/S", "/noservice", "/LOG=" + log);
        string[] text = File.ReadAllLines(log);
        Assert.Contains("tichá instalace začíná", text.First());
        // the last line names the code the setup ended with (0 done, 1 failed, 2 no service)
        Assert.Contains("návratový kód " + setup.Code, text.Last());
        Assert.True(File.Exists(Path.Combine(inst, "TeltaRio.exe")));
        Assert.True(File.Exists(Path.Combine(inst, "web", "index.html")));

        Run un = Start(home, "--uninstall", "/S");
        Assert.Equal(0, un.Code);
        // the running exe and the folder go with the clean-up command after the process ends
        for (int i = 0; i < 50 && Directory.Exists(inst); i++) System.Threading.Thread.Sleep(200);
        Assert.False(Directory.Exists(inst));
    }
}

using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using TeltaRio;
using Xunit;

// The program keeps process-wide state (the language, the host agent, the claim pause): test
// classes take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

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
    // takes the paths that need Windows), so a run as root starts the program as "nobody", with
    // the home's own copy of the build and the stand-ins (NewHome).
    static ProcessStartInfo As(string home, string cmd)
    {
        bool root = Environment.UserName == "root";
        return new ProcessStartInfo(root ? "setpriv" : "env", (root ? "--reuid=nobody --regid=nogroup --clear-groups env " : "")
            + "HOME=" + home + " TMPDIR=" + home + " XDG_DATA_HOME= XDG_CONFIG_HOME= sh " + Path.Combine(home, "app", "stubs", "run.sh") + " " + cmd)
        { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
    }

    internal static Run Start(string home, params string[] args)
    {
        string cmd = string.Join(" ", args);
        using (var p = Process.Start(As(home, cmd)))
        {
            p.StandardInput.Close();
            var err = p.StandardError.ReadToEndAsync();
            var ms = new MemoryStream();
            var copy = p.StandardOutput.BaseStream.CopyToAsync(ms);
            // an error dialog would wait for a click
            if (!p.WaitForExit(60000)) { try { p.Kill(); } catch { } Assert.Fail("timeout: " + cmd); }
            copy.Wait();
            return new Run { Code = p.ExitCode, Out = ms.ToArray(), Err = err.Result };
        }
    }

    // A panel started through stubs/run.sh with an exe (the installed one, or a copy alone in a
    // folder), page messages typed on its standard input through the WebView2 stand-in, its posts
    // read from standard output.
    sealed class Panel : IDisposable
    {
        readonly Process p;
        readonly System.Collections.Concurrent.BlockingCollection<string> lines = new System.Collections.Concurrent.BlockingCollection<string>();

        internal Panel(string home, string exe)
        {
            p = Process.Start(As(home, exe));
            new System.Threading.Thread(() => { string l; while ((l = p.StandardOutput.ReadLine()) != null) lines.Add(l); lines.CompleteAdding(); }) { IsBackground = true }.Start();
        }

        internal void Send(string json) { p.StandardInput.WriteLine(json); p.StandardInput.Flush(); }

        internal string Expect(string start, int seconds = 20)
        {
            var until = DateTime.UtcNow.AddSeconds(seconds);
            while (lines.TryTake(out string l, Math.Max(0, (int)(until - DateTime.UtcNow).TotalMilliseconds)))
                if (l.StartsWith(start, StringComparison.Ordinal)) return l;
            throw new Xunit.Sdk.XunitException("no " + start);
        }

        public void Dispose() { try { p.Kill(); } catch { } p.Dispose(); }
    }

    [Fact]
    public void InstalledPanelAnswersItsPage()
    {
        string home = NewHome(), inst = Path.Combine(home, ".local", "share", "TeltaRio");
        // the installed exe (copied where the setup puts it; it writes out its own libraries)
        Directory.CreateDirectory(inst);
        File.Copy(Path.Combine(home, "app", "bin", "Debug", "TeltaRio.exe"), Path.Combine(inst, "TeltaRio.exe"));
        Directory.CreateDirectory(Path.Combine(home, "Desktop"));
        Open(home);
        using (var panel = new Panel(home, Path.Combine(inst, "TeltaRio.exe")))
        {
            panel.Expect("{\"t\":\"hostinfo\",\"hook\":true,\"portable\":false");
            panel.Send("{\"t\":\"savepcs\",\"data\":\"[1]\"}");
            panel.Send("{\"t\":\"loadpcs\"}");
            Assert.Equal("{\"t\":\"pcs\",\"data\":\"[1]\"}", panel.Expect("{\"t\":\"pcs\""));
            panel.Send("{\"t\":\"saveacct\",\"data\":\"ucet\"}");
            panel.Send("{\"t\":\"loadacct\"}");
            Assert.Equal("{\"t\":\"acct\",\"data\":\"ucet\"}", panel.Expect("{\"t\":\"acct\""));
            panel.Send("{\"t\":\"notices?\"}");
            Assert.Contains("WebView2", panel.Expect("{\"t\":\"notices\""));
            // the host in the panel's process: off, then a new password
            panel.Send("{\"t\":\"hoststate?\"}");
            string pw = Field(panel.Expect("{\"t\":\"hoststate\",\"on\":true"), "pw");
            panel.Send("{\"t\":\"hostcfg\",\"on\":false}");
            panel.Expect("{\"t\":\"hoststate\",\"on\":false");
            panel.Send("{\"t\":\"hostnewpw\"}");
            Assert.NotEqual(pw, Field(panel.Expect("{\"t\":\"hoststate\""), "pw"));
            panel.Send("{\"t\":\"supportlogs\"}");
            string zip = Field(panel.Expect("{\"t\":\"supportlogsdone\",\"ok\":true"), "name");
            Assert.True(File.Exists(Path.Combine(home, "Desktop", zip)));
            // viewer windows: a direct one and one through the broker, listed to the page
            panel.Send("{\"t\":\"open\",\"id\":\"pc1\",\"name\":\"Kancelar\"}");
            panel.Expect("{\"t\":\"sessions\",\"ids\":[\"pc1\"]");
            panel.Send("{\"t\":\"openb\",\"id\":\"123456789\",\"name\":\"Doma\",\"mode\":\"paired\"}");
            panel.Expect("{\"t\":\"sessions\",\"ids\":[\"pc1\",\"b:123456789\"]");
            panel.Expect("{\"t\":\"broker\",\"id\":\"123456789\",\"mode\":\"paired\"");

            // the AI assistant's connector (in the page's language): a token from the page, then
            // hello and an open request
            panel.Send("{\"t\":\"setlang\",\"lang\":\"cs\"}");
            panel.Send("{\"t\":\"aitoken\"}");
            var ai = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(panel.Expect("{\"t\":\"aibridge\",\"on\":true"));
            string Ask(params string[] say)
            {
                using (var c = new System.Net.Sockets.TcpClient("127.0.0.1", (int)ai["port"]))
                {
                    var r = new StreamReader(c.GetStream());
                    var w = new StreamWriter(c.GetStream()) { AutoFlush = true };
                    string last = null;
                    foreach (string l in say) { w.WriteLine(l); last = r.ReadLine(); }
                    return last;
                }
            }
            string hello = "{\"t\":\"hello\",\"v\":1,\"token\":\"" + ai["token"] + "\"}";
            Assert.Contains("Neplatný token", Ask("{\"t\":\"hello\",\"v\":1,\"token\":\"x\"}"));
            Assert.Contains("MCP", Ask("{\"t\":\"hello\",\"v\":0,\"token\":\"" + ai["token"] + "\"}"));
            Assert.Contains("Neznámá operace", Ask(hello, "{\"op\":\"close\"}"));
            Assert.Equal("{\"ok\":true}", Ask(hello, "{\"op\":\"open\",\"id\":\"987654321\",\"name\":\"AI\",\"handle\":\"h1\",\"client\":\"Claude\"}"));
            panel.Expect("{\"t\":\"sessions\",\"ids\":[\"pc1\",\"b:123456789\",\"b:987654321\"]");
        }
    }

    static string Field(string json, string key) =>
        new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<System.Collections.Generic.Dictionary<string, object>>(json)[key] as string;

    // A fresh home for the user the program runs as, with a copy of what the started program needs
    // (the build and the stand-ins, laid out as in the checkout, which may be closed to others).
    internal static string NewHome()
    {
        string h = Path.Combine(Path.GetTempPath(), "teltario-home-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(h, "app"));
        Process.Start("cp", "-r " + Path.Combine(Root, "bin") + " " + Path.Combine(Root, "stubs") + " " + Path.Combine(h, "app")).WaitForExit();
        Open(h);
        return h;
    }

    static void Open(string home) => Process.Start("chmod", "-R 777 " + home).WaitForExit();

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

        // --selftest-trust prints its checks (kept in %TEMP% too); ECDSA is absent under Mono, so
        // it stops at its first signing key and ends with code 1
        Run self = Start(home, "--selftest-trust");
        string text = Encoding.UTF8.GetString(self.Out);
        string[] lines = text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(1, self.Code);
        Assert.StartsWith("OK    ", lines[0]);
        Assert.Matches(@"\nCHYBA [^\n]*NotImplementedException[^\n]*\n\s*at System\.Security\.Cryptography\.ECDsa\.Create", text);
        Assert.Equal(lines.Last(), File.ReadAllLines(Path.Combine(home, "teltario-selftest-trust.txt")).Last());

        // the exe alone in a fresh folder, as a download is started: the setup wizard, and under a
        // run-only name the panel without installing
        string dl = Path.Combine(home, "dl");
        Directory.CreateDirectory(dl);
        foreach (string name in new[] { "TeltaRio.exe", "TeltaRio-Fast.exe" })
            File.Copy(Path.Combine(home, "app", "bin", "Debug", "TeltaRio.exe"), Path.Combine(dl, name));
        Open(home);
        using (new Panel(home, Path.Combine(dl, "TeltaRio.exe")))
        {
            string title = "NS Remote " + Updater.Current.ToString(3), windows = "";
            for (int i = 0; i < 100 && !windows.Contains(title); i++, System.Threading.Thread.Sleep(200))
                using (var x = Process.Start(new ProcessStartInfo("xwininfo", "-root -tree") { UseShellExecute = false, RedirectStandardOutput = true }))
                    windows = x.StandardOutput.ReadToEnd();
            Assert.Contains(title, windows);
        }
        using (var fast = new Panel(home, Path.Combine(dl, "TeltaRio-Fast.exe")))
            fast.Expect("{\"t\":\"hostinfo\",\"hook\":true,\"portable\":true");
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

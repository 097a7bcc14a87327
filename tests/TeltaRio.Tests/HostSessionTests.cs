using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using TeltaRio;
using Xunit;

// A password session fed in memory, as the panel would send it through the relay: key exchange,
// sealed messages, the server's "end". Runs with the Windows API stand-in's dllmap (the test
// command exports MONO_CONFIG from stubs/mono-config.sh): the input desktop is "Default" and the
// Desktop is $XDG_DESKTOP_DIR, here a temporary folder.
public class HostSessionTests
{
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

    [Fact]
    public void SessionRoutesChatClipboardAndUploadAndEndsOnServerEnd()
    {
        string dir = Path.Combine(Path.GetTempPath(), "hs-" + Guid.NewGuid().ToString("N")), desk = Path.Combine(dir, "Desktop");
        Directory.CreateDirectory(dir);
        string oldDesk = Environment.GetEnvironmentVariable("XDG_DESKTOP_DIR"), oldDir = Program.HostDir;
        var oldAsk = HostAgent.ConsentEach;
        var th = new UiThread();
        Form ui = th.Form;
        try
        {
            Tr.Set("cs", false);
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", desk);
            Program.HostDir = dir;
            Program.UiHost = ui;
            // Account 7 is let in without a technician's key while the legacy snapshot is open.
            DateTime at = TrustStore.LegacyUntil.AddDays(-1);
            HostAgent.I.Trust = new TrustStore(Path.Combine(dir, "trust.json"), HostAgent.Log, () => at) { LegacyTakenAt = new DateTimeOffset(at).ToUnixTimeSeconds() };
            HostAgent.I.Trust.LegacyList.Add(new TrustStore.Legacy { Acct = "7", Src = "snapshot" });

            // A paired session whose consent dialog ran out unanswered is refused.
            HostAgent.ConsentEach = (x, t) => Task.FromResult((false, true));
            var ps = new HostSession(HostAgent.I, null, "P1", "k", "paired", "Jan", "jan@example.cz", 0) { AccId = 7 };
            ps.Hello();
            ps.Plain(new Dictionary<string, object> { ["t"] = "e2e", ["k"] = "p256:" + Convert.ToBase64String(Cpace.Encode(Cpace.Mul(Cpace.G, Cpace.Scalar()))) });
            for (int i = 0; i < 100 && !ps.IsClosed; i++) Thread.Sleep(50);
            Assert.True(ps.IsClosed);
            Assert.False(ps.Authorized);
            string log = File.ReadAllText(Path.Combine(dir, "host.log"));
            Assert.Contains("relace P1: pristup overen (legacy)", log);
            Assert.Contains("relace P1 skoncila (souhlas: bez odpovedi)", log);

            HostAgent.ConsentEach = (x, t) => Task.FromResult((true, false));
            string pw = HostAgent.I.Password;

            byte[] isk = Enumerable.Range(1, 32).Select(i => (byte)i).ToArray();
            var s = new HostSession(HostAgent.I, null, "S1", "k", "password", "Eva", "eva@example.cz", 0) { AccId = 7, Isk = isk };
            s.Hello();
            var dev = Cpace.DecodePoint(TrustCrypto.ParsePub((string)Next(s, null, "e2e")["k"]));
            var e = Cpace.Scalar();
            s.Plain(new Dictionary<string, object> { ["t"] = "e2e", ["k"] = "p256:" + Convert.ToBase64String(Cpace.Encode(Cpace.Mul(Cpace.G, e))) });
            byte[] key = HostSession.Key(Cpace.Mul(dev, e), isk, "S1");
            var open = new FrameAead(key);
            var panel = new SecureSendQueue(2);
            panel.SetKey(new FrameAead(key));
            Next(s, open, "authorized");

            // Nothing but "bye" is served before the server accepts the session.
            Send(s, panel, "{\"t\":\"chat\",\"text\":\"predcasne\"}");
            s.SignalAccepted();
            Next(s, open, "accepted");
            Send(s, panel, "{\"t\":\"chat\",\"text\":\"Dobrý den\"}");
            Send(s, panel, "{\"t\":\"clip\",\"text\":\"schránka ✓\"}");
            Send(s, panel, "{\"t\":\"up\",\"id\":3,\"name\":\"a.txt\",\"size\":5}");
            Assert.Equal(0, Convert.ToInt32(Next(s, open, "upok")["off"]));
            Send(s, panel, new byte[] { 0x0c, 0, 0, 0, 0, 3 }.Concat(Encoding.ASCII.GetBytes("hello")).ToArray());
            Send(s, panel, "{\"t\":\"upend\",\"id\":3}");
            var done = Next(s, open, "updone");
            Assert.Equal("a.txt", done["name"]);
            Assert.Equal("2cf24dba5fb0a30e26e83b2ac5b9e29e1b161e5c1fa7425e73043362938b9824", done["sha"]);
            Assert.Equal("hello", File.ReadAllText(Path.Combine(desk, "a.txt")));
            Assert.False(File.Exists(Path.Combine(desk, "a.txt.nsrpart")));

            // the chat window and the clipboard are the UI thread's work, done when it gets to it
            string chat = null, clip = null;
            for (int i = 0; i < 50 && (chat == null || clip != "schránka ✓"); i++)
            {
                if (i > 0) Thread.Sleep(100);
                ui.Invoke((Action)(() =>
                {
                    Form f = Application.OpenForms.Cast<Form>().FirstOrDefault(x => x.Text == Tr.F("chat.title", "Eva"));
                    chat = f?.Controls.OfType<TextBox>().First().Text;
                    clip = Clipboard.GetText();
                }));
            }
            Assert.Equal("Eva: Dobrý den" + Environment.NewLine, chat);
            Assert.Equal("schránka ✓", clip);

            s.ServerEnd("peer");
            Assert.True(s.IsClosed);
            Assert.Null(HostAgent.I.Session);
            Assert.NotEqual(pw, HostAgent.I.Password);   // a password is never used twice
            Assert.Contains("relace S1 skoncila (server: peer)", File.ReadAllText(Path.Combine(dir, "host.log")));
            bool chatOpen = true;
            ui.Invoke((Action)(() => chatOpen = Application.OpenForms.Cast<Form>().Any(x => x.Text == Tr.F("chat.title", "Eva"))));
            Assert.False(chatOpen);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_DESKTOP_DIR", oldDesk);
            Program.UiHost = null; Program.HostDir = oldDir; HostAgent.ConsentEach = oldAsk; HostAgent.I.Trust = null;
            th.Dispose();
            try { Directory.Delete(dir, true); } catch { }
        }
    }

    /// <summary>What the panel sends: sealed by its own queue (direction 2) and fed to the session.</summary>
    static void Send(HostSession s, SecureSendQueue panel, object m)
    {
        panel.Put(new SecureSendQueue.Item { Data = m as byte[] ?? Encoding.UTF8.GetBytes((string)m) }, false);
        Assert.True(panel.TryTake(out SecureSendQueue.Frame f));
        s.Frame(f.Data);
    }

    /// <summary>The host's next message of type t, raw or opened (direction 1); others are skipped.</summary>
    static Dictionary<string, object> Next(HostSession s, FrameAead open, string t)
    {
        var until = DateTime.UtcNow.AddSeconds(10);
        while (DateTime.UtcNow < until)
        {
            if (!s.q.TryTake(out SecureSendQueue.Frame f)) { Thread.Sleep(10); continue; }
            byte[] m = f.Raw ? f.Data : open.Open(SecureSendQueue.Nonce(1, P2PWire.Rd64(f.Data, 0)), f.Data, 8, f.Data.Length - 8);
            if (m.Length == 0 || m[0] != '{') continue;
            var o = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(m));
            if ((string)o["t"] == t) return o;
            Assert.False((string)o["t"] == "xerr", "xerr: " + (o.TryGetValue("msg", out object msg) ? msg : null));
        }
        throw new TimeoutException("host sent no " + t);
    }
}

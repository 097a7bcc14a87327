using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TeltaRio;
using Xunit;

// Viewer windows as the panel opens them (Program.OpenSession: tabs of one SessionHost), closed
// by their page's "close", on a UI thread that logs what the program's handler would log.
public class SessionTabsTests
{
    [Fact]
    public void ClosedTabHandsOnLeftFirstAndTheLastClosesTheWindow()
    {
        var errors = new List<Exception>();
        Form ui = null;
        var ready = new ManualResetEventSlim();
        var th = new Thread(() =>
        {
            Application.ThreadException += (s, e) => { lock (errors) errors.Add(e.Exception); };
            ui = new Form(); _ = ui.Handle;
            var tick = new System.Windows.Forms.Timer { Interval = 50, Enabled = true };
            ready.Set(); Application.Run(); tick.Dispose();
        }) { IsBackground = true };
        th.SetApartmentState(ApartmentState.STA);
        th.Start();
        ready.Wait();
        T On<T>(Func<T> f) { T r = (T)ui.Invoke(f); Thread.Sleep(300); ui.Invoke((Action)(() => Application.DoEvents())); return r; }
        var page = typeof(SessionForm).GetMethod("OnMessage", BindingFlags.NonPublic | BindingFlags.Instance);
        void Close(SessionForm s) => On(() => page.Invoke(s, new object[] { "{\"t\":\"close\"}" }));
        try
        {
            SessionForm Open(string id, string name) => On(() => { Program.OpenSession(id, name); return Program.Sessions.Find(x => x.PcId == id); });
            SessionForm a = Open("pc1", "A"), b = Open("pc2", "B"), c = Open("pc3", "C");
            SessionHost host = a.Host;
            Assert.Same(c, On(() => host.Current));

            Close(c);
            Assert.Same(b, On(() => host.Current));
            Assert.Equal(new[] { "pc1", "pc2" }, Program.Sessions.ConvertAll(x => x.PcId));
            // nothing to the left: the next one to the right
            On(() => { host.Select(a); return 0; });
            Close(a);
            Assert.Same(b, On(() => host.Current));
            Close(b);
            Assert.Empty(Program.Sessions);
            Assert.True(host.IsDisposed);
            lock (errors) Assert.Empty(errors);
        }
        finally { ui.Invoke((Action)Application.ExitThread); }
    }
}

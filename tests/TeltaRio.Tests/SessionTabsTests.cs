using System;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using TeltaRio;
using Xunit;

// Viewer windows as the panel opens them (Program.OpenSession: tabs of one SessionHost), closed
// by their page's "close".
public class SessionTabsTests
{
    [Fact]
    public void ClosedTabHandsOnLeftFirstAndTheLastClosesTheWindow()
    {
        var ui = new UiThread();
        // Runs on the UI thread, waits, then pumps messages so work posted by the call finishes
        // before asserting.
        T On<T>(Func<T> f) { T r = ui.Run(f); Thread.Sleep(300); ui.Run(() => { Application.DoEvents(); return 0; }); return r; }
        // OnMessage is non-public; the page's close message is delivered through reflection.
        var page = typeof(SessionForm).GetMethod("OnMessage", BindingFlags.NonPublic | BindingFlags.Instance);
        void Close(SessionForm s) => On(() => page.Invoke(s, new object[] { "{\"t\":\"close\"}" }));
        try
        {
            SessionForm Open(string id, string name) => On(() => { Program.OpenSession(id, name); return Program.Sessions.Find(x => x.PcId == id); });
            SessionForm a = Open("pc1", "A"), b = Open("pc2", "B"), c = Open("pc3", "C");
            SessionHost host = a.Host;
            // The last opened tab is current.
            Assert.Same(c, On(() => host.Current));

            Close(c);
            // Closing the current tab selects its left neighbour.
            Assert.Same(b, On(() => host.Current));
            Assert.Equal(new[] { "pc1", "pc2" }, Program.Sessions.ConvertAll(x => x.PcId));
            // nothing to the left: the next one to the right
            On(() => { host.Select(a); return 0; });
            Close(a);
            Assert.Same(b, On(() => host.Current));
            Close(b);
            Assert.Empty(Program.Sessions);
            // Closing the last tab disposes the host window.
            Assert.True(host.IsDisposed);
            // Errors is filled from the UI thread, so it is read under its lock.
            lock (ui.Errors) Assert.Empty(ui.Errors);
        }
        finally { ui.Dispose(); }
    }
}

using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace TeltaRio
{
    // okno prohlizece jednoho vzdaleneho pocitace: primo (id) nebo pres broker ("b:" + id);
    // spojeni i obraz obstarava stranka, okno ji predava klavesy a hlida jeji stav
    internal sealed class SessionForm : WebForm
    {
        internal sealed class BrokerParams { internal string Id, Mode, Pw; }

        internal readonly string PcId;
        internal bool ClosingNow, Live, Capturing;
        internal SessionHost Host;
        internal string AiHandle, AiClient;
        readonly BrokerParams broker;

        internal SessionForm(string id, string name) : this(id, name, null) { }

        /// <summary>
        /// In broker mode only the id and mode go into the query string; the password stays out of
        /// it and is sent later from Ready. A null key, name, id or mode is sent as an empty value.
        /// </summary>
        internal SessionForm(string key, string name, BrokerParams b)
            : base(b == null ? "?pc=" + Uri.EscapeDataString(key ?? "") + "&name=" + Uri.EscapeDataString(name ?? "")
                             : "?broker=" + Uri.EscapeDataString(b.Id ?? "") + "&mode=" + Uri.EscapeDataString(b.Mode ?? "") + "&name=" + Uri.EscapeDataString(name ?? ""))
        {
            PcId = key;
            broker = b;
            Text = string.IsNullOrEmpty(name) ? key : name;
            BackColor = Color.Black;
        }

        // heslo jde strance az po nacteni, do adresy se nedava
        protected override void Ready()
        {
            // A direct session posts nothing here. A broker session also passes AiHandle and
            // AiClient, so both must be set before the page finishes loading.
            if (broker != null)
                Post("{\"t\":\"broker\",\"id\":" + Js(broker.Id) + ",\"mode\":" + Js(broker.Mode) + ",\"pw\":" + Js(broker.Pw ?? "")
                     + ",\"ai\":" + Js(AiHandle) + ",\"aiclient\":" + Js(AiClient) + "}");
        }

        // klavesa zachycena hookem jde strance, ta ji posle na vzdaleny pocitac
        internal void OnKey(string code, bool down)
        {
            Post("{\"t\":\"key\",\"code\":" + Js(code) + ",\"down\":" + (down ? "true" : "false") + "}");
        }

        protected override void OnMessage(string json)
        {
            var o = Parse(json);
            if (o == null || !o.TryGetValue("t", out var tv)) return;
            // Only a JSON boolean true counts as on; a missing or non-boolean "on" means off.
            bool on = o.TryGetValue("on", out var ov) && ov is bool b && b;
            switch (tv as string)
            {
                case "live":
                    // Program.NotifySessions runs only when the live state actually changes, so
                    // repeated messages do not notify again.
                    if (Live == on) return;
                    Live = on;
                    Program.NotifySessions();
                    return;
                case "capture": Capturing = on; return;
                case "close": Close(); return;
            }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            // The base runs first so a handler can cancel. ClosingNow is set only for a close that
            // goes ahead, and SessionHost.Remove reads it to skip this tab.
            if (!e.Cancel) { ClosingNow = true; Capturing = false; }
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            // base.OnFormClosed raises FormClosed, which removes this form's tab in the host
            // before Program.SessionClosed runs.
            base.OnFormClosed(e);
            Program.SessionClosed(this);
        }
    }

    // jedno okno se zalozkami pro vsechna okna prohlizece
    internal sealed class SessionHost : Form
    {
        static SessionHost one;
        bool closing;
        readonly TabControl tabs = new TabControl { Dock = DockStyle.Fill };

        internal static SessionHost Get()
        {
            // A disposed host is replaced, so at most one live instance exists at a time.
            if (one == null || one.IsDisposed) one = new SessionHost();
            return one;
        }

        SessionHost()
        {
            Text = "NS Remote";
            Size = new Size(1280, 820);
            MinimumSize = new Size(480, 360);
            StartPosition = FormStartPosition.CenterScreen;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            Controls.Add(tabs);
            tabs.SelectedIndexChanged += (s, e) => { var c = Current; if (c != null) { Text = c.Text + " – NS Remote"; c.FocusWeb(); } };
        }

        internal SessionForm Current => tabs.SelectedTab?.Tag as SessionForm;

        internal void Add(SessionForm s)
        {
            // A form must stop being top-level before it can sit inside a TabPage.
            s.TopLevel = false;
            s.FormBorderStyle = FormBorderStyle.None;
            s.Dock = DockStyle.Fill;
            s.Host = this;
            var page = new TabPage(s.Text) { Tag = s };
            page.Controls.Add(s);
            tabs.TabPages.Add(page);
            s.TextChanged += (o, e) => page.Text = s.Text;
            s.FormClosed += (o, e) => Remove(page);
            s.Show();
            if (!Visible) Show();
        }

        internal void Select(SessionForm s)
        {
            foreach (TabPage p in tabs.TabPages)
                if (p.Tag == s) tabs.SelectedTab = p;
            // The window is restored from minimized first so that Activate brings it into view.
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Activate();
            s.FocusWeb();
        }

        void Remove(TabPage page)
        {
            int at = tabs.TabPages.IndexOf(page);
            if (at < 0) return;
            // dalsi tab: nejdriv vlevo od zavreneho, jen ten, ktery jde aktivovat (okno v tabu,
            // ktery neni vybrany, je skryte, proto se viditelnost nebere v uvahu); vybere se jeste
            // pred odebranim, Mono jinak nechava vybrany index za koncem
            var rest = tabs.TabPages.Cast<TabPage>().Where(p => p != page).ToList();
            var usable = rest.ConvertAll(p => p.Tag is SessionForm f && TabPick.CanActivate(f.IsDisposed, f.ClosingNow, true, f.Enabled, true, false));
            int next = closing ? -1 : TabPick.AfterRemove(at, usable);
            // With no usable tab, or while the whole host is closing, the selection is cleared
            // instead.
            if (next >= 0) Select((SessionForm)rest[next].Tag); else tabs.SelectedIndex = -1;
            tabs.TabPages.Remove(page);
            page.Dispose();
            // The host closes itself when its last tab goes, but not while it is already closing.
            if (!closing && tabs.TabPages.Count == 0) Close();
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            base.OnFormClosing(e);
            if (e.Cancel) return;
            // This flag is set before any child closes, so each Remove skips reselecting a tab and
            // skips closing the host.
            closing = true;
            // The pages are copied first because each Close removes its own page through
            // FormClosed.
            foreach (TabPage p in tabs.TabPages.Cast<TabPage>().ToArray())
                (p.Tag as SessionForm)?.Close();
        }
    }
}

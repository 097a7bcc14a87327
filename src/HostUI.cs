/*
 * Bridges the host agent to the Windows Forms thread: it reports the host state to the control
 * panel as JSON, answers JSON pipe commands, shows consent dialogs, the access list, the session
 * banner and the chat window, and mirrors the clipboard while a session allows it. Nearly every
 * window and static field is touched only inside actions queued through OnUi, so they share one
 * thread without locks; the service-log rate limit is the one piece of shared state guarded by a
 * lock. Consent dialogs hand their answer back to the caller through a TaskCompletionSource.
 * Clipboard reads run either inline or on a worker, and a generation counter throws away results
 * that arrive after the watch was restarted or the technician wrote the clipboard.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using Timer = System.Windows.Forms.Timer;

namespace TeltaRio
{
    // Stav jde do ovládacího panelu (Post) a hostitel má vlastní okna: potvrzení, pruh s Ukončit a Nahlásit zneužití
    // a okénko chatu.
    static class HostUI
    {
        /// <summary>
        /// Every window here is created and updated through this control's thread, so it must exist
        /// with a handle before any UI call can succeed.
        /// </summary>
        static Control Ui { get { return Program.UiHost; } }
        /// <summary>
        /// Queues the action with BeginInvoke and returns at once. False means it will never run:
        /// there is no host control, its handle is not created yet, or BeginInvoke threw. True only
        /// means queued. Callers use false to fall back, for example AskHumanEx answers (false,
        /// false) at once.
        /// </summary>
        internal static bool OnUi(Action a)
        {
            Control c = Ui;
            if (c == null || !c.IsHandleCreated) return false;
            try { c.BeginInvoke(a); return true; } catch { return false; }
        }

        /// <summary>
        /// Keys are short because the panel reads them directly, and "t" marks the message type.
        /// The session entry is null when there is no session, and also for a paired-mode session
        /// that is not yet authorized, so its name and email stay hidden until then. The "akpub"
        /// key falls back from TechAk to PairAk. ownerFp and ownerSrc become null when there is no
        /// trust store or no owner.
        /// </summary>
        internal static string StateJson()
        {
            HostAgent a = HostAgent.I; HostSession s = a.Session;
            var o = new Dictionary<string, object> { { "t", "hoststate" }, { "on", a.Enabled }, { "online", a.Online }, { "id", a.DeviceId }, { "pw", a.Password }, { "acl", a.Acl },
                {
                    "session", s == null || (!s.Authorized && s.Mode == "paired") ? null : new Dictionary<string, object> { { "name", s.Name }, { "email", s.Email }, { "fp", s.TechFp }, { "akpub", s.TechAk ?? s.PairAk } }
                }, { "service", MediaCapture.AsSystem }, { "fp", TrustCrypto.Fingerprint(a.PublicKey) },
                { "ownerFp", a.Trust?.Owner == null ? null : TrustCrypto.Fingerprint(a.Trust.Owner.Ak) }, { "ownerSrc", a.Trust?.Owner?.Src }
            };
            return new JavaScriptSerializer().Serialize(o);
        }
        /// <summary>
        /// Both the state snapshot and the post run on the UI thread. If the panel is null or OnUi
        /// fails, nothing is sent.
        /// </summary>
        internal static void Push() => OnUi(() => Program.Panel?.Post(StateJson()));
        /// <summary>
        /// Returns the JSON reply for the pipe, or null when a command has no reply. Unknown or
        /// missing "t" values also fall through to null.
        /// </summary>
        internal static string PipeCommand(string json)
        {
            Dictionary<string, object> d;
            // Malformed JSON throws inside Deserialize and is answered with null, not an error.
            try { d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json); } catch { return null; }
            // A null dictionary or a missing or non-string "t" gives "" or null, neither of which
            // matches a case.
            string k = d != null && d.TryGetValue("t", out object v) ? v as string : "";
            // Any value Convert.ToInt64 accepts works, so the number 12 and the string "12" both
            // give 12. A missing or null "acc" gives 0.
            long acc = d != null && d.TryGetValue("acc", out object a) && a != null ? Convert.ToInt64(a) : 0;
            HostAgent m = HostAgent.I;
            switch (k)
            {
                case "hoststate?": return StateJson();
                case "hostlang": Tr.Set(d.TryGetValue("lang", out object l) ? l as string : null, true); return null;
                // Only a real boolean true enables. A missing key, the string "true" or the number
                // 1 all disable.
                case "hostcfg": m.SetEnabled(d.TryGetValue("on", out object e) && e is bool on && on); return null;
                // Pause is the only setter here that answers with the fresh state right away.
                case "hostpause": m.PauseAccess(); return StateJson();
                case "hostresume": m.ResumeAccess(); return null;
                case "hostnewpw": m.NewPassword(); return null;
                case "hostrevoke": m.Revoke(acc); return null;
                case "hostend": m.EndSession(); return null;
                case "hostreport": m.Report(); return null;
                case "hostaccess": ShowAccess(); return null;
                case "hostlogs?": return HostUI.ServiceLogsJson();
                case "hostclaim?":
                {
                    // Blocks the pipe thread until Claim completes. Claim receives the account and
                    // the whole request dictionary. A null result means no reply.
                    Dictionary<string, object> o = m.Claim(acc, d).GetAwaiter().GetResult();
                    if (o == null) return null;
                    // The reply type depends only on an "err" key. For example, a result {"err":
                    // "..."} goes out as "hostclaimerr".
                    o["t"] = o.ContainsKey("err") ? "hostclaimerr" : "hostclaim";
                    return new JavaScriptSerializer().Serialize(o);
                }
            }
            return null;
        }

        /// <summary>
        /// Builds the support-log reply. While a session exists it refuses with err "session".
        /// Calls closer together than SupportLogs.MinGap get err "busy". Otherwise each listed
        /// service file found in the data directory is read, its tail is cut to MaxPerFile and
        /// redacted, and the texts are collected under "files" by file name. Missing files are
        /// skipped without an entry.
        /// </summary>
        internal static string ServiceLogsJson()
        {
            var o = new Dictionary<string, object> { { "t", "hostlogs" } };
            if (HostAgent.I.Session != null)
            {
                o["err"] = "session";
                HostAgent.Log("logy pro podporu: behem pripojeni se logy sluzby nevydavaji");
                return new JavaScriptSerializer().Serialize(o);
            }
            lock (logsGate)
            {
                // The time is stored only when a call passes, so refused calls do not extend the
                // wait. It is stored before reading, so a call that then finds no files still
                // counts. With the initial MinValue, the first call always passes.
                if (DateTime.UtcNow - lastLogs < SupportLogs.MinGap) { o["err"] = "busy"; return new JavaScriptSerializer().Serialize(o); }
                lastLogs = DateTime.UtcNow;
            }
            var files = new Dictionary<string, object>();
            foreach (string name in SupportLogs.ServiceFiles)
            {
                string path = Path.Combine(HostService.DataDir, name);
                if (!File.Exists(path)) continue;
                byte[] data = null;
                // Up to five attempts, each failure followed by an 80 ms sleep, so an unreadable
                // file costs about 400 ms before the placeholder text is used.
                for (int i = 0; i < 5 && data == null; i++) { data = DataDirWin.ReadChecked(path); if (data == null) Thread.Sleep(80); }
                files[name] = data == null ? "(soubor nejde bezpečně přečíst – vlastník nebo oprávnění nesedí, nebo se do něj právě zapisuje)" : SupportLogs.Redact(SupportLogs.Tail(data, SupportLogs.MaxPerFile));
            }
            o["files"] = files;
            HostAgent.Log("logy pro podporu: " + files.Count + " souboru predano panelu (zredigovano)");
            // The combined log text can exceed JavaScriptSerializer's default 2,097,152-character
            // limit, which would throw, so the limit is raised to the maximum.
            return new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Serialize(o);
        }
        /// <summary>
        /// Shared across pipe threads; it is read and written only under logsGate.
        /// </summary>
        static DateTime lastLogs = DateTime.MinValue;
        static readonly object logsGate = new object();

        /// <summary>
        /// Without a fingerprint no dialog is shown, and the answer is (false, false): no, and not
        /// expired.
        /// </summary>
        internal static Task<(bool, bool)> AskPair(string name, string email, string fp)
        { if (fp == null) return Task.FromResult((false, false)); return AskHumanEx(ConsentGate.PairView(name, email, fp), ConsentGate.Kind.Pair); }
        /// <summary>
        /// Claim consent drops the expired flag and keeps only yes or no.
        /// </summary>
        internal static Task<bool> AskClaim(ConsentView v) => AskHuman(v);
        /// <summary>HostAgent.ConsentEach: each session is confirmed at the PC, (yes, expired) as in AskHumanEx.</summary>
        internal static Task<(bool, bool)> AskSession(HostSession s, CancellationToken cancel)
            => AskHumanEx(ConsentGate.SessionView(s.Name, s.Email, s.TechFp, s.ViewOnly, s.Ai), ConsentGate.Kind.Session, cancel);
        /// <summary>
        /// The task from AskHumanEx is only ever completed with TrySetResult, never faulted, so
        /// reading Result here does not throw.
        /// </summary>
        static Task<bool> AskHuman(ConsentView v) => AskHumanEx(v, ConsentGate.Kind.Claim).ContinueWith(r => r.Result.Item1);

        /// <summary>
        /// The first TrySetResult decides the answer and later ones are ignored. If OnUi cannot
        /// queue, the answer is (false, false). A 60 s expiry gives (false, true), and it fires
        /// before the dialog closes, so it wins over the normal result. Closing the dialog gives
        /// (Accepted(...), false). An exception or the finally fallback gives (false, false).
        /// </summary>
        internal static Task<(bool yes, bool expired)> AskHumanEx(ConsentView view, ConsentGate.Kind kind, CancellationToken cancel = default)
        {
            var tcs = new TaskCompletionSource<(bool, bool)>();
            if (!OnUi(() =>
            {
                // The gate is held for the whole dialog and disposed in finally. Its Live value is
                // one input to the final decision.
                ConsentGate.Hold gate = ConsentGate.Enter(kind);
                // The finally block resets the input guard to whether any consent gate is still
                // open. It also sets (false, false), which only takes effect if nothing was set
                // earlier.
                try
                {
                    // The release runs on a worker and is waited on for at most 1 s, so a hanging
                    // release cannot keep the UI thread from showing the dialog. Failures are
                    // ignored.
                    try { Task.Run(() => Input.ReleaseAll()).Wait(1000); } catch { }
                    bool remoteGuarded = ConsentGate.RemoteMayConfirm(kind);
                    // The pair source is reset before the guard is set up, so PairSource later
                    // reflects only input seen while this dialog was open.
                    LocalInput.ResetPairSource();
                    try { LocalInput.Guard(true, remoteGuarded); }
                    catch (Exception g) { HostAgent.Log("ochrana souhlasu: " + g.Message); }
                    using (var f = new ConsentForm(view))
                    {
                        CancellationTokenRegistration reg = default;
                        // Registration waits until Shown so the form already has a handle when
                        // cancellation closes it through BeginInvoke. If the token cannot be
                        // cancelled, reg stays default, and disposing a default registration does
                        // nothing.
                        if (cancel.CanBeCanceled) f.Shown += (_s, _e) => reg = cancel.Register(() => { try { if (f.IsHandleCreated && !f.IsDisposed) f.BeginInvoke((Action)f.Close); } catch { } });
                        f.Expired += () => { HostAgent.Log("souhlas: nikdo nepotvrdil vcas (60 s) - bere se jako Ne"); tcs.TrySetResult((false, true)); };
                        // A token that is already cancelled skips the dialog, which leaves f.Yes
                        // unset and the answer No.
                        if (!cancel.IsCancellationRequested) f.ShowDialog();
                        reg.Dispose();
                        // Cancellation that arrives after a Yes click still turns the answer into
                        // No.
                        bool yes = f.Yes && !cancel.IsCancellationRequested;
                        // PairSource 2 is logged as remote input, 1 as local input, and any other
                        // value as unknown. The log only records this; it does not change the
                        // answer.
                        if (remoteGuarded && yes) { int src = LocalInput.PairSource; HostAgent.Log($"souhlas s trvalym pristupem potvrzen, posledni vstup (orientacne): {(src == 2 ? "na dalku (mys/klavesnice technika)" : src == 1 ? "mistne (u pocitace)" : "(zdroj nezjisten)")}"); }
                        // ConsentLogic.Accepted combines the button answer, whether the form timed
                        // out, and whether the gate is still live. Expired is false on this path
                        // because expiry was already reported.
                        tcs.TrySetResult((ConsentLogic.Accepted(yes ? ConsentLogic.Answer.Yes : ConsentLogic.Answer.No, f.TimedOut, gate.Live), false));
                    }
                }
                catch (Exception x) { HostAgent.Log("souhlas: " + x.Message); }
                finally { gate.Dispose(); try { LocalInput.Guard(ConsentGate.Any, false); } catch { } tcs.TrySetResult((false, false)); }
            })) tcs.TrySetResult((false, false));
            return tcs.Task;
        }

        /// <summary>
        /// Only one access window exists. A second call brings the open one to the front instead of
        /// building another. The rows are read once when the window opens, and a null trust store
        /// gives an empty list with the "none" note. The window is modeless.
        /// </summary>
        internal static void ShowAccess()
        {
            OnUi(() =>
            {
                // A disposed form still held in the field counts as closed.
                if (accessForm != null && !accessForm.IsDisposed) { accessForm.Activate(); return; }
                List<TrustStore.AccessRow> rows = HostAgent.I.Trust?.AccessRows() ?? new List<TrustStore.AccessRow>();
                var f = new Form { Text = Tr.T("host.access.title"), TopMost = true, ShowInTaskbar = true, Width = 720, Height = 420, StartPosition = FormStartPosition.CenterScreen, Font = new Font("Segoe UI", 10), MinimizeBox = false };
                try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                var lv = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HeaderStyle = ColumnHeaderStyle.Nonclickable };
                lv.Columns.Add(Tr.T("host.access.col.what"), 200); lv.Columns.Add(Tr.T("host.access.col.acct"), 90);
                lv.Columns.Add(Tr.T("host.access.col.fp"), 120); lv.Columns.Add(Tr.T("host.access.col.added"), 150); lv.Columns.Add(Tr.T("host.access.col.until"), 110);
                // Added is Unix seconds. Zero or less shows the unknown text. Null account,
                // fingerprint or expiry show as empty cells.
                foreach (TrustStore.AccessRow r in rows) lv.Items.Add(new ListViewItem(new[] { r.What, r.Acct ?? "", r.Fp ?? "", r.Added > 0 ? FmtDate(r.Added) : Tr.T("host.access.unknown"), r.Until ?? "" }));
                var note = new Label { Dock = DockStyle.Top, AutoSize = false, Height = 64, Padding = new Padding(8), Text = rows.Count == 0 ? Tr.T("host.access.none") : Tr.T("host.access.note") };
                var close = new Button { Text = Tr.T("host.close"), Dock = DockStyle.Bottom, Height = 34 };
                close.Click += (_s, _e) => f.Close();
                f.Controls.Add(lv); f.Controls.Add(note); f.Controls.Add(close);
                // The field is cleared only if it still points at this form, so a newer window is
                // not forgotten by mistake.
                f.FormClosed += (_s, _e) => { if (accessForm == f) accessForm = null; };
                accessForm = f; f.Show();
            });
        }
        /// <summary>
        /// The local-time format pattern comes from Tr.T with the invariant culture. For example,
        /// 86400 is one day after the Unix epoch, converted to the PC's time zone.
        /// </summary>
        static string FmtDate(long unix) => DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime().ToString(Tr.T("host.fmt.datetime"), CultureInfo.InvariantCulture);
        static Form accessForm;

        /// <summary>
        /// Marks the service as in a session before anything else. It then builds the banner on the
        /// UI thread and pushes the new state. Any earlier banner is closed first, so only one
        /// banner exists. The return value only says whether the banner build was queued.
        /// </summary>
        internal static bool SessionStarted(HostSession s)
        {
            HostService.SessionMark(true);
            bool ok = OnUi(() =>
            {
                CloseBanner();
                // Tracks collapse and lock decisions from the session start time. Every show or
                // hide below goes through it.
                var fold = new BannerFold(DateTime.UtcNow);
                var f = new BannerForm { FormBorderStyle = FormBorderStyle.None, TopMost = true, ShowInTaskbar = false, StartPosition = FormStartPosition.Manual,
                    BackColor = Color.FromArgb(14, 26, 43), Width = 760, Height = 44, Text = Tr.T("banner.title"), AccessibleName = Tr.T("banner.name") };
                Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                // Falls back to 96 DPI if measuring fails, so the scale passed on is 1.0. For
                // example, 144 DPI gives a scale of 1.5.
                float dpi = 96; try { using (Graphics gr = f.CreateGraphics()) dpi = gr.DpiX; } catch { }
                var flBanner = new Font("Segoe UI", 10, FontStyle.Bold); var foBanner = new Font("Segoe UI", 9); var foB = new Font("Segoe UI", 9, FontStyle.Bold);
                int tabW = 0;
                // The tab width is the widest of the three tab labels in both cs and en, plus the
                // arrow. A language switch or a state change therefore never needs a new layout.
                foreach (string key in new[] { "banner.tab", "banner.tab.ai", "banner.tab.blocked" }) tabW = Math.Max(tabW, Math.Max(TextWidth(Tr.In("cs", key) + " ▼", foB), TextWidth(Tr.In("en", key) + " ▼", foB)));
                // All positions and sizes come from BannerGeom: the working area, the DPI scale,
                // and the widest end, report and tab texts in either language.
                var g = BannerGeom.For(wa.Left, wa.Top, wa.Width, dpi / 96.0, KeyWidth("banner.end", foBanner), KeyWidth("banner.report", foBanner), tabW);
                f.Bounds = new Rectangle(g.X, g.Y, g.W, g.H);
                var tip = new ToolTip();
                var arrow = new GlyphButton { Text = BannerFold.ArrowName, Shown = "▲", Left = g.ArrowLeft, Top = g.BtnTop, Width = g.ArrowW, Height = g.BtnH,
                    ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = foBanner, AccessibleName = BannerFold.ArrowName, AccessibleRole = AccessibleRole.PushButton, TabIndex = 0 };
                arrow.FlatAppearance.BorderColor = Color.FromArgb(120, 140, 170);
                tip.SetToolTip(arrow, BannerFold.ArrowName);
                var lbl = new Label { ForeColor = Color.White, Font = flBanner, AutoSize = false, AutoEllipsis = true, Left = g.LabelLeft, Top = g.LabelTop, Width = g.LabelW, Height = g.LabelH };
                var end = new Button { Text = Tr.T("banner.end"), Left = g.EndLeft, Top = g.BtnTop, Width = g.EndW, Height = g.BtnH, BackColor = Color.White, FlatStyle = FlatStyle.Flat, Font = foBanner, TabIndex = 1 };
                var rep = new Button { Text = Tr.T("banner.report"), Left = g.RepLeft, Top = g.BtnTop, Width = g.RepW, Height = g.BtnH, BackColor = Color.FromArgb(255, 220, 220), FlatStyle = FlatStyle.Flat, Font = foBanner, TabIndex = 2 };
                end.Click += (_s, _e) => HostAgent.I.EndSession();
                rep.Click += (_s, _e) => { if (MessageBox.Show(f, Tr.T("banner.report.text"), Tr.T("banner.report.title"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes) HostAgent.I.Report(); };
                var lbl2 = new Label { ForeColor = Color.White, Font = foBanner, AutoSize = false, AutoEllipsis = true, Left = g.LabelLeft, Top = g.Line2Top, Width = g.Line2W, Height = g.Line2H, Visible = false, Text = AiNotice.Second };
                var tab = new GlyphButton { Visible = false, Left = 0, Top = 0, Width = g.TabW, Height = g.TabH, ForeColor = Color.White, FlatStyle = FlatStyle.Flat, Font = foB, Text = BannerFold.TabName, AccessibleName = BannerFold.TabName, AccessibleRole = AccessibleRole.PushButton };
                tab.FlatAppearance.BorderSize = 0;
                // The program icon is scaled to a g.Icon square for the tab glyph. If that fails,
                // the tab simply has no glyph.
                try { using (Icon ic = Icon.ExtractAssociatedIcon(Application.ExecutablePath)) using (Icon fic = new Icon(ic, g.Icon, g.Icon)) tab.Glyph = fic.ToBitmap(); } catch { }
                tip.SetToolTip(tab, Tr.T("banner.show.tip"));
                f.Controls.AddRange(new Control[] { arrow, lbl, end, rep, lbl2, tab });
                // BlockNotice tags the labels with "blok" while input is blocked. The main label's
                // tag is the only place this state is read back from.
                Func<bool> blocked = () => lbl.Tag as string == "blok";
                // Collapsed shows only the tab, placed at the tab bounds. Expanded shows the full
                // banner, using the taller HAi height and the second line while an AI assistant is
                // active.
                Action apply = () =>
                {
                    bool col = fold.Collapsed;
                    foreach (Control c in new Control[] { arrow, lbl, end, rep }) c.Visible = !col;
                    lbl2.Visible = !col && s.Ai != null;
                    tab.Visible = col; tab.Shown = BannerFold.TabText(s.Ai != null, blocked()) + " ▼";
                    if (col) f.Bounds = new Rectangle(g.TabX, g.TabY, g.TabW, g.TabH);
                    else f.Bounds = new Rectangle(g.X, g.Y, g.W, s.Ai != null ? g.HAi : g.H);
                    f.AccessibleName = col ? BannerFold.TabName : Tr.T("banner.name");
                };
                // fold.Observe returns true when AI or a block forces the banner open, and only
                // then is the layout redone. The arrow turns grey and changes its tooltip while
                // folding is locked or blocked.
                Action sync = () =>
                {
                    if (f.IsDisposed) return;
                    if (fold.Observe(s.Ai != null, blocked(), DateTime.UtcNow)) { apply(); HostAgent.Log("pruh: rozbalen (" + (s.Ai != null ? "AI asistent" : "vypnuta mys a klavesnice") + ")"); }
                    bool locked = fold.Locked(DateTime.UtcNow) || blocked();
                    tip.SetToolTip(arrow, blocked() ? BannerFold.ArrowBlockedTip : (locked ? BannerFold.ArrowLockedTip : BannerFold.ArrowName));
                    arrow.ForeColor = locked ? Color.FromArgb(150, 160, 175) : Color.White;
                };
                // Shared by the arrow and the tab. If Toggle refuses, a 3 s tooltip under the
                // arrow explains why, and nothing moves.
                EventHandler onArrow = (_o, _e) =>
                {
                    if (!fold.Toggle(DateTime.UtcNow, blocked())) { tip.Show(blocked() ? BannerFold.ArrowBlockedTip : BannerFold.ArrowLockedTip, arrow, 0, g.BtnH + 2, 3000); return; }
                    apply(); HostAgent.Log(fold.Collapsed ? "pruh: schovan do zalozky" : "pruh: rozbalen ze zalozky");
                };
                arrow.Click += onArrow; tab.Click += onArrow;
                // Runs every second. For example, 125 s elapsed shows "2:05". With Limit 300, 175
                // s are left and "2:55" is appended. Past the limit, Max keeps it at 0:00. The
                // background only ever turns orange here, and only while AI is active and input is
                // not blocked. BlockNotice restores the other colours.
                Action upd = () =>
                {
                    int sec = (int)(DateTime.UtcNow - s.Started).TotalSeconds;
                    string ai = s.Ai;
                    if (ai != null && f.BackColor != Color.FromArgb(160, 70, 0) && !blocked()) f.BackColor = Color.FromArgb(160, 70, 0);
                    sync();
                    // When AI starts after the banner opened, the layout is redone so the second
                    // line appears.
                    if (ai != null && !fold.Collapsed && !lbl2.Visible) apply();
                    string cap = s.TechFp != null ? Tr.F("banner.who.code", s.Name, s.TechFp) : s.Name;
                    string t = AiNotice.Line(ai, blocked(), cap) + " · " + (sec / 60) + ":" + (sec % 60).ToString("00");
                    if (s.Limit > 0) { int left = Math.Max(0, s.Limit - sec); t += " " + Tr.F("banner.left", (left / 60) + ":" + (left % 60).ToString("00")); }
                    lbl.Text = t;
                    if (fold.Collapsed) tab.Shown = BannerFold.TabText(ai != null, blocked()) + " ▼";
                };
                Action retext = () =>
                {
                    f.Text = Tr.T("banner.title"); arrow.Text = arrow.AccessibleName = BannerFold.ArrowName; end.Text = Tr.T("banner.end"); rep.Text = Tr.T("banner.report");
                    lbl2.Text = AiNotice.Second;
                    tab.Text = tab.AccessibleName = BannerFold.TabName; tip.SetToolTip(tab, Tr.T("banner.show.tip"));
                };
                // Language changes re-enter through OnUi, so the update runs on the UI thread
                // whatever thread raises the event. The handler is unsubscribed when the form
                // closes.
                Action onLang = () => OnUi(() => { if (!f.IsDisposed) { retext(); apply(); sync(); upd(); } });
                Tr.Changed += onLang;
                f.FormClosed += (_s, _e) => Tr.Changed -= onLang;
                upd(); apply();
                // bannerSync lets BlockNotice refresh the banner at once, without waiting for the
                // next tick.
                bannerSync = () => { sync(); upd(); }; bannerTimer = new Timer { Interval = 1000 }; bannerTimer.Tick += (_s, _e) => upd(); bannerTimer.Start();
                f.Show();
                // These are set last. SessionEnded compares bannerSession to decide whether this
                // banner is its own.
                banner = f; bannerSession = s;
            });
            Push();
            return ok;
        }
        /// <summary>
        /// The service mark stays on while HostAgent.I.Session is still non-null.
        /// </summary>
        internal static void SessionEnded(HostSession s)
        {
            // Only this session's own banner: a newer session may already show its own.
            OnUi(() => { if (bannerSession == s) CloseBanner(); });
            Push(); HostService.SessionMark(HostAgent.I.Session != null);
        }
        /// <summary>
        /// AllowClose must be set before Close, or BannerForm would refuse. The timer stops first,
        /// so upd no longer ticks against a closed form.
        /// </summary>
        static void CloseBanner() { bannerTimer?.Stop(); bannerTimer = null; bannerSync = null; if (banner is BannerForm tb) tb.AllowClose = true; banner?.Close(); banner = null; }

        static Timer bannerTimer;
        static Action bannerSync;
        static Form banner, chat;
        static HostSession bannerSession;
        static TextBox chatLog;
        static HostSession chatSession;

        /// <summary>
        /// The same session reuses its open window. A new session, or a closed window, replaces it,
        /// and the old one is closed. Each incoming message is appended, the window is activated
        /// and a system sound plays.
        /// </summary>
        internal static void Chat(HostSession s, string text)
        {
            OnUi(() =>
            {
                if (chat == null || chat.IsDisposed || chatSession != s)
                {
                    chat?.Close();
                    chatSession = s;
                    Form f = chat = new Form { Text = Tr.F("chat.title", s.Name), TopMost = true, ShowInTaskbar = true, Width = 420, Height = 440, StartPosition = FormStartPosition.Manual, Font = new Font("Segoe UI", 10), MinimizeBox = false };
                    Rectangle wa = Screen.PrimaryScreen.WorkingArea;
                    // The window goes to the bottom-right of the primary working area, with a 16
                    // px margin.
                    f.Location = new Point(wa.Right - f.Width - 16, wa.Bottom - f.Height - 16);
                    try { f.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
                    var log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.White };
                    var input = new TextBox { Dock = DockStyle.Fill, MaxLength = 2000 };
                    var send = new Button { Text = Tr.T("chat.send"), Dock = DockStyle.Right, Width = 90 };
                    // Blank or whitespace-only input is ignored. The message goes to chatSession,
                    // the session the window currently belongs to, and is echoed locally only
                    // after the send call.
                    Action go = () =>
                    {
                        string t = input.Text.Trim(); if (t.Length == 0 || chatSession == null) return;
                        chatSession.Text(new JavaScriptSerializer().Serialize(new Dictionary<string, object> { { "t", "chat" }, { "text", t } }), false);
                        log.AppendText(Tr.T("chat.me") + ": " + t + Environment.NewLine); input.Clear();
                    };
                    send.Click += (_s, _e) => go();
                    // Enter sends. SuppressKeyPress keeps the key from reaching the text box.
                    input.KeyDown += (_s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; go(); } };
                    f.Controls.Add(log);
                    var bottom = new Panel { Dock = DockStyle.Bottom, Height = 34, Padding = new Padding(0, 4, 0, 0) };
                    bottom.Controls.Add(input); bottom.Controls.Add(send);
                    f.Controls.Add(bottom);
                    Action onLang = () => OnUi(() => { if (f.IsDisposed) return; f.Text = Tr.F("chat.title", s.Name); send.Text = Tr.T("chat.send"); });
                    Tr.Changed += onLang;
                    // Shared references are cleared only if this form is still the current chat,
                    // so closing an old window leaves a newer one intact.
                    f.FormClosed += (_s, _e) => { Tr.Changed -= onLang; if (chat == f) { chat = null; chatLog = null; } };
                    chatLog = log; f.Show();
                }
                // CR characters are dropped, and each LF becomes a new line indented by three
                // spaces. For example, "a\r\nb" shows "a" and then "   b".
                chatLog.AppendText(s.Name + ": " + text.Replace("\r", "").Replace("\n", Environment.NewLine + "   ") + Environment.NewLine);
                chat.Activate();
                System.Media.SystemSounds.Asterisk.Play();
            });
        }
        /// <summary>
        /// Closes the window only when it belongs to this session. Its FormClosed handler clears
        /// chatLog.
        /// </summary>
        internal static void ChatClose(HostSession s)
        {
            OnUi(() => { if (chatSession == s) { chat?.Close(); chat = null; chatSession = null; } });
        }

        /// <summary>
        /// Measurement failures count as width 0. KeyWidth takes the wider of the cs and en texts,
        /// so a layout fits both languages.
        /// </summary>
        internal static int TextWidth(string t, Font fo) { try { return TextRenderer.MeasureText(t, fo).Width; } catch { return 0; } }
        internal static int KeyWidth(string key, Font fo) => Math.Max(TextWidth(Tr.In("cs", key), fo), TextWidth(Tr.In("en", key), fo));

        /// <summary>
        /// Turning the block on colours the banner red and tags every Label. Turning it off
        /// restores the default navy even during AI, and the next upd repaints orange. Nothing
        /// happens without a banner.
        /// </summary>
        internal static void BlockNotice(bool on)
        {
            OnUi(() =>
            {
                if (banner == null) return;
                banner.BackColor = on ? Color.FromArgb(150, 40, 20) : Color.FromArgb(14, 26, 43);
                foreach (Control c in banner.Controls) if (c is Label l) l.Tag = on ? "blok" : null;
                bannerSync?.Invoke();
            });
        }

        /// <summary>
        /// Clipboard state used only on the UI thread, apart from clipBusy being reset on a worker
        /// when OnUi fails.
        /// </summary>
        static Timer clipTimer;
        static ClipWindow clipWnd;
        static HostSession clipSession;
        static string setErr;
        static Timer clipQuick;
        /// <summary>
        /// Incremented on every watch change and every remote write. A read that carries an older
        /// value is discarded in ClipDone.
        /// </summary>
        static int clipGen;
        /// <summary>
        /// Allows only one background read at a time. clipAgain remembers a change notification
        /// that arrived while a read was running.
        /// </summary>
        static bool clipBusy;
        static bool clipAgain;
        static int diagEmpty;
        static int diagErr;
        static int diagNotify;
        static readonly ClipSync clip = new ClipSync();
        static readonly SpawnGuard clipGuard = new SpawnGuard();

        /// <summary>
        /// Reports the counters collected since the last report and then zeroes them, so each log
        /// line covers one interval. A zero sequence is shown as "0"; any other value is shown as a
        /// fixed marker.
        /// </summary>
        static string ClipDiag(uint seq)
        {
            string r = " [bez textu " + diagEmpty + ", chyba " + diagErr + ", oznameni zmeny " + diagNotify + ", cislo zmeny " + (seq == 0 ? "0" : "ano") + "]";
            diagEmpty = diagErr = diagNotify = 0;
            return r;
        }
        /// <summary>
        /// Turning the watch off only acts when s is the watched session, so ending an older
        /// session cannot stop a newer one's watch. Turning it on ignores closed sessions. It
        /// creates the listener window and the 1 s poll timer only once, primes ClipSync with the
        /// current sequence, and checks at once.
        /// </summary>
        internal static void ClipboardWatch(HostSession s, bool on)
        {
            bool began = OnUi(() =>
            {
                if (!on)
                {
                    if (clipSession != s) return;
                    clipSession = null; clipGen++;
                    clipTimer?.Stop(); clipTimer?.Dispose(); clipTimer = null;
                    clipWnd?.Close(); clipWnd = null;
                    return;
                }
                if (s.IsClosed) return;
                clipSession = s; clipGen++; clipAgain = false;
                // A non-zero Err means no change notifications will arrive, and the 1 s timer
                // alone detects changes.
                if (clipWnd == null) { clipWnd = new ClipWindow(); if (clipWnd.Err != 0) HostAgent.Log($"schranka: hlidani zmen nejde zapnout ({clipWnd.Err}), kontrola kazdou 1 s"); }
                diagEmpty = diagErr = diagNotify = 0;
                clip.StartPending(ClipNative.Sequence());
                ClipCheck(false);
                if (clipTimer == null) { clipTimer = new Timer { Interval = 1000 }; clipTimer.Tick += (_s, _e) => ClipCheck(false); clipTimer.Start(); }
            });
            if (on && !began) HostAgent.Log("schranka: hlidani nejde spustit (okno pomocnika neni pripravene)");
        }

        /// <summary>
        /// Called from the poll timer, from change notifications and from retries. The steps run in
        /// order: ignore the clipboard's own writes, ask ClipSync whether a check is due, pick a
        /// route, then hold, read inline, or start one guarded background read.
        /// </summary>
        static void ClipCheck(bool notified)
        {
            HostSession s = clipSession;
            if (s == null) return;
            // A session that closed stops its own watch here.
            if (s.IsClosed) { ClipboardWatch(s, false); return; }
            // A notification that arrives while a read is running is not lost. ClipDone runs one
            // more check.
            if (clipBusy) { if (notified) clipAgain = true; return; }
            try
            {
                uint seq = ClipNative.Sequence();
                DateTime now = DateTime.UtcNow;
                bool asService = MediaCapture.AsSystem;
                if (clip.IsOwn(seq, ClipNative.Owner(), now)) return;
                // The last argument allows retrying a value held while the desktop was locked,
                // once UserFiles reports it unlocked.
                if (!clip.Due(seq, notified, now, clip.HeldLocked && UserFiles.Unlocked())) return;
                // Outside the service the desktop counts as unlocked. An open consent gate is
                // passed in as well.
                ClipRoute route = ClipPolicy.Route(asService, s.ClipAllowed(), ConsentGate.Any, !asService || UserFiles.Unlocked());
                if (route == ClipRoute.Skip) { clip.Skip(seq); return; }
                string why;
                if (route == ClipRoute.Locked) { clip.Hold(seq, "plocha je zamcena", true, out why); if (why != null) HostAgent.Log(why); return; }
                // Direct reads happen synchronously, using the listener window's handle, or zero
                // when there is none.
                if (route == ClipRoute.Direct) { ClipDone(clipGen, seq, ClipNative.ReadText(clipWnd?.Handle ?? IntPtr.Zero, out string err), err, false, false); return; }
                // clipGuard limits how often worker reads start. A successful read refunds its
                // slot, so only failed reads use up the allowance.
                if (!clipGuard.Allow(now, out why)) { if (why != null) HostAgent.Log(why + ClipDiag(seq)); return; }
                // The generation is captured so a result from before a restart or a remote write
                // is dropped.
                clipBusy = true; int gen = clipGen;
                Task.Run(() =>
                {
                    string err = null, text = null; bool tooLong = false, noUser = false;
                    try { text = ClipUser.Read(out err, out tooLong, out noUser); } catch (Exception x) { err = x.GetType().Name; }
                    // A read counts as good when there is no error, a user was found, and either
                    // text came back or the text was too long.
                    bool ok = err == null && !noUser && (text != null || tooLong);
                    // If the UI cannot be reached, the flag is reset from the worker so later
                    // checks are not blocked forever.
                    if (!OnUi(() => { clipBusy = false; if (ok) clipGuard.Refund(); ClipDone(gen, seq, text, err, tooLong, noUser); })) clipBusy = false;
                });
            }
            catch (Exception x) { clipBusy = false; HostAgent.Log("schranka: " + x.Message); }
        }

        /// <summary>
        /// Results from a stale generation, or for a missing or closed session, are dropped. An
        /// error with a user present counts as an error. A read with no text and no error counts as
        /// empty. With no user the value is held, not locked. Otherwise ClipSync decides what to
        /// take, and the text is sent only while no consent gate is open.
        /// </summary>
        static void ClipDone(int gen, uint seq, string text, string err, bool tooLong, bool noUser)
        {
            HostSession s = clipSession;
            if (gen != clipGen || s == null || s.IsClosed) return;
            try
            {
                string take = null;
                if (err != null && !noUser) diagErr++;
                else if (text == null && !tooLong && !noUser) diagEmpty++;
                string why;
                if (noUser) clip.Hold(seq, err, false, out why);
                else take = tooLong ? clip.TakeTooLong(seq, out why) : clip.Take(seq, text, err, DateTime.UtcNow, out why);
                if (why != null) HostAgent.Log(why);
                if (take != null && !ConsentGate.Any) s.LocalClipboard(take);
                // At most one 150 ms one-shot retry timer exists. It disposes itself before
                // checking again.
                if (clip.QuickRetry && clipQuick == null)
                {
                    clipQuick = new Timer { Interval = 150 };
                    clipQuick.Tick += (_s, _e) => { clipQuick.Stop(); clipQuick.Dispose(); clipQuick = null; ClipCheck(false); };
                    clipQuick.Start();
                }
                if (clipAgain) { clipAgain = false; ClipCheck(true); }
            }
            catch (Exception x) { HostAgent.Log("schranka: " + x.Message); }
        }

        /// <summary>
        /// A remote write: an empty string becomes a single space. ClipSync is told about the text
        /// before the write. SetDataObject keeps the data after exit and retries 5 times, 40 ms
        /// apart. OwnWrite records the new sequence so ClipCheck treats it as its own, and the
        /// generation bump discards reads of older content.
        /// </summary>
        internal static void SetClipboard(string text)
        {
            OnUi(() =>
            {
                if (text.Length == 0) text = " ";
                clip.Remote(text);
                try
                {
                    Clipboard.SetDataObject(new DataObject(DataFormats.UnicodeText, text), true, 5, 40);
                    clip.OwnWrite(ClipNative.Sequence(), DateTime.UtcNow);
                    clipGen++; clipAgain = false; setErr = null;
                }
                catch (Exception x)
                {
                    // The same error message is logged only once, until a write succeeds again.
                    if (setErr != x.Message) HostAgent.Log("schranka: zapis od technika selhal (" + x.Message + ")");
                    setErr = x.Message;
                }
            });
        }

        /// <summary>
        /// Paints its own face: an optional glyph and the Shown text, centred together. Text stays
        /// free for the accessible name. Setting Shown repaints only when the value changes, and
        /// null becomes "".
        /// </summary>
        internal sealed class GlyphButton : Button
        {
            internal Image Glyph;
            string shown = "";
            internal string Shown
            {
                get { return shown; }
                set { if (value != shown) { shown = value ?? ""; Invalidate(); } }
            }
            protected override void OnPaint(PaintEventArgs e)
            {
                Rectangle r = ClientRectangle;
                // Fills with the parent's colour, so the button blends into the banner's current
                // red, orange or navy.
                using (var bg = new SolidBrush(Parent?.BackColor ?? BackColor)) e.Graphics.FillRectangle(bg, r);
                if (FlatAppearance.BorderSize > 0)
                    using (var pen = new Pen(FlatAppearance.BorderColor.IsEmpty ? ForeColor : FlatAppearance.BorderColor)) e.Graphics.DrawRectangle(pen, 0, 0, r.Width - 1, r.Height - 1);
                int textW = TextRenderer.MeasureText(shown, Font).Width;
                // The gap after the glyph is a third of its width, with a minimum of 2. For a 16
                // px glyph the gap is 5, so glyphW is 21. In a 100 px button with 50 px of text,
                // drawing starts at (100-21-50)/2 = 14.
                int glyphW = Glyph != null ? Glyph.Width + Math.Max(2, Glyph.Width / 3) : 0;
                int start = Math.Max(2, (r.Width - glyphW - textW) / 2);
                int x;
                if (Glyph != null) { e.Graphics.DrawImage(Glyph, start, (r.Height - Glyph.Height) / 2, Glyph.Width, Glyph.Height); x = start + glyphW; }
                else x = start;
                // NoPrefix shows an ampersand literally instead of underlining the next letter.
                TextRenderer.DrawText(e.Graphics, shown, Font, new Rectangle(x, 0, Math.Max(0, r.Width - x), r.Height), ForeColor, TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// The banner never takes focus, stays topmost, and stays off the taskbar. The close
        /// command from the system menu or Alt+F4 is ignored, and any other closing is refused
        /// unless AllowClose is set or BannerFold.CanClose permits it for shutdown or application
        /// exit.
        /// </summary>
        internal sealed class BannerForm : Form
        {
            internal bool AllowClose;
            const int WS_EX_NOACTIVATE = 0x08000000;
            const int WS_EX_TOOLWINDOW = 0x80;
            const int WS_EX_TOPMOST = 0x8;
            const int WM_SYSCOMMAND = 0x112;
            const int SC_CLOSE = 0xF060;
            const int WM_MOUSEACTIVATE = 0x21;
            const int MA_NOACTIVATE = 3;
            protected override bool ShowWithoutActivation { get { return true; } }
            protected override CreateParams CreateParams
            {
                get { CreateParams p = base.CreateParams; p.ExStyle |= WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW | WS_EX_TOPMOST; return p; }
            }
            protected override void WndProc(ref Message m)
            {
                // Clicking the banner does not activate it, so keyboard focus stays in the window
                // the user was working in.
                if (m.Msg == WM_MOUSEACTIVATE) { m.Result = (IntPtr)MA_NOACTIVATE; return; }
                // The low four bits of the system command word are masked off before comparing
                // with SC_CLOSE.
                if (m.Msg == WM_SYSCOMMAND && (m.WParam.ToInt64() & 0xFFF0) == SC_CLOSE && !AllowClose) return;
                base.WndProc(ref m);
            }
            protected override void OnFormClosing(FormClosingEventArgs e)
            {
                if (!BannerFold.CanClose(AllowClose, e.CloseReason == CloseReason.WindowsShutDown || e.CloseReason == CloseReason.ApplicationExitCall))
                {
                    e.Cancel = true;
                    HostAgent.Log("pruh: pokus o zavreni okna pruhu (" + e.CloseReason + ") zamitnut");
                    return;
                }
                base.OnFormClosing(e);
            }
        }

        /// <summary>
        /// A hidden native window that receives clipboard-update messages and forwards each one to
        /// ClipCheck as a notification.
        /// </summary>
        sealed class ClipWindow : NativeWindow
        {
            const int WM_CLIPBOARDUPDATE = 0x031D;
            internal readonly int Err;
            internal ClipWindow()
            {
                CreateHandle(new CreateParams { Caption = "TeltaRio-clip" });
                // Err keeps the last Win32 error when registration fails, and stays 0 on success.
                if (!ClipNative.AddClipboardFormatListener(Handle)) Err = Marshal.GetLastWin32Error();
            }
            protected override void WndProc(ref Message m)
            {
                if (m.Msg == WM_CLIPBOARDUPDATE) { diagNotify++; ClipCheck(true); }
                base.WndProc(ref m);
            }
            internal void Close()
            {
                // Unregisters before destroying the handle. Failures in either step are ignored,
                // so Close can always complete.
                try { ClipNative.RemoveClipboardFormatListener(Handle); } catch { }
                try { DestroyHandle(); } catch { }
            }
        }
    }
}

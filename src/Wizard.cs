/*
 * Setup wizard, plus the exception used to report that a newer build is already installed. The
 * wizard has five pages in fixed order (welcome, licence, options, progress, done), and Show
 * clamps the index and sets the titles, button texts and which buttons work. Next advances; on the
 * options page it either returns run-only to the caller or runs Installer.Install on a worker
 * thread with progress marshalled back, then optionally installs the service and picks the done
 * text from the result. The caller reads the SetupOptions it filled in, Newer and the
 * DialogResult.
 */
using System;
using System.Resources;
using System.Windows.Forms;

namespace TeltaRio
{
    internal sealed class NewerInstalledException : Exception
    {
        internal readonly Version Installed;
        /// <summary>
        /// The message comes from SetupGate.NewerText with a null second argument; Installed
        /// carries the version for callers that log their own text.
        /// </summary>
        internal NewerInstalledException(Version v) : base(SetupGate.NewerText(v, null)) { Installed = v; }
    }

    internal sealed class Wizard : Form
    {
        static readonly System.Drawing.Color Brand = System.Drawing.Color.FromArgb(0x1D, 0x6F, 0xD1);
        readonly SetupOptions o;
        readonly string self;
        readonly Panel[] pages;
        /// <summary>
        /// Index into pages: 0 welcome, 1 licence, 2 options, 3 progress, 4 done.
        /// </summary>
        int page;
        /// <summary>
        /// Set only when the user finishes from the done page.
        /// </summary>
        internal bool Installed;
        internal bool Newer;              // novejsi build uz je, nic se nedelalo
        readonly Label title = new Label(), sub = new Label();
        readonly Button back = new Button(), next = new Button(), cancel = new Button();
        readonly RadioButton agree = new RadioButton(), disagree = new RadioButton(),
                             modeInstall = new RadioButton(), modeRun = new RadioButton();
        readonly CheckBox cDesk = new CheckBox(), cMenu = new CheckBox(),
                          cAuto = new CheckBox(), cLaunch = new CheckBox();
        readonly ProgressBar bar = new ProgressBar();
        readonly Label barText = new Label();
        readonly Label doneText = new Label();
        readonly Button retry = new Button();
        /// <summary>
        /// The done page's normal text, restored after a successful service retry.
        /// </summary>
        string doneOk;

        internal Wizard(SetupOptions opts, string selfPath)
        {
            o = opts; self = selfPath;
            // The title shows the first three components of the running version.
            Text = Tr.F("setup.title", Updater.Current.ToString(3));
            try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(System.Windows.Forms.Application.ExecutablePath); } catch { }
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new System.Drawing.Size(620, 440);
            Font = new System.Drawing.Font("Segoe UI", 9.5f);
            BackColor = System.Drawing.Color.White;

            // Header height 74 matches the page top; 74 + 310 page height + 56 footer = 440 client
            // height.
            var head = new Panel { Dock = DockStyle.Top, Height = 74, BackColor = Brand };
            title.SetBounds(22, 12, 560, 28);
            title.ForeColor = System.Drawing.Color.White;
            title.Font = new System.Drawing.Font("Segoe UI Semibold", 14f);
            sub.SetBounds(22, 42, 580, 22);
            sub.ForeColor = System.Drawing.Color.FromArgb(220, 232, 250);
            head.Controls.AddRange(new Control[] { title, sub });

            var foot = new Panel { Dock = DockStyle.Bottom, Height = 56,
                                   BackColor = System.Drawing.Color.FromArgb(244, 246, 249) };
            var firma = new Label { Text = "PelroLia s.r.o.", ForeColor = System.Drawing.Color.Gray,
                                    AutoSize = true, Location = new System.Drawing.Point(18, 20) };
            back.SetBounds(330, 13, 88, 30); back.Text = Tr.T("setup.btn.back");
            next.SetBounds(424, 13, 88, 30); next.Text = Tr.T("setup.btn.next");
            cancel.SetBounds(518, 13, 88, 30); cancel.Text = Tr.T("setup.btn.cancel");
            foreach (Button b in new Button[] { back, next, cancel })
                b.AccessibleRole = AccessibleRole.PushButton;
            back.AccessibleName = Tr.T("setup.btn.back.acc");
            cancel.AccessibleName = Tr.T("setup.btn.cancel");
            // Show clamps the index, so back can never go below the welcome page.
            back.Click += (s, e) => Show(page - 1);
            next.Click += (s, e) => Next();
            // Closing without OK makes Start return ExitFailed.
            cancel.Click += (s, e) => Close();
            foot.Controls.AddRange(new Control[] { firma, back, next, cancel });

            // Array order fixes the page indices used by Show and Next.
            pages = new Panel[] { Welcome(), Licence(), Options(), Progress(), Done() };
            foreach (var p in pages) { p.SetBounds(0, 74, 620, 310); p.Visible = false; Controls.Add(p); }
            Controls.Add(head); Controls.Add(foot);
            // Enter presses next.
            AcceptButton = next;
            Show(0);
        }

        static Panel NewPage()
        { return new Panel { Padding = new Padding(24, 18, 24, 10), BackColor = System.Drawing.Color.White }; }

        Panel Welcome()
        {
            var p = NewPage();
            var l = new Label
            {
                Text = Tr.T("setup.welcome"),
                Location = new System.Drawing.Point(28, 18), Size = new System.Drawing.Size(564, 280)
            };
            p.Controls.Add(l);
            return p;
        }

        Panel Licence()
        {
            var p = NewPage();
            // English adds a note at y 26, so the licence box moves down: at y 62 with height 130
            // instead of y 36 with 156, both ending at y 192 above the links.
            bool en = Tr.En;
            var lead = new Label { Text = Tr.T("setup.lic.lead"),
                                   Location = new System.Drawing.Point(24, en ? 6 : 12), AutoSize = true };
            var box = new TextBox
            {
                Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                BackColor = System.Drawing.Color.White,
                Location = new System.Drawing.Point(24, en ? 62 : 36),
                Size = new System.Drawing.Size(572, en ? 130 : 156),
                Text = Installer.Licence().Replace("\r\n", "\n").Replace("\n", "\r\n"),
                Font = new System.Drawing.Font("Segoe UI", 9f)
            };
            if (en)
                p.Controls.Add(new Label { Text = Tr.T("setup.lic.czonly"),
                    Location = new System.Drawing.Point(24, 26),
                    Size = new System.Drawing.Size(572, 34), Font = new System.Drawing.Font("Segoe UI", 9f) });

            var links = new FlowLayoutPanel
            {
                Location = new System.Drawing.Point(24, 194), Size = new System.Drawing.Size(572, 22),
                FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = Padding.Empty
            };
            foreach (var item in new (string text, string key)[] {
                (Tr.T("setup.lic.web"), "licence"), (Tr.T("setup.lic.op"), "op"), (Tr.T("setup.lic.gdpr"), "gdpr") })
            {
                string key = item.key;
                var l = new LinkLabel { Text = item.text, AutoSize = true,
                                        Margin = new Padding(0, 2, 16, 0),
                                        Font = new System.Drawing.Font("Segoe UI", 9f) };
                // OpenExternal opens only keys it knows; these three are "licence", "op" and
                // "gdpr".
                l.LinkClicked += (s, e) => Program.OpenExternal(key);
                links.Controls.Add(l);
            }

            agree.Text = Tr.T("setup.lic.agree"); agree.SetBounds(24, 218, 400, 22);
            disagree.Text = Tr.T("setup.lic.disagree"); disagree.SetBounds(24, 240, 400, 22);
            // Disagree is preselected, so next starts disabled on the licence page until agree is
            // chosen.
            disagree.Checked = true;
            agree.CheckedChanged += (s, e) => next.Enabled = agree.Checked;
            p.Controls.AddRange(new Control[] { lead, box, links, agree, disagree });
            return p;
        }

        Panel Options()
        {
            var p = NewPage();
            var lead = new Label { Text = Tr.T("setup.opt.lead"),
                                   Location = new System.Drawing.Point(24, 12), AutoSize = true,
                                   Font = new System.Drawing.Font("Segoe UI Semibold", 10f) };
            modeInstall.Text = Tr.T("setup.opt.install"); modeInstall.SetBounds(24, 38, 570, 22);
            // Install is the default mode; shortcuts and autostart start from the values already
            // in the options.
            modeInstall.Checked = true;
            modeRun.Text = Tr.T("setup.opt.run"); modeRun.SetBounds(24, 60, 570, 22);
            var more = new Label { Text = Tr.T("setup.opt.more"),
                                   Location = new System.Drawing.Point(24, 98), AutoSize = true,
                                   Font = new System.Drawing.Font("Segoe UI Semibold", 10f) };
            cDesk.Text = Tr.T("setup.opt.desk"); cDesk.SetBounds(24, 122, 500, 22); cDesk.Checked = o.Desktop;
            cMenu.Text = Tr.T("setup.opt.menu"); cMenu.SetBounds(24, 144, 500, 22); cMenu.Checked = o.StartMenu;
            cAuto.Text = Tr.T("setup.opt.auto"); cAuto.SetBounds(24, 166, 500, 22); cAuto.Checked = o.Autostart;
            var where = new Label
            {
                Text = Tr.F("setup.opt.where", Program.InstallDir),
                Location = new System.Drawing.Point(24, 204), Size = new System.Drawing.Size(570, 36),
                ForeColor = System.Drawing.Color.Gray
            };
            var uac = new Label
            {
                Text = Tr.T("setup.opt.uac"),
                Location = new System.Drawing.Point(24, 240), AutoSize = true, MaximumSize = new System.Drawing.Size(570, 0),
                Font = Font
            };
            modeRun.CheckedChanged += (s, e) =>
            {
                // Run-only disables the shortcut and autostart boxes, hides the elevation note and
                // relabels next as run.
                cDesk.Enabled = cMenu.Enabled = cAuto.Enabled = !modeRun.Checked;
                uac.Visible = !modeRun.Checked;
                next.Text = next.AccessibleName =
                    modeRun.Checked ? Tr.T("setup.btn.run") : Tr.T("setup.btn.install");
            };
            p.Controls.AddRange(new Control[] { lead, modeInstall, modeRun, more, cDesk, cMenu, cAuto, where, uac });
            return p;
        }

        Panel Progress()
        {
            var p = NewPage();
            barText.SetBounds(24, 40, 570, 22); barText.Text = Tr.T("setup.prog.prep");
            bar.SetBounds(24, 68, 570, 22);
            p.Controls.AddRange(new Control[] { barText, bar });
            return p;
        }

        Panel Done()
        {
            var p = NewPage();
            doneText.SetBounds(28, 22, 560, 140);
            doneText.Text = Tr.T("setup.done.text");
            cLaunch.Text = Tr.T("setup.done.launch");
            // Launching after setup is preselected.
            cLaunch.SetBounds(28, 170, 400, 24); cLaunch.Checked = true;
            retry.Text = Tr.T("setup.btn.retry");
            retry.SetBounds(28, 204, 140, 30);
            retry.Visible = false;
            retry.AccessibleRole = AccessibleRole.PushButton;
            retry.Click += async (s, e) => await RetryService();
            p.Controls.AddRange(new Control[] { doneText, cLaunch, retry });
            doneOk = doneText.Text;
            return p;
        }

        async System.Threading.Tasks.Task RetryService()
        {
            // Both buttons stay disabled while the service install runs on a worker thread.
            retry.Enabled = next.Enabled = false;
            string before = doneText.Text;
            doneText.Text = Tr.T("setup.retry.wait");
            int kod = await System.Threading.Tasks.Task.Run(() =>
                HostService.InstallFromCode(Program.InstalledExe, true, false));
            bool ok = kod == 0;
            retry.Enabled = next.Enabled = true;
            // Code 14 goes to the stuck view with no further retry.
            if (kod == 14) { ShowStuck(); return; }
            if (ok)
            {
                retry.Visible = false;
                // Success restores the done page title, subtitle and text and relabels next as
                // finish; failure puts back the text shown before the retry.
                title.Text = Titles(4); sub.Text = Subs(4);
                doneText.Text = doneOk;
                next.Text = next.AccessibleName = Tr.T("setup.btn.finish");
            }
            else doneText.Text = before;
        }

        // Kod 14: bez opakovani, jen dokonceni.
        void ShowStuck()
        {
            title.Text = Tr.T("setup.stuck.title");
            sub.Text = Tr.T("setup.stuck.sub");
            doneText.Text = SvcState.RestartText + Tr.T("setup.stuck.more");
            retry.Visible = false;
            next.Text = Tr.T("setup.btn.finish"); next.AccessibleName = next.Text;
            next.Enabled = true;
        }

        static string DoneNoService { get { return Tr.T("setup.nosvc.text"); } }
        static string DoneOldService { get { return Tr.T("setup.oldsvc.text"); } }

        static string Titles(int i) { return Tr.T("setup.t." + i); }
        static string Subs(int i) { return Tr.T("setup.s." + i); }

        void Show(int i)
        {
            // Clamps to 0..4, so Show(-1) shows the welcome page and Show(7) the done page.
            page = Math.Max(0, Math.Min(pages.Length - 1, i));
            for (int k = 0; k < pages.Length; k++) pages[k].Visible = (k == page);
            title.Text = Titles(page); sub.Text = Subs(page);
            // Back works only on the licence and options pages; there is no way back from progress
            // or done.
            back.Enabled = page == 1 || page == 2;
            // On the licence page next follows the agree button; on every other page it is
            // enabled.
            next.Enabled = page != 1 || agree.Checked;
            next.Text = page == 2 ? (modeRun.Checked ? Tr.T("setup.btn.run") : Tr.T("setup.btn.install"))
                      : page == 4 ? Tr.T("setup.btn.finish") : Tr.T("setup.btn.next");
            // The accessible name drops trailing spaces and ">" characters from the visible text.
            next.AccessibleName = next.Text.TrimEnd(' ', '>');
            cancel.Enabled = page != 3;   // behem instalace se neda prerusit
            // Next is hidden during installation, so progress can only end through Next's own
            // code.
            next.Visible = page != 3;
        }

        async void Next()
        {
            if (page == 4) // Hotovo
            {
                // The launch runs on a worker thread; a launch error is shown, but the wizard
                // still closes with OK.
                o.Launch = cLaunch.Checked;
                Installed = true;
                if (o.Launch)
                {
                    next.Enabled = cancel.Enabled = false;
                    try { await System.Threading.Tasks.Task.Run(() => Program.LaunchInstalled(false)); }
                    catch (Exception e)
                    {
                        MessageBox.Show(Tr.F("app.err.start", e.Message), "NS Remote",
                                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                }
                DialogResult = DialogResult.OK; Close(); return;
            }
            if (page == 2) // Volby
            {
                // Choices are copied into the shared options before branching, so the caller sees
                // them in both modes.
                o.RunOnly = modeRun.Checked;
                o.Desktop = cDesk.Checked; o.StartMenu = cMenu.Checked; o.Autostart = cAuto.Checked;
                // Run-only closes with OK at once; Start then runs the portable path.
                if (o.RunOnly) { DialogResult = DialogResult.OK; Close(); return; }
                Show(3);
                try
                {
                    // Install runs off the UI thread; its progress callback marshals bar value and
                    // text back with BeginInvoke.
                    await System.Threading.Tasks.Task.Run(() =>
                        Installer.Install(self, o, (v, t) =>
                            BeginInvoke(new Action(() => { bar.Value = v; barText.Text = t; }))));
                    bool svcOk = true;
                    int svcKod = 0;
                    bool hadSvc = false;
                    // Read before the service step, so it tells whether a service existed before
                    // that step; a read error counts as none.
                    try { hadSvc = HostService.Installed; } catch { }
                    if (o.Service)
                    {
                        barText.Text = Tr.T("setup.prog.finishing");
                        svcKod = await System.Threading.Tasks.Task.Run(() =>
                            HostService.InstallFromCode(Program.InstalledExe, true, false));
                        svcOk = svcKod == 0;
                    }
                    Show(4);
                    // Code 14 shows the stuck view; other failures pick the text for a replaced or
                    // a new service and offer retry; success keeps the normal done page.
                    if (svcKod == 14) { ShowStuck(); }
                    else if (!svcOk && hadSvc)
                    {
                        // Sluzba uz byla nainstalovana predtim a jeji nova instalace selhala;
                        // pro tento pripad je vlastni text.
                        title.Text = Tr.T("setup.oldsvc.title");
                        sub.Text = Tr.T("setup.oldsvc.sub");
                        doneText.Text = DoneOldService;
                        retry.Visible = true;
                        next.Text = Tr.T("setup.btn.finishanyway");
                        next.AccessibleName = next.Text;
                    }
                    else if (!svcOk)
                    {
                        title.Text = Tr.T("setup.nosvc.title");
                        sub.Text = Tr.T("setup.nosvc.sub");
                        doneText.Text = DoneNoService;
                        retry.Visible = true;
                        next.Text = Tr.T("setup.btn.finishanyway");
                        next.AccessibleName = next.Text;
                    }
                }
                catch (NewerInstalledException ne)
                {
                    MessageBox.Show(ne.Message, "NS Remote", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Newer = true;
                    DialogResult = DialogResult.Abort; Close();
                }
                catch (Exception e)
                {
                    MessageBox.Show(Tr.F("setup.err.install", e.Message), "NS Remote",
                                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                    // Any other install error returns to the options page so the user can try
                    // again.
                    Show(2);
                }
                return;
            }
            // Welcome, licence and other pages simply advance by one.
            Show(page + 1);
        }
    }
}

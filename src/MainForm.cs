/*
 * Main window of the app: it hosts the panel page, passing the machine name in the query, and acts
 * on the JSON messages the page sends. Host commands go raw through the service pipe when
 * Program.HostPipe exists, or run in-process otherwise. Install/uninstall, support-log packing and
 * periodic status probes run on pool threads and come back to the UI thread through BeginInvoke or
 * await before replying with Post. lastSvc is shared by PostSvc and the watch timer so unchanged
 * service status is not re-sent. A user close hides the window to the tray unless Program.Exiting
 * is set, which the portable-mode confirmations can do.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TeltaRio
{
    internal sealed class MainForm : WebForm
    {
        /// <summary>
        /// Set on the UI thread before the log task starts and cleared on the UI thread after it
        /// ends, so a second "supportlogs" message arriving meanwhile is ignored.
        /// </summary>
        private bool logsBusy;
        /// <summary>
        /// Last service-status JSON that was posted; PostSvc and the watch timer compare against it
        /// and skip identical status.
        /// </summary>
        string lastSvc;
        /// <summary>
        /// Created on the first "hostsvc?" request by StartSvcWatch; stays null until then.
        /// </summary>
        System.Windows.Forms.Timer svcTimer;

        /// <summary>
        /// Uri.EscapeDataString keeps the query valid, e.g. machine "PC 1" gives "?pcname=PC%201";
        /// the ?? "" guards against a null name.
        /// </summary>
        public MainForm()
            : base("?pcname=" + Uri.EscapeDataString(Environment.MachineName ?? ""))
        {
            Text = "NS Remote";
            Size = new Size(1180, 780);
            MinimumSize = new Size(560, 420);
            BackColor = Color.FromArgb(244, 246, 248);
            RestorePlace("main", null);
            FitWorkArea();
            // When starting minimized, the window is minimized here and then hidden in OnShown,
            // leaving only the tray.
            if (Program.StartMinimized) WindowState = FormWindowState.Minimized;
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            if (Program.StartMinimized)
                BeginInvoke(new Action(() => { Hide(); WindowState = FormWindowState.Normal; }));
            else
            {
                // panel vpředu
                TopMost = true;
                // Turning TopMost on and straight off again brings the window above other windows
                // without leaving it always on top.
                TopMost = false;
                Activate();
            }
        }

        // druhé spuštění (nebo „Otevřít“ v zásobníku): ukaž panel vpředu
        internal void ShowPanel()
        {
            Show();
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            TopMost = true;
            TopMost = false;
            Activate();
        }

        protected override void Ready()
        {
            AiBridge.StartIfConfigured();
            Program.NotifySessions();
            Program.ReopenAfterUpdate();
        }

        protected override void OnMessage(string json)
        {
            // AiBridge sees every message first; if it reports it handled the message, no other
            // branch runs.
            if (AiBridge.FromPanel(this, json)) return;
            // Cheap prefix checks on the raw text pick the branch before any parsing;
            // "supportlogs" must be tested before the broader "host" prefix.
            if (json.StartsWith("{\"t\":\"supportlogs\"", StringComparison.Ordinal)) { SaveSupportLogs(); return; }
            if (json.StartsWith("{\"t\":\"host"))
            {
                // Parse limit 4 << 20 is 4,194,304. A null result leaves t as "" and acc as 0, so
                // no case below matches.
                Dictionary<string, object> o = Parse(json, 4 << 20);
                string t = o != null && o.TryGetValue("t", out var tv) ? tv as string : "";
                // Any numeric JSON value is converted to long; a missing or null "acc" gives 0.
                long acc = o != null && o.TryGetValue("acc", out var av) && av != null ? Convert.ToInt64(av) : 0;
                if (t == "hostsvc")
                {
                    string act = o.TryGetValue("action", out var av0) ? av0 as string : "";
                    // Installing or uninstalling can block, so it runs on a pool thread and posts
                    // back through BeginInvoke.
                    Task.Run(() =>
                    {
                        // Any action other than "uninstall" is skipped when the installed service
                        // is already current and the pipe is connected; the reply then carries
                        // action "current".
                        if (act != "uninstall" && SvcCurrent())
                        {
                            BeginInvoke(new Action(() => { Post("{\"t\":\"hostsvcdone\",\"ok\":true,\"action\":\"current\"}"); PostSvc(true); }));
                            return;
                        }
                        // Uninstall maps true/false to 0/1, so for both actions only code 0 counts
                        // as success; code 14 adds "stuck":true to the reply.
                        int code = act == "uninstall" ? (HostService.UninstallService(true) ? 0 : 1)
                            : HostService.InstallFromCode(System.Reflection.Assembly.GetExecutingAssembly().Location, true, false);
                        bool ok = code == 0;
                        BeginInvoke(new Action(() =>
                        {
                            // After a successful install with no pipe yet, the app switches over
                            // to the service.
                            if (ok && act != "uninstall" && Program.HostPipe == null) Program.SwitchToService();
                            Post("{\"t\":\"hostsvcdone\",\"ok\":" + (ok ? "true" : "false") + ",\"action\":" + Js(act) + (code == 14 ? ",\"stuck\":true" : "") + "}");
                            PostSvc(true);
                        }));
                    });
                    return;
                }
                // An explicit status query always gets an answer (force) and also starts the 15 s
                // watch, once.
                if (t == "hostsvc?") { PostSvc(true); StartSvcWatch(); return; }
                // se službou jdou příkazy přes rouru; bez spojení hlásí panel výpadek služby
                if (Program.HostPipe != null)
                {
                    if (t == "hoststate?" && !Program.HostPipe.Connected)
                    {
                        Post("{\"t\":\"hoststate\",\"service\":true,\"svcdown\":true}");
                        return;
                    }
                    Program.HostPipe.Send(json);
                    return;
                }
                // Without the service the host agent runs in-process; unknown "t" values are
                // ignored.
                switch (t)
                {
                    case "hoststate?": Post(HostUI.StateJson()); return;
                    // Enabled only when "on" is a JSON boolean true; a missing key or any other
                    // type disables.
                    case "hostcfg": HostAgent.I.SetEnabled(o.TryGetValue("on", out var bv) && bv is bool b && b); return;
                    case "hostnewpw": HostAgent.I.NewPassword(); return;
                    case "hostrevoke": HostAgent.I.Revoke(acc); return;
                    case "hostend": HostAgent.I.EndSession(); return;
                    case "hostreport": HostAgent.I.Report(); return;
                    case "hostaccess": HostUI.ShowAccess(); return;
                    // The task is discarded on purpose: ClaimAsync catches and logs its own
                    // exceptions.
                    case "hostclaim?": _ = ClaimAsync(acc, o); return;
                }
                return;
            }
            if (json.StartsWith("{\"t\":\"openb\""))
            {
                Dictionary<string, object> o = Parse(json, 4 << 20);
                // Returns null for a missing key or a non-string value.
                string S(string k) => o != null && o.TryGetValue(k, out var v) ? v as string : null;
                // The broker id must be exactly 9 characters; mode becomes "paired" or else
                // "password", and a missing pw becomes "".
                string bid = S("id"); if (bid == null || bid.Length != 9) return;
                Program.OpenBroker(bid, S("name"), S("mode") == "paired" ? "paired" : "password", S("pw") ?? "");
                return;
            }
            if (json.StartsWith("{\"t\":\"open\""))
            {
                Dictionary<string, object> o = Parse(json, 4 << 20);
                // Needs a string "id"; "name" is optional and becomes null when absent or not a
                // string.
                if (o != null && o.TryGetValue("id", out var v))
                {
                    string id = v as string;
                    if (id != null)
                        Program.OpenSession(id, o.TryGetValue("name", out var nv) ? nv as string : null);
                }
            }
        }

        async Task ClaimAsync(long acc, Dictionary<string, object> o)
        {
            try
            {
                Dictionary<string, object> r = await HostAgent.I.Claim(acc, o);
                // A null result posts nothing; a result with an "err" key is sent as
                // "hostclaimerr". Exceptions are only logged, so the panel gets no reply then.
                if (r != null) { r["t"] = r.ContainsKey("err") ? "hostclaimerr" : "hostclaim"; Post(Js(r)); }
            }
            catch (Exception ex) { HostAgent.Log("prirazeni: " + ex.Message); }
        }

        // ----- logy pro podporu -----

        void SaveSupportLogs()
        {
            if (logsBusy) return;
            logsBusy = true;
            Task.Run(() =>
            {
                string reply;
                try
                {
                    var files = new List<KeyValuePair<string, string>>();
                    var info = new StringBuilder();
                    info.AppendLine("NS Remote " + Updater.Current + (Program.Portable ? " (jen spustit)" : ""));
                    info.AppendLine("Windows " + WinVersion() + (Environment.Is64BitOperatingSystem ? " x64" : ""));
                    info.AppendLine("Uloženo " + DateTime.Now.ToString("s"));
                    bool svcInstalled = false, svcRunning = false;
                    // Query failures are swallowed, leaving both flags false so info.txt still
                    // gets written.
                    try { svcInstalled = HostService.Installed; svcRunning = svcInstalled && HostService.Running; } catch {}
                    info.AppendLine("Služba: " + (svcInstalled ? "nainstalovaná" : "není")
                        + (svcInstalled ? (svcRunning ? ", běží" : ", neběží") : "")
                        + ", verze " + (HostService.InstalledVersion?.ToString() ?? "-"));
                    try { info.AppendLine("Stav ve Windows: " + SvcState.Describe(HostService.Probe())); } catch {}

                    // Current and rotated panel logs are read from InstallDir; a missing file
                    // returns null and is left out of the zip.
                    foreach (string n in new[] { "host.log", "host.log.1" })
                    {
                        string s = ReadShared(Path.Combine(Program.InstallDir, n));
                        if (s != null) files.Add(new KeyValuePair<string, string>("panel/" + n, s));
                    }
                    // průběh instalátoru (v %TEMP%)
                    string setup = ReadShared(Path.Combine(Path.GetTempPath(), SetupGate.LogName));
                    if (setup != null) files.Add(new KeyValuePair<string, string>("instalace/" + SetupGate.LogName, setup));

                    // Logy služby (pod session 0) si přečte služba sama a vrátí je přes rouru.
                    bool svcLogs = false, svcSession = false;
                    // A null reply is treated like no answer and leaves svcLogs false.
                    string svcReply = Program.RequestServiceLogs(15000);
                    if (svcReply != null)
                    {
                        // MaxJsonLength is raised above the serializer's default of 2,097,152
                        // characters because log bodies can be long.
                        Dictionary<string, object> r = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, object>>(svcReply);
                        if (r != null && r.TryGetValue("files", out var fv) && fv is Dictionary<string, object> sf)
                        {
                            svcLogs = true;   // spojení a platná odpověď = logy služby jsou v balíku, i kdyby všechny bez dat
                            // Only names listed in SupportLogs.ServiceFiles with string bodies are
                            // taken, and each body is redacted again here.
                            foreach (KeyValuePair<string, object> kv in sf)
                                if (Array.IndexOf(SupportLogs.ServiceFiles, kv.Key) >= 0 && kv.Value is string body)
                                    files.Add(new KeyValuePair<string, string>("sluzba/" + kv.Key, SupportLogs.Redact(body)));
                        }
                        else if (r != null && r.TryGetValue("err", out var ev) && ev as string == "busy")
                            info.AppendLine("Logy služby: požadavek příliš brzy po předchozím, zkuste to za 10 s.");
                        else if (r != null && r.TryGetValue("err", out var pv) && pv as string == "session")
                        {
                            svcSession = true;
                            info.AppendLine("Logy služby: během připojení technika se neukládají (ochrana osobních údajů), uložte je po skončení připojení.");
                        }
                    }
                    if (!svcSession)
                        info.AppendLine("Logy služby (ProgramData): " + (svcLogs
                            ? "přiloženy (zredigované pomocníkem služby)"
                            : "nejde přečíst – služba neběží, aplikace se s ní nespojila, nebo je starší verze"));

                    // info.txt is inserted last but placed first in the archive, after all status
                    // lines have been appended.
                    files.Insert(0, new KeyValuePair<string, string>("info.txt", info.ToString()));

                    byte[] zip = SupportLogs.Zip(files);
                    string name = SupportLogs.ZipName(Environment.MachineName, DateTime.Now);
                    // bez přepisu: existující soubor zůstane
                    string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), name);
                    // CreateNew throws if a file with that name already exists; the catch below
                    // then reports ok:false.
                    using (var f = new FileStream(path, FileMode.CreateNew, FileAccess.Write))
                        f.Write(zip, 0, zip.Length);
                    HostAgent.Log("logy pro podporu ulozeny na plochu: " + name + " (" + files.Count + " souboru)");
                    // "svc" is true, the string "session", or false, matching the three outcomes
                    // above.
                    reply = "{\"t\":\"supportlogsdone\",\"ok\":true,\"name\":" + Js(name) + ",\"svc\":" + (svcLogs ? "true" : svcSession ? "\"session\"" : "false") + "}";
                }
                catch (Exception ex)
                {
                    HostAgent.Log("logy pro podporu: " + ex.Message);
                    reply = "{\"t\":\"supportlogsdone\",\"ok\":false,\"err\":" + Js(Tr.F("app.logs.err", ex.Message)) + "}";
                }
                // Runs on the UI thread on both paths, so logsBusy is always cleared and exactly
                // one reply is posted.
                BeginInvoke(new Action(() => { logsBusy = false; Post(reply); }));
            });
        }

        // Skutečná verze Windows z registru.
        static string WinVersion()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string product = k?.GetValue("ProductName") as string;
                    string disp = (k?.GetValue("DisplayVersion") ?? k?.GetValue("ReleaseId")) as string;
                    string build = k?.GetValue("CurrentBuild") as string;
                    object ubr = k?.GetValue("UBR");
                    if (!string.IsNullOrEmpty(product))
                    {
                        // ProductName na Windows 11 zůstává „Windows 10“
                        if (int.TryParse(build, out int b) && b >= 22000 && product.StartsWith("Windows 10", StringComparison.Ordinal))
                            product = "Windows 11" + product.Substring(10);
                        return product + (string.IsNullOrEmpty(disp) ? "" : " " + disp)
                            + (build == null ? "" : " (build " + build + (ubr is int u ? "." + u : "") + ")");
                    }
                }
            }
            catch {}
            // Used when the key or ProductName is missing or any registry read throws.
            return Environment.OSVersion.VersionString;
        }

        // sdílené čtení i s mazáním (log se zrovna může zapisovat nebo rotovat); bere se jen konec (~1,5 MB)
        static string ReadShared(string p)
        {
            try
            {
                // Null means "no file" and the caller skips it; a read error instead returns a
                // placeholder text that still goes into the zip.
                if (!File.Exists(p)) return null;
                using (var f = new FileStream(p, FileMode.Open, FileAccess.Read,
                    FileShare.ReadWrite | FileShare.Delete))
                {
                    var ms = new MemoryStream();
                    f.CopyTo(ms);
                    // The whole file is copied, then only its last SupportLogs.MaxPerFile bytes
                    // are kept and redacted.
                    return SupportLogs.Redact(SupportLogs.Tail(ms.ToArray(), SupportLogs.MaxPerFile));
                }
            }
            catch (Exception e) { return "(nejde přečíst: " + e.Message + ")"; }
        }

        /// <summary>
        /// "running" and "update" are true only for an installed service; "update" means the
        /// installed version is older than the running app.
        /// </summary>
        static string SvcJson()
        {
            Version sv = HostService.InstalledVersion;
            bool installed = HostService.Installed;
            return "{\"t\":\"hostsvc\",\"installed\":" + (installed ? "true" : "false") +
                   ",\"running\":" + (installed && HostService.Running ? "true" : "false") +
                   ",\"update\":" + (installed && sv != null && sv < Updater.Current ? "true" : "false") +
                   (SvcState.Stuck(HostService.Probe()) ? ",\"stuck\":true" : "") + "}";
        }
        void PostSvc(bool force = false)
        {
            string j = SvcJson();
            // force bypasses the duplicate check for explicit requests and after
            // install/uninstall.
            if (!force && j == lastSvc) return;
            lastSvc = j; Post(j);
        }
        void StartSvcWatch()
        {
            // Later "hostsvc?" requests do not create a second timer.
            if (svcTimer != null) return;
            svcTimer = new System.Windows.Forms.Timer { Interval = 15000 };
            // SvcJson (Probe) běží mimo UI vlákno, aby nezablokovalo panel
            bool busy = false;
            // The busy flag stops ticks from overlapping when Probe takes longer than 15 s; after
            // the await the code runs on the UI thread again, so lastSvc and Post are touched
            // there, and a failed probe is ignored until the next tick.
            svcTimer.Tick += async (s, e) => { if (busy) return; busy = true;
                try { string j = await Task.Run(() => SvcJson()); if (j != lastSvc) { lastSvc = j; Post(j); } }
                catch {} finally { busy = false; } };
            svcTimer.Start();
        }

        static bool SvcCurrent()
        {
            Version sv = HostService.InstalledVersion;
            // All conditions must hold; an installed version equal to or newer than
            // Updater.Current counts as current.
            return HostService.Installed && HostService.Running && sv != null && sv >= Updater.Current
                && Program.HostPipe != null && Program.HostPipe.Connected;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // In portable mode a user close really quits: it asks for confirmation (default No)
            // while sessions are open, then tries to pause service access and asks again if that
            // fails; each No cancels the close.
            if (!Program.Exiting && e.CloseReason == CloseReason.UserClosing && Program.Portable)
            {
                if (Program.Sessions.Count > 0 && MessageBox.Show(this,
                    Tr.F("app.quit.portable", Program.Sessions.Count), "NS Remote",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                { e.Cancel = true; return; }
                if (Program.HostPipe != null && !Program.PauseServiceAccess() && MessageBox.Show(this,
                    QuitText.PauseFailed(HostService.InstalledVersion, false), "NS Remote",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                { e.Cancel = true; return; }
                Program.Exiting = true;
            }
            // Reached for a non-portable user close, which only hides the window to the tray.
            if (!Program.Exiting && e.CloseReason == CloseReason.UserClosing)
            {
                // zavření křížkem jen schová panel do zásobníku
                e.Cancel = true;
                SavePlace();
                Hide();
                Program.TrayHint();
                return;
            }
            // Any other close reason, or an exit confirmed above, closes the window and every
            // session window.
            Program.Exiting = true;
            base.OnFormClosing(e);
            // Iterates over a copy, so the loop is unaffected if closing a session changes
            // Program.Sessions.
            foreach (var f in Program.Sessions.ToList()) f.Close();
        }
    }
}

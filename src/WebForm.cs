/*
 * Hosts a local HTML page from the install folder's web directory in a WebView2 control inside a
 * WinForms window, and connects that page to the host through JSON web messages. One WebView2
 * environment is created once and shared by every window, and each window's page is only
 * initialized after the form loads. The page asks for data, such as host info, saved computers,
 * account, language, update and login, through fixed message shapes; anything not handled here
 * goes to the subclass's OnMessage. Window position is restored from and saved to a shared text
 * file under a caller-chosen key. DarkTitle keeps the title bar in step with the Windows app
 * theme.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TeltaRio
{
    // zakladni okno, ktere misto HTML pouziva WebView2. Stranky zustavaji obycejny
    // HTML/JS kod ve web/ , meni se tedy jen to, jak se otviraji. Spojeni s hostitelem
    // zustava v C#, sem se dostava pres zpravy z webu.
    internal abstract class WebForm : Form
    {
        /// <summary>
        /// subclasses work with this control directly; Post talks to the page through it once
        /// InitAsync has created CoreWebView2.
        /// </summary>
        protected readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        /// <summary>
        /// appended to the page URL as is, so a non-empty value must carry its own "?": "?view=a"
        /// gives "index.html?view=a&amp;lang=xx", while an empty one gives "index.html?lang=xx".
        /// </summary>
        private readonly string query;
        /// <summary>
        /// cached task from the first Env call, reused by every later window.
        /// </summary>
        private static Task<CoreWebView2Environment> env;

        protected WebForm(string query)
        {
            this.query = query;
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }   // ikona je jen detail, bez ni se okno otevre stejne

            StartPosition = FormStartPosition.CenterScreen;

            Controls.Add(web);
            // the WebView2 starts only once the form loads, so a Post before that finds
            // CoreWebView2 null and is dropped.
            Load += async (s, e) => await InitAsync();
        }

        /// <summary>
        /// each line is "key|value", split at the first '|', so the value keeps its own separators;
        /// lines with no '|' or starting with one are skipped, a repeated key keeps its last value,
        /// and an unreadable file gives an empty map.
        /// </summary>
        static Dictionary<string, string> ReadPlaces()
        {
            var d = new Dictionary<string, string>();
            try { foreach (var l in File.ReadAllLines(PlaceFile)) { var i = l.IndexOf('|'); if (i > 0) d[l.Substring(0, i)] = l.Substring(i + 1); } }
            catch { }
            return d;
        }

        protected void RestorePlace(string key, string fallback = null)
        {
            // '|' and line breaks would break the one-entry-per-line file format, so they are
            // stripped or replaced; a null key becomes empty, and SavePlace then never writes.
            placeKey = (key ?? "").Replace("|", "_").Replace("\r", "").Replace("\n", "");
            placeFallback = fallback;
            var a = ReadPlaces();
            string v;
            // the exact key wins, and the fallback entry is used only when the key has none; with
            // neither, the default placement stays.
            if (!a.TryGetValue(placeKey, out v) && !(fallback != null && a.TryGetValue(fallback, out v))) return;
            var p = v.Split('|');
            int x, y, w, h;
            // the stored value is x|y|w|h|maximized, and anything shorter or non-numeric leaves
            // the window where it would open anyway.
            if (p.Length < 5 || !int.TryParse(p[0], out x) || !int.TryParse(p[1], out y) || !int.TryParse(p[2], out w) || !int.TryParse(p[3], out h))
                return;
            // a saved size smaller than MinimumSize is enlarged, for example 300x200 with a
            // 400x300 minimum becomes 400x300.
            var r = new Rectangle(x, y, Math.Max(w, MinimumSize.Width), Math.Max(h, MinimumSize.Height));
            // at least 120x80 pixels of the rectangle must lie in the working area of some current
            // screen.
            if (!Screen.AllScreens.Any(s => { var i = Rectangle.Intersect(s.WorkingArea, r); return i.Width >= 120 && i.Height >= 80; }))
                return;   // monitor tam uz neni (odpojeny notebook) a okno by odeslo mimo
            StartPosition = FormStartPosition.Manual;
            Bounds = r;
            // Bounds are set first, so un-maximizing returns to the saved rectangle.
            if (p[4] == "1") WindowState = FormWindowState.Maximized;
        }

        // okno nesmi byt vetsi nez pracovni plocha monitoru, na kterem se zobrazi
        protected void FitWorkArea()
        {
            if (WindowState != FormWindowState.Normal) return;   // maximalizovane okno vypocet ignoruje
            // obnovene okno zustava na svem monitoru, jinak se bere monitor pod mysi
            var manual = StartPosition == FormStartPosition.Manual;
            // a manually placed window keeps the screen under its own bounds; otherwise it is
            // centered, and the screen under the cursor is used.
            var wa = (manual ? Screen.FromRectangle(Bounds) : Screen.FromPoint(Cursor.Position)).WorkingArea;
            var w = Math.Min(Width, wa.Width);
            var h = Math.Min(Height, wa.Height);
            // centered windows only shrink; centering itself is left to StartPosition.
            if (!manual) { Size = new Size(w, h); return; }
            // shrinks and then shifts the window inside the work area; for a 0,0 1920x1040 area
            // and a 600 wide window at Left 1800, x becomes max(0, min(1800, 1320)) = 1320.
            Bounds = new Rectangle(
                Math.Max(wa.Left, Math.Min(Left, wa.Right - w)),
                Math.Max(wa.Top, Math.Min(Top, wa.Bottom - h)),
                w, h);
        }

        // u maximalizovaneho okna se uklada obnovena poloha, jinak by si
        // Bounds pamatovaly cely monitor
        protected virtual (Rectangle, bool) PlaceToSave()
        {
            // a minimized window also saves RestoreBounds with the flag false, so it reopens
            // normal.
            return (WindowState == FormWindowState.Normal ? Bounds : RestoreBounds,
                    WindowState == FormWindowState.Maximized);
        }

        protected void SavePlace()
        {
            // nothing is saved until RestorePlace has set a key, and a form hosted as a child
            // control is skipped.
            if (string.IsNullOrEmpty(placeKey) || !TopLevel) return;
            try
            {
                var (r, max) = PlaceToSave();
                // rectangles under 100 pixels on a side are not stored.
                if (r.Width < 100 || r.Height < 100) return;
                // the file is re-read right before writing so entries saved by other windows are
                // kept.
                var all = ReadPlaces();
                all[placeKey] = r.X + "|" + r.Y + "|" + r.Width + "|" + r.Height + "|" + (max ? "1" : "0");
                // the fallback entry follows the latest placement, so a key with no entry of its
                // own opens where this window closed.
                if (placeFallback != null) all[placeFallback] = all[placeKey];
                Directory.CreateDirectory(Program.InstallDir);
                File.WriteAllLines(PlaceFile, all.Select(kv => kv.Key + "|" + kv.Value));
            }
            catch { }
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // base runs first so FormClosing handlers can set Cancel before the decision to save.
            base.OnFormClosing(e);
            // jen kdyz se zavirani vazne provede
            if (!e.Cancel) SavePlace();
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // runs on every handle creation, so a recreated handle gets the theme again.
            DarkTitle.Attach(this);
        }

        // sdilene prostredi pro vsechna okna: kazde okno ma vlastni WebView2, prostredi je jedno
        static Task<CoreWebView2Environment> Env()
        {
            // later calls return the same task, even if it is still pending.
            if (env != null) return env;
            // in portable mode the native loader is looked for in the install folder.
            if (Program.Portable)
            {
                // DLL WebView2 se nacita z instalacni slozky
                CoreWebView2Environment.SetLoaderDllFolderPath(Program.InstallDir);
            }
            else
            {
                // DLL se hleda podle umisteni sestavy; kdyz uz je nactena, hodi to vyjimku
                try
                {
                    // otherwise the folder of the managed WebView2 assembly is used when it has a
                    // location.
                    var dir = Path.GetDirectoryName(typeof(CoreWebView2Environment).Assembly.Location);
                    if (!string.IsNullOrEmpty(dir)) CoreWebView2Environment.SetLoaderDllFolderPath(dir);
                }
                catch (InvalidOperationException) { }
            }
            // browser data lives in the wv2 folder under the install folder, and the autoplay
            // switch lets media play without a click.
            return env = CoreWebView2Environment.CreateAsync(userDataFolder:
                Path.Combine(Program.InstallDir, "wv2"),
                options: new CoreWebView2EnvironmentOptions(
                    "--autoplay-policy=no-user-gesture-required" + DebugArgs() + TestArgs()));
        }

        static readonly string PlaceFile = Path.Combine(Program.InstallDir, "windows.txt");

        static string TestArgs()
        {
            return "";
        }
        static string DebugArgs()
        {
            return "";
        }

        /// <summary>
        /// the only page treated as our own by the navigation and message checks.
        /// </summary>
        static readonly string PagePath = Path.Combine(Program.InstallDir, "web", "index.html");

        /// <summary>
        /// both are set by RestorePlace and read by SavePlace.
        /// </summary>
        string placeKey, placeFallback;
        /// <summary>
        /// non-null only while a login started by OidcBegin is in progress.
        /// </summary>
        OidcLoopback oidc;

        async Task InitAsync()
        {
            try { await web.EnsureCoreWebView2Async(await Env()); }
            catch (WebView2RuntimeNotFoundException)
            {
                // without the runtime the user may open the download page, and the whole app exits
                // whatever the answer.
                if (MessageBox.Show(Tr.T("app.webview2"), "NS Remote",
                        MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes)
                    System.Diagnostics.Process.Start("https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                Program.ExitAll();
                return;
            }
            var wv = web.CoreWebView2;
            wv.Settings.AreBrowserAcceleratorKeysEnabled = false;   // klavesy prohlizece (F5 apod.) vypnute
            wv.Settings.AreDefaultContextMenusEnabled = false;   // prave kliknuti nedela z panelu prohlizec
            wv.Settings.IsStatusBarEnabled = false;                 // adresa odkazu dole se nezobrazuje
            wv.Settings.IsZoomControlEnabled = false;
            wv.Settings.AreDevToolsEnabled = false;
            // the user agent gets the current app version mark; if that fails the default agent
            // stays.
            try { wv.Settings.UserAgent = AppMark.Mark(wv.Settings.UserAgent, Updater.Current); }
            catch { }
            // only clipboard read is granted here; other permission kinds keep WebView2's default
            // handling.
            wv.PermissionRequested += (s, e) => {
                if (e.PermissionKind == CoreWebView2PermissionKind.ClipboardRead)
                    e.State = CoreWebView2PermissionState.Allow;
            };
            // pop-ups and new windows are suppressed.
            wv.NewWindowRequested += (s, e) => e.Handled = true;   // vzdy jen na panelu
            wv.NavigationStarting += (s, e) => {
                // only our own page and blob: URLs may load, and everything else is cancelled and
                // logged.
                if (WebSource.IsOurPage(e.Uri, PagePath) || (e.Uri ?? "").StartsWith("blob:", StringComparison.OrdinalIgnoreCase)) return;
                // Všechno ostatní blokováno.
                e.Cancel = true;
                HostAgent.Log("WebView2: navigace mimo panel zablokovana: " + WebSource.Safe(e.Uri));
            };
            // zpravy se prijimaji jen od vlastni stranky panelu
            wv.WebMessageReceived += (s, e) => {
                string src = null;
                // reading Source can throw, and a null source then fails the check below.
                try { src = e.Source; } catch { }
                if (!WebSource.IsOurPage(src, PagePath)) { HostAgent.Log("WebView2: zprava z ciziho zdroje zahozena: " + WebSource.Safe(src)); return; }
                // many messages are matched as exact JSON text, so the page must send them with
                // exactly these fields in this order; those matched by prefix read their fields
                // through Field.
                string m = e.WebMessageAsJson;
                if (m == "{\"t\":\"hostinfo?\"}") { PostInfo(); return; }
                if (m.StartsWith("{\"t\":\"openlink\"")) { Program.OpenExternal(Field(m, "k")); return; }
                if (m == "{\"t\":\"oidcbegin\"}") { OidcBegin(); return; }
                // oidcopen se otevre jen pri probihajicim prihlaseni a jen na adresu brokeru
                if (m.StartsWith("{\"t\":\"oidcopen\"")) { var u = Field(m, "url"); if (oidc != null && OidcLoopback.IsBrokerGoUrl(u)) Program.OpenBrowser(u); else HostAgent.Log("oidc: adresa mimo broker zahozena: " + WebSource.Safe(u)); return; }
                if (m == "{\"t\":\"oidcend\"}") { oidc?.Cancel(); oidc = null; return; }
                if (m == "{\"t\":\"notices?\"}") { Post("{\"t\":\"notices\",\"text\":" + Js(Notices()) + "}"); return; }
                // the update runs through BeginInvoke on the UI thread, after this handler
                // returns, and a non-null result text is posted back.
                if (m == "{\"t\":\"appupdate\"}")
                {
                    BeginInvoke(new Action(async () => {
                        var r = await Updater.UpdateNow();
                        if (r != null) Post("{\"t\":\"appupdres\",\"msg\":" + Js(r) + "}");
                    }));
                    return;
                }
                // an unrecognized language gives null from Tr.Norm and is ignored; a failed send
                // to the host pipe is also ignored.
                if (m.StartsWith("{\"t\":\"setlang\"")) { var l = Tr.Norm(Field(m, "lang")); if (l != null) { Tr.Set(l, true); try { Program.HostPipe?.Send("{\"t\":\"hostlang\",\"lang\":\"" + l + "\"}"); } catch { } } return; }
                if (m == "{\"t\":\"loadpcs\"}") { Post("{\"t\":\"pcs\",\"data\":" + Js(Store.Load("computers", "[]")) + "}"); return; }
                if (m.StartsWith("{\"t\":\"savepcs\"")) { var d = Field(m, "data"); if (d != null) { try { Store.Save(d, "computers"); } catch (Exception ex) { MessageBox.Show(this, Tr.F("host.err.file.save", ex.Message), "NS Remote", MessageBoxButtons.OK, MessageBoxIcon.Warning); } } return; }
                // the account is loaded from Store only while Program.Account is null, and later
                // reads use the cached value.
                if (m == "{\"t\":\"loadacct\"}") { Post("{\"t\":\"acct\",\"data\":" + Js(Program.Account ?? (Program.Account = Store.Load("account", ""))) + "}"); return; }
                // the in-memory account and AccountChanged are updated even when saving to disk
                // fails and shows a warning.
                if (m.StartsWith("{\"t\":\"saveacct\"")) { var d = Field(m, "data"); if (d != null) { Program.Account = d; try { Store.Save(d, "account"); } catch (Exception ex) { MessageBox.Show(this, Tr.F("host.err.file.save", ex.Message), "NS Remote", MessageBoxButtons.OK, MessageBoxIcon.Warning); } Program.AccountChanged(this, d); } return; }
                // any message not matched above goes to the subclass unchanged.
                OnMessage(m);
            };
            // runs after every completed navigation, so Ready can run again if the page reloads.
            wv.NavigationCompleted += (s, e) => { PostInfo(); Ready(); };
            // jazyk se predava v URL
            wv.Navigate(new Uri(PagePath).AbsoluteUri + query + (string.IsNullOrEmpty(query) ? "?" : "&") + "lang=" + Tr.Lang);
        }

        protected abstract void OnMessage(string json);
        protected virtual void Ready() { }

        /// <summary>
        /// the notices text comes from an embedded resource, and when it is missing or unreadable
        /// the translated error text is returned.
        /// </summary>
        internal static string Notices()
        {
            try
            {
                using (var s = System.Reflection.Assembly.GetExecutingAssembly()
                           .GetManifestResourceStream("THIRD-PARTY-NOTICES.txt"))
                    if (s != null) using (var r = new StreamReader(s, Encoding.UTF8)) return r.ReadToEnd();
            }
            catch { }
            return Tr.T("app.notices.err");
        }
        internal void Post(string json)
        {
            // dropped silently before initialization or after the control is gone.
            try { web.CoreWebView2?.PostWebMessageAsJson(json); } catch { }
        }

        // prihlaseni pres OIDC s navratem na lokalni loopback
        void OidcBegin()
        {
            // only one login at a time: starting again cancels the previous loopback.
            oidc?.Cancel(); oidc = null;
            OidcLoopback lb;
            // if the loopback cannot be opened, the page gets an oidcret with an empty URL.
            try { lb = new OidcLoopback(); } catch (Exception e)
            { HostAgent.Log("oidc: loopback nejde otevrit: " + e.Message); Post("{\"t\":\"oidcret\",\"url\":\"\"}"); return; }
            oidc = lb;
            // Done may fire off the UI thread, so the reply is marshalled with BeginInvoke; if the
            // form is already gone the exception is swallowed.
            lb.Done += (handle, err) => { try { BeginInvoke(new Action(() => {
                // nuluje se jen, kdyz mezitim nezacalo jine prihlaseni
                if (oidc == lb) oidc = null;
                if (handle != null) Post("{\"t\":\"oidcdone\",\"handle\":" + Js(handle) + "}");
                else Post("{\"t\":\"oidcerr\",\"e\":" + Js(err ?? "oidc_failed") + "}");
                // po prihlaseni v prohlizeci se okno vrati do popredi
                if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
                // switching TopMost on and off brings the window above the browser used for the
                // login.
                TopMost = true; TopMost = false; Activate();
            })); } catch { } };
            // the listener starts before the page receives the return URL.
            lb.Start();
            Post("{\"t\":\"oidcret\",\"url\":" + Js(lb.ReturnUrl) + "}");
        }

        internal void FocusWeb() { try { ActiveControl = web; web.Focus(); } catch { } }

        void PostInfo()
        {
            // reports whether the key hook is active, portable mode, the current version and any
            // available version, with null when there is none.
            Post("{\"t\":\"hostinfo\",\"hook\":" + (Program.Keys != null && Program.Keys.Active ? "true" : "false") +
                 ",\"portable\":" + (Program.Portable ? "true" : "false") +
                 ",\"ver\":\"" + Updater.Current + "\",\"upd\":" +
                 (Updater.AvailableVer == null ? "null" : "\"" + Updater.AvailableVer + "\"") + "}");
        }

        /// <summary>
        /// invalid JSON gives null; the default limit 4 &lt;&lt; 20 is 4194304 characters.
        /// </summary>
        protected internal static Dictionary<string, object> Parse(string json, int max = 4 << 20)
        { try { var j = new JavaScriptSerializer { MaxJsonLength = max }; return j.Deserialize<Dictionary<string, object>>(json); } catch { return null; } }
        protected static string Field(string json, string field)
        {
            var d = Parse(json); object v;
            // a missing field or a non-string value both give null.
            return d != null && d.TryGetValue(field, out v) ? v as string : null;
        }
        /// <summary>
        /// serializes any value to JSON text, used here to quote strings placed into replies.
        /// </summary>
        internal static string Js(object s) { return new JavaScriptSerializer { MaxJsonLength = 4 << 20 }.Serialize(s); }
    }

    // titulkovy pruh podle tmaveho/svetleho rezimu aplikaci ve Windows
    static class DarkTitle
    {
        const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
        const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;   // pred 20H1
        const uint SWP_NOSIZE = 1, SWP_NOMOVE = 2, SWP_NOZORDER = 4, SWP_NOACTIVATE = 0x10, SWP_FRAMECHANGED = 0x20;
        const uint RDW_INVALIDATE = 0x1, RDW_UPDATENOW = 0x100, RDW_FRAME = 0x400;
        [System.Runtime.InteropServices.DllImport("dwmapi.dll")]
        static extern int DwmSetWindowAttribute(IntPtr hwnd, int attr, ref int value, int size);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetWindowPos(IntPtr hwnd, IntPtr after, int x, int y, int cx, int cy, uint flags);
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool RedrawWindow(IntPtr hwnd, IntPtr rect, IntPtr rgn, uint flags);

        /// <summary>
        /// dark means AppsUseLightTheme is exactly 0; a missing key or value or a read error counts
        /// as light.
        /// </summary>
        internal static bool AppsDark()
        {
            try { using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(
                      @"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize"))
                      return (k?.GetValue("AppsUseLightTheme") as int?) == 0; }
            catch { return false; }
        }

        internal static void Apply(Form f)
        {
            // DWM attributes need a live handle, so calls before handle creation or after disposal
            // do nothing.
            if (f == null || f.IsDisposed || !f.IsHandleCreated) return;
            try
            {
                int dark = AppsDark() ? 1 : 0;
                // attribute 20 is tried first, and 19 only when that call returns a failure code.
                if (DwmSetWindowAttribute(f.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int)) != 0)
                    DwmSetWindowAttribute(f.Handle, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref dark, sizeof(int));
                // SWP_FRAMECHANGED makes a visible window redraw its frame without moving,
                // resizing or activating it.
                if (f.Visible)
                    SetWindowPos(f.Handle, IntPtr.Zero, 0, 0, 0, 0,
                        SWP_NOMOVE | SWP_NOSIZE | SWP_NOZORDER | SWP_NOACTIVATE | SWP_FRAMECHANGED);
            }
            catch { }
        }

        // pri zmene rezimu za behu se titulek prenastavi
        internal static void Attach(Form f)
        {
            Apply(f);
            // only General preference changes trigger a reapply, posted to the form's thread.
            Microsoft.Win32.UserPreferenceChangedEventHandler h =  (s, e) => {
                if (e.Category != Microsoft.Win32.UserPreferenceCategory.General) return;
                try { if (f.IsHandleCreated && !f.IsDisposed) f.BeginInvoke(new Action(() => Apply(f))); }
                catch { }
            };
            Microsoft.Win32.SystemEvents.UserPreferenceChanged += h;
            // SystemEvents is static and would hold the handler, so it is removed when the handle
            // is destroyed.
            f.HandleDestroyed += (s, e) => Microsoft.Win32.SystemEvents.UserPreferenceChanged -= h;
            // UserPreferenceChanged samo nestaci: viditelne okno se jeste musi prekreslit
            try { new ThemeWatch(f); } catch { }
        }

        /// <summary>
        /// subclasses the form's own handle to catch theme change messages that the preference
        /// event alone leaves undrawn.
        /// </summary>
        sealed class ThemeWatch : NativeWindow
        {
            readonly Form f;
            internal ThemeWatch(Form f)
            {
                this.f = f;
                AssignHandle(f.Handle);
                // the subclass lets go of the handle when the form destroys it.
                f.HandleDestroyed += (s, e) => { try { ReleaseHandle(); } catch { } };
            }
            protected override void WndProc(ref Message m)
            {
                base.WndProc(ref m);
                // lParam of this message points to a Unicode string naming the changed area, and
                // null is skipped.
                if (m.Msg != 0x1A || m.LParam == IntPtr.Zero) return;   // WM_SETTINGCHANGE
                string area = null;
                try { area = System.Runtime.InteropServices.Marshal.PtrToStringUni(m.LParam); } catch { }
                if (area != "ImmersiveColorSet") return;
                try { f.BeginInvoke(new Action(() => {
                        Apply(f);
                        // after reapplying, the frame is invalidated and repainted at once so the
                        // new title bar color shows.
                        try { if (f.IsHandleCreated) RedrawWindow(f.Handle, IntPtr.Zero, IntPtr.Zero, RDW_INVALIDATE | RDW_UPDATENOW | RDW_FRAME); }
                        catch { }
                    })); } catch { }
            }
        }
    }
}

/*
 * Builds the notification-area icon and menu and handles quitting from it. The items open the
 * panel, run an update, show access settings through the service pipe or in-process, and quit;
 * their texts are refreshed when the language changes. QuitFromTray asks for confirmation when
 * sessions are open or access is on, pauses the service and waits for its acknowledgement, then
 * closes everything. TrayHint shows a one-time balloon per installation, remembered by a marker
 * file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization.Json;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace TeltaRio
{
    static partial class Program
    {
        internal static NotifyIcon Tray;
        static void CreateTray()
        {
            var menu = new ContextMenuStrip();
            // Declared before use so the Retext local function can reach all four items.
            ToolStripMenuItem open = null, upd = null, access = null, quit = null;
            open = new ToolStripMenuItem(Tr.T("tray.open"), null, (s, e) => Panel?.ShowPanel()) { Font = new System.Drawing.Font(menu.Font, System.Drawing.FontStyle.Bold) };
            menu.Items.Add(open);
            upd = new ToolStripMenuItem(Tr.T("tray.update"), null, async (s, e) =>
            {
                string r = await Updater.UpdateNow();
                // A non-null update result is shown as a balloon for 4 seconds.
                if (r != null) Tray?.ShowBalloonTip(4000, "NS Remote", r, ToolTipIcon.Info);
            });
            menu.Items.Add(upd);
            access = new ToolStripMenuItem(Tr.T("tray.access"), null, (s, e) =>
            {
                // With the service in use the pipe asks the service to show access settings;
                // otherwise the in-process host shows them.
                if (HostPipe != null) HostPipe.Send("{\"t\":\"hostaccess\"}");
                else HostUI.ShowAccess();
            });
            menu.Items.Add(access);
            menu.Items.Add(new ToolStripSeparator());
            quit = new ToolStripMenuItem(Tr.T("tray.quit"), null, (s, e) => QuitFromTray());
            menu.Items.Add(quit);
            // jazyk lze zmenit za behu
            Tr.Changed += () =>
            {
                // The language event can come from any thread, so texts are updated on the panel's
                // UI thread when needed; errors are ignored.
                try { Control host = Panel; if (host != null && host.IsHandleCreated && host.InvokeRequired) host.BeginInvoke((Action)Retext); else Retext(); } catch { }
            };
            void Retext()
            {
                open.Text = Tr.T("tray.open"); upd.Text = Tr.T("tray.update");
                access.Text = Tr.T("tray.access"); quit.Text = Tr.T("tray.quit");
            }
            Tray = new NotifyIcon { Text = "NS Remote", ContextMenuStrip = menu, Visible = true };
            // Falls back to the generic application icon if the exe icon cannot be read.
            try { Tray.Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { Tray.Icon = System.Drawing.SystemIcons.Application; }
            Tray.MouseClick += (s, e) => { if (e.Button == MouseButtons.Left) Panel?.ShowPanel(); };
        }
        static string TrayHintFile { get { return Path.Combine(InstallDir, "trayhint.txt"); } }
        static bool trayHintShown;
        internal static void TrayHint()
        {
            // Runs at most once per process, and only after the tray exists.
            if (trayHintShown || Tray == null) return;
            trayHintShown = true;
            // jen na prvni spojeni za zivot instalace
            try { if (File.Exists(TrayHintFile)) return; File.WriteAllText(TrayHintFile, DateTime.Now.ToString("s")); }
            catch { }
            Tray.ShowBalloonTip(6000, "NS Remote", Tr.T("tray.hint"), ToolTipIcon.Info);
        }
        // echo sluzby na pauzu
        static readonly System.Threading.ManualResetEventSlim pauseAck = new System.Threading.ManualResetEventSlim(false);
        static void QuitFromTray()
        {
            bool svc = HostPipe != null;
            // With the service, an unknown state (null) counts as access on; only a confirmed
            // false skips the warning.
            bool acc = svc ? SvcHostOn != false : HostAgent.I.Enabled;
            var parts = new List<string>();
            if (Sessions.Count > 0) parts.Add(Tr.F("tray.quit.sessions", Sessions.Count));
            // Example: two sessions and access on produce two parts joined by the "and" text; with
            // neither, quitting asks nothing.
            if (acc) parts.Add(Tr.T(svc ? "tray.quit.svc" : AutostartOn() ? "tray.quit.appauto" : "tray.quit.app"));
            if (parts.Count > 0)
            {
                // The panel is shown so the question has a visible owner; No is the default
                // button.
                Panel?.ShowPanel();
                if (MessageBox.Show(Panel, Tr.F("tray.quit.ask", string.Join(Tr.T("tray.quit.and"), parts)), "NS Remote",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            }
            // If the service did not confirm the pause, the user is asked again and only Yes
            // continues to exit.
            if (svc && !PauseServiceAccess()
                && MessageBox.Show(Panel, QuitText.PauseFailed(HostService.InstalledVersion, true), "NS Remote",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return;
            ExitAll();
        }
        static bool AutostartOn()
        {
            try
            {
                // Autostart counts as on when the per-user Run key has the value; any registry
                // error counts as off.
                using (RegistryKey run = Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Windows\\CurrentVersion\\Run"))
                    return run?.GetValue("NS Remote") != null;
            }
            catch { return false; }
        }
    }
}

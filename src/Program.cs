/*
 * Starts other processes for the panel and for setup: the installed panel, external links and
 * broker sign-in pages. When this process runs as administrator they are started through explorer
 * with arguments from Elevate, otherwise directly. After starting the panel it grants that process
 * the right to take the foreground, polling for its id when explorer started it. AllowOtherPanels
 * does the same for other running copies of this exe in the same session, so a signalled panel can
 * come to front.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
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
        [DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int pid);
        [DllImport("kernel32.dll")] static extern bool AttachConsole(int pid);
        // pod adminem jen pres explorer, jinak pujde proces hotoveho
        // panelu do uctu spoustejiciho Setup.exe
        internal static void LaunchInstalled(bool minimized = false)
        {
            Process child = null;
            // As administrator no child handle is available, so the panel id is found afterwards
            // by polling.
            if (HostService.IsAdmin())
            {
                string arg = Elevate.ExplorerArg(InstalledExe);
                if (arg != null)
                {
                    ProcessStartInfo si = new ProcessStartInfo(Elevate.ExplorerExe(Environment.SystemDirectory), arg);
                    si.UseShellExecute = false;
                    // Explorer starts the panel; if Elevate gives no argument, nothing is started.
                    Process.Start(si)?.Dispose();
                }
            }
            else
            {
                // Runs directly from the install folder, passing "--minimized" or no arguments.
                child = Process.Start(new ProcessStartInfo(InstalledExe, minimized ? "--minimized" : "") { UseShellExecute = false, WorkingDirectory = InstallDir });
            }
            // A minimized panel needs no foreground right, so the search is skipped.
            if (minimized) { child?.Dispose(); return; }
            // The direct child's id is used when there is one; otherwise FindPanelPid searches,
            // and 0 skips the grant.
            int pid = child != null ? child.Id : FindPanelPid();
            child?.Dispose();
            if (pid > 0) AllowSetForegroundWindow(pid);
        }
        static int FindPanelPid()
        {
            int self = Process.GetCurrentProcess().Id;
            // Polls up to 25 times, 200 ms apart (about 5 seconds), for a process of the same name
            // running the installed exe, excluding this one.
            for (int i = 0; i < 25; i++)
            {
                foreach (Process p in Process.GetProcessesByName("TeltaRio"))
                    using (p)
                    {
                        // Processes whose module path cannot be read are skipped.
                        try { if (p.Id != self && string.Equals(p.MainModule.FileName, InstalledExe, StringComparison.OrdinalIgnoreCase)) return p.Id; }
                        catch { }
                    }
                System.Threading.Thread.Sleep(200);
            }
            return 0;
        }
        static void AllowOtherPanels()
        {
            try
            {
                Process self = Process.GetCurrentProcess();
                string me = System.Reflection.Assembly.GetExecutingAssembly().Location;
                foreach (Process p in Process.GetProcessesByName("TeltaRio"))
                    using (p)
                    {
                        // Only copies in this desktop session that run the same exe file receive
                        // the foreground right.
                        try { if (p.Id != self.Id && p.SessionId == self.SessionId && string.Equals(p.MainModule.FileName, me, StringComparison.OrdinalIgnoreCase)) AllowSetForegroundWindow(p.Id); }
                        catch { }
                    }
            }
            catch { }
        }
        /// <summary>
        /// Shared by ApplyUpdate, which writes it, and ReopenAfterUpdate, which reads and deletes
        /// it.
        /// </summary>
        static string ReopenFile { get { return Path.Combine(InstallDir, "reopen.txt"); } }
        internal static void OpenExternal(string key)
        {
            // Only keys WebSource maps to a link are opened; an unknown key does nothing.
            string url = WebSource.ExternalLink(key);
            if (url == null) return;
            try
            {
                if (HostService.IsAdmin())
                {
                    ProcessStartInfo si = new ProcessStartInfo(Elevate.ExplorerExe(Environment.SystemDirectory), Elevate.ExplorerArg(url));
                    si.UseShellExecute = false;
                    Process.Start(si)?.Dispose();
                }
                else
                {
                    // Shell execute hands the URL to the default handler.
                    ProcessStartInfo si = new ProcessStartInfo(url);
                    si.UseShellExecute = true;
                    Process.Start(si)?.Dispose();
                }
            }
            catch (Exception e) { HostAgent.Log("odkaz nejde otevrit: " + e.Message); }
        }
        internal static void OpenBrowser(string url)
        {
            // Any URL that is not a broker sign-in URL is ignored.
            if (!OidcLoopback.IsBrokerGoUrl(url)) return;
            try
            {
                if (HostService.IsAdmin())
                {
                    ProcessStartInfo si = new ProcessStartInfo(Elevate.ExplorerExe(Environment.SystemDirectory), Elevate.ExplorerArg(url));
                    si.UseShellExecute = false;
                    Process.Start(si)?.Dispose();
                }
                else
                {
                    ProcessStartInfo si = new ProcessStartInfo(url);
                    si.UseShellExecute = true;
                    Process.Start(si)?.Dispose();
                }
            }
            catch (Exception e) { HostAgent.Log("prohlizec nejde otevrit: " + e.Message); }
        }
    }
}

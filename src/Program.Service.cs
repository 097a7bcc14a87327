/*
 * Connects the panel to the host service over a pipe, and runs this executable as the hidden
 * service helper. OnPipeLine routes incoming lines: a log reply completes the pending request, a
 * state line updates SvcHostOn and the pause acknowledgement, and every other line is then passed
 * to the panel on its UI thread. PauseServiceAccess and RequestServiceLogs each send one command
 * and block until the matching reply arrives or the timeout ends. RunHelper points all file I/O at
 * checked data-directory routines, then starts the agent, the pipe server and the session-mark
 * timer.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Web;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace TeltaRio
{
    static partial class Program
    {
        internal static HostService.PipeClient HostPipe;
        /// <summary>
        /// Null means the service state is unknown or the service reported itself down; true and
        /// false mirror the last "on" value it sent.
        /// </summary>
        internal static bool? SvcHostOn;
        /// <summary>
        /// Holds only one outstanding log request; a newer RequestServiceLogs call replaces it.
        /// </summary>
        static TaskCompletionSource<string> logsWait;
        /// <summary>
        /// Runs on the pipe client's callback, so panel updates are marshalled; the prefix tests
        /// require "t" to be the first key of the JSON line.
        /// </summary>
        static void OnPipeLine(string line)
        {
            // A log reply completes the waiting request and is not forwarded to the panel.
            if (line != null && line.StartsWith("{\"t\":\"hostlogs\"", StringComparison.Ordinal)) { logsWait?.TrySetResult(line); return; }
            if (line != null && line.StartsWith("{\"t\":\"hoststate\"")) try
                {
                    var st = new System.Web.Script.Serialization.JavaScriptSerializer().Deserialize<Dictionary<string, object>>(line);
                    // "svcdown" takes priority over "on": for
                    // {"t":"hoststate","svcdown":true,"on":true} the result is null, not true.
                    bool sd = st != null && st.TryGetValue("svcdown", out var sdv) && sdv is bool && (bool)sdv;
                    if (sd) SvcHostOn = null;
                    else if (st != null && st.TryGetValue("on", out var o) && o is bool on)
                    {
                        // An "on":false state also releases PauseServiceAccess, which waits on
                        // pauseAck.
                        SvcHostOn = on;
                        // pauza potvrzena
                        if (!on) pauseAck.Set();
                    }
                }
                catch { }
            // The line is dropped while the panel is null or its handle is not yet created,
            // because BeginInvoke needs a handle.
            MainForm m = Panel;
            if (m != null && m.IsHandleCreated) try { m.BeginInvoke((Action)(() => m.Post(line))); } catch { }
        }
        // before quit from tray, svc response is awaited so quit doesn't cut it off (up to 4 s)
        internal static bool PauseServiceAccess()
        {
            HostService.PipeClient pc = HostPipe;
            // Without a pipe the host runs in-process, so there is no service to pause and
            // quitting may proceed.
            if (pc == null) return true;
            // Reset before sending, so an acknowledgement left over from an earlier pause is not
            // taken as the answer to this one.
            pauseAck.Reset();
            if (!pc.SendNow("{\"t\":\"hostpause\"}")) return false;
            // True only if an "on":false state arrives in time; a failed send or a timeout both
            // return false.
            return pauseAck.Wait(4000);
        }
        internal static string RequestServiceLogs(int timeoutMs = 15000)
        {
            HostService.PipeClient pc = HostPipe;
            // Returns null at once when there is no connected pipe; it also returns null when the
            // send fails or no reply comes within timeoutMs.
            if (pc == null || !pc.Connected) return null;
            var tcs = new TaskCompletionSource<string>();
            // Set before sending so a fast reply cannot arrive before OnPipeLine has a task to
            // complete.
            logsWait = tcs;
            if (!pc.SendNow("{\"t\":\"hostlogs?\"}")) return null;
            // Blocks the calling thread for up to timeoutMs and returns the raw JSON reply line.
            return tcs.Task.Wait(timeoutMs) ? tcs.Task.Result : null;
        }
        internal static void SwitchToService()
        {
            // The in-process agent is unhooked from the UI and shut down before the pipe client
            // takes over, so only one host drives the panel.
            HostAgent.I.Changed -= HostUI.Push;
            HostAgent.I.Shutdown();
            HostPipe = new HostService.PipeClient(OnPipeLine);
        }
        static void RunHelper()
        {
            // Marks this process as the helper, which the UI error handler in Start also reads.
            HostService.IsHelper = true;
            string dataProb;
            // The data folder is checked before any I/O hook is switched to it; a failed check
            // logs the reason and ends the process with exit code 2.
            if (!DataDirWin.Check(HostService.DataDir, out dataProb))
            {
                HostService.Log("pomocnik: datova slozka neprosla kontrolou (" + dataProb + ") - konec");
                Environment.Exit(2);
            }
            HostService.DataReady = true;
            HostDir = HostService.DataDir;
            // From here all host file checks, reads, atomic writes (flag true) and file securing
            // go through DataDirWin, and translations use the same read and write routines.
            HostFileOk = DataDirWin.FileOk;
            HostRead = DataDirWin.ReadChecked;
            HostWrite = (p, b) => DataDirWin.WriteAtomic(p, b, true);
            HostSecure = DataDirWin.SecureFile;
            Tr.UseIo(DataDirWin.ReadChecked, (p, b) => DataDirWin.WriteAtomic(p, b, true));
            MediaCapture.AsSystem = true;
            // skryte okno vlastni UI thread
            var host = new Form { ShowInTaskbar = false, WindowState = FormWindowState.Minimized, Opacity = 0,
                FormBorderStyle = FormBorderStyle.FixedToolWindow };
            // The form is hidden as soon as it loads; it only gives the helper a message loop and
            // a UI thread for UiHost.
            host.Load += (s, e) => host.Hide();
            UiHost = host;
            // Every agent state change is broadcast as JSON to the connected pipe clients.
            HostAgent.I.Changed += () => HostService.Broadcast(HostUI.StateJson());
            // Agent initialisation waits for the hidden form's handle, so work marshalled through
            // UiHost has a target.
            host.HandleCreated += (s, e) => HostAgent.I.Init();
            HostService.AllowPanelIdentityCheck();
            HostAgent.I.InitPause();
            HostService.PipeServer(HostUI.PipeCommand);
            // The mark starts as false; the timer then rewrites it every SvcUpdate.MarkEvery with
            // whether the agent has a session.
            HostService.SessionMark(false);
            var sessionMark = new System.Threading.Timer(_ => HostService.SessionMark(HostAgent.I.Session != null),
                null, SvcUpdate.MarkEvery, SvcUpdate.MarkEvery);
            // KeepAlive on both sides of Application.Run keeps the timer reachable for the whole
            // message loop, so it is not collected and stopped.
            GC.KeepAlive(sessionMark);
            Application.Run(host);
            GC.KeepAlive(sessionMark);
        }
    }
}

/*
 * Hides or restores the desktop wallpaper for the interactive user and puts it back afterwards.
 * Hide saves the current wallpaper path to a file before clearing it, and show reads that file,
 * reapplies the path and deletes it. When the process runs as SYSTEM, the work is handed to a copy
 * of this executable started in the active console session with a --wallpaper argument. That copy
 * presumably calls UserMode itself. The hidden flag, the gate lock and the saved file are the
 * state shared between calls and processes.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace TeltaRio
{
    static class Wallpaper
    {
        static bool hidden;
        static readonly object gate = new object();

        internal static void Hide(bool hide)
        {
            // Repeat requests for the current state return here. The flag is set before the work
            // runs, so a failed change still counts as done and is not retried by the same
            // request.
            if (hide == hidden) return;
            hidden = hide;
            try
            {
                if (MediaCapture.AsSystem)
                    // As SYSTEM the change would not reach the interactive user.
                    // Hand the call to a process in the interactive session.
                    System.Threading.Tasks.Task.Run(() =>
                    {
                        // The lock keeps helper launches from overlapping. The task reads hidden
                        // when it runs rather than the captured argument, so a task that waited on
                        // the lock applies the latest requested state.
                        lock (gate)
                        {
                            try { RunAsUser(hidden ? "hide" : "show"); }
                            catch (Exception ex) { HostAgent.Log("tapeta: " + ex.Message); }
                        }
                    });
                else
                    UserMode(hide ? "hide" : "show");
            }
            catch (Exception ex) { HostAgent.Log("tapeta: " + ex.Message); }
        }

        // Both helper processes read and write the same saved path.
        static string SavedFile => Program.Fast
            ? Path.Combine(Program.HostDir, "wallpaper.txt")
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaRio", "wallpaper.txt");

        // Runs inside the interactive user's own session. A SYSTEM process cannot
        // do this: SPI_SETDESKWALLPAPER as SYSTEM only updates SYSTEM's profile and
        // reports success while the owning user's screen never changes.
        internal static void UserMode(string mode)
        {
            if (mode == "hide")
            {
                // The path is saved only when no file exists. Hiding twice in a row therefore
                // keeps the original wallpaper instead of recording the empty one set by the first
                // hide.
                if (!File.Exists(SavedFile))
                {
                    var cur = new StringBuilder(1024);
                    SystemParametersInfo(0x0073, 1024, cur, 0);           // SPI_GETDESKWALLPAPER
                    Directory.CreateDirectory(Path.GetDirectoryName(SavedFile));
                    File.WriteAllText(SavedFile, cur.ToString());
                }
                SystemParametersInfo(0x0014, 0, "", 0x0002);              // remove, SENDCHANGE
            }
            else if (mode == "show" && File.Exists(SavedFile))
            {
                // Trim drops any surrounding whitespace or line break from the stored text before
                // it is reapplied.
                string path = File.ReadAllText(SavedFile).Trim();
                SystemParametersInfo(0x0014, 0, path, 0x0002);
                // Deleting the file lets the next hide capture whatever wallpaper is current then.
                // When no file exists, show does nothing.
                File.Delete(SavedFile);
            }
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool SystemParametersInfo(uint uiAction, uint uiParam, StringBuilder pvParam, uint fWinIni);
        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        static extern bool SystemParametersInfo(uint uiAction, uint uiParam, string pvParam, uint fWinIni);

        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQueryUserToken(int session, out IntPtr token);
        [DllImport("kernel32.dll")]
        static extern int WTSGetActiveConsoleSessionId();
        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll")]
        internal static extern uint WaitForSingleObject(IntPtr h, uint ms);
        [DllImport("userenv.dll", SetLastError = true)]
        internal static extern bool CreateEnvironmentBlock(out IntPtr env, IntPtr token, bool inherit);
        [DllImport("userenv.dll")]
        internal static extern bool DestroyEnvironmentBlock(IntPtr env);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct StartupInfo
        {
            public int cb; public string lpReserved; public string lpDesktop; public string lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2; public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }
        [StructLayout(LayoutKind.Sequential)]
        internal struct ProcInfo { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool CreateProcessAsUser(IntPtr tok, string app, string cmd, IntPtr pa, IntPtr ta,
            bool inherit, uint flags, IntPtr env, string dir, ref StartupInfo si, out ProcInfo pi);

        // Runs this same executable in the user's session and waits for it briefly.
        static void RunAsUser(string mode)
        {
            // If no user token can be obtained for the console session, for example because nobody
            // is logged on, the method returns without raising an error.
            if (!WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out IntPtr token)) return;
            IntPtr env = IntPtr.Zero;
            try
            {
                CreateEnvironmentBlock(out env, token, false);
                string exe = Application.ExecutablePath;
                // The winsta0\default desktop places the helper on the user's interactive desktop,
                // where the wallpaper change takes effect.
                var si = new StartupInfo { cb = Marshal.SizeOf(typeof(StartupInfo)), lpDesktop = @"winsta0\default" };
                // 0x08000000 is CREATE_NO_WINDOW and 0x0400 is CREATE_UNICODE_ENVIRONMENT. The
                // second flag matches the Unicode block that CreateEnvironmentBlock produces.
                if (!CreateProcessAsUser(token, exe, "\"" + exe + "\" --wallpaper " + mode,
                        IntPtr.Zero, IntPtr.Zero, false, 0x08000000 | 0x0400, env,
                        Path.GetDirectoryName(exe), ref si, out ProcInfo pi))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                // The wait is capped at 8 seconds, and a timeout is not treated as failure. Both
                // handles are closed either way, and the helper may keep running.
                WaitForSingleObject(pi.hProcess, 8000);
                CloseHandle(pi.hThread); CloseHandle(pi.hProcess);
            }
            finally
            {
                if (env != IntPtr.Zero) DestroyEnvironmentBlock(env);
                CloseHandle(token);
            }
        }
    }
}

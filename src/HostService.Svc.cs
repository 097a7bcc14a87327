using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace TeltaRio
{
    internal static partial class HostService
    {
        /// <summary>
        /// In sc failure syntax the failure count resets after 86400 s (one day); the first two
        /// restarts wait 5 s and the third waits 30 s.
        /// </summary>
        internal const string Recovery = "failure " + SvcName + " reset= 86400 actions= restart/5000/restart/5000/restart/30000";

        /// <summary>
        /// --install-service: jen z chranene staging slozky v Program Files (tam exe dal instalacni skript
        /// po kontrole podpisu, nebo sluzba pri vlastni aktualizaci). Odjinud se jde pres skript.
        /// Kody jako SetupGate.ScriptExitText.
        /// </summary>
        internal static int Install(bool quiet)
        {
            string self = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Outside the staging folder, installation goes through InstallFromCode, which is told
            // whether this process lacks elevation.
            if (!Elevate.IsStagingPath(self, ProgDir)) return InstallFromCode(self, !IsAdmin(), quiet);
            int code;
            // Code 14 means the service entry is stuck and needs a restart. Any other exception
            // gives 13. Both are logged below.
            try { code = InstallStaged(self); }
            catch (SvcStuckException e) { Log(e.Message); code = 14; }
            catch (Exception e) { Log("instalace sluzby: " + SvcState.ExcText(e)); code = 13; }
            Log("instalace sluzby: " + SetupGate.ScriptExitText(code));
            // Quiet only suppresses the dialog; the code is still logged and returned.
            if (code != 0 && !quiet)
                MessageBox.Show(code == 14 ? SvcState.RestartText : Tr.T("svc.installfail"), "NS Remote", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return code;
        }

        static int InstallStaged(string self)
        {
            // DataReady is set only after the data folder has passed its check.
            if (!DataDirWin.Ensure(DataDir, Log)) { Log("instalace sluzby: datova slozka " + DataDir + " neprosla kontrolou"); return 13; }
            DataReady = true;
            Log("instalace sluzby " + Updater.Current + " z " + self);
            SvcState.Kind k = Probe();
            // KeyMissing carries ErrFileNotFound and every other stuck kind carries
            // ErrMarkedForDelete, so the exception always holds a Win32 code.
            if (SvcState.Stuck(k)) throw new SvcStuckException(SvcState.Describe(k), k == SvcState.Kind.KeyMissing ? SvcState.ErrFileNotFound : SvcState.ErrMarkedForDelete);
            // Stara sluzba (a s ni pomocnik) musi stat, jinak jeji exe nejde nahradit.
            if (Installed)
                using (var sc = new ServiceController(SvcName))
                {
                    // A service already in StopPending is only waited on. After 30 s WaitForStatus
                    // throws, and Install turns that into 13.
                    if (sc.Status != ServiceControllerStatus.Stopped)
                    {
                        if (sc.Status != ServiceControllerStatus.StopPending) sc.Stop();
                        sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(30));
                    }
                }
            // The folder is locked before anything is copied into it. A failure here returns 10,
            // the same as a failed copy.
            string err = SecureProg(self);
            if (err != null) { Log("slozka programu: " + err); return 10; }
            try
            {
                // The exe comes from the running staged file. A native library with no payload is
                // skipped, leaving any existing copy untouched.
                Replace(ProgExe, File.ReadAllBytes(self));
                foreach (string name in LibPaths.Native)
                {
                    byte[] lib = Installer.PayloadBytes("lib." + name);
                    if (lib != null) Replace(Path.Combine(ProgDir, name), lib);
                }
            }
            catch (Exception e) { Log("kopie do " + ProgDir + ": " + e.Message); return 10; }

            // The escaped inner quotes keep a Program Files path with spaces in one piece before
            // --service.
            string bin = "binPath= \"\\\"" + ProgExe + "\\\" --service\" DisplayName= \"" + Tr.T("svc.displayname") + "\"";
            int rc = Sc("create " + SvcName + " start= auto obj= LocalSystem " + bin);
            // An existing service is reconfigured, not recreated; start type and account are set
            // only by create.
            if (rc == SvcState.ErrServiceExists) rc = Sc("config " + SvcName + " " + bin);
            if (SvcState.StuckCode(rc)) throw new SvcStuckException("sc: sluzba je rozpracovana (Win32 " + rc + ")", rc);
            if (rc != 0) { Log("sc create/config: Win32 " + rc); return 13; }
            // Description and recovery results are ignored, so they never fail the install.
            Sc("description " + SvcName + " \"" + Tr.T("svc.description") + "\"");
            Sc(Recovery);

            using (var sc = new ServiceController(SvcName))
            {
                // Only stuck-state start errors become SvcStuckException; other start errors reach
                // Install's generic catch (13).
                try { sc.Start(); }
                catch (Exception e) when (SvcState.StuckCode(SvcState.Win32Of(e) ?? 0))
                { throw new SvcStuckException("start sluzby: " + SvcState.ExcText(e), SvcState.Win32Of(e).Value); }
                // 1 is distinct from 13: files and registration are in place, but the service did
                // not reach Running in time.
                try { sc.WaitForStatus(ServiceControllerStatus.Running, SvcUpdate.InstallStartWait); }
                catch (System.ServiceProcess.TimeoutException) { Log("sluzba se do " + SvcUpdate.InstallStartWait.TotalSeconds + " s nespustila"); return 1; }
            }
            return 0;
        }

        // Slozka programu zamcena; zname soubory (tento exe, knihovny) se zamknou, i kdyz maji ciziho vlastnika.
        static string SecureProg(string self)
        {
            // TeltaRio.exe is compared with this file's bytes; any other name is compared with
            // whatever PayloadBytes returns for lib.<name>.
            byte[] me = File.ReadAllBytes(self);
            string err = DataDirWin.SecureProgDir(ProgDir, out string before,
                name => name.Equals("TeltaRio.exe", StringComparison.OrdinalIgnoreCase) ? me : Installer.PayloadBytes("lib." + name));
            if (before != null) Log("slozka programu pred zamcenim: " + before);
            if (DataDirWin.ProgMoved != null) Log("z programove slozky odsunuto do " + DataDirWin.ProgMoved);
            if (DataDirWin.ProgTiming != null) Log("slozka programu: " + DataDirWin.ProgTiming);
            return err;
        }

        // Stary soubor pryc (pomocnik muze jeste par vterin koncit), novy se zapise a overi.
        static void Replace(string path, byte[] data)
        {
            // Attempts with i from 0 to 19 sleep 500 ms after a failure, about 10 s in total. A
            // failure at i == 20 propagates to the caller.
            for (int i = 0; File.Exists(path); i++)
                try { File.Delete(path); }
                catch (Exception) when (i < 20) { Thread.Sleep(500); }
            DataDirWin.WriteProgFileChecked(path, data);
        }

        static int Sc(string args)
        {
            // sc.exe is taken from the system directory by full path. The wait has no timeout, and
            // the exit code is compared with Win32 codes.
            var si = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "sc.exe"), args)
            { UseShellExecute = false, CreateNoWindow = true };
            using (Process p = Process.Start(si))
            {
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        /// <summary>
        /// Sluzba TeltaRioHost: datova slozka, pravidlo firewallu, pomocnik v konzolove relaci, vlastni
        /// prikazy (ServiceAction) a odlozena vlastni aktualizace.
        /// </summary>
        internal sealed class Svc : ServiceBase
        {
            [DllImport("kernel32.dll")] static extern uint WTSGetActiveConsoleSessionId();
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern bool DuplicateTokenEx(IntPtr tok, int access, IntPtr sa, int level, int type, out IntPtr dup);
            [DllImport("advapi32.dll", SetLastError = true)]
            static extern bool SetTokenInformation(IntPtr tok, int cls, ref uint value, int len);
            [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
            static extern bool CreateProcessAsUserW(IntPtr tok, string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit,
                int flags, IntPtr env, string dir, ref ProcGate.StartupInfo si, out ProcGate.ProcInfo pi);


            const int TokenForHelper = 0x1 | 0x2 | 0x8 | 0x80 | 0x100;   // assign primary, duplicate, query, adjust default, adjust session
            const int MaximumAllowed = 0x02000000, SecurityImpersonation = 2, TokenPrimary = 1, TokenSessionId = 12;
            const int CreateNoWindow = 0x08000000;
            /// <summary>
            /// WTSGetActiveConsoleSessionId returns this value when no session is attached to the
            /// console.
            /// </summary>
            const uint NoSession = 0xFFFFFFFF;

            /// <summary>
            /// gate guards watch, upd, helper, helperSession and stopping.
            /// </summary>
            readonly object gate = new object();
            System.Threading.Timer watch, upd;
            Process helper;
            uint helperSession;
            bool stopping;

            internal Svc()
            {
                ServiceName = SvcName;
                CanStop = true;
                AutoLog = true;
            }

            protected override void OnStart(string[] args)
            {
                // SCM ceka na navrat z OnStart; zbytek bezi na pozadi.
                new Thread(Boot) { IsBackground = true, Name = "svc-boot" }.Start();
            }

            void Boot()
            {
                // This runs on the boot thread, so Stop happens after OnStart has returned.
                if (!DataDirWin.Ensure(DataDir, Log))
                {
                    Log("sluzba: datova slozka " + DataDir + " neprosla kontrolou - konec");
                    ExitCode = 1;
                    Stop();
                    return;
                }
                DataReady = true;
                // From here on, translations are read and written through the checked data-folder
                // I/O.
                Tr.UseIo(DataDirWin.ReadChecked, (p, b) => DataDirWin.WriteAtomic(p, b, true));
                Log("sluzba " + Updater.Current + " startuje");
                try
                {
                    string err = SecureProg(ProgExe);
                    if (err != null) Log("slozka programu: " + err);
                    // Staging folders left from earlier self-updates are removed. One that cannot
                    // be deleted stays until the next start.
                    foreach (string d in Directory.GetDirectories(ProgDir, "staging-*"))
                        try { Directory.Delete(d, true); } catch { }
                }
                catch (Exception e) { Log("slozka programu: " + e.Message); }
                Firewall();
                lock (gate)
                {
                    // Timers are created only if OnStop has not run during boot, so none outlive a
                    // stop.
                    if (stopping) return;
                    // Watch runs at once and then every 3 s. The update timer fires once, and
                    // UpdateCheck re-arms it.
                    watch = new System.Threading.Timer(_ => Watch(), null, 0, 3000);
                    upd = new System.Threading.Timer(_ => UpdateCheck(), null, SvcUpdate.PanelWebMs(true), Timeout.Infinite);
                }
            }

            // Pravidlo pro prime spojeni jednou po kazde zmene verze (fw.ver).
            static void Firewall()
            {
                string mark = Path.Combine(DataDir, "fw.ver"), cur = Updater.Current.ToString();
                byte[] stored = File.Exists(mark) ? DataDirWin.ReadChecked(mark) : null;
                if (!Elevate.FirewallDue(stored, cur)) return;
                int rc = RunScript(Elevate.FirewallEnsureScript(), false);
                Log("firewall: pravidlo pro prime spojeni " + (rc == 0 ? "v poradku" : "se nepodarilo (kod " + rc + ")"));
                // The marker is written only after the script succeeds, so a failed rule is
                // retried at the next boot.
                if (rc == 0) try { DataDirWin.WriteAtomic(mark, Encoding.UTF8.GetBytes(cur), true); } catch (Exception e) { Log("fw.ver: " + e.Message); }
            }

            // Pomocnik bezi v konzolove relaci; spadly nebo v jine relaci se spusti znovu.
            void Watch()
            {
                // Holding gate means overlapping ticks wait, and OnStop cannot interleave with a
                // restart.
                lock (gate)
                    try
                    {
                        if (stopping) return;
                        uint s = WTSGetActiveConsoleSessionId();
                        // With no console session, nothing is started and the current helper is
                        // left alone.
                        if (s == NoSession) return;
                        if (helper != null && !helper.HasExited && helperSession == s) return;
                        if (helper != null)
                        {
                            Log(helper.HasExited ? "pomocnik skoncil (kod " + helper.ExitCode + ")" : "konzole presla do relace " + s + " - pomocnik se presouva");
                            // Kill can fail if the helper exits in between; that is ignored.
                            try { if (!helper.HasExited) helper.Kill(); } catch { }
                            helper.Dispose();
                            helper = null;
                        }
                        // If this throws, helper stays null and the next tick, 3 s later, retries.
                        helper = StartHelper(s);
                        helperSession = s;
                        Log("pomocnik spusten v relaci " + s + " (pid " + helper.Id + ")");
                    }
                    catch (Exception e) { Log("pomocnik nejde spustit: " + e.Message); }
            }

            // SYSTEM token s relaci konzole: pomocnik vidi obrazovku uzivatele i prihlasovaci obrazovku.
            static Process StartHelper(uint session)
            {
                IntPtr tok = IntPtr.Zero, dup = IntPtr.Zero;
                try
                {
                    // Moving the token into another session needs the TCB privilege, which the
                    // LocalSystem account holds.
                    if (!OpenProcessToken(GetCurrentProcess(), TokenForHelper, out tok)
                        || !DuplicateTokenEx(tok, MaximumAllowed, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out dup)
                        || !SetTokenInformation(dup, TokenSessionId, ref session, 4))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    // winsta0\default is the interactive desktop of the target session.
                    var si = new ProcGate.StartupInfo { cb = Marshal.SizeOf(typeof(ProcGate.StartupInfo)), lpDesktop = "winsta0\\default" };
                    if (!CreateProcessAsUserW(dup, ProgExe, new StringBuilder("\"" + ProgExe + "\" --host-helper"), IntPtr.Zero, IntPtr.Zero,
                            false, CreateNoWindow, IntPtr.Zero, ProgDir, ref si, out ProcGate.ProcInfo pi))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    // If the process has already exited, GetProcessById throws; Watch logs this
                    // and retries.
                    CloseHandle(pi.hThread);
                    try { return Process.GetProcessById(pi.dwProcessId); }
                    finally { CloseHandle(pi.hProcess); }
                }
                finally
                {
                    if (dup != IntPtr.Zero) CloseHandle(dup);
                    if (tok != IntPtr.Zero) CloseHandle(tok);
                }
            }

            protected override void OnCustomCommand(int command) => ServiceAction.Handle(command);

            protected override void OnStop()
            {
                lock (gate)
                {
                    // This is set first, so Watch and UpdateCheck neither restart the helper nor
                    // re-arm the timer.
                    stopping = true;
                    watch?.Dispose();
                    upd?.Dispose();
                    try { if (helper != null && !helper.HasExited) helper.Kill(); } catch { }
                }
                Log("sluzba se zastavuje");
            }

            // Vlastni aktualizace: jednou za hodinu; behem pripojeni (znacka pomocnika) se odklada o minutu.
            async void UpdateCheck()
            {
                // This is the normal interval; a deferred update replaces it with RetryDeferred.
                TimeSpan next = TimeSpan.FromMilliseconds(SvcUpdate.PanelWebMs(false));
                try
                {
                    // The method is async void, so every exception must be caught here. An
                    // unhandled one would end the process.
                    var f = await Updater.Latest();
                    if (f.Ver > Updater.Current)
                    {
                        string mark = Path.Combine(DataDir, SvcUpdate.MarkName);
                        bool active = SvcUpdate.SessionActive(File.Exists(mark) ? DataDirWin.ReadChecked(mark) : null, DateTime.UtcNow);
                        if (SvcUpdate.Decide(active) == SvcUpdate.Act.Defer)
                        {
                            Log("aktualizace sluzby na " + f.Ver + " ceka na konec pripojeni");
                            next = SvcUpdate.RetryDeferred;
                        }
                        else SelfUpdate(f.Ver, await Updater.Download(), f.Sig);
                    }
                }
                catch (Exception e) { Log("aktualizace sluzby: " + e.Message); }
                // The one-shot timer is re-armed after each check, so checks never overlap.
                // Nothing is re-armed once upd is disposed.
                lock (gate) if (!stopping) upd.Change(next, Timeout.InfiniteTimeSpan);
            }

            // Novy exe do staging slozky v Program Files a --install-service z ni (ta tuto sluzbu zastavi).
            static void SelfUpdate(Version ver, byte[] exe, string sig)
            {
                // Both the signature check and SignedByUs must pass. A rejection is only logged,
                // and the current version keeps running.
                string why = Updater.Check(exe, sig, out byte[] cms) ?? (Updater.SignedByUs(exe, cms) ? null : Tr.T("upd.apply.sigfail"));
                if (why != null) { Log("aktualizace sluzby na " + ver + " odmitnuta: " + why); return; }
                string err = SecureProg(ProgExe);
                if (err != null) { Log("aktualizace sluzby: slozka programu: " + err); return; }
                // Each update gets a new staging-* folder under ProgDir; Boot removes these
                // folders on a later start.
                string stg = Path.Combine(ProgDir, "staging-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(stg);
                string staged = Path.Combine(stg, "TeltaRio.exe");
                DataDirWin.WriteProgFileChecked(staged, exe);
                Log("aktualizace sluzby na " + ver + " - instaluje se");
                // Pojistka: kdyby instalace sluzbu zastavila a nespustila, dvakrat sc start s odstupem.
                string ra = SvcUpdate.RestartArgs(Environment.SystemDirectory, SvcName);
                // When RestartArgs returns null, no fallback is launched.
                if (ra != null)
                    ProcGate.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), ra)
                        { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Environment.SystemDirectory });
                // Quiet, because a service process has no user desktop for the dialog.
                ProcGate.Start(new ProcessStartInfo(staged, "--install-service --quiet")
                    { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = stg });
            }
        }
    }
}

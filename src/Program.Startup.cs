/*
 * Decides how the executable was started and routes it. Run picks the translation file,
 * canonicalises its own path and the expected install locations, and hardens or allows DLL loading
 * before Start runs. Start clears WebView2 overrides, installs the UI exception handler, then acts
 * on command-line flags: trust self-test, clipboard child, service, service install or removal,
 * helper, wallpaper or uninstall. A copy that is not at the per-user install path acts as setup,
 * either silently with exit codes, through the wizard, or as a portable run. The installed copy
 * finishes any update, registers and enters the panel Run, which allows one panel per desktop
 * session and builds the tray, key hook and host connection.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.ExceptionServices;
using System.Runtime.Serialization.Json;
using System.Security.Authentication.ExtendedProtection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Web;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace TeltaRio
{
    static partial class Program
    {
        // provozni soubory do %LOCALAPPDATA%
        internal static readonly string InstallDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaRio");
        /// <summary>
        /// Any copy whose full path differs from this one, compared case-insensitively, is treated
        /// as setup by Start.
        /// </summary>
        internal static readonly string InstalledExe = Path.Combine(InstallDir, "TeltaRio.exe");
        internal static readonly bool Fast;
        /// <summary>
        /// The helper replaces this with the service data folder.
        /// </summary>
        internal static string HostDir = InstallDir;
        /// <summary>
        /// Set only by the run-only path, where the panel runs from the setup copy after extracting
        /// files.
        /// </summary>
        internal static bool Portable;
        /// <summary>
        /// NoInlining keeps this body out of its caller, so what it references is resolved only
        /// when Run itself executes.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        internal static int Run(string[] args, bool early)
        {
            string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TeltaRio");

            bool svc = ServiceArgs(args);
            // Service-side modes share one language file under the common application data folder;
            // interactive runs use the per-user folder.
            Tr.UseFile(svc ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TeltaRio", "lang") : Path.Combine(appData, "lang"));

            string mePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
            string instFull = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TeltaRio");

            string exeCan = LibLoad.Canon(mePath, false);
            string exeDir = exeCan == null ? null : LibPaths.WinParent(exeCan);
            string instCan = LibLoad.Canon(instFull, true);
            string appCan = LibLoad.Canon(appData, true);
            // The load mode is chosen from the arguments and from where the exe sits relative to
            // the install folder and the per-user folder.
            LibPaths.DllMode dm = LibPaths.Decide(args, LibPaths.Locate(exeCan, instCan, appCan));
            // A rejected start always returns 1; in silent setup the reason is first written to
            // the setup log.
            if (dm == LibPaths.DllMode.Reject)
            {
                string why = "spusteni s " + string.Join(" ", args) + " jen z " + instFull + " (exe je v " + Path.GetDirectoryName(mePath) + ")";
                if (SetupGate.Silent(args)) { SilentLog(args, "NS Remote se nepodařilo spustit: " + why); return 1; }
                return 1;
            }
            // Safe mode hardens the DLL search path and refuses a config file next to the exe; any
            // failure ends with exit code 1, with a message box only outside service and silent
            // modes.
            if (dm == LibPaths.DllMode.Safe)
                try { LibLoad.HardenDllSearch(appData); LibLoad.RefuseConfig(mePath); }
                catch (Exception e) { if (SetupGate.Silent(args)) { SilentLog(args, "NS Remote se nepodařilo spustit: " + e.Message); return 1; } if (!svc) MessageBox.Show(Tr.F("app.err.start", e.Message), "NS Remote", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
            else if (early)
                try { LibLoad.AllowExeDir(exeDir); }
                catch (Exception e) { if (SetupGate.Silent(args)) { SilentLog(args, "NS Remote se nepodařilo spustit: " + e.Message); return 1; } if (!svc) MessageBox.Show(Tr.F("app.err.start", e.Message), "NS Remote", MessageBoxButtons.OK, MessageBoxIcon.Error); return 1; }
            // Preloading failures are ignored and startup continues.
            if (dm == LibPaths.DllMode.InstalledPreload)
                try { LibLoad.PreloadInstalled(exeDir, early, !svc); } catch { }

            // Service-side modes skip the per-user registration.
            if (!svc) LibLoad.Register(appData);
            return Start(args);
        }
        /// <summary>
        /// Any one of the four flags anywhere in the arguments counts as a service-side run; the
        /// result also suppresses message boxes in Run.
        /// </summary>
        static bool ServiceArgs(string[] args)
        {
            foreach (string a in args)
                if (a == "--service" || a == "--host-helper" || a == "--install-service" || a == "--uninstall-service") return true;
            return false;
        }
        /// <summary>
        /// NoInlining means Start is compiled only when called, after Run has set the DLL loading
        /// rules, so the assemblies it references load under those rules.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static int Start(string[] args)
        {
            // Clearing these variables keeps an inherited environment from changing browser
            // arguments, browser folder, user data folder, channel or the debugger pipe for
            // WebView2 controls created later.
            string[] wvEnv = { "WEBVIEW2_ADDITIONAL_BROWSER_ARGUMENTS", "WEBVIEW2_BROWSER_EXECUTABLE_FOLDER",
                "WEBVIEW2_USER_DATA_FOLDER", "WEBVIEW2_RELEASE_CHANNEL_PREFERENCE", "WEBVIEW2_PIPE_FOR_SCRIPT_DEBUGGER" };
            foreach (string v in wvEnv) { try { Environment.SetEnvironmentVariable(v, null); } catch { } }
            if (Array.IndexOf(args, "--selftest-trust") >= 0)
            {
                // -1 attaches to the parent process console, so the test output appears when
                // started from a command prompt.
                AttachConsole(-1);
                var lines = new System.Text.StringBuilder();
                int rc = TrustSelfTest.Run(l => { lines.AppendLine(l); try { Console.WriteLine(l); } catch { } });
                // vysledek se zapise i do souboru
                try { File.WriteAllText(Path.Combine(Path.GetTempPath(), "teltario-selftest-trust.txt"), lines.ToString()); } catch { }
                return rc;
            }
            // Only an exact single argument selects the clipboard child; its return value becomes
            // the exit code.
            if (args.Length == 1 && args[0] == "--clip-read") return ClipNative.ChildRead();
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // Setting the mode throws InvalidOperationException once a window exists; the existing
            // mode is then kept.
            try { Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException); }
            catch (InvalidOperationException) { }
            Application.ThreadException += (s, te) =>
            {
                bool hostRunning;
                // If the agent state cannot be read, a live host is assumed.
                try { hostRunning = HostAgent.I.HasLive; }
                catch { hostRunning = true; }
                UiErrors.Act act = UiErrors.Decide(te.Exception, HostService.IsHelper, hostRunning);
                try { HostAgent.Log(UiErrors.LogLine(te.Exception, act)); } catch { }
                // When ending the sessions itself fails, the error is logged and the process exits
                // with code 4.
                if (act == UiErrors.Act.EndSession) try { HostAgent.I.EndAllForUiError(); }
                    catch (Exception le)
                    {
                        try { HostAgent.Log("chyba v okne: relaci nesel ukoncit (" + le.Message + "), konec procesu"); } catch { }
                        Environment.Exit(4);
                    }
                // Crash rethrows with the original stack; other decisions leave the exception
                // handled after logging.
                if (act == UiErrors.Act.Crash) ExceptionDispatchInfo.Capture(te.Exception).Throw();
            };
            // Flags are tested in this order and the first match wins, so "--host-helper
            // --service" runs the service.
            if (Array.IndexOf(args, "--service") >= 0)
            {
                System.ServiceProcess.ServiceBase.Run(new HostService.Svc());
                return 0;
            }
            if (Array.IndexOf(args, "--install-service") >= 0) return HostService.Install(Array.IndexOf(args, "--quiet") >= 0);
            // Returns 0 when removal succeeds and 1 otherwise.
            if (Array.IndexOf(args, "--uninstall-service") >= 0) return HostService.UninstallService(!HostService.IsAdmin()) ? 0 : 1;
            if (Array.IndexOf(args, "--host-helper") >= 0) { RunHelper(); return 0; }
            int wpi = Array.IndexOf(args, "--wallpaper");
            // The argument after "--wallpaper" is passed on; a missing argument or any error still
            // exits with 0.
            if (wpi >= 0) { if (wpi + 1 < args.Length) { try { Wallpaper.UserMode(args[wpi + 1]); } catch { } } return 0; }
            bool silent = SetupGate.Silent(args);
            // The silent log is opened before uninstalling so uninstall output goes to it.
            if (silent) OpenSilentLog(args);
            if (Array.IndexOf(args, "--uninstall") >= 0) return Installer.Uninstall(silent) ? 0 : 1;
            StartMinimized = Array.IndexOf(args, "--minimized") >= 0;

            string self = System.Reflection.Assembly.GetExecutingAssembly().Location;
            // Every copy outside InstalledExe acts as setup; only the installed copy reaches the
            // panel start below.
            if (!string.Equals(Path.GetFullPath(self), Path.GetFullPath(InstalledExe), StringComparison.OrdinalIgnoreCase))
            {
                var opt = new SetupOptions();
                bool portable = false;
                // A newer installed build stops setup before anything changes, with exit code
                // ExitNewer.
                Version newer = Installer.NewerInstalled();
                if (newer != null)
                {
                    if (silent) Installer.Log(SetupGate.NewerText(newer, "cs") + " Nic se nezměnilo (kód " + SetupGate.ExitNewer + ").");
                    else MessageBox.Show(SetupGate.NewerText(newer, null), "NS Remote", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return SetupGate.ExitNewer;
                }
                try
                {
                    // nepovedena instalace se pozna podle navratoveho kodu
                    if (silent)
                    {
                        Installer.Log("tichá instalace začíná (" + string.Join(" ", args) + ")");
                        bool launch;
                        // Install can also detect a newer build itself and throw
                        // NewerInstalledException, which gives the same exit code.
                        try { launch = Installer.Install(self, opt, null); }
                        catch (NewerInstalledException nx) { Installer.Log(SetupGate.NewerText(nx.Installed, "cs") + " Nic se nezměnilo (kód " + SetupGate.ExitNewer + ")."); return SetupGate.ExitNewer; }
                        Installer.Log("panel nainstalovaný v " + InstallDir);
                        int rc = SetupGate.ExitOk;
                        // The service is installed only when the arguments ask for it; a failure
                        // changes the exit code to ExitService but the panel is still launched.
                        if (Elevate.SilentService(args))
                        {
                            int svcCode = HostService.InstallFromCode(InstalledExe, !HostService.IsAdmin(), true);
                            Installer.Log(svcCode == 0 ? "služba nainstalovaná" : "služba se nenainstalovala: " + SetupGate.ScriptExitText(svcCode) + " (návratový kód " + SetupGate.ExitService + ")");
                            if (svcCode != 0) rc = SetupGate.ExitService;
                        }
                        else Installer.Log("/noservice: služba se neinstaluje");
                        // The installed panel starts minimized; a launch error does not change the
                        // exit code.
                        if (launch) try { LaunchInstalled(true); } catch { }
                        Installer.Log("hotovo, návratový kód " + rc);
                        return rc;
                    }
                    // A run-only file name skips the wizard and goes straight to the portable
                    // path.
                    if (LibPaths.IsRunOnlyName(Path.GetFileName(self))) opt.RunOnly = true;
                    else
                    {
                        var wizard = new Wizard(opt, self);
                        // A cancelled wizard returns ExitNewer if it found a newer build and
                        // ExitFailed otherwise.
                        if (wizard.ShowDialog() != DialogResult.OK) return wizard.Newer ? SetupGate.ExitNewer : SetupGate.ExitFailed;
                    }
                    if (opt.RunOnly)
                    {
                        // bez instalace, soubory do provozni slozky a spustit
                        portable = true;
                        Portable = true;
                        Installer.ExtractPayload();
                        // DLLs planted beside the setup copy are refused before natives are
                        // preloaded from the install folder.
                        LibLoad.RefusePlanted(Path.GetDirectoryName(Path.GetFullPath(self)), InstallDir);
                        LibLoad.PreloadNative(InstallDir);
                        Run(); return 0;
                    }
                    // After a wizard install this process only exits; the wizard itself launches
                    // the installed panel when asked.
                    return SetupGate.ExitOk;
                }
                catch (Exception e)
                {
                    // Silent setup logs the failure; interactive setup shows a start or install
                    // error depending on the path taken.
                    if (silent) Installer.Log("instalace se nepovedla: " + e.Message + " (návratový kód " + SetupGate.ExitFailed + ")");
                    else MessageBox.Show(Tr.F(portable ? "app.err.start" : "app.err.install", e.Message), "NS Remote", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return SetupGate.ExitFailed;
                }
            }
            // The installed copy completes any pending update step, refreshes its files and
            // registration, then runs the panel.
            Updater.AfterStart(args);
            Installer.ExtractPayload();
            Installer.Register();
            Run();
            return 0;
        }
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        static void Run()
        {
            bool firstInstance;
            // The mutex is created already owned; firstInstance is false when another panel in the
            // same session holds it.
            single = new System.Threading.Mutex(true, "Local\\TeltaRio-Panel", out firstInstance);
            showSignal = new System.Threading.EventWaitHandle(false, System.Threading.EventResetMode.AutoReset, "Local\\TeltaRio-Show");
            if (!firstInstance)
            {
                // A second launch grants foreground rights to the running panel and signals it to
                // show; a minimized second launch just exits.
                if (!StartMinimized)
                {
                    AllowOtherPanels();
                    showSignal.Set();
                }
                return;
            }
            // Background thread, so it does not keep the process alive; each signal shows the
            // panel on its UI thread once the handle exists.
            new System.Threading.Thread(() =>
            {
                while (showSignal.WaitOne())
                {
                    MainForm p = Panel;
                    if (p != null && p.IsHandleCreated) p.BeginInvoke((Action)(() => p.ShowPanel()));
                }
            }) { IsBackground = true, Name = "show-signal" }.Start();
            Panel = new MainForm();
            // Given the foreground window handle, returns the key handler of a capturing session
            // whose own window is foreground or whose host is foreground with that session as its
            // current tab; null leaves the key alone.
            Keys = new KeyHook(fg =>
            {
                foreach (SessionForm sf in Sessions)
                    if (sf.Capturing && sf.IsHandleCreated
                        && (sf.Handle == fg || (sf.Host != null && !sf.Host.IsDisposed && sf.Host.IsHandleCreated && sf.Host.Handle == fg && sf.Host.Current == sf)))
                        return new Action<string, bool>(sf.OnKey);
                return null;
            });
            UiHost = Panel;
            // With the service installed the panel talks to it over the pipe; otherwise the
            // in-process agent pushes changes to the UI and starts once the panel handle exists.
            if (HostService.Installed) HostPipe = new HostService.PipeClient(OnPipeLine);
            else
            {
                HostAgent.I.Changed += HostUI.Push;
                Panel.HandleCreated += (s, e) => HostAgent.I.Init();
            }
            CreateTray();
            Updater.StartWebCheck();
            // The hook and tray are disposed even when the message loop throws.
            try { Application.Run(Panel); }
            finally
            {
                Keys.Dispose();
                Tray?.Dispose();
            }
        }
        static bool updating;
        internal static bool StartMinimized;

        /// <summary>
        /// Kept in a static field so the mutex stays referenced, and owned, while the panel runs.
        /// </summary>
        static System.Threading.Mutex single;
        static void OpenSilentLog(string[] args)
        {
            // dest comes from the log argument as a full path and fallback is a file in the temp
            // folder; each stays null if building it fails.
            string dest = null, fallback = null;
            try { string lf = SetupGate.LogArg(args); if (lf != null) dest = Path.GetFullPath(lf); } catch { }
            try { fallback = Path.Combine(Path.GetTempPath(), SetupGate.LogName); } catch { }
            Installer.OpenLog(dest, fallback);
        }
        /// <summary>
        /// Opens the log before each write, so it works even when Start has not opened it yet.
        /// </summary>
        static void SilentLog(string[] args, string text) { OpenSilentLog(args); Installer.Log(text); }
    }
}

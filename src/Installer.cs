using System;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;

namespace TeltaRio
{
    /// <summary>
    /// Installer/uninstaller merged into TeltaRio.exe: we copy ourselves to the install directory,
    /// create shortcuts and a registry entry, and exit. The uninstaller is the same code
    /// launched from Programs and Features (--uninstall).
    /// </summary>
    static class Installer
    {
        const string UninstKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\TeltaRio";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        static string DesktopLnk => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "NS Remote.lnk");
        static string MenuDir => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "PelroLia");
        static string MenuLnk => Path.Combine(MenuDir, "NS Remote.lnk");

        /// <summary>Version of the installed panel (from the installed TeltaRio.exe), or null.</summary>
        internal static Version PanelVersion()
        {
            try
            {
                // Any error reading the version is treated like no installed panel.
                return File.Exists(Program.InstalledExe)
                    ? SetupGate.Parse(FileVersionInfo.GetVersionInfo(Program.InstalledExe).FileVersion) : null;
            }
            catch { return null; }
        }

        /// <summary>Newer version of any of the installed components (panel or service), or null.</summary>
        internal static Version NewerInstalled() => SetupGate.Newer(Updater.Current, PanelVersion(), HostService.InstalledVersion);

        /// <summary>Setup log opened by OpenLog.</summary>
        static SetupLogWin log;

        /// <summary>Opens the setup log (custom location, else the fallback).</summary>
        internal static void OpenLog(string custom, string fallback)
        {
            // Later calls keep the first file, so one session writes to a single log.
            if (log != null) return;   // ONE file per session
            try { log = SetupLogWin.Open(custom, fallback, HostService.IsAdmin()); } catch { log = null; }
        }

        internal static void Log(string text)
        {
            // Logging must never break setup, so failures are swallowed; with no open log nothing
            // is written.
            try { log?.Write(SetupGate.LogLine(DateTime.Now, Updater.Current, text) + "\r\n"); } catch { }
        }

        /// <summary>
        /// Return: true when a running copy of the installed exe in this session was stopped.
        /// </summary>
        internal static bool Install(string self, SetupOptions o, Action<int, string> progress = null)
        {
            // Never install over a newer installed version.
            Version newer = NewerInstalled();
            // Throwing before any step runs leaves the existing newer install untouched.
            if (newer != null) throw new NewerInstalledException(newer);
            progress?.Invoke(10, Tr.T("setup.prog.stop"));
            Directory.CreateDirectory(Program.InstallDir);
            // Running copies must be stopped before the exe is overwritten, otherwise File.Copy
            // fails on the locked file.
            bool relaunch = StopInstalled();
            progress?.Invoke(30, Tr.T("setup.prog.copy"));
            File.Copy(self, Program.InstalledExe, true);
            progress?.Invoke(50, Tr.T("setup.prog.extract"));
            ExtractPayload();
            progress?.Invoke(70, Tr.T("setup.prog.shortcuts"));
            // Each option is applied both ways, so a reinstall with an option turned off removes
            // what an earlier install created.
            if (o.Desktop) Shortcut(DesktopLnk); else TryDelete(DesktopLnk);
            if (o.StartMenu) { Directory.CreateDirectory(MenuDir); Shortcut(MenuLnk); }
            else TryDelete(MenuLnk);
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                if (o.Autostart)
                    run.SetValue("NS Remote", "\"" + Program.InstalledExe + "\" --minimized");
                else
                    run.DeleteValue("NS Remote", false);
            }
            progress?.Invoke(90, Tr.T("setup.prog.register"));
            Register();
            progress?.Invoke(100, Tr.T("setup.prog.done"));
            return relaunch;
        }

        /// <summary>
        /// Stops running copies of the installed TeltaRio.exe (other than this process).
        /// Return: true = a copy running in this session was stopped.
        /// </summary>
        static bool StopInstalled()
        {
            bool relaunch = false;
            Process self = Process.GetCurrentProcess();
            foreach (Process p in Process.GetProcessesByName("TeltaRio"))
                using (p)
                {
                    try
                    {
                        // Only processes started from the installed path are stopped; a copy of
                        // the same name run from elsewhere, such as the installer itself, is left
                        // alone. MainModule can throw for processes of other users, and the catch
                        // then skips them.
                        if (p.Id == self.Id || !string.Equals(p.MainModule.FileName, Program.InstalledExe, StringComparison.OrdinalIgnoreCase)) continue;
                        // A copy in this session being stopped is what the caller receives as the
                        // return value of Install.
                        if (p.SessionId == self.SessionId) relaunch = true;
                        p.Kill();
                        // The wait is capped at 3 seconds so a process that will not exit cannot
                        // block setup; the copy that follows may then fail on a locked file.
                        p.WaitForExit(3000);
                    }
                    catch { }
                }
            return relaunch;
        }

        /// <summary>Entry in Programs and Features (uninstaller = TeltaRio.exe --uninstall).</summary>
        internal static void Register()
        {
            try
            {
                using (RegistryKey k = Registry.CurrentUser.CreateSubKey(UninstKey))
                {
                    k.SetValue("DisplayName", "NS Remote");
                    k.SetValue("DisplayVersion", Updater.Current.ToString(3));
                    k.SetValue("Publisher", "PelroLia s.r.o.");
                    k.SetValue("DisplayIcon", Program.InstalledExe + ",0");
                    k.SetValue("InstallLocation", Program.InstallDir);
                    k.SetValue("UninstallString", "\"" + Program.InstalledExe + "\" --uninstall");
                    k.SetValue("QuietUninstallString", "\"" + Program.InstalledExe + "\" --uninstall /S");
                    k.SetValue("URLInfoAbout", "https://pelrolia.cz");
                    k.SetValue("HelpLink", "https://pelrolia.cz");
                    k.SetValue("NoModify", 1, RegistryValueKind.DWord);
                    k.SetValue("NoRepair", 1, RegistryValueKind.DWord);
                    // EstimatedSize is in kilobytes: the exe size plus a fixed 2048 KB for the
                    // extracted files; a 3 MB exe gives 3072 + 2048 = 5120.
                    k.SetValue("EstimatedSize", (int)(new FileInfo(Program.InstalledExe).Length / 1024) + 2048, RegistryValueKind.DWord);
                    // InstallDate is written only when absent, so later reinstalls and updates
                    // keep the first date.
                    if (k.GetValue("InstallDate") == null)
                        k.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));   // the date of the first installation
                }
            }
            catch { }
        }

        /// <summary>
        /// Unpacks the embedded files (web.* into web/, lib.* into the directory).
        /// Files that are already identical are not rewritten.
        /// </summary>
        internal static void ExtractPayload() => ExtractPayload(Program.InstallDir, true);

        internal static void ExtractPayload(string dir, bool withWeb)
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            string webDir = Path.Combine(dir, "web");
            if (withWeb) Directory.CreateDirectory(webDir);
            foreach (string res in asm.GetManifestResourceNames())
            {
                string target = null;
                // The four-character prefix is cut off, so "web.index.html" becomes
                // web\index.html; resources with neither prefix are ignored.
                if (withWeb && res.StartsWith("web."))
                    target = Path.Combine(webDir, res.Substring(4));
                else if (res.StartsWith("lib."))
                    target = Path.Combine(dir, res.Substring(4));
                if (target == null) continue;
                // Recreated for every file because target may resolve outside webDir or dir.
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                using (Stream s = asm.GetManifestResourceStream(res))
                {
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    byte[] data = ms.ToArray();
                    // Skipping an identical file avoids a write that would fail on a file held
                    // open by a running copy, and keeps its timestamp unchanged.
                    if (File.Exists(target) && SameBytes(target, data)) continue;   // identical = no write op.
                    try { File.WriteAllBytes(target, data); }
                    catch (IOException) { }   // locked (runtime running) = has been extracted, used as is
                    catch (UnauthorizedAccessException)
                    {
                        // Access denied: delete the file and write it again.
                        try { File.Delete(target); File.WriteAllBytes(target, data); }
                        catch (IOException) { }
                        catch (UnauthorizedAccessException) { }
                    }
                }
            }
        }

        internal static string Licence()
        {
            // Throws if licence.txt is not embedded, since the stream is null.
            using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream("licence.txt"))
            using (StreamReader r = new StreamReader(s, System.Text.Encoding.UTF8))
                return r.ReadToEnd();
        }

        internal static bool Uninstall(bool silent)
        {
            // Read before the prompt so the UAC notice can be added to the question.
            bool svc = HostService.Installed;
            if (!silent && MessageBox.Show(Tr.T("setup.un.ask") + (svc && !HostService.IsAdmin() ? Tr.T("setup.un.uac") : ""), "NS Remote", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return false;
            // Keep the computer's identity (computers.dat) only when the user asks for it;
            // by default the uninstall is clean.
            bool keepId = !silent && File.Exists(Path.Combine(Program.InstallDir, "computers.dat"))
                          && MessageBox.Show(Tr.T("setup.un.keep"), "NS Remote",
                              MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes;
            if (svc)
            {
                HostService.UninstallService(!HostService.IsAdmin());   // elevated via UAC when not admin
                // Checking again after the call catches a refused UAC prompt or a failed script;
                // returning here leaves every file and registry entry in place so the uninstall
                // can be repeated.
                if (HostService.Installed)
                {
                    Log("odinstalace se nepovedla: služba NS Remote se neodebrala (UAC odmítnuto nebo chyba skriptu), nic se nesmazalo");
                    if (!silent) MessageBox.Show(Tr.T("setup.un.svcfail"), "NS Remote",
                        MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return false;
                }
            }
            // Running copies are stopped before any file is deleted, so their exe and extracted
            // libraries are not held open.
            StopInstalled();
            TryDelete(DesktopLnk);
            TryDelete(MenuLnk);
            // The menu folder is removed only when empty, since it can hold other entries.
            try { if (Directory.Exists(MenuDir) && Directory.GetFileSystemEntries(MenuDir).Length == 0) Directory.Delete(MenuDir); } catch { }
            try { using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey, true)) run?.DeleteValue("NS Remote", false); } catch { }
            try { Registry.CurrentUser.DeleteSubKeyTree(UninstKey, false); } catch { }

            // All files and directories in InstallDir, except the running exe and the kept identity.
            foreach (string f in Directory.GetFiles(Program.InstallDir))
                if (!(keepId && Path.GetFileName(f) == "computers.dat") &&
                    !f.Equals(Program.InstalledExe, StringComparison.OrdinalIgnoreCase))
                    TryDelete(f);
            foreach (string d in Directory.GetDirectories(Program.InstallDir))
                try { Directory.Delete(d, true); } catch { }
            // The computer's identity in DataDir stays; tell the user where it is.
            bool idKept = Directory.Exists(HostService.DataDir);
            Log("odinstalováno" + (idKept ? " (identita počítače v " + HostService.DataDir + " zůstává)" : ""));
            if (!silent) MessageBox.Show(Tr.T("setup.un.done") + (idKept ? Tr.F("setup.un.idleft", HostService.DataDir) : ""), "NS Remote",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // The running exe (and the directory) are removed by a detached cmd after this process exits.
            string ucmd = Elevate.CleanupCmd(Environment.SystemDirectory, keepId ? Program.InstalledExe : Program.InstallDir, keepId);
            if (ucmd != null)
            {
                ProcessStartInfo si = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"), ucmd);
                si.CreateNoWindow = true; si.UseShellExecute = false; si.WorkingDirectory = Environment.SystemDirectory; Process.Start(si)?.Dispose();
            }
            return true;
        }

        /// <summary>Bytes of an embedded resource, or null.</summary>
        internal static byte[] PayloadBytes(string resource)
        {
            try
            {
                using (Stream s = Assembly.GetExecutingAssembly().GetManifestResourceStream(resource))
                {
                    // A missing resource gives null rather than an exception.
                    if (s == null) return null;
                    MemoryStream ms = new MemoryStream();
                    s.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch { return null; }
        }

        static bool SameBytes(string path, byte[] data)
        {
            FileInfo fi = new FileInfo(path);
            // Comparing lengths first makes the index loop below stay in range, since both arrays
            // then have the same length.
            if (fi.Length != data.Length) return false;
            byte[] cur = File.ReadAllBytes(path);
            for (int i = 0; i < cur.Length; i++) if (cur[i] != data[i]) return false;
            return true;
        }

        static void TryDelete(string p) { try { if (File.Exists(p)) File.Delete(p); } catch { } }

        static void Shortcut(string lnk)
        {
            dynamic sh = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic s = sh.CreateShortcut(lnk);
            s.TargetPath = Program.InstalledExe;
            s.WorkingDirectory = Program.InstallDir;
            s.IconLocation = Program.InstalledExe + ",0";
            s.Description = Tr.T("setup.shortcut.desc");
            s.Save();
        }
    }
}

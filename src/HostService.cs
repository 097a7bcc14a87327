using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;

namespace TeltaRio
{
    /// <summary>
    /// Sluzba TeltaRioHost (SYSTEM) a jeji pomocnik v konzolove relaci: datova slozka v ProgramData,
    /// instalace a odinstalace pres skripty Elevate, stav ve Windows a roura mezi panelem a pomocnikem.
    /// Roura nese radky JSON zakoncene \n: panel posila prikazy, pomocnik odpovida tomu, kdo se ptal,
    /// a zmeny stavu posila vsem (Broadcast).
    /// </summary>
    internal static partial class HostService
    {
        internal const string SvcName = "TeltaRioHost";
        internal const string PipeName = "TeltaRioHost";
        const string ServicesKey = @"SYSTEM\CurrentControlSet\Services";
        const long LogMax = 2 * 1024 * 1024;

        internal static readonly string DataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "TeltaRio");
        internal static readonly string ProgDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "TeltaRio");
        internal static readonly string ProgExe = Path.Combine(ProgDir, "TeltaRio.exe");

        /// <summary>Tento proces je pomocnik sluzby (--host-helper).</summary>
        internal static bool IsHelper;
        /// <summary>Datova slozka prosla kontrolou; do te doby jde log do protokolu udalosti.</summary>
        internal static bool DataReady;

        [DllImport("kernel32.dll")] static extern ulong GetTickCount64();
        [DllImport("kernel32.dll")] static extern IntPtr GetCurrentProcess();
        [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(IntPtr h);
        [DllImport("kernel32.dll", SetLastError = true)] static extern IntPtr OpenProcess(int access, bool inherit, uint pid);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool QueryFullProcessImageNameW(IntPtr h, int flags, StringBuilder name, ref int size);
        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeServerProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle pipe, out uint pid);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool OpenProcessToken(IntPtr h, int access, out IntPtr token);
        [DllImport("advapi32.dll", SetLastError = true)]
        static extern bool GetKernelObjectSecurity(IntPtr h, int info, byte[] sd, uint len, out uint needed);
        [DllImport("advapi32.dll", SetLastError = true)] static extern bool SetKernelObjectSecurity(IntPtr h, int info, byte[] sd);
        const int DaclInfo = 4, ReadControl = 0x20000, WriteDac = 0x40000;

        internal static void Log(string s)
        {
            // Pred kontrolou datove slozky se do ni nepise: radek jde do protokolu udalosti.
            if (!DataReady) { try { EventLog.WriteEntry(SvcName, s); } catch { } return; }
            // Jedna zaloha service.log.1, jak ji cte balik logu pro podporu.
            try
            {
                string p = Path.Combine(DataDir, "service.log");
                if (LogFile.Append(p, DateTime.Now.ToString("s") + " " + s + "\r\n", LogMax, 2)) DataDirWin.SecureFile(p);
            }
            catch { }
        }

        internal static bool IsAdmin()
        {
            try { using (var id = WindowsIdentity.GetCurrent()) return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator); }
            catch { return false; }
        }

        internal static bool Installed => Status() != null;
        internal static bool Running => Status() == ServiceControllerStatus.Running;

        static ServiceControllerStatus? Status()
        {
            try { using (var sc = new ServiceController(SvcName)) return sc.Status; }
            catch { return null; }
        }

        /// <summary>Verze programu, ktery sluzba spousti (ImagePath v registru), nebo null.</summary>
        internal static Version InstalledVersion
        {
            get
            {
                try
                {
                    string img;
                    using (var k = Registry.LocalMachine.OpenSubKey(ServicesKey + "\\" + SvcName))
                        img = (k?.GetValue("ImagePath") as string)?.Trim();
                    if (string.IsNullOrEmpty(img)) return null;
                    // "C:\Program Files\TeltaRio\TeltaRio.exe" --service
                    string exe = img.StartsWith("\"") ? img.Substring(1, img.IndexOf('"', 1) - 1)
                        : img.Substring(0, img.IndexOf(".exe", StringComparison.OrdinalIgnoreCase) + 4);
                    return File.Exists(exe) ? SetupGate.Parse(FileVersionInfo.GetVersionInfo(exe).FileVersion) : null;
                }
                catch { return null; }
            }
        }

        internal static SvcState.Kind Probe()
        {
            bool inScm = Installed;
            RegistryKey services = null;
            try { services = Registry.LocalMachine.OpenSubKey(ServicesKey); } catch { }
            using (services) return Probe(inScm, services);
        }

        /// <summary>Klic sluzby pod services; null services = registr nejde cist.</summary>
        internal static SvcState.Kind Probe(bool inScm, RegistryKey services)
        {
            bool? keyExists = null;
            bool deleteFlag = false;
            if (services != null)
                try
                {
                    using (var k = services.OpenSubKey(SvcName))
                    {
                        keyExists = k != null;
                        deleteFlag = k != null && k.GetValue("DeleteFlag") is int f && f != 0;
                    }
                }
                catch { keyExists = null; }
            return SvcState.Decide(inScm, keyExists, deleteFlag);
        }

        // ----- instalace a odinstalace (skripty Elevate v PowerShellu) -----

#if DEBUG
        const bool RequireSig = false;
#else
        const bool RequireSig = true;
#endif

        /// <summary>
        /// Instalace sluzby z exe (kopie do Program Files, podpis, --install-service). Vraci kod skriptu:
        /// 0 v poradku, 14 Windows maji sluzbu rozpracovanou, -1 UAC odmitnuto nebo PowerShell nejde spustit.
        /// </summary>
        internal static int InstallFromCode(string exe, bool elevate, bool quiet)
        {
            return RunScript(Elevate.InstallScript(exe, Updater.Current, RequireSig, quiet), elevate);
        }

        internal static bool UninstallService(bool elevate) => RunScript(Elevate.UninstallScript(), elevate) == 0;

        static int RunScript(string script, bool elevate)
        {
            if (script == null) return SetupGate.ScriptNotRun;
            var si = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, @"WindowsPowerShell\v1.0\powershell.exe"),
                Elevate.PsArgs(script))
            { UseShellExecute = elevate, CreateNoWindow = !elevate, WindowStyle = ProcessWindowStyle.Hidden,
              WorkingDirectory = Environment.SystemDirectory };
            // Bez spravce se Windows zeptaji (UAC); odmitnuti je Win32Exception 1223.
            if (elevate) si.Verb = "runas";
            try
            {
                using (Process p = Process.Start(si))
                {
                    if (p == null) return SetupGate.ScriptNotRun;
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Exception) { return SetupGate.ScriptNotRun; }
        }

        // ----- pomocnik: znacka relace, start systemu, overeni identity panelem -----

        /// <summary>Znacka probihajiciho pripojeni pro odlozenou aktualizaci sluzby (jen pomocnik).</summary>
        internal static void SessionMark(bool active)
        {
            if (!IsHelper || !DataReady) return;
            string p = Path.Combine(DataDir, SvcUpdate.MarkName);
            try
            {
                if (active) DataDirWin.WriteAtomic(p, SvcUpdate.Mark(DateTime.UtcNow), true);
                else if (File.Exists(p)) File.Delete(p);
            }
            catch (Exception e) { Log("znacka relace: " + e.Message); }
        }

        /// <summary>Tento start Windows: BootId z registru a cas startu (Unix s).</summary>
        internal static HostPause.BootMark BootNow()
        {
            long? id = null;
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Session Manager\Memory Management\PrefetchParameters"))
                    if (k?.GetValue("BootId") is int b) id = (uint)b;
            }
            catch { }
            long up = (long)(GetTickCount64() / 1000);
            return new HostPause.BootMark(id, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - up);
        }

        /// <summary>
        /// Panel overuje, ze rouru drzi pomocnik (ucet, obraz procesu): k tomu potrebuje od prihlaseneho
        /// uzivatele (Interactive) otevrit proces pomocnika a jeho token jen pro dotaz.
        /// </summary>
        internal static void AllowPanelIdentityCheck()
        {
            var interactive = new SecurityIdentifier(WellKnownSidType.InteractiveSid, null);
            try
            {
                AllowOn(GetCurrentProcess(), interactive, PanelDacl.ProcessQueryLimited);
                if (!OpenProcessToken(GetCurrentProcess(), ReadControl | WriteDac, out IntPtr t))
                    throw new Win32Exception(Marshal.GetLastWin32Error());
                try { AllowOn(t, interactive, PanelDacl.TokenQuery); }
                finally { CloseHandle(t); }
            }
            catch (Exception e) { Log("pomocnik: panel nebude moct overit rouru (" + e.Message + ")"); }
        }

        static void AllowOn(IntPtr h, SecurityIdentifier sid, int mask)
        {
            GetKernelObjectSecurity(h, DaclInfo, null, 0, out uint need);
            if (need == 0) throw new Win32Exception(Marshal.GetLastWin32Error());
            var sd = new byte[need];
            if (!GetKernelObjectSecurity(h, DaclInfo, sd, need, out need)) throw new Win32Exception(Marshal.GetLastWin32Error());
            byte[] updated = PanelDacl.DaclWithAllow(sd, sid, mask);
            if (updated != null && !SetKernelObjectSecurity(h, DaclInfo, updated)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }

        // ----- roura: server v pomocnikovi -----

        static readonly List<StreamWriter> clients = new List<StreamWriter>();

        /// <summary>Pomocnik prijima panely; kazdy radek jde do handleru a jeho odpoved zpet tazateli.</summary>
        internal static void PipeServer(Func<string, string> handler)
        {
            new Thread(() =>
            {
                while (true)
                {
                    NamedPipeServerStream p = null;
                    try
                    {
                        p = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 8, PipeTransmissionMode.Byte,
                            PipeOptions.None, 0, 0, PipeAcl());
                        p.WaitForConnection();
                    }
                    catch (Exception e)
                    {
                        p?.Dispose();
                        Log("roura: " + e.Message);
                        Thread.Sleep(2000);
                        continue;
                    }
                    NamedPipeServerStream conn = p;
                    new Thread(() => Serve(conn, handler)) { IsBackground = true, Name = "host-pipe-client" }.Start();
                }
            }) { IsBackground = true, Name = "host-pipe" }.Start();
        }

        // Vlastnik SYSTEM (panel to kontroluje), pripojit se smi jen prihlaseny uzivatel.
        static PipeSecurity PipeAcl()
        {
            var sys = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
            var ps = new PipeSecurity();
            ps.SetOwner(sys);
            ps.AddAccessRule(new PipeAccessRule(sys, PipeAccessRights.FullControl, AccessControlType.Allow));
            ps.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null),
                PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return ps;
        }

        /// <summary>Jedno spojeni s panelem: radky dovnitr, odpovedi ven, do konce spojeni.</summary>
        internal static void Serve(Stream s, Func<string, string> handler)
        {
            var w = new StreamWriter(s, new UTF8Encoding(false));
            lock (clients) clients.Add(w);
            try
            {
                var r = new StreamReader(s, new UTF8Encoding(false));
                string line;
                while ((line = r.ReadLine()) != null)
                {
                    string reply;
                    try { reply = handler(line); }
                    catch (Exception e) { Log("roura: prikaz selhal (" + e.Message + ")"); reply = null; }
                    if (reply != null) WriteLine(w, reply);
                }
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
            finally
            {
                lock (clients) clients.Remove(w);
                try { s.Dispose(); } catch { }
            }
        }

        /// <summary>Zmena stavu vsem pripojenym panelum.</summary>
        internal static void Broadcast(string json)
        {
            StreamWriter[] all;
            lock (clients) all = clients.ToArray();
            foreach (StreamWriter w in all) WriteLine(w, json);
        }

        static bool WriteLine(StreamWriter w, string line)
        {
            try { lock (w) { w.Write(line + "\n"); w.Flush(); } return true; }
            catch { return false; }
        }

        // ----- roura: klient v panelu -----

        /// <summary>
        /// Panel se sluzbou: spojeni s pomocnikem se drzi a obnovuje na pozadi. Nic se neposle, dokud
        /// neni overeno, ze rouru drzi pomocnik (SYSTEM, Program Files\TeltaRio\TeltaRio.exe).
        /// Prvni overene spojeni posle hostresume (spusteny panel rusi pauzu z Ukoncit NS Remote).
        /// Vypadek spojeni hlasi jako hoststate se svcdown.
        /// </summary>
        internal sealed class PipeClient
        {
            const string Down = "{\"t\":\"hoststate\",\"service\":true,\"svcdown\":true}";
            readonly Action<string> onLine;
            readonly object sendGate = new object();
            Task sending = Task.CompletedTask;
            volatile StreamWriter writer;

            internal PipeClient(Action<string> onLine)
            {
                this.onLine = onLine;
                new Thread(Loop) { IsBackground = true, Name = "host-pipe" }.Start();
            }

            internal bool Connected => writer != null;

            /// <summary>Odeslani bez cekani, v poradi volani.</summary>
            internal void Send(string json)
            {
                lock (sendGate) sending = sending.ContinueWith(_ => SendNow(json), TaskScheduler.Default);
            }

            internal bool SendNow(string json)
            {
                StreamWriter w = writer;
                return w != null && WriteLine(w, json);
            }

            void Loop()
            {
                bool up = true, resumed = false;
                while (true)
                {
                    try
                    {
                        using (var p = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut))
                        {
                            p.Connect(1000);
                            if (ServerProblem(p) == null)
                            {
                                var w = new StreamWriter(p, new UTF8Encoding(false));
                                var r = new StreamReader(p, new UTF8Encoding(false));
                                writer = w;
                                up = true;
                                if (!resumed) resumed = SendNow("{\"t\":\"hostresume\"}");
                                SendNow("{\"t\":\"hoststate?\"}");
                                string line;
                                while ((line = r.ReadLine()) != null) Deliver(line);
                            }
                        }
                    }
                    catch { }
                    writer = null;
                    // Vypadek se hlasi jednou, ne pri kazdem dalsim pokusu.
                    if (up) { up = false; Deliver(Down); }
                    Thread.Sleep(2000);
                }
            }

            void Deliver(string line)
            {
                try { onLine(line); } catch { }
            }
        }

        /// <summary>Null, kdyz rouru drzi pomocnik sluzby; jinak duvod, proc se mu nic neposle.</summary>
        static string ServerProblem(NamedPipeClientStream p)
        {
            try
            {
                var owner = p.GetAccessControl().GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
                bool ownerIsSystem = owner != null && owner.IsWellKnown(WellKnownSidType.LocalSystemSid);
                if (!GetNamedPipeServerProcessId(p.SafePipeHandle, out uint pid)) return "server roury nejde zjistit";
                string sid = null, image = null;
                IntPtr h = OpenProcess(PanelDacl.ProcessQueryLimited, false, pid);
                if (h == IntPtr.Zero) return "proces serveru roury nejde otevrit";
                try
                {
                    var sb = new StringBuilder(1024);
                    int n = sb.Capacity;
                    if (QueryFullProcessImageNameW(h, 0, sb, ref n)) image = sb.ToString();
                    if (OpenProcessToken(h, PanelDacl.TokenQuery, out IntPtr t))
                        try { using (var id = new WindowsIdentity(t)) sid = id.User?.Value; }
                        finally { CloseHandle(t); }
                }
                finally { CloseHandle(h); }
                return Elevate.PipeServerProblem(ownerIsSystem, sid, image, ProgExe);
            }
            catch (Exception e) { return "rouru nejde overit: " + e.Message; }
        }
    }
}

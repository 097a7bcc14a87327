using System;
using System.IO;
using System.ServiceProcess;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace TeltaRio
{
    /// <summary>
    /// Privileged actions: Request writes a ticket and signals the service; Handle runs inside the
    /// service and checks the ticket.
    /// </summary>
    static class ServiceAction
    {
        // Custom ExecuteCommand identifiers for the host service.
        internal const int CmdSas = 200;
        internal const int CmdRestart = 201;
        internal const int CmdShutdown = 202;

        // Only a SYSTEM service may generate the secure attention sequence.
        // SendSAS(FALSE) simulates it for the secure desktop. Microsoft policy
        // permits this only when SoftwareSASGeneration includes service bit 1.
        [DllImport("sas.dll")]
        static extern void SendSAS(bool asUser);

        // Ask the SYSTEM service to run an action.
        //
        // The pending command is a SINGLE registry value holding cmd and time
        // together, written in one call. The service rejects a command without a
        // matching, fresh entry, so a leftover entry cannot be replayed.
        internal static bool Request(int cmd)
        {
            // Returns false without touching the registry unless this process runs as SYSTEM.
            if (!MediaCapture.AsSystem) return false;
            try
            {
                // UTC ticks keep the age check independent of time zone and daylight saving
                // changes.
                string val = cmd + "|" + DateTime.UtcNow.Ticks;
                using (var k = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\TeltaRio"))
                    k.SetValue("Pending", val, RegistryValueKind.String);
                // The ticket is written first so Handle already finds it. Custom service command
                // codes must lie in 128–255, which 200–202 do.
                using (var sc = new ServiceController(HostService.SvcName))
                    sc.ExecuteCommand(cmd);
                return true;
            }
            catch (Exception ex)
            {
                HostAgent.Log("prikaz sluzbe " + cmd + ": " + ex.Message);
                return false;
            }
        }

        internal static void Handle(int cmd)
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\TeltaRio", true))
                {
                    string pending = k?.GetValue("Pending") as string;
                    // The value is removed before validation, so a ticket is consumed by the first
                    // command that arrives, valid or not.
                    k?.DeleteValue("Pending", false);
                    // One write carries both: a command and the moment it was written.
                    string[] part = (pending ?? "").Split('|');
                    // Rejected unless the text is exactly "cmd|ticks", names this command and is
                    // at most 15 seconds old or ahead.
                    if (part.Length != 2 || part[0] != cmd.ToString() ||
                        !long.TryParse(part[1], out long issued) ||
                        Math.Abs((DateTime.UtcNow - new DateTime(issued, DateTimeKind.Utc)).TotalSeconds) > 15)
                    {
                        HostService.Log("prikaz " + cmd + " bez platneho listku - odmitnut");
                        return;
                    }
                }
                if (cmd == CmdSas)
                {
                    // Bit 1 lets a service submit the Ctrl+Alt+Del sequence.
                    using (var k = Registry.LocalMachine.CreateSubKey(
                        @"SOFTWARE\Microsoft\Windows\CurrentVersion\Policies\System"))
                    {
                        // A missing or non-DWORD value counts as 0. Existing bits are kept; only
                        // bit 1 is added.
                        int cur = k.GetValue("SoftwareSASGeneration") is int v ? v : 0;
                        if ((cur & 1) == 0)
                            k.SetValue("SoftwareSASGeneration", cur | 1, RegistryValueKind.DWord);
                    }
                    SendSAS(false);
                    HostService.Log("Ctrl+Alt+Del na dalku");
                }
                else if (cmd == CmdShutdown)
                {
                    HostService.Log("vypnuti na dalku");
                    // The full System32 path avoids running another shutdown.exe found first by
                    // search. /f closes applications without asking, /t 2 waits two seconds.
                    ProcGate.Start(new System.Diagnostics.ProcessStartInfo(
                        Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
                        "/s /f /t 2 /d p:0:0 /c \"" + Tr.T("host.shutdown.reason") + "\"")
                        { UseShellExecute = false, CreateNoWindow = true });
                }
                else if (cmd == CmdRestart)
                {
                    HostService.Log("restart na dalku");
                    ProcGate.Start(new System.Diagnostics.ProcessStartInfo(
                        Path.Combine(Environment.SystemDirectory, "shutdown.exe"),
                        "/r /f /t 2 /d p:0:0 /c \"" + Tr.T("host.restart.reason") + "\"")
                        { UseShellExecute = false, CreateNoWindow = true });
                }
            }
            catch (Exception ex) { HostService.Log("prikaz " + cmd + ": " + ex.Message); }
        }
    }
}

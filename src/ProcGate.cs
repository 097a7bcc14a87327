using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;

namespace TeltaRio
{
    /// <summary>
    /// Spuštění procesu ze služby (SYSTEM) bez dědění handlů: Process.Start s
    /// UseShellExecute = false předá dítěti všechny dědičné handly služby (roury, tokeny),
    /// proto CreateProcess s bInheritHandles = false. Proces se nesleduje.
    /// </summary>
    internal static class ProcGate
    {
        private const uint CreateNoWindow = 0x08000000;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct StartupInfo
        {
            public int cb;
            public string lpReserved, lpDesktop, lpTitle;
            public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars, dwFillAttribute, dwFlags;
            public short wShowWindow, cbReserved2;
            public IntPtr lpReserved2, hStdInput, hStdOutput, hStdError;
        }

        [StructLayout(LayoutKind.Sequential)]
        internal struct ProcInfo { public IntPtr hProcess, hThread; public int dwProcessId, dwThreadId; }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool CreateProcessW(string app, StringBuilder cmd, IntPtr pa, IntPtr ta, bool inherit,
            uint flags, IntPtr env, string dir, ref StartupInfo si, out ProcInfo pi);
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr h);

        internal static void Start(ProcessStartInfo psi)
        {
            var si = new StartupInfo { cb = Marshal.SizeOf(typeof(StartupInfo)) };
            // Program = FileName (plná cesta, nic se nehledá); příkazová řádka začíná jeho jménem v uvozovkách.
            var cmd = new StringBuilder("\"" + psi.FileName + "\"" + (string.IsNullOrEmpty(psi.Arguments) ? "" : " " + psi.Arguments));
            if (!CreateProcessW(psi.FileName, cmd, IntPtr.Zero, IntPtr.Zero, false, psi.CreateNoWindow ? CreateNoWindow : 0,
                    IntPtr.Zero, string.IsNullOrEmpty(psi.WorkingDirectory) ? null : psi.WorkingDirectory, ref si, out ProcInfo pi))
                throw new Win32Exception(Marshal.GetLastWin32Error());
            CloseHandle(pi.hThread);
            CloseHandle(pi.hProcess);
        }
    }
}

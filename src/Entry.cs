using System;
using System.Runtime.InteropServices;

namespace TeltaRio
{
    /// <summary>
    /// Wrapper Main that sets the default DLL search directories before the
    /// rest of the program loads, then hands off to Program.Run and reports
    /// whether that call succeeded.
    /// </summary>
    internal static class Entry
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool SetDefaultDllDirectories(uint flags);

        [STAThread]
        private static int Main(string[] args)
        {
            bool early = false;
            try
            {
                // The flag value is LOAD_LIBRARY_SEARCH_USER_DIRS | LOAD_LIBRARY_SEARCH_SYSTEM32
                // (0x400 | 0x800); the application directory is not in the default search set
                // afterwards.
                early = SetDefaultDllDirectories(0x00000C00); // USER_DIRS | SYSTEM32
            }
            catch (EntryPointNotFoundException)
            {
                // API not available on this system: skip silently
            }
            // early stays false when the entry point is missing or the call fails.
            return Program.Run(args, early);
        }
    }
}

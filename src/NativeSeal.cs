using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;

namespace TeltaRio
{
    /// <summary>
    /// Nativní knihovna ve složce knihoven: zapíše se jako nový soubor s DACL jen pro čtení
    /// a spuštění (i vlastník bez práva měnit DACL) a zavede se přes držený handle, takže ji
    /// mezi kontrolou a načtením nikdo nevymění.
    /// </summary>
    internal static class NativeSeal
    {
        // Mono mimo Windows nema DACL souboru (WindowsIdentity.User ani GetAccessControl tam
        // nejdou): knihovna se tam zapise bez DACL a kontroluji se jen jeji bajty.
        static readonly bool NoDacl = Environment.OSVersion.Platform != PlatformID.Win32NT;

        internal static void WriteAndLoad(string path, byte[] bytes)
        {
            // CreateNew: cokoli, co na cestě už leží, se nepřepisuje.
            using (var w = new FileStream(path, FileMode.CreateNew, FileSystemRights.Write, FileShare.None,
                4096, FileOptions.None, NoDacl ? null : SealedSd()))
                w.Write(bytes, 0, bytes.Length);
            using (var f = LibLoad.Pin(path))
            {
                string bad = SdProblem(f);
                if (bad != null)
                    throw new FileLoadException(Tr.F("lib.check", new object[] { path, bad }));
                if (!LibPaths.SameBytes(LibLoad.ReadAll(f), bytes))
                    throw new FileLoadException(Tr.F("lib.differs2", new object[] { path }));
                // Závislosti jen ze složky knihovny a ze system32.
                if (LibLoad.LoadLibraryExW(path, IntPtr.Zero, LibLoad.SearchDllLoadDir | LibLoad.SearchSystem32) == IntPtr.Zero)
                    throw new FileLoadException(Tr.F("lib.loadfail", new object[] { path, Marshal.GetLastWin32Error() }));
            }
        }

        // Vlastník = tento uživatel; uživatel a OWNER RIGHTS jen čtení a spuštění, SYSTEM a Administrators plně.
        private static FileSecurity SealedSd()
        {
            var sd = new FileSecurity();
            sd.SetOwner(WindowsIdentity.GetCurrent().User);
            sd.SetAccessRuleProtection(true, false);
            sd.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User, FileSystemRights.ReadAndExecute, AccessControlType.Allow));
            sd.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier("S-1-3-4"), FileSystemRights.ReadAndExecute, AccessControlType.Allow));
            sd.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(DataGuard.SystemSid), FileSystemRights.FullControl, AccessControlType.Allow));
            sd.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(DataGuard.AdminsSid), FileSystemRights.FullControl, AccessControlType.Allow));
            return sd;
        }

        /// <summary>
        /// Proč otevřený soubor není zapečetěný (null = je): zápis smí jen SYSTEM a
        /// Administrators, a vlastník mimo ně musí mít omezené OWNER RIGHTS, jinak si DACL změní.
        /// </summary>
        internal static string SdProblem(FileStream f)
        {
            if (NoDacl) return null;
            var sd = new RawSecurityDescriptor(f.GetAccessControl().GetSecurityDescriptorBinaryForm(), 0);
            if (sd.DiscretionaryAcl == null) return "bez DACL";
            bool ownerRights = false;
            foreach (GenericAce ace in sd.DiscretionaryAcl)
            {
                var q = ace as QualifiedAce;
                if (q == null) return "neznamy zaznam v DACL";
                if (q.AceQualifier == AceQualifier.AccessDenied) continue;
                if (q.AceQualifier != AceQualifier.AccessAllowed) return "neznamy zaznam v DACL";
                string sid = q.SecurityIdentifier.Value;
                if (sid == "S-1-3-4") ownerRights = true;
                if (((uint)q.AccessMask & DataGuard.Dangerous) != 0 && !DataGuard.TrustedSid(sid))
                    return "zapis pro " + sid;
            }
            if (!ownerRights && !DataGuard.TrustedSid(sd.Owner?.Value))
                return "vlastnik " + (sd.Owner?.Value ?? "?") + " muze zmenit opravneni";
            return null;
        }

        /// <summary>Knihovnu má načtenou jiný proces TeltaRio (jiné okno NS Remote).</summary>
        internal static bool HeldAsImage(string path)
        {
            int me = Process.GetCurrentProcess().Id;
            foreach (Process p in Process.GetProcessesByName("TeltaRio"))
                using (p)
                {
                    try
                    {
                        if (p.Id == me) continue;
                        foreach (ProcessModule m in p.Modules)
                            if (string.Equals(m.FileName, path, StringComparison.OrdinalIgnoreCase)) return true;
                    }
                    catch { }   // proces jiného účtu nebo už skončil
                }
            return false;
        }
    }
}

/*
 * Hooks assembly resolution so that library assemblies come from the library folder. Each file is
 * pinned and read, its identity is checked, its bytes are compared with the copy embedded in the
 * exe, and it is loaded from bytes and rechecked. Results are cached per file name. Native DLL
 * search is narrowed to system32 plus explicitly added folders. Native libraries are either
 * rewritten from the embedded copy or verified byte for byte before LoadLibraryExW. Helpers
 * resolve canonical paths via an open handle and throw when LibPaths reports configuration or
 * planted-file problems.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;

namespace TeltaRio
{
    /// <summary>
    /// Načítání knihoven ze složky knihoven. Managed knihovny se načtou z bajtů až
    /// po porovnání s kopií uloženou v exe a po kontrole identity; nativní knihovny
    /// se zavádějí s omezeným hledáním DLL.
    /// </summary>
    internal static class LibLoad
    {
        /// <summary>
        /// Set once by Register; later calls leave the first directory in place.
        /// </summary>
        private static string dir;
        /// <summary>
        /// Keyed by file name, case-insensitively. The cache matters because every
        /// Assembly.Load(byte[]) call yields a distinct assembly, so resolving twice must return
        /// the same instance.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, Assembly> loaded =
            new System.Collections.Generic.Dictionary<string, Assembly>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// LOAD_WITH_ALTERED_SEARCH_PATH: dependencies are searched starting from the loaded DLL's
        /// own folder.
        /// </summary>
        private const uint LoadWithAlteredSearchPath = 8;
        /// <summary>
        /// LOAD_LIBRARY_SEARCH_DLL_LOAD_DIR: the folder of the DLL being loaded.
        /// </summary>
        internal const uint SearchDllLoadDir = 0x100;
        /// <summary>
        /// LOAD_LIBRARY_SEARCH_USER_DIRS: folders added with AddDllDirectory.
        /// </summary>
        private const uint SearchUserDirs = 0x400;
        internal const uint SearchSystem32 = 0x800;

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern Microsoft.Win32.SafeHandles.SafeFileHandle CreateFileW(
            string name, uint access, uint share, IntPtr sa, uint disp, uint flags, IntPtr tmpl);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern uint GetFinalPathNameByHandleW(
            Microsoft.Win32.SafeHandles.SafeFileHandle h, StringBuilder buf, uint len, uint flags);

        internal static void Register(string libDir)
        {
            if (dir != null)
                return;
            dir = libDir;
            AppDomain.CurrentDomain.AssemblyResolve += OnResolve;
        }

        internal static void AllowExeDir(string exeDir)
        {
            // AddDllDirectory returns a zero cookie on failure. The error code is read
            // immediately, before any other call can overwrite it.
            if (AddDllDirectory(exeDir) == IntPtr.Zero)
                throw new InvalidOperationException(Tr.F("lib.adddir",
                    new object[] { exeDir, Marshal.GetLastWin32Error() }));
        }

        /// <summary>DLL se pak hledají jen v system32 a v přidaných složkách.</summary>
        internal static void HardenDllSearch(string libDir)
        {
            // Created first so that AddDllDirectory is given a folder that exists.
            Directory.CreateDirectory(libDir);
            // With only user folders and system32 allowed, the application folder and PATH drop
            // out of the default search, which is why AllowExeDir exists separately.
            if (!SetDefaultDllDirectories(SearchUserDirs | SearchSystem32))
                throw new InvalidOperationException(Tr.F("lib.harden",
                    new object[] { Marshal.GetLastWin32Error() }));
            if (AddDllDirectory(libDir) == IntPtr.Zero)
                throw new InvalidOperationException(Tr.F("lib.adddir",
                    new object[] { libDir, Marshal.GetLastWin32Error() }));
        }

        internal static void RefuseConfig(string exePath)
        {
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            // Passes the configuration file, the private bin path and whether a domain manager is
            // set; any non-null reason aborts startup with an exception.
            string why = LibPaths.ConfigRefusal(exePath, File.Exists, setup.ConfigurationFile,
                setup.PrivateBinPath, AppDomain.CurrentDomain.DomainManager != null);
            if (why != null)
                throw new InvalidOperationException(Tr.F("lib.cfg", new object[] { why }));
        }

        private static Assembly OnResolve(object sender, ResolveEventArgs e)
        {
            // A null candidate lets other resolvers or the runtime handle the name as usual.
            string path = LibPaths.Candidate(dir, e.Name);
            if (path == null)
                return null;                 // Cizí jméno, ne naše knihovna.
            // The lock makes concurrent resolves of the same library share one load and one cache
            // entry.
            lock (loaded)
            {
                string key = Path.GetFileName(path);
                Assembly done;
                if (loaded.TryGetValue(key, out done))
                    return done;
                if (!File.Exists(path))
                    return null;
                byte[] bytes;
                AssemblyName disk;
                // FileShare.Read blocks writers and deletion while the bytes are read and the name
                // is checked, so both checks see the same file.
                using (var f = Pin(path))    // Držím soubor, nejde vyměnit.
                {
                    bytes = ReadAll(f);
                    try { disk = AssemblyName.GetAssemblyName(path); }
                    catch { disk = null; }   // Není to .NET knihovna, kontrola identity ji odmítne.
                }
                string why;
                if (!LibPaths.IdentityOk(e.Name, disk, out why))
                    throw new FileLoadException(Tr.F("lib.check", new object[] { path, why }));
                // The embedded copy is looked up as "lib." plus the file name; any byte difference
                // throws instead of loading.
                if (!LibPaths.SameBytes(bytes, Installer.PayloadBytes("lib." + key)))
                    throw new FileLoadException(Tr.F("lib.differs", new object[] { path }));
                // Loading from the compared bytes, rather than from the path, means the loaded
                // image is exactly what was checked.
                Assembly a = Assembly.Load(bytes);
                // A second identity check runs on the loaded assembly's own name, since the
                // file-level name may have been unavailable.
                if (!LibPaths.IdentityOk(e.Name, a.GetName(), out why))
                    throw new FileLoadException(Tr.F("lib.check", new object[] { path, why }));
                loaded[key] = a;
                return a;
            }
        }

        /// <summary>Nativní knihovny ve složce knihoven: zapíše je znovu z exe, a když
        /// to nejde, ověří a zavede soubor, který tam už je.</summary>
        internal static void PreloadNative(string libDir)
        {
            foreach (var name in LibPaths.Native)
            {
                string path = Path.Combine(libDir, name);
                byte[] want = Installer.PayloadBytes("lib." + name);
                if (want == null)
                    throw new FileNotFoundException(Tr.F("lib.missing", new object[] { path }), path);
                // `gone` is true only when the delete succeeded and the file is really absent. A
                // file held open by another process leaves it false and falls through to
                // verification.
                bool gone = false;
                try { File.Delete(path); gone = !File.Exists(path); }
                catch (IOException) { }                  // Soubor drží jiný proces.
                catch (UnauthorizedAccessException) { }

                if (gone)
                {
                    // Errors other than FileLoadException are wrapped, so callers see one
                    // exception type carrying the path.
                    try { NativeSeal.WriteAndLoad(path, want); }
                    catch (Exception ex) when (!(ex is FileLoadException))
                    { throw new FileLoadException(ex.Message, path, ex); }
                    continue;
                }
                if (!File.Exists(path))
                    throw new FileNotFoundException(Tr.F("lib.missing", new object[] { path }), path);
                // The file stays pinned across the SdProblem check, the byte comparison and
                // LoadLibraryExW, so the file that was checked is the one that gets loaded.
                using (FileStream f = Pin(path))
                {
                    string bad = NativeSeal.SdProblem(f);
                    if (bad != null)
                        throw new FileLoadException(NativeSeal.HeldAsImage(path)
                            ? Tr.F("lib.otherinst", new object[] { path })
                            : Tr.F("lib.check", new object[] { path, bad }));
                    // ReadAll rewinds the stream, so the comparison covers the whole file even
                    // after SdProblem has read from it.
                    if (!LibPaths.SameBytes(ReadAll(f), want))
                        throw new FileLoadException(Tr.F("lib.differs2", new object[] { path }));
                    if (LoadLibraryExW(path, IntPtr.Zero, SearchDllLoadDir | SearchSystem32) == IntPtr.Zero)
                        throw new FileLoadException(Tr.F("lib.loadfail",
                            new object[] { path, Marshal.GetLastWin32Error() }));
                }
            }
        }

        /// <summary>Nativní knihovny vedle exe: zavede jen ty, které se shodují s kopií
        /// v exe; chyby se tu tiše přecházejí.</summary>
        internal static void PreloadInstalled(string exeDir, bool early, bool rewrite)
        {
            foreach (var name in LibPaths.Native)
            {
                string path = Path.Combine(exeDir, name);
                byte[] want = Installer.PayloadBytes("lib." + name);
                if (want == null)
                    continue;
                bool ok = false;
                try
                {
                    if (File.Exists(path))
                        using (FileStream f = Pin(path))
                            if (LibPaths.SameBytes(ReadAll(f), want))
                            {
                                LoadLibraryExW(path, IntPtr.Zero,
                                    early ? SearchDllLoadDir | SearchSystem32 : LoadWithAlteredSearchPath);
                                ok = true;
                            }
                }
                catch { }
                // Rewriting happens only when both `rewrite` and `early` are set; with rewrite
                // alone, a mismatched file is left as it is.
                if (!ok && rewrite)
                    if (early)
                        try
                        {
                            File.Delete(path);
                            if (!File.Exists(path))
                                NativeSeal.WriteAndLoad(path, want);
                        }
                        catch { }
            }
        }

        internal static FileStream Pin(string path)
        {
            return new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        }

        internal static byte[] ReadAll(FileStream f)
        {
            var ms = new MemoryStream();
            // Rewinding to 0 makes ReadAll return the full content regardless of earlier reads on
            // the same stream.
            f.Position = 0;
            f.CopyTo(ms);
            return ms.ToArray();
        }

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool SetDefaultDllDirectories(uint flags);
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr AddDllDirectory(string path);

        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern IntPtr LoadLibraryExW(string path, IntPtr file, uint flags);

        /// <summary>Skutečná cesta k souboru nebo složce podle otevřeného handle,
        /// bez předpony \\?\; null, když nejde zjistit.</summary>
        internal static string Canon(string path, bool isDir)
        {
            if (string.IsNullOrEmpty(path))
                return null;
            try
            {
                // FILE_READ_ATTRIBUTES access, full sharing (read, write and delete) and
                // OPEN_EXISTING. Backup semantics are needed to open a handle to a directory.
                using (var h = CreateFileW(path, 0x80, 7, IntPtr.Zero, 3,
                    (uint)(isDir ? 0x02000000 /*FILE_FLAG_BACKUP_SEMANTICS*/ : 0), IntPtr.Zero))
                {
                    if (h.IsInvalid)
                        return null;
                    var sb = new StringBuilder(1024);
                    uint n = GetFinalPathNameByHandleW(h, sb, (uint)sb.Capacity, 0);
                    // When the buffer is too small, the call returns the required length, so `n >=
                    // Capacity` means the result would be truncated.
                    if (n == 0 || n >= sb.Capacity)
                        return null;
                    string f = sb.ToString();
                    // \\?\C:\... a \\?\UNC\srv\...
                    if (f.StartsWith(@"\\?\UNC\", StringComparison.Ordinal))
                        f = @"\\" + f.Substring(8);
                    else if (f.StartsWith(@"\\?\", StringComparison.Ordinal))
                        f = f.Substring(4);
                    // Example: \\?\UNC\srv\share\ becomes \\srv\share. Trailing backslashes are
                    // trimmed, so \\?\C:\ becomes C:.
                    return f.TrimEnd('\\');
                }
            }
            catch
            {
                return null;
            }
        }

        internal static void RefusePlanted(string exeDir, string libDir)
        {
            // Only the first reported file appears in the message.
            var bad = LibPaths.Planted(exeDir, libDir, File.Exists);
            if (bad.Count > 0)
                throw new InvalidOperationException(Tr.F("lib.planted",
                    new object[] { Path.GetFileName(bad[0]), bad[0] }));
        }
    }
}

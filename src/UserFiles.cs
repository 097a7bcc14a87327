using System;
using System.ComponentModel;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Win32.SafeHandles;

namespace TeltaRio
{
    /// <summary>Chyba, jejíž Message je už hotová hláška pro člověka (Tr).</summary>
    internal sealed class UserMessage : Exception
    {
        internal UserMessage(string message) : base(message) { }
    }

    /// <summary>
    /// Soubory přihlášeného uživatele. Služba (SYSTEM) na ně sahá jen pod jeho tokenem
    /// (impersonace), a jen když je plocha odemčená; bez služby běží program jako uživatel sám.
    /// </summary>
    internal static class UserFiles
    {
        [DllImport("wtsapi32.dll", SetLastError = true)]
        static extern bool WTSQueryUserToken(int session, out IntPtr token);
        [DllImport("kernel32.dll")]
        static extern int WTSGetActiveConsoleSessionId();
        [DllImport("kernel32.dll")]
        internal static extern bool CloseHandle(IntPtr h);
        [DllImport("user32.dll", SetLastError = true)]
        static extern IntPtr OpenInputDesktop(uint flags, bool inherit, uint access);
        [DllImport("user32.dll")]
        static extern bool CloseDesktop(IntPtr h);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        static extern bool GetUserObjectInformation(IntPtr h, int index, StringBuilder info, int len, out int needed);
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        static extern int SHGetKnownFolderPath(ref Guid id, uint flags, IntPtr token, out IntPtr path);

        static Guid FolderDesktop = new Guid("B4BFCC3A-DB2C-424C-B029-7FE99A87C641");

        /// <summary>Token uživatele u konzole, nebo IntPtr.Zero; volající ho zavře.</summary>
        internal static IntPtr UserToken()
        {
            try { return WTSQueryUserToken(WTSGetActiveConsoleSessionId(), out IntPtr t) ? t : IntPtr.Zero; }
            catch { return IntPtr.Zero; }
        }

        /// <summary>Je u konzole přihlášený uživatel? Bez služby běží program v jeho relaci.</summary>
        internal static bool UserPresent()
        {
            if (!MediaCapture.AsSystem) return true;
            IntPtr t = UserToken();
            if (t == IntPtr.Zero) return false;
            CloseHandle(t);
            return true;
        }

        /// <summary>Vstupní plocha je "Default" (ne zamykací obrazovka ani UAC); nejde-li zjistit, je zamčeno.</summary>
        internal static bool Unlocked()
        {
            try
            {
                IntPtr d = OpenInputDesktop(0, false, 0x0001);   // DESKTOP_READOBJECTS
                if (d == IntPtr.Zero) return false;
                try
                {
                    var name = new StringBuilder(64);
                    return GetUserObjectInformation(d, 2, name, name.Capacity * 2, out int _)   // UOI_NAME
                        && string.Equals(name.ToString(), "Default", StringComparison.OrdinalIgnoreCase);
                }
                finally { CloseDesktop(d); }
            }
            catch { return false; }
        }

        /// <summary>
        /// Spustí f pod tokenem uživatele (služba) nebo rovnou (bez služby, token IntPtr.Zero =
        /// tento uživatel). Zamčená plocha nebo nikdo přihlášený = UserMessage.
        /// </summary>
        internal static T As<T>(Func<IntPtr, T> f)
        {
            if (!UserPresent()) throw new UserMessage(Tr.T("xfer.nouser"));
            if (!Unlocked()) throw new UserMessage(Tr.T("xfer.locked"));
            if (!MediaCapture.AsSystem) return f(IntPtr.Zero);
            IntPtr t = UserToken();
            if (t == IntPtr.Zero) throw new UserMessage(Tr.T("xfer.nouser"));
            using (var h = new SafeAccessTokenHandle(t))
                return WindowsIdentity.RunImpersonated(h, () => f(t));
        }

        internal static string DesktopDir(IntPtr token)
        {
            int hr = SHGetKnownFolderPath(ref FolderDesktop, 0, token, out IntPtr p);
            try
            {
                if (hr != 0) Marshal.ThrowExceptionForHR(hr);
                return Marshal.PtrToStringUni(p);
            }
            finally { Marshal.FreeCoTaskMem(p); }
        }

        /// <summary>
        /// Cesta od technika: jen úplná místní cesta "X:\…", ne síťová ani na síťový disk.
        /// Vrací ji v plném tvaru.
        /// </summary>
        internal static string Check(string dir)
        {
            string d = (dir ?? "").Replace('/', '\\');
            if (d.StartsWith(@"\\?\") || d.StartsWith(@"\\.\")) throw new UserMessage(Tr.T("xfer.badpath"));
            if (d.StartsWith(@"\\")) throw new UserMessage(Tr.T("xfer.netpath"));
            if (d.Length < 3 || !char.IsLetter(d[0]) || d[1] != ':' || d[2] != '\\') throw new UserMessage(Tr.T("xfer.badpath"));
            string full;
            try { full = Path.GetFullPath(d); }
            catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) { throw new UserMessage(Tr.T("xfer.badpath")); }
            DriveType type;
            try { type = new DriveInfo(full.Substring(0, 1)).DriveType; } catch { type = DriveType.Unknown; }
            if (type == DriveType.Network) throw new UserMessage(Tr.T("xfer.netdrive"));
            return full;
        }

        /// <summary>Otevře soubor ke čtení pod uživatelem; cestu kontroluje samo (Dl ji nekontroluje).</summary>
        internal static FileStream OpenRead(string path) =>
            As(tok => new FileStream(Check(path), FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1024 * 1024));
    }

    /// <summary>
    /// Služba čte schránku uživatele přes pomocníka: `TeltaRio.exe --clip-read` spuštěný jako
    /// uživatel v jeho relaci pošle rámec ClipWire na stdout (ClipNative.ChildRead).
    /// </summary>
    internal static class ClipUser
    {
        const int TimeoutMs = 5000;

        // spuštění v relaci uživatele má společné s Wallpaper
        [DllImport("kernel32.dll")]
        static extern bool GetExitCodeProcess(IntPtr h, out int code);
        [DllImport("kernel32.dll")]
        static extern bool TerminateProcess(IntPtr h, int code);

        /// <summary>
        /// Text ze schránky uživatele; null = žádný text, chyba (err), moc dlouhý (tooLong) nebo
        /// nikdo přihlášený (noUser, err říká proč).
        /// </summary>
        internal static string Read(out string err, out bool tooLong, out bool noUser)
        {
            err = null; tooLong = false; noUser = false;
            IntPtr tok = UserFiles.UserToken();
            if (tok == IntPtr.Zero) { noUser = true; err = "nikdo neni prihlaseny"; return null; }
            IntPtr env = IntPtr.Zero;
            try
            {
                Wallpaper.CreateEnvironmentBlock(out env, tok, false);
                string exe = Application.ExecutablePath;
                using (var pipe = new AnonymousPipeServerStream(PipeDirection.In, HandleInheritability.Inheritable))
                {
                    // STARTF_USESTDHANDLES: dítě dostane jen zapisovací konec roury jako stdout
                    var si = new Wallpaper.StartupInfo { cb = Marshal.SizeOf(typeof(Wallpaper.StartupInfo)), lpDesktop = @"winsta0\default", dwFlags = 0x100,
                        hStdOutput = pipe.ClientSafePipeHandle.DangerousGetHandle() };
                    // 0x08000000 CREATE_NO_WINDOW, 0x0400 CREATE_UNICODE_ENVIRONMENT
                    if (!Wallpaper.CreateProcessAsUser(tok, exe, "\"" + exe + "\" --clip-read", IntPtr.Zero, IntPtr.Zero, true,
                            0x08000000 | 0x0400, env, Path.GetDirectoryName(exe), ref si, out Wallpaper.ProcInfo pi))
                        throw new Win32Exception(Marshal.GetLastWin32Error());
                    // vlastní kopie zapisovacího konce pryč, jinak čtení nikdy neskončí
                    pipe.DisposeLocalCopyOfClientHandle();
                    try
                    {
                        var buf = new MemoryStream();
                        Task<bool> copy = Task.Run(() =>
                        {
                            var b = new byte[64 * 1024];
                            int n;
                            while ((n = pipe.Read(b, 0, b.Length)) > 0)
                            {
                                if (buf.Length + n > ClipWire.MaxFrame) return false;
                                buf.Write(b, 0, n);
                            }
                            return true;
                        });
                        if (!copy.Wait(TimeoutMs)) { TerminateProcess(pi.hProcess, 1); err = "ctecka schranky neodpovedela do " + TimeoutMs / 1000 + " s"; return null; }
                        if (!copy.Result) { TerminateProcess(pi.hProcess, 1); err = "ctecka schranky: ramec je prilis dlouhy"; return null; }
                        Wallpaper.WaitForSingleObject(pi.hProcess, 2000);
                        GetExitCodeProcess(pi.hProcess, out int code);
                        if (code == 2) { err = "ctecka schranky nema kam psat (kod 2)"; return null; }
                        if (code == 3) { err = "ctecka schranky nezapsala vysledek (kod 3)"; return null; }
                        return ClipWire.Decode(buf.ToArray(), out err, out tooLong);
                    }
                    finally { UserFiles.CloseHandle(pi.hThread); UserFiles.CloseHandle(pi.hProcess); }
                }
            }
            finally
            {
                if (env != IntPtr.Zero) Wallpaper.DestroyEnvironmentBlock(env);
                UserFiles.CloseHandle(tok);
            }
        }
    }
}

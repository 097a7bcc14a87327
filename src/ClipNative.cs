using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TeltaRio
{
    /// <summary>
    /// Čtení Windows schránky a vlastníka.
    /// </summary>
    internal static class ClipNative
    {
        private const uint CF_UNICODETEXT = 13, CF_TEXT = 1;
        /// <summary>
        /// Cap limits the text in characters for UTF-16 and in bytes for ANSI. Up to Cap+1 are
        /// read, so a result longer than Cap shows the text was longer still.
        /// </summary>
        private const long Cap = ClipSync.Cap;
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool AddClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll", SetLastError = true)]
        internal static extern bool RemoveClipboardFormatListener(IntPtr hwnd);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool OpenClipboard(IntPtr owner);
        [DllImport("user32.dll")]
        private static extern bool CloseClipboard();
        [DllImport("user32.dll")]
        private static extern bool IsClipboardFormatAvailable(uint fmt);
        [DllImport("user32.dll", SetLastError = true)]
        private static extern IntPtr GetClipboardData(uint fmt);
        [DllImport("user32.dll")]
        private static extern uint GetClipboardSequenceNumber();
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GlobalLock(IntPtr h);
        [DllImport("kernel32.dll")]
        private static extern bool GlobalUnlock(IntPtr h);
        [DllImport("kernel32.dll")]
        private static extern UIntPtr GlobalSize(IntPtr h);
        [DllImport("user32.dll")]
        private static extern IntPtr GetClipboardOwner();
        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint pid);
        /// <summary>
        /// Taken once when the type initialises; Owner compares clipboard owners against this
        /// value.
        /// </summary>
        private static readonly uint selfPid = (uint)Process.GetCurrentProcess().Id;

        internal static uint Sequence()
        {
            // 0 is also the failure value, so callers cannot tell it from a real zero sequence.
            try { return GetClipboardSequenceNumber(); } catch { return 0; }
        }

        /// <summary>1 = schránku vlastní tento proces, 0 = cizí, -1 = nezjistím.</summary>
        internal static int Owner()
        {
            try
            {
                IntPtr hwnd = GetClipboardOwner();
                // A clipboard with no owner window counts as unknown, not foreign.
                if (hwnd == IntPtr.Zero)
                    return -1;
                uint pid;
                if (GetWindowThreadProcessId(hwnd, out pid) == 0 || pid == 0)
                    return -1;
                return pid == selfPid ? 1 : 0;
            }
            catch { return -1; }
        }

        /// <summary>Přečte text ze schránky; při chybě vrátí v err její popis.</summary>
        internal static string ReadText(IntPtr owner, out string err)
        {
            int stage, code;
            string s = Read(owner, out stage, out code);
            err = stage != 0 ? ClipWire.ErrText(stage, code) : null;
            return s;
        }

        /// <summary>stage 0 = v pořádku (null = ve schránce není text), jinak krok,
        /// který selhal (1 otevření, 2 čtení dat, 3 zamčení), a Win32 kód.</summary>
        internal static string Read(IntPtr owner, out int stage, out int code)
        {
            stage = 0;
            code = 0;
            // schránku může chvíli držet jiný proces, proto pár pokusů s pauzou
            bool opened = false;
            // Four attempts, each failure followed by a 15 ms pause, so at most about 60 ms is
            // spent waiting.
            for (int tries = 0; tries < 4 && !(opened = OpenClipboard(owner)); tries++)
                System.Threading.Thread.Sleep(15);
            if (!opened)
            {
                stage = 1;
                // This holds the error from the last OpenClipboard, because that import has
                // SetLastError and Sleep does not change the saved value.
                code = Marshal.GetLastWin32Error();
                return null;
            }
            try
            {
                IntPtr h = GetClipboardData(CF_UNICODETEXT);
                if (h != IntPtr.Zero)
                {
                    IntPtr p = GlobalLock(h);
                    if (p == IntPtr.Zero)
                    {
                        stage = 3;
                        code = Marshal.GetLastWin32Error();
                        return null;
                    }
                    try
                    {
                        // délka z velikosti bloku, text končí prvním \0
                        long bytes = (long)GlobalSize(h).ToUInt64();
                        // The block size is in bytes, so a 10-byte block gives 5 characters and an
                        // odd last byte is dropped. A block under 2 bytes gives an empty string.
                        string s = bytes >= 2 ? Marshal.PtrToStringUni(p, (int)Math.Min(bytes / 2, Cap + 1)) : "";
                        int z = s.IndexOf('\0');
                        return z >= 0 ? s.Substring(0, z) : s;
                    }
                    finally { GlobalUnlock(h); }
                }
                // záloha na ANSI text; chybu z UTF-16 si schovám pro případ,
                // že text ve schránce je, ale nejde přečíst
                int codeUni = Marshal.GetLastWin32Error();
                IntPtr ha = GetClipboardData(CF_TEXT);
                if (ha == IntPtr.Zero)
                {
                    // Žádný textový formát: skutečná prázdná/nekopírovatelná
                    // schránka (HTML, obrázek…). Selhání GetClipboardData u
                    // formátu, který tam ale je, je chyba.
                    if (!IsClipboardFormatAvailable(CF_UNICODETEXT) &&
                        !IsClipboardFormatAvailable(CF_TEXT))
                        return null;
                    // A text format is listed but could not be fetched, so this is reported as a
                    // stage 2 failure.
                    stage = 2;
                    code = codeUni;
                    return null;
                }
                IntPtr pa = GlobalLock(ha);
                if (pa == IntPtr.Zero)
                {
                    stage = 3;
                    code = Marshal.GetLastWin32Error();
                    return null;
                }
                try
                {
                    long size = (long)GlobalSize(ha).ToUInt64();
                    // The ANSI block size is counted in bytes, one per character read.
                    string s = Marshal.PtrToStringAnsi(pa, (int)Math.Min(size, Cap + 1));
                    int z = s.IndexOf('\0');
                    return z >= 0 ? s.Substring(0, z) : s;
                }
                finally { GlobalUnlock(ha); }
            }
            finally { CloseClipboard(); }
        }

        // ---------- dítě-čtečka ----------

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern IntPtr GetStdHandle(int which);

        /// <summary>Dítě: přečte schránku a rámec z ClipWire pošle na stdout.
        /// Vrací 0 = odesláno, 2 = stdout chybí, 3 = zápis selhal.</summary>
        internal static int ChildRead()
        {
            // A zero or -1 handle means there is no usable stdout, and nothing is attempted.
            IntPtr h = GetStdHandle(-11);
            bool live = h != IntPtr.Zero && h != new IntPtr(-1);
            if (!live)
                return 2;
            byte[] frame;
            try
            {
                int stage, code;
                string text = Read(IntPtr.Zero, out stage, out code);
                // Stage 0 with a null text (no text on the clipboard) still goes to EncodeText,
                // not EncodeError.
                frame = stage != 0 ? ClipWire.EncodeError(stage, code) : ClipWire.EncodeText(text);
            }
            catch
            {
                // skutečná chyba musí na druhé straně dopadnout jako chyba, ne
                // jako prázdný text
                frame = ClipWire.EncodeError(4, 0);
            }
            // STD_OUTPUT_HANDLE nepatří nám: SafeHandle ho při Dispose nesmí zavřít.
            try
            {
                var sh = new SafeFileHandle(h, false);
                // A buffer size of 1 turns off FileStream buffering, so Write goes straight to the
                // handle.
                using (var s = new FileStream(sh, FileAccess.Write, 1))
                {
                    s.Write(frame, 0, frame.Length);
                    s.Flush();
                }
                // 0 is returned only after Flush has succeeded.
                return 0;
            }
            catch { return 3; }
        }
    }
}

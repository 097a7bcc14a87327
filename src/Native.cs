using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace TeltaRio
{
    // P/Invoke to nsrmedia.dll: desktop capture, H.264 encoding and audio loopback.
    static class Native
    {
        /// <summary>
        /// Every import below loads this DLL with cdecl.
        /// </summary>
        const string D = "nsrmedia.dll";

        [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nsr_monitors(int[] o, int max);

        [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nsr_attach_input_desktop();
        [DllImport(D, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        internal static extern int nsr_input_desktop_name(System.Text.StringBuilder o, int cap);

        // GDI capture of a screen region into `bgra`.
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nsr_gdi_frame(int x, int y, int w, int h, IntPtr bgra, int stride);

        // Opens a capturer on a monitor. x,y == INT_MIN picks the primary.
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr nsr_cap_open(int x, int y, out int w, out int h);

        // 1 frame, 0 nothing changed, -1 error/lost. Writes into `bgra`.
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nsr_cap_frame(IntPtr c, int timeoutMs,
            IntPtr bgra, int stride);

        [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void nsr_cap_close(IntPtr c);

        [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr nsr_enc_open(int w, int h, int fps, int kbps);

        [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nsr_enc_frame(IntPtr e, IntPtr bgra, int stride,
            long ts, int forceKey, byte[] o, int cap, out int isKey);

        [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void nsr_enc_close(IntPtr e);

        /// <summary>
        /// EncRate reports false when the DLL lacks this export instead of throwing.
        /// </summary>
        [DllImport(D, EntryPoint = "nsr_enc_rate", CallingConvention = CallingConvention.Cdecl)]
        static extern int nsr_enc_rate(IntPtr e, int kbps);
        internal static string InputDesktop()
        {
            var sb = new System.Text.StringBuilder(64);
            // Capacity is in characters; the name is read into 64 of them.
            nsr_input_desktop_name(sb, sb.Capacity);
            return sb.ToString();
        }

        internal static bool EncRate(IntPtr e, int kbps)
        {
            // Only a return of 1 counts as applied.
            try { return nsr_enc_rate(e, kbps) == 1; }
            catch (EntryPointNotFoundException) { return false; }
        }

        // WASAPI loopback of the default render device — what is PLAYED, not the
        // microphone.
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr nsr_aud_open(out int rate);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int nsr_aud_read(IntPtr a, short[] o, int maxFrames);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void nsr_aud_close(IntPtr a);

        internal static bool Available
        {
            get
            {
                // The DLL counts as available once a call into it succeeds; the result
                // is cached so the check runs only once.
                if (ok < 0) try { nsr_monitors(new int[5], 1); ok = 1; } catch { ok = 0; }
                return ok == 1;
            }
        }
        static int ok = -1;

        internal struct Mon
        {
            public int X, Y, W, H;
            public bool Primary;
        }

        // Windows hands the primary monitor back first, but the order is not a
        // contract. Primary first, then by X, then by Y, so the numbers the caller
        // shows line up with where they appear.
        internal static List<Mon> Monitors()
        {
            // Five ints per monitor: x, y, width, height, primary flag; room for 16 monitors.
            var raw = new int[16 * 5];
            int n = nsr_monitors(raw, 16);
            var list = new List<Mon>();
            // A negative count from the DLL adds no monitors.
            for (int i = 0; i < n; i++)
                list.Add(new Mon { X = raw[i * 5], Y = raw[i * 5 + 1], W = raw[i * 5 + 2],
                    H = raw[i * 5 + 3], Primary = raw[i * 5 + 4] == 1 });
            // Primary first, then left to right, then top to bottom.
            list.Sort((p, q) => p.Primary != q.Primary ? (p.Primary ? -1 : 1)
                : p.X != q.X ? p.X.CompareTo(q.X) : p.Y.CompareTo(q.Y));
            return list;
        }
    }
}

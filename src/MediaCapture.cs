/*
 * Streams the host screen and sound into a HostSession. On its own thread, MediaCapture grabs the
 * chosen monitor through native capture, encodes it as H.264 and sends cfg, mons and cur text plus
 * type 2 packets. It lets the session's flow control set the bitrate and gate each frame. When
 * running as a service on a non-Default input desktop, it switches to GDI grabs. If capture or the
 * encoder cannot start, it sets Failed, which HostSession's tick checks before starting its JPEG
 * fallback. AudioCapture reads loopback PCM on a second thread and sends type 9 packets. Both stop
 * when their run flag clears, and their native handles are released in each loop's finally block.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Threading;
using System.Web.Script.Serialization;

namespace TeltaRio
{
    internal sealed class MediaCapture
    {
        private readonly HostSession s;
        /// <summary>
        /// Cleared by Stop or Abandon. Loop sees the change at its next pass and then releases its
        /// native handles in finally.
        /// </summary>
        private volatile bool run;
        // Sekundarni rezim pri uzamknute obrazovce - secure desktop snimam primo
        // (DWM z neho frame nepredava).
        private bool onSecure;
        /// <summary>
        /// Last GDI frame of the secure desktop, compared with each new grab so that unchanged
        /// frames are skipped.
        /// </summary>
        private byte[] prevSecure;
        private long lastCursor;
        /// <summary>
        /// Set when capture fails ten times before an encoder exists, when the encoder cannot open,
        /// or on an exception before an encoder exists.
        /// </summary>
        internal bool Failed;			// DXGI nejde nikdy - ridi to JPEG
        private string lastShape;
        /// <summary>
        /// Loaded once on first use and shared by all instances. Each index matches the same index
        /// in CurMap.
        /// </summary>
        private static nint[] curHandles;
        /// <summary>
        /// System cursor ids paired with the names sent in "cur" messages. A cursor handle not
        /// found here is reported as "default".
        /// </summary>
        private static readonly (int, string)[] CurMap =
        {
            (32512, "default"), (32513, "text"), (32514, "wait"), (32515, "crosshair"),
            (32516, "default"), (32642, "nwse-resize"), (32643, "nesw-resize"),
            (32644, "ew-resize"), (32645, "ns-resize"), (32646, "move"),
            (32648, "not-allowed"), (32649, "pointer"), (32650, "progress"),
            (32651, "help"),
        };

        [StructLayout(LayoutKind.Sequential)] private struct CURSORINFO
        { public int cbSize, flags; public nint hCursor; public POINT pt; }
        [StructLayout(LayoutKind.Sequential)] private struct POINT { public int x, y; }
        [StructLayout(LayoutKind.Sequential)] private struct ICONINFO
        {
            [MarshalAs(UnmanagedType.Bool)] public bool fIcon;
            public int xHotspot, yHotspot; public nint hbmMask, hbmColor;
        }
        /// <summary>
        /// Starts true so that the first encoded frame is a keyframe. It is set again on a monitor
        /// or encoder change, on a desktop switch and by ForceKey.
        /// </summary>
        private volatile bool forceKey = true;
        private volatile int curMon = -1;		// jaky monitor prave snimam
        /// <summary>
        /// Written by SelectMonitor. Loop clamps it to the monitor count and reopens capture
        /// whenever it differs from curMon.
        /// </summary>
        private volatile int wantMon = 0;		// ktery chce prohlizec

        /// <summary>
        /// Screen rectangle of the captured monitor. DrawCursor subtracts its origin, and the
        /// secure-desktop GDI grab reads from it.
        /// </summary>
        internal static Rectangle Area;
        internal static bool AsSystem;			// sluzba uvnitr Session 0
        internal static volatile bool ShowCursor;
        private static int quality;
        private static int qualityGen;
        /// <summary>
        /// The setter bumps a generation counter. Loop compares it with its saved copy and closes
        /// the encoder and capture so they reopen with new settings: 1 gives a lower rate at 20
        /// fps, 2 a higher rate.
        /// </summary>
        internal static int Quality { get => quality; set { quality = value; Interlocked.Increment(ref qualityGen); } }

        private System.Threading.Thread th;

        internal MediaCapture(HostSession s) { this.s = s; }
        internal void ForceKey() => forceKey = true;
        internal void SelectMonitor(int i) => wantMon = i;

        internal void Start()
        {
            run = true;
            th = new System.Threading.Thread(Loop) { IsBackground = true, Name = "h264" };
            th.Start();
        }
        internal void Stop() => run = false;
        /// <summary>
        /// Unlike Stop, this also sets Failed, so the session's tick can start the JPEG fallback.
        /// </summary>
        internal void Abandon()
        {
            Failed = true;
            run = false;
        }

        /// <summary>
        /// Each list index is the value the panel sends back for SelectMonitor. "cur" reports 0
        /// while no monitor is open yet (curMon is -1).
        /// </summary>
        internal void SendMonitors()
        {
            var ms = Native.Monitors();
            var list = new List<Dictionary<string, object>>();
            for (int i = 0; i < ms.Count; i++)
                list.Add(new Dictionary<string, object> { { "i", i }, { "w", ms[i].W }, { "h", ms[i].H }, { "primary", ms[i].Primary } });
            s.Text(new JavaScriptSerializer().Serialize(new Dictionary<string, object>
            { { "t", "mons" }, { "list", list }, { "cur", Math.Max(0, curMon) } }), false);
        }

        [DllImport("user32.dll")] private static extern nint LoadCursor(nint inst, int id);
        [DllImport("user32.dll")] private static extern bool GetCursorInfo(ref CURSORINFO ci);
        [DllImport("user32.dll")] private static extern bool DrawIconEx(nint hdc, int x, int y,
            nint icon, int cx, int cy, int step, nint brush, int flags);
        [DllImport("user32.dll")] private static extern bool GetIconInfo(nint icon, out ICONINFO info);
        [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint o);

        private void SendCursorShape()
        {
            var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            if (!GetCursorInfo(ref ci)) return;
            string name = "default";
            if (curHandles == null)
            {
                var h = new nint[CurMap.Length];
                for (int i = 0; i < h.Length; i++) h[i] = LoadCursor(IntPtr.Zero, CurMap[i].Item1);
                curHandles = h;
            }
            // Only a visible cursor is looked up, so a hidden one is reported as "default". A name
            // is sent only when it differs from the last one.
            if ((ci.flags & 1) != 0) // viditelny
                for (int i = 0; i < CurMap.Length; i++)
                    if (ci.hCursor == curHandles[i]) { name = CurMap[i].Item2; break; }
            if (name == lastShape) return;
            lastShape = name;
            s.TextRt("{\"t\":\"cur\",\"c\":\"" + name + "\"}");
        }

        private static long CursorPos()
        {
            var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            // Packs x into the high 32 bits and y into the low 32 bits. For example, x 10 and y 20
            // give (10<<32)|20. A failed call gives 0.
            return GetCursorInfo(ref ci) ? (((long)ci.pt.x << 32) | (uint)ci.pt.y) : 0;
        }
        [DllImport("msvcrt.dll", CallingConvention = CallingConvention.Cdecl)]
        private static extern int memcmp(byte[] a, byte[] b, UIntPtr n);

        private void Loop()
        {
            nint cap = IntPtr.Zero, enc = IntPtr.Zero;
            int w = 0, h = 0, errs = 0;
            byte[] bgra = null, cb = null, encOut = null;
            System.Runtime.InteropServices.GCHandle pin = default, pin2 = default;
            bool pending = false;
            // Set far in the past so the first frame is never held back by pacing.
            double lastEnc = -1e9;
            double frameMs = 1000.0 / 30;
            double encSum = 0; int encN = 0;
            double statsAt = 0; int fpsN = 0;
            double rateAt = 0; int curKbps = 0, ruleKbps = 0, minKbps = 0;

            try
            {
                int genSeen = qualityGen;
                int n = 0;
                while (run)
                {
                    // Cursor shape is polled on every third pass only.
                    if (++n % 3 == 0) try { SendCursorShape(); } catch { }
                    double now = s.Now;

                    // Once a second, the FPS, average encode time and current bitrate are
                    // published for the session's stats message, and the counters reset.
                    if (now - statsAt >= 1000) { s.CapFps = fpsN; s.EncMs = encN > 0 ? (int)Math.Round(encSum / encN) : 0; s.EncKbps = curKbps; fpsN = 0; encN = 0; encSum = 0; statsAt = now; }

                    // Every 500 ms once an encoder exists, flow control suggests a rate. curKbps
                    // changes only if the encoder accepts it.
                    if (enc != IntPtr.Zero && now - rateAt >= 500)
                    {
                        rateAt = now;
                        int k = s.Flow.SuggestKbps(curKbps, ruleKbps, minKbps, now);
                        if (k != curKbps && Native.EncRate(enc, k))
                        {
                            HostAgent.Log("h264: datovy tok " + curKbps + " -> " + k + " kb/s (propustnost " + (int)(s.Flow.RateBps * 8 / 1000) + " kb/s, RTT " + (int)s.Flow.Rtt + " ms)");
                            curKbps = k;
                        }
                    }

                    // Both handles are zeroed, so the open block below rebuilds capture and
                    // encoder with the new quality.
                    if (genSeen != qualityGen && enc != IntPtr.Zero)
                    {
                        genSeen = qualityGen;
                        Native.nsr_enc_close(enc); enc = IntPtr.Zero;
                        if (cap != IntPtr.Zero) { Native.nsr_cap_close(cap); cap = IntPtr.Zero; }
                        onSecure = false;
                    }

                    // Requires an open encoder, so the very first open always goes through the
                    // normal capture path.
                    bool secure = AsSystem && enc != IntPtr.Zero
                        && !string.Equals(Native.InputDesktop(), "Default", StringComparison.OrdinalIgnoreCase);
                    if (!secure)
                    {
                        if (cap == IntPtr.Zero || wantMon != curMon)
                        {
                            if (cap != IntPtr.Zero) { Native.nsr_cap_close(cap); cap = IntPtr.Zero; }
                            if (AsSystem) Native.nsr_attach_input_desktop();
                            var mons = Native.Monitors();
                            if (mons.Count == 0) { Thread.Sleep(500); continue; }
                            int want = Math.Min(Math.Max(0, wantMon), mons.Count - 1);
                            var mon = mons[want];
                            int nw, nh;
                            cap = Native.nsr_cap_open(mon.X, mon.Y, out nw, out nh);
                            if (cap == IntPtr.Zero)
                            {
                                // Ten consecutive open failures with no encoder give up for JPEG.
                                // Once an encoder exists, it keeps retrying every 300 ms.
                                if (++errs >= 10 && enc == IntPtr.Zero)
                                {
                                    Failed = true;
                                    HostAgent.Log("DXGI snimani nejde - prechazim na JPEG");
                                    return;
                                }
                                Thread.Sleep(300); continue;
                            }
                            errs = 0;
                            bool switched = curMon != want;
                            curMon = want; wantMon = want;
                            Area = new Rectangle(mon.X, mon.Y, mon.W, mon.H);
                            if (nw != w || nh != h || enc == IntPtr.Zero)
                            {
                                if (enc != IntPtr.Zero) Native.nsr_enc_close(enc);
                                w = nw; h = nh;
                                // Roughly 8 bits per 100 pixels per frame at 30 fps, clamped to
                                // 2500 to 12000. For 1920x1080: 2073600*30/1000*8/100 = 4976 kb/s.
                                curKbps = Math.Max(2500, Math.Min(12000, (int)((long)w * h * 30 / 1000 * 8 / 100)));
                                int fps = 30;
                                // For 1920x1080, quality 1 gives 4976*2/5 = 1990 kb/s at 20 fps,
                                // and quality 2 gives 4976*9/5 = 8956 kb/s.
                                if (quality == 1) { curKbps = Math.Max(800, curKbps * 2 / 5); fps = 20; }
                                else if (quality == 2) curKbps = Math.Min(20000, curKbps * 9 / 5);
                                ruleKbps = curKbps;
                                // Floor handed to SuggestKbps. It never exceeds the starting rate.
                                minKbps = Math.Min(curKbps, quality == 2 ? 1500 : 500);
                                frameMs = 1000.0 / fps;
                                enc = Native.nsr_enc_open(w, h, fps, curKbps);
                                if (enc == IntPtr.Zero)
                                {
                                    Failed = true;
                                    HostAgent.Log("H.264 koder nejde otevrit - prechazim na JPEG");
                                    return;
                                }
                                // Buffers are reallocated for the new size and pinned, because
                                // native code writes to and reads from their addresses. Old pins
                                // are freed first.
                                if (pin.IsAllocated) pin.Free();
                                if (pin2.IsAllocated) pin2.Free();
                                bgra = new byte[w * h * 4];
                                cb = new byte[w * h * 4];
                                encOut = new byte[4 * 1024 * 1024];
                                pin = GCHandle.Alloc(bgra, GCHandleType.Pinned);
                                pin2 = GCHandle.Alloc(cb, GCHandleType.Pinned);
                                // Dimensions are rounded down to even, so a width of 1365 is
                                // reported as 1364.
                                s.TextRt($"{{\"t\":\"cfg\",\"w\":{w & ~1},\"h\":{h & ~1},\"codec\":\"avc1.42E033\",\"desc\":\"\"}}");
                            }
                            if (switched) SendMonitors();
                            forceKey = true;
                        }
                    }

                    int got;
                    if (secure)
                    {
                        // When attaching reports 2, the next encoded frame is forced to a
                        // keyframe.
                        if (Native.nsr_attach_input_desktop() == 2) forceKey = true;
                        var r = Area;
                        got = Native.nsr_gdi_frame(r.X, r.Y, w, h, pin.AddrOfPinnedObject(), w * 4);
                        onSecure = true;
                        Thread.Sleep(60);
                        if (got < 0) continue;
                        if (prevSecure == null || prevSecure.Length != bgra.Length) prevSecure = new byte[bgra.Length];
                        long pos = CursorPos();
                        // A grab is skipped when both pixels and cursor position match the last
                        // one, unless a keyframe is forced or a frame is still pending.
                        bool same = memcmp(bgra, prevSecure, (UIntPtr)bgra.Length) == 0 && pos == lastCursor;
                        lastCursor = pos;
                        if (same && !forceKey && !pending) continue;
                        Buffer.BlockCopy(bgra, 0, prevSecure, 0, bgra.Length);
                        got = 1;
                    }
                    else
                    {
                        // On leaving the secure desktop, capture is closed and the pass restarts,
                        // so the open block reopens normal capture.
                        if (onSecure)
                        {
                            onSecure = false;
                            Native.nsr_cap_close(cap); cap = IntPtr.Zero;
                            continue;
                        }
                        // A shorter wait is passed while a frame is pending, so the pending frame
                        // is not delayed much longer.
                        got = Native.nsr_cap_frame(cap, pending ? 4 : 33, pin.AddrOfPinnedObject(), w * 4);
                        if (got < 0)
                        {
                            Native.nsr_cap_close(cap); cap = IntPtr.Zero;
                            Thread.Sleep(100);
                            continue;
                        }
                        // Without cursor drawing, a result of 2 is treated as no new image.
                        if (got == 2 && !ShowCursor) got = 0;
                    }

                    // A changed or forced frame stays pending across passes until pacing and flow
                    // control let it through.
                    if (got != 0 || forceKey) pending = true;
                    if (pending)
                    {
                        now = s.Now;
                        // Pacing: at 30 fps a frame is encoded at most every 1000/30 - 1 ≈ 32.3
                        // ms, and only while flow control allows video.
                        if (!(now - lastEnc < frameMs - 1) && s.Flow.CanSendVideo(now, s.Queued))
                        {
                            pending = false;
                            // The cursor is drawn on a copy, so bgra stays unmarked for the next
                            // capture.
                            Buffer.BlockCopy(bgra, 0, cb, 0, bgra.Length);
                            if (ShowCursor) DrawCursor(pin2.AddrOfPinnedObject(), w, h);

                            int keyNow = forceKey ? 1 : 0;
                            forceKey = false;
                            // Milliseconds times 10000 give 100 ns units, and the packet carries
                            // pts/10 in microseconds. For example, 1500 ms gives 15000000, which
                            // is 1500000 µs.
                            long pts = (long)(s.Now * 10000);
                            int len = Native.nsr_enc_frame(enc, pin2.AddrOfPinnedObject(), w * 4,
                                pts, keyNow, encOut, encOut.Length, out int key);
                            double done = s.Now;
                            encSum += done - now; encN++;
                            lastEnc = now;
                            if (len > 0)
                            {
                                fpsN++;
                                // Packet layout: type 2, keyframe flag, 8-byte big-endian pts in
                                // microseconds, then the encoded data.
                                var pkt = new byte[10 + len];
                                pkt[0] = 2;
                                pkt[1] = (byte)(key != 0 ? 1 : 0);
                                ulong ptsUs = (ulong)(pts / 10);
                                for (int i = 0; i < 8; i++) pkt[2 + i] = (byte)(ptsUs >> (56 - 8 * i));
                                Buffer.BlockCopy(encOut, 0, pkt, 10, len);
                                // Recorded with the pts so flow control can match it against the
                                // pts the panel acknowledges.
                                s.Flow.OnFrameSent((long)ptsUs, done, pkt.Length + 5 + 20);
                                s.BinaryRt(pkt);
                            }
                        }
                    }
                }
            }
            catch (Exception ex) { HostAgent.Log("h264: " + ex.Message); if (enc == IntPtr.Zero) Failed = true; }
            finally
            {
                if (cap != IntPtr.Zero) Native.nsr_cap_close(cap);
                if (enc != IntPtr.Zero) Native.nsr_enc_close(enc);
                if (pin.IsAllocated) pin.Free();
                if (pin2.IsAllocated) pin2.Free();
            }
        }

        /// <summary>
        /// Draws at the cursor position relative to Area, minus the hotspot. It skips cursors more
        /// than 64 pixels left of or above the frame, or past its right or bottom edge. The Bitmap
        /// wraps the pinned buffer directly, so drawing lands in cb.
        /// </summary>
        private void DrawCursor(nint px, int w, int h)
        {
            var ci = new CURSORINFO { cbSize = Marshal.SizeOf<CURSORINFO>() };
            if (!GetCursorInfo(ref ci) || (ci.flags & 1) == 0) return;
            var r = Area;
            int hotx = 0, hoty = 0;
            if (GetIconInfo(ci.hCursor, out var ii))
            {
                hotx = ii.xHotspot; hoty = ii.yHotspot;
                if (ii.hbmMask != IntPtr.Zero) DeleteObject(ii.hbmMask);
                if (ii.hbmColor != IntPtr.Zero) DeleteObject(ii.hbmColor);
            }
            int x = ci.pt.x - r.X - hotx, y = ci.pt.y - r.Y - hoty;
            if (x < -64 || y < -64 || x > w || y > h) return;
            using var bmp = new Bitmap(w, h, w * 4, PixelFormat.Format32bppRgb, px);
            using var g = Graphics.FromImage(bmp);
            nint hdc = g.GetHdc();
            try { DrawIconEx(hdc, x, y, ci.hCursor, 0, 0, 0, IntPtr.Zero, 3 /* DI_NORMAL */); }
            finally { g.ReleaseHdc(hdc); }
        }
    }

    /// <summary>
    /// Zvuk hostovskeho PC - WASAPI loopback v nativni dll.
    /// </summary>
    internal sealed class AudioCapture
    {
        private readonly HostSession s;
        private volatile bool run;
        internal AudioCapture(HostSession s) { this.s = s; }

        internal void Start()
        {
            // Does nothing while already running or when the native library is unavailable.
            if (run || !Native.Available) return;
            run = true;
            new Thread(Loop) { IsBackground = true, Name = "audio" }.Start();
        }
        internal void Stop() => run = false;

        private void Loop()
        {
            nint cap = IntPtr.Zero;
            try
            {
                cap = Native.nsr_aud_open(out int rate);
                if (cap == IntPtr.Zero) { HostAgent.Log("zvuk: zarizeni nejde otevrit"); return; }
                // Even rates of 32000 and up are halved, so 48000 is sent as 24000.
                bool halve = rate >= 32000 && rate % 2 == 0;
                // Mono mixing is chosen once at start, from whether flow control is on.
                bool mixMono = s.Flow.On;
                int outRate = halve ? rate / 2 : rate;
                int ch = mixMono ? 1 : 2;
                s.TextRt($"{{\"t\":\"pcm\",\"rate\":{outRate},\"ch\":{ch}}}");
                // Buffer of a fifth of a second of interleaved stereo. At 48000 that is 9600
                // frames, or 19200 shorts.
                int frames = rate / 5;
                short[] input = new short[frames * 2];
                while (run)
                {
                    Thread.Sleep(20);
                    int n = Native.nsr_aud_read(cap, input, input.Length / 2);
                    if (n <= 0) continue;
                    bool sil = true;
                    for (int i = 0; i < n * 2 && sil; i++) if (input[i] != 0) sil = false;
                    // All-zero reads are not sent.
                    if (sil) continue;
                    int step = halve ? 2 : 1;
                    // When halving, an odd last frame is dropped: 961 frames become 480.
                    int outFrames = n / step;
                    var pkt = new byte[1 + outFrames * ch * 2];
                    pkt[0] = 9;
                    for (int i = 0, o = 1; i < outFrames; i++)
                    {
                        int di = i * step * 2;
                        int l = input[di], r = input[di + 1];
                        // Halving averages each pair of adjacent frames per channel.
                        if (halve) { l = (l + input[di + 2]) / 2; r = (r + input[di + 3]) / 2; }
                        if (mixMono)
                        {
                            int m = (l + r) / 2;
                            // Samples are written little-endian, low byte first.
                            pkt[o++] = (byte)m; pkt[o++] = (byte)(m >> 8);
                        }
                        else
                        {
                            pkt[o++] = (byte)l; pkt[o++] = (byte)(l >> 8);
                            pkt[o++] = (byte)r; pkt[o++] = (byte)(r >> 8);
                        }
                    }
                    // Audio is dropped rather than queued once a million bytes are waiting or flow
                    // control refuses bulk data.
                    if (s.Queued < 1_000_000 && s.Flow.CanSendBulk(s.Now, s.Queued, 1_000_000)) s.BinaryRt(pkt);
                }
            }
            catch (Exception ex) { HostAgent.Log("zvuk: " + ex.Message); }
            finally { if (cap != IntPtr.Zero) Native.nsr_aud_close(cap); }
        }
    }
}

/*
 * Declares P/Invoke bindings to the native library named by D for peer connections and data
 * channels, plus helpers for marshaling strings. Structs go by reference and must match the native
 * layout field by field, and callbacks are Cdecl delegates. Strings go to native code as
 * null-terminated UTF-8 byte arrays from Z. They come back either as pointers read by S or as
 * caller buffers decoded by Str.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;

namespace TeltaRio
{
    internal static class Rtc
    {
        const string D = "nsrp2p";
        /// <summary>
        /// Sequential layout means field order, sizes and the single-byte fields must match the
        /// native struct exactly. Reordering or retyping one field shifts every field after it.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct Config
        {
            public IntPtr iceServers;
            public int iceServersCount;
            public IntPtr proxyServer;
            public IntPtr bindAddress;
            public int certificateType;
            public int iceTransportPolicy;
            public byte enableIceTcp, enableIceUdpMux,
                disableAutoNegotiation, forceMediaTransport;
            public ushort portRangeBegin, portRangeEnd;
            public int mtu, maxMessageSize;
        }
        [StructLayout(LayoutKind.Sequential)]
        internal struct DataChannelInit
        {
            public byte unordered, unreliable;
            public uint maxPacketLifeTime, maxRetransmits;
            public IntPtr protocol;
            public byte negotiated, manualStream;
            public ushort stream;
        }

        /// <summary>
        /// A delegate passed to native code must stay referenced from managed code for as long as
        /// native code may call it; otherwise the garbage collector can reclaim it.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void LogCb(int level, IntPtr msg);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void rtcInitLogger(int level, LogCb cb);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern void rtcPreload();
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcCreatePeerConnection(ref Config c);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcClosePeerConnection(int pc);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcDeletePeerConnection(int pc);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void StateCb(int pc, int state, IntPtr ptr);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetLocalCandidateCallback(int pc, CandCb cb);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetStateChangeCallback(int pc, StateCb cb);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetGatheringStateChangeCallback(int pc, StateCb cb);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void CandCb(int pc, IntPtr cand, IntPtr mid, IntPtr ptr);
        /// <summary>
        /// Strings are passed as byte arrays from Z rather than as string, so the UTF-8 encoding
        /// and the terminating zero are explicit.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetLocalDescription(int pc, byte[] type);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetRemoteDescription(int pc, byte[] sdp, byte[] type);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcAddRemoteCandidate(int pc, byte[] cand, byte[] mid);
        /// <summary>
        /// Fills a caller buffer of the given size, which Str then decodes.
        /// </summary>
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcGetLocalDescription(int pc, byte[] buf, int size);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcGetSelectedCandidatePair(int pc, byte[] local, int ls,
                                                                              byte[] remote, int rs);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcCreateDataChannelEx(int pc, byte[] label, ref DataChannelInit init);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void IdCb(int id, IntPtr ptr);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void ErrCb(int id, IntPtr err, IntPtr ptr);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetOpenCallback(int id, IdCb cb);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetClosedCallback(int id, IdCb cb);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetErrorCallback(int id, ErrCb cb);
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void MsgCb(int id, IntPtr data, int size, IntPtr ptr);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSetMessageCallback(int id, MsgCb cb);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcSendMessage(int id, byte[] data, int size);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcClose(int id);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcDelete(int id);
        [DllImport(D, CallingConvention = CallingConvention.Cdecl)] internal static extern int rtcGetBufferedAmount(int id);

        internal static byte[] Z(string s)
        {
            // Null stays null, so native code receives a null pointer. For example, "abc" becomes
            // the four bytes 61 62 63 00.
            return s == null ? null : Encoding.UTF8.GetBytes(s + "\0");
        }

        internal static string S(IntPtr p)
        {
            if (p == IntPtr.Zero) return null;
            int n = 0;
            while (Marshal.ReadByte(p, n) != 0 && n < 65536) n++;
            var b = new byte[n];
            Marshal.Copy(p, b, 0, n);
            return Encoding.UTF8.GetString(b);
        }

        internal static string Str(byte[] b)
        {
            // With no zero byte, the whole buffer is decoded.
            var i = Array.IndexOf(b, (byte)0);
            return Encoding.UTF8.GetString(b, 0, i < 0 ? b.Length : i);
        }
    }
}

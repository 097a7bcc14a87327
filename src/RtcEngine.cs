/*
 * Runs one WebRTC peer connection with one data channel through the native Rtc bindings, in the
 * answering role. The native library reports events to static delegates, which look up the owning
 * engine by connection or channel id in two static registries and raise that engine's events. A
 * caller constructs the engine, passes the remote offer to Answer, and exchanges candidates
 * through LocalCandidate and AddRemoteCandidate. Once Opened fires, the caller can send and
 * receive. A close, an error or a terminal connection state all lead to Gone, which raises Closed
 * once and schedules Dispose; Install wires up the factory that creates engines.
 */
using System;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace TeltaRio
{
    /// <summary>Engine nad libnsrp2p.dll (libdatachannel v C-rozhrani): jedno spojeni, jeden kanal "nsr" (negotiated, stejne stream id 0 na obou stranach).</summary>
    sealed class RtcEngine : IP2PEngine, IP2PChannel, IDisposable
    {
        /// <summary>
        /// Size cap in bytes, given to the native config and also enforced on every received
        /// message.
        /// </summary>
        const int MaxMsg = 262144;

        /// <summary>
        /// Maps ids to engines; a callback whose id Dispose has removed finds nothing and does
        /// nothing.
        /// </summary>
        static readonly ConcurrentDictionary<int, RtcEngine> byPc = new ConcurrentDictionary<int, RtcEngine>();
        static readonly ConcurrentDictionary<int, RtcEngine> byDc = new ConcurrentDictionary<int, RtcEngine>();
        internal static Action<string> Log = _ => { };
        internal static int LogLevel = 2; // info

        static int inited; // 0 nezkusano, 1 ready, -1 chybi

        // Drzena trvale: nativni knihovna vola tyto delegaty po celou dobu behu.
        static readonly Rtc.LogCb logCb = (l, m) => Log("rtc: " + Rtc.S(m));
        static readonly Rtc.CandCb candCb = (pc, c, mid, p) => { RtcEngine e; if (byPc.TryGetValue(pc, out e)) e.LocalCandidate?.Invoke(Rtc.S(c) ?? "", Rtc.S(mid) ?? ""); };
        /// <summary>
        /// Only states 3 and above end the engine: 3 is reported as "disconnected", 4 as "failed"
        /// and anything higher as "closed".
        /// </summary>
        static readonly Rtc.StateCb stateCb = (pc, st, p) => { RtcEngine e; if (st >= 3 && byPc.TryGetValue(pc, out e)) e.Gone(st == 4 ? "failed" : st == 3 ? "disconnected" : "closed"); };
        /// <summary>
        /// Gathering state 2 is passed on as an empty candidate and empty mid, which is the end
        /// marker listeners wait for.
        /// </summary>
        static readonly Rtc.StateCb gatherCb = (pc, st, p) => { RtcEngine e; if (st == 2 && byPc.TryGetValue(pc, out e)) e.LocalCandidate?.Invoke("", ""); };
        static readonly Rtc.IdCb openCb = (dc, p) => { RtcEngine e; if (byDc.TryGetValue(dc, out e)) e.Opened?.Invoke(); };
        static readonly Rtc.IdCb closedCb = (dc, p) => { RtcEngine e; if (byDc.TryGetValue(dc, out e)) e.Gone("close"); };
        static readonly Rtc.ErrCb errCb = (dc, err, p) => { RtcEngine e; if (byDc.TryGetValue(dc, out e)) { Log("rtc kanal: " + Rtc.S(err)); e.Gone("error"); } };
        static readonly Rtc.MsgCb msgCb = (dc, data, size, p) =>
        {
            // Negative or oversized sizes are dropped without raising Message.
            if (size < 0 || size > MaxMsg) return;
            RtcEngine e;
            if (!byDc.TryGetValue(dc, out e)) return;
            var b = new byte[size];
            // A zero-size message still yields an empty array.
            if (size > 0) Marshal.Copy(data, b, 0, size);
            e.Message?.Invoke(b);
        };

        readonly int pc, dc;
        /// <summary>
        /// 0/1 flags: gone stops Send, AddRemoteCandidate and Buffered, and disposed makes teardown
        /// run once.
        /// </summary>
        int gone, disposed;

        /// <summary>Nabidka pro panel: spojeni + kanal vznikne hned, kandidati se doplni asynchronne pres LocalCandidate (""=hotovo).</summary>
        internal RtcEngine(P2PConfig cfg)
        {
            IntPtr arr = IntPtr.Zero, sp = IntPtr.Zero;
            try
            {
                var c = new Rtc.Config { certificateType = 1, disableAutoNegotiation = 1, maxMessageSize = MaxMsg };
                if (!string.IsNullOrEmpty(cfg?.Stun))
                {
                    var b = Rtc.Z(cfg.Stun);
                    sp = Marshal.AllocHGlobal(b.Length); Marshal.Copy(b, 0, sp, b.Length);
                    arr = Marshal.AllocHGlobal(IntPtr.Size); Marshal.WriteIntPtr(arr, sp);
                    c.iceServers = arr; c.iceServersCount = 1;
                }
                pc = Rtc.rtcCreatePeerConnection(ref c);
            }
            finally
            {
                // The one-entry server array and its string are freed here even when creation
                // fails.
                if (arr != IntPtr.Zero) Marshal.FreeHGlobal(arr);
                if (sp != IntPtr.Zero) Marshal.FreeHGlobal(sp);
            }
            if (pc < 0) throw new InvalidOperationException("rtcCreatePeerConnection " + pc);
            // Registered before the callbacks are set, so an early callback can find this
            // instance.
            byPc[pc] = this;
            Rtc.rtcSetLocalCandidateCallback(pc, candCb);
            Rtc.rtcSetStateChangeCallback(pc, stateCb);
            Rtc.rtcSetGatheringStateChangeCallback(pc, gatherCb);
            var ch = new Rtc.DataChannelInit { negotiated = 1, manualStream = 1, stream = 0 };
            dc = Rtc.rtcCreateDataChannelEx(pc, Rtc.Z("nsr"), ref ch);
            // Here dc is negative, so Dispose tears down only the connection.
            if (dc < 0) { Dispose(); throw new InvalidOperationException("rtcCreateDataChannelEx " + dc); }
            byDc[dc] = this;
            Rtc.rtcSetOpenCallback(dc, openCb);
            Rtc.rtcSetClosedCallback(dc, closedCb);
            Rtc.rtcSetErrorCallback(dc, errCb);
            Rtc.rtcSetMessageCallback(dc, msgCb);
        }

        /// <summary>Odpoved panelu na nabidku: smlouva z nabidky, do LocalCandidate pak ICE kandidati.</summary>
        public string Answer(string offerSdp)
        {
            // Order matters: the remote offer is set first, then the local answer is created, then
            // it is read back into a 64 KiB buffer.
            int r = Rtc.rtcSetRemoteDescription(pc, Rtc.Z(offerSdp), Rtc.Z("offer"));
            if (r < 0) throw new InvalidOperationException("nabidka panelu nejde pouzit (" + r + ")");
            r = Rtc.rtcSetLocalDescription(pc, Rtc.Z("answer"));
            if (r < 0) throw new InvalidOperationException("odpoved nejde vytvorit (" + r + ")");
            byte[] buf = new byte[65536];
            r = Rtc.rtcGetLocalDescription(pc, buf, buf.Length);
            if (r < 0) throw new InvalidOperationException("odpoved nejde precist (" + r + ")");
            return Rtc.Str(buf);
        }

        public event Action<string, string> LocalCandidate;
        public event Action Opened;
        public event Action<byte[]> Message;
        public event Action<string> Closed;

        public void AddRemoteCandidate(string cand, string mid)
        {
            // An empty candidate is ignored, and an empty mid falls back to "0".
            if (string.IsNullOrEmpty(cand) || Volatile.Read(ref gone) != 0) return;
            Rtc.rtcAddRemoteCandidate(pc, Rtc.Z(cand), Rtc.Z(string.IsNullOrEmpty(mid) ? "0" : mid));
        }

        public void Send(byte[] msg)
        {
            if (Volatile.Read(ref gone) != 0) throw new InvalidOperationException("kanal zavren");
            if (Rtc.rtcSendMessage(dc, msg, msg.Length) < 0) throw new InvalidOperationException("odeslani selhalo");
        }

        public long Buffered
        {
            get
            {
                if (Volatile.Read(ref gone) != 0) return 0;
                int r = Rtc.rtcGetBufferedAmount(dc);
                // A negative native result reads as zero, as does a gone engine.
                return r < 0 ? 0 : r;
            }
        }

        public string SelectedKind
        {
            get
            {
                var loc = new byte[512]; var rem = new byte[512];
                int r = Rtc.rtcGetSelectedCandidatePair(pc, loc, loc.Length, rem, rem.Length);
                // Any negative result gives an empty kind; otherwise the local candidate text is
                // classified.
                return r >= 0 ? P2PCand.Type(Rtc.Str(loc)) : "";
            }
        }

        void Gone(string why)
        {
            // Only the first close, error or terminal state raises Closed, and exceptions from its
            // handlers are swallowed.
            if (Interlocked.Exchange(ref gone, 1) != 0) return;
            try { Closed?.Invoke(why); } catch { }
            Task.Run(() => Dispose()); // mimo callback vlakno libu
        }

        // Odstrani se z registru, pak je knihovnou zavren a smazan mimo volajici vlakno.
        public void Close() { Dispose(); }
        public void Dispose()
        {
            // gone is set before the once-only check, so a direct Dispose leaves Closed unraised,
            // because a later Gone returns early.
            Interlocked.Exchange(ref gone, 1);
            if (Interlocked.Exchange(ref disposed, 1) != 0) return;
            RtcEngine _;
            // Removing the ids first turns any callback that arrives during teardown into a no-op.
            byDc.TryRemove(dc, out _);
            byPc.TryRemove(pc, out _);
            Task.Run(() =>
            {
                // The channel is closed and deleted before the connection, and each step is
                // guarded so a failure in one does not skip the other.
                try { if (dc >= 0) { Rtc.rtcClose(dc); Rtc.rtcDelete(dc); } } catch { }
                try { if (pc >= 0) { Rtc.rtcClosePeerConnection(pc); Rtc.rtcDeletePeerConnection(pc); } } catch { }
            });
        }

        /// <summary>Registruje motor do P2PEngines; volat pri startu.</summary>
        internal static void Install()
        {
            // rtcInitLogger az na vyzadani (Available).
            P2PEngines.Ready = () => Available;
            // Availability is checked again on every creation.
            P2PEngines.Factory = cfg => { if (!Available) throw new InvalidOperationException("nsrp2p nedostupna"); return new RtcEngine(cfg); };
        }

        /// <summary>Nacte nativni logger az kdyz je to potreba. Jde-li knihovna spatne nacist, vraci false a uz se to znovu nezkousi.</summary>
        internal static bool Available
        {
            get
            {
                // The first read loads the native library through rtcInitLogger; an exception,
                // such as a missing DLL, sets -1 permanently, and LogLevel changes after this read
                // have no effect.
                if (inited == 0)
                {
                    try { Rtc.rtcInitLogger(LogLevel, logCb); inited = 1; }
                    catch (Exception ex) { inited = -1; Log("nsrp2p nejde nacist: " + ex.Message); }
                }
                return inited == 1;
            }
        }
    }
}

/*
 * Holds the receive-side ordering state together with the direct-connection policy and
 * diagnostics. P2PReorder delivers frames by counter: Offer classifies a counter, and Put releases
 * it along with any held frames that directly follow it. P2PPolicy gives the reason a direct
 * connection is not tried, and P2PDiag counts candidates to explain why a direct connection
 * failed.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TeltaRio
{
    internal sealed class P2PReorder
    {
        /// <summary>
        /// In strict mode only the exact next counter is accepted; any other counter throws.
        /// </summary>
        internal bool Strict = true;

        internal const int Take = 0;
        internal const int Dup = 1;

        /// <summary>
        /// Read through Interlocked in Next, so a reader on another thread always gets a whole
        /// 64-bit value.
        /// </summary>
        private long next;
        private long heldBytes;
        private readonly Dictionary<ulong, byte[]> held = new Dictionary<ulong, byte[]>();

        internal ulong Next { get { return (ulong)Interlocked.Read(ref next); } }

        internal int Offer(ulong ctr)
        {
            ulong x = Next;
            if (Strict)
            {
                if (ctr != x) throw new Exception("porusene poradi zprav");
                return Take;
            }
            // A counter below next, or one already held, is a duplicate. A counter 65536 or more
            // ahead of next throws.
            if (ctr < x || held.ContainsKey(ctr)) return Dup;
            if (ctr - x >= 65536) throw new Exception("ramec mimo okno");
            return Take;
        }

        /// <summary>
        /// Put relies on Offer having returned Take. For example, with next 5 and frames 6 and 7
        /// held, Put(5) returns 5, 6 and 7 and next becomes 8, while Put(9) would only hold the
        /// frame.
        /// </summary>
        internal List<byte[]> Put(ulong ctr, byte[] pt)
        {
            var send = new List<byte[]>();
            ulong n = Next;
            if (ctr == n)
            {
                send.Add(pt); n++;
                for (; ; )
                {
                    byte[] h;
                    if (!held.TryGetValue(n, out h)) break;
                    held.Remove(n); heldBytes -= h.Length;
                    send.Add(h); n++;
                }
                Interlocked.Exchange(ref next, (long)n);
            }
            else
            {
                held[ctr] = pt; heldBytes += pt.Length;
                // More than 64 MiB of held out-of-order data throws.
                if (heldBytes > 64L << 20) throw new Exception("prilis mnoho cekajicich dat");
            }
            return send;
        }
    }

    internal sealed class P2PConfig
    {
        internal string Stun { get; set; }
        internal string Cands { get; set; }
    }

    internal static class P2PPolicy
    {
        internal static string Mode = "paired";
        internal static string Cands = "all";
        internal const string Stun = "stun:stun.example:3478";

        internal static string Why(string sessionMode)
        {
            // The checks run in order. Mode "all" allows any session, "paired" allows only paired
            // sessions, and any other value gives "policy". A null Ready counts as ready.
            if (P2PEngines.Factory == null) return "noengine";
            if (Mode == "off") return "off";
            if (Mode != "all" && !(Mode == "paired" && sessionMode == "paired"))
                return "policy";
            if (!(P2PEngines.Ready == null || P2PEngines.Ready())) return "notready";
            return null;
        }

        internal static bool Allowed(string sessionMode)
        {
            return Why(sessionMode) == null;
        }
    }

    internal sealed class P2PDiag
    {
        /// <summary>
        /// srflx and prflx candidates count as NAT; relay and unknown types are not counted.
        /// </summary>
        int lHost, lNat, rHost, rNat; readonly object g = new object();
        readonly string mode;
        internal P2PDiag(string candMode) { mode = candMode ?? "all"; }

        static void Count(string c, ref int host, ref int nat)
        {
            var t = P2PCand.Type(c);
            if (t == "host") host++;
            else if (t == "srflx" || t == "prflx") nat++;
        }

        internal void Local(string c) { if (string.IsNullOrEmpty(c)) return; lock (g) Count(c, ref lHost, ref lNat); }
        internal void Remote(string c) { if (string.IsNullOrEmpty(c)) return; lock (g) Count(c, ref rHost, ref rNat); }

        internal void Sdp(string sdp, bool local)
        {
            foreach (var l in (sdp ?? "").Split(new[] { "\r\n", "\n" },
                StringSplitOptions.RemoveEmptyEntries))
                if (l.StartsWith("a=candidate:"))
                    if (local) Local(l.Substring(2)); else Remote(l.Substring(2));
        }

        internal string Reason(string why, bool wasUp)
        {
            // Only failures before the link was up, with one of these four reasons, are
            // classified; every other reason is returned unchanged.
            if (wasUp || (why != "nopath" && why != "peer" && why != "close"
                && why != "timeout")) return why;
            lock (g)
            {
                // For example, 2 local host and 0 NAT candidates with 1 remote host and 0 NAT in
                // mode "all" give "nosrflx".
                if (rHost + rNat == 0) return "noremote";
                if (lHost + lNat == 0) return "nolocal";
                if (mode == "lan") return "lan";
                if (lNat == 0 && rNat == 0) return "nosrflx";
                return "ice";
            }
        }

        internal string Summary()
        {
            lock (g) return "kandidati pocitace: mistni " + lHost + ", za NAT " + lNat
                + "; technika: mistni " + rHost + ", za NAT " + rNat + "; rezim " + mode;
        }
    }
}

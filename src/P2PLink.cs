/*
 * Carries frames over a peer-to-peer data channel and falls back to a relay. TrySend sends each
 * frame and keeps it until it is acknowledged. Recv decodes tagged messages: data, chunks, ack,
 * hello, ping, pong and bye. Tick drives acks, pings and the receive timeout, and Down ends the
 * link for good and hands every unacknowledged frame to relay. The link is up only after Attach,
 * Opened and the peer's hello; all state is guarded by gate, and a send failure inside the lock is
 * only recorded, then acted on by Flush after the lock is released.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;

namespace TeltaRio
{
    internal sealed class P2PLink
    {
        readonly Action<byte[]> relay;
        readonly Action<string, string, bool> onPath; // cesta, duvod, pripojila se driv
        readonly Func<long> now;
        IP2PChannel dc;

        /// <summary>
        /// dead is final, and nothing reopens the link once it is set. up needs both opened (the
        /// local channel is open) and peerHello.
        /// </summary>
        bool up, dead, peerHello, opened;
        readonly object gate = new object();
        /// <summary>
        /// Frames sent over the channel but not yet acknowledged, in send order and keyed by
        /// counter. retxBytes is their total length.
        /// </summary>
        readonly LinkedList<KeyValuePair<ulong, byte[]>> retx
            = new LinkedList<KeyValuePair<ulong, byte[]>>();
        long retxBytes, partBytes;
        readonly List<byte[]> parts = new List<byte[]>();
        /// <summary>
        /// Starting at half of MinValue makes the first Tick send a ping and an ack at once without
        /// n - lastPing overflowing. lastAck starts at MaxValue so that the first recvNext differs
        /// from it.
        /// </summary>
        long lastPing = long.MinValue / 2, lastRx, lastAckAt = long.MinValue / 2;
        ulong lastAck = ulong.MaxValue;
        /// <summary>
        /// Set by SendRaw when a send throws. Flush turns it into Down outside the lock.
        /// </summary>
        bool pendingDown; string pendingWhy;

        static readonly Stopwatch Clock = Stopwatch.StartNew();

        internal long Rtt;
        internal int P2POut, RelayOut, P2PIn, Resent;

        internal P2PLink(Action<byte[]> relay, Action<string, string, bool> onPath,
                         Func<long> now = null)
        {
            this.relay = relay;
            this.onPath = onPath;
            this.now = now ?? (() => Clock.ElapsedMilliseconds);
        }

        internal string Path { get { lock (gate) return up ? "p2p" : "relay"; } }
        internal bool Up { get { lock (gate) return up; } }
        internal bool Dead { get { lock (gate) return dead; } }
        internal int RetxCount { get { lock (gate) return retx.Count; } }

        internal long Buffered
        {
            get
            {
                var ch = dc; bool d;
                lock (gate) d = dead;
                return ch == null || d ? 0 : ch.Buffered;
            }
        }

        internal void Attach(IP2PChannel ch)
        {
            lock (gate)
            {
                // Only the first channel is kept. Later channels, and any channel attached after
                // Down, are ignored.
                if (dead || dc != null) return;
                dc = ch;
            }
        }

        internal void Opened()
        {
            bool cameUp;
            lock (gate)
            {
                if (dead || dc == null) return;
                // lastRx is reset here so the 8000 ms timeout counts from opening, not from
                // construction.
                opened = true; lastRx = now();
                // Tag 17 is the hello. The peer's Recv sets peerHello on it before that side can
                // come up.
                SendRaw(P2PWire.Tagged(17, new byte[] { 1 }, 0, -1));
                // If the hello send failed, pendingDown is set, so the link is not reported up and
                // Flush below takes it down.
                cameUp = !pendingDown && MaybeUp();
            }
            Flush();
            if (cameUp) { var f = onPath; if (f != null) f("p2p", "open", false); }
        }

        bool MaybeUp()
        {
            // Returns true only on the transition to up, so the "open" callback fires once.
            if (up || !opened || !peerHello || dead) return false;
            up = true;
            return true;
        }

        bool SendRaw(byte[] m)
        {
            try { dc.Send(m); return true; }
            catch { pendingDown = true; if (pendingWhy == null) pendingWhy = "send"; return false; }
        }

        void Flush()
        {
            string why = null;
            lock (gate)
            {
                if (pendingDown && !dead) why = pendingWhy;
                pendingDown = false; pendingWhy = null;
            }
            if (why != null) Down(why);
        }

        internal bool TrySend(ulong ctr, byte[] frame)
        {
            bool over;
            lock (gate)
            {
                // When not up, false tells the caller to send this frame over the relay itself.
                if (!up) { RelayOut++; return false; }
                // The frame is stored before sending so Down can replay it over the relay if a
                // send fails. That is why true is returned even after a failed send.
                retx.AddLast(new KeyValuePair<ulong, byte[]>(ctr, frame));
                retxBytes += frame.Length;
                // Frames over 16384 bytes go as chunks tagged 2, with the last chunk tagged 3. For
                // example, 40000 bytes go as 16384, 16384 and 7232. After a failed chunk the rest
                // are skipped.
                if (frame.Length <= 16384) SendRaw(P2PWire.Tagged(1, frame, 0, -1));
                else for (int o = 0; o < frame.Length; o += 16384)
                    {
                        int len = Math.Min(16384, frame.Length - o);
                        if (!SendRaw(P2PWire.Tagged(o + len >= frame.Length
                            ? (byte)3 : (byte)2, frame, o, len))) break;
                    }
                P2POut++;
                // More than 64 MiB waiting for acknowledgement ends the link.
                over = retxBytes > 64L << 20;
            }
            Flush();
            if (over) Down("retx");
            return true;
        }

        internal byte[] Recv(byte[] m)
        {
            bool cameUp = false;
            string why = null;
            byte[] got = null;
            lock (gate)
            {
                if (dead || m == null || m.Length == 0) return null;
                // Any message counts as activity for the timeout, including one with an unknown
                // tag.
                lastRx = now();
                byte tag = m[0];
                int n = m.Length - 1;
                switch (tag)
                {
                    case 1:
                        // A whole frame arriving while chunks are pending breaks the chunk order.
                        // The exception leaves the lock and reaches the caller.
                        if (parts.Count > 0) throw new Exception("P2P: rozpracovany ramec");
                        got = new byte[n]; Buffer.BlockCopy(m, 1, got, 0, n); P2PIn++;
                        break;
                    case 2:
                    case 3:
                        partBytes += n;
                        // More than 16 MiB of pending chunk data throws, which bounds the memory
                        // used for one reassembled frame.
                        if (partBytes > 16L << 20) throw new Exception("P2P: ramec je prilis velky");
                        var cp = new byte[n]; Buffer.BlockCopy(m, 1, cp, 0, n); parts.Add(cp);
                        if (tag == 2) break;
                        got = new byte[partBytes]; int o = 0;
                        foreach (var p in parts) { Buffer.BlockCopy(p, 0, got, o, p.Length); o += p.Length; }
                        parts.Clear(); partBytes = 0; P2PIn++;
                        break;
                    case 16:
                        if (n != 8) break;
                        // The 8-byte value is the peer's next expected counter (see AckLocked).
                        AckLocked(P2PWire.Rd64(m, 1));
                        break;
                    case 17:
                        peerHello = true;
                        cameUp = MaybeUp();
                        break;
                    case 18:
                        if (n != 8) break;
                        // The ping payload is echoed back unchanged as tag 19.
                        SendRaw(P2PWire.Tagged(19, m, 1, 8));
                        break;
                    case 19:
                        if (n != 8) break;
                        // The pong carries this side's own clock value, sent by Tick, so the
                        // difference is the round trip in the units of now, clamped at 0.
                        Rtt = Math.Max(0, now() - (long)P2PWire.Rd64(m, 1));
                        break;
                    case 20:
                        // Down runs after the lock is released, and because the reason is "bye" it
                        // sends no bye back.
                        why = "bye";
                        break;
                    default:
                        break;
                }
            }
            Flush();
            if (cameUp) { var f = onPath; if (f != null) f("p2p", "open", false); }
            if (why != null) Down(why);
            return got;
        }

        /// <summary>
        /// Lets acknowledgements that arrive by another route trim retx.
        /// </summary>
        internal void Ack(ulong n) { lock (gate) AckLocked(n); }

        void AckLocked(ulong n)
        {
            // Drops frames whose counters are below n. Because retx is in send order, it stops at
            // the first frame it keeps; for example, keys 5, 6 and 7 with n = 7 leave only 7.
            while (retx.First != null && retx.First.Value.Key < n)
            {
                retxBytes -= retx.First.Value.Value.Length;
                retx.RemoveFirst();
            }
        }

        internal void Tick(ulong recvNext)
        {
            bool timeout;
            lock (gate)
            {
                if (dead || dc == null || !opened) return;
                long n = now();
                // An ack is sent only when recvNext has changed, and at most once every 100 ms. A
                // ping every 2000 ms carries the current time for the Rtt computed on tag 19.
                if (recvNext != lastAck && n - lastAckAt >= 100)
                { lastAck = recvNext; lastAckAt = n; SendRaw(P2PWire.Tagged(16, P2PWire.U64(recvNext), 0, -1)); }
                if (n - lastPing >= 2000)
                { lastPing = n; SendRaw(P2PWire.Tagged(18, P2PWire.U64((ulong)n), 0, -1)); }
                // More than 8000 ms without any message is a timeout.
                timeout = n - lastRx > 8000;
            }
            Flush();
            if (timeout) Down("timeout");
        }

        internal void Down(string why)
        {
            List<byte[]> tail;
            bool wasUp; IP2PChannel ch; bool sayBye;
            lock (gate)
            {
                // Only the first call does anything; every later call returns here.
                if (dead) return;
                wasUp = up; dead = true; up = false;
                tail = new List<byte[]>(retx.Count);
                foreach (var kv in retx) tail.Add(kv.Value);
                retx.Clear(); retxBytes = 0;
                Resent += tail.Count;
                ch = dc;
                // No bye is sent if the peer already said bye or if the channel never opened.
                sayBye = why != "bye" && opened;
            }
            // Unacknowledged frames are relayed in send order, outside the lock, before the path
            // callback runs.
            foreach (var f in tail) relay(f);
            if (ch != null)
            {
                if (sayBye) try { ch.Send(new byte[] { 20 }); } catch { }
                try { ch.Close(); } catch { }
            }
            var cb = onPath;
            if (cb != null) cb("relay", why, wasUp);
        }
    }
}

using System;
using System.Collections.Generic;

namespace TeltaRio
{
    // Sender-side congestion control for the TCP stream. Pure state-keeping: the caller
    // supplies the clock so behaviour is reproducible and testable. Nothing here touches
    // a socket.
    sealed class FlowControl
    {
        /// <summary>
        /// Window limits in bytes, 24 KiB to 8 MiB. Queue thresholds are milliseconds of delay
        /// above the minimum RTT.
        /// </summary>
        internal const double MinWnd = 24576, MaxWnd = 8388608, QueueHigh = 60, QueueLow = 25;

        // When off, only the local queue limits apply.
        volatile bool on;
        internal bool On { get { return on; } set { on = value; } }

        // Hard bound on the locally queued bytes for video.
        internal const long LocalQueueMax = 250000;

        // Receives warnings from congestion control; the caller logs them.
        internal Action<string> Warn;

        readonly object g = new object();
        /// <summary>
        /// The window starts at 64 KiB. srtt -1 and minRtt MaxValue mean no sample yet.
        /// </summary>
        double wnd = 65536, minRtt = double.MaxValue, srtt = -1;
        /// <summary>
        /// -1e9 stands for "never"; tests such as lastAckAt &gt; -1e8 tell it apart from a real
        /// time.
        /// </summary>
        double lastCut = -1e9, lastAckAt = -1e9, busySince = -1e9, limitedAt = -1e9;
        long sent, acked, wired, badAcks;
        readonly Queue<(long pts, double at, long bytes)> frames = new Queue<(long, double, long)>();

        internal long Inflight { get { lock (g) return Math.Max(0, sent - acked); } }
        internal long Wired { get { lock (g) return wired; } }
        internal long BadAcks { get { lock (g) return badAcks; } }
        internal double Window { get { lock (g) return wnd; } }
        internal double Rtt { get { lock (g) return srtt; } }
        internal double MinRtt { get { lock (g) return minRtt == double.MaxValue ? -1 : minRtt; } }
        internal double RateBps { get { lock (g) return rateBps; } }

        internal void OnSent(long bytes, double now)
        {
            // busySince records only the idle-to-busy edge; sends while bytes are in flight leave
            // it alone.
            lock (g) { if (sent <= acked) busySince = now; sent += bytes; }
        }

        // Bytes the socket reported sending, capped at what was handed to Write.
        internal void OnWire(long bytes) { lock (g) { wired += bytes; if (wired > sent) wired = sent; } }

        internal void OnFrameSent(long pts, double now, long bytes = 0)
        {
            // At most 256 frames are remembered; acks for older ones yield no RTT sample.
            lock (g) { frames.Enqueue((pts, now, bytes)); while (frames.Count > 256) frames.Dequeue(); }
        }

        internal void OnAck(long b, long pts, double now)
        {
            string warn = null;
            // The callback runs outside the lock, so a slow or throwing handler cannot stall
            // senders.
            lock (g) warn = AckLocked(b, pts, now);
            if (warn != null) { try { Warn?.Invoke(warn); } catch { } }
        }

        string AckLocked(long b, long pts, double now)
        {
            // An ack beyond what went out on the wire is ignored; report the first one
            // and every thousandth after it.
            if (b > wired)
            {
                badAcks++;
                if (badAcks != 1 && badAcks % 1000 != 0) return null;
                return "rizeni toku: potvrzeni " + b + " B > odeslano " + wired + " B – ignorovano (" + badAcks + "x)";
            }
            long deliv = b - acked;
            if (deliv > 0)
            {
                // Service time of the delivered bytes: from the previous ack, or from the
                // moment the channel became busy. Starting from the busy edge, one minimum
                // RTT is discounted, but never more than three quarters of the interval.
                double from = Math.Max(lastAckAt, busySince), svc = now - from;
                // Example: ack 40 ms after the busy edge with minRtt 20 gives max(10, 20) = 20 ms.
                if (from == busySince && minRtt != double.MaxValue) svc = Math.Max(svc * 0.25, svc - minRtt);
                acked = b;
                // The very first ack only sets lastAckAt; it has no start point to time against.
                if (svc > 0 && lastAckAt > -1e8)
                {
                    rate.Enqueue((now, deliv, svc));
                    while (rate.Count > 1 && now - rate.Peek().at > 1500) rate.Dequeue();
                    long bb = 0; double ms = 0;
                    foreach (var r in rate) { bb += r.bytes; ms += r.ms; }
                    // Published only once enough time and bytes back the estimate.
                    if (ms >= 50 && bb >= 16384) rateBps = bb / (ms / 1000.0);
                    // Only large deltas feed the ten-second peak that bounds the window.
                    if (deliv >= 4096)
                    {
                        peak.Enqueue((now, deliv * 1000.0 / svc));
                        while (peak.Count > 1 && now - peak.Peek().at > 10000) peak.Dequeue();
                        double pk = 0;
                        foreach (var q in peak) pk = Math.Max(pk, q.rate);
                        peakBps = pk;
                    }
                }
                // All acked: the channel is idle and the next send starts a new busy interval.
                if (acked >= sent) busySince = -1e9;
            }
            lastAckAt = now;
            // A negative pts carries no frame to time.
            if (pts < 0) return null;
            double rtt = -1;
            long frameBytes = 0;
            while (frames.Count > 0)
            {
                // Frames before the acked one are discarded, assuming acks arrive in send order.
                var f = frames.Dequeue();
                if (f.pts == pts) { rtt = now - f.at; frameBytes = f.bytes; break; }
            }
            if (rtt < 0) return null;
            srtt = srtt < 0 ? rtt : srtt * 0.8 + rtt * 0.2;
            // A ten-second-old minimum is replaced, so it can rise after a path change.
            if (rtt <= minRtt || now - minRttAt > 10000) { minRtt = rtt; minRttAt = now; }

            // The frame's own bytes take time on the wire at the peak rate; that time,
            // capped at 500 ms, is not counted as queueing.
            double wireMs = peakBps <= 0 ? 0 : Math.Min(frameBytes * 1000.0 / peakBps, 500);
            double queue = rtt - minRtt - wireMs;
            // Delay above 60 ms, or half the minimum RTT if larger, cuts the window by a quarter,
            // at most once per max(minRtt, 60 ms).
            if (queue > Math.Max(QueueHigh, minRtt * 0.5))
            {
                if (now - lastCut > Math.Max(minRtt, QueueHigh)) { wnd = Math.Max(MinWnd, wnd * 0.75); lastCut = now; }
            }
            else if (queue < QueueLow && deliv > 0 && now - limitedAt < 1000)
                wnd = Math.Min(MaxWnd, wnd + deliv * 0.5);
            // Bound the window by what the peak rate can carry in one RTT plus a margin.
            if (peakBps > 0) wnd = Math.Min(wnd, Math.Max(65536, peakBps * (minRtt + 120) / 1000));
            return null;
        }
        readonly Queue<(double at, long bytes, double ms)> rate = new Queue<(double, long, double)>();
        double rateBps = -1, peakBps = -1, minRttAt, lastRateChange = -1e9, gatedSince = -1;
        readonly Queue<(double at, double rate)> peak = new Queue<(double, double)>();
        readonly Queue<(double from, double to)> gated = new Queue<(double, double)>();

        internal bool CanSendVideo(double now, long localQueued)
        {
            // The local path stays a hard bound regardless of what the peer reports.
            if (localQueued > LocalQueueMax) return false;
            if (!On) return true;
            lock (g)
            {
                Stall(now);
                long infl = sent - acked;
                // Nothing in flight always passes, so one frame can go even if larger than the
                // window.
                bool pass = infl <= 0 || infl < wnd;
                if (!pass)
                {
                    limitedAt = now;
                    if (gatedSince < 0) gatedSince = now;
                }
                else
                {
                    // Using over half the window counts as window-limited and permits growth.
                    if (infl > wnd * 0.5) limitedAt = now;
                    // Closed blocked intervals are kept 5 s, covering GatedFrac's longest 4 s
                    // span.
                    if (gatedSince >= 0) { gated.Enqueue((gatedSince, now)); gatedSince = -1; while (gated.Count > 0 && now - gated.Peek().to > 5000) gated.Dequeue(); }
                }
                return pass;
            }
        }

        // Bulk data may use only part of the window, leaving room for video.
        internal bool CanSendBulk(double now, long localQueued, long oldLimit)
        {
            if (!On) return localQueued <= oldLimit;
            lock (g)
            {
                Stall(now);
                long infl = sent - acked;
                // Bulk may fill only 60% of the window and 256 KiB locally, leaving the rest for
                // video.
                bool pass = localQueued < 262144 && (infl <= 0 || infl < wnd * 0.6);
                if (!pass) limitedAt = now;
                return pass;
            }
        }

        /// <summary>
        /// A quarter of the window, clamped to 16–256 KiB; window 65536 gives 16384.
        /// </summary>
        internal int BulkChunk { get { if (!On) return 262144; lock (g) return (int)Math.Max(16384, Math.Min(262144, wnd / 4)); } }

        // No ack for three seconds while bytes are in flight: forget the in-flight
        // count and halve the window instead of waiting indefinitely.
        void Stall(double now)
        {
            if (sent - acked > 0 && now - Math.Max(lastAckAt, busySince) > 3000)
            {
                acked = sent; frames.Clear(); busySince = -1e9; lastAckAt = now;
                wnd = Math.Max(MinWnd, wnd * 0.5);
            }
        }

        double GatedFrac(double now, double span)
        {
            double from = now - span, t = 0;
            foreach (var (a, b) in gated) t += Math.Max(0, Math.Min(b, now) - Math.Max(a, from));
            if (gatedSince >= 0) t += now - Math.Max(gatedSince, from);
            // Share of the last span milliseconds during which video was blocked, counting an open
            // interval up to now.
            return t / span;
        }

        internal int SuggestKbps(int cur, int max, int floor, double now)
        {
            if (!On) return cur;
            lock (g)
            {
                // At most one change every 2.5 seconds.
                if (now - lastRateChange < 2500) return cur;
                int want = cur;
                if (GatedFrac(now, 2000) > 0.4 && rateBps > 0)
                {
                    // Bytes per second to kbps at 70%: 500000 B/s gives 2800 kbps.
                    int fit = (int)(rateBps * 8 / 1000 * 0.7);
                    // Cuts only when the fit is over 10% below current, never below half or floor.
                    if (fit < cur * 0.9) want = Math.Max(floor, Math.Max(fit, cur / 2));
                }
                else if (GatedFrac(now, 4000) < 0.05 && cur < max)
                    want = Math.Min(max, (int)(cur * 1.3));
                // Changes under 20% are ignored unless the target is max.
                if (want == cur || (Math.Abs(want - cur) < cur * 0.2 && want != max)) return cur;
                lastRateChange = now;
                return want;
            }
        }
    }
}

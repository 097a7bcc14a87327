/*
 * Producers Put items into a real-time queue or a normal queue. TryTake picks the next item:
 * real-time first unless a barrier waits in the normal queue, then normal, then real-time. Raw
 * items pass through unchanged. Other items are sealed with a nonce built from the direction and a
 * per-frame counter, and are prefixed with that counter as 8 big-endian bytes. Close, counter
 * exhaustion or a sealing failure clears both queues, disposes the sealer, and makes further Put
 * and TryTake calls return false.
 */
using System;
using System.Collections.Generic;

namespace TeltaRio
{
    /// <summary>Odchozí fronta rámců. Šifrované rámce se pečetí s rostoucím čítačem,
    /// rt rámce předbíhají ostatní, dokud ve frontě nečeká bariéra.</summary>
    internal sealed class SecureSendQueue
    {
        /// <summary>
        /// Ctr is meaningful only for sealed frames; raw frames leave it at 0.
        /// </summary>
        internal struct Frame
        {
            internal bool Raw;
            internal byte[] Data;
            internal long Cost;
            internal ulong Ctr;
        }
        internal struct Item
        {
            internal bool Raw, Barrier;
            internal byte[] Data;
            internal long Cost;
        }
        private readonly object g = new object();
        private readonly Queue<Item> rtq = new Queue<Item>();
        private readonly Queue<Item> normq = new Queue<Item>();
        /// <summary>
        /// Forms the first four nonce bytes, so queues with different directions never build the
        /// same nonce for the same counter.
        /// </summary>
        private readonly uint dir;
        private IFrameSealer sealer;
        private ulong ctr;
        private bool closed;
        /// <summary>
        /// Counts barrier items still waiting in normq; while it is above zero, real-time items
        /// wait.
        /// </summary>
        private int barriers;

        internal SecureSendQueue(uint dir = 1)
        {
            this.dir = dir;
        }

        internal bool Closed
        {
            get { lock (g) return closed; }
        }
        internal bool HasKey
        {
            get { lock (g) return sealer != null && !closed; }
        }
        internal ulong NextCounter
        {
            get { lock (g) return ctr; }
        }

        /// <summary>
        /// The key can be set only once; a second key throws. After closing, a supplied key is
        /// disposed instead of stored, so it never outlives the queue.
        /// </summary>
        internal void SetKey(IFrameSealer s)
        {
            lock (g)
            {
                if (closed)
                {
                    if (s != null)
                        s.Dispose();
                    return;
                }
                if (sealer != null)
                    throw new InvalidOperationException("klic relace uz je nastaveny");
                sealer = s;
            }
        }

        internal bool Put(Item it, bool rt)
        {
            lock (g)
            {
                if (closed)
                    return false;
                // Sealed items are refused until a key is set; raw items are accepted at any time.
                if (!it.Raw && sealer == null)
                    return false;
                // A raw item marked real-time still goes to the normal queue, since only sealed
                // items can jump ahead.
                if (rt && !it.Raw)
                    rtq.Enqueue(it);
                else
                {
                    normq.Enqueue(it);
                    if (it.Barrier)
                        barriers++;
                }
                return true;
            }
        }

        internal bool TryTake(out Frame f)
        {
            f = default(Frame);
            lock (g)
            {
                if (closed)
                    return false;
                Item it;
                // Example: with normq holding [A, barrier B, C] and rtq holding [R], the order is
                // A, B (barriers drops to 0), then R, then C.
                if (rtq.Count > 0 && barriers == 0)
                    it = rtq.Dequeue();
                else if (normq.Count > 0)
                {
                    it = normq.Dequeue();
                    if (it.Barrier)
                        barriers--;
                }
                else if (rtq.Count > 0)
                    it = rtq.Dequeue();
                else
                    return false;

                if (it.Raw)
                {
                    f = new Frame { Raw = true, Data = it.Data, Cost = it.Cost };
                    return true;
                }
                ulong n = ctr;
                // The maximum counter value is never used for sealing; reaching it closes the
                // queue and throws.
                if (n == ulong.MaxValue)
                {
                    CloseLocked();
                    throw new InvalidOperationException("vycerpany citac");
                }
                // The counter advances before Seal, and a failing Seal closes the queue, so no
                // counter value is handed to Seal twice.
                ctr = n + 1;
                byte[] sealedData;
                try { sealedData = sealer.Seal(Nonce(dir, n), it.Data); }
                catch
                {
                    CloseLocked();
                    throw;
                }
                // 8 bajtů čítače (big-endian), pak zapečetěná data
                var o = new byte[8 + sealedData.Length];
                // Example: n = 258 gives the prefix 00 00 00 00 00 00 01 02.
                for (int i = 0; i < 8; i++)
                    o[i] = (byte)(n >> (56 - 8 * i));
                Buffer.BlockCopy(sealedData, 0, o, 8, sealedData.Length);
                f = new Frame { Data = o, Cost = it.Cost, Ctr = n };
                return true;
            }
        }

        internal void Close()
        {
            lock (g) CloseLocked();
        }

        /// <summary>
        /// Runs at most once. Exceptions from disposing the sealer are ignored so that the queue
        /// always ends up closed.
        /// </summary>
        private void CloseLocked()
        {
            if (closed)
                return;
            closed = true;
            rtq.Clear();
            normq.Clear();
            barriers = 0;
            try { sealer?.Dispose(); } catch { }
            sealer = null;
        }

        /// <summary>12 bajtů: směr (4, big-endian) a čítač (8, big-endian).</summary>
        internal static byte[] Nonce(uint dir, ulong c)
        {
            // Example: dir = 1 and c = 5 give 00 00 00 01 followed by seven zero bytes and 05.
            var n = new byte[12];
            for (int i = 0; i < 4; i++)
                n[i] = (byte)(dir >> (24 - 8 * i));
            for (int i = 0; i < 8; i++)
                n[4 + i] = (byte)(c >> (56 - 8 * i));
            return n;
        }
    }
}

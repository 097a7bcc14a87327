/*
 * `KeySlot.Publish` stores a key into a shared slot atomically and only then checks whether the
 * owner is closed, disposing the key if it is. `InputLane` runs a posted action inline on the
 * caller's thread when nothing is pending. Otherwise it appends the action to a FIFO queue drained
 * by one spawned worker, so actions never overtake older ones. Work marked slow always goes to the
 * worker. Before each queued action, `Skip` is consulted, and skipped actions are counted in
 * `Dropped`.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace TeltaRio
{
    /// <summary>Publikace klíče: nejdřív do slotu, pak teprve test closed;
    /// po zavření se klíč hned zlikviduje.</summary>
    internal static class KeySlot
    {
        internal static void Publish<T>(ref T slot, T key, Func<bool> closed) where T : class, IDisposable
        {
            // Exchange happens before the closed test, so a close that runs after the exchange
            // finds the key in the slot, and a close that ran before is caught by the test.
            Interlocked.Exchange(ref slot, key);
            if (closed())
                key.Dispose();
        }
    }

    /// <summary>Pomalá obsluha nesmí zpomalit myš a klávesnici.</summary>
    internal sealed class InputLane
    {
        private readonly object g = new object();
        private readonly Queue<Action> q = new Queue<Action>();
        private bool busy;
        private readonly Action<Action> spawn;
        /// <summary>
        /// Evaluated only for queued actions in Drain, never for inline ones. If Skip throws, the
        /// action is treated as skipped.
        /// </summary>
        internal System.Func<bool> Skip;
        internal long Dropped;
        internal InputLane(Action<Action> spawn = null)
        {
            // The default worker is a background thread, so a pending queue does not keep the
            // process alive.
            this.spawn = spawn ?? (a =>
            {
                new Thread(() => a()) { IsBackground = true, Name = "input" }.Start();
            });
        }

        internal bool Busy
        {
            get { lock (g) return busy || q.Count > 0; }
        }
        /// <summary>
        /// Example: Post(A) while idle runs A on the caller's thread. A Post(B) during A finds busy
        /// set and enqueues B without spawning. When A finishes, Finish sees B and spawns Drain.
        /// Exceptions from an inline action propagate to the caller of Post.
        /// </summary>
        internal void Post(Action a, bool slow = false)
        {
            lock (g)
            {
                // i u rychlé pomocné práce jde do fronty, pokud je tu starší a/nebo
                // pomalá práce — nesmí se „předběhnout".
                if (busy || q.Count > 0 || slow)
                {
                    q.Enqueue(a);
                    if (!busy)
                    {
                        busy = true;
                        spawn(Drain);
                    }
                    return;
                }
                // Busy is claimed under the lock, but the action itself runs outside it, so other
                // threads can post meanwhile.
                busy = true;
            }
            try { a(); }
            finally { Finish(); }
        }
        private void Finish()
        {
            lock (g)
            {
                if (q.Count == 0) { busy = false; return; }
            }
            // Busy stays true during the hand-off to Drain, so new posts keep queueing behind the
            // pending work.
            spawn(Drain);
        }
        private void Drain()
        {
            for (;;)
            {
                Action a;
                lock (g)
                {
                    // Busy is cleared under the same lock as the emptiness check, so a concurrent
                    // Post either sees busy still true or starts its own drainer.
                    if (q.Count == 0) { busy = false; return; }
                    a = q.Dequeue();
                }
                bool skip = false;
                try { skip = Skip != null && Skip(); } catch { skip = true; }
                if (skip)
                {
                    Interlocked.Increment(ref Dropped);
                    continue;
                }
                // Exceptions are swallowed so one failing action does not stop the lane from
                // draining later ones.
                try { a(); } catch { }
            }
        }
    }
}

using System;
using System.Threading;

namespace TeltaRio
{
    /// <summary>
    /// Nejvys dve relace: Active obsluhuje, Pending ceka na prijeti serverem (Promote). Dokud
    /// nikdo nebyl prijat, je jedina relace v obou slotech zaroven, takze Active je prazdny jen
    /// tehdy, kdyz zadna relace nezije.
    /// </summary>
    internal sealed class SessionSlots<T> where T : class
    {
        readonly object g = new object();
        T active, pending;

        internal T Active { get { lock (g) return active; } }
        internal T Pending { get { lock (g) return pending; } }

        /// <summary>
        /// Vlozi novou relaci a vrati tu, kterou vytlacila (volajici ji zavre), nebo null. Vedle
        /// prijate relace jde nova do Pending a vytlaci jen predchozi cekajici; neprijatou
        /// jedinou relaci nahradi cela.
        /// </summary>
        internal T Offer(T s)
        {
            lock (g)
            {
                T old = pending;
                if (ReferenceEquals(active, pending)) active = s;
                pending = s;
                return ReferenceEquals(old, s) ? null : old;
            }
        }

        /// <summary>
        /// Jen cekajici relace muze byt prijata; old je ta, kterou nahrazuje (jinou nez s), jinak
        /// null.
        /// </summary>
        internal bool Promote(T s, out T old)
        {
            lock (g)
            {
                old = null;
                if (s == null || !ReferenceEquals(pending, s)) return false;
                if (!ReferenceEquals(active, s)) old = active;
                active = s;
                pending = null;
                return true;
            }
        }

        /// <summary>
        /// Skoncena relace uvolni svuj slot. Konci-li obsluhujici a nekdo ceka, cekajici se stane
        /// jedinou relaci (Active i Pending). Relace, ktera uz v zadnem slotu neni, nic nemeni.
        /// </summary>
        internal void End(T s)
        {
            lock (g)
            {
                if (s == null) return;
                if (ReferenceEquals(pending, s)) pending = null;
                if (ReferenceEquals(active, s)) active = pending;
            }
        }
    }

    /// <summary>
    /// Zamknuti po konci relace odlozene na nove pripojeni tehoz technika: okno 30 s od prvniho
    /// odlozeni. Dalsi odlozeni v tomtez okne ho neprodlouzi, takze opakovane pripojovani
    /// zamknuti neoddali.
    /// </summary>
    internal sealed class LockDefer
    {
        internal const int WindowMs = 30000;
        readonly Func<long> clock;
        readonly object g = new object();
        bool on;
        long deadline;

        internal LockDefer(Func<long> clockMs) { clock = clockMs; }

        /// <summary>
        /// true = zamknuti se smi odlozit; arm = okno prave zacalo a volajici ma natahnout casovac
        /// na ms. false = okno uz vyprselo, zamyka se hned.
        /// </summary>
        internal bool TryDefer(out bool arm, out int ms)
        {
            lock (g)
            {
                long now = clock();
                arm = !on;
                if (!on) { on = true; deadline = now + WindowMs; }
                ms = (int)Math.Max(0, deadline - now);
                return now < deadline;
            }
        }

        /// <summary>Okno bezi a jeho lhuta uz uplynula.</summary>
        internal bool Expired { get { lock (g) return on && clock() >= deadline; } }

        /// <summary>Odlozeni skoncilo (prijeti, zamknuti nebo nic k odlozeni); dalsi zacne znovu.</summary>
        internal void Done() { lock (g) on = false; }
    }

    /// <summary>Pravidla predani zamknuti po konci relace mezi relacemi tehoz technika.</summary>
    internal static class SessionEnd
    {
        /// <summary>Tyz technik = tyz znamy ucet (id &gt; 0).</summary>
        static bool Same(long a, long b) => a > 0 && a == b;

        /// <summary>
        /// Zamkne nova relace po svem konci? Ano, kdyz to chce sama (newLockOnEnd), nebo kdyz to
        /// chtela relace tehoz technika, kterou nahrazuje.
        /// </summary>
        internal static bool InheritLock(bool newLockOnEnd, bool oldLockOnEnd, long oldAcc, long newAcc)
        {
            return newLockOnEnd || (oldLockOnEnd && Same(oldAcc, newAcc));
        }

        /// <summary>
        /// Smi koncici relace, ktera by zamkla (locks), predat zamknuti cekajici relaci? Jen
        /// otevrene relaci tehoz technika.
        /// </summary>
        internal static bool DeferLock(bool locks, long fromAcc, long otherAcc, bool otherOpen)
        {
            return locks && otherOpen && Same(fromAcc, otherAcc);
        }
    }

    /// <summary>
    /// Zaznam o konci relace. Server muze duvod ("end") poslat az po mistnim konci; Resolve ho
    /// pak jednou dopise do logu.
    /// </summary>
    internal sealed class EndNote
    {
        internal readonly string Sid;
        readonly string why;
        readonly Action<string> log;
        int resolved;

        internal EndNote(string sid, string why, Action<string> log)
        {
            Sid = sid;
            this.why = why;
            this.log = log ?? (_ => { });
        }

        internal void Resolve(string serverWhy)
        {
            if (string.IsNullOrEmpty(serverWhy) || Interlocked.Exchange(ref resolved, 1) != 0) return;
            log("relace " + Sid + " skoncila (" + why + "), server uvadi duvod: " + serverWhy);
        }
    }
}

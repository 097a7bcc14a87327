using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace TeltaRio
{
    /// <summary>
    /// Cekani pred dalsim pripojenim k serveru, ktere zkrati zmena site. Ceka se po kratkych
    /// krocich (tick) podle hodin (clock): po probuzeni z usporneho rezimu uz lhuta podle hodin
    /// uplynula, i kdyz udalost site jeste neprisla nebo casovac behem spanku stal.
    /// </summary>
    internal sealed class NetWake
    {
        // Jeden zapamatovany signal: zmena site behem pripojovani probudi nejblizsi cekani.
        readonly SemaphoreSlim sig = new SemaphoreSlim(0, 1);

        internal void Signal()
        {
            try { sig.Release(); } catch (SemaphoreFullException) { }
        }

        /// <summary>
        /// true = probuzeno zmenou site, false = lhuta uplynula. I po zmene site se pripojuje
        /// nejdrive Backoff.MinGap po poslednim konci spojeni, aby kolisajici sit nezahltila
        /// server. Zruseni vyhodi OperationCanceledException.
        /// </summary>
        internal async Task<bool> Delay(TimeSpan wait, Backoff backoff, Func<DateTime> clock,
            CancellationToken tok, TimeSpan tick)
        {
            DateTime end = clock() + wait;
            bool woke = false;
            for (; ; )
            {
                DateTime now = clock();
                if (now >= end) return woke;
                if (woke)
                {
                    TimeSpan gap = backoff.LastEnd + Backoff.MinGap - now;
                    if (gap <= TimeSpan.Zero) return true;
                    await Task.Delay(gap < tick ? gap : tick, tok);
                    continue;
                }
                TimeSpan left = end - now;
                if (await sig.WaitAsync(left < tick ? left : tick, tok)) woke = true;
            }
        }
    }

    /// <summary>Sitova rozhrani s branou IPv4; Update hlasi, zda se jejich sada zmenila.</summary>
    internal sealed class NetState
    {
        HashSet<string> ids;

        internal NetState(IEnumerable<string> gateways) { ids = new HashSet<string>(gateways); }

        internal bool Update(IEnumerable<string> gateways)
        {
            var n = new HashSet<string>(gateways);
            if (n.SetEquals(ids)) return false;
            ids = n;
            return true;
        }
    }

    /// <summary>
    /// Odstup mezi pokusy o spojeni se serverem: 1, 2, 4 ... az 60 s po sobe jdoucich
    /// nezdarech, s nahodnym zkracenim az o ctvrtinu, aby se pocitace po vypadku serveru
    /// nepripojovaly vsechny naraz. Spojeni, ktere server potvrdil ("ok") a vydrzelo aspon
    /// Stable, rady vynuluje; kratsi spojeni se pocita jako nezdar.
    /// </summary>
    internal sealed class Backoff
    {
        internal static readonly TimeSpan Stable = TimeSpan.FromSeconds(60);
        internal static readonly TimeSpan MinGap = TimeSpan.FromSeconds(2);
        internal const double First = 1, Max = 60;

        readonly Random rnd = new Random();
        int fails;

        /// <summary>Kdy naposledy skoncilo spojeni (nebo pokus o nej).</summary>
        internal DateTime LastEnd { get; private set; } = DateTime.MinValue;

        internal void Connected(bool reachedOk, TimeSpan uptime, DateTime now)
        {
            LastEnd = now;
            if (reachedOk && uptime >= Stable) fails = 0;
            else if (fails < 16) fails++;
        }

        /// <summary>Sekundy do dalsiho pokusu.</summary>
        internal double Next()
        {
            double s = Math.Min(Max, First * Math.Pow(2, Math.Max(0, fails - 1)));
            return s * (0.75 + 0.25 * rnd.NextDouble());
        }
    }
}

using System;
using System.Diagnostics;

namespace TeltaRio
{
    /// <summary>
    /// Blokace prirazeni k uctu 10 min po relaci heslem (OwnerClaim.Cooldown). V behu rozhoduji
    /// monotonni hodiny, cas posledni relace je v trust.json (pwlast), takze blokace trva i po restartu.
    /// </summary>
    internal sealed class PasswordCooldown
    {
        static readonly Stopwatch clock = Stopwatch.StartNew();
        static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        readonly TrustStore store;
        readonly Func<DateTime> wall;
        readonly Func<TimeSpan> mono;
        readonly object gate = new object();
        TimeSpan until;

        internal PasswordCooldown(TrustStore store, Func<DateTime> wall, Func<TimeSpan> mono)
        {
            this.store = store;
            this.wall = wall ?? (() => DateTime.UtcNow);
            this.mono = mono ?? (() => clock.Elapsed);
            // Po startu: zbytek z ulozeneho casu, nejvyse cela blokace.
            until = this.mono() + Left(store?.PwLast ?? 0, this.wall());
        }

        /// Blokuje bezici relace heslem nebo relace, ktera skoncila pred mene nez 10 min.
        internal bool Active(bool hasViewer)
        {
            if (hasViewer) return true;
            lock (gate) return mono() < until;
        }

        internal void Mark()
        {
            lock (gate) until = mono() + OwnerClaim.Cooldown;
            store?.SetPwLast((long)(wall() - Epoch).TotalSeconds);
        }

        internal static TimeSpan Left(long lastUnix, DateTime now) => Left(lastUnix, now, OwnerClaim.Cooldown);

        /// Zbytek pauzy delky full od ulozeneho casu; hodiny pred nim daji celou pauzu, ne delsi.
        internal static TimeSpan Left(long lastUnix, DateTime now, TimeSpan full)
        {
            // V sekundach, aby nesmyslny ulozeny cas nepretekl DateTime.
            double ago = (now - Epoch).TotalSeconds - lastUnix;
            return ago <= 0 ? full : ago >= full.TotalSeconds ? TimeSpan.Zero : full - TimeSpan.FromSeconds(ago);
        }
    }
}

using System;
using System.Collections.Generic;
using System.Text;

namespace TeltaRio
{
    /// <summary>
    /// Co se se schránkou uživatele děje dál: kdy číst, co je náš vlastní zápis od technika,
    /// co už odešlo a co je moc dlouhé. Jen pro UI vlákno (HostUI), bez zámků.
    /// </summary>
    internal sealed class ClipSync
    {
        /// <summary>Nejdelší text, který se technikovi pošle (znaků); stejný strop čte ClipNative.</summary>
        internal const int Cap = 1000000;
        // zápis technika může číslo změny posunout víckrát; tak dlouho rozhoduje vlastník schránky
        static readonly TimeSpan OwnWindow = TimeSpan.FromSeconds(2);
        // schránku chvíli drží jiný program: opakovat po 150 ms nejvýš tak dlouho
        static readonly TimeSpan RetryFor = TimeSpan.FromSeconds(1);

        uint last, ownSeq, heldSeq, failSeq;
        bool pending, held;
        string heldWhy, lastText;
        DateTime ownAt = DateTime.MinValue, failAt;

        internal bool HeldLocked { get; private set; }
        internal bool QuickRetry { get; private set; }

        /// <summary>Začátek hlídání: to, co ve schránce je, se přečte a pošle jednou hned.</summary>
        internal void StartPending(uint seq)
        {
            Done(seq);
            pending = true;
            lastText = null;
        }

        internal bool IsOwn(uint seq, int owner, DateTime now)
        {
            if (seq != 0 && seq == ownSeq) return true;
            if (owner != 1 || now - ownAt >= OwnWindow) return false;
            ownSeq = seq;
            return true;
        }

        internal bool Due(uint seq, bool notified, DateTime now, bool heldNowUnlocked)
        {
            // odložené čtení čeká na odemčení nebo na další změnu
            if (held && seq == heldSeq && !notified) return heldNowUnlocked;
            if (pending || (QuickRetry && seq == failSeq)) return true;
            // bez čísla změny rozhoduje jen oznámení o změně
            if (seq == 0) return notified;
            return seq != last;
        }

        internal void Skip(uint seq) => Done(seq);

        internal void Hold(uint seq, string reason, bool locked, out string why)
        {
            why = held && heldWhy == reason ? null : "schranka: cteni odlozeno (" + reason + ")";
            held = true; heldSeq = seq; heldWhy = reason; HeldLocked = locked; QuickRetry = false;
        }

        /// <summary>Vrací text k odeslání, nebo null (nic, stejné jako naposled, chyba, moc dlouhé).</summary>
        internal string Take(uint seq, string text, string err, DateTime now, out string why)
        {
            why = null;
            if (err != null)
            {
                if (!QuickRetry || seq != failSeq) { failSeq = seq; failAt = now; }
                QuickRetry = now - failAt < RetryFor;
                if (!QuickRetry) { Done(seq); why = "schranka: text nejde precist (" + err + ")"; }
                return null;
            }
            // přímé čtení nehlásí přetečení samo: vrací o znak víc než strop
            if (text != null && text.Length > Cap) return TakeTooLong(seq, out why);
            Done(seq);
            if (string.IsNullOrEmpty(text) || text == lastText) return null;
            lastText = text;
            return text;
        }

        internal string TakeTooLong(uint seq, out string why)
        {
            Done(seq);
            why = "schranka: text je delsi nez " + Cap + " znaku, technikovi se neposila";
            return null;
        }

        /// <summary>Text od technika: když se vrátí zpátky, neposílá se znovu.</summary>
        internal void Remote(string text) => lastText = text;

        internal void OwnWrite(uint seq, DateTime now) { ownSeq = seq; ownAt = now; }

        void Done(uint seq)
        {
            last = seq;
            pending = held = false;
            HeldLocked = QuickRetry = false;
            heldWhy = null;
        }
    }

    /// <summary>
    /// Omezí spouštění pomocníka pro čtení schránky: nejvýš Burst startů za minutu; úspěšné
    /// čtení svůj start vrátí (Refund), takže brzdí jen opakovaná selhání.
    /// </summary>
    internal sealed class SpawnGuard
    {
        internal const int Burst = 6;
        static readonly TimeSpan Window = TimeSpan.FromMinutes(1);
        readonly List<DateTime> starts = new List<DateTime>();
        bool refusing;

        internal bool Allow(DateTime now, out string why)
        {
            starts.RemoveAll(t => now - t >= Window);
            if (starts.Count >= Burst)
            {
                why = refusing ? null : "schranka: pomocnik pro cteni spusten " + Burst + "x za minutu bez vysledku, dalsi pokus az za chvili";
                refusing = true;
                return false;
            }
            why = null;
            refusing = false;
            starts.Add(now);
            return true;
        }

        internal void Refund() { if (starts.Count > 0) starts.RemoveAt(starts.Count - 1); }
    }

    /// <summary>Kudy číst schránku: vůbec, počkat na odemčení, přímo, přes pomocníka v relaci uživatele.</summary>
    internal enum ClipRoute { Skip, Locked, Direct, User }

    internal static class ClipPolicy
    {
        /// <summary>
        /// Bez povolení a během souhlasového dotazu se nečte nic. Služba (SYSTEM) čte schránku
        /// přes pomocníka spuštěného jako uživatel, a to jen na odemčené ploše.
        /// </summary>
        internal static ClipRoute Route(bool asService, bool clipAllowed, bool consentOpen, bool unlocked)
        {
            if (!clipAllowed || consentOpen) return ClipRoute.Skip;
            if (!unlocked) return ClipRoute.Locked;
            return asService ? ClipRoute.User : ClipRoute.Direct;
        }
    }

    /// <summary>
    /// Rámec, který pomocník `--clip-read` posílá na stdout: 1 B druh, 4 B délka (LE), data.
    /// Druhy: T text (UTF-16LE), N žádný text, L text delší než strop, E chyba (krok, kód).
    /// Useknutý nebo cizí rámec se čte jako chyba, nikdy jako prázdný text.
    /// </summary>
    internal static class ClipWire
    {
        const byte KText = (byte)'T', KNone = (byte)'N', KLong = (byte)'L', KErr = (byte)'E';
        /// <summary>Největší platný rámec: hlavička a Cap znaků po 2 B.</summary>
        internal const int MaxFrame = 5 + 2 * ClipSync.Cap;

        internal static string ErrText(int stage, int code)
        {
            string what = stage == 1 ? "schranku nejde otevrit" : stage == 2 ? "text ze schranky nejde nacist"
                : stage == 3 ? "data schranky nejdou zamknout" : stage == 4 ? "ctecka schranky selhala" : "krok " + stage;
            return what + " (kod " + code + ")";
        }

        internal static byte[] EncodeError(int stage, int code)
        {
            var p = new byte[8];
            BitConverter.GetBytes(stage).CopyTo(p, 0);
            BitConverter.GetBytes(code).CopyTo(p, 4);
            return Frame(KErr, p);
        }

        internal static byte[] EncodeText(string text)
        {
            if (text == null) return Frame(KNone, new byte[0]);
            if (text.Length > ClipSync.Cap) return Frame(KLong, new byte[0]);
            return Frame(KText, Encoding.Unicode.GetBytes(text));
        }

        /// <summary>Text z rámce; null = žádný text, moc dlouhý (tooLong) nebo chyba (err).</summary>
        internal static string Decode(byte[] f, out string err, out bool tooLong)
        {
            err = null; tooLong = false;
            if (f == null || f.Length < 5 || BitConverter.ToInt32(f, 1) != f.Length - 5) { err = "ctecka schranky: neplatny ramec (" + (f?.Length ?? 0) + " B)"; return null; }
            int n = f.Length - 5;
            switch (f[0])
            {
                case KText when n % 2 == 0: return Encoding.Unicode.GetString(f, 5, n);
                case KNone when n == 0: return null;
                case KLong when n == 0: tooLong = true; return null;
                case KErr when n == 8: err = ErrText(BitConverter.ToInt32(f, 5), BitConverter.ToInt32(f, 9)); return null;
            }
            err = "ctecka schranky: neznamy ramec";
            return null;
        }

        static byte[] Frame(byte kind, byte[] p)
        {
            var f = new byte[5 + p.Length];
            f[0] = kind;
            BitConverter.GetBytes(p.Length).CopyTo(f, 1);
            p.CopyTo(f, 5);
            return f;
        }
    }
}

/*
 * Keeps a pause of browser access in effect until the PC restarts, by storing a mark of the
 * current system boot in pause.json and comparing it with the live boot on each check. Reads, the
 * boot source and writing go through injected delegates, while the existence check and deletion
 * use the file system directly. Active fails closed: an unreadable file, a mark that fails Parse,
 * or a boot source that throws all keep access paused. Only a mark from another boot ends the
 * pause, and then the file is deleted.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TeltaRio
{
    /// <summary>
    /// Trvale pozastaveni prohlizecoveho pristupu - soubor pause.json v
    /// datovem adresari hosta, plati do restartu PC.
    /// </summary>
    internal sealed class HostPause
    {
        internal const string FileName = "pause.json";

        /// <summary>
        /// Used only when either mark lacks a boot id: boot times up to 120 seconds apart count as
        /// the same boot.
        /// </summary>
        internal static readonly TimeSpan TimeTolerance = TimeSpan.FromMinutes(2);

        internal readonly struct BootMark
        {
            internal readonly long? Id;
            internal readonly long Time;
            internal BootMark(long? id, long time) { Id = id; Time = time; }
        }

        private readonly string path;
        private readonly Func<string, byte[]> read;
        private readonly Action<string, byte[]> write;
        private readonly Func<BootMark> now;
        private readonly Action<string> log;

        /// <summary>
        /// Example: id 5 and time 1000 give {"v":1,"bootid":5,"boot":1000}; without an id the
        /// bootid field is left out.
        /// </summary>
        internal static string Format(BootMark b) =>
            "{\"v\":1" + (b.Id.HasValue ? ",\"bootid\":" + b.Id.Value : "") + ",\"boot\":" + b.Time + "}";

        /// <summary>
        /// Accepts at most 256 characters that begin with {"v":1 followed by a comma or brace. It
        /// also needs a boot value of at most 18 digits, so long.Parse cannot overflow. A bootid
        /// that is absent or negative leaves Id null.
        /// </summary>
        internal static BootMark? Parse(string s)
        {
            if (s == null || s.Length > 256) return null;
            const string pat = "\"boot\":(-?\\d{1,18})[,}]";
            var m = Regex.Match(s, pat);
            var ok = Regex.IsMatch(s, "^\\s*\\{\"v\":1[,}]");
            if (!m.Success || !ok) return null;
            var idm = Regex.Match(s, "\"bootid\":(\\d{1,18})[,}]");
            long? bid = idm.Success ? (long?)long.Parse(idm.Groups[1].Value) : null;
            return new BootMark(bid, long.Parse(m.Groups[1].Value));
        }

        /// <summary>
        /// Example without ids: stored 1000 and now 1100 differ by 100, which is within 120, so
        /// this counts as the same boot.
        /// </summary>
        internal static bool SameBoot(BootMark stored, BootMark now)
        {
            if (stored.Id.HasValue && now.Id.HasValue) return stored.Id.Value == now.Id.Value;
            return Math.Abs(stored.Time - now.Time) <= (long)TimeTolerance.TotalSeconds;
        }

        internal HostPause(string dir,
            Func<string, byte[]> read,
            Action<string, byte[]> write,
            Func<BootMark> now,
            Action<string> log)
        {
            path = Path.Combine(dir, FileName);
            this.read = read ?? File.ReadAllBytes;
            this.write = write;
            // Set has no fallback, so both write and now must be supplied for it to work.
            this.now = now; 
            this.log = log ?? (_ => { });
        }

        internal string FilePath => path;

        internal bool Active()
        {
            if (!File.Exists(path)) return false;
            BootMark? stored;
            try
            {
                var b = read(path);
                stored = b == null ? null : Parse(new UTF8Encoding(false).GetString(b));
            }
            catch (Exception ex)
            {
                log("pause.json nejde precist (" + ex.Message + ") - pristup zustava pozastaveny");
                return true;
            }
            if (stored == null)
            {
                log("pause.json je necitelny nebo neprosel kontrolou - pristup zustava pozastaveny");
                return true;
            }
            BootMark nowMark;
            try { nowMark = now(); }
            catch (Exception ex)
            {
                log("start systemu nejde zjistit (" + ex.Message + ") - pristup zustava pozastaveny");
                return true;
            }
            if (SameBoot(stored.Value, nowMark)) return true;
            log("pause.json z predchoziho startu systemu - pozastaveni konci (restart PC)");
            // Deleting the file lets the next Active call return false at the existence check. If
            // deletion fails, Clear only logs it, and this call still returns false.
            Clear();
            return false;
        }

        internal void Set() => write(path, Encoding.UTF8.GetBytes(Format(now())));

        internal void Clear()
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception ex) { log("pause.json nejde smazat: " + ex.Message); }
        }
    }
}

/*
 * Prepares log texts for a support archive. Redact masks secret-looking values line by line with a
 * fixed, ordered rule list. Tail keeps only the end of an oversized file, starting at a whole
 * line. ZipName and Zip name the archive and pack the texts as UTF-8 entries. Zip writes values as
 * given, so masking has to happen before packing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace TeltaRio
{
    internal static class SupportLogs
    {
        // ReDoS limit explicitně (1 s na řádek).
        private const RegexOptions O = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        internal static readonly TimeSpan T = TimeSpan.FromSeconds(1);
        /// <summary>
        /// Each rule keeps its group k and replaces the rest of the match with Hidden. Rules run in
        /// order, each on the already masked line. The last rule masks any run of 32 or more
        /// base64-like characters, except one starting with the prefix ZipName uses, so archive
        /// names survive.
        /// </summary>
        private static readonly Regex[] Rules = new[]
        {
            new Regex("(?<k>(?<![A-Za-z0-9])[\"']?(?:[A-Za-z0-9]{1,32}[_-]){0,4}(?:heslo|hesla|password|passwd|pwd|pw|pass|token|tokenu|secret|tajemstvi|tajemství|apikey|api_key|klic|klíč|key|privkey|private_key|sig|sign|signature|podpis|resume|rt|isk|tk|otp|totp|code|kod|kód)[\"']?\\s*[:=]\\s*)(?:\"[^\"]*\"|'[^']*'|[^\\s\",;&}]+)", O, T),
            new Regex("(?<k>\\bhesl[oa](?:\\s+(?:je|pocitace|počítače|zarizeni|zařízení|bylo|zni|zní))?\\s*[:=]?\\s+)[A-HJ-NP-Z2-9]{3}\\s?[A-HJ-NP-Z2-9]{3}\\b", O, T),
            new Regex("(?<k>\\bBearer\\s+)[^\\s\",;]+", O, T),
            new Regex("(?<k>\\bBasic\\s+)[A-Za-z0-9+/=]{8,}", O, T),
            new Regex("(?<k>[?&](?:t|token|key|k|sig|pw|code|otp|secret)=)[^&\\s\"]+", O, T),
            new Regex("(?<k>)\\b[A-HJ-NP-Z2-9]{4}-[A-HJ-NP-Z2-9]{4}\\b", RegexOptions.CultureInvariant, T),
            new Regex("(?<k>)(?<![A-Za-z0-9+/_\\-])(?!TeltaRio-logy-)[A-Za-z0-9+/_\\-]{32,}={0,2}", RegexOptions.CultureInvariant, T),
        };
        internal static string Redact(string text)
        {
            return RedactLines(text, Rules);
        }

        internal static string RedactLines(string text, Regex[] rules)
        {
            // Null gives an empty string. Splitting on '\n' leaves '\r' on CRLF lines, and it
            // stays because the value patterns stop at whitespace.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            string[] lines = text.Split('\n');
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i];
                if (line.Length == 0) continue;
                try
                {
                    // If any rule exceeds T, the whole line becomes LineDropped. A trailing '\r'
                    // is kept so CRLF endings stay intact.
                    foreach (Regex r in rules)
                        line = r.Replace(line, m => m.Groups["k"].Value + Hidden);
                }
                catch (RegexMatchTimeoutException)
                {
                    // Vynechává se jen problémový řádek, ostatní se pošle.
                    line = LineDropped + (lines[i].EndsWith("\r", StringComparison.Ordinal) ? "\r" : "");
                }
                lines[i] = line;
            }
            return string.Join("\n", lines);
        }

        internal const int MaxPerFile = 1024 * 1024 + 512 * 1024;
        internal const string Hidden = "[skryto]";
        internal const string LineDropped = "[řádek vynechán]";
        internal static readonly string[] ServiceFiles =
        {
            "service.log", "service.log.1", "host.log", "host.log.1"
        };
        internal static readonly TimeSpan MinGap = TimeSpan.FromSeconds(10);

        /// <summary>
        /// Konec souboru o nejvýše max bajtech, oříznutý za první celý řádek.
        /// </summary>
        internal static string Tail(byte[] b, int max = SupportLogs.MaxPerFile)
        {
            if (b == null || b.Length == 0) return "";
            int start = 0;
            if (b.Length > max)
            {
                // Moves from max bytes before the end to just past the next '\n', so the text
                // never starts mid-line or inside a UTF-8 sequence. Example: "ab\ncd\nefgh" with
                // max 6 starts at index 4, reaches the newline at 5 and keeps "efgh". With no
                // newline left, only the marker is returned.
                start = b.Length - max;
                while (start < b.Length && b[start] != 10) start++;
                start = Math.Min(b.Length, start + 1); // za newline, nikoliv na střed UTF-8 sekvence
            }
            // A leading byte-order mark is removed by trimming U+FEFF after decoding.
            string txt = new UTF8Encoding(false).GetString(b, start, b.Length - start).TrimStart('\uFEFF');
            return (start > 0 ? "[... starší část vynechána ...]\r\n" : "") + txt;
        }

        internal static string ZipName(string machine, DateTime now)
        {
            StringBuilder sb = new StringBuilder();
            foreach (char c in machine ?? "")
                if (char.IsLetterOrDigit(c) || c == '-' || c == '_') sb.Append(c);
            // Only letters, digits, '-' and '_' are kept, at most 32 of them. A name with none of
            // these becomes "PC".
            string clean = sb.Length == 0 ? "PC" : sb.ToString(0, Math.Min(32, sb.Length));
            return "TeltaRio-logy-" + clean + "-" + now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture) + ".zip";
        }

        internal static byte[] Zip(IEnumerable<KeyValuePair<string, string>> entries)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // leaveOpen keeps the MemoryStream usable after the archive closes. The archive is
                // disposed before ToArray so its central directory is written. Each entry is UTF-8
                // with a BOM.
                using (ZipArchive za = new ZipArchive(ms, ZipArchiveMode.Create, true))
                    foreach (KeyValuePair<string, string> e in entries)
                        using (Stream s = za.CreateEntry(e.Key, CompressionLevel.Optimal).Open())
                        using (StreamWriter w = new StreamWriter(s, new UTF8Encoding(true)))
                            w.Write(e.Value ?? "");
                return ms.ToArray();
            }
        }
    }
}

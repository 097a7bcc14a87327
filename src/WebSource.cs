using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace TeltaRio
{
    /// <summary>Odkazy ven ze stranky panelu a rozpoznani vlastni stranky (file:///…/web/index.html).</summary>
    internal static class WebSource
    {
        static readonly Dictionary<string, string> Links = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            { "licence", "https://pelrolia.cz/licence" },
            { "op", "https://pelrolia.cz/obchodni-podminky" },
            { "gdpr", "https://pelrolia.cz/gdpr" },
        };

        /// <summary>Adresa ke klici ze stranky; neznamy klic = null (nic se neotevre).</summary>
        internal static string ExternalLink(string key)
        {
            return key != null && Links.TryGetValue(key, out string url) ? url : null;
        }

        /// <summary>
        /// Jen soubor stranky panelu na tomto pocitaci, s libovolnym dotazem nebo kotvou za ni;
        /// jiny soubor, jina adresa nebo soubor na sdilene slozce ne.
        /// </summary>
        internal static bool IsOurPage(string uri, string pagePath)
        {
            if (string.IsNullOrEmpty(uri) || string.IsNullOrEmpty(pagePath)) return false;
            try
            {
                var u = new Uri(uri);
                var page = new Uri(Path.GetFullPath(pagePath));
                return u.IsFile && !u.IsUnc && string.Equals(u.GetLeftPart(UriPartial.Path), page.AbsoluteUri,
                    StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }

        /// <summary>Adresa do logu: bez dotazu a kotvy (muze nest tokeny), bez ridicich znaku, zkracena.</summary>
        internal static string Safe(string s)
        {
            if (s == null) return "(zadna)";
            int cut = s.IndexOfAny(new[] { '?', '#' });
            if (cut >= 0) s = s.Substring(0, cut) + "?…";
            var b = new StringBuilder();
            foreach (char ch in s) b.Append(char.IsControl(ch) ? '_' : ch);
            return b.Length > 200 ? b.ToString(0, 200) + "…" : b.ToString();
        }
    }

    /// <summary>Znacka aplikace v User-Agent stranky, podle ni broker pozna panel NS Remote a jeho verzi.</summary>
    internal static class AppMark
    {
        internal static string Mark(string ua, Version v)
        {
            string mark = "NSRemote/" + SetupGate.Norm(v).ToString(3);
            return string.IsNullOrEmpty(ua) ? mark : ua + " " + mark;
        }
    }
}

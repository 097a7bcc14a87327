/*
 * Parses ICE candidate lines and decides which may be used. Fields splits a candidate into tokens,
 * Type reads its type, Allow applies a candidate mode to one candidate, and FilterSdp removes
 * disallowed candidate lines from a whole SDP.
 */
using System;

namespace TeltaRio
{
    internal static class P2PCand
    {
        /// <summary>
        /// An optional "a=" prefix is stripped first and then "candidate:", so a bare candidate and
        /// an SDP attribute line give the same fields, with the transport at index 2.
        /// </summary>
        static string[] Fields(string c)
        {
            c = (c ?? "").Trim();
            if (c.StartsWith("a=")) c = c.Substring(2);
            if (c.StartsWith("candidate:")) c = c.Substring(10);
            return c.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal static string Type(string c)
        {
            var f = Fields(c);
            // The type is the token after "typ". A missing marker, or a marker as the last token,
            // gives "".
            int i = Array.IndexOf(f, "typ");
            return i >= 0 && i + 1 < f.Length ? f[i + 1].ToLowerInvariant() : "";
        }

        internal static bool Allow(string c, string mode)
        {
            // An empty candidate passes even in "off" mode.
            if (string.IsNullOrEmpty(c)) return true;
            if (mode == "off") return false;
            foreach (char ch in c)
                if ((ch < 32 && ch != '\t') || ch == 127) return false;
            var f = Fields(c);
            // Fewer than 8 fields cannot reach the type token, so such candidates are rejected,
            // and so are non-UDP ones.
            if (f.Length < 8 || !string.Equals(f[2], "udp",
                                  StringComparison.OrdinalIgnoreCase)) return false;
            var t = Type(c);
            if (t == "relay") return false;
            // "lan" keeps only host candidates. Any other mode except "off" also keeps srflx and
            // prflx, and relay is never kept.
            if (mode == "lan") return t == "host";
            return t == "host" || t == "srflx" || t == "prflx";
        }

        internal static string FilterSdp(string sdp, string mode)
        {
            var lines = (sdp ?? "").Split(new[] { "\r\n", "\n", "\r" },
                        StringSplitOptions.None);
            var keep = new System.Collections.Generic.List<string>(lines.Length);
            foreach (var l in lines)
            {
                var t = l.Trim();
                // Non-candidate lines are kept as they were, untrimmed, and every kept line is
                // rejoined with CRLF whatever the input used.
                if (!t.StartsWith("a=candidate", StringComparison.OrdinalIgnoreCase)
                    || Allow(t.Substring(2), mode)) keep.Add(l);
            }
            return string.Join("\r\n", keep);
        }
    }
}

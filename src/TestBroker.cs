/*
 * Validates an extra broker address and adds it, together with its wss: form, to a page's
 * connect-src.
 */
using System.Text.RegularExpressions;

namespace TeltaRio
{
    // Doplňkový testovací broker: povolí jeho adresu v connect-src stránky.
    internal static class TestBroker
    {
        internal const string Prod = "https://remote.pelrolia.cz";
        internal const string Broker = "https://remote.pelrolia.cz";

        internal static string Clean(string v)
        {
            v = (v ?? "").Trim().TrimEnd('/');
            // After trimming spaces and trailing slashes, only an https host with an optional port
            // passes. Any path, query or user info gives null.
            return Regex.IsMatch(v, @"^https://[A-Za-z0-9.-]+(:\d{1,5})?$") ? v : null;
        }

        internal static string PatchCsp(string html, string url)
        {
            string c = Clean(url);
            if (c == null || html == null) return html;
            string w = "wss://" + c.Substring(8);
            // Only the exact connect-src text is replaced. A page without it is returned
            // unchanged.
            return html.Replace(
                "connect-src 'self' " + Prod + " wss://remote.pelrolia.cz",
                "connect-src 'self' " + Prod + " wss://remote.pelrolia.cz " + c + " " + w);
        }
    }
}

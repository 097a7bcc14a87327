/*
 * Builds and checks signed certificate records. Canon produces the '|'-joined canonical texts that
 * signatures cover, and turns loosely typed dictionary values into strings. Cert.Parse reads a
 * dictionary that holds either a ready canonical text or separate fields. It rebuilds the text
 * through Canon, so both forms give the same string, and it requires numeric ids. Valid then
 * checks Sig over that text with the Signer key. ParseChain parses a list and fails as a whole on
 * any bad element.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;

namespace TeltaRio
{
    // Kanonické texty pro podpisy: pole oddělená '|'.
    internal static class Canon
    {
        // Zakázáno: znaky < 0x20, 0x7f-0x9f a '|' v každém poli.
        internal static bool FieldOk(string f)
        {
            // Null or more than 4096 characters fails. Because Join checks every field here, one
            // null field makes the whole canonical text null.
            if (f == null || f.Length > 4096) return false;
            foreach (char c in f) if (c == '|' || c < 0x20 || (c >= 0x7f && c <= 0x9f)) return false;
            return true;
        }
        private static string Join(params string[] p)
        {
            if (!p.All(FieldOk)) return null;
            return string.Join("|", p);
        }
        internal static string Tk(string acct, string tkpub, string name, string ts, string signer)
        { return Join("teltario-tk-v1", acct, tkpub, name, ts, signer); }
        internal static string OrgMem(string org, string acct, string akpub, string role, string ts, string signer)
        { return Join("teltario-orgmem-v1", org, acct, akpub, role, ts, signer); }
        internal static string OrgTk(string org, string acct, string tkpub, string ts, string signer)
        { return Join("teltario-orgtk-v1", org, acct, tkpub, ts, signer); }
        internal static string Grant(string device, string kind, string target, string rootpub, string role, string ts, string signer)
        { return Join("teltario-grant-v1", device, kind, target, rootpub, role, ts, signer); }
        internal static string Sess(string sid, string devE2E, string panelE2E, string acct)
        { return Join("teltario-sess-v1", sid, devE2E, panelE2E, acct); }

        // Celé nezáporné číslo jako text (řetězec číslic nebo celočíselná hodnota), jinak null.
        internal static string Id(object v)
        {
            // Digit strings of 1 to 40 characters pass as they are, leading zeros included, while
            // "-1" or "1.5" give null. Numbers must be whole and non-negative: double 12.0 gives
            // "12", 12.5 gives null, and doubles from 9e15 up are refused before the cast to long.
            // Other types, such as float, give null.
            if (v is string s) return s.Length > 0 && s.Length <= 40 && s.All(ch => ch >= '0' && ch <= '9') ? s : null;
            if (v is int i && i >= 0) return i.ToString(CultureInfo.InvariantCulture);
            if (v is long l && l >= 0) return l.ToString(CultureInfo.InvariantCulture);
            if (v is decimal dm && dm >= 0 && dm == decimal.Truncate(dm)) return dm.ToString("0", CultureInfo.InvariantCulture);
            if (v is double d && d >= 0 && d == Math.Floor(d) && Math.Abs(d) < 9e15) return ((long)d).ToString(CultureInfo.InvariantCulture);
            return null;
        }
        // První z klíčů s hodnotou; řetězec přímo, číslo přes Id.
        internal static string Str(IDictionary<string, object> o, params string[] keys)
        {
            if (o == null) return null;
            foreach (string k in keys)
            {
                object v;
                // The first key with a non-null value decides, even when Id yields null for it,
                // and later keys are not tried.
                if (o.TryGetValue(k, out v) && v != null) return v as string ?? Id(v);
            }
            return null;
        }
    }

    internal sealed class Cert
    {
        internal string Type, Org, Acct, Pub, Name, Role, Ts, Signer, Sig, Text;
        // 0 neověřeno, 1 platný, -1 neplatný.
        private int verified;
        /// <summary>
        /// Needs a parsable Pub and a signature by Signer over Text. The outcome is stored on the
        /// first call and reused afterwards.
        /// </summary>
        internal bool Valid()
        {
            if (verified == 0)
                verified = Text != null && TrustCrypto.ParsePub(Pub) != null && TrustCrypto.Verify(Signer, Text, Sig) ? 1 : -1;
            return verified == 1;
        }

        // Buď hotový kanonický text, nebo jednotlivá pole.
        internal static Cert Parse(object o)
        {
            IDictionary<string, object> m = o as IDictionary<string, object>;
            if (m == null) return null;
            Cert c = new Cert { Sig = Canon.Str(m, "sig") };
            string text = Canon.Str(m, "s", "str", "msg");
            if (text != null)
            {
                // For "teltario-orgtk-v1|7|P|3|5|S" the split gives six fields: Org "7", Acct "3",
                // Ts "5". A wrong field count for the prefix, or an unknown prefix, rejects the
                // input.
                string[] f = text.Split('|');
                switch (f[0])
                {
                    case "teltario-tk-v1":
                        if (f.Length != 6) return null;
                        c.Type = "tk"; c.Acct = f[1]; c.Pub = f[2]; c.Name = f[3]; c.Ts = f[4]; c.Signer = f[5];
                        break;
                    case "teltario-orgmem-v1":
                        if (f.Length != 7) return null;
                        c.Type = "orgmem"; c.Org = f[1]; c.Acct = f[2]; c.Pub = f[3]; c.Role = f[4]; c.Ts = f[5]; c.Signer = f[6];
                        break;
                    case "teltario-orgtk-v1":
                        if (f.Length != 6) return null;
                        c.Type = "orgtk"; c.Org = f[1]; c.Acct = f[2]; c.Pub = f[3]; c.Ts = f[4]; c.Signer = f[5];
                        break;
                    default: return null;
                }
            }
            else
            {
                // "teltario-tk-v1" and "tk" both reduce to "tk".
                string t = (Canon.Str(m, "t", "type") ?? "").Replace("teltario-", "").Replace("-v1", "");
                c.Org = Canon.Str(m, "org", "org_id");
                c.Acct = Canon.Str(m, "acct", "account");
                c.Ts = Canon.Str(m, "ts");
                c.Signer = Canon.Str(m, "signer", "signerPub", "signer_pub");
                c.Role = Canon.Str(m, "role");
                c.Name = Canon.Str(m, "name") ?? "";
                // Without a type, Org plus an akpub or ak key means orgmem, Org alone means orgtk,
                // and anything else means tk. An unrecognised type that is given fails at the
                // switch below.
                if (t == "") t = c.Org != null && (m.ContainsKey("akpub") || m.ContainsKey("ak")) ? "orgmem"
                    : c.Org != null ? "orgtk" : "tk";
                c.Type = t;
                c.Pub = t == "orgmem" ? Canon.Str(m, "akpub", "ak", "pub") : Canon.Str(m, "tkpub", "tk", "pub");
            }
            // Text is rebuilt from the fields in both input forms, so a text-form field with
            // control characters is still rejected by FieldOk.
            switch (c.Type)
            {
                case "tk": c.Text = Canon.Tk(c.Acct, c.Pub, c.Name, c.Ts, c.Signer); break;
                case "orgmem": c.Text = Canon.OrgMem(c.Org, c.Acct, c.Pub, c.Role, c.Ts, c.Signer); break;
                case "orgtk": c.Text = Canon.OrgTk(c.Org, c.Acct, c.Pub, c.Ts, c.Signer); break;
                default: return null;
            }
            // Ts and Acct must be digit strings, and Org too for the org types. Name and Role only
            // have to pass FieldOk.
            if (c.Text == null || Canon.Id(c.Ts) == null || Canon.Id(c.Acct) == null ||
                (c.Type != "tk" && Canon.Id(c.Org) == null)) return null;
            return c;
        }

        // ok=false i při více než 32 položkách nebo jedné neplatné; pak prázdný seznam.
        internal static List<Cert> ParseChain(object o, out bool ok)
        {
            List<Cert> r = new List<Cert>();
            ok = true;
            if (o == null) return r;
            IEnumerable seq = o as IEnumerable;
            // Null is an empty, valid chain. Strings and dictionaries are enumerable but rejected,
            // so they are not read as sequences of characters or entries.
            if (seq == null || o is string || o is IDictionary) { ok = false; return r; }
            foreach (object it in seq)
            {
                // Checked before each item, so 32 items pass and a 33rd fails. Every failure
                // returns a fresh empty list, not the partial one.
                if (r.Count >= 32) { ok = false; return new List<Cert>(); }
                Cert c = Parse(it);
                if (c == null) { ok = false; return new List<Cert>(); }
                r.Add(c);
            }
            return r;
        }
    }
}

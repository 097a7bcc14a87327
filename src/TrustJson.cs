/*
 * Converts objects to JSON text and parses JSON objects back into string-keyed dictionaries
 * through one shared serializer.
 */
using System;
using System.Collections.Generic;

namespace TeltaRio
{
    internal static class TrustJson
    {
        private static readonly System.Web.Script.Serialization.JavaScriptSerializer J = new System.Web.Script.Serialization.JavaScriptSerializer()
        {
            MaxJsonLength = 16777216
        };

        internal static string Write(object o) => J.Serialize(o);

        internal static Dictionary<string, object> Read(string s)
        {
            // A null deserialization result is turned into a FormatException, so callers never
            // receive null.
            return J.Deserialize<Dictionary<string, object>>(s)
                ?? throw new FormatException("prazdny soubor");
        }
    }
}

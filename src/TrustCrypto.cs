/*
 * P-256 key and signature helpers. ParsePub accepts only the exact canonical "p256:" text of an
 * uncompressed point. Verify imports such a key into CNG and checks a signature over the UTF-8
 * bytes of a message. Fingerprint hashes a key into an eight-character code via Base32, and
 * Pbkdf2Sha256 derives bytes from a password.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace TeltaRio
{
    // ECDSA P-256 přes CNG; veřejný klíč "p256:" + base64 nekomprimovaného bodu,
    // podpis ve formátu IEEE P1363 (64 B).
    internal static class TrustCrypto
    {
        internal static byte[] ParsePub(string s)
        {
            if (s == null || !s.StartsWith("p256:", StringComparison.Ordinal) || s.Length > 200) return null;
            byte[] b;
            try { b = Convert.FromBase64String(s.Substring(5)); } catch { return null; }
            if (b.Length != 65 || b[0] != 0x04) return null;
            // Re-encoding must reproduce the input exactly, so one key has one accepted text;
            // whitespace or other variant encodings of the same bytes fail.
            if (!string.Equals("p256:" + Convert.ToBase64String(b), s, StringComparison.Ordinal)) return null;
            if (Cpace.DecodePoint(b) == null) return null;
            return b;
        }

        internal static bool Verify(string pub, string msg, string sigB64)
        {
            byte[] raw = ParsePub(pub);
            if (raw == null || msg == null || sigB64 == null) return false;
            byte[] sig;
            try { sig = Convert.FromBase64String(sigB64); } catch { return false; }
            if (sig.Length != 64) return false;
            byte[] data = Encoding.UTF8.GetBytes(msg);
            // Any failure during key import or verification yields false instead of an exception.
            try
            {
                // BCRYPT_ECDSA_PUBLIC_P256_MAGIC, délka 32, pak X a Y.
                byte[] blob = new byte[8 + 64];
                BitConverter.GetBytes(0x31534345).CopyTo(blob, 0);
                BitConverter.GetBytes(32).CopyTo(blob, 4);
                // Byte 0 (0x04) is skipped, so X and Y fill the 64 bytes after the header.
                Buffer.BlockCopy(raw, 1, blob, 8, 64);
                using (CngKey k = CngKey.Import(blob, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ec = new ECDsaCng(k))
                    return ec.VerifyData(data, sig, HashAlgorithmName.SHA256); // P1363
            }
            catch { return false; }
        }

        // Krátký otisk klíče: prvních 8 znaků base32 z SHA-256.
        internal static string Fingerprint(string pub)
        {
            if (string.IsNullOrEmpty(pub)) return null;
            byte[] raw = ParsePub(pub);
            // A "p256:" string that fails ParsePub gives null. Any other string is taken as plain
            // base64 key bytes.
            if (raw == null && pub.StartsWith("p256:", StringComparison.Ordinal)) return null;
            if (raw == null) { try { raw = Convert.FromBase64String(pub); } catch { return null; } }
            byte[] h;
            using (SHA256 s = SHA256.Create()) h = s.ComputeHash(raw);
            string code = Base32(h);
            // SHA-256 gives 32 bytes, which become 52 Base32 characters. The first 8 are shown as
            // two groups, such as "ABCD EFGH".
            return code.Substring(0, 4) + " " + code.Substring(4, 4);
        }

        internal static string Base32(byte[] d)
        {
            // The alphabet has 32 symbols and omits I, L, O and U. Bits are taken most significant
            // first, five at a time, and leftover bits are padded with zeros. For example, one
            // byte gives two characters: 5 bits, then 3 bits padded.
            const string A = "0123456789ABCDEFGHJKMNPQRSTVWXYZ";
            StringBuilder sb = new StringBuilder();
            int buf = 0, bits = 0;
            foreach (byte b in d)
            {
                buf = (buf << 8) | b;
                bits += 8;
                while (bits >= 5) { sb.Append(A[(buf >> (bits - 5)) & 31]); bits -= 5; }
            }
            if (bits > 0) sb.Append(A[(buf << (5 - bits)) & 31]);
            return sb.ToString();
        }

        // PBKDF2-HMAC-SHA256 (RFC 2898).
        internal static byte[] Pbkdf2Sha256(byte[] pw, byte[] salt, int iter, int len)
        {
            byte[] dk = new byte[len];
            using (HMACSHA256 mac = new HMACSHA256(pw))
            {
                // Each 32-byte block is HMAC(salt || big-endian block index), XORed with iter-1
                // further chained HMACs; an iter of 0 or 1 uses only the first. For len 40, two
                // blocks are computed and 8 bytes of the second are kept.
                int blocks = (len + 31) / 32;
                for (int i = 1; i <= blocks; i++)
                {
                    byte[] m = new byte[salt.Length + 4];
                    Buffer.BlockCopy(salt, 0, m, 0, salt.Length);
                    m[salt.Length] = (byte)(i >> 24);
                    m[salt.Length + 1] = (byte)(i >> 16);
                    m[salt.Length + 2] = (byte)(i >> 8);
                    m[salt.Length + 3] = (byte)(i);
                    byte[] u = mac.ComputeHash(m);
                    byte[] t = (byte[])u.Clone();
                    for (int j = 1; j < iter; j++)
                    {
                        u = mac.ComputeHash(u);
                        for (int k = 0; k < 32; k++) t[k] ^= u[k];
                    }
                    Buffer.BlockCopy(t, 0, dk, (i - 1) * 32, Math.Min(32, len - (i - 1) * 32));
                }
            }
            return dk;
        }
    }
}

using System;
using System.Globalization;
using System.IO;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace TeltaRio
{
    // P-256 ve spravovanem kodu (BigInteger): CNG pod Mono nejde a ECDH neni potreba jinde.
    //
    // Heslovy PAKE "cpace1" (vyvazeny, ve stylu CPace, draft-irtf-cfrg-cpace):
    //  - generator G = encode_to_curve(gen_str) podle RFC 9380, sada P256_XMD:SHA-256_SSWU_NU_
    //    (jeden prvek pole, zjednodusene SWU; kofaktor 1). SSWU misto try-and-increment,
    //    aby pocet kroku neprozrazoval nic o hesle.
    //    gen_str = lv(DSI) || lv(PRS) || lv(nuly) || lv(CI) || lv(sid) jako v draftu, kde
    //    PRS = heslo ("p") nebo jednorazovy klic navratu ("r"), CI = lv(druh) || lv(ID zarizeni),
    //    sid = 16 nahodnych bajtu vyzvy.
    //  - host posle ve vyzve n = base64(sid || Yp || Yr): Yp = yp*G(heslo), Yr = yr*G(klic navratu).
    //  - technik zvoli x, posle X = x*G(druh) a potvrzeni; dukaz p = druh "." base64(X) "." base64(tag).
    //  - obe strany: K = x*Y = y*X (souradnice x), prk = SHA-256(lv(DSI "_ISK") || lv(sid) || lv(K)
    //    || lv(Y hosta) || lv("") || lv(X) || lv(cislo uctu)), ISK = HMAC(prk, "ISK"),
    //    tag = HMAC(prk, "client confirm"). Ucet je tak soucasti ISK i potvrzeni.
    // Kdo nezna heslo, muze jednim pokusem overit jen jeden odhad (HostAgent pocita chyby).
    internal static class Cpace
    {
        internal static readonly BigInteger P = Hex("ffffffff00000001000000000000000000000000ffffffffffffffffffffffff"),
            N = Hex("ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551"),
            B = Hex("5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b"),
            Gx = Hex("6b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296"),
            Gy = Hex("4fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5");
        const string Dsi = "CPaceP256_XMD:SHA-256_SSWU_NU_";

        internal sealed class Point
        {
            internal readonly BigInteger X, Y;
            internal Point(BigInteger x, BigInteger y) { X = x; Y = y; }
        }

        internal static readonly Point G = new Point(Gx, Gy);

        internal sealed class Challenge
        {
            internal string N;
            internal DateTime At;
            internal string Pw, Rt;
            internal string DeviceId;
            internal byte[] Sid, Yp, Yr;
            internal BigInteger YpSecret, YrSecret;
        }

        // Nekomprimovany bod 04||X||Y; null pro cokoli, co neni bod krivky (mimo rozsah, mimo krivku).
        internal static Point DecodePoint(byte[] b)
        {
            if (b == null || b.Length != 65 || b[0] != 0x04) return null;
            BigInteger x = Num(b, 1, 32), y = Num(b, 33, 32);
            if (x >= P || y >= P) return null;
            if (M(y * y) != M(x * x * x - 3 * x + B)) return null;
            return new Point(x, y);
        }

        internal static byte[] Encode(Point p)
        {
            byte[] r = new byte[65];
            r[0] = 0x04;
            Bytes(p.X).CopyTo(r, 1);
            Bytes(p.Y).CopyTo(r, 33);
            return r;
        }

        internal static Challenge NewChallenge(string pw, string resumeKey, string deviceId)
        {
            var c = new Challenge { At = DateTime.UtcNow, Pw = pw, Rt = resumeKey, DeviceId = deviceId ?? "", Sid = HostCrypto.Random(16) };
            c.YpSecret = Scalar(); c.YrSecret = Scalar();
            c.Yp = Encode(Mul(Generator("p", pw, c.DeviceId, c.Sid), c.YpSecret));
            c.Yr = Encode(Mul(Generator("r", resumeKey, c.DeviceId, c.Sid), c.YrSecret));
            byte[] n = new byte[16 + 65 + 65];
            c.Sid.CopyTo(n, 0); c.Yp.CopyTo(n, 16); c.Yr.CopyTo(n, 81);
            c.N = Convert.ToBase64String(n);
            return c;
        }

        // "p.<base64 X>.<base64 tag>" nebo "r.…"; jine tvary a delky se odmitnou.
        internal static bool ParseProof(string p, out string kind, out byte[] pub, out byte[] tag)
        {
            kind = null; pub = null; tag = null;
            if (p == null || p.Length > 200) return false;
            string[] f = p.Split('.');
            if (f.Length != 3 || (f[0] != "p" && f[0] != "r")) return false;
            try { pub = Convert.FromBase64String(f[1]); tag = Convert.FromBase64String(f[2]); }
            catch { pub = tag = null; return false; }
            if (pub.Length != 65 || tag.Length != 32) { pub = tag = null; return false; }
            kind = f[0];
            return true;
        }

        // ISK, nebo null: spatny bod, prazdne tajemstvi nebo nesouhlasici potvrzeni (jine heslo/klic/ucet/zarizeni).
        internal static byte[] Finish(Challenge c, string kind, byte[] pub, byte[] tag, long acct)
        {
            if (c == null || tag == null || tag.Length != 32) return null;
            string prs = kind == "p" ? c.Pw : kind == "r" ? c.Rt : null;
            if (string.IsNullOrEmpty(prs)) return null;
            Point x = DecodePoint(pub);
            if (x == null) return null;
            Point k = Mul(x, kind == "p" ? c.YpSecret : c.YrSecret);
            if (k == null) return null;
            var (isk, want) = Keys(c.Sid, k, kind == "p" ? c.Yp : c.Yr, pub, acct);
            int diff = 0;
            for (int i = 0; i < 32; i++) diff |= want[i] ^ tag[i];
            return diff == 0 ? isk : null;
        }

        internal static Point Generator(string kind, string prs, string deviceId, byte[] sid)
        {
            byte[] prsB = Encoding.UTF8.GetBytes(prs ?? ""), dsiB = Encoding.ASCII.GetBytes(Dsi);
            int zpad = Math.Max(0, 64 - Lv(prsB).Length - Lv(dsiB).Length - 1);
            byte[] ci = Cat(Lv(Encoding.ASCII.GetBytes(kind)), Lv(Encoding.UTF8.GetBytes(deviceId ?? "")));
            return EncodeToCurve(Cat(Lv(dsiB), Lv(prsB), Lv(new byte[zpad]), Lv(ci), Lv(sid)), Encoding.ASCII.GetBytes(Dsi + "_DST"));
        }

        // K je x-ova souradnice sdileneho bodu; vraci (ISK, potvrzeni technika).
        internal static (byte[] Isk, byte[] Tag) Keys(byte[] sid, Point k, byte[] hostShare, byte[] clientShare, long acct)
        {
            byte[] prk;
            using (SHA256 h = SHA256.Create())
                prk = h.ComputeHash(Cat(Lv(Encoding.ASCII.GetBytes(Dsi + "_ISK")), Lv(sid), Lv(Bytes(k.X)), Lv(hostShare), Lv(new byte[0]),
                    Lv(clientShare), Lv(Encoding.ASCII.GetBytes(acct.ToString(CultureInfo.InvariantCulture)))));
            using (var mac = new HMACSHA256(prk))
                return (mac.ComputeHash(Encoding.ASCII.GetBytes("ISK")), mac.ComputeHash(Encoding.ASCII.GetBytes("client confirm")));
        }

        // ---- RFC 9380: expand_message_xmd(SHA-256), hash_to_field (L = 48), simplified SWU (Z = -10) ----
        internal static Point EncodeToCurve(byte[] msg, byte[] dst)
        {
            BigInteger u = M(Num(ExpandXmd(msg, dst, 48), 0, 48));
            BigInteger a = P - 3, z = P - 10;
            BigInteger tv1 = Inv(M(z * z * Pow4(u) + z * u * u));
            BigInteger x1 = tv1.IsZero ? M(B * Inv(M(z * a))) : M(M(-B * Inv(a)) * (1 + tv1));
            BigInteger gx1 = M(x1 * x1 * x1 + a * x1 + B);
            BigInteger x2 = M(z * u * u * x1);
            BigInteger gx2 = M(x2 * x2 * x2 + a * x2 + B);
            bool sq = IsSquare(gx1);
            BigInteger x = sq ? x1 : x2, y = Sqrt(sq ? gx1 : gx2);
            if (u.IsEven != y.IsEven) y = M(-y);
            return new Point(x, y);
        }

        static BigInteger Pow4(BigInteger u) { BigInteger s = M(u * u); return M(s * s); }

        static byte[] ExpandXmd(byte[] msg, byte[] dst, int len)
        {
            byte[] dstPrime = Cat(dst, new[] { (byte)dst.Length });
            int ell = (len + 31) / 32;
            byte[] outp = new byte[len];
            using (SHA256 h = SHA256.Create())
            {
                byte[] b0 = h.ComputeHash(Cat(new byte[64], msg, new[] { (byte)(len >> 8), (byte)len, (byte)0 }, dstPrime));
                byte[] bi = h.ComputeHash(Cat(b0, new byte[] { 1 }, dstPrime));
                for (int i = 1; ; i++)
                {
                    Buffer.BlockCopy(bi, 0, outp, (i - 1) * 32, Math.Min(32, len - (i - 1) * 32));
                    if (i == ell) break;
                    byte[] x = new byte[32];
                    for (int j = 0; j < 32; j++) x[j] = (byte)(b0[j] ^ bi[j]);
                    bi = h.ComputeHash(Cat(x, new[] { (byte)(i + 1) }, dstPrime));
                }
            }
            return outp;
        }

        static bool IsSquare(BigInteger a) => a.IsZero || BigInteger.ModPow(a, (P - 1) / 2, P).IsOne;
        static BigInteger Sqrt(BigInteger a) => BigInteger.ModPow(a, (P + 1) / 4, P); // p = 3 mod 4
        static BigInteger Inv(BigInteger a) => BigInteger.ModPow(a, P - 2, P);      // inv0: 0 -> 0

        // ---- skalarni nasobeni: Jacobiho souradnice, Montgomeryho zebrik ----
        internal static Point Mul(Point p, BigInteger k)
        {
            k = BigInteger.Remainder(k, N);
            if (k.Sign < 0) k += N;
            var r0 = (X: BigInteger.One, Y: BigInteger.One, Z: BigInteger.Zero);
            var r1 = (X: p.X, Y: p.Y, Z: BigInteger.One);
            for (int i = 255; i >= 0; i--)
            {
                if (((k >> i) & 1).IsOne) { r0 = Add(r0, r1); r1 = Dbl(r1); }
                else { r1 = Add(r0, r1); r0 = Dbl(r0); }
            }
            if (r0.Z.IsZero) return null;
            BigInteger zi = Inv(r0.Z), zi2 = M(zi * zi);
            return new Point(M(r0.X * zi2), M(r0.Y * zi2 * zi));
        }

        // dbl-2001-b (a = -3)
        static (BigInteger X, BigInteger Y, BigInteger Z) Dbl((BigInteger X, BigInteger Y, BigInteger Z) q)
        {
            if (q.Z.IsZero || q.Y.IsZero) return (BigInteger.One, BigInteger.One, BigInteger.Zero);
            BigInteger delta = M(q.Z * q.Z), gamma = M(q.Y * q.Y), beta = M(q.X * gamma);
            BigInteger alpha = M(3 * (q.X - delta) * (q.X + delta));
            BigInteger x3 = M(alpha * alpha - 8 * beta);
            BigInteger z3 = M((q.Y + q.Z) * (q.Y + q.Z) - gamma - delta);
            BigInteger y3 = M(alpha * (4 * beta - x3) - 8 * gamma * gamma);
            return (x3, y3, z3);
        }

        // add-2007-bl
        static (BigInteger X, BigInteger Y, BigInteger Z) Add((BigInteger X, BigInteger Y, BigInteger Z) a, (BigInteger X, BigInteger Y, BigInteger Z) b)
        {
            if (a.Z.IsZero) return b;
            if (b.Z.IsZero) return a;
            BigInteger z1z1 = M(a.Z * a.Z), z2z2 = M(b.Z * b.Z);
            BigInteger u1 = M(a.X * z2z2), u2 = M(b.X * z1z1);
            BigInteger s1 = M(a.Y * b.Z * z2z2), s2 = M(b.Y * a.Z * z1z1);
            BigInteger h = M(u2 - u1), r = M(2 * (s2 - s1));
            if (h.IsZero) return r.IsZero ? Dbl(a) : (BigInteger.One, BigInteger.One, BigInteger.Zero);
            BigInteger i = M(4 * h * h), j = M(h * i), v = M(u1 * i);
            BigInteger x3 = M(r * r - j - 2 * v);
            BigInteger y3 = M(r * (v - x3) - 2 * s1 * j);
            BigInteger z3 = M(((a.Z + b.Z) * (a.Z + b.Z) - z1z1 - z2z2) * h);
            return (x3, y3, z3);
        }

        // ---- pomocne ----
        static BigInteger M(BigInteger a) { a = BigInteger.Remainder(a, P); return a.Sign < 0 ? a + P : a; }

        static BigInteger Hex(string h) => BigInteger.Parse("0" + h, NumberStyles.HexNumber);

        static BigInteger Num(byte[] b, int off, int len)
        {
            byte[] le = new byte[len + 1];
            for (int i = 0; i < len; i++) le[i] = b[off + len - 1 - i];
            return new BigInteger(le);
        }

        static byte[] Bytes(BigInteger v)
        {
            byte[] le = v.ToByteArray(), r = new byte[32];
            for (int i = 0; i < 32 && i < le.Length; i++) r[31 - i] = le[i];
            return r;
        }

        // 48 nahodnych bajtu mod (n-1), +1: skalar v [1, n-1] bez znatelneho zkresleni.
        internal static BigInteger Scalar() => BigInteger.Remainder(Num(HostCrypto.Random(48), 0, 48), N - 1) + 1;

        // Delka jako LEB128 a pak data (prepend_len z draftu CPace).
        static byte[] Lv(byte[] d)
        {
            var s = new MemoryStream();
            int n = d.Length;
            do { byte b = (byte)(n & 0x7f); n >>= 7; s.WriteByte(n > 0 ? (byte)(b | 0x80) : b); } while (n > 0);
            s.Write(d, 0, d.Length);
            return s.ToArray();
        }

        static byte[] Cat(params byte[][] parts)
        {
            var s = new MemoryStream();
            foreach (var p in parts) s.Write(p, 0, p.Length);
            return s.ToArray();
        }
    }
}

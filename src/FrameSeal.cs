using System;
using System.Security.Cryptography;
using System.Text;

namespace TeltaRio
{
    /// <summary>AEAD pro ramce relace; nonce (12 B) se pro jeden klic nikdy neopakuje.</summary>
    internal interface IFrameSealer : IDisposable
    {
        byte[] Seal(byte[] nonce, byte[] pt);
    }

    /// <summary>
    /// AES-256-CTR + HMAC-SHA256 (encrypt-then-MAC), vystup = sifrovy text + 16 B znacky.
    /// Proc ne AES-GCM: .NET Framework 4.8 trida AesGcm nema (je az v .NET Core 3.0) a GCM pres
    /// vlastni volani BCryptu by pod Mono nebezel. Tato slozenina stoji jen na Aes (ECB jako
    /// blokova funkce) a HMACSHA256, ktere net48 ma vsude, a je rovnez bezpecna AEAD: tajnost
    /// dava CTR s jedinecnou nonce (smer ‖ citac, SecureSendQueue.Nonce), integritu HMAC pres
    /// nonce i sifrovy text se samostatnym klicem, overeny pred desifrovanim.
    /// Dispose lze volat opakovane (KeySlot.Publish).
    /// </summary>
    internal sealed class FrameAead : IFrameSealer
    {
        internal const int TagLen = 16;
        const int Chunk = 4096; // bloku keystreamu najednou (64 KiB)

        readonly object g = new object();
        Aes aes;
        ICryptoTransform ecb;
        HMACSHA256 mac;

        /// <summary>Z klice relace (aspon 16 B) se odvodi oddeleny klic sifry a klic znacky.</summary>
        internal FrameAead(byte[] key)
        {
            if (key == null || key.Length < 16) throw new ArgumentException("klic relace je prilis kratky");
            byte[] kEnc, kMac;
            using (var h = new HMACSHA256(key))
            {
                kEnc = h.ComputeHash(Encoding.ASCII.GetBytes("teltario-frame-enc-v1"));
                kMac = h.ComputeHash(Encoding.ASCII.GetBytes("teltario-frame-mac-v1"));
            }
            aes = Aes.Create();
            aes.Mode = CipherMode.ECB;
            aes.Padding = PaddingMode.None;
            aes.Key = kEnc;
            ecb = aes.CreateEncryptor();
            mac = new HMACSHA256(kMac);
            Array.Clear(kEnc, 0, kEnc.Length);
            Array.Clear(kMac, 0, kMac.Length);
        }

        public byte[] Seal(byte[] nonce, byte[] pt)
        {
            lock (g)
            {
                Ready(nonce);
                var o = new byte[pt.Length + TagLen];
                Ctr(nonce, pt, 0, pt.Length, o);
                Buffer.BlockCopy(Tag(nonce, o, 0, pt.Length), 0, o, pt.Length, TagLen);
                return o;
            }
        }

        /// <summary>Otevre data[off..off+len) zapecetena Seal; null, kdyz znacka nesedi.</summary>
        internal byte[] Open(byte[] nonce, byte[] data, int off, int len)
        {
            lock (g)
            {
                Ready(nonce);
                if (len < TagLen) return null;
                int n = len - TagLen;
                byte[] t = Tag(nonce, data, off, n);
                // Porovnani v konstantnim case: cas neprozradi, kolik bajtu znacky sedelo.
                int d = 0;
                for (int i = 0; i < TagLen; i++) d |= t[i] ^ data[off + n + i];
                if (d != 0) return null;
                var o = new byte[n];
                Ctr(nonce, data, off, n, o);
                return o;
            }
        }

        void Ready(byte[] nonce)
        {
            if (ecb == null) throw new ObjectDisposedException("FrameAead");
            if (nonce == null || nonce.Length != 12) throw new ArgumentException("nonce musi mit 12 B");
        }

        /// <summary>Znacka = prvnich 16 B HMAC-SHA256(nonce ‖ sifrovy text).</summary>
        byte[] Tag(byte[] nonce, byte[] ct, int off, int len)
        {
            mac.Initialize();
            mac.TransformBlock(nonce, 0, 12, null, 0);
            mac.TransformFinalBlock(ct, off, len);
            byte[] t = new byte[TagLen];
            Buffer.BlockCopy(mac.Hash, 0, t, 0, TagLen);
            return t;
        }

        /// <summary>XOR s keystreamem AES(nonce ‖ cislo bloku, 4 B big-endian od 0).</summary>
        void Ctr(byte[] nonce, byte[] src, int off, int len, byte[] dst)
        {
            var ctrBlocks = new byte[Math.Min(Chunk, (len + 15) / 16) * 16];
            var ks = new byte[ctrBlocks.Length];
            uint block = 0;
            for (int done = 0; done < len; )
            {
                int blocks = Math.Min(Chunk, (len - done + 15) / 16);
                for (int b = 0; b < blocks; b++, block++)
                {
                    int p = b * 16;
                    Buffer.BlockCopy(nonce, 0, ctrBlocks, p, 12);
                    ctrBlocks[p + 12] = (byte)(block >> 24);
                    ctrBlocks[p + 13] = (byte)(block >> 16);
                    ctrBlocks[p + 14] = (byte)(block >> 8);
                    ctrBlocks[p + 15] = (byte)block;
                }
                ecb.TransformBlock(ctrBlocks, 0, blocks * 16, ks, 0);
                int n = Math.Min(blocks * 16, len - done);
                for (int i = 0; i < n; i++) dst[done + i] = (byte)(src[off + done + i] ^ ks[i]);
                done += n;
            }
            Array.Clear(ks, 0, ks.Length);
        }

        public void Dispose()
        {
            lock (g)
            {
                ecb?.Dispose(); ecb = null;
                aes?.Dispose(); aes = null;
                mac?.Dispose(); mac = null;
            }
        }
    }
}

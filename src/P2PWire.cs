using System;

namespace TeltaRio
{
    /// <summary>Primy datovy kanal k technikovi (RtcEngine); zpravy jdou cele, v poradi.</summary>
    internal interface IP2PChannel
    {
        /// <summary>Vyhodi, kdyz kanal uz nejde pouzit.</summary>
        void Send(byte[] msg);
        void Close();
        /// <summary>Bajty predane Send, ktere jeste cekaji ve fronte kanalu.</summary>
        long Buffered { get; }
    }

    /// <summary>
    /// Motor prime cesty: na nabidku panelu odpovi (Answer), vymeni ICE kandidaty (prazdny
    /// kandidat = sber hotov) a kanal po Opened nese zpravy. Sam je kanalem, ktery se preda
    /// P2PLink.Attach.
    /// </summary>
    internal interface IP2PEngine : IP2PChannel, IDisposable
    {
        string Answer(string offerSdp);
        void AddRemoteCandidate(string cand, string mid);
        event Action<string, string> LocalCandidate;
        event Action Opened;
        event Action<byte[]> Message;
        event Action<string> Closed;
        /// <summary>Typ mistniho kandidata zvolene dvojice (host, srflx ...), "" dokud neni.</summary>
        string SelectedKind { get; }
    }

    /// <summary>Zaregistrovany motor prime cesty (RtcEngine.Install); bez Factory se zustava na relay.</summary>
    internal static class P2PEngines
    {
        internal static Func<bool> Ready;
        internal static Func<P2PConfig, IP2PEngine> Factory;
    }

    /// <summary>Zpravy kanalu: bajt znacky, pak data; cisla big-endian jako citac ramcu.</summary>
    internal static class P2PWire
    {
        /// <summary>len -1 = vse od off do konce src.</summary>
        internal static byte[] Tagged(byte tag, byte[] src, int off, int len)
        {
            if (len < 0) len = src.Length - off;
            var m = new byte[1 + len];
            m[0] = tag;
            Buffer.BlockCopy(src, off, m, 1, len);
            return m;
        }

        internal static ulong Rd64(byte[] b, int off)
        {
            ulong v = 0;
            for (int i = 0; i < 8; i++) v = (v << 8) | b[off + i];
            return v;
        }

        internal static byte[] U64(ulong v)
        {
            var b = new byte[8];
            for (int i = 0; i < 8; i++) b[i] = (byte)(v >> (56 - 8 * i));
            return b;
        }
    }
}

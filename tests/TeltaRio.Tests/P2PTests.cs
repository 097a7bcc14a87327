using System;
using System.Collections.Generic;
using System.Linq;
using TeltaRio;
using Xunit;

public class P2PTests
{
    /// In-memory channel: sent messages wait in Out until the test hands them to the peer.
    sealed class Chan : IP2PChannel
    {
        internal readonly List<byte[]> Out = new List<byte[]>();
        internal bool Closed;
        public void Send(byte[] m) { if (Closed) throw new InvalidOperationException(); Out.Add(m); }
        public void Close() { Closed = true; }
        public long Buffered => Out.Sum(m => (long)m.Length);
    }

    static List<byte[]> Pump(Chan from, P2PLink to)
    {
        var got = new List<byte[]>();
        var msgs = from.Out.ToList(); from.Out.Clear();
        foreach (var m in msgs) { var f = to.Recv(m); if (f != null) got.Add(f); }
        return got;
    }

    [Fact]
    public void LinkFramesAcksAndHandsUnackedFramesToTheRelayWhenItGoesDown()
    {
        long t = 0;
        var relayed = new List<byte[]>(); var paths = new List<string>();
        var a = new P2PLink(relayed.Add, (p, why, up) => paths.Add(p + "/" + why + "/" + up), () => t);
        var b = new P2PLink(_ => { }, (p, why, up) => { }, () => t);
        Chan ca = new Chan(), cb = new Chan();
        a.Attach(ca); b.Attach(cb);
        Assert.False(a.TrySend(0, new byte[1]));
        a.Opened(); b.Opened();
        Pump(ca, b); Pump(cb, a);
        Assert.True(a.Up && b.Up);
        Assert.Equal("p2p/open/False", paths.Single());

        byte[] small = { 1, 2, 3 }, big = Enumerable.Range(0, 40000).Select(i => (byte)i).ToArray();
        Assert.True(a.TrySend(0, small));
        Assert.True(a.TrySend(1, big));
        Assert.Equal(new byte[] { 1, 2, 2, 3 }, ca.Out.Select(m => m[0]).ToArray());
        Assert.Equal(7232 + 1, ca.Out[3].Length);
        var got = Pump(ca, b);
        Assert.Equal(2, got.Count);
        Assert.Equal(small, got[0]); Assert.Equal(big, got[1]);

        // The receiver acks counter 2 (both frames): the sender forgets them.
        Assert.Equal(2, a.RetxCount);
        b.Tick(2);
        Assert.Equal(new byte[] { 16, 0, 0, 0, 0, 0, 0, 0, 2 }, cb.Out.First(m => m[0] == 16));
        Pump(cb, a);
        Assert.Equal(0, a.RetxCount);

        // Unacked frames go to the relay oldest first when the link times out.
        byte[] f2 = { 9 }, f3 = { 8 };
        a.TrySend(2, f2); a.TrySend(3, f3);
        t = 8001;
        a.Tick(2);
        Assert.Equal(new[] { f2, f3 }, relayed);
        Assert.Equal("relay/timeout/True", paths.Last());
        Assert.Equal(20, ca.Out.Last()[0]);
        Assert.True(ca.Closed && a.Dead);
        Assert.False(a.TrySend(4, f2));

        // A whole frame in the middle of a fragmented one is a protocol violation.
        b.Recv(P2PWire.Tagged(2, big, 0, 100));
        Assert.ThrowsAny<Exception>(() => b.Recv(P2PWire.Tagged(1, small, 0, -1)));
    }

    [Fact]
    public void ReorderReleasesInCounterOrderAndRefusesGapsWhenStrict()
    {
        var r = new P2PReorder { Strict = false };
        Assert.Equal(P2PReorder.Take, r.Offer(1));
        Assert.Empty(r.Put(1, new byte[] { 1 }));
        Assert.Equal(P2PReorder.Dup, r.Offer(1));
        Assert.Equal(2, r.Put(0, new byte[] { 0 }).Count);
        Assert.Equal(P2PReorder.Dup, r.Offer(0));
        Assert.Equal(2UL, r.Next);
        Assert.ThrowsAny<Exception>(() => r.Offer(2 + 65536));
        var s = new P2PReorder();
        Assert.ThrowsAny<Exception>(() => s.Offer(1));
    }

    [Fact]
    public void SealedFramesOpenOnlyInTheirDirectionAndAlteredOnesAreRefused()
    {
        byte[] key = Enumerable.Range(0, 32).Select(i => (byte)i).ToArray();
        var q = new SecureSendQueue(1);
        q.SetKey(new FrameAead(key));
        var frames = new List<byte[]>();
        for (int i = 0; i < 4; i++)
        {
            Assert.True(q.Put(new SecureSendQueue.Item { Data = new byte[] { (byte)i, 42 } }, false));
            Assert.True(q.TryTake(out var f));
            frames.Add(f.Data);
        }
        // The counter leads the frame and the payload does not show through.
        Assert.Equal(3UL, P2PWire.Rd64(frames[3], 0));
        Assert.Equal(8 + 2 + FrameAead.TagLen, frames[0].Length);
        Assert.NotEqual(new byte[] { 0, 42 }, frames[0].Skip(8).Take(2).ToArray());

        // Opened as HostSession.Frame opens them: nonce = direction ‖ the counter the frame leads with
        // (a replayed counter never gets here: P2PReorder.Offer refuses it first).
        byte[] Open(FrameAead k, uint dir, byte[] f) => k.Open(SecureSendQueue.Nonce(dir, P2PWire.Rd64(f, 0)), f, 8, f.Length - 8);
        var open = new FrameAead(key);
        Assert.Equal(new byte[] { 0, 42 }, Open(open, 1, frames[0]));
        Assert.Equal(new byte[] { 3, 42 }, Open(open, 1, frames[3]));
        var bad = (byte[])frames[1].Clone(); bad[9] ^= 1;
        Assert.Null(Open(open, 1, bad));
        var moved = (byte[])frames[1].Clone(); moved[7] = 2;
        Assert.Null(Open(open, 1, moved));
        // The other direction's nonce or another key opens nothing.
        Assert.Null(Open(open, 2, frames[0]));
        Assert.Null(Open(new FrameAead(new byte[32]), 1, frames[0]));
        q.Close();
    }
}

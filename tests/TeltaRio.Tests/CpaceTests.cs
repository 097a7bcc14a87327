using System;
using System.Numerics;
using TeltaRio;
using Xunit;

public class CpaceTests
{
    // Strana technika: X = x*G(druh), K = x*Y hosta, dukaz "druh.X.tag".
    static (string Proof, byte[] Isk) Client(string n, string kind, string secret, string device, long acct)
    {
        byte[] raw = Convert.FromBase64String(n);
        byte[] sid = new byte[16], share = new byte[65];
        Buffer.BlockCopy(raw, 0, sid, 0, 16);
        // N holds a 16-byte session id, then the host's 65-byte share for kind "p" at offset 16
        // and for kind "r" at offset 81.
        Buffer.BlockCopy(raw, kind == "p" ? 16 : 81, share, 0, 65);
        // This is a random scalar of at most 120 bits. The mask also makes it non-negative,
        // although BigInteger reads the bytes as signed.
        BigInteger x = new BigInteger(Guid.NewGuid().ToByteArray()) & BigInteger.Pow(2, 120) - 1;
        byte[] mine = Cpace.Encode(Cpace.Mul(Cpace.Generator(kind, secret, device, sid), x));
        var (isk, tag) = Cpace.Keys(sid, Cpace.Mul(Cpace.DecodePoint(share), x), share, mine, acct);
        return (kind + "." + Convert.ToBase64String(mine) + "." + Convert.ToBase64String(tag), isk);
    }

    static byte[] Host(Cpace.Challenge c, string proof, long acct) =>
        Cpace.ParseProof(proof, out string kind, out byte[] pub, out byte[] tag) ? Cpace.Finish(c, kind, pub, tag, acct) : null;

    [Fact]
    public void SameSecretGivesSameIskAndAnythingElseGivesNone()
    {
        var c = Cpace.NewChallenge("heslo-123", "navrat-abc", "123456789");
        var (p, isk) = Client(c.N, "p", "heslo-123", "123456789", 42);
        Assert.Equal(isk, Host(c, p, 42));
        var (r, iskR) = Client(c.N, "r", "navrat-abc", "123456789", 42);
        Assert.Equal(iskR, Host(c, r, 42));
        Assert.NotEqual(isk, iskR);

        Assert.Null(Host(c, Client(c.N, "p", "heslo-124", "123456789", 42).Proof, 42));   // jine heslo
        Assert.Null(Host(c, Client(c.N, "p", "heslo-123", "987654321", 42).Proof, 42));   // jine zarizeni
        Assert.Null(Host(c, p, 43));                                                       // jiny ucet
        Assert.Null(Host(c, Client(c.N, "r", "heslo-123", "123456789", 42).Proof, 42));   // heslo jako klic navratu
        Assert.Null(Host(Cpace.NewChallenge("heslo-123", null, "123456789"), p, 42));     // jina vyzva
        var noRt = Cpace.NewChallenge("heslo-123", null, "123456789");
        Assert.Null(Host(noRt, Client(noRt.N, "r", "", "123456789", 42).Proof, 42));      // bez klice navratu nic

        // Flipping the last byte of the encoded point moves it off the curve, and the host must
        // refuse it instead of deriving a key.
        byte[] offCurve = Convert.FromBase64String(p.Split('.')[1]); offCurve[64] ^= 1;
        Assert.Null(Host(c, "p." + Convert.ToBase64String(offCurve) + "." + p.Split('.')[2], 42));
        // A kind other than p or r makes the proof unparseable.
        Assert.False(Cpace.ParseProof("x." + p.Substring(2), out _, out _, out _));
    }
}

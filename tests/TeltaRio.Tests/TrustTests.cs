using System;
using System.IO;
using TeltaRio;
using Xunit;

public class TrustTests
{
    /// <summary>
    /// Public key k·G as "p256:" plus base64 of the encoded point; each k gives a distinct key.
    /// </summary>
    internal static string Key(int k) => "p256:" + Convert.ToBase64String(Cpace.Encode(Cpace.Mul(Cpace.G, k)));

    [Fact]
    public void ParsePubTakesOnlyPointsOnTheCurve()
    {
        string g = "p256:BGsX0fLhLEJH+Lzm5WOkQPJ3A32BLeszoPShOUXYmMKWT+NC4v4af5uO5+tKfA+eFivOM1drMV7Oy7ZAaDe/UfU=";
        Assert.NotNull(TrustCrypto.ParsePub(g));
        Assert.Equal("D65Y MRYW", TrustCrypto.Fingerprint(g));
        // Substring(5) strips the "p256:" prefix.
        byte[] off = Convert.FromBase64String(g.Substring(5));
        // Flipping the lowest bit of the last y byte moves the point off the curve.
        off[64] ^= 1;
        byte[] zero = new byte[65]; zero[0] = 4;
        // An x coordinate of 32 bytes of 0xff exceeds the P-256 field prime.
        byte[] big = (byte[])off.Clone(); for (int i = 1; i < 33; i++) big[i] = 0xff;
        foreach (var bad in new[] { off, zero, big })
        {
            string s = "p256:" + Convert.ToBase64String(bad);
            Assert.Null(TrustCrypto.ParsePub(s));
            // Fingerprint also yields null for a key ParsePub refuses.
            Assert.Null(TrustCrypto.Fingerprint(s));
        }
    }

    [Fact]
    public void TrustStoreFailsClosedOnACorruptFileAndKeepsWhatItSaved()
    {
        string dir = Path.Combine(Path.GetTempPath(), "tr-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            string bad = Path.Combine(dir, "bad.json");
            // The JSON is cut off before its closing braces.
            File.WriteAllText(bad, "{\"v\":1,\"owner\":{\"acct\":\"42\",\"ak\":\"" + Key(5) + "\"");
            var b = new TrustStore(bad) { DeviceId = "123456789" };
            b.Load(false);
            Assert.Null(b.Owner);
            Assert.True(b.LegacyTaken);
            // The unreadable file is moved aside as ".bad", not overwritten in place.
            Assert.True(File.Exists(bad + ".bad"));

            string path = Path.Combine(dir, "trust.json");
            var s = new TrustStore(path) { DeviceId = "123456789" };
            s.Load(false);
            Assert.True(s.PinPair("7", Key(7)));
            s.AddRevoked(new[] { Key(9) });
            s.SetPwLast(1763500000);
            // A second store on the same file must read back every value the first saved.
            var r = new TrustStore(path) { DeviceId = "123456789" };
            r.Load(false);
            Assert.Contains(r.Pins, p => p.Acct == "7" && p.Ak == Key(7) && p.Src == "pair");
            Assert.True(r.IsRevoked(Key(9)));
            Assert.Equal(1763500000, r.PwLast);
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    [Fact]
    public void HostPauseLastsForTheSameBootOnly()
    {
        string dir = Path.Combine(Path.GetTempPath(), "hp-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // BootMark takes a boot id and a boot time.
            var boot = new HostPause.BootMark(77, 1763500000);
            Func<HostPause> mk = () => new HostPause(dir, null, File.WriteAllBytes, () => boot, null);
            mk().Set();
            boot = new HostPause.BootMark(77, 1763509999);     // hodiny se posunuly, start stejny
            Assert.True(mk().Active());
            boot = new HostPause.BootMark(null, 1763500100);   // bez BootId: cas startu +-120 s
            Assert.True(mk().Active());
            boot = new HostPause.BootMark(78, 1763500000);     // jiny start = restart PC
            Assert.False(mk().Active());
            // A pause from another boot is removed, not just ignored.
            Assert.False(File.Exists(mk().FilePath));
            File.WriteAllText(mk().FilePath, "{nesmysl");
            // An unreadable pause file counts as active.
            Assert.True(mk().Active());
        }
        finally { try { Directory.Delete(dir, true); } catch { } }
    }

    [Fact]
    public void LegacyNoLongerAdmitsOnceTheMachineHoldsAnOrgGrant()
    {
        // One day before LegacyUntil, so the date alone still admits legacy accounts.
        DateTime at = TrustStore.LegacyUntil.AddDays(-1);
        var s = new TrustStore(Path.Combine(Path.GetTempPath(), "lg-" + Guid.NewGuid().ToString("N") + ".json"), null, () => at)
            { DeviceId = "123456789", LegacyTakenAt = new DateTimeOffset(at).ToUnixTimeSeconds() };
        s.LegacyList.Add(new TrustStore.Legacy { Acct = "7", Src = "snapshot" });
        Assert.True(s.VerifySession("x", "DEVPUB", "PANELPUB", "7", null).Ok);
        // An org grant for this device ends legacy admission for account 7.
        s.Grants.Add(new TrustStore.Grant { Device = "123456789", Kind = "org", Target = "5", RootPub = Key(3), Role = "owner" });
        // the panel is asked for the technician's key, and a session without it is refused
        Assert.True(s.NeedsAuth2("7"));
        Assert.False(s.VerifySession("x", "DEVPUB", "PANELPUB", "7", null).Ok);
    }
}

using System;
using System.IO;
using System.Threading.Tasks;
using TeltaRio;
using Xunit;

// OwnerClaim drzi stav ve statickych polich: vse, co ho pouziva, je v teto tride (bez paralelniho behu).
public class OwnerClaimTests : IDisposable
{
    /// <summary>
    /// Each test gets its own temporary folder, so trust files never carry over between tests.
    /// </summary>
    readonly string dir = Path.Combine(Path.GetTempPath(), "oc-" + Guid.NewGuid().ToString("N"));
    /// <summary>
    /// The monotonic and wall clocks are separate fields so a test can move one without the other,
    /// as a restart or a changed Windows clock would.
    /// </summary>
    TimeSpan mono = TimeSpan.FromHours(1);
    DateTime wall = new DateTime(2026, 11, 20, 10, 0, 0, DateTimeKind.Utc);
    int looked, asked;
    string shown;

    public OwnerClaimTests()
    {
        Directory.CreateDirectory(dir);
        Tr.Set("cs", false);
        // OwnerClaim keeps its limits and pause in static fields, so every test starts from a
        // reset with these clocks.
        OwnerClaim.ResetForTest(() => mono, () => wall);
    }

    public void Dispose()
    {
        OwnerClaim.ResetForTest();
        try { Directory.Delete(dir, true); } catch { }
    }

    TrustStore Store(string name) { var s = new TrustStore(Path.Combine(dir, name), null, () => wall) { DeviceId = "123456789" }; s.Load(false); return s; }

    /// <summary>
    /// looked counts only lookups that run this delegate; the throwing lookup used by the refusal
    /// test never increments it.
    /// </summary>
    Func<Task<(string, string, bool?, string)>> Server(bool? match, string err, string email = null) =>
        () => { looked++; return Task.FromResult<(string, string, bool?, string)>((email, "Technicka podpora", match, err)); };

    (OwnerClaim, string, string) Ask(TrustStore st, string ak, Func<Task<(string, string, bool?, string)>> lookup, bool yes, bool cooling = false) =>
        OwnerClaim.Ask(st, "42", ak, null, lookup, false, cooling, (t, ti) => { asked++; shown = t; return Task.FromResult(yes); }).GetAwaiter().GetResult();

    [Fact]
    public void AskRefusesInOrderAndPausesAfterADeny()
    {
        var st = Store("c.json");
        string ak = TrustTests.Key(11);
        // A space inside the key is refused before any lookup is made.
        string bad = ak.Substring(0, 10) + " " + ak.Substring(10);
        Assert.Equal(OwnerClaim.BadKeyErr, Ask(st, bad, Server(true, null), true).Item2);
        Assert.Equal(OwnerClaim.CooldownErr, Ask(st, ak, Server(true, null), true, cooling: true).Item2);
        Assert.Equal(OwnerClaim.ServerOfflineErr, Ask(st, ak, null, true).Item2);
        // Each call that reaches a lookup counts toward the local limit. This call and the next
        // two make three, so the following call is refused.
        Assert.Equal(OwnerClaim.ServerTimeoutErr, Ask(st, ak, Server(null, "timeout"), true).Item2);
        Assert.Equal(OwnerClaim.ServerTimeoutErr, Ask(st, ak, () => throw new TimeoutException(), true).Item2);
        Assert.Equal(OwnerClaim.ServerUnverifiedErr, Ask(st, ak, Server(null, "old"), true).Item2);
        var limit = Ask(st, ak, Server(true, null), true);                       // ctvrty dotaz do 10 min
        Assert.StartsWith(OwnerClaim.LocalLimitErr, limit.Item2);
        Assert.Contains("za 10 min", limit.Item2);
        Assert.Equal((2, 0), (looked, asked));   // vyjimka serveru se do limitu pocita, do looked ne
        Assert.False(OwnerClaim.Paused);

        // Only the monotonic clock frees the local limit; the wall clock has not moved.
        mono += OwnerClaim.LocalWindow;
        var miss = Ask(st, ak, Server(false, null), true);
        Assert.Equal(OwnerClaim.KeyMismatchErr, miss.Item2);
        Assert.Contains("akmatch:false", miss.Item3);
        // After one deny even a matching key is refused for 5 minutes, and the user is not asked.
        var paused = Ask(st, ak, Server(true, null), true);
        Assert.StartsWith(OwnerClaim.PausedErr, paused.Item2);
        Assert.Contains("za 5 min", paused.Item2);
        Assert.Equal((3, 0, 1), (looked, asked, st.ClaimDenies));

        // Po restartu (nove hodiny) se pauza odvodi z trust.json: 2. odmitnuti = 15 min, 3 uz ubehly.
        mono += TimeSpan.FromMinutes(6); wall += TimeSpan.FromMinutes(6);
        // At 6 minutes the 5-minute pause is over, so the prompt is shown; answering no records a
        // second deny.
        Assert.Equal(OwnerClaim.NotConfirmedErr, Ask(st, ak, Server(true, null), false).Item2);
        // A new process starts its monotonic clock afresh, so only the wall time stored in
        // trust.json carries the pause across.
        wall += TimeSpan.FromMinutes(3); mono = TimeSpan.FromSeconds(1);
        OwnerClaim.ResetForTest(() => mono, () => wall);
        var restarted = Ask(Store("c.json"), ak, Server(true, null), true);
        Assert.Contains("za 12 min", restarted.Item2);
        // The paused claim never reaches the prompt.
        Assert.Equal(1, asked);
    }

    [Fact]
    public async Task ConfirmedKeyShowsServerEmailAndPinsOnce()
    {
        var st = Store("p.json");
        string ak = TrustTests.Key(12);
        var res = Ask(st, ak, Server(true, null, "j@x.cz"), true);
        Assert.Contains("účtu č. 42?", shown);
        Assert.Contains(">>>  ČÍSLO ÚČTU:  42  <<<", shown);
        Assert.Contains("E-mail účtu: j@x.cz\n", shown);
        Assert.Contains(TrustCrypto.Fingerprint(ak), shown);
        Assert.Contains(OwnerClaim.CheckHint, shown);
        Assert.Contains(OwnerClaim.NotYoursHint, shown);
        // The server's second field never reaches the prompt.
        Assert.DoesNotContain("Technicka podpora", shown);
        // Pinning the same claim a second time reports false.
        Assert.True(st.PinOwner(res.Item1, out _));
        Assert.False(st.PinOwner(res.Item1, out _));
        Assert.Equal(ak, Store("p.json").Owner.Ak);

        // An e-mail carrying a right-to-left override is not shown at all. The different key also
        // triggers the key-change warning.
        Ask(st, TrustTests.Key(13), Server(true, null, "j@x.cz\u202Emoc.evil"), true);
        Assert.Contains("Účet č. 42 – e-mail se nepodařilo ověřit", shown);
        Assert.DoesNotContain("evil", shown);
        Assert.Contains("POZOR: Klíč účtu se změnil", shown);

        // Earlier lookups in this test would otherwise hit the local limit.
        OwnerClaim.ResetLocalLimitForTest();
        ConsentView view = null;
        // The consent callback throws; the view it received is still checked, and the claim ends
        // paused.
        await OwnerClaim.Ask(st, "42", ak, null, Server(true, null, "j@x.cz"), true, false, v => { view = v; throw new Exception("okno spadlo"); });
        Assert.Contains(view.Rows, r => r.S == ConsentRow.Big && r.V == "42");
        Assert.Equal(Tr.T("consent.claim.remote"), view.Alert);
        Assert.True(OwnerClaim.Paused);
    }

    [Fact]
    public void PasswordCooldownOutlivesARestartButNotTenMinutes()
    {
        var st = Store("pw.json");
        var pw = new PasswordCooldown(st, () => wall, () => mono);
        // Passing true reports active even before any mark.
        Assert.False(pw.Active(false));
        Assert.True(pw.Active(true));
        pw.Mark();
        wall = wall.AddDays(1);                               // hodiny Windows nerozhoduji
        Assert.True(pw.Active(false));

        // The wall clock now reads 3 minutes after the mark, leaving 7, which the new instance
        // counts on its own monotonic clock: still active at 6, over at 7:01.
        wall = wall.AddDays(-1).AddMinutes(3);
        TimeSpan m2 = TimeSpan.Zero;
        var after = new PasswordCooldown(Store("pw.json"), () => wall, () => m2);
        m2 += TimeSpan.FromMinutes(6);
        Assert.True(after.Active(false));
        m2 += TimeSpan.FromMinutes(1) + TimeSpan.FromSeconds(1);
        Assert.False(after.Active(false));
        // A wall clock set before the stored mark still reads as active.
        Assert.True(new PasswordCooldown(Store("pw.json"), () => wall.AddHours(-2), () => m2).Active(false));
        // 1120 - 1000 = 120 s elapsed, so 10 - 2 = 8 minutes remain.
        Assert.Equal(TimeSpan.FromMinutes(8), PasswordCooldown.Left(1000, new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddSeconds(1120)));
    }
}

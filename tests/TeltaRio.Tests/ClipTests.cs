using System;
using TeltaRio;
using Xunit;

public class ClipTests
{
    [Fact]
    public void ClipReadFrameDecodesBackToTextOrError()
    {
        // The text mixes diacritics, CRLF, a surrogate pair and an embedded NUL, so the round trip
        // shows that none of them is lost or cuts the frame.
        string text = "Příliš žluťoučký kůň\r\n\uD83D\uDE00 \0konec";
        Assert.Equal(text, ClipWire.Decode(ClipWire.EncodeText(text), out string err, out bool tooLong));
        Assert.Null(err);
        Assert.False(tooLong);

        Assert.Null(ClipWire.Decode(ClipWire.EncodeText(null), out err, out tooLong));
        Assert.True(err == null && !tooLong);
        // A text one character over ClipSync.Cap decodes to null with tooLong set and no error, so
        // callers can tell an oversize clip apart from a failure.
        Assert.Null(ClipWire.Decode(ClipWire.EncodeText(new string('x', ClipSync.Cap + 1)), out err, out tooLong));
        Assert.True(err == null && tooLong);

        Assert.Null(ClipWire.Decode(ClipWire.EncodeError(1, 5), out err, out tooLong));
        Assert.Equal(ClipWire.ErrText(1, 5), err);
        // useknutý rámec (pomocník spadl uprostřed zápisu) je chyba, ne kratší text
        byte[] cut = ClipWire.EncodeText("abcdef");
        Array.Resize(ref cut, cut.Length - 2);
        Assert.Null(ClipWire.Decode(cut, out err, out tooLong));
        Assert.NotNull(err);
    }

    [Fact]
    public void SyncDropsOwnWritesAndDuplicatesAndEnforcesTheCap()
    {
        var clip = new ClipSync();
        var now = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        clip.StartPending(10);
        Assert.True(clip.Due(10, false, now, false));
        Assert.Equal("a", clip.Take(10, "a", null, now, out string why));
        Assert.False(clip.Due(10, false, now, false));

        // zápis technika: vlastní číslo změny se nečte a jeho text se zpátky neposílá
        clip.Remote("tech");
        clip.OwnWrite(11, now);
        // The written number stays own even a minute later. A following number counts as own only
        // shortly after the write: one second later yes, five seconds later no.
        Assert.True(clip.IsOwn(11, 0, now.AddMinutes(1)));
        Assert.True(clip.IsOwn(12, 1, now.AddSeconds(1)));
        Assert.False(clip.IsOwn(13, 1, now.AddSeconds(5)));
        Assert.Null(clip.Take(13, "tech", null, now, out why));
        Assert.Equal("b", clip.Take(14, "b", null, now, out why));
        // A text equal to the last one sent is dropped even under a new change number.
        Assert.Null(clip.Take(15, "b", null, now, out why));

        // přímé čtení vrátí o znak víc než strop: neposlat a říct proč
        Assert.Null(clip.Take(16, new string('x', ClipSync.Cap + 1), null, now, out why));
        Assert.NotNull(why);
        Assert.False(clip.Due(16, false, now, false));

        // schránku drží jiný program: rychle znovu, po sekundě to vzdát
        Assert.Null(clip.Take(17, null, "busy", now, out why));
        Assert.True(clip.QuickRetry && clip.Due(17, false, now, false) && why == null);
        Assert.Null(clip.Take(17, null, "busy", now.AddSeconds(1), out why));
        Assert.False(clip.QuickRetry || clip.Due(17, false, now, false));
        Assert.NotNull(why);

        // zamčená plocha: čeká se na odemčení
        Assert.Equal(ClipRoute.Locked, ClipPolicy.Route(true, true, false, false));
        clip.Hold(18, "zamceno", true, out why);
        Assert.False(clip.Due(18, false, now, false));
        Assert.True(clip.HeldLocked && clip.Due(18, false, now, true));
        Assert.Equal(ClipRoute.Skip, ClipPolicy.Route(false, true, true, true));
    }

    [Fact]
    public void SpawnGuardLimitsHelperStarts()
    {
        var guard = new SpawnGuard();
        var now = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // Burst starts pass at the same instant. The first refusal carries a reason, and later
        // refusals stay silent, so the reason is reported once.
        for (int i = 0; i < SpawnGuard.Burst; i++) Assert.True(guard.Allow(now, out _));
        Assert.False(guard.Allow(now, out string why));
        Assert.NotNull(why);
        Assert.False(guard.Allow(now, out why));
        Assert.Null(why);
        // Refund gives back one start, and a minute later starts pass again.
        guard.Refund();
        Assert.True(guard.Allow(now, out _));
        Assert.True(guard.Allow(now.AddMinutes(1), out _));
    }
}

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using TeltaRio;
using Xunit;

public class HostAgentHelpersTests
{
    [Fact]
    public void SlotsHoldTheServingAndTheWaitingSessionAndHandOverOnPromoteAndEnd()
    {
        var slots = new SessionSlots<object>();
        object a = new object(), b = new object(), c = new object();
        // Offer returns the session it displaces, or null when nothing is displaced.
        Assert.Null(slots.Offer(a));
        Assert.Same(a, slots.Active); Assert.Same(a, slots.Pending);
        // An unaccepted lone session is replaced whole.
        Assert.Same(a, slots.Offer(b));
        Assert.Same(b, slots.Active); Assert.Same(b, slots.Pending);
        // Promote succeeds only for the pending session, and old is the active session it
        // replaced, null when that was the session itself.
        Assert.False(slots.Promote(a, out _));
        Assert.True(slots.Promote(b, out var old)); Assert.Null(old);
        Assert.Null(slots.Pending);
        // Beside an accepted session a new one waits and displaces only the waiting one.
        Assert.Null(slots.Offer(a));
        Assert.Same(a, slots.Offer(c));
        Assert.Same(b, slots.Active); Assert.Same(c, slots.Pending);
        // Ending a session that holds neither slot changes nothing.
        slots.End(a);
        Assert.Same(b, slots.Active); Assert.Same(c, slots.Pending);
        Assert.True(slots.Promote(c, out old)); Assert.Same(b, old);
        Assert.Same(c, slots.Active);
        // The waiting one becomes the lone session when the serving one ends.
        slots.Offer(a);
        slots.End(c);
        Assert.Same(a, slots.Active); Assert.Same(a, slots.Pending);
        slots.End(a);
        Assert.Null(slots.Active); Assert.Null(slots.Pending);
    }

    [Fact]
    public void LockIsDeferredOnlyToTheSameTechnicianAndOnlyWithinOneWindow()
    {
        long t = 0;
        var d = new LockDefer(() => t);
        // The first deferral asks the caller to arm a 30000 ms timer.
        Assert.True(d.TryDefer(out bool arm, out int ms)); Assert.True(arm); Assert.Equal(30000, ms);
        t = 10000;
        // A second deferral in the same window keeps the first deadline.
        Assert.True(d.TryDefer(out arm, out ms)); Assert.False(arm); Assert.Equal(20000, ms);
        Assert.False(d.Expired);
        t = 30000;
        Assert.True(d.Expired);
        // Once expired, deferral is refused until Done opens a new window.
        Assert.False(d.TryDefer(out arm, out ms));
        d.Done();
        Assert.False(d.Expired);
        Assert.True(d.TryDefer(out arm, out ms)); Assert.True(arm);

        // Equal ids inherit the lock, and -1 never matches even itself. With the first flag set,
        // the ids are not compared.
        Assert.True(SessionEnd.InheritLock(false, true, 5, 5));
        Assert.False(SessionEnd.InheritLock(false, true, 5, 6));
        Assert.False(SessionEnd.InheritLock(false, true, -1, -1));
        Assert.True(SessionEnd.InheritLock(true, false, 5, 6));
        // Deferral needs the first flag, equal ids and the last flag, all three.
        Assert.True(SessionEnd.DeferLock(true, 5, 5, true));
        Assert.False(SessionEnd.DeferLock(true, 5, 5, false));
        Assert.False(SessionEnd.DeferLock(true, 5, 6, true));
        Assert.False(SessionEnd.DeferLock(false, 5, 5, true));

        var log = new List<string>();
        var note = new EndNote("s1", "spojeni", log.Add);
        // The empty reason is ignored, and only the first real reason is logged.
        note.Resolve("");
        note.Resolve("revoked");
        note.Resolve("blocked");
        Assert.Single(log);
        Assert.Contains("revoked", log[0]);
    }

    [Fact]
    public void BackoffGrowsOnFailuresAndShortConnectionsAndResetsAfterAStableOne()
    {
        var b = new Backoff();
        var now = DateTime.UtcNow;
        // The base doubles per failure up to 60 s and is randomly cut by up to a quarter. Three
        // failures give 4 s, so 3 to 4 s.
        for (int i = 0; i < 3; i++) b.Connected(false, TimeSpan.Zero, now);
        double n = b.Next();
        Assert.InRange(n, 3, 4);
        // A connection confirmed by the server but dropped within a minute still counts as a failure.
        b.Connected(true, TimeSpan.FromSeconds(10), now);
        Assert.InRange(b.Next(), 6, 8);
        for (int i = 0; i < 20; i++) b.Connected(false, TimeSpan.Zero, now);
        Assert.InRange(b.Next(), 45, 60);
        // 61 s passes the one-minute mark, so the base falls back to 1 s, which is 0.75 to 1 after
        // the cut.
        b.Connected(true, TimeSpan.FromSeconds(61), now);
        Assert.InRange(b.Next(), 0.75, 1);
    }

    [Fact]
    public async System.Threading.Tasks.Task NetWakeEndsTheWaitOnASignalOrWhenTheClockHasPassedTheDeadline()
    {
        var w = new NetWake();
        var b = new Backoff();
        var sw = Stopwatch.StartNew();
        w.Signal(); w.Signal();
        // Delay returns true when a signal ends the wait.
        Assert.True(await w.Delay(TimeSpan.FromMinutes(1), b, () => DateTime.UtcNow, CancellationToken.None, TimeSpan.FromSeconds(1)));
        // After standby the wall clock is already past the deadline.
        var t = DateTime.UtcNow;
        Func<DateTime> clock = () => { t += TimeSpan.FromMinutes(1); return t; };
        // The injected clock jumps a minute per read, so the 5-minute wait ends on the clock, not
        // real time, and returns false.
        Assert.False(await w.Delay(TimeSpan.FromMinutes(5), b, clock, CancellationToken.None, TimeSpan.FromMilliseconds(10)));
        Assert.True(sw.ElapsedMilliseconds < 2000);

        var st = new NetState(new[] { "a", "b" });
        // Update reports true only when the set of names changes, whatever their order.
        Assert.False(st.Update(new[] { "b", "a" }));
        Assert.True(st.Update(new[] { "a" }));
        Assert.False(st.Update(new[] { "a" }));
    }

    [Fact]
    public void ResumeKeyServesOnlyItsAccountUntilItExpiresOrIsCleared()
    {
        string dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "resume-" + Guid.NewGuid().ToString("N"));
        System.IO.Directory.CreateDirectory(dir);
        var t = DateTime.UtcNow;
        Resume.Dir = dir; Resume.Now = () => t;
        try
        {
            string k = Resume.Issue(7);
            Assert.Equal(k, Resume.Alive());
            Assert.Equal(k, Resume.Valid(7));
            Assert.Null(Resume.Valid(8));
            string k2 = Resume.Issue(7);
            Assert.NotEqual(k, k2);
            Assert.Equal(k2, Resume.Valid(7));
            Resume.Clear();
            Assert.Null(Resume.Alive());
            Resume.Issue(7);
            // Reaching exactly Resume.Life counts as expired, and the expired key's file is
            // removed.
            t += Resume.Life;
            Assert.Null(Resume.Valid(7));
            Assert.False(System.IO.File.Exists(System.IO.Path.Combine(dir, Resume.FileName)));
            Resume.Issue(7);
            // A file that doesn't read back as a key counts as no key.
            System.IO.File.WriteAllBytes(System.IO.Path.Combine(dir, Resume.FileName), new byte[] { 1, 2, 3 });
            Assert.Null(Resume.Alive());
        }
        finally
        {
            Resume.Dir = null; Resume.Now = () => DateTime.UtcNow;
            System.IO.Directory.Delete(dir, true);
        }
    }
}

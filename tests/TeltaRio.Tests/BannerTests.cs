using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TeltaRio;
using Xunit;

public class BannerTests
{
    [Fact]
    public void FoldIsLockedWhileANoticeShowsAndRefusedWhileInputIsBlocked()
    {
        var t0 = new DateTime(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // The banner starts expanded, and Toggle refuses until Notice has passed since t0.
        var fold = new BannerFold(t0);
        // čerstvě zobrazený pruh nejde hned schovat
        Assert.False(fold.Toggle(t0.AddSeconds(1), false));
        // The limit is inclusive: exactly t0 + Notice already allows the toggle.
        DateTime t = t0 + BannerFold.Notice;
        Assert.True(fold.Toggle(t, false) && fold.Collapsed);
        Assert.Equal(Tr.T("banner.tab"), BannerFold.TabText(false, false));

        // nový AI asistent pruh rozbalí a zase ho chvíli nejde schovat
        Assert.True(fold.Observe(true, false, t));
        Assert.False(fold.Collapsed);
        Assert.False(fold.Toggle(t.AddSeconds(1), false));
        t += BannerFold.Notice;
        Assert.False(fold.Observe(true, false, t));
        Assert.True(fold.Toggle(t, false));
        Assert.Equal(Tr.T("banner.tab.ai"), BannerFold.TabText(true, false));

        // vypnutá myš a klávesnice: rozbalí se, a dokud trvá, sbalit nejde ani po upozornění
        Assert.True(fold.Observe(true, true, t));
        t += BannerFold.Notice;
        // While input is blocked, Toggle is refused even after Notice has passed.
        Assert.False(fold.Toggle(t, true));
        Assert.False(fold.Collapsed);
        Assert.Equal(Tr.T("banner.tab.blocked"), BannerFold.TabText(true, true));

        // CanClose is false only when both arguments are false.
        Assert.False(BannerFold.CanClose(false, false));
        Assert.True(BannerFold.CanClose(false, true) && BannerFold.CanClose(true, false));
    }

    [Theory]
    [InlineData(0, 0, 1366, 1.0)]
    [InlineData(-1920, 40, 1920, 1.5)]
    [InlineData(0, 0, 640, 1.5)]
    public void GeometryFitsTheWorkArea(int left, int top, int width, double scale)
    {
        // The sizes scale from 60, 120 and 110 at scale 1.0; at 1.5 they become 90, 180 and 165.
        BannerGeom g = BannerGeom.For(left, top, width, scale, (int)(60 * scale), (int)(120 * scale), (int)(110 * scale));
        Assert.True(g.X >= left && g.X + g.W <= left + width && g.Y == top);
        Assert.True(g.TabX >= left && g.TabX + g.TabW <= left + width && g.TabY == top);
        var parts = new[]
        {
            new Rectangle(g.ArrowLeft, g.BtnTop, g.ArrowW, g.BtnH), new Rectangle(g.LabelLeft, g.LabelTop, g.LabelW, g.LabelH),
            new Rectangle(g.EndLeft, g.BtnTop, g.EndW, g.BtnH), new Rectangle(g.RepLeft, g.BtnTop, g.RepW, g.BtnH),
        };
        for (int i = 0; i < parts.Length; i++)
        {
            // Parts are measured within the banner, from 0 to W, and no two of them may overlap.
            Assert.True(parts[i].Left >= 0 && parts[i].Right <= g.W && parts[i].Bottom <= g.H, "part " + i);
            for (int j = i + 1; j < parts.Length; j++) Assert.False(parts[i].IntersectsWith(parts[j]), i + "/" + j);
        }
        Assert.True(g.Line2Top >= g.LabelTop + g.LabelH && g.Line2Top + g.Line2H <= g.HAi && g.LabelLeft + g.Line2W <= g.W);
    }

    [Fact]
    public void AnOlderSessionsEndLeavesTheNewerSessionsBanner()
    {
        var th = new UiThread();
        try
        {
            // HostUI runs on th.Form's thread; it is reset in finally so other tests do not see
            // it.
            Program.UiHost = th.Form;
            var a = new HostSession(HostAgent.I, null, "A", "k", "password", "Eva", null, 0);
            var b = new HostSession(HostAgent.I, null, "B", "k", "password", "Jan", null, 0);
            Assert.True(HostUI.SessionStarted(a) && HostUI.SessionStarted(b));
            HostUI.SessionEnded(a);
            Assert.True(th.Run(() => Application.OpenForms.OfType<HostUI.BannerForm>().Any()));
            HostUI.SessionEnded(b);
            Assert.False(th.Run(() => Application.OpenForms.OfType<HostUI.BannerForm>().Any()));
        }
        finally { Program.UiHost = null; th.Dispose(); }
    }
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TeltaRio;
using Xunit;

public class ConsentTests
{
    static ConsentView Pair() => ConsentGate.PairView("Jan Novák", "jan@example.com", "AB12-CD34-EF56");

    [Theory]
    [InlineData(96, 1366, 728)]
    [InlineData(96, 1024, 440)]
    [InlineData(144, 1920, 1020)]
    [InlineData(144, 1600, 600)]
    public void PairDialogLaysOutWithoutOverlap(double dpi, int w, int h)
    {
        ConsentGeom g = ConsentLayout.For(Pair(), dpi, 0, 0, w, h, ConsentForm.Measure);
        Assert.True(g.Fits);
        var leaves = g.Boxes.Where(b => b.Text != null).Concat(new[] { g.Yes, g.No }).ToList();
        foreach (CBox b in leaves)
        {
            Assert.True(b.X >= 0 && b.Y >= 0 && b.X + b.W <= g.W && b.Bottom <= g.H, b.Id);
            foreach (CBox o in leaves)
                if (o != b)
                    Assert.False(new Rectangle(b.X, b.Y, b.W, b.H).IntersectsWith(new Rectangle(o.X, o.Y, o.W, o.H)), b.Id + " / " + o.Id);
        }
    }

    static bool Ask(string press, out ConsentForm form)
    {
        using (ConsentGate.Hold gate = ConsentGate.Enter(ConsentGate.Kind.Pair))
        using (var f = new ConsentForm(Pair()))
        {
            Assert.True(ConsentGate.Any);
            // Enter i Esc jsou Ne
            Assert.Same(Btn(f, ConsentLogic.NoText), f.AcceptButton);
            f.Shown += (s, e) => f.BeginInvoke((Action)(() => Btn(f, press).PerformClick()));
            f.ShowDialog();
            form = f;
            return ConsentLogic.Accepted(f.Yes ? ConsentLogic.Answer.Yes : ConsentLogic.Answer.No, f.TimedOut, gate.Live);
        }
    }

    static Button Btn(ConsentForm f, string text) => f.Controls.OfType<Button>().Single(b => b.Text == text);

    [Fact]
    public void DialogAnswersCountOnlyAsYesInTimeFromALiveGate()
    {
        ConsentGate.ResetForTest(null);
        Assert.False(Ask(ConsentLogic.NoText, out ConsentForm no));
        Assert.False(no.Yes || no.TimedOut);
        Assert.True(Ask(ConsentLogic.YesText, out ConsentForm yes));
        Assert.True(yes.Yes);
        Assert.False(ConsentGate.Any);

        Assert.False(ConsentLogic.Accepted(ConsentLogic.Answer.Yes, true, true));
        var now = TimeSpan.Zero;
        ConsentGate.ResetForTest(() => now);
        try
        {
            ConsentGate.Hold h = ConsentGate.Enter(ConsentGate.Kind.Claim);
            Assert.True(h.Live);
            now = ConsentGate.Window;
            Assert.False(h.Live);
            h.Dispose();
            Assert.False(ConsentGate.Any);
        }
        finally { ConsentGate.ResetForTest(null); }
    }
}

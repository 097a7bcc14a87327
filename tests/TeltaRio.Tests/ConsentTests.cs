using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using TeltaRio;
using Xunit;

public class ConsentTests
{
    static ConsentView Pair() => ConsentGate.PairView("Jan Novák", "jan@example.com", "AB12-CD34-EF56");

    /// <summary>
    /// These are work areas at 96 and 144 dpi, down to small heights, and the pair dialog must fit
    /// every one.
    /// </summary>
    [Theory]
    [InlineData(96, 1366, 728)]
    [InlineData(96, 1024, 440)]
    [InlineData(144, 1920, 1020)]
    [InlineData(144, 1600, 600)]
    public void PairDialogLaysOutWithoutOverlap(double dpi, int w, int h)
    {
        ConsentGeom g = ConsentLayout.For(Pair(), dpi, 0, 0, w, h, ConsentForm.Measure);
        Assert.True(g.Fits);
        // Only boxes with text and the two buttons are leaves. Container boxes enclose them, so
        // they are left out of the overlap check.
        var leaves = g.Boxes.Where(b => b.Text != null).Concat(new[] { g.Yes, g.No }).ToList();
        foreach (CBox b in leaves)
        {
            Assert.True(b.X >= 0 && b.Y >= 0 && b.X + b.W <= g.W && b.Bottom <= g.H, b.Id);
            foreach (CBox o in leaves)
                if (o != b)
                    Assert.False(new Rectangle(b.X, b.Y, b.W, b.H).IntersectsWith(new Rectangle(o.X, o.Y, o.W, o.H)), b.Id + " / " + o.Id);
        }
    }

    static Button Btn(ConsentForm f, string text) => f.Controls.OfType<Button>().Single(b => b.Text == text);

    // The dialog's own path, HostUI.AskHumanEx on the host's UI thread: the form for the view it
    // is given, the press of its Yes, and a cancel that counts as No.
    [Fact]
    public void AskShowsTheViewAndTakesYesOrCancel()
    {
        // Start from a reset gate so that ConsentGate.Any reflects only this test's dialogs.
        ConsentGate.ResetForTest(null);
        using (var ui = new UiThread())
            try
            {
                Program.UiHost = ui.Form;
                ConsentForm Shown()
                {
                    // Poll up to 100 times at 100 ms, about 10 s, because the dialog appears
                    // asynchronously on the UI thread.
                    for (int i = 0; i < 100; i++, Thread.Sleep(100))
                    {
                        // Forms are read on the UI thread that owns them, hence ui.Run.
                        var f = ui.Run(() => Application.OpenForms.OfType<ConsentForm>().FirstOrDefault(x => x.Visible));
                        if (f != null) return f;
                    }
                    throw new Xunit.Sdk.XunitException("no consent dialog");
                }
                var yes = HostUI.AskHumanEx(Pair(), ConsentGate.Kind.Pair);
                ConsentForm form = Shown();
                Assert.Equal(Pair().Title, ui.Run(() => form.Text));
                Assert.True(ConsentGate.Any);
                ui.Run(() => { Btn(form, ConsentLogic.YesText).PerformClick(); return 0; });
                Assert.True(yes.Wait(10000));
                Assert.Equal((true, false), yes.Result);
                Assert.False(ConsentGate.Any);

                var cts = new CancellationTokenSource();
                var cancelled = HostUI.AskHumanEx(Pair(), ConsentGate.Kind.Pair, cts.Token);
                Shown();
                cts.Cancel();
                Assert.True(cancelled.Wait(10000));
                Assert.Equal((false, false), cancelled.Result);
            }
            finally { Program.UiHost = null; }
    }
}

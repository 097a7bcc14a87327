using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace TeltaRio
{
    /// <summary>
    /// Souhlasový dialog: kreslí boxy z ConsentLayout, Ano a Ne jsou tlačítka, Ne je výchozí
    /// (Enter i Esc). Po 60 s bez odpovědi vyvolá Expired a zavře se; to se bere jako Ne.
    /// </summary>
    internal sealed class ConsentForm : Form
    {
        internal event Action Expired;
        internal bool Yes { get; private set; }
        internal bool TimedOut { get; private set; }

        // TextBoxControl zalomí i slovo delší než řádek, stejně jako ConsentLayout.Approx
        const TextFormatFlags Flags = TextFormatFlags.WordBreak | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding | TextFormatFlags.TextBoxControl;
        readonly ConsentGeom g;
        readonly Dictionary<string, Font> fonts = new Dictionary<string, Font>();
        readonly VScrollBar bar;
        readonly Timer tick = new Timer { Interval = 250 };
        readonly Stopwatch clock = new Stopwatch();
        int shownLeft = -1;

        internal ConsentForm(ConsentView v)
        {
            Text = v.Title ?? "";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; MinimizeBox = false;
            ShowInTaskbar = true; TopMost = true;
            StartPosition = FormStartPosition.Manual;
            AutoScaleMode = AutoScaleMode.None;
            DoubleBuffered = true;
            BackColor = Rgb(ConsentLayout.CBody);
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
            // If no Graphics can be created, layout falls back to 96 dpi.
            float dpi = 96; try { using (Graphics gr = CreateGraphics()) dpi = gr.DpiX; } catch { }
            Rectangle wa = Screen.PrimaryScreen.WorkingArea;
            g = ConsentLayout.For(v, dpi, wa.X, wa.Y, wa.Width, wa.Height, Measure);
            ClientSize = new Size(g.W, g.H);
            Location = new Point(g.X, g.Y);

            Button no = Btn(g.No), yes = Btn(g.Yes);
            no.TabIndex = 0; yes.TabIndex = 1;
            no.Click += (_s, _e) => Answer(false);
            yes.Click += (_s, _e) => Answer(true);
            // Enter and Esc both answer No, so a stray key never gives consent.
            AcceptButton = no; CancelButton = no;
            Controls.Add(no); Controls.Add(yes);
            if (g.Scroll)
            {
                // pruh leží v rezervě, o kterou ConsentLayout tělo zúžil
                int reserve = (int)Math.Round(20 * g.Scale);
                // The bar's right margin is taken from the heading's left X.
                int p = g.Boxes.Find(b => b.Id == "heading").X;
                // Maximum ContentH − 1 with LargeChange BodyH makes the thumb proportional and
                // limits the offset to ContentH − BodyH. For example, ContentH 1000 and BodyH 400
                // give a last offset of 600.
                bar = new VScrollBar { Left = g.W - p - reserve, Top = g.BodyTop, Width = reserve, Height = g.BodyH,
                    Minimum = 0, Maximum = Math.Max(0, g.ContentH - 1), LargeChange = Math.Max(1, g.BodyH), SmallChange = (int)Math.Round(20 * g.Scale), TabStop = false };
                bar.ValueChanged += (_s, _e) => Invalidate();
                Controls.Add(bar);
            }
            ActiveControl = no;
            tick.Tick += (_s, _e) => Count();
            // The clock starts when the form is shown, not when it is built, so the whole
            // countdown is time the user can see.
            Shown += (_s, _e) => { clock.Start(); Count(); tick.Start(); Activate(); };
        }

        /// <summary>
        /// Skutečná velikost textu zalomeného na maxW tak, jak ho dialog kreslí; prázdný text
        /// zabere řádek jako v ConsentLayout.Approx.
        /// </summary>
        internal static (int Width, int Height) Measure(string text, CFont f, int maxW)
        {
            using (var font = new Font(f.Family, f.Px, f.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel))
            {
                // The width is clamped to 1..100000 so a zero or negative maxW still measures; the
                // height is effectively unlimited, so text wraps without being cut off.
                var room = new Size(Math.Max(1, Math.Min(maxW, 100000)), 100000);
                // Empty text still reserves the height of one line of this font, with width 0.
                if (string.IsNullOrEmpty(text)) return (0, TextRenderer.MeasureText("Ag", font, room, Flags).Height);
                Size sz = TextRenderer.MeasureText(text, font, room, Flags);
                return (sz.Width, sz.Height);
            }
        }

        Button Btn(CBox b)
        {
            var btn = new Button { Text = b.Text, AccessibleName = b.Text, Left = b.X, Top = b.Y, Width = b.W, Height = b.H, FlatStyle = FlatStyle.Flat,
                BackColor = Rgb(b.Back), ForeColor = Rgb(b.Fore), Font = FontOf(b.Font), UseMnemonic = false };
            btn.FlatAppearance.BorderColor = Rgb(b.Border);
            btn.FlatAppearance.BorderSize = b.BorderW;
            return btn;
        }

        void Answer(bool yes)
        {
            // After a timeout, a late click cannot turn the answer into Yes.
            if (TimedOut) return;
            Yes = yes;
            tick.Stop();
            Close();
        }

        void Count()
        {
            // Remaining time comes from elapsed whole seconds, not from counting ticks, so late
            // timer ticks cannot stretch the limit. With Seconds 60 and 59.8 s elapsed, left is 1.
            int left = ConsentLogic.Seconds - (int)clock.Elapsed.TotalSeconds;
            if (left <= 0)
            {
                tick.Stop();
                TimedOut = true;
                Yes = false;
                Expired?.Invoke();
                Close();
                return;
            }
            // The timer fires four times a second, but the countdown is repainted only when the
            // shown second changes.
            if (left == shownLeft) return;
            shownLeft = left;
            g.Countdown.Text = ConsentLogic.Left(left);
            Invalidate(new Rectangle(g.Countdown.X, g.Countdown.Y, g.Countdown.W, g.Countdown.H));
        }

        protected override void OnMouseWheel(MouseEventArgs e)
        {
            base.OnMouseWheel(e);
            if (bar == null) return;
            // A WinForms scrollbar can reach only Maximum − LargeChange + 1 through user
            // scrolling; setting Value higher would scroll past the end of the content.
            int max = Math.Max(0, bar.Maximum - bar.LargeChange + 1);
            // One wheel notch (Delta 120) moves SmallChange pixels, and a positive delta scrolls
            // up. Integer division means partial deltas below 120 do not scroll.
            bar.Value = Math.Max(0, Math.Min(max, bar.Value - e.Delta / 120 * bar.SmallChange));
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            Graphics gr = e.Graphics;
            int off = bar?.Value ?? 0;
            var body = new Rectangle(0, g.BodyTop, g.W, g.BodyH);
            foreach (CBox b in g.Boxes)
            {
                // boxy těla se posouvají a ořezávají mezi nadpisem a zápatím
                bool inBody = ConsentLayout.InBody(g, b);
                var r = new Rectangle(b.X, b.Y - (inBody ? off : 0), b.W, b.H);
                // Clipping is set per box: body boxes are clipped to the body band and the rest
                // are unclipped, so scrolled text never draws over the heading or footer.
                if (inBody) gr.SetClip(body); else gr.ResetClip();
                if (b.Back >= 0) Fill(gr, b.Back, r);
                if (b.Border >= 0 && b.BorderW > 0)
                {
                    int w = b.BorderW;
                    // The border is drawn as four strips inside r, so it eats BorderW pixels of
                    // the box without growing it.
                    Fill(gr, b.Border, new Rectangle(r.X, r.Y, r.Width, w));
                    Fill(gr, b.Border, new Rectangle(r.X, r.Bottom - w, r.Width, w));
                    Fill(gr, b.Border, new Rectangle(r.X, r.Y, w, r.Height));
                    Fill(gr, b.Border, new Rectangle(r.Right - w, r.Y, w, r.Height));
                }
                if (!string.IsNullOrEmpty(b.Text) && b.Font != null)
                    TextRenderer.DrawText(gr, b.Text, FontOf(b.Font), r, Rgb(b.Fore), Flags);
            }
            gr.ResetClip();
        }

        static void Fill(Graphics gr, int rgb, Rectangle r) { using (var br = new SolidBrush(Rgb(rgb))) gr.FillRectangle(br, r); }
        /// <summary>
        /// Colours are 0xRRGGBB with alpha always 255; callers treat a negative value as no colour.
        /// </summary>
        static Color Rgb(int v) => Color.FromArgb((v >> 16) & 0xff, (v >> 8) & 0xff, v & 0xff);

        Font FontOf(CFont f)
        {
            // Fonts are cached by family, size and weight for the life of the form, and disposed
            // only in Dispose.
            string key = f.Family + "|" + f.Px + "|" + f.Bold;
            if (!fonts.TryGetValue(key, out Font font))
                fonts[key] = font = new Font(f.Family, f.Px, f.Bold ? FontStyle.Bold : FontStyle.Regular, GraphicsUnit.Pixel);
            return font;
        }

        protected override void Dispose(bool disposing)
        {
            // nejdřív tlačítka (base), teprve potom písma, která používají
            base.Dispose(disposing);
            if (disposing)
            {
                tick.Dispose();
                foreach (Font f in fonts.Values) f.Dispose();
                fonts.Clear();
            }
        }
    }
}

/*
 * Computes the consent window's size, position and every laid-out box from a ConsentView, a DPI
 * and a caller-supplied text measurer, with no drawing involved. For tries the rows of Variants in
 * order through Build. Build stacks the heading band, optional banners and text, the
 * connection-details block and the footer from top to bottom, adding CBox records to the
 * geometry's Boxes list and reporting whether the outer size fits the area. When no variant fits,
 * For rebuilds the last one with a narrower content width and turns it into a scrolling layout by
 * lifting the footer. CharW, Approx and LineH form an estimating measurer with the Measure
 * delegate's shape.
 */
using System;
using System.Runtime.InteropServices;

namespace TeltaRio
{
    /// <summary>
    /// The consent window's geometry, as pure arithmetic: no window, GDI or
    /// WebView2 involved.
    ///
    /// The variants step down the body size and proportions until the window
    /// fits the given client area. Only when nothing fits is the body confined
    /// between the heading and the answers, and read through a scroller, so
    /// the answers always stay on the window.
    /// </summary>
    internal static class ConsentLayout
    {
        /// <summary>
        /// Mono also selects the fixed advance in CharW and is the face Face gives Code rows.
        /// </summary>
        internal const string Sans = "Segoe UI";
        internal const string Mono = "Consolas";

        /// <summary>
        /// Colour values are copied into CBox Back, Border and Fore fields; the Box helper in Build
        /// also receives -1 as a border for the head band, line strip and accent.
        /// </summary>
        internal const int CHead = 0x0e1a2b;
        internal const int CHeadText = 0xffffff;
        internal const int CBody = 0xffffff;
        internal const int CText = 0x1b2430;
        internal const int CMuted = 0x4a5566;
        internal const int CBlockBack = 0xeaf2fb;
        internal const int CBlockBorder = 0x2b6cb0;
        internal const int CBlockLabel = 0x3a5270;
        internal const int CBlockValue = 0x0b3d91;
        internal const int CAlertBack = 0xfdecec;
        internal const int CAlertBorder = 0xc62828;
        internal const int CAlertText = 0x8e1b1b;
        internal const int CWarnText = 0x8a3b00;
        internal const int CScamBack = 0xfff4e5;
        internal const int CScamBorder = 0xe67e00;
        internal const int CScamText = 0x5c3300;
        internal const int CNoBack = 0x0f5bb5;
        internal const int CNoBorder = 0x0a3f80;
        internal const int CNoText = 0xffffff;
        internal const int CYesBack = 0xffffff;
        internal const int CYesBorder = 0x8a94a6;
        internal const int CYesText = 0x1b2430;
        internal const int CLine = 0xd5dbe3;

        /// <summary>Measures text wrapped at maxW in the given font.</summary>
        internal delegate (int Width, int Height) Measure(string text, CFont font, int maxW);

        /// <summary>
        /// W is the base client width before DPI scaling, Ff multiplies every font's point size,
        /// and Gf multiplies only the Dx spacings. Slim allows the Big and Code rows side by side
        /// and the human-only line beside the timer. For tries the rows top to bottom, so the first
        /// fit is the roomiest.
        /// </summary>
        static readonly (int W, double Ff, double Gf, bool Slim)[] Variants =
        {
            (560, 1.0, 1.0, false),
            (640, 1.0, 0.90, false),
            (720, 0.95, 0.80, false),
            (780, 0.92, 0.65, false),
            (780, 0.92, 0.55, true),
            (780, 0.90, 0.42, true),
            (780, 0.86, 0.36, true),
        };

        internal static ConsentGeom For(ConsentView v, double dpi, int areaX, int areaY, int areaW, int areaH, Measure m)
        {
            for (int i = 0; i < Variants.Length; i++)
            {
                var g = Build(v, dpi, areaX, areaY, areaW, areaH, m, i);
                if (g.Fits) return g;
            }
            // Last resort: the body lives between the heading and the footer
            // and scrolls; the footer climbs by the overflow.
            int reserve = (int)Math.Round(20 * Math.Max(1, dpi / 96.0));
            var last = Build(v, dpi, areaX, areaY, areaW, areaH, m, Variants.Length - 1, reserve);
            // Build adds both "head" and "line" on every call, so these lookups find a box.
            var headB = last.Boxes.Find(b => b.Id == "head");
            var lineB = last.Boxes.Find(b => b.Id == "line");
            int bodyTop = headB.Bottom;
            int footTop = lineB.Y;
            // extra is how far the client height exceeds the room left after caption and border.
            // At 96 dpi with areaH 700, the room is 700 − 31 − 8 = 661, so H 760 gives extra 99.
            int extra = last.H - (areaH - last.Caption - last.Border);
            // When nothing overflows vertically, last comes back unchanged with Fits still false,
            // for instance when the minimum width is too wide.
            if (extra > 0)
            {
                last.Scroll = true;
                last.BodyTop = bodyTop;
                last.ContentH = footTop - bodyTop;
                // ContentH is the full body height and BodyH the visible viewport, kept at least 1
                // even if extra swallows the body.
                last.BodyH = Math.Max(1, footTop - extra - bodyTop);
                // Every box at or below the separator, the line included, moves up and is flagged
                // Footer, which InBody excludes.
                foreach (var b in last.Boxes)
                    if (b.Y >= footTop) { b.Y -= extra; b.Footer = true; }
                // The buttons live outside Boxes, so they must be moved here as well.
                last.Yes.Y -= extra; last.No.Y -= extra;
                last.Yes.Footer = last.No.Footer = true;
                last.H = last.H - extra;
                last.OuterH = last.H + last.Caption + last.Border;
                // Fits now also requires a viewport of at least 80 scaled pixels. The geometry is
                // returned even when this fails, and only Y is re-centred because the width did
                // not change.
                last.Fits = last.OuterW <= areaW && last.OuterH <= areaH &&
                            last.BodyH >= (int)Math.Round(80 * Math.Max(1, dpi / 96.0));
                last.Y = areaY + Math.Max(0, (areaH - last.OuterH) / 2);
            }
            return last;
        }

        /// <summary>
        /// True only in a scrolling layout, and only for boxes that were not lifted into the footer
        /// and are not the heading band or its text.
        /// </summary>
        internal static bool InBody(ConsentGeom g, CBox b) =>
            g.Scroll && !b.Footer && b.Id != "head" && b.Id != "heading";

        internal static ConsentGeom Build(ConsentView v, double dpi, int areaX, int areaY, int areaW, int areaH, Measure m,
                                          int variant, int reserve = 0)
        {
            // k scales sizes and is clamped to 1..4, so layouts never shrink below 96-dpi
            // proportions. F uses the raw dpi, however, so fonts still can.
            double k = dpi / 96.0; if (k < 1) k = 1; if (k > 4) k = 4;
            var row = Variants[variant];
            int W0 = row.W; double ff = row.Ff, gf = row.Gf; bool slim = row.Slim;

            // D scales by k alone, while Dx also applies gf, so only paddings and gaps tighten
            // from one variant to the next.
            var g = new ConsentGeom { Scale = k, Variant = variant, Caption = D(31), Border = D(8) };
            // At 96 dpi with areaW 700, the cap is 700 − 16 − 8 = 676, so variant 0 keeps 560
            // while variant 2's 720 becomes 676. The D(360) floor can still exceed a tiny area,
            // and Fits then fails.
            int W = Math.Max(D(360), Math.Min(D(W0), areaW - 2 * g.Border - D(8)));
            var boxes = g.Boxes;
            int P = Math.Max(D(12), Dx(22));
            int inner = W - 2 * P;

            var head = Box("head", 0, 0, W, 0, CHead, -1);
            int pad = Math.Max(D(8), Dx(15));
            // The heading falls back to Title and then to an empty string. It is measured before
            // reserve is subtracted, so it spans the full width.
            var heading = Text("heading", P, pad, inner, v.Heading ?? v.Title ?? "", F(13, true), CHeadText);
            head.H = heading.Bottom + pad;

            inner -= reserve;
            // y is the running top of the next body element; each element sets it to its bottom
            // plus gap.
            int y = head.Bottom + Dx(16);
            int gap = Math.Max(D(5), Dx(12));

            if (!string.IsNullOrEmpty(v.Alert))
            {
                y = BannerBox("alert", y, v.Alert, F(10, true), CAlertText, CAlertBack, CAlertBorder,
                              Math.Max(1, D(2))) + gap;
            }
            if (!string.IsNullOrEmpty(v.Lead))
                y = Text("lead", P, y, inner, v.Lead, F(10, false), CText).Bottom + gap;

            // ---------- The connection-details block ----------
            var lf = F(10, false);
            int bp = Math.Max(2, D(2));
            int blockP = Math.Max(D(8), Dx(14));
            // The block's height is left at 0 and set once all of its rows are placed.
            var block = Box("block", P, y, inner, 0, CBlockBack, CBlockBorder, bp);
            int bx = P + blockP;
            int bwid = inner - 2 * blockP;
            int cy = y + blockP;
            var rows = v.Rows;
            // The label column is the widest label plus colon, capped at 45% of the block's inner
            // width.
            int lab = LabInner(false);
            int rowGap = Math.Max(D(3), Dx(6));
            // In the slim variants the Big row and the Code row share one
            // line, side by side, when each fits its half; the pair's height
            // is the taller side's and the shorter side is centred on it.
            int iBig = rows.FindIndex(r => r.S == ConsentRow.Big);
            int iCode = rows.FindIndex(r => r.S == ConsentRow.Code);
            bool sideBySide = false;
            if (slim && iBig >= 0 && iCode >= 0)
            {
                // The two halves are separated by D(16). RowNeed is a row's unwrapped
                // label-plus-value width, so pairing happens only when neither value would wrap.
                int halfW = (bwid - D(16)) / 2;
                sideBySide = RowNeed(rows[iBig]) <= halfW && RowNeed(rows[iCode]) <= halfW;
                if (sideBySide)
                {
                    int lrL = LabW(rows[iBig].L), lrC = LabW(rows[iCode].L);
                    int hL = RowH(iBig, rows[iBig], bx, halfW, lrL, cy);
                    int hC = RowH(iCode, rows[iCode], bx + halfW + D(16), bwid - halfW - D(16), lrC, cy);
                    int hh = Math.Max(hL, hC);
                    foreach (var b in boxes)
                    {
                        // This nudges the shorter row's label and value down by half the height
                        // difference. The trailing dot keeps "row1." from matching "row10.", and
                        // equal heights shift by 0.
                        if (b.Id.StartsWith("row" + (hL < hC ? iBig : iCode) + "."))
                            b.Y += Math.Abs(hL - hC) / 2;
                    }
                    cy += hh + rowGap;
                    // After pairing, the label column is sized from Plain rows only.
                    lab = LabInner(true);
                }
            }
            // A label too wide for a column puts every label above its value.
            bool longLab = false;
            foreach (var r in rows)
                if ((!sideBySide || r.S == ConsentRow.Plain) && LabW(r.L) > bwid * 35 / 100) longLab = true;
            for (int ri = 0; ri < rows.Count; ri++)
            {
                if (sideBySide && (ri == iBig || ri == iCode)) continue;
                if (longLab)
                {
                    var lb = Text("row" + ri + ".label", bx, cy, bwid, rows[ri].L + ":", lf, CBlockLabel);
                    cy = Text("row" + ri + ".value", bx, lb.Bottom, bwid, rows[ri].V, Face(rows[ri].S), CBlockValue).Bottom + rowGap;
                }
                else
                {
                    cy += RowH(ri, rows[ri], bx, bwid, lab, cy) + rowGap;
                }
            }
            if (!string.IsNullOrEmpty(v.BlockWarn))
                cy = Text("block.warn", bx, cy + Dx(2), bwid, v.BlockWarn, F(10, true), CWarnText).Bottom + rowGap;
            if (!string.IsNullOrEmpty(v.BlockNote))
                cy = Text("block.note", bx, cy + Dx(2), bwid, v.BlockNote, F(10, true), CText).Bottom + rowGap;
            // cy ends one rowGap past the last row; that gap is removed and the bottom padding
            // added, mirroring the blockP top padding.
            block.H = cy - y + blockP - rowGap;

            y = block.Bottom + gap;

            // ---------- The meaning, scam guidance, hint ----------
            if (!string.IsNullOrEmpty(v.Meaning))
                y = Text("meaning", P, y, inner, v.Meaning, F(10, false), CText).Bottom + gap;
            if (!string.IsNullOrEmpty(v.Scam))
                y = BannerBox("scam", y, v.Scam, F(10, true), CScamText, CScamBack, CScamBorder,
                              Math.Max(1, D(2)), Math.Max(3, D(6))) + gap;
            if (!string.IsNullOrEmpty(v.Hint))
                y = Text("hint", P, y, inner, v.Hint, F(9.5, false), CMuted).Bottom + gap;

            // ---------- The footer: [ countdown ]  [ Yes ] [ No ] ----------
            var line = Box("line", 0, y, W, Math.Max(1, D(1)), CLine, -1);
            // The footer content starts below the scaled separator plus its padding.
            int fTop = y + Math.Max(1, D(1)) + Math.Max(D(8), Dx(14));
            var bFont = F(10, true);
            // Both captions are measured unwrapped, so the buttons share one width: the longer
            // caption plus D(36), and at least D(96).
            int captionW = Math.Max(m(ConsentLogic.YesText, bFont, int.MaxValue / 4).Width,
                                m(ConsentLogic.NoText, bFont, int.MaxValue / 4).Width);
            int bw = Math.Max(D(96), captionW + D(36));
            int bh = Math.Max(D(32), m("Ag", bFont, int.MaxValue / 4).Height + D(14));
            // No sits at the right padding edge with Yes D(10) to its left; the countdown column
            // gets the rest minus D(16).
            int noX = W - P - bw;
            int yesX = noX - D(10) - bw;
            int cdW = yesX - D(16) - P;
            // The countdown box is sized from ConsentLogic.CountdownWidest rather than a live
            // value, so its height does not depend on what is shown.
            var cdB = Text("countdown", P, fTop, cdW, ConsentLogic.CountdownWidest, F(10, true), CText);
            int contentBot = cdB.Bottom;
            if (!string.IsNullOrEmpty(v.HumanOnly))
            {
                // In the slim variants this line sits right of the timer when
                // it fits; otherwise it goes beneath the timer.
                var hoF = F(9.5, false);
                int timerW = m(ConsentLogic.CountdownWidest, cdB.Font, int.MaxValue / 4).Width;
                int hoW = m(v.HumanOnly, hoF, int.MaxValue / 4).Width;
                // The timer box is narrowed to its text, and the human-only box is bottom-aligned
                // to it even if it wraps taller. contentBot then stays at the timer's bottom.
                if (slim && timerW + D(12) + hoW <= cdW)
                {
                    cdB.W = timerW;
                    var hoB = Text("humanonly", P + timerW + D(12), cdB.Y, cdW - timerW - D(12), v.HumanOnly, hoF, CMuted);
                    hoB.Y = cdB.Bottom - hoB.H;
                }
                else
                    contentBot = Text("humanonly", P, cdB.Bottom + D(3), cdW, v.HumanOnly, hoF, CMuted).Bottom;
            }
            // The footer is at least button height, and the buttons are centred vertically in it.
            int fH = Math.Max(bh, contentBot - fTop);
            int btnY = fTop + (fH - bh) / 2;

            g.Yes = new CBox
            {
                Id = "yes", X = yesX, Y = btnY, W = bw, H = bh, Text = ConsentLogic.YesText, Font = bFont,
                Back = CYesBack, Border = CYesBorder, BorderW = Math.Max(1, D(1)), Fore = CYesText,
            };
            g.No = new CBox
            {
                Id = "no", X = noX, Y = btnY, W = bw, H = bh, Text = ConsentLogic.NoText, Font = bFont,
                Back = CNoBack, Border = CNoBorder, BorderW = Math.Max(2, D(2)), Fore = CNoText,
            };
            g.Countdown = cdB;

            // Labels shorter than the buttons centre on them.
            int shift = (fH - (contentBot - fTop)) / 2;
            if (shift > 0)
                foreach (var b in boxes)
                    if (b.Id == "countdown" || b.Id == "humanonly") b.Y += shift;

            // ---------- Assemble ----------
            g.W = W;
            g.H = fTop + fH + Math.Max(D(10), Dx(16));
            g.OuterW = W + 2 * g.Border;
            g.OuterH = g.H + g.Caption + g.Border;
            // X and Y centre the outer window in the area, clamped to the area's origin when the
            // window is larger.
            g.Fits = g.OuterW <= areaW && g.OuterH <= areaH;
            g.X = areaX + Math.Max(0, (areaW - g.OuterW) / 2);
            g.Y = areaY + Math.Max(0, (areaH - g.OuterH) / 2);
            return g;

            // The local helpers share this call's k, gf, ff, P, inner, rows and boxes. BannerBox
            // reads inner as it is when called, after reserve is subtracted.
            int D(double x) => (int)Math.Round(x * k);
            int Dx(double x) => (int)Math.Round(x * k * gf);
            // Pixel size is pt × ff × dpi / 72, at least 1. At 10 pt, 96 dpi and ff 1.0 this is
            // 13.33, giving 13 px.
            CFont F(double pt, bool bold, string fam = Sans) =>
                new CFont { Family = fam, Px = Math.Max(1, (int)Math.Round(pt * ff * dpi / 72.0)), Bold = bold };
            // Only the height comes from the measurer; the box keeps the given width w.
            CBox Text(string id, int x, int yy, int w, string t, CFont f, int color)
            {
                int th = m(t, f, w).Height;
                var b = new CBox { Id = id, X = x, Y = yy, W = w, H = th, Text = t, Font = f, Fore = color };
                boxes.Add(b); return b;
            }
            CBox Box(string id, int x, int yy, int w, int h, int back, int border, int borderW = 0)
            {
                var b = new CBox { Id = id, X = x, Y = yy, W = w, H = h, Back = back, Border = border, BorderW = borderW };
                boxes.Add(b); return b;
            }
            int BannerBox(string id, int yy, string t, CFont f, int fore, int back, int border, int borderW, int accent = 0)
            {
                // A tinted banner box; with an accent, a solid strip on its
                // left edge.
                int padb = Math.Max(D(6), Dx(11));
                // The tinted box spans the content width. The optional accent strip uses the
                // border colour, and the text is inset by padb plus the accent width.
                var a = Box(id, P, yy, inner, 0, back, border, borderW);
                var ac = accent > 0 ? Box(id + ".accent", P, yy, accent, 0, border, -1) : null;
                var txt = Text(id + ".text", P + padb + accent, yy + padb, inner - 2 * padb - accent, t, f, fore);
                a.H = txt.H + 2 * padb;
                if (ac != null) ac.H = a.H;
                return a.Bottom;
            }
            // This is the unwrapped width of the label with its colon, plus D(4).
            int LabW(string label) => m(label + ":", lf, int.MaxValue / 4).Width + D(4);
            int LabInner(bool skipSide)
            {
                int w = 0;
                foreach (var r in rows)
                    if (!skipSide || r.S == ConsentRow.Plain) w = Math.Max(w, LabW(r.L));
                return Math.Min(w, bwid * 45 / 100);
            }
            CFont Face(ConsentRow st)
            {
                switch (st)
                {
                    case ConsentRow.Code: return F(15, true, Mono);
                    case ConsentRow.Big: return F(20, true);
                    default: return F(10.5, true);
                }
            }
            // The label and value are placed side by side with the value after the label column
            // plus D(12). The shorter of the two is centred vertically, and the row height is
            // returned.
            int RowH(int ri, (string L, string V, ConsentRow S) r, int x, int w, int lw, int top)
            {
                var vf = Face(r.S);
                int valX = x + lw + D(12);
                int valW = x + w - valX;
                int lh = m(r.L + ":", lf, lw).Height;
                int vh = m(r.V, vf, valW).Height;
                int hh = Math.Max(lh, vh);
                Text("row" + ri + ".label", x, top + (hh - lh) / 2, lw, r.L + ":", lf, CBlockLabel);
                Text("row" + ri + ".value", valX, top + (hh - vh) / 2, valW, r.V, vf, CBlockValue);
                return hh;
            }
            int RowNeed((string L, string V, ConsentRow S) r) =>
                LabW(r.L) + D(12) + m(r.V, Face(r.S), int.MaxValue / 4).Width + D(4);
        }

        /// <summary>Approximate glyph advance in pixels for a character in
        /// the given font.</summary>
        internal static double CharW(char c, CFont f)
        {
            // Widths are fractions of the pixel size, plus a 3% margin and an 8% bold allowance
            // except for Mono. For example, 'm' at 13 px regular is 0.833 × 13 × 1.03 ≈ 11.15.
            double w;
            if (f.Family == Mono) w = 0.55;
            else if (" iljtfrI.,:;'!|()[]-".IndexOf(c) >= 0) w = c == ' ' ? 0.278 : c == 'r' || c == '(' || c == ')' || c == '-' ? 0.333 : 0.25;
            else if ("mwMW@".IndexOf(c) >= 0) w = c == '@' ? 1.015 : c == 'm' || c == 'M' ? 0.833 : 0.944;
            else if (char.IsUpper(c)) w = 0.7;
            else if (char.IsDigit(c)) w = 0.556;
            else w = c == '→' ? 1.0 : c == '–' ? 0.556 : c == '…' ? 1.0 : 0.54;
            if (f.Bold && f.Family != Mono) w *= 1.08; // conservative
            return w * f.Px * 1.03;
        }

        /// <summary>Word-wraps the text at maxW and returns the size of what
        /// it prints.</summary>
        internal static (int W, int H) Approx(string text, CFont f, int maxW)
        {
            // Text is split into paragraphs on '\n' and into words on ' '. Words wrap greedily
            // with one space advance between them. Empty text reports width 0 and one line height.
            double Wd(string w)
            {
                double a = 0;
                foreach (char c in w) a += CharW(c, f);
                return a;
            }
            int lh = LineH(f);
            if (string.IsNullOrEmpty(text)) return (0, lh);
            double gap = CharW(' ', f);
            double maxLine = 0;
            int lines = 0;
            foreach (string para in text.Split('\n'))
            {
                double line = 0;
                bool fresh = true;
                foreach (string word in para.Split(' '))
                {
                    double ww = Wd(word);
                    // A word wider than maxW first ends any open line and is then broken between
                    // characters. Its last chunk stays open as the current line.
                    if (ww > maxW)
                    {
                        if (!fresh) { lines++; maxLine = Math.Max(maxLine, line); line = 0; fresh = true; }
                        double chunkW = 0;
                        foreach (char c in word)
                        {
                            double cw = CharW(c, f);
                            // A break happens only after a non-empty chunk, so a single character
                            // wider than maxW still takes a line on its own.
                            if (chunkW + cw > maxW && chunkW > 0) { lines++; maxLine = Math.Max(maxLine, chunkW); chunkW = 0; }
                            chunkW += cw;
                        }
                        line = chunkW; fresh = false;
                        continue;
                    }
                    double next = fresh ? ww : line + gap + ww;
                    if (next > maxW && !fresh) { lines++; maxLine = Math.Max(maxLine, line); line = ww; }
                    else line = next;
                    fresh = false;
                }
                // Every paragraph counts at least one line, including empty ones between
                // consecutive newlines.
                lines++;
                maxLine = Math.Max(maxLine, line);
            }
            return ((int)Math.Ceiling(maxLine), lines * lh);
        }

        /// <summary>
        /// Line height is 1.34 × pixel size, rounded up: 13 px gives 17.42, so 18.
        /// </summary>
        internal static int LineH(CFont f) => (int)Math.Ceiling(f.Px * 1.34);
    }
}

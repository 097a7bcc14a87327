using System;
using System.Linq;

namespace TeltaRio
{
    /// <summary>
    /// Sbalení pruhu do záložky. Po zobrazení pruhu a při novém upozornění (AI asistent, vypnutá
    /// myš a klávesnice) jde pruh chvíli jen rozbalit; při vypnutém vstupu sbalit nejde vůbec.
    /// </summary>
    internal sealed class BannerFold
    {
        internal static readonly TimeSpan Notice = TimeSpan.FromSeconds(10);

        DateTime lockUntil;
        bool ai, blocked;

        internal BannerFold(DateTime now) { lockUntil = now + Notice; }

        internal bool Collapsed { get; private set; }

        internal static string ArrowName => Tr.T("banner.arrow");
        internal static string TabName => Tr.T("banner.tab.name");
        internal static string ArrowLockedTip => Tr.T("banner.arrow.locked");
        internal static string ArrowBlockedTip => Tr.T("banner.arrow.blocked");

        internal static string TabText(bool ai, bool blocked) => Tr.T(blocked ? "banner.tab.blocked" : ai ? "banner.tab.ai" : "banner.tab");

        internal bool Locked(DateTime now) => now < lockUntil;

        /// <summary>Vrací true, když se pruh sám rozbalil (nové AI, vypnutý vstup).</summary>
        internal bool Observe(bool ai, bool blocked, DateTime now)
        {
            bool fresh = (ai && !this.ai) || (blocked && !this.blocked);
            this.ai = ai; this.blocked = blocked;
            if (fresh) lockUntil = now + Notice;
            if (!Collapsed || !(fresh || blocked)) return false;
            Collapsed = false;
            return true;
        }

        /// <summary>Rozbalit jde vždy; sbalit ne, dokud je pruh zamčený nebo je vstup vypnutý.</summary>
        internal bool Toggle(DateTime now, bool blocked)
        {
            if (Collapsed) { Collapsed = false; return true; }
            if (blocked || Locked(now)) return false;
            Collapsed = true;
            return true;
        }

        /// <summary>Okno pruhu zavře jen program sám, vypnutí Windows nebo konec aplikace.</summary>
        internal static bool CanClose(bool allowClose, bool systemExit) => allowClose || systemExit;
    }

    /// <summary>
    /// Rozměry pruhu nahoře uprostřed pracovní plochy: [šipka][text…][Ukončit][Nahlásit],
    /// pod ním volitelně řádek o AI; sbalený pruh je záložka nahoře uprostřed.
    /// </summary>
    internal sealed class BannerGeom
    {
        internal int X, Y, W, H, HAi, BtnTop, BtnH, ArrowLeft, ArrowW, LabelLeft, LabelTop, LabelW, LabelH,
            EndLeft, EndW, RepLeft, RepW, Line2Top, Line2W, Line2H, TabX, TabY, TabW, TabH, Icon;

        /// <summary>endW, repW a tabW jsou šířky textů tlačítek a záložky v pixelech.</summary>
        internal static BannerGeom For(int left, int top, int width, double scale, int endW, int repW, int tabW)
        {
            double k = scale < 1 ? 1 : scale > 4 ? 4 : scale;
            int D(double x) => (int)Math.Round(x * k);
            int pad = D(8), gap = D(6);
            var g = new BannerGeom { H = D(44), BtnH = D(30), ArrowLeft = pad, ArrowW = D(30), LabelH = D(24), Line2H = D(20), Icon = D(16) };
            g.BtnTop = (g.H - g.BtnH) / 2;
            g.LabelTop = (g.H - g.LabelH) / 2;
            g.LabelLeft = g.ArrowLeft + g.ArrowW + gap;
            g.EndW = endW + D(24);
            g.RepW = repW + D(24);
            // text dostane aspoň 280 px; širší plocha ne víc než 760, užší celou šířku
            g.W = Math.Min(width, Math.Max(D(760), g.LabelLeft + D(280) + gap + g.EndW + gap + g.RepW + pad));
            // na úzké ploše se tlačítka zúží, aby zůstala na pruhu
            int room = g.W - g.LabelLeft - 2 * gap - pad;
            if (g.EndW + g.RepW > room && g.EndW + g.RepW > 0)
            {
                int sum = g.EndW + g.RepW;
                g.EndW = Math.Max(0, room) * g.EndW / sum;
                g.RepW = Math.Max(0, room) - g.EndW;
            }
            g.RepLeft = g.W - pad - g.RepW;
            g.EndLeft = g.RepLeft - gap - g.EndW;
            g.LabelW = Math.Max(0, g.EndLeft - gap - g.LabelLeft);
            g.Line2Top = g.H - D(4);
            g.Line2W = Math.Max(0, g.W - g.LabelLeft - pad);
            g.HAi = g.Line2Top + g.Line2H + D(6);
            g.X = left + (width - g.W) / 2;
            g.Y = top;
            g.TabW = Math.Min(width, tabW + g.Icon + Math.Max(2, g.Icon / 3) + D(16));
            g.TabH = D(26);
            g.TabX = left + (width - g.TabW) / 2;
            g.TabY = top;
            return g;
        }
    }

    /// <summary>Texty pruhu o tom, kdo a přes co počítač ovládá.</summary>
    internal static class AiNotice
    {
        internal static string Second => Tr.T("ai.second");

        internal static string Line(string ai, bool blocked, string who) =>
            ai != null ? Tr.F(blocked ? "ai.line.ai.blocked" : "ai.line.ai", ai, who) : Tr.F(blocked ? "ai.line.blocked" : "ai.line", who);

        /// <summary>
        /// Jméno AI klienta bez řídicích a formátovacích znaků (např. obracení směru textu),
        /// mezery sloučené, nejvýš 40 znaků; prázdné = výchozí jméno.
        /// </summary>
        internal static string CleanName(string name)
        {
            string s = new string((name ?? "").Select(c => char.IsControl(c) || char.IsWhiteSpace(c) ? ' ' : c)
                .Where(c => char.GetUnicodeCategory(c) != System.Globalization.UnicodeCategory.Format).ToArray());
            s = string.Join(" ", s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
            if (s.Length > 40) s = s.Substring(0, 40).TrimEnd();
            return s.Length == 0 ? Tr.T("ai.name.default") : s;
        }
    }
}

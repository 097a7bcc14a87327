using System.Collections.Generic;

namespace TeltaRio
{
    /// <summary>Písmo boxu v souhlasovém dialogu: rodina, velikost v pixelech, tučné.</summary>
    internal sealed class CFont
    {
        internal string Family;
        internal int Px;
        internal bool Bold;
    }

    /// <summary>
    /// Jeden obdélník dialogu: podklad, rámeček a/nebo text. Barvy jsou 0xRRGGBB, -1 = nic.
    /// Třída, ne struktura: ConsentLayout boxy posouvá v seznamu na místě.
    /// </summary>
    internal sealed class CBox
    {
        internal string Id, Text;
        internal int X, Y, W, H;
        internal int Bottom => Y + H;
        internal CFont Font;
        internal int Fore, Back = -1, Border = -1, BorderW;
        // box patří k zápatí (odpočet, tlačítka), které se při posouvání těla neposouvá
        internal bool Footer;
    }

    /// <summary>Výsledek ConsentLayout: rozměry okna, jeho místo na ploše a všechny boxy.</summary>
    internal sealed class ConsentGeom
    {
        internal double Scale;
        internal int Variant, Caption, Border, W, H, OuterW, OuterH, X, Y;
        // posuvné tělo: Scroll zapnuto, tělo začíná na BodyTop, obsah má ContentH, vidět je BodyH
        internal bool Scroll;
        internal int BodyTop, ContentH, BodyH;
        internal bool Fits;
        internal List<CBox> Boxes = new List<CBox>();
        // Ano a Ne nejsou v Boxes, dialog z nich dělá tlačítka
        internal CBox Yes, No, Countdown;
    }
}

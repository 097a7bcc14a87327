using System.Collections.Generic;

namespace TeltaRio
{
    /// <summary>
    /// Styl radku v souhlasovem dialogu: bezny radek, kod (neproporcionalni pismo), velky text.
    /// </summary>
    internal enum ConsentRow { Plain, Code, Big }

    /// <summary>
    /// Obsah souhlasoveho dialogu; rozmisteni pocita ConsentLayout.
    /// </summary>
    internal sealed class ConsentView
    {
        internal string Title, Heading, Alert, Lead, BlockWarn, BlockNote, Meaning, Scam, Hint, HumanOnly;
        internal List<(string L, string V, ConsentRow S)> Rows = new List<(string L, string V, ConsentRow S)>();
    }
}

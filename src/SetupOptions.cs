namespace TeltaRio
{
    /// <summary>
    /// Volby instalace: průvodce je ukáže a přepíše, tichá instalace bere výchozí.
    /// Služba se instaluje vždy (tichá instalace ji vypne jen /noservice).
    /// </summary>
    internal sealed class SetupOptions
    {
        internal bool Desktop = true, StartMenu = true, Autostart = true;
        internal bool RunOnly, Launch;
        internal bool Service = true;
    }
}

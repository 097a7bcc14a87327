/*
 * Chooses the message shown when pausing cannot be set. Services older than PauseSince get an
 * old-service text with their three-part version, and all others a general failure. The tray flag
 * selects the tray variants.
 */
using System;

namespace TeltaRio
{
    /// <summary>
    /// Text hlasky, kdyz pozastaveni nejde nastavit.
    /// </summary>
    internal static class QuitText
    {
        internal static readonly Version PauseSince = new Version(0, 7, 27, 0);

        internal static bool OldService(Version svc) =>
            svc != null && SetupGate.Norm(svc) < PauseSince;

        internal static string PauseFailed(Version svc, bool tray)
        {
            if (OldService(svc))
                return Tr.F(tray ? "host.quit.old.tray" : "host.quit.old",
                    SetupGate.Norm(svc).ToString(3));
            return Tr.T(tray ? "host.quit.fail.tray" : "host.quit.fail");
        }
    }
}

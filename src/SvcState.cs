/*
 * Classifies the state of the TeltaRioHost service from three observations and turns states and
 * exceptions into text. Decide maps the observations to a Kind. Stuck and StuckCode pick out the
 * two kinds, and their Win32 codes, that remain until Windows restarts. Win32Of and ExcText dig
 * the native error code out of wrapped exceptions, and SvcStuckException carries such a code.
 */
using System;
using System.ComponentModel;
using System.Globalization;

namespace TeltaRio
{
    // Rozlišení stavu služby: vedle "není nainstalována" i služba označená ke smazání
    // (Win32 1072) a služba bez klíče v registru (Win32 2). Čisté jádro bez Win32.
    internal static class SvcState
    {
        internal const int ErrFileNotFound = 2;
        internal const int ErrMarkedForDelete = 1072;
        internal const int ErrServiceExists = 1073;
        internal const int ErrServiceMissing = 1060;

        internal enum Kind
        {
            Ok,
            NotInstalled,
            MarkedForDelete,
            KeyMissing,
        }

        internal static Kind Decide(bool inScm, bool? keyExists, bool deleteFlag)
        {
            // The checks are ordered. A present key with the delete flag wins even if the service
            // is no longer listed, absence from the service manager comes next, and an unknown key
            // state (null) counts as present. Example: inScm true with keyExists false gives
            // KeyMissing; inScm false with keyExists null gives NotInstalled.
            if (keyExists == true && deleteFlag) return Kind.MarkedForDelete;
            if (!inScm) return Kind.NotInstalled;
            if (keyExists == false) return Kind.KeyMissing;
            return Kind.Ok;
        }

        // Dvě "zaseknuté" formy, které vyžadují restart Windows.
        internal static bool Stuck(Kind k)
        {
            return k == Kind.MarkedForDelete || k == Kind.KeyMissing;
        }

        internal static bool StuckCode(int win32)
        {
            // Matches the same two cases as Stuck, by the Win32 codes 1072 and 2.
            return win32 == ErrMarkedForDelete || win32 == ErrFileNotFound;
        }

        internal static string Describe(Kind k)
        {
            switch (k)
            {
                case Kind.MarkedForDelete:
                    return "sluzba TeltaRioHost je oznacena ke smazani (DeleteFlag=1, Win32 1072)" +
                        " - zmizi az po restartu Windows";
                case Kind.KeyMissing:
                    return "sluzba TeltaRioHost je ve spravci sluzeb, ale jeji klic " +
                        "HKLM\\SYSTEM\\CurrentControlSet\\Services\\TeltaRioHost chybi (Win32 2)" +
                        " - pomuze jen restart Windows";
                case Kind.NotInstalled:
                    return "sluzba neni nainstalovana";
                default:
                    return "sluzba v poradku";
            }
        }

        internal static string RestartText { get { return Tr.T("svc.restart"); } }

        // Hluboký InnerException, Win32 chyba ServiceController bývá zabalená.
        internal static int? Win32Of(Exception e)
        {
            // Walks the InnerException chain from the outer exception and returns the first
            // Win32Exception's code, or null if there is none.
            for (Exception x = e; x != null; x = x.InnerException)
            {
                Win32Exception w = x as Win32Exception;
                if (w != null) return w.NativeErrorCode;
            }
            return null;
        }

        internal static string ExcText(Exception e)
        {
            if (e == null) return "";
            string core = e.Message;
            // The inner message is appended only when it differs. "(Win32 -)" marks a chain
            // without a Win32 code; otherwise the text ends like "(Win32 1060)".
            if (e.InnerException != null && e.InnerException.Message != e.Message)
                core = core + " / " + e.InnerException.Message;
            int? w = Win32Of(e);
            return core + " (Win32 " + (w == null ? "-" : w.Value.ToString(CultureInfo.InvariantCulture)) + ")";
        }
    }

    internal sealed class SvcStuckException : Exception
    {
        internal readonly int Win32;
        internal SvcStuckException(string why, int win32) : base(why) { Win32 = win32; }
    }
}

/*
 * Timing and decisions for installing a service update around active sessions. A session mark
 * holds Unix seconds as text, and SessionActive treats a recent mark as a running session. Decide
 * defers the install while a session is active. RestartArgs builds a cmd.exe line that starts the
 * service twice, after delays.
 */
using System;
using System.Text;

namespace TeltaRio
{
    internal static class SvcUpdate
    {
        internal static int PanelWebMs(bool pending)
        {
            // 60 s while something is pending, one hour otherwise.
            return pending ? 60000 : 3600000;
        }

        internal const string MarkName = "session.mark";
        internal static readonly TimeSpan MarkEvery = TimeSpan.FromSeconds(30);

        internal static readonly TimeSpan MarkFresh = TimeSpan.FromSeconds(120);
        internal static readonly TimeSpan RetryDeferred = TimeSpan.FromMinutes(1);
        internal static readonly TimeSpan InstallStartWait = TimeSpan.FromSeconds(60);

        private static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        internal static byte[] Mark(DateTime utcNow)
        {
            return Encoding.UTF8.GetBytes(((long)(utcNow - Epoch).TotalSeconds).ToString(global::System.Globalization.CultureInfo.InvariantCulture));
        }

        // Prázdná / neplatná / stará značka => false.
        internal static bool SessionActive(byte[] mark, DateTime utcNow)
        {
            if (mark == null || mark.Length == 0 || mark.Length > 32) return false;
            long ts;
            if (!long.TryParse(Encoding.UTF8.GetString(mark).Trim(),
                global::System.Globalization.NumberStyles.Integer,
                global::System.Globalization.CultureInfo.InvariantCulture, out ts)) return false;
            DateTime when = Epoch.AddSeconds(ts);
            // Accepts marks up to 5 minutes in the future, allowing for clock differences, and no
            // older than MarkFresh. A mark 100 s old counts as active; one 130 s old does not.
            return when <= utcNow.AddMinutes(5) && utcNow - when <= MarkFresh;
        }

        internal enum Act { Install, Defer }

        internal static Act Decide(bool sessionActive)
        {
            return sessionActive ? Act.Defer : Act.Install;
        }

        // Argumenty pro cmd.exe: dvakrát "sc start" s odstupem. Null při nevhodném vstupu.
        internal static string RestartArgs(string systemDir, string serviceName)
        {
            if (string.IsNullOrEmpty(systemDir) || systemDir.IndexOf('"') >= 0 || string.IsNullOrEmpty(serviceName)) return null;
            foreach (char ch in serviceName) if (!char.IsLetterOrDigit(ch)) return null;
            string s = systemDir.TrimEnd('\\');
            string ping = "\"" + s + "\\ping.exe\" 127.0.0.1 -n ";
            string sc = "\"" + s + "\\sc.exe\" start " + serviceName;
            // ping with -n 3 and -n 31 waits about 2 and 30 seconds. Rejecting quotes in
            // systemDir, and anything but letters and digits in serviceName, keeps both inside the
            // quoted command.
            return "/d /s /c \"" + ping + "3 >nul & " + sc + " >nul & " + ping + "31 >nul & " + sc + " >nul\"";
        }
    }
}

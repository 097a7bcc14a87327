using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using TeltaRio;
using Xunit;

public class TrustSelfTestTests
{
    // The self-test's groups that need no signing key (ECDSA is absent under Mono, so Run stops
    // before them), each run as Body runs it, through the self-test's own Check and counters.
    [Fact]
    public void KeylessGroupsPassTheirChecks()
    {
        const BindingFlags Own = BindingFlags.NonPublic | BindingFlags.Static;
        Type t = typeof(TrustSelfTest);
        var lines = new List<string>();
        // Check output goes into lines, and the static counters are zeroed, because earlier runs
        // in the process would leave them set.
        t.GetField("say", Own).SetValue(null, (Action<string>)lines.Add);
        t.GetField("fails", Own).SetValue(null, 0);
        t.GetField("passes", Own).SetValue(null, 0);
        string dir = Path.Combine(Path.GetTempPath(), "teltario-trust-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Tr.Set("cs", false);
        try
        {
            t.GetMethod("SessionTests", Own).Invoke(null, new object[] { dir, "123456789" });
            t.GetMethod("ConsentTests", Own).Invoke(null, null);
            t.GetMethod("ResumeKeyTests", Own).Invoke(null, new object[] { dir, "123456789" });
            t.GetMethod("InstallHardeningTests", Own).Invoke(null, null);
            t.GetMethod("FirewallTests", Own).Invoke(null, null);
            t.GetMethod("PauseTests", Own).Invoke(null, new object[] { dir });
            t.GetMethod("AiTests", Own).Invoke(null, null);
        }
        finally { Directory.Delete(dir, true); }
        // The count of output lines is the message if too few checks ran.
        Assert.True((int)t.GetField("passes", Own).GetValue(null) > 50, lines.Count + " checks");
        // Failed checks are the lines starting with "CHYBA "; they become the failure message.
        Assert.True((int)t.GetField("fails", Own).GetValue(null) == 0, string.Join("\n", lines.Where(l => l.StartsWith("CHYBA "))));
    }
}

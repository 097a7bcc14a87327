using System.Collections.Generic;
using System.Linq;
using TeltaRio;
using Xunit;

public class TrustSelfTestTests
{
    [Fact]
    public void SelfTestPassesItsOpeningChecksAndEndsWithTheSummary()
    {
        var lines = new List<string>();
        int rc = TrustSelfTest.Run(lines.Add);
        // Pod Mono chybí ECDSA: Body skončí u prvního podpisového klíče jednou chybou.
        Assert.Equal("OK    řetězec tk-v1", lines[0]);
        Assert.All(lines.Take(8), l => Assert.StartsWith("OK    ", l));
        int ok = lines.Count(l => l.StartsWith("OK    ")), bad = lines.Count(l => l.StartsWith("CHYBA "));
        Assert.Equal("--- " + ok + " v pořádku, " + bad + " chyb", lines.Last());
        Assert.Equal(bad == 0 ? 0 : 1, rc);
    }
}

using System.Collections.Generic;
using TeltaRio;
using Xunit;

public class CanonTests
{
    [Fact]
    public void CanonicalTextRefusesFieldsThatWouldShiftItsBoundaries()
    {
        // The text is a fixed prefix and the fields joined by '|'. A field holding '|' or a
        // newline makes the result null, and so does a null field.
        Assert.Equal("teltario-sess-v1|s1|d|p|42", Canon.Sess("s1", "d", "p", "42"));
        Assert.Null(Canon.Sess("s|1", "d", "p", "42"));
        Assert.Null(Canon.Tk("42", "p256:x", "a\nb", "1", "s"));
        Assert.Null(Canon.Grant("d", "k", "t", null, "r", "1", "s"));
        // An id must be a non-negative whole number, whether it arrives as text or as a double.
        Assert.Null(Canon.Id("-5"));
        Assert.Null(Canon.Id(1.5));
        Assert.Equal("7", Canon.Str(new Dictionary<string, object> { ["acct"] = 7L }, "acct"));
    }
}

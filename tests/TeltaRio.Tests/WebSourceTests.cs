using System;
using System.IO;
using TeltaRio;
using Xunit;

public class WebSourceTests
{
    [Fact]
    public void OnlyThePanelPageCountsAsOurs()
    {
        // The folder need not exist; only the file URL is compared.
        string dir = Path.Combine(Path.GetTempPath(), "tr-web");
        string page = Path.Combine(dir, "index.html");
        string url = new Uri(page).AbsoluteUri;
        // A query string on our page is allowed.
        Assert.True(WebSource.IsOurPage(url + "?pcname=PC&lang=cs", page));
        Assert.True(WebSource.IsOurPage(url, page));
        Assert.False(WebSource.IsOurPage(new Uri(Path.Combine(dir, "other.html")).AbsoluteUri, page));
        // Our URL inside another site's query does not count.
        Assert.False(WebSource.IsOurPage("https://evil.example/?u=" + url, page));
        Assert.False(WebSource.IsOurPage(null, page));
        // Log lines keep the address but not what its query carries.
        Assert.DoesNotContain("secret", WebSource.Safe("https://evil.example/cb?handle=secret"));
    }
}

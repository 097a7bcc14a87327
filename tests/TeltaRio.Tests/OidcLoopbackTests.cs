using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using TeltaRio;
using Xunit;

public class OidcLoopbackTests
{
    [Fact]
    public async Task LoopbackHandsOverTheHandleOnlyForItsOwnState()
    {
        var lb = new OidcLoopback();
        var got = new TaskCompletionSource<(string, string)>();
        lb.Done += (h, e) => got.TrySetResult((h, e));
        lb.Start();
        using (var http = new HttpClient())
        {
            var ret = new Uri(lb.ReturnUrl);
            Assert.Equal("127.0.0.1", ret.Host);
            // A path of 32 zeros isn't this listener's own state. It gets 404 and Done doesn't
            // fire.
            var wrong = await http.GetAsync(new Uri(ret, "/" + new string('0', 32) + "?handle=evil"));
            Assert.Equal(HttpStatusCode.NotFound, wrong.StatusCode);
            Assert.False(got.Task.IsCompleted);
            var ok = await http.GetAsync(lb.ReturnUrl + "?handle=h123");
            Assert.Equal(HttpStatusCode.OK, ok.StatusCode);
            Assert.Same(got.Task, await Task.WhenAny(got.Task, Task.Delay(5000)));
            Assert.Equal(("h123", (string)null), await got.Task);

            var cancelled = new OidcLoopback();
            bool fired = false;
            cancelled.Done += (h, e) => fired = true;
            cancelled.Start();
            cancelled.Cancel();
            // After Cancel the listener no longer answers, and Done never fires.
            await Assert.ThrowsAnyAsync<Exception>(() => http.GetAsync(cancelled.ReturnUrl + "?handle=x"));
            Assert.False(fired);
        }
    }

    [Fact]
    public void BrowserOpensOnlyTheBrokersOwnAddresses()
    {
        Assert.True(OidcLoopback.IsBrokerGoUrl(TestBroker.Prod + "/go/oidc?ret=x"));
        // Only https to the broker's exact host passes. Plain http, a longer host, user info and
        // file URLs are refused.
        Assert.False(OidcLoopback.IsBrokerGoUrl("http://remote.pelrolia.cz/go/x"));
        Assert.False(OidcLoopback.IsBrokerGoUrl("https://remote.pelrolia.cz.evil.example/go/x"));
        Assert.False(OidcLoopback.IsBrokerGoUrl("https://user@remote.pelrolia.cz/go/x"));
        Assert.False(OidcLoopback.IsBrokerGoUrl("file:///C:/Windows/System32/calc.exe"));
    }
}

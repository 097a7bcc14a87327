using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;

namespace TeltaRio
{
    /// <summary>
    /// Prihlaseni v prohlizeci uzivatele: stranka dostane ReturnUrl (http://127.0.0.1:port/&lt;nahodny stav&gt;),
    /// broker po prihlaseni vrati prohlizec na ni s ?handle=… nebo ?error=…. Pozadavek na jinou cestu
    /// (jiny stav) se odmitne a ceka se dal; Done prijde jednou, Cancel ho uz nevyvola.
    /// </summary>
    internal sealed class OidcLoopback
    {
        readonly TcpListener tcp;
        readonly string state;
        int over;

        internal event Action<string, string> Done;
        internal string ReturnUrl { get; }

        internal OidcLoopback()
        {
            // Port 0 lets the OS choose a free port. Only loopback is bound, so other machines
            // cannot connect.
            tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            // The path is 16 random bytes as 32 lowercase hex characters, and a request must match
            // it exactly.
            state = BitConverter.ToString(HostCrypto.Random(16)).Replace("-", "").ToLowerInvariant();
            ReturnUrl = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port + "/" + state;
        }

        /// <summary>Jen https adresa samotneho brokeru (bez uzivatele v adrese a jineho portu).</summary>
        internal static bool IsBrokerGoUrl(string url)
        {
            if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out Uri u)) return false;
            var broker = new Uri(TestBroker.Prod);
            return u.Scheme == Uri.UriSchemeHttps && u.UserInfo.Length == 0 && u.IsDefaultPort
                && string.Equals(u.Host, broker.Host, StringComparison.OrdinalIgnoreCase);
        }

        internal void Start() => Task.Run(Loop);

        internal void Cancel()
        {
            // Setting over first makes a concurrent Answer lose its Exchange, so Done is not
            // raised after Cancel.
            Interlocked.Exchange(ref over, 1);
            try { tcp.Stop(); } catch { }
        }

        async Task Loop()
        {
            while (Volatile.Read(ref over) == 0)
            {
                TcpClient c;
                // Accepting throws once the listener is stopped, which ends the loop.
                try { c = await tcp.AcceptTcpClientAsync(); }
                catch { return; }
                using (c)
                    try { if (await Answer(c.GetStream())) return; }
                    catch { }
            }
        }

        // true = vysledek prihlaseni predan
        async Task<bool> Answer(NetworkStream s)
        {
            string head = await Head(s);
            string[] req = head?.Split(' ');
            if (req == null || req.Length < 3 || req[0] != "GET") { await Reply(s, "400 Bad Request", ""); return false; }
            string target = req[1];
            int q = target.IndexOf('?');
            if ((q < 0 ? target : target.Substring(0, q)) != "/" + state) { await Reply(s, "404 Not Found", ""); return false; }
            var query = HttpUtility.ParseQueryString(q < 0 ? "" : target.Substring(q + 1));
            string handle = query["handle"], err = query["error"];
            if (string.IsNullOrEmpty(handle) && string.IsNullOrEmpty(err)) { await Reply(s, "400 Bad Request", ""); return false; }
            // Only one request can win; a later valid one, or one after Cancel, is closed without
            // a reply.
            if (Interlocked.Exchange(ref over, 1) != 0) return true;
            try { tcp.Stop(); } catch { }
            await Reply(s, "200 OK", "<!doctype html><meta charset=\"utf-8\"><title>NS Remote</title><p>"
                + WebUtility.HtmlEncode(Tr.T("oidc.done")) + "</p>");
            // handle takes precedence; when both are present, the error is passed as null.
            Done?.Invoke(string.IsNullOrEmpty(handle) ? null : handle, string.IsNullOrEmpty(handle) ? err : null);
            return true;
        }

        // Hlavicka pozadavku do prazdneho radku; vic nez 8 KB nebo 10 s = nic.
        static async Task<string> Head(NetworkStream s)
        {
            var buf = new byte[8192];
            int n = 0;
            // ReadAsync looks at the token only when it starts, so the deadline closes the stream.
            using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(10)))
            using (cts.Token.Register(s.Close))
                while (n < buf.Length)
                {
                    int r = await s.ReadAsync(buf, n, buf.Length - n, cts.Token);
                    if (r == 0) return null;
                    n += r;
                    // The buffer is decoded again after every read. Only the request line is
                    // returned, once the blank line has arrived.
                    string t = Encoding.ASCII.GetString(buf, 0, n);
                    int end = t.IndexOf("\r\n", StringComparison.Ordinal);
                    if (t.Contains("\r\n\r\n")) return t.Substring(0, end);
                }
            return null;
        }

        static async Task Reply(NetworkStream s, string status, string html)
        {
            byte[] body = Encoding.UTF8.GetBytes(html);
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + "\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: "
                + body.Length + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
            await s.WriteAsync(head, 0, head.Length);
            await s.WriteAsync(body, 0, body.Length);
        }
    }
}

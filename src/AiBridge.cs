using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace TeltaRio
{
    // Mistni spojeni pro MCP konektor AI asistenta: konektor se pripoji na 127.0.0.1 (port v
    // ai.port v provozni slozce), radek JSON na zpravu. Nejdriv {"t":"hello","v":1,"token":…},
    // pak pozadavky {"op":"open","id":…,"name":…,"handle":…,"client":…}; odpoved {"ok":true}
    // nebo {"ok":false,"err":text}. Token vytvari panel (AI asistent), bez nej se nic neposloucha.
    internal static class AiBridge
    {
        internal const int Version = 1;
        const int MaxClients = 4, MaxLine = 16 * 1024;
        static readonly object gate = new object();
        static TcpListener listener;
        static string token;
        static int clients;

        internal static string PortFile => Path.Combine(Program.InstallDir, "ai.port");

        internal static void StartIfConfigured()
        {
            string t = Store.Load("aibridge", "");
            // An empty stored token means the bridge is off: nothing is bound and no port file is
            // written.
            if (t.Length == 0) return;
            lock (gate)
            {
                token = t;
                // When already listening, only the token is swapped and the port stays the same.
                if (listener != null) return;
                // Port 0 lets the system pick a free loopback port, so the number changes on every
                // start and is published only through the port file and State.
                var l = new TcpListener(IPAddress.Loopback, 0);
                try { l.Start(); }
                catch (Exception e) { HostAgent.Log("AI most: port nejde otevrit: " + e.Message); return; }
                listener = l;
                try { File.WriteAllText(PortFile, ((IPEndPoint)l.LocalEndpoint).Port.ToString()); } catch { }
                Task.Run(() => Accept(l));
            }
        }

        static void Stop()
        {
            lock (gate)
            {
                token = null;
                try { listener?.Stop(); } catch { }
                listener = null;
            }
            try { File.Delete(PortFile); } catch { }
        }

        // zpravy stranky panelu k AI asistentovi; true = zprava byla pro most
        internal static bool FromPanel(MainForm panel, string json)
        {
            if (json == "{\"t\":\"aibridge?\"}") { panel.Post(State(null)); return true; }
            if (json == "{\"t\":\"aitoken\"}")
            {
                // novy token zneplatni stary; konektor se musi nastavit znovu
                string t = Convert.ToBase64String(HostCrypto.Random(24)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
                // The new token is saved before anything is torn down; if saving fails, the old
                // token and listener are left running.
                try { Store.Save(t, "aibridge"); } catch (Exception e) { HostAgent.Log("AI most: token nejde ulozit: " + e.Message); panel.Post(State(null)); return true; }
                // Stopping first closes the listener, so the restart binds a new port and
                // connections made with the old token are dropped.
                Stop();
                StartIfConfigured();
                // Only this reply carries the token; every other State reply omits it.
                panel.Post(State(t));
                return true;
            }
            if (json == "{\"t\":\"aioff\"}")
            {
                // A failed save is ignored, so the bridge may come back on at the next start.
                try { Store.Save("", "aibridge"); } catch { }
                Stop();
                panel.Post(State(null));
                return true;
            }
            return false;
        }

        static string State(string newToken)
        {
            int port = 0;
            lock (gate) if (listener != null) port = ((IPEndPoint)listener.LocalEndpoint).Port;
            return "{\"t\":\"aibridge\",\"on\":" + (port > 0 ? "true" : "false") + ",\"port\":" + port
                + (newToken != null ? ",\"token\":" + WebForm.Js(newToken) : "") + "}";
        }

        static async Task Accept(TcpListener l)
        {
            while (true)
            {
                TcpClient c;
                // Accept throws once Stop closes the listener, and that ends the loop.
                try { c = await l.AcceptTcpClientAsync(); } catch { return; }
                bool over;
                // The check and the increment share one lock, so parallel accepts can never push
                // past MaxClients (4); the decrement is in the finally below.
                lock (gate) { over = clients >= MaxClients; if (!over) clients++; }
                // The busy reply is not awaited, so a slow client cannot hold up accepting.
                if (over) { _ = Refuse(c); continue; }
                _ = Task.Run(async () =>
                {
                    try { using (c) await Serve(c.GetStream()); }
                    catch (Exception e) { HostAgent.Log("AI most: " + e.Message); }
                    finally { lock (gate) clients--; }
                });
            }
        }

        static async Task Refuse(TcpClient c)
        {
            try { using (c) { var w = new StreamWriter(c.GetStream(), new UTF8Encoding(false)); await w.WriteAsync(Reply(Tr.T("ai.bridge.busy")) + "\n"); await w.FlushAsync(); } }
            catch { }
        }

        internal static async Task Serve(Stream s)
        {
            var r = new StreamReader(s, new UTF8Encoding(false));
            var w = new StreamWriter(s, new UTF8Encoding(false)) { NewLine = "\n", AutoFlush = true };
            string err = Hello(await r.ReadLineAsync(), out string got);
            await w.WriteLineAsync(Reply(err));
            if (err != null) return;
            string line;
            // a new token or "aioff" ends a connection that came in with the old one
            while ((line = await r.ReadLineAsync()) != null && TokenOk(got))
                await w.WriteLineAsync(Reply(Handle(line)));
        }

        static string Reply(string err) =>
            err == null ? "{\"ok\":true}" : "{\"ok\":false,\"err\":" + WebForm.Js(err) + "}";

        // null = spojeni prijato
        static string Hello(string line, out string got)
        {
            got = null;
            var o = line == null ? null : WebForm.Parse(line, MaxLine);
            if (o == null || !(o.TryGetValue("t", out var t) && t as string == "hello")) return Tr.T("ai.bridge.badhello");
            // v must be an integer of at least Version; newer connectors are accepted.
            if (!(o.TryGetValue("v", out var v) && v is int n) || n < Version) return Tr.T("ai.bridge.oldclient");
            got = o.TryGetValue("token", out var tv) ? tv as string : null;
            return TokenOk(got) ? null : Tr.T("ai.bridge.badtoken");
        }

        static bool TokenOk(string got)
        {
            string have; lock (gate) have = token;
            return have != null && got != null && Same(have, got);
        }

        static bool Same(string a, string b)
        {
            // Both sides are hashed to fixed 32-byte digests and compared by OR-ing XORs over
            // every byte, so the time taken does not depend on where the tokens differ or on their
            // lengths.
            byte[] x = SHA256Hash(a), y = SHA256Hash(b);
            int d = 0;
            for (int i = 0; i < x.Length; i++) d |= x[i] ^ y[i];
            return d == 0;
        }

        static byte[] SHA256Hash(string s) { using (var h = SHA256.Create()) return h.ComputeHash(Encoding.UTF8.GetBytes(s)); }

        static string Handle(string line)
        {
            var o = WebForm.Parse(line, MaxLine);
            if (o == null) return Tr.T("ai.bridge.badmsg");
            string S(string k) => o.TryGetValue(k, out var v) ? v as string : null;
            if (S("op") != "open") return Tr.T("ai.bridge.badop");
            string id = S("id"), handle = S("handle");
            // id brokeru ma presne 9 znaku, jako u "openb" z panelu
            if (id == null || id.Length != 9 || string.IsNullOrEmpty(handle)) return Tr.T("ai.bridge.badmsg");
            MainForm p = Program.Panel;
            // The open has to run on the panel's UI thread, so a missing, disposed or closing
            // panel gets an error reply instead.
            if (p == null || p.IsDisposed || !p.IsHandleCreated || Program.Exiting) return Tr.T("ai.bridge.noapp");
            // Invoke waits for OpenBrokerAi, so an exception it throws turns into the error reply.
            try { p.Invoke(new Action(() => Program.OpenBrokerAi(id, S("name"), handle, S("client")))); }
            catch (Exception e) { HostAgent.Log("AI most: " + e.Message); return Tr.T("ai.bridge.error"); }
            return null;
        }
    }
}

using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TeltaRio
{
    /// <summary>
    /// Jedna relace hostitele pres relay brokeru (sid a key ze zpravy "session").
    /// Drat: textove zpravy jsou JSON bez sifry - se serverem ("join", "authorized" / "accepted")
    /// a uvodni vymena klicu s panelem ("e2e"). Binarni zpravy jsou zapecetene ramce
    /// (8 B citac + Seal, SecureSendQueue): host peceti smerem 1, panel smerem 2, klic relace je
    /// HKDF z ECDH obou klicu "e2e" (u hesla s ISK z CPace jako sul). Otevreny ramec zacina "{"
    /// (JSON zprava) nebo typem binarnich dat: 1 JPEG, 2 H.264, 9 zvuk, 0x0d stahovany soubor,
    /// 0x0c nahravany soubor (od panelu: typ, 0, id 4 B, data).
    /// Zpravy panelu: bye, ack, chat, mon, keyframe, quality, cursor, p2p, cand; s ovladanim navic
    /// mm, mb, mw, key, sas, block, clip, wallpaper, lock, restart, shutdown, up, upend, upcancel,
    /// dl, dlstop, tree. Host posila: info, err, accepted, resume, stats, path, p2p!, cand, clip,
    /// chat a zpravy MediaCapture, AudioCapture a HostTransfer.
    /// </summary>
    internal sealed class HostSession
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        const uint DirHost = 1, DirPanel = 2;

        readonly HostAgent agent;
        readonly ECDsaCng identity;
        readonly string key;
        internal readonly string Sid, Mode, Name, Email;
        /// <summary>Casovy limit relace v sekundach, 0 = bez limitu.</summary>
        internal readonly int Limit;
        internal DateTime Started = DateTime.UtcNow;

        // Nastavuje HostAgent.
        internal bool ViewOnly;
        internal long AccId;
        internal byte[] Isk;
        internal volatile bool Promoted, LockIfUnpromoted, LockOnEnd;

        // Z overeni technika.
        internal string Tk, Auth2Acct, PairAk, TechFp, TechAk, Ai;
        /// <summary>Klic relace je svazany s heslem (ISK z CPace) a panel ho uz pouzil.</summary>
        internal volatile bool PakeBound;
        internal volatile bool Authorized;
        internal EndNote EndLog;

        readonly Stopwatch clock = Stopwatch.StartNew();
        internal double Now => clock.Elapsed.TotalMilliseconds;
        internal readonly FlowControl Flow = new FlowControl { Warn = HostAgent.Log };
        internal int CapFps, EncMs, EncKbps;

        internal readonly SecureSendQueue q = new SecureSendQueue(DirHost);
        readonly SemaphoreSlim wake = new SemaphoreSlim(0);
        readonly ConcurrentQueue<byte[]> again = new ConcurrentQueue<byte[]>();
        readonly SemaphoreSlim wsSend = new SemaphoreSlim(1, 1);
        readonly CancellationTokenSource cts = new CancellationTokenSource();
        readonly P2PReorder reorder = new P2PReorder();
        readonly object rxGate = new object();
        readonly InputLane lane = new InputLane();
        readonly HostTransfer xfer;
        ClientWebSocket ws;
        FrameAead rxKey;
        BigInteger e2e;
        string devE2E;
        long queued, sentBytes, recvBytes;
        int closed, pairAsked, e2eSeen, serving, blocked, hidWall;
        double resumeAt = double.NaN;
        volatile string serverWhy;
        MediaCapture media;
        AudioCapture audio;
        Thread jpeg;
        P2PLink link;
        IP2PEngine engine;
        P2PDiag diag;
        System.Threading.Timer tick;
        int ticks;

        internal HostSession(HostAgent agent, ECDsaCng identity, string sid, string key, string mode, string name, string email, int limit)
        {
            this.agent = agent; this.identity = identity; this.key = key;
            Sid = sid; Mode = mode; Name = name; Email = email; Limit = limit;
            xfer = new HostTransfer(this);
            lane.Skip = () => IsClosed;
        }

        internal bool IsClosed => Volatile.Read(ref closed) != 0;
        /// <summary>Bajty cekajici na odeslani: ve fronte a v bufferu primeho kanalu.</summary>
        internal long Queued => Interlocked.Read(ref queued) + (link?.Buffered ?? 0);
        internal bool BulkOk(long limit) => Flow.CanSendBulk(Now, Queued, limit);
        internal bool ClipAllowed() => Serving && !IsClosed && !ViewOnly;
        internal bool Serving => Volatile.Read(ref serving) == 1;
        /// <summary>Jedna zadost o sparovani na relaci.</summary>
        internal bool TryBeginPair() => Interlocked.Exchange(ref pairAsked, 1) == 0;

        static void Log(string s) => HostAgent.Log(s);
        static string S(Dictionary<string, object> o, string k) => o != null && o.TryGetValue(k, out var v) ? v as string : null;
        static long L(Dictionary<string, object> o, string k, long def = 0) { try { return o.TryGetValue(k, out var v) && v != null ? Convert.ToInt64(v) : def; } catch { return def; } }
        static bool B(Dictionary<string, object> o, string k) => o.TryGetValue(k, out var v) && v is bool b && b;

        internal void Start()
        {
            Log("relace " + Sid + " (" + Mode + "): pripojuji se k relay");
            Task.Run(Run);
        }

        // ---- odesilani ----
        internal void Text(string json, bool raw) => Put(Encoding.UTF8.GetBytes(json), raw, false);
        internal void TextRt(string json) => Put(Encoding.UTF8.GetBytes(json), false, true);
        internal void Binary(byte[] b) => Put(b, false, false);
        internal void BinaryRt(byte[] b) => Put(b, false, true);
        void Send(Dictionary<string, object> o, bool raw = false) => Text(Json.Serialize(o), raw);

        void Put(byte[] d, bool raw, bool rt)
        {
            // Sealed data before the key, and anything after Close, is dropped by the queue.
            if (!q.Put(new SecureSendQueue.Item { Raw = raw, Data = d, Cost = d.Length }, rt)) return;
            Interlocked.Add(ref queued, d.Length);
            if (wake.CurrentCount == 0) wake.Release();
        }

        async Task SendLoop(CancellationToken tok)
        {
            try
            {
                while (!tok.IsCancellationRequested)
                {
                    // Frames a failed direct link hands back go first, oldest first.
                    if (again.TryDequeue(out byte[] back)) { await Relay(back, WebSocketMessageType.Binary, tok); continue; }
                    if (!q.TryTake(out SecureSendQueue.Frame f)) { await wake.WaitAsync(250, tok); continue; }
                    Interlocked.Add(ref queued, -f.Cost);
                    if (f.Raw) { await Relay(f.Data, WebSocketMessageType.Text, tok); continue; }
                    // Flow control counts sealed frames only: the panel acknowledges the bytes of
                    // the frames it received ("ack" b) and the pts of the video frame it showed.
                    Flow.OnSent(f.Data.Length, Now);
                    var l = link;
                    if (l == null || !l.TrySend(f.Ctr, f.Data)) await Relay(f.Data, WebSocketMessageType.Binary, tok);
                    Flow.OnWire(f.Data.Length);
                }
            }
            catch (Exception) when (tok.IsCancellationRequested) { }
            catch (Exception e) { Close("odesilani: " + e.Message); }
        }

        async Task Relay(byte[] d, WebSocketMessageType mt, CancellationToken tok)
        {
            await wsSend.WaitAsync(tok);
            try { await ws.SendAsync(new ArraySegment<byte>(d), mt, true, tok); Interlocked.Add(ref sentBytes, d.Length); }
            finally { wsSend.Release(); }
        }

        // ---- relay a uvodni vymena ----
        async Task Run()
        {
            var tok = cts.Token;
            try
            {
                ws = new ClientWebSocket();
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
                await ws.ConnectAsync(new Uri(HostAgent.Broker.Replace("https://", "wss://") + "/ws/relay"), tok);
                _ = Task.Run(() => SendLoop(tok));
                Send(new Dictionary<string, object> { ["t"] = "join", ["sid"] = Sid, ["key"] = key, ["role"] = "host" }, true);
                Hello();
                tick = new System.Threading.Timer(_ => Tick(), null, 100, 100);
                if (IsClosed) tick.Dispose();
                while (!tok.IsCancellationRequested)
                {
                    var (mt, data) = await HostAgent.Receive(ws, tok, (16 << 20) + 64);
                    Interlocked.Add(ref recvBytes, data.Length);
                    if (mt == WebSocketMessageType.Binary) { Frame(data); continue; }
                    Dictionary<string, object> o;
                    try { o = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data)); } catch { continue; }
                    if (o != null) Plain(o);
                }
            }
            catch (Exception) when (tok.IsCancellationRequested) { }
            catch (Exception e) { Close("relay: " + e.Message); }
        }

        /// <summary>Klic e2e zarizeni jen pro tuto relaci; panel odpovi svym. auth2 = panel musi podepsat (NeedsAuth2).</summary>
        internal void Hello()
        {
            e2e = Cpace.Scalar();
            devE2E = "p256:" + Convert.ToBase64String(Cpace.Encode(Cpace.Mul(Cpace.G, e2e)));
            string acct = Canon.Id(AccId);
            bool need = Mode == "paired" && agent.Trust != null && acct != null && agent.Trust.NeedsAuth2(acct);
            Send(new Dictionary<string, object> { ["t"] = "e2e", ["k"] = devE2E, ["auth2"] = need }, true);
        }

        /// <summary>Nesifrovane zpravy: server a uvodni vymena klicu s panelem.</summary>
        internal void Plain(Dictionary<string, object> o)
        {
            switch (S(o, "t"))
            {
                case "e2e":
                    // Only the first key offer counts; the session key is set once. The consent
                    // dialog must not hold up reading, so this runs beside the loop.
                    if (Interlocked.Exchange(ref e2eSeen, 1) == 0)
                        _ = Task.Run(async () => { try { await Authorize(o); } catch (Exception e) { Close("overeni: " + e.Message); } });
                    break;
                case "accepted":
                    // The server accepted this session: Promote ends the one it replaces and calls
                    // SignalAccepted.
                    if (Authorized) agent.Promote(this);
                    break;
            }
        }

        /// <summary>
        /// Overeni technika nad klici e2e, klic relace, souhlas u pocitace; pak serveru "authorized".
        /// </summary>
        async Task Authorize(Dictionary<string, object> o)
        {
            string panelE2E = S(o, "k");
            var auth2 = o.TryGetValue("auth2", out var av) ? av as Dictionary<string, object> : null;
            string acct = Canon.Id(AccId);
            var trust = agent.Trust;
            var peer = Cpace.DecodePoint(TrustCrypto.ParsePub(panelE2E));
            if (peer == null || acct == null || trust == null) { Close("neplatny klic panelu"); return; }
            if (Mode == "paired")
            {
                var v = trust.VerifySession(Sid, devE2E, panelE2E, acct, auth2);
                if (!v.Ok)
                {
                    string tk = Canon.Str(auth2, "tk");
                    Close("pristup neoveren: " + v.Why + (tk != null && !trust.Knows(tk) ? " (klic technika tento pocitac nezna)" : ""));
                    return;
                }
                Tk = Canon.Str(auth2, "tk"); TechAk = v.TechAk; TechFp = TrustCrypto.Fingerprint(TechAk);
                if (auth2 != null) Auth2Acct = acct;
                // A view-only grant cannot be widened by anything later.
                if (v.View) ViewOnly = true;
                Log("relace " + Sid + ": pristup overen (" + v.Via + ")" + (TechFp != null ? ", kod technika " + TechFp : ""));
            }
            else if (Isk != null)
            {
                // With a password the account key comes from auth2, for pairing later.
                if (auth2 != null) PairAk = trust.VerifyPasswordAuth2(Sid, devE2E, panelE2E, acct, auth2);
                if (PairAk != null) { Auth2Acct = acct; Tk = Canon.Str(auth2, "tk"); }
            }
            else { Close("relace bez overeni"); return; }
            Ai = o.ContainsKey("ai") ? AiNotice.CleanName(S(o, "ai")) : null;
            Flow.On = B(o, "flow");

            byte[] k = Key(Cpace.Mul(peer, e2e), Isk, Sid);
            e2e = BigInteger.Zero;
            q.SetKey(new FrameAead(k));
            KeySlot.Publish(ref rxKey, new FrameAead(k), () => IsClosed);
            Array.Clear(k, 0, k.Length);
            // The device signs both keys, so the panel knows no one stands in between; the panel
            // decides what a missing signature means.
            string sig = null;
            try { sig = HostCrypto.Sign(identity, Canon.Sess(Sid, devE2E, panelE2E, acct)); } catch (Exception e) { Log("relace " + Sid + ": podpis klicu nejde (" + e.Message + ")"); }
            Send(new Dictionary<string, object> { ["t"] = "e2e!", ["sig"] = sig }, true);

            var ask = HostAgent.ConsentEach;
            bool yes = Mode == "paired", expired = true;
            // Nobody can answer at a locked or signed-out PC, so no dialog is shown there and a
            // paired technician comes in (access confirmed at pairing); otherwise only a Yes lets
            // a session in, and an unanswered dialog counts as No.
            if (Mode != "paired" || UserFiles.Unlocked())
            {
                Send(new Dictionary<string, object> { ["t"] = "info", ["msg"] = Tr.T("consent.note") });
                try { (yes, expired) = await ask(this, cts.Token); }
                catch (Exception e) { Log("souhlas: " + e.Message); yes = expired = false; }
            }
            if (IsClosed) return;
            if (!yes) { Close(expired ? "souhlas: bez odpovedi" : "souhlas: odmitnuto u pocitace"); return; }
            Authorized = true;
            Log("relace " + Sid + " povolena, ceka na prijeti serverem");
            Send(new Dictionary<string, object> { ["t"] = "authorized", ["sid"] = Sid }, true);
        }

        /// <summary>
        /// Klic relace: HKDF-SHA256 (RFC 5869) z x-ove souradnice sdileneho bodu ECDH, sul = ISK
        /// hesla (jinak 32 nul), info = "teltario-e2e-v1|" + sid; 32 B, oba smery (nonce je lisi).
        /// </summary>
        internal static byte[] Key(Cpace.Point shared, byte[] isk, string sid)
        {
            if (shared == null) throw new CryptographicException("neplatny sdileny bod");
            byte[] z = Cpace.Encode(shared), info = Encoding.UTF8.GetBytes("teltario-e2e-v1|" + sid + "\x01"), prk;
            using (var h = new HMACSHA256(isk ?? new byte[32])) prk = h.ComputeHash(z, 1, 32);
            using (var h = new HMACSHA256(prk)) return h.ComputeHash(info);
        }

        // ---- prijem ----
        /// <summary>Zapecetny ramec z relay nebo z primeho kanalu; poradi drzi P2PReorder.</summary>
        internal void Frame(byte[] f)
        {
            var key = Volatile.Read(ref rxKey);
            if (key == null || f.Length < 8 || IsClosed) return;
            // Relay and direct channel deliver on their own threads; the lock keeps one order.
            lock (rxGate)
            {
                List<byte[]> ready;
                try
                {
                    // A replay, or a frame both paths delivered, is refused or dropped before it is opened.
                    ulong ctr = P2PWire.Rd64(f, 0);
                    if (reorder.Offer(ctr) == P2PReorder.Dup) return;
                    byte[] pt = key.Open(SecureSendQueue.Nonce(DirPanel, ctr), f, 8, f.Length - 8);
                    if (pt == null) throw new Exception("ramec neprosel overenim");
                    ready = reorder.Put(ctr, pt);
                }
                catch (Exception e) { Close("poskozeny ramec: " + e.Message); return; }
                // Only the holder of the password's ISK can seal a frame that opens.
                if (Isk != null) PakeBound = true;
                foreach (var m in ready)
                {
                    try { Dispatch(m); }
                    catch (Exception e) { Log("relace " + Sid + ": zprava " + e.Message); }
                }
            }
        }

        void Dispatch(byte[] m)
        {
            if (m.Length == 0) return;
            if (m[0] != (byte)'{')
            {
                if (m[0] == 0x0c && Control) xfer.UpData(m);
                return;
            }
            var o = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(m));
            if (o != null) Handle(o);
        }

        bool Control => Volatile.Read(ref serving) == 1 && !ViewOnly;

        void Handle(Dictionary<string, object> o)
        {
            string t = S(o, "t");
            if (t == "bye") { Close("technik ukoncil"); return; }
            // Nothing but "bye" is served before the server accepted the session.
            if (Volatile.Read(ref serving) != 1) return;
            switch (t)
            {
                case "ack": Flow.OnAck(L(o, "b"), L(o, "pts", -1), Now); return;
                case "chat": { string x = S(o, "text"); if (!string.IsNullOrWhiteSpace(x)) HostUI.Chat(this, x.Length > 2000 ? x.Substring(0, 2000) : x); return; }
                case "mon": media?.SelectMonitor((int)L(o, "i")); return;
                case "keyframe": media?.ForceKey(); return;
                case "quality": MediaCapture.Quality = (int)L(o, "q"); return;
                case "cursor": MediaCapture.ShowCursor = B(o, "on"); return;
                case "p2p": P2POffer(S(o, "sdp")); return;
                case "cand": { string c = S(o, "c"); if (engine != null && P2PCand.Allow(c, P2PPolicy.Cands)) { diag?.Remote(c); engine.AddRemoteCandidate(c, S(o, "mid")); } return; }
            }
            if (!Control) return;
            switch (t)
            {
                case "mm": { int x = (int)L(o, "x"), y = (int)L(o, "y"); lane.Post(() => Input.Move(x, y)); break; }
                case "mb": { int b = (int)L(o, "b"); bool d = B(o, "d"); lane.Post(() => Input.Button(b, d)); break; }
                case "mw": { int dy = (int)L(o, "dy"), dx = (int)L(o, "dx"); lane.Post(() => Input.Wheel(dy, dx)); break; }
                case "key": { string c = S(o, "c"); bool d = B(o, "d"); lane.Post(() => Input.Key(c, d)); break; }
                case "sas": lane.Post(() => { if (!ServiceAction.Request(ServiceAction.CmdSas)) Err(Tr.T("host.err.sas")); }, true); break;
                // BlockInput lasts only while its thread lives and only that thread can undo it, so
                // the block and Close's unblock both run on the UI thread.
                case "block": { bool on = B(o, "on"); HostUI.OnUi(() => Block(on)); break; }
                case "clip": if (ClipAllowed()) HostUI.SetClipboard(S(o, "text") ?? ""); break;
                case "wallpaper": { bool h = B(o, "hide"); Interlocked.Exchange(ref hidWall, h ? 1 : 0); Wallpaper.Hide(h); break; }
                case "lock": LockOnEnd = B(o, "on"); Log("relace " + Sid + ": po odpojeni zamknout " + (LockOnEnd ? "ano" : "ne")); break;
                case "restart":
                case "shutdown":
                {
                    bool restart = t == "restart";
                    // Restart and shutdown need permanent access.
                    if (Mode != "paired") { Err(Tr.T("host.err.pairedonly")); break; }
                    Log("relace " + Sid + ": technik zada " + (restart ? "restart" : "vypnuti"));
                    if (!ServiceAction.Request(restart ? ServiceAction.CmdRestart : ServiceAction.CmdShutdown)) Err(Tr.T(restart ? "host.err.restart" : "host.err.shutdown"));
                    else if (!restart) Send(new Dictionary<string, object> { ["t"] = "info", ["msg"] = Tr.T("host.info.shutdown") });
                    break;
                }
                case "up": xfer.UpStart(o); break;
                case "upend": xfer.UpEnd(o); break;
                case "upcancel": xfer.UpCancel(o); break;
                case "dl": xfer.Dl(o); break;
                case "dlstop": xfer.DlStop(o); break;
                case "tree": xfer.Tree(o); break;
            }
        }

        void Err(string msg) => Send(new Dictionary<string, object> { ["t"] = "err", ["msg"] = msg });

        void Block(bool on)
        {
            if (IsClosed && on) return;
            if (!Input.Block(on) && on) return;
            Interlocked.Exchange(ref blocked, on ? 1 : 0);
            HostUI.BlockNotice(on);
            Log("relace " + Sid + ": mys a klavesnice u pocitace " + (on ? "vypnuty" : "zapnuty"));
        }

        /// <summary>Vlastni schranka pocitace jde technikovi (HostUI.ClipboardWatch).</summary>
        internal void LocalClipboard(string text)
        {
            if (ClipAllowed()) Send(new Dictionary<string, object> { ["t"] = "clip", ["text"] = text });
        }

        // ---- prijato serverem: relace slouzi ----
        /// <summary>Volano z HostAgent.Promote: pruh, obraz, zvuk, schranka a panelu "accepted".</summary>
        internal void SignalAccepted()
        {
            if (IsClosed || !Authorized || Interlocked.Exchange(ref serving, 1) != 0) return;
            Started = DateTime.UtcNow;
            // Without the banner the person at the PC would not see the session, so it ends.
            if (!HostUI.SessionStarted(this)) { Close("pruh nejde zobrazit"); return; }
            Send(new Dictionary<string, object> { ["t"] = "accepted", ["view"] = ViewOnly, ["limit"] = Limit });
            media = new MediaCapture(this);
            media.Start();
            audio = new AudioCapture(this);
            audio.Start();
            // Close may have run meanwhile without seeing the capture.
            if (IsClosed) { media.Stop(); audio.Stop(); return; }
            if (!ViewOnly) HostUI.ClipboardWatch(this, true);
            Log("relace " + Sid + " bezi: " + Name + " <" + Email + ">" + (ViewOnly ? ", jen sledovani" : "") + (Limit > 0 ? ", limit " + Limit + " s" : ""));
        }

        /// <summary>Kazdych 100 ms: primy kanal; kazdou sekundu limit a nahrada obrazu JPEGem.</summary>
        void Tick()
        {
            if (IsClosed) return;
            try
            {
                link?.Tick(reorder.Next);
                if (++ticks % 10 != 0 || Volatile.Read(ref serving) != 1) return;
                if (Limit > 0 && (DateTime.UtcNow - Started).TotalSeconds >= Limit) { Close("casovy limit"); return; }
                // A password session keeps a fresh one-shot return key at the panel (Resume.Life).
                if (Mode == "password" && !(Now - resumeAt < Resume.Life.TotalMilliseconds / 2))
                {
                    resumeAt = Now;
                    Send(new Dictionary<string, object> { ["t"] = "resume", ["k"] = Resume.Issue(AccId) });
                }
                // What MediaCapture measured over the last second, for the viewer's status line.
                Send(new Dictionary<string, object> { ["t"] = "stats", ["fps"] = CapFps, ["enc"] = EncMs, ["kbps"] = EncKbps, ["rtt"] = (int)Flow.Rtt, ["path"] = link?.Path ?? "relay" });
                if (media != null && media.Failed && jpeg == null)
                {
                    jpeg = new Thread(JpegLoop) { IsBackground = true, Name = "jpeg" };
                    jpeg.Start();
                }
            }
            catch (Exception e) { Log("relace " + Sid + ": " + e.Message); }
        }

        /// <summary>Nahrada, kdyz DXGI nebo H.264 nejde (MediaCapture.Failed): JPEG hlavni obrazovky, typ 1.</summary>
        void JpegLoop()
        {
            try
            {
                var codec = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
                var ps = new EncoderParameters(1);
                ps.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, 60L);
                Rectangle r = Screen.PrimaryScreen.Bounds;
                MediaCapture.Area = r;
                TextRt("{\"t\":\"cfg\",\"w\":" + r.Width + ",\"h\":" + r.Height + ",\"codec\":\"jpeg\"}");
                string last = null;
                using (var bmp = new Bitmap(r.Width, r.Height, PixelFormat.Format24bppRgb))
                using (var g = Graphics.FromImage(bmp))
                    while (!IsClosed)
                    {
                        // About 8 frames a second, and only while the flow allows video.
                        Thread.Sleep(120);
                        if (!Flow.CanSendVideo(Now, Queued)) continue;
                        try
                        {
                            g.CopyFromScreen(r.Location, Point.Empty, r.Size);
                            using (var ms = new MemoryStream())
                            {
                                ms.WriteByte(1);
                                bmp.Save(ms, codec, ps);
                                BinaryRt(ms.ToArray());
                            }
                        }
                        // A locked or secure desktop cannot be copied; the loop waits for it to return.
                        catch (Exception e) { if (e.Message != last) Log("jpeg: " + e.Message); last = e.Message; Thread.Sleep(500); }
                    }
            }
            catch (Exception e) { Log("jpeg: " + e.Message); }
        }

        // ---- primy kanal (P2P) ----
        void P2POffer(string sdp)
        {
            string why = P2PPolicy.Why(Mode);
            if (why == null && link != null && !link.Dead) why = "busy";
            if (why != null || string.IsNullOrEmpty(sdp)) { Send(new Dictionary<string, object> { ["t"] = "p2p!", ["err"] = why ?? "nosdp" }); return; }
            try
            {
                var d = new P2PDiag(P2PPolicy.Cands);
                string offer = P2PCand.FilterSdp(sdp, P2PPolicy.Cands);
                d.Sdp(offer, false);
                var eng = P2PEngines.Factory(new P2PConfig { Stun = P2PPolicy.Stun, Cands = P2PPolicy.Cands });
                var l = new P2PLink(f => { again.Enqueue(f); if (wake.CurrentCount == 0) wake.Release(); }, OnPath);
                l.Attach(eng);
                eng.LocalCandidate += (c, mid) =>
                {
                    if (!P2PCand.Allow(c, P2PPolicy.Cands)) return;
                    d.Local(c);
                    Send(new Dictionary<string, object> { ["t"] = "cand", ["c"] = c, ["mid"] = mid });
                };
                eng.Opened += l.Opened;
                eng.Message += m =>
                {
                    byte[] f;
                    try { f = l.Recv(m); } catch (Exception e) { Log("prime spojeni: " + e.Message); l.Down("proto"); return; }
                    if (f != null) Frame(f);
                };
                eng.Closed += w => l.Down(w);
                // Frames may now come both ways at once, so early ones wait in the reorder buffer.
                lock (rxGate) reorder.Strict = false;
                try { engine?.Dispose(); } catch { }
                diag = d; engine = eng; link = l;
                string answer = P2PCand.FilterSdp(eng.Answer(offer), P2PPolicy.Cands);
                d.Sdp(answer, true);
                Send(new Dictionary<string, object> { ["t"] = "p2p!", ["sdp"] = answer });
            }
            catch (Exception e)
            {
                Log("prime spojeni nejde: " + e.Message);
                link?.Down("engine");
                Send(new Dictionary<string, object> { ["t"] = "p2p!", ["err"] = "engine" });
            }
        }

        void OnPath(string path, string why, bool wasUp)
        {
            string r = diag?.Reason(why, wasUp) ?? why;
            Log("relace " + Sid + ": cesta " + path + " (" + r + ")" + (path == "p2p" ? ", " + engine?.SelectedKind : ""));
            if (path == "relay")
            {
                string note = null;
                try { note = P2PFirewall.Note(r, P2PFirewall.Probe()); } catch { }
                if (note != null) Log(note);
                if (diag != null) Log(diag.Summary());
            }
            if (!IsClosed) Send(new Dictionary<string, object> { ["t"] = "path", ["p"] = path, ["why"] = r });
        }

        // ---- konec ----
        /// <summary>Server relaci ukoncil (zprava "end" na ridicim spojeni).</summary>
        internal void ServerEnd(string why)
        {
            serverWhy = why ?? "";
            Close("server: " + (string.IsNullOrEmpty(why) ? "konec" : why));
        }

        internal void Close(string why)
        {
            if (Interlocked.Exchange(ref closed, 1) != 0) return;
            bool served = Volatile.Read(ref serving) == 1;
            try { cts.Cancel(); } catch { }
            try { tick?.Dispose(); } catch { }
            media?.Stop(); audio?.Stop();
            xfer.CloseAll();
            try { link?.Down("close"); } catch { }
            try { engine?.Dispose(); } catch { }
            q.Close();
            try { rxKey?.Dispose(); } catch { }
            if (served)
            {
                try { Input.ReleaseAll(); } catch { }
                HostUI.OnUi(() => { if (Volatile.Read(ref blocked) == 1) { Input.Block(false); HostUI.BlockNotice(false); } });
                HostUI.ClipboardWatch(this, false);
                HostUI.ChatClose(this);
                if (Volatile.Read(ref hidWall) == 1) Wallpaper.Hide(false);
            }
            // A served session replaced by Promote does not lock under its successor (Promote hands
            // the lock on to the same technician); a pending session carrying a deferred lock locks
            // however it ends, also when displaced. The lock waits for that technician's pending
            // session or happens now.
            if (((LockOnEnd && why != "nahrazeno") || (LockIfUnpromoted && !Promoted)) && !agent.DeferLock(this)) Lock();
            if (serverWhy == null) agent.EndRelay(Sid);
            // A return key is for outages; an end chosen at the PC or by the technician drops it.
            if (!double.IsNaN(resumeAt) && (why == "pocitac" || why == "nahlaseno" || why == "technik ukoncil")) Resume.Clear();
            EndLog = new EndNote(Sid, why, Log);
            Log("relace " + Sid + " skoncila (" + why + "): " + (int)(DateTime.UtcNow - Started).TotalSeconds + " s, odeslano "
                + Interlocked.Read(ref sentBytes) / 1024 + " kB, prijato " + Interlocked.Read(ref recvBytes) / 1024 + " kB"
                + (link != null ? ", prime spojeni ven " + link.P2POut + ", dovnitr " + link.P2PIn + ", znovu " + link.Resent : ""));
            agent.SessionEnded(this);
            // a session that replaced this one already shows its own banner
            if (served && agent.Session?.Serving != true) HostUI.SessionEnded(this);
            var w = ws;
            if (w != null) Task.Run(async () =>
            {
                try { using (var c = new CancellationTokenSource(2000)) await w.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "konec", c.Token); } catch { }
                try { w.Dispose(); } catch { }
            });
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool LockWorkStation();

        static void Lock()
        {
            try { if (LockWorkStation()) Log("po odpojeni: pocitac zamcen"); else Log("po odpojeni: zamknout nejde (" + Marshal.GetLastWin32Error() + ")"); }
            catch (Exception e) { Log("po odpojeni: zamknout nejde (" + e.Message + ")"); }
        }
    }
}

using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace TeltaRio
{

    /// <summary>
    /// Holds the host's connection, password, trust and session state, and answers the broker's
    /// control messages.
    /// </summary>
    internal sealed class HostAgent
    {
        /// <summary>
        /// Created when the type is first used; other code reaches the host through this field.
        /// </summary>
        internal static readonly HostAgent I = new HostAgent();

        /// <summary>
        /// The 16 * 1024 * 1024 = 16,777,216 character limit only bounds deserialization, because
        /// RunControl already rejects control messages over 1,048,576 bytes.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

        internal static string Broker => "https://remote.broker.example";
        static string Wss => Broker.Replace("https://", "wss://");

        static string CfgPath => Path.Combine(Program.HostDir, "host.json");
        static string IdPath => Path.Combine(Program.HostDir, "host.id");

        /// <summary>
        /// Only a true value lets Start launch the loop; Init, SetEnabled, PauseAccess and
        /// ResumeAccess are the places that change it.
        /// </summary>
        internal bool Enabled;
        /// <summary>
        /// Set true only when the server answers "ok"; it is reset after every dropped connection
        /// and by Stop, and Claimer refuses to ask the server while it is false.
        /// </summary>
        internal bool Online;
        /// <summary>
        /// Empty until registration; a usable ID has exactly 9 characters, which Register, Claim
        /// and the trust store load check.
        /// </summary>
        internal string DeviceId = "";
        /// <summary>
        /// Six characters, replaced after 30 idle minutes, after five failed proofs and whenever a
        /// password session ends.
        /// </summary>
        internal string Password = "";
        internal TrustStore Trust;
        /// <summary>
        /// Replaced as a whole by SetAcl; StartSession admits a paired session only when its
        /// account appears here.
        /// </summary>
        internal List<Dictionary<string, object>> Acl = new List<Dictionary<string, object>>();

        private readonly SessionSlots<HostSession> slots = new SessionSlots<HostSession>();

        internal HostSession Session => slots.Active;

        /// Living sessions - at most two: actual one (serves) and a newly paired one (waits for Accepted).
        IEnumerable<HostSession> Live()
        {
            // Active is yielded first; pending is skipped when it is the same object, so no
            // session is visited twice.
            var a = slots.Active; var p = slots.Pending;
            if (a != null) yield return a;
            if (p != null && !ReferenceEquals(p, a)) yield return p;
        }
        /// <summary>
        /// UTC time of the last NewPassword, read by the 30-minute rotation timer.
        /// </summary>
        private DateTime pwChanged = DateTime.MinValue;
        /// <summary>
        /// Failed proofs with the current password; at 5 the "proof?" handler stops checking, and
        /// NewPassword puts it back to 0.
        /// </summary>
        private int pwFails;
        /// <summary>
        /// Until this UTC time password proofs are refused and do not count as failures.
        /// </summary>
        private DateTime pwLockUntil = DateTime.MinValue;
        /// <summary>
        /// Number of lockouts in a row; it sets the doubling pause and returns to 0 after a
        /// successful proof.
        /// </summary>
        private int pwLockRounds;
        private Timer pwTimer;
        /// <summary>
        /// Issued challenges keyed by nonce; each entry is removed on its first proof, and entries
        /// older than 120 s are pruned when a new one is issued.
        /// </summary>
        private readonly Dictionary<string, Cpace.Challenge> issued = new Dictionary<string, Cpace.Challenge>();
        /// <summary>
        /// Successful proofs keyed by nonce, holding time, session key and account; StartSession
        /// consumes an entry within 60 s, and NewPassword clears them all.
        /// </summary>
        private readonly Dictionary<string, (DateTime At, byte[] Isk, long Acct)> verified = new Dictionary<string, (DateTime, byte[], long)>();
        private ECDsaCng identity;
        private ClientWebSocket ws;
        private CancellationTokenSource cts;
        /// <summary>
        /// A ClientWebSocket allows only one send at a time, so every outgoing message goes through
        /// Send under this lock.
        /// </summary>
        private readonly SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Guards paused, pausedWasOn, inited and pause, because pause and resume requests can
        /// arrive before Init, during it or after it.
        /// </summary>
        private readonly object pauseGate = new object();
        /// <summary>
        /// pausedWasOn keeps Enabled from before the pause so that ResumeAccess can restore it;
        /// inited tells whether Init has run.
        /// </summary>
        private bool paused, pausedWasOn, inited;
        private HostPause pause;
        private readonly NetWake netWake = new NetWake();
        /// <summary>
        /// 0 or 1, switched atomically so the network events are subscribed only once even when
        /// Loop starts again.
        /// </summary>
        private int netHooked;
        /// <summary>
        /// MinValue means the server has not confirmed this connection yet; otherwise it holds the
        /// UTC time of "ok", so Backoff can measure how long the link stayed up.
        /// </summary>
        private DateTime okAt = DateTime.MinValue;
        private Timer lockTimer;
        internal event Action Changed;
        /// <summary>
        /// Used as the refusal text for pairing and claims in Fast mode; the "pair?" handler
        /// compares against it to send the "fast" code.
        /// </summary>
        internal const string FastNoPair = "NS Remote Fast nema trvaly pristup";

        /// <summary>
        /// Empty until Loop creates the identity key on its first pass.
        /// </summary>
        internal string PublicKey => identity != null ? HostCrypto.PublicKeyString(identity) : "";

        /// Starts only after Program.Ui prepared files with the privilege check.
        internal void Init()
        {
            // Fast mode is always on. Otherwise access is on when host.json is missing or contains
            // the exact text "on":true; a rejected file (null from ReadOk) or a read error leaves
            // it off.
            if (Program.Fast) Enabled = true;
            else try { Enabled = !File.Exists(CfgPath) || (ReadOk(CfgPath, "host.json") ?? "").Contains("\"on\":true"); } catch { Enabled = false; }
            // A rejected or unreadable ID file leaves the ID empty, so Loop registers again.
            try { DeviceId = File.Exists(IdPath) ? (ReadOk(IdPath, "host.id") ?? "").Trim() : ""; } catch { }
            Trust = new TrustStore(Path.Combine(Program.HostDir, "trust.json"), Log) { DeviceId = DeviceId, FileOk = Program.HostFileOk, ReadChecked = Program.HostRead, Secure = Program.HostSecure };
            // The trust store is told whether a 9-character device ID is already known.
            Trust.Load(DeviceId.Length == 9);
            Resume.Dir = Program.HostDir;
            //Peer-to-peer link (RtcEngine, WebView2).
            RtcEngine.Log = Log;
            try { RtcEngine.Install(); } catch (Exception e) { Log("prime spojeni nedostupne: " + e.Message); }
            pwCooldown = new PasswordCooldown(Trust, null, null);
            NewPassword();
            // Checks once a minute, starting one minute after Init. The password rotates only with
            // no active session: changed at 10:00, it is replaced at the first tick at or after
            // 10:30.
            pwTimer = new Timer(_ => { if (Session == null && (DateTime.UtcNow - pwChanged).TotalMinutes >= 30) NewPassword(); }, null, 60000, 60000);
            //Application exit must be able to pause access via pause.json (written by the user process).
            lock (pauseGate)
            {
                // Setting inited under pauseGate makes a concurrent PauseAccess either only flag
                // the pause (before this point) or stop the running host (after it).
                inited = true;
                // A pause from InitPause or an early PauseAccess keeps access off and saves the
                // configured state for ResumeAccess.
                if (paused) { pausedWasOn = Enabled; Enabled = false; Log("pristup pozastaven z drivejska (Ukoncit NS Remote, pause.json) - ceka na spusteni NS Remote nebo restart PC"); }
                if (Enabled) Start();
            }
        }

        /// Restores a pause the previous process left in pause.json - usable only in SYSTEM (Service).
        internal void InitPause()
        {
            // Outside SYSTEM, pause stays null, so the ?. calls in PauseAccess, ResumeAccess and
            // SetEnabled write no file.
            if (!MediaCapture.AsSystem) return;
            lock (pauseGate)
            {
                pause = new HostPause(Program.HostDir, Program.HostRead, Program.HostWrite, HostService.BootNow, Log);
                paused = pause.Active();
            }
        }

        /// Pauses access on application exit and remembers it in pause.json.
        internal void PauseAccess()
        {
            lock (pauseGate)
            {
                // The file write is attempted first. If it fails, the in-memory pause still
                // applies, but it lasts only for this process.
                try { pause?.Set(); } catch (Exception e) { Log("CHYBA: pause.json nejde ulozit (" + e.Message + ") - pozastaveni plati jen do restartu pomocnika"); }
                // Before Init the flag alone is enough, because Init reads paused and stays off.
                if (!inited) { paused = true; Log("pristup pozastaven (Ukoncit NS Remote) pred startem pomocnika"); return; }
                // Only the first pause records pausedWasOn, so pausing twice does not overwrite
                // the saved state with false.
                if (!paused) { paused = true; pausedWasOn = Enabled; }
                Enabled = false;
                Stop();
            }
            Log("pristup pozastaven (Ukoncit NS Remote)");
            Changed?.Invoke();
        }

        /// Gives access back after a pause.
        internal void ResumeAccess()
        {
            // The pause file is cleared even when not paused. A return inside the lock leaves the
            // whole method, so the log and Changed happen only when a real pause ends after Init.
            // Before Init, clearing paused lets Init start normally.
            lock (pauseGate) { pause?.Clear(); if (!paused) return; paused = false; if (!inited) return; Enabled = pausedWasOn; if (Enabled) Start(); }
            Log("pristup obnoven (NS Remote spusten)");
            Changed?.Invoke();
        }

        internal void SetEnabled(bool on)
        {
            // An explicit user choice overrides any pause, in memory and in pause.json.
            lock (pauseGate) { paused = false; pause?.Clear(); }
            Enabled = on;
            // A failed write is only logged; the new state still applies until the process ends.
            try { Program.HostWrite(CfgPath, Encoding.UTF8.GetBytes(on ? "{\"on\":true}" : "{\"on\":false}")); } catch (Exception e) { Log("host.json nejde ulozit: " + e.Message); }
            Log(on ? "vzdaleny pristup zapnut uzivatelem" : "vzdaleny pristup vypnut uzivatelem");
            // Start does nothing when a loop is already running.
            if (on) Start(); else Stop();
            Changed?.Invoke();
        }

        internal void NewPassword()
        {
            // Six random bytes pick from a 32-character alphabet without I, O, 0 or 1. Because 256
            // is a multiple of 32, b % 32 is uniform; byte 200 gives 200 % 32 = 8, which is 'J'.
            // That gives 32^6, about 1.07 billion, codes.
            var bytes = HostCrypto.Random(6);
            Password = new string(bytes.Select(b => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[b % 32]).ToArray());
            // Resetting failures and clearing verified proofs means nothing proved with the old
            // password can open a session.
            pwChanged = DateTime.UtcNow; pwFails = 0; lock (verified) verified.Clear();
            Changed?.Invoke();
        }

        void Start()
        {
            // cts doubles as the running flag, so a second Start while the loop runs is ignored.
            if (cts != null) return;
            cts = new CancellationTokenSource();
            var tok = cts.Token;
            // The loop keeps its own token, so after Stop and Start the old loop still sees its
            // own cancellation.
            Task.Run(() => Loop(tok));
        }

        /// Stops access and ends the running sessions.
        internal void Shutdown() => Stop();

        void Stop()
        {
            // Cancel, then null, so a later Start can launch a fresh loop; Abort makes a pending
            // receive end at once.
            cts?.Cancel(); cts = null;
            try { ws?.Abort(); } catch { }
            // Live is a lazy iterator over the slots, so ToList fixes the set before any Close
            // runs.
            foreach (var s in Live().ToList()) s.Close("vypnuto");
            Online = false;
        }

        /// Reconnects even while sleeping through the disconnect event - see NetWake.cs.
        void HookNetwork()
        {
            // Loop calls this on every start; only the first call subscribes.
            if (Interlocked.Exchange(ref netHooked, 1) == 1) return;
            try
            {
                // Holds the current list of gateway interface IDs; the result of Update decides
                // whether a network event wakes the reconnect wait.
                var st = new NetState(Gateways());
                // Events may come on different threads, hence the lock. Availability wakes the
                // wait when the network comes up or Update reports true; an address change wakes
                // it only on true.
                NetworkChange.NetworkAvailabilityChanged += (s, e) => { bool g; lock (st) g = st.Update(Gateways()); if (e.IsAvailable || g) netWake.Signal(); };
                NetworkChange.NetworkAddressChanged += (s, e) => { bool g; lock (st) g = st.Update(Gateways()); if (g) netWake.Signal(); };
            }
            catch (Exception e) { Log("zmeny site nejde sledovat: " + e.Message); }
        }
        /// <summary>
        /// Returns interface IDs, not addresses; any error yields the list collected so far, which
        /// may be empty.
        /// </summary>
        static IEnumerable<string> Gateways()
        {
            var r = new List<string>();
            try
            {
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Interfaces that are down and loopback interfaces never count.
                    if (nic.OperationalStatus != OperationalStatus.Up || nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                    foreach (var g in nic.GetIPProperties().GatewayAddresses)
                        if (g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)) { r.Add(nic.Id); break; }
                }
            }
            catch { }
            // Each interface appears at most once, because the inner loop breaks at its first IPv4
            // gateway that is not 0.0.0.0.
            return r;
        }

        async Task Loop(CancellationToken tok)
        {
            // Safe to call on every run; it subscribes only once.
            HookNetwork();
            var backoff = new Backoff();
            while (!tok.IsCancellationRequested)
            {
                double? wait = null;
                try
                {
                    okAt = DateTime.MinValue; //connection time stays empty until the server confirms with "ok"
                    // The identity key is made once per process and reused across reconnects and
                    // registrations.
                    if (identity == null) identity = HostCrypto.Identity();
                    // Registration runs when no ID is known or none has succeeded in this process.
                    // DevRegister.ContinueWithKnownId may allow connecting with a known ID after a
                    // failure; otherwise the exception reaches the outer catch and the backoff.
                    if (string.IsNullOrEmpty(DeviceId) || !registered) { try { await Register(); } catch (Exception e) when (DevRegister.ContinueWithKnownId(DeviceId, DevRegister.StatusOf(e))) { Log("registrace se ted nepovedla (" + e.Message + "), pripojuji se se znamym ID " + DeviceId); } }
                    // RunControl returns only on cancellation; otherwise it ends by throwing.
                    await RunControl(tok);
                }
                catch (Exception) when (tok.IsCancellationRequested) { }
                catch (Exception e)
                {
                    // Reading the close reason can throw on a disposed socket; the reason is used
                    // only for the log and ForgetId.
                    string reason = null; try { reason = ws?.CloseStatusDescription; } catch { }
                    Log("spojeni se serverem: " + e.Message + (string.IsNullOrEmpty(reason) ? "" : " (" + reason + ")"));
                    // When the close reason says the key is no longer known, the ID is dropped and
                    // its file deleted, so the next pass registers from scratch.
                    if (DevRegister.ForgetId(reason))
                    {
                        //Server no longer recognizes our key - register a new ID.
                        DeviceId = ""; registered = false;
                        try { File.Delete(IdPath); } catch { }
                    }
                    //A wait ordered by the server replaces the usual backoff.
                    wait = DevRegister.RetryDelaySeconds(DevRegister.StatusOf(e));
                    // The wait is in seconds and logged in whole minutes, so 300 appears as 5.
                    if (wait != null) Log("ID drzi jiny pripojeny klic, dalsi pokus o registraci za " + (int)(wait.Value / 60) + " min");
                }
                // Every end of a connection attempt, failed or cancelled, marks the host offline
                // and notifies the UI.
                Online = false; Changed?.Invoke();
                if (tok.IsCancellationRequested) break;
                // Backoff learns whether the server confirmed and for how long: "ok" at 10:00:00
                // and a drop at 10:05:00 report 5 minutes, while a connection never confirmed
                // reports false and zero.
                var up = okAt; var now = DateTime.UtcNow; backoff.Connected(up != DateTime.MinValue, up == DateTime.MinValue ? TimeSpan.Zero : now - up, now);
                // Waits the server-ordered seconds or the next backoff delay and can end early on
                // a network signal; any exception, cancellation included, leaves the loop.
                try
                {
                    //NetWake: see NetWake.cs - in standby the network event may not fire for seconds after reconnection.
                    if (await netWake.Delay(TimeSpan.FromSeconds(wait ?? backoff.Next()), backoff, () => DateTime.UtcNow, tok, TimeSpan.FromSeconds(1)))
                        Log("sit se zmenila - pripojuji se k serveru hned");
                }
                catch { break; }
            }
        }

        /// <summary>
        /// Never throws; failures to write the log are swallowed.
        /// </summary>
        internal static void Log(string s)
        {
            // Nothing is logged before the host folder is known.
            if (string.IsNullOrEmpty(Program.HostDir)) return;
            // Each line starts with a sortable local timestamp; the log is kept within 5 MiB, and
            // when Append returns true the file is passed to HostSecure.
            try { var p = Path.Combine(Program.HostDir, "host.log"); if (LogFile.Append(p, DateTime.Now.ToString("s") + " " + s + "\r\n", 5 * 1024 * 1024, 3) && Program.HostSecure != null) Program.HostSecure(p); } catch { }
        }

        /// Validated read of a file in the host folder; a file with a foreign owner, a hard link or foreign write access is not loaded.
        static string ReadOk(string p, string what)
        {
            // With HostRead set, the checked read returns null for a file it refuses; without it,
            // the file is read directly.
            var b = Program.HostRead != null ? Program.HostRead(p) : File.ReadAllBytes(p);
            // Decoded as UTF-8 and stripped of a leading byte-order mark, so files saved by either
            // kind of editor compare the same.
            if (b != null) return new UTF8Encoding(false).GetString(b).TrimStart('\uFEFF');
            Log("CHYBA: " + what + " ma ciziho vlastnika, pevny odkaz nebo dovoluje cizi zapis - nenacteno");
            return null;
        }

        static string DevName() => Environment.MachineName;

        /// <summary>
        /// Builds a display name such as product name plus version label; any error gives
        /// "Windows".
        /// </summary>
        static string OsName()
        {
            try
            {
                using (var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion"))
                {
                    string name = (k?.GetValue("ProductName") as string ?? "Windows").Trim();
                    int.TryParse(k?.GetValue("CurrentBuild") as string, out int build);
                    // Windows 11 builds start at 22000, while ProductName in the registry still
                    // says Windows 10 on them.
                    if (build >= 22000) name = name.Replace("Windows 10", "Windows 11");
                    string disp = k?.GetValue("DisplayVersion") as string;
                    // DisplayVersion is appended only when present.
                    return name + (string.IsNullOrEmpty(disp) ? "" : " " + disp);
                }
            }
            catch { return "Windows"; }
        }

        /// Hardware fingerprint - SHA-256("teltario-hw-v1|" + identifier). Not a secret, for matching the same machine across account logons.
        internal static string HardwareId()
        {
            // Returns the first instance's serial number trimmed, or "" when there is none.
            string Ser(string cls) { using (var s = new ManagementObjectSearcher("SELECT SerialNumber FROM " + cls)) foreach (var o in s.Get()) return (o["SerialNumber"] as string ?? "").Trim(); return ""; }
            // A serial is usable when it has 4 or more characters and matches none of the
            // placeholder patterns (OEM, default, none, serial, all zeros, starting with 1234),
            // ignoring case.
            bool ok(string v) => v.Length >= 4 && !Regex.IsMatch(v, @"(?i)o\.?e\.?m|default|none|serial|^0+$|^1234");
            try
            {
                string id = null;
                // Only the first product UUID is read, upper-cased so it compares with the
                // placeholder list.
                using (var s = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct")) foreach (var o in s.Get()) { id = (o["UUID"] as string ?? "").Trim().ToUpperInvariant(); break; }
                // Placeholder UUIDs that firmware reports in place of a real one.
                string[] dummy = { "", "FFFFFFFF-FFFF-FFFF-FFFF-FFFFFFFFFFFF", "00000000-0000-0000-0000-000000000000", "03000200-0400-0500-0006-000700080009" };
                if (id == null || Array.IndexOf(dummy, id) >= 0)
                {
                    string board = Ser("Win32_BaseBoard"), bios = Ser("Win32_BIOS");
                    // With no usable UUID and no usable serial there is no fingerprint, and "" is
                    // returned.
                    if (!ok(board) && !ok(bios)) return "";
                    // An unusable part stays empty: board "ABC123" with a rejected BIOS serial
                    // gives "SN|ABC123|".
                    id = "SN|" + (ok(board) ? board : "") + "|" + (ok(bios) ? bios : "");
                }
                // The result is 64 lowercase hex characters. The "teltario-hw-v1|" prefix keeps
                // this hash apart from other uses of the same identifier.
                using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes("teltario-hw-v1|" + id))).Replace("-", "").ToLowerInvariant();
            }
            catch { return ""; }
        }

        /// registered = registration succeeded in this process.
        bool registered;

        /// <summary>
        /// Any failure ends in DevRegister.Failed carrying the HTTP status, which Loop reads
        /// through DevRegister.StatusOf.
        /// </summary>
        async Task Register()
        {
            bool portable = Program.Portable;
            string pub = PublicKey;
            // A portable run sends no hardware fingerprint.
            string hw = portable ? "" : HardwareId();
            string Sign(string m) => HostCrypto.Sign(identity, m);
            // The body is built by DevRegister.Body, which is given a signing callback over the
            // device key.
            string body = Json.Serialize(DevRegister.Body(pub, hw, portable, Sign, DevName(), OsName(), Program.Fast));
            using (var http = new HttpClient())
            {
                var r = await http.PostAsync(Broker + "/api/device/register", new StringContent(body, Encoding.UTF8, "application/json"));
                //Portable Fast refused: retry as portable without Fast.
                if (Program.Fast && portable && r.StatusCode == HttpStatusCode.BadRequest)
                    r = await http.PostAsync(Broker + "/api/device/register", new StringContent(Json.Serialize(DevRegister.Body(pub, "", true, Sign, DevName(), OsName(), false)), Encoding.UTF8, "application/json"));
                //Still refused: retry without the portable flag.
                if (portable && r.StatusCode == HttpStatusCode.BadRequest)
                    r = await http.PostAsync(Broker + "/api/device/register", new StringContent(Json.Serialize(DevRegister.Body(pub, "", false, Sign, DevName(), OsName(), false)), Encoding.UTF8, "application/json"));
                // Any status other than 200 after the retries fails.
                if (r.StatusCode != HttpStatusCode.OK) throw new DevRegister.Failed((int)r.StatusCode);
                string resp = await r.Content.ReadAsStringAsync();
                var d = Json.Deserialize<Dictionary<string, object>>(resp);
                // A 200 answer counts only if it carries a 9-character string "id"; otherwise
                // Failed(200) is thrown.
                if (d != null && d.TryGetValue("id", out var v) && v is string nid && nid.Length == 9)
                {
                    if (nid != DeviceId) Log("zarizeni registrovano, ID " + nid);
                    DeviceId = nid; registered = true;
                    // Keeps the trust store's device ID in step with the new one.
                    if (Trust != null) Trust.DeviceId = nid;
                    // registered is set before this write, so a failed write still counts as
                    // registered in this process and is not retried until the next process.
                    Program.HostWrite(IdPath, Encoding.UTF8.GetBytes(nid));
                    return;
                }
                throw new DevRegister.Failed((int)r.StatusCode);
            }
        }

        /// <summary>
        /// A message is dropped silently when the socket is missing or not open.
        /// CancellationToken.None lets a started send finish rather than leave the lock in the
        /// middle of a frame.
        /// </summary>
        async Task Send(Dictionary<string, object> o)
        {
            var b = Encoding.UTF8.GetBytes(Json.Serialize(o));
            await sendLock.WaitAsync();
            try { if (ws != null && ws.State == WebSocketState.Open) await ws.SendAsync(new ArraySegment<byte>(b), WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { sendLock.Release(); }
        }

        /// Reads one whole message, however many fragments it arrives in.
        internal static async Task<(WebSocketMessageType Type, byte[] Data)> Receive(ClientWebSocket s, CancellationToken tok, int max)
        {
            // Reads in 64 KiB pieces and joins them; a Close frame throws, so RunControl ends and
            // Loop reconnects.
            var buf = new byte[64 * 1024];
            using (var ms = new MemoryStream())
            {
                WebSocketReceiveResult r;
                do
                {
                    r = await s.ReceiveAsync(new ArraySegment<byte>(buf), tok);
                    if (r.MessageType == WebSocketMessageType.Close) throw new WebSocketException("zavreno");
                    ms.Write(buf, 0, r.Count);
                    // Checked after each fragment: with max 1,048,576, a message fails as soon as
                    // its joined fragments go past that size.
                    if (ms.Length > max) throw new WebSocketException("prilis velka zprava");
                } while (!r.EndOfMessage);
                // The type reported is that of the last fragment.
                return (r.MessageType, ms.ToArray());
            }
        }

        async Task RunControl(CancellationToken tok)
        {
            // Disposes the socket left over from the previous attempt before a new one is made.
            ws?.Dispose();
            ws = new ClientWebSocket();
            // Keep-alive pings every 20 s let a dead link show up as a receive error.
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
            await ws.ConnectAsync(new Uri(Wss + "/ws/device"), tok);
            while (!tok.IsCancellationRequested)
            {
                var (mt, data) = await Receive(ws, tok, 1048576);
                // Binary messages are ignored on the control channel.
                if (mt != WebSocketMessageType.Text) continue;
                Dictionary<string, object> o;
                // Malformed JSON is skipped rather than ending the connection.
                try { o = Json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(data)); } catch { continue; }
                // Handle is awaited, so messages are handled one at a time and in arrival order.
                if (o != null) await Handle(o);
            }
        }

        /// <summary>
        /// Returns null when the key is missing or its value is not a string.
        /// </summary>
        static string S(Dictionary<string, object> o, string k) => o != null && o.TryGetValue(k, out var v) ? v as string : null;

        async Task Handle(Dictionary<string, object> o)
        {
            string t = S(o, "t");
            // req is echoed back unchanged in replies so the server can match them; "" when
            // absent.
            object req = o.TryGetValue("req", out var rv) ? rv : "";
            switch (t)
            {
                case "challenge":
                {
                    //Sign the server's nonce with the device key.
                    await Send(new Dictionary<string, object> { ["t"] = "auth", ["id"] = DeviceId, ["sig"] = HostCrypto.Sign(identity, "teltario-device-v1|" + DeviceId + "|" + S(o, "n")), ["name"] = DevName(), ["os"] = OsName(), ["caps"] = new[] { "view", "cpace1", "auth2", "accepted", "rebindack" } });
                    break;
                }
                // The "ok" message carries the initial access list under "acl", while later "acl"
                // messages use "list".
                case "ok":
                    //Only now start counting a successful connection for Backoff.
                    Online = true; okAt = DateTime.UtcNow; SetAcl(o, "acl"); Log("pripojeno k serveru NS Remote, ID " + DeviceId); Changed?.Invoke(); break;
                case "acl": SetAcl(o, "list"); Changed?.Invoke(); break;
                case "claimer!":
                {
                    var rq = S(o, "req");
                    // Completes the matching Claimer call; an unknown or late req is ignored.
                    if (rq != null && claimerAsks.TryRemove(rq, out var tcs)) tcs.TrySetResult(o);
                    break;
                }
                case "revoked":
                {
                    // Revoked tokens come as a "list" array, plus an optional single "tk".
                    var list = o.TryGetValue("list", out var l) && l is ArrayList al ? al.OfType<string>().ToList() : new List<string>();
                    if (S(o, "tk") != null) list.Add(S(o, "tk"));
                    Trust?.AddRevoked(list);
                    // A session whose token is now revoked is closed, and the resume key is
                    // cleared so it cannot return.
                    foreach (var s in Live().ToList()) if (s.Tk != null && list.Contains(s.Tk)) { Resume.Clear(); s.Close("odebrano"); }
                    break;
                }
                case "challenge?":
                {
                    // The challenge binds the current password, whether a resume key is alive, and
                    // the device ID.
                    var c = Cpace.NewChallenge(Password, Resume.Alive(), DeviceId);
                    // Entries older than 120 s are pruned under the lock before the new nonce is
                    // stored.
                    lock (issued) { foreach (var old in issued.Where(kv => (DateTime.UtcNow - kv.Value.At).TotalSeconds > 120).Select(kv => kv.Key).ToList()) issued.Remove(old); issued[c.N] = c; }
                    //"pake":"cpace1" tells the server which protocol the proof uses.
                    await Send(new Dictionary<string, object> { ["t"] = "challenge!", ["req"] = req, ["n"] = c.N, ["pake"] = "cpace1" });
                    break;
                }
                case "proof?":
                {
                    //The CPace proof names the account; the verified entry remembers it for the session that follows.
                    string n = S(o, "n") ?? "", pr = S(o, "p") ?? "";
                    bool okp = false; byte[] isk = null; long proofAcct = -1;
                    bool countsAsFailure = false; //Inputs that pause password checking must not become the 5-failure password reset.
                    // The nonce is removed on its first proof, pass or fail, so a replayed proof
                    // finds no challenge.
                    Cpace.Challenge c; bool hadC; lock (issued) { hadC = issued.TryGetValue(n, out c); issued.Remove(n); }
                    // Past 5 failures, or for an unknown or stale nonce, the answer is false
                    // without counting anything.
                    if (hadC && (DateTime.UtcNow - c.At).TotalSeconds < 120 && pwFails < 5)
                    {
                        // While locked out or with no user at the PC, a proof is neither checked
                        // as a password nor counted: a wrong proof during a lockout leaves pwFails
                        // unchanged.
                        bool allowed = DateTime.UtcNow >= pwLockUntil && UserFiles.UserPresent();
                        countsAsFailure = allowed;
                        var acctObj = o.TryGetValue("account", out var av) ? av as Dictionary<string, object> : null;
                        // The account comes from "account":{"id":...}; a missing one becomes -1
                        // and fails the acc > 0 test.
                        long acc = acctObj != null && acctObj.TryGetValue("id", out var ai) ? Convert.ToInt64(ai) : -1;
                        if (acc > 0 && Cpace.ParseProof(pr, out string kind, out byte[] pub, out byte[] tag))
                        {
                            //Interactive password - only while the user is at the PC, at most 5 attempts, then a pause and a new password.
                            if (kind == "p" && allowed && c.Pw == Password) isk = Cpace.Finish(c, kind, pub, tag, acc);
                            //One-shot resume key
                            string vt = kind == "r" ? Resume.Valid(acc) : null;
                            // The one-shot resume key for this account must equal the one bound
                            // into the challenge; on success it is cleared, so it works once.
                            if (vt != null && vt == c.Rt) { isk = Cpace.Finish(c, kind, pub, tag, acc); if (isk != null) { Resume.Clear(); Log("navrat ovladajiciho jednorazovym klicem (po vypadku spojeni, odhlaseni/prihlaseni nebo restartu)"); } }
                            okp = isk != null;
                            if (okp) proofAcct = acc;
                        }
                    }
                    // Success stores the key and account for StartSession and ends the lockout
                    // doubling; pwFails is not reset here.
                    if (okp) { lock (verified) verified[n] = (DateTime.UtcNow, isk, proofAcct); pwLockRounds = 0; }
                    else if (countsAsFailure)
                    {
                        //Five failures earn a pause and a fresh password.
                        if (++pwFails >= 5)
                        {
                            // The pause is 1 << (rounds - 1) minutes capped at 60: round 1 gives
                            // 1, round 3 gives 4, round 7 gives 64, so 60.
                            pwLockRounds++;
                            //The pause length doubles on each subsequent round (1, 2, 4, ... min, at most an hour).
                            pwLockUntil = DateTime.UtcNow.AddMinutes(Math.Min(60, 1 << Math.Min(6, pwLockRounds - 1)));
                            Log("5 chybnych hesel - nove heslo, pauza do " + pwLockUntil.ToLocalTime().ToString("HH:mm"));
                            // NewPassword also puts pwFails back to 0 and drops earlier verified
                            // proofs.
                            NewPassword();
                        }
                    }
                    // Only the outcome is sent, never the reason.
                    await Send(new Dictionary<string, object> { ["t"] = "proof!", ["req"] = req, ["ok"] = okp });
                    break;
                }
                case "pair?": //technician without Trust certificate wants permanent access
                {
                    //The refusal rules are in TrustStore.PairRefusal; TryBeginPair keeps one session to one asking.
                    var pacctObj = o.TryGetValue("account", out var acV) ? acV as Dictionary<string, object> : null;
                    // The asking account is put into canonical form so it compares with the
                    // session's.
                    string pacct = pacctObj != null && pacctObj.TryGetValue("id", out var ai) ? Canon.Id(ai) : null;
                    // One snapshot of the active session is used for both the refusal check and
                    // the pairing.
                    var ps = Session;
                    //Fast carries no retained access.
                    string pdeny = Program.Fast ? FastNoPair : Trust == null ? "duvera neni nactena"
                        : TrustStore.PairRefusal(pacct, ps != null && !ps.IsClosed, ps?.Mode, ps?.PakeBound ?? false,
                            ps == null ? null : Canon.Id(ps.AccId), ps?.Auth2Acct, ps?.PairAk);
                    bool already = false;
                    // TryBeginPair is called only when nothing refused, so a second ask in the
                    // same session is caught here.
                    if (pdeny == null && !ps.TryBeginPair())
                    {
                        pdeny = "v teto relaci uz byla zadost o sparovani";
                        already = true;
                    }
                    if (pdeny != null)
                    {
                        Log("sparovani uctu " + (pacct ?? "?") + " odmitnuto bez dotazu: " + pdeny);
                        // Reason codes sent: the TrustStore.NoAuth2 refusal becomes "no_auth2", a
                        // repeat ask "already_asked", Fast "fast", and anything else "refused".
                        await Send(new Dictionary<string, object> { ["t"] = "pair!", ["req"] = req, ["ok"] = false, ["why"] = pdeny == TrustStore.NoAuth2 ? "no_auth2" : already ? "already_asked" : pdeny == FastNoPair ? "fast" : "refused" });
                        break;
                    }
                    // The consent dialog runs on its own task, so the control loop keeps reading;
                    // the reply comes later with the same req.
                    _ = Task.Run(() => PairAsync(ps, pacct, req));
                    break;
                }

                case "session":
                    StartSession(o);
                    break;
                case "end":
                {
                    string esid = S(o, "sid");
                    string endWhy = S(o, "why") ?? "";
                    // Sessions are matched by the server's sid.
                    var ending = Live().Where(x => x.Sid == esid).ToList();
                    //A session that already ended locally still hears the server's reason through the last end note.
                    var lastEnded = this.lastEnded;
                    // For these reasons the resume key is cleared, so the technician cannot come
                    // back with it.
                    bool security = endWhy == "revoked" || endWhy == "reported" || endWhy == "blocked" || endWhy == "security";
                    foreach (var s in ending) { if (security) Resume.Clear(); s.ServerEnd(endWhy); }
                    // With no live match, the note of the last ended session with that sid still
                    // receives the reason.
                    if (ending.Count == 0 && lastEnded != null && lastEnded.Sid == esid) { if (security) Resume.Clear(); lastEnded.Resolve(endWhy); }
                    break;
                }
            }
        }

        /// Asks the user at the PC whether to pair the account; pins it only while the session still stands.
        async Task PairAsync(HostSession ps, string pacct, object req)
        {
            bool ok = false;
            bool timeout = false;
            try
            {
                // The key is read before the dialog, so the key pinned is the one whose
                // fingerprint the user saw.
                string pak = ps.PairAk;
                (ok, timeout) = await HostUI.AskPair(ps.Name, ps.Email, TrustCrypto.Fingerprint(pak));
                // After consent the session must still be open, still the active one, and its
                // token not revoked, or nothing is pinned.
                if (ok && (ps.IsClosed || !ReferenceEquals(Session, ps) || (ps.Tk != null && Trust.IsRevoked(ps.Tk)))) { ok = false; Log("sparovani: relace mezitim skoncila - nic nepripnuto"); }
                // PinPair can still refuse and return false.
                if (ok) ok = Trust.PinPair(pacct, pak, ps.Tk);
                if (ok) Changed?.Invoke();
            }
            catch (Exception e) { ok = false; Log("sparovani: " + e.Message); }
            // A reply is always attempted; timeout is reported only with a refusal, and send
            // errors are ignored.
            try { await Send(new Dictionary<string, object> { ["t"] = "pair!", ["req"] = req, ["ok"] = ok, ["timeout"] = !ok && timeout }); } catch { }
        }

        void SetAcl(Dictionary<string, object> o, string key)
        {
            var list = new List<Dictionary<string, object>>();
            // Entries that are not JSON objects are skipped.
            if (o.TryGetValue(key, out var lv) && lv is ArrayList al) foreach (var e in al) if (e is Dictionary<string, object> d) list.Add(d);
            var rev = o.TryGetValue("revoked", out var rv) && rv is ArrayList ra ? ra.OfType<string>() : null;
            // The list counts as complete only when "complete" is the boolean true.
            bool completeList = o.TryGetValue("complete", out var cv) && cv is bool cb && cb;
            // Known IDs are put into canonical form, and those that fail to convert are dropped.
            var known = o.TryGetValue("known", out var kv) && kv is ArrayList ka ? ka.Cast<object>().Select(x => Canon.Id(x)).Where(x => x != null).ToList() : null;
            // Without a trust store the access list becomes empty.
            Acl = Trust != null ? Trust.ApplyServerAcl(list, rev, completeList, known) : new List<Dictionary<string, object>>();
            foreach (var s in Live().ToList())
            {
                // A paired session whose account is gone from the new list is closed and loses its
                // resume key.
                if (s.Mode == "paired" && !Acl.Any(e => { object v; return Canon.Id(e.TryGetValue("account", out v) ? v : null) == Canon.Id(s.AccId); }))
                {
                    Resume.Clear();
                    s.Close("odebrano");
                }
                else if (s.Tk != null && Trust != null && Trust.IsRevoked(s.Tk)) { Resume.Clear(); s.Close("odebrano"); }
            }
        }

        void StartSession(Dictionary<string, object> o)
        {
            // Missing fields become "", and an empty sid is rejected below.
            string sid = S(o, "sid") ?? "", key = S(o, "key") ?? "", mode = S(o, "mode") ?? "", n = S(o, "n") ?? "";
            // With no account, accId is -1; a non-object account gives null, so names fall back to
            // "?" and "".
            var acctObj = o.TryGetValue("account", out var av) ? av as Dictionary<string, object> : new Dictionary<string, object>();
            long accId = acctObj != null && acctObj.TryGetValue("id", out var ai) ? Convert.ToInt64(ai) : -1;
            bool okv = false; byte[] isk = null;
            if (mode == "password")
            {
                // A verified entry is removed whether or not it matches, so a nonce opens at most
                // one session.
                lock (verified)
                    if (verified.TryGetValue(n, out var v))
                    {
                        //The CPace proof names this exact account (Finish), so the session must be for the same account
                        if ((DateTime.UtcNow - v.At).TotalSeconds < 60 && v.Isk != null && v.Acct == accId) { okv = true; isk = v.Isk; }
                        verified.Remove(n);
                    }
            }
            //A paired session is admitted only for an account in the ACL; its entry may make it view-only.
            Dictionary<string, object> entry = null;
            // Paired access never applies in Fast mode and needs both an access-list entry and a
            // loaded trust store.
            if (mode == "paired" && !Program.Fast) { entry = Acl.FirstOrDefault(e => e.TryGetValue("account", out var a) && Convert.ToInt64(a) == accId); okv = entry != null && Trust != null; }
            // The session is view-only when the server asks for it or the access-list entry says
            // so.
            bool viewOnly = (o.TryGetValue("view", out var vv) && vv is bool vb && vb)
                || (entry != null && entry.TryGetValue("view", out var fv) && fv is bool fb && fb);
            // A rejection is only logged; no reply is sent.
            if (!okv || sid.Length == 0)
            {
                Log("odmitnuto sezeni " + sid + " (" + mode + ")");
                return;
            }
            // A missing limit becomes 0.
            int limit = o.TryGetValue("limit", out var lim) ? Convert.ToInt32(lim) : 0;
            var s = new HostSession(this, identity, sid, key, mode, S(acctObj, "name") ?? "?", S(acctObj, "email") ?? "", limit) { ViewOnly = viewOnly, AccId = accId, Isk = isk };
            // Starting a password session starts the claim cooldown; SessionEnded marks it again
            // at the end.
            if (mode == "password") MarkPasswordSession();
            //A session displaced from its slot is closed.
            slots.Offer(s)?.Close("nahrazeno");
            // Only the view-only case gets an extra log line here.
            if (viewOnly) Log("pripojeni jen ke sledovani: " + (S(acctObj, "email") ?? "?"));
            s.Start();
        }

        /// Server accepted this session: from now on it serves and the previous one ends.
        internal bool Promote(HostSession s)
        {
            // Fails for a closed session or when the slots refuse; old receives the session it
            // replaces.
            if (s.IsClosed || !slots.Promote(s, out var old)) return false;
            // A lock deferred from the previous session now becomes this session's lock-on-end,
            // the deferral ends and its timer is disposed.
            s.Promoted = true;
            //A lock deferred until this session's acceptance now applies to it.
            if (s.LockIfUnpromoted) { s.LockOnEnd = true; lockDefer.Done(); lockTimer?.Dispose(); }
            // Wakes whatever waits for this session to be accepted.
            s.SignalAccepted();
            //The new session may inherit the lock-on-end of the one it replaces.
            if (old != null && SessionEnd.InheritLock(false, old.LockOnEnd, old.AccId, s.AccId)) s.LockOnEnd = true;
            // The replaced session is closed only after the new one is marked and signalled.
            if (old != null)
            {
                // The log tells whether the same technician reconnected.
                Log(old.AccId > 0 && old.AccId == s.AccId ? "nova relace overena - predchozi konci (nahrazeno novym pripojenim tehoz technika)" : "nova relace overena - predchozi konci");
                old.Close("nahrazeno");
            }
            Changed?.Invoke();
            return true;
        }

        /// The ending session would lock the PC: if a new session of the same technician waits for acceptance, the lock is deferred to it.
        internal bool DeferLock(HostSession from)
        {
            // Only the pending session can take over a lock.
            var other = slots.Pending;
            // When there is no pending session, it is the ending one, or SessionEnd.DeferLock says
            // no, the deferral is finished and false makes the caller lock now.
            if (other == null || ReferenceEquals(other, from) || !SessionEnd.DeferLock(true, from.AccId, other.AccId, !other.IsClosed)) { lockDefer.Done(); return false; }
            // A deferral whose window has already run out locks now.
            if (!lockDefer.TryDefer(out bool arm, out int ms)) { Log("po odpojeni zamknout: nove pripojeni se vcas neoverilo - zamykam"); return false; }
            other.LockIfUnpromoted = true;
            //If new session reached Closed in the meantime, remove any lock that other thread may have just set.
            if (other.IsClosed) { lockDefer.Done(); return false; }
            // Only the deferral that arms the window starts the timer, and any earlier timer is
            // disposed first.
            if (arm)
            {
                lockTimer?.Dispose();
                // Fires once, ms + 50 milliseconds later, to check the deadline.
                lockTimer = new Timer(_ => LockDeadline(), null, ms + 50, System.Threading.Timeout.Infinite);
                // WindowMs is shown in whole seconds.
                Log("po odpojeni zamknout: ceka se na overeni noveho pripojeni tehoz technika (nejvys " + LockDefer.WindowMs / 1000 + " s)");
            }
            return true;
        }

        /// <summary>
        /// Runs on the timer when the lock window may have run out.
        /// </summary>
        void LockDeadline()
        {
            // Does nothing unless lockDefer reports Expired.
            if (!lockDefer.Expired) return;
            var other = slots.Pending;
            // A pending session still holding a deferred lock and not accepted in time is closed.
            if (other != null && other.LockIfUnpromoted && !other.IsClosed) other.Close("lhuta zamku");
            lockDefer.Done();
        }

        /// <summary>
        /// The window is measured on a monotonic stopwatch, so changes to the wall clock do not
        /// move it.
        /// </summary>
        readonly LockDefer lockDefer = new LockDefer(() => lockClock.ElapsedMilliseconds);

        static readonly Stopwatch lockClock = Stopwatch.StartNew();

        /// A password session starts the claim cooldown (PasswordCooldown).
        void MarkPasswordSession() => pwCooldown?.Mark();

        /// Whether a claim must wait; a live password session counts.
        internal bool ClaimCoolingDown()
        {
            // A live password session counts as a viewer.
            bool hasViewer = Live().Any(x => x.Mode == "password" && !x.IsClosed);
            // Until Init creates the cooldown, claims always count as cooling down.
            return pwCooldown == null || pwCooldown.Active(hasViewer);
        }
        PasswordCooldown pwCooldown;
        /// <summary>
        /// Written when a session ends and read by the message handler, on different threads.
        /// </summary>
        volatile EndNote lastEnded;

        /// <summary>
        /// Pending claimer queries keyed by request ID, completed by the "claimer!" handler.
        /// </summary>
        readonly ConcurrentDictionary<string, TaskCompletionSource<Dictionary<string, object>>> claimerAsks = new ConcurrentDictionary<string, TaskCompletionSource<Dictionary<string, object>>>();
        async Task<(string Email, string Name, bool? Match, string Err)> Claimer(string acct, string akpub)
        {
            // With no connection, or more than 4 queries pending, the answer is "offline" and
            // nothing is sent.
            if (!Online || claimerAsks.Count > 4) { Log("claimer: bez spojeni se serverem"); return (null, null, null, "offline"); }
            // 12 random bytes give a 24-character hex request ID.
            string req = BitConverter.ToString(HostCrypto.Random(12)).Replace("-", "");
            // Continuations run asynchronously, so completing this from Handle does not run the
            // rest of Claimer on the receive loop.
            var tcs = new TaskCompletionSource<Dictionary<string, object>>(TaskCreationOptions.RunContinuationsAsynchronously);
            claimerAsks[req] = tcs;
            try
            {
                await Send(new Dictionary<string, object> { ["t"] = "claimer?", ["req"] = req, ["account"] = acct, ["akpub"] = akpub });
                // The server gets 5 s to answer.
                bool responded = await Task.WhenAny(tcs.Task, Task.Delay(5000)) == tcs.Task;
                if (!responded) { Log("claimer: server neodpovedel"); return (null, null, null, "timeout"); }
                var j = tcs.Task.Result;
                // An answer naming a different account is treated as an error.
                if ((Canon.Id(j.TryGetValue("account", out var ca) ? ca : null)) != acct) return (null, null, null, "error");
                bool? match = j.TryGetValue("akmatch", out var m) && m is bool b ? b : (bool?)null;
                string err = S(j, "err");
                // A missing "akmatch" yields "old"; otherwise only "rate" and "bad_akpub" are
                // passed on as errors.
                return (S(j, "email"), S(j, "name"), match, !match.HasValue ? "old" : (err == "rate" || err == "bad_akpub") ? err : null);
            }
            catch (Exception e) { Log("claimer: " + e.Message); return (null, null, null, "error"); }
            finally { claimerAsks.TryRemove(req, out _); }
        }

        /// <summary>
        /// Called when a session ends; it records the end note, frees the slot and rotates the
        /// password after a password session.
        /// </summary>
        internal void SessionEnded(HostSession s)
        {
            lastEnded = s.EndLog;
            if (s.Mode == "password") MarkPasswordSession();
            slots.End(s);
            // The password used for this session is never reused.
            if (s.Mode == "password") NewPassword(); //Password is not reused after session
            Changed?.Invoke();
        }

        /// Removes access from a technician: forgets the account, tells the server and ends the account's sessions.
        internal void Revoke(long acc)
        {
            // The account is removed locally first; the message to the server is sent without
            // awaiting, and the account's sessions close at once.
            Trust?.RemoveAccount(Canon.Id(acc));
            Send(new Dictionary<string, object> { ["t"] = "revoke", ["account"] = acc });
            foreach (var s in Live().ToList())
                if (s.AccId == acc) { Resume.Clear(); s.Close("odebrano"); }
        }

        /// Either session is live.
        internal bool HasLive => Live().Any();

        /// Ends every session after an error of the user interface.
        internal void EndAllForUiError()
        {
            // The resume key is cleared first, so no session comes back through it.
            Resume.Clear();
            foreach (var s in Live().ToList()) { Send(new Dictionary<string, object> { ["t"] = "end", ["sid"] = s.Sid }); s.Close("chyba okna"); }
        }

        internal void EndSession()
        {
            var s = Session;
            // The server is told before the session closes locally.
            if (s != null) { Send(new Dictionary<string, object> { ["t"] = "end", ["sid"] = s.Sid }); s.Close("pocitac"); }
        }

        /// Reports the session from the user's PC (HostForm) and ends it.
        internal void Report()
        {
            var s = Session;
            // The report is sent, then the session closes locally.
            if (s != null) { Send(new Dictionary<string, object> { ["t"] = "report", ["sid"] = s.Sid, ["reason"] = "nahlaseno na pocitaci" }); s.Close("nahlaseno"); }
        }

        internal void EndRelay(string sid)
        {
            // Sent without awaiting the result.
            Send(new Dictionary<string, object> { ["t"] = "end", ["sid"] = sid });
        }

        internal async Task<Dictionary<string, object>> Claim(long accId, Dictionary<string, object> req = null)
        {
            // A claim needs the identity key and a 9-character device ID; otherwise the result is
            // null.
            if (identity == null || DeviceId.Length != 9) return null;
            // Fast mode never hands out permanent access.
            if (Program.Fast) return new Dictionary<string, object> { ["err"] = FastNoPair };
            string acct = Canon.Id(accId);
            object akv, chv;
            // akpub and chain are optional in the request.
            string akpub = req != null && req.TryGetValue("akpub", out akv) ? akv as string : null;
            object chain = req != null && req.TryGetValue("chain", out chv) ? chv : null;
            var live = Session; bool hasViewer = live != null && !live.IsClosed;
            //OwnerClaim.Ask combines the server's answer with the user's consent.
            var (res, wire, reason) = await OwnerClaim.Ask(Trust, acct, akpub, chain, () => Claimer(acct, akpub), hasViewer, ClaimCoolingDown(), HostUI.AskClaim);
            // A refusal returns the wire code chosen by OwnerClaim.
            if (res == null) { Log("prirazeni k uctu " + accId + " odmitnuto: " + reason); return new Dictionary<string, object> { ["err"] = wire }; }
            // Checked again after the dialog, because a password session may have started while
            // the user was deciding.
            if (ClaimCoolingDown()) { Log("prirazeni k uctu " + accId + " odmitnuto: behem okna zacala relace heslem"); return new Dictionary<string, object> { ["err"] = OwnerClaim.CooldownErr }; }
            // An owner change during the claim gets its own translated message; other pin failures
            // get BadKeyErr.
            if (!Trust.PinOwner(res, out var why)) { Log("pripnuti majitele odmitnuto: " + why); return new Dictionary<string, object> { ["err"] = why == "majitel se mezitim zmenil" ? Tr.T("host.claim.ownerchanged") : OwnerClaim.BadKeyErr }; }
            Log("prirazeni k uctu " + accId + " potvrzeno u pocitace (" + res.Kind + ")");
            Changed?.Invoke();
            // The signature covers "teltario-claim-v1|" + ID + "|" + account + "|" + Unix seconds,
            // and ts is returned so the receiver can check it.
            long ts = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            return new Dictionary<string, object> { ["id"] = DeviceId, ["ts"] = ts, ["sig"] = HostCrypto.Sign(identity, "teltario-claim-v1|" + DeviceId + "|" + accId + "|" + ts) };
        }

        //HostUI asks the person at the PC; without its window the answer is (false, false), a refusal.
        internal static Func<HostSession, CancellationToken, Task<(bool, bool)>> ConsentEach = HostUI.AskSession;
    }
}

using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace TeltaRio
{
    internal static partial class Updater
    {
        // Na serveru: {"ver":"0.7.29.0","sig":"<podpis CMS v base64>"} a vedle program.
        static string Feed => HostAgent.Broker + "/api/app/latest";
        static string ExeUrl => HostAgent.Broker + "/api/app/TeltaRio.exe";

        // Novejsi verze ceka, az skonci pripojeni.
        static bool pending;
        static Timer webTimer;

        internal static async Task<(Version Ver, string Sig)> Latest()
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(30) })
            {
                var d = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await http.GetStringAsync(Feed));
                Version v = SetupGate.Parse(d != null && d.TryGetValue("ver", out object vv) ? vv as string : null);
                if (v == null) throw new InvalidDataException("server nevratil verzi");
                return (v, d.TryGetValue("sig", out object sv) ? sv as string : null);
            }
        }

        internal static async Task<byte[]> Download()
        {
            using (var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5), MaxResponseContentBufferSize = 64 << 20 })
                return await http.GetByteArrayAsync(ExeUrl);
        }

        /// <summary>Zkontrolovat aktualizace (zasobnik, stranka): text pro uzivatele, nebo null.</summary>
        internal static async Task<string> UpdateNow()
        {
            if (Program.Portable) return Tr.T("upd.portable");
            (Version Ver, string Sig) f;
            try { f = await Latest(); }
            catch (Exception e) { return Tr.F("upd.checkerr", e.Message); }
            AvailableVer = f.Ver > Current ? f.Ver.ToString() : null;
            if (AvailableVer == null) return Tr.F("upd.latest", Current.ToString(3));
            // Technik pripojeny k tomuto pocitaci v tomto procesu: aktualizace se dokonci po konci pripojeni.
            if (HostAgent.I.Session != null) { pending = true; return Tr.T("upd.waits"); }
            if (Program.Sessions.Exists(s => s.Live) && MessageBox.Show(Program.Panel, Tr.F("upd.ask", f.Ver.ToString(3)), "NS Remote",
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
                return null;
            byte[] exe;
            try { exe = await Download(); }
            catch (Exception e) { return Tr.F("upd.checkerr", e.Message); }
            return Program.ApplyUpdate(exe, f.Sig);
        }

        /// <summary>
        /// Kontrola na webu z UI vlakna panelu: prvni za minutu, pak za hodinu, a dokud novejsi verze ceka
        /// na konec pripojeni, kazdou minutu. Bez pripojeni se aktualizace nainstaluje sama.
        /// </summary>
        internal static void StartWebCheck()
        {
            if (Program.Portable || webTimer != null) return;
            webTimer = new Timer { Interval = SvcUpdate.PanelWebMs(true) };
            webTimer.Tick += async (s, e) =>
            {
                webTimer.Stop();
                try { await WebCheck(); }
                catch (Exception x) { HostAgent.Log("aktualizace: " + x.Message); }
                webTimer.Interval = SvcUpdate.PanelWebMs(pending);
                webTimer.Start();
            };
            webTimer.Start();
        }

        static async Task WebCheck()
        {
            var f = await Latest();
            AvailableVer = f.Ver > Current ? f.Ver.ToString() : null;
            pending = AvailableVer != null;
            if (!pending || HostAgent.I.Session != null || Program.Sessions.Exists(s => s.Live)) return;
            byte[] exe = await Download();
            MainForm m = Program.Panel;
            string err = Program.ApplyUpdate(exe, f.Sig, m == null || !m.Visible);
            // Odmitnuta aktualizace se zkusi znovu az za hodinu.
            if (err != null) { pending = false; HostAgent.Log("aktualizace na " + f.Ver + ": " + err); }
        }
    }
}

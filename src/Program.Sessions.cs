/*
 * Tracks the open session windows and keeps the panel told about them. Sessions are keyed by PcId:
 * a plain id for direct sessions and "b:" plus the id for broker sessions, so opening the same key
 * again brings the existing window forward. Each change to the list calls NotifySessions, which
 * posts the ids and the live ids to the panel as JSON, except while Exiting. ApplyUpdate writes
 * the open ids to a reopen file before installing, and ReopenAfterUpdate restores the direct
 * sessions from it on the next start.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace TeltaRio
{
    static partial class Program
    {
        internal static MainForm Panel;
        internal static KeyHook Keys;
        internal static string Account;
        internal static bool Exiting;
        /// <summary>
        /// Order of this list is the order of the ids the panel receives.
        /// </summary>
        internal static readonly List<SessionForm> Sessions = new List<SessionForm>();
        internal static void PruneSessions()
        {
            // Drops null, disposed and closing windows; the panel is notified only when at least
            // one entry was removed and the app is not exiting.
            if (TabPick.Prune(Sessions, x => x == null || x.IsDisposed || x.ClosingNow) > 0 && !Exiting) NotifySessions();
        }
        internal static void OpenSession(string id, string name)
        {
            // zavrena okna pryc pred kontrolou zda uz je session otevrena
            PruneSessions();
            // Searches the pruned list, so a window that is closing is not reused and a fresh one
            // is created instead.
            SessionForm s = Sessions.Find(x => x.PcId == id);
            if (s == null)
            {
                s = new SessionForm(id, name);
                Sessions.Add(s);
                // The new window is also handed to the session host, which may show it as a tab.
                SessionHost.Get().Add(s);
                NotifySessions();
            }
            ShowSession(s);
        }
        internal static void OpenBroker(string id, string name, string mode, string pw)
        {
            // The "b:" prefix keeps broker keys apart from direct session ids, so both kinds can
            // be open for the same id.
            string key = "b:" + id;
            PruneSessions();
            SessionForm s = Sessions.Find(x => x.PcId == key);
            if (s == null)
            {
                s = new SessionForm(key, name, new SessionForm.BrokerParams { Id = id, Mode = mode, Pw = pw });
                Sessions.Add(s);
                SessionHost.Get().Add(s);
                NotifySessions();
            }
            ShowSession(s);
        }
        internal static void OpenBrokerAi(string id, string name, string aiHandle, string client)
        {
            string key = "b:" + id;
            PruneSessions();
            // An AI-started broker session never reuses or brings forward an existing window; if
            // the key is already open the call does nothing.
            if (Sessions.Exists(x => x.PcId == key)) return;
            // AI sessions always use "paired" mode with an empty password.
            SessionForm s = new SessionForm(key, name, new SessionForm.BrokerParams { Id = id, Mode = "paired", Pw = "" });
            s.AiHandle = aiHandle;
            s.AiClient = AiNotice.CleanName(client);
            Sessions.Add(s);
            SessionHost.Get().Add(s);
            NotifySessions();
            ShowSession(s);
        }
        static void ShowSession(SessionForm s)
        {
            if (s.IsDisposed) return;
            // A session inside a live host is shown by selecting its tab; a standalone window is
            // restored from minimized and activated.
            if (s.Host != null && !s.Host.IsDisposed) { s.Host.Select(s); return; }
            if (s.WindowState == FormWindowState.Minimized) s.WindowState = FormWindowState.Normal;
            s.Activate();
        }
        internal static void AccountChanged(WebForm from, string data)
        {
            // Copies the list so the panel can be added, then skips the sender so the window that
            // changed the account does not get its own change echoed back.
            var all = new List<WebForm>(Sessions);
            all.Add(Panel);
            foreach (WebForm w in all)
                if (w != null && w != from) w.Post("{\"t\":\"acct\",\"data\":" + WebForm.Js(data) + "}");
        }
        internal static void SessionClosed(SessionForm s)
        {
            // Remove does nothing if the window was already pruned; the panel is still notified
            // unless the app is exiting.
            Sessions.Remove(s);
            if (!Exiting) NotifySessions();
        }
        internal static void NotifySessions()
        {
            // Example: with sessions "a" (live) and "b:x" (not live) the panel gets ids
            // ["a","b:x"] and live ["a"].
            Panel?.Post("{\"t\":\"sessions\",\"ids\":" + WebForm.Js(Sessions.ConvertAll(x => x.PcId))
                + ",\"live\":" + WebForm.Js(Sessions.FindAll(x => x.Live).ConvertAll(x => x.PcId)) + "}");
        }
        // po dobehu instalatoru: sessions se otevrou zas
        internal static void ReopenAfterUpdate()
        {
            string[] lines;
            // The file is deleted right after reading so a later start does not reopen the
            // sessions again; any file error skips reopening.
            try { if (!File.Exists(ReopenFile)) return; lines = File.ReadAllLines(ReopenFile); File.Delete(ReopenFile); } catch { return; }
            // b: jsou docasne, vazane na soket ktery se zavrel spolu s panelem
            foreach (string l in lines)
                if (l.Trim().Length > 0 && !l.StartsWith("b:")) OpenSession(l.Trim(), null);
        }
        internal static string ApplyUpdate(byte[] exe, string sig, bool hidden = false)
        {
            // Blocks a second update while one is in progress; after a successful one the flag
            // stays set because the app exits.
            if (updating) return null;
            updating = true;
            // Open ids are saved before the installer runs; if saving fails the update still goes
            // ahead without a reopen list.
            try { File.WriteAllLines(ReopenFile, Sessions.ConvertAll(x => x.PcId)); } catch { }
            string err = Updater.Apply(exe, sig, hidden);
            if (err != null)
            {
                updating = false;
                // On failure the reopen file is removed so a normal restart does not reopen
                // sessions.
                try { File.Delete(ReopenFile); } catch { }
                return err;
            }
            ExitAll();
            return null;
        }
        internal static void ExitAll()
        {
            // Set first so that closing windows does not post session updates to a panel that is
            // closing too.
            Exiting = true;
            // Iterates a copy because closing a window calls SessionClosed, which removes it from
            // Sessions.
            foreach (SessionForm s in Sessions.ToArray()) s.Close();
            Panel?.Close();
        }
    }
}

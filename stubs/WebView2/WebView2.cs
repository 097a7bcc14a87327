// Stand-in for the WebView2 control (Microsoft.Web.WebView2.WinForms), used only where Windows
// and the WebView2 runtime are absent. It renders nothing: a plain text area shows the address
// the control was sent to. Each line of standard input becomes a message from a page, raised on
// the UI thread: a bare line from the panel's page, a line that starts with a window's title from
// the page in that window.
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        static readonly List<WebView2> views = new List<WebView2>();
        static Thread reader;
        readonly TextBox address = new TextBox { Multiline = true, ReadOnly = true, Dock = DockStyle.Fill };

        public WebView2() { Controls.Add(address); }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
                lock (views)
                {
                    views.Add(this);
                    if (reader == null) (reader = new Thread(Read) { IsBackground = true, Name = "webview2-stdin" }).Start();
                }
            }
            return Task.CompletedTask;
        }

        internal void ShowAddress(string uri) { address.Text = uri; }

        protected override void Dispose(bool disposing)
        {
            lock (views) views.Remove(this);
            base.Dispose(disposing);
        }

        static void Read()
        {
            string line;
            while ((line = Console.In.ReadLine()) != null)
            {
                WebView2 any;
                lock (views) any = views.Find(v => v.IsHandleCreated);
                if (any == null) continue;   // no page is open to send it
                string json = line;
                try { any.BeginInvoke(new Action(() => Deliver(json))); }
                catch (InvalidOperationException) { }   // the window closed meanwhile
            }
        }

        // "{...}" goes to the first page opened (the panel's); "Title {...}" to the page in the
        // window of that title (a viewer's title is the computer's name).
        static void Deliver(string line)
        {
            int at = line.IndexOf('{');
            string title = at > 0 ? line.Substring(0, at).Trim() : "";
            WebView2 to;
            lock (views) to = views.Find(v => v.IsHandleCreated && (title == "" || v.FindForm()?.Text == title));
            if (to != null) to.CoreWebView2.Receive(at > 0 ? line.Substring(at) : line);
            else Console.Error.WriteLine("WebView2 stand-in: no window titled " + title);
        }
    }
}

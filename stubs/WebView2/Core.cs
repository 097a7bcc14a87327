// Stand-in for Microsoft.Web.WebView2.Core, used only where Windows and the WebView2 runtime are
// absent. It holds only what the program calls and renders nothing: Navigate shows the address
// in the control, each posted message goes to standard output as one line, and WebView2.cs turns
// each line of standard input into a message from the page.
using System;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        CoreWebView2Environment() { }

        // There is no loader DLL to find.
        public static void SetLoaderDllFolderPath(string folderPath) { }

        public static Task<CoreWebView2Environment> CreateAsync(string userDataFolder = null,
            CoreWebView2EnvironmentOptions options = null)
        {
            // Options and the data folder are ignored and the task always succeeds; the real
            // CreateAsync starts the browser runtime and fails with
            // WebView2RuntimeNotFoundException when none is installed.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2EnvironmentOptions
    {
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments) { }
    }

    public sealed class WebView2RuntimeNotFoundException : Exception { }

    public sealed class CoreWebView2
    {
        readonly WinForms.WebView2 view;
        internal string Source;

        internal CoreWebView2(WinForms.WebView2 view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

#pragma warning disable CS0067   // no page here asks for a permission or a new window
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
#pragma warning restore CS0067
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        /// <summary>
        /// Both navigation events are raised synchronously before Navigate returns; the real
        /// control raises them later, asynchronously.
        /// </summary>
        public void Navigate(string uri)
        {
            var start = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, start);
            if (start.Cancel) return;
            Source = uri;
            view.ShowAddress(uri);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
        }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            Console.Out.WriteLine(webMessageAsJson);
        }

        // A line from standard input, as if the page shown had sent it.
        internal void Receive(string json)
        {
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(Source, json));
        }
    }

    public sealed class CoreWebView2Settings
    {
        /// <summary>
        /// These settings default to false here and change nothing; in the real class each one
        /// defaults to true.
        /// </summary>
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public string UserAgent { get; set; } = "Mozilla/5.0 (X11; Linux x86_64) WebView2-stand-in";
    }

    public enum CoreWebView2PermissionKind { ClipboardRead }
    public enum CoreWebView2PermissionState { Allow }

    public sealed class CoreWebView2PermissionRequestedEventArgs : EventArgs
    {
        public CoreWebView2PermissionKind PermissionKind { get; }
        public CoreWebView2PermissionState State { get; set; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public bool Handled { get; set; }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs { }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string json)
        { Source = source; WebMessageAsJson = json; }
        public string Source { get; }
        public string WebMessageAsJson { get; }
    }
}

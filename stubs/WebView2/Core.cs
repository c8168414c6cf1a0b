// Stand-in for Microsoft.Web.WebView2.Core, the Edge WebView2 renderer's core types. Nothing is
// rendered and no script runs: a navigation loads its address with an HTTP GET and the control
// shows the address and the outcome as text.
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using WebView2Control = Microsoft.Web.WebView2.WinForms.WebView2;

namespace Microsoft.Web.WebView2.Core
{
    /// <summary>
    /// A fixed string in this stub; the real call returns the installed runtime's version and
    /// throws WebView2RuntimeNotFoundException when no runtime is installed.
    /// </summary>
    public sealed class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString()
        {
            return "1.0.0-stand-in";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            if (!string.IsNullOrEmpty(userDataFolder)) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2Settings
    {
        public bool AreHostObjectsAllowed { get; set; } = true;
        public bool IsWebMessageEnabled { get; set; } = true;
    }

    public sealed class CoreWebView2
    {
        private readonly WebView2Control owner;

        internal CoreWebView2(WebView2Control owner) { this.owner = owner; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        // Raised by page scripts only, so the stand-in never raises these two.
#pragma warning disable 67
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
#pragma warning restore 67

        /// <summary>
        /// Only about:blank and addresses on this machine are loaded; this machine has no network,
        /// so any other address completes unsuccessfully without a request.
        /// </summary>
        public async void Navigate(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            Uri address;
            if (!Uri.TryCreate(uri, UriKind.Absolute, out address)) return;
            owner.Source = address;
            bool success = false;
            string outcome;
            if (uri == "about:blank") { success = true; outcome = "blank page"; }
            else if ((address.Scheme == "http" || address.Scheme == "https") && (address.Host == "127.0.0.1" || address.Host == "localhost"))
            {
                try
                {
                    using (var client = new HttpClient(new HttpClientHandler { UseProxy = false }))
                    using (var response = await client.GetAsync(address))
                    {
                        success = response.IsSuccessStatusCode;
                        outcome = (int)response.StatusCode + " " + response.ReasonPhrase;
                    }
                }
                catch (Exception exception) { outcome = exception.Message; }
            }
            else outcome = "not loaded: this machine has no network";
            // A later navigation may have started during the request; only the newest is shown.
            if (owner.Source != address) return;
            owner.Text = uri + Environment.NewLine + outcome;
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
        }

        /// <summary>
        /// The real method delivers the message to the loaded page; here it is dropped.
        /// </summary>
        public void PostWebMessageAsString(string message) { }
    }

    public sealed class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri) { Uri = uri; }
        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool success) { IsSuccess = success; }
        public bool IsSuccess { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        private CoreWebView2NewWindowRequestedEventArgs() { }
        public string Uri { get; private set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(); }
    }

    public sealed class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private CoreWebView2WebMessageReceivedEventArgs() { }
        public string Source { get; private set; }
        /// <summary>
        /// Always null in this stub, where the real method returns the string the page posted.
        /// </summary>
        public string TryGetWebMessageAsString() { return null; }
    }

    public sealed class CoreWebView2Deferral
    {
        internal CoreWebView2Deferral() { }
        public void Complete() { }
    }
}

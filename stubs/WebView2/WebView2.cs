// Stand-in for the Microsoft Edge WebView2 engine (a renderer, not rebuilt): only the members that
// Okno.cs and SilnikWebView2.cs use. It does not run the page: the page's side is the standard
// streams. Each line of standard input is one message from the page; each message to the page is
// one line of standard output.
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
        public WebView2RuntimeNotFoundException(string tekst) : base(tekst) { }
    }

    public class CoreWebView2EnvironmentOptions
    {
        /// <summary>
        /// Every argument is ignored in this stub; the real options are passed to the browser
        /// process the environment starts.
        /// </summary>
        public CoreWebView2EnvironmentOptions(string additionalBrowserArguments = null, string language = null,
            string targetCompatibleBrowserVersion = null, bool allowSingleSignOnUsingOSPrimaryAccount = false, object customSchemeRegistrations = null) { }
        public bool AreBrowserExtensionsEnabled { get; set; }
    }

    public class CoreWebView2Environment
    {
        const string WERSJA = "0.0.0.0 (stand-in)";

        // Like the real engine, no engine found (here: the folder named by
        // WEBVIEW2_BROWSER_EXECUTABLE_FOLDER does not exist) throws.
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder, CoreWebView2EnvironmentOptions options)
        {
            string folder = browserExecutableFolder ?? Environment.GetEnvironmentVariable("WEBVIEW2_BROWSER_EXECUTABLE_FOLDER");
            if (!string.IsNullOrEmpty(folder) && !Directory.Exists(folder))
                throw new WebView2RuntimeNotFoundException("Couldn't find a compatible Webview2 Runtime installation to host WebViews.");
            // Returns a fixed string and, when no folder is named, checks nothing, whereas
            // WebView2 looks for an installed runtime.
            return WERSJA;
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            GetAvailableBrowserVersionString(browserExecutableFolder, options);
            // Only the data folder is created; no browser process is started, unlike the real
            // environment.
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreDefaultScriptDialogsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsZoomControlEnabled { get; set; }
        public bool IsPinchZoomEnabled { get; set; }
        public bool IsSwipeNavigationEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
        public bool IsNonClientRegionSupportEnabled { get; set; }
    }

    public enum CoreWebView2PermissionState { Default, Allow, Deny }
    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited, RenderProcessUnresponsive }
    public enum CoreWebView2MemoryUsageTargetLevel { Normal, Low }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs { }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs { public string Uri { get; internal set; } public bool Handled { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs : EventArgs { public CoreWebView2PermissionState State { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs : EventArgs { public bool Cancel { get; set; } }
    public class CoreWebView2ProcessFailedEventArgs : EventArgs { public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; } public string Reason { get; internal set; } }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs { public string Source { get; internal set; } public string WebMessageAsJson { get; internal set; } }

    public class CoreWebView2
    {
        static readonly object zamek = new object();
        static TextWriter wyjscie;
        static bool czyta;
        readonly Control kontrolka;
        string adres;

        internal CoreWebView2(Control kontrolka) { this.kontrolka = kontrolka; }

        /// <summary>
        /// Changing these settings has no effect in this stub.
        /// </summary>
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2MemoryUsageTargetLevel MemoryUsageTargetLevel { get; set; }

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        // The page is not run, so the script has nowhere to go.
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) { return Task.FromResult(Guid.NewGuid().ToString()); }

        public void Navigate(string uri)
        {
            // Navigation completes at once on the UI thread with no page load, raising
            // NavigationStarting and NavigationCompleted only. NewWindowRequested,
            // PermissionRequested, DownloadStarting and ProcessFailed are never raised here,
            // unlike WebView2.
            kontrolka.BeginInvoke((Action)(() =>
            {
                var start = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
                NavigationStarting?.Invoke(this, start);
                if (start.Cancel) return;
                adres = uri;
                kontrolka.Text = uri;
                kontrolka.Invalidate();
                NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs());
                Czytaj();
            }));
        }

        public void Reload() { if (adres != null) Navigate(adres); }

        public void PostWebMessageAsJson(string webMessageAsJson)
        {
            lock (zamek)
            {
                if (wyjscie == null) wyjscie = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false));
                wyjscie.WriteLine(webMessageAsJson);
                wyjscie.Flush();
            }
        }

        [StructLayout(LayoutKind.Sequential)] struct pollfd { public int fd; public short events, revents; }
        [DllImport("libc")] static extern int poll(ref pollfd fds, uint nfds, int timeout);

        // Standard input is read once for the whole run, on a background thread; each line goes to
        // the page's current address on the UI thread. The thread waits in poll with a timeout and
        // reads only what poll says is there: a thread blocked in a read can keep Mono from ending.
        void Czytaj()
        {
            if (czyta) return;
            czyta = true;
            new Thread(() =>
            {
                var wejscie = Console.OpenStandardInput(0);
                var bufor = new byte[65536];
                var linia = new MemoryStream();
                var p = new pollfd { fd = 0, events = 1 };   // POLLIN
                while (true)
                {
                    if (poll(ref p, 1, 200) <= 0) continue;
                    int n = wejscie.Read(bufor, 0, bufor.Length);
                    // At the end of input a last line without a newline still goes to the page.
                    bool koniec = n <= 0;
                    if (koniec) { bufor[0] = (byte)'\n'; n = 1; }
                    for (int i = 0; i < n; i++)
                    {
                        if (bufor[i] != (byte)'\n') { linia.WriteByte(bufor[i]); continue; }
                        string tekst = Encoding.UTF8.GetString(linia.ToArray()).TrimEnd('\r');
                        linia.SetLength(0);
                        if (tekst.Trim().Length == 0) continue;
                        try
                        {
                            kontrolka.BeginInvoke((Action)(() => WebMessageReceived?.Invoke(this,
                                new CoreWebView2WebMessageReceivedEventArgs { Source = adres, WebMessageAsJson = tekst })));
                        }
                        catch { return; }
                    }
                    if (koniec) return;
                }
            }) { IsBackground = true }.Start();
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    // The control paints the page's address, so a screenshot shows which page is up.
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // The environment is ignored and the core is created before the returned task, which
            // is already complete; WebView2 starts the browser and completes later.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.CompletedTask;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            TextRenderer.DrawText(e.Graphics, "WebView2 (stand-in): " + Text, Font, new Point(12, 40), ForeColor);
        }
    }
}

// Stand-in for the Microsoft Edge WebView2 Runtime behind Microsoft.Web.WebView2.Core, which exists
// only on Windows: only the members Jalnedex.Desktop calls. There is no browser process and no page
// script: Navigate fetches the address over HTTP and shows the text that came back, so ProcessFailed,
// NewWindowRequested and WindowCloseRequested are never raised.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder = null)
        {
            return "stand-in (no Edge WebView2 Runtime)";
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        private readonly TextBox view;

        internal CoreWebView2(TextBox view)
        {
            this.view = view;
            Settings = new CoreWebView2Settings();
        }

        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
#pragma warning disable 67
        public event EventHandler<CoreWebView2ProcessFailedEventArgs> ProcessFailed;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;
#pragma warning restore 67

        // 在界面线程上调用：取页面放到线程池，完成事件回到界面线程。
        public async void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (starting.Cancel) return;
            CoreWebView2NavigationCompletedEventArgs completed = new CoreWebView2NavigationCompletedEventArgs();
            try
            {
                view.Text = await Task.Run(delegate ()
                {
                    using (WebClient client = new WebClient { Encoding = Encoding.UTF8 }) return client.DownloadString(uri);
                });
                completed.IsSuccess = true;
            }
            catch (Exception error)
            {
                WebExceptionStatus status = error is WebException ? ((WebException)error).Status : WebExceptionStatus.UnknownError;
                completed.WebErrorStatus = status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect :
                    status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved :
                    status == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout : CoreWebView2WebErrorStatus.Unknown;
            }
            Source = uri;
            if (NavigationCompleted != null) NavigationCompleted(this, completed);
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs
    {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }

    public class CoreWebView2ProcessFailedEventArgs
    {
        public CoreWebView2ProcessFailedKind ProcessFailedKind { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { return new CoreWebView2Deferral(); }
    }

    public class CoreWebView2Deferral : IDisposable
    {
        public void Complete() { }
        public void Dispose() { }
    }

    public enum CoreWebView2ProcessFailedKind { BrowserProcessExited, RenderProcessExited }

    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, HostNameNotResolved }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }
}

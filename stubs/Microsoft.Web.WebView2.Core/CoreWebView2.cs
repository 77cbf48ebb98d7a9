/*
 * Stand-in for the WebView2 runtime (Edge), which does not exist off Windows: it renders nothing
 * and runs no scripts, answers from WebResourceRequested or by HTTP GET and hands on the text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebErrorStatus { Unknown, HostNameNotResolved, CannotConnect, OperationCanceled }
    public enum CoreWebView2PermissionState { Default, Deny }
    public enum CoreWebView2WebResourceContext { Document }
    [Flags] public enum CoreWebView2WebResourceRequestSourceKinds { Document = 1 }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = "Mozilla/5.0 Edg/120.0";
        public bool AreHostObjectsAllowed { get; set; }
        public bool IsWebMessageEnabled { get; set; }
        public bool AreDevToolsEnabled { get; set; }
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool AreBrowserAcceleratorKeysEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool IsBuiltInErrorPageEnabled { get; set; }
    }

    public class CoreWebView2NavigationStartingEventArgs { public string Uri { get; internal set; } public bool Cancel { get; set; } }
    public class CoreWebView2NavigationCompletedEventArgs
    {
        public bool IsSuccess { get; internal set; }
        public int HttpStatusCode { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }
    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }
    public class CoreWebView2WebResourceResponse { public Stream Content { get; internal set; } public int StatusCode { get; internal set; } }
    public class CoreWebView2WebResourceRequestedEventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs { public bool Handled { get; set; } }
    public class CoreWebView2DownloadStartingEventArgs { public bool Cancel { get; set; } }
    public class CoreWebView2PermissionRequestedEventArgs { public CoreWebView2PermissionState State { get; set; } }

    public class CoreWebView2Environment
    {
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            // The reason phrase and headers are dropped here, so handlers see only the stream and
            // the status; the runtime keeps both on the response.
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode };
        }
    }

    public class CoreWebView2
    {
        private readonly Action<string> zeigen;
        private readonly List<Regex> filter = new List<Regex>();

        internal CoreWebView2(Action<string> zeigen) { this.zeigen = zeigen; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public CoreWebView2Environment Environment { get; } = new CoreWebView2Environment();
        public string Source { get; private set; } = "about:blank";

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        // Declared so that handlers attach; the stand-in opens no windows, downloads, prompts or frames.
#pragma warning disable CS0067
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2DownloadStartingEventArgs> DownloadStarting;
        public event EventHandler<CoreWebView2PermissionRequestedEventArgs> PermissionRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> FrameNavigationStarting;
#pragma warning restore CS0067

        // Every request of the stand-in is a document, so only the address is matched; * stands for any text.
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context, CoreWebView2WebResourceRequestSourceKinds kinds)
        {
            filter.Add(new Regex("\\A" + Regex.Escape(uri).Replace("\\*", ".*") + "\\z"));
        }

        /// <summary>Returns at once; the navigation runs afterwards on the calling (UI) thread.</summary>
        public async void Navigate(string uri)
        {
            await Task.Yield();
            var beginn = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, beginn);
            var ende = new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = CoreWebView2WebErrorStatus.OperationCanceled };
            if (!beginn.Cancel)
            {
                Source = uri;
                ende = await Laden(uri);
            }
            NavigationCompleted?.Invoke(this, ende);
        }

        private async Task<CoreWebView2NavigationCompletedEventArgs> Laden(string uri)
        {
            var anfrage = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            if (filter.Exists(f => f.IsMatch(uri))) WebResourceRequested?.Invoke(this, anfrage);
            int status;
            string text;
            if (anfrage.Response != null)
            {
                status = anfrage.Response.StatusCode;
                using (var leser = new StreamReader(anfrage.Response.Content)) text = leser.ReadToEnd();
            }
            else
            {
                string ziel = uri.Split('#')[0];
                foreach (string[] paar in Array.ConvertAll((System.Environment.GetEnvironmentVariable("WEBVIEW2_HOSTS") ?? "").Split(';'), p => p.Split(new[] { '=' }, 2)))
                    if (paar.Length == 2 && ziel.StartsWith("https://" + paar[0] + "/")) ziel = paar[1] + ziel.Substring(8 + paar[0].Length);
                try
                {
                    using (var http = new HttpClient())
                    {
                        http.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", Settings.UserAgent);
                        HttpResponseMessage antwort = await http.GetAsync(ziel);
                        status = (int)antwort.StatusCode;
                        text = await antwort.Content.ReadAsStringAsync();
                    }
                }
                catch (HttpRequestException e)
                {
                    bool name = (e.InnerException as WebException)?.Status == WebExceptionStatus.NameResolutionFailure;
                    // Any caught request failure other than a failed name lookup becomes
                    // CannotConnect, where the runtime reports timeouts, resets and certificate
                    // errors as their own statuses.
                    return new CoreWebView2NavigationCompletedEventArgs { WebErrorStatus = name ? CoreWebView2WebErrorStatus.HostNameNotResolved : CoreWebView2WebErrorStatus.CannotConnect };
                }
            }
            zeigen(WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(text, "<[^>]*>", "\n"), "\\s*\\n\\s*", "\r\n").Trim()));
            return new CoreWebView2NavigationCompletedEventArgs { IsSuccess = status < 400, HttpStatusCode = status };
        }
    }
}

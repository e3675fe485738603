// Stand-in for Microsoft.Web.WebView2 (Microsoft Edge WebView2), compiled into ZaltaTia.exe on builds without
// Windows, with only the members AppWindow uses. There is no browser engine: the page's side is standard input
// and output, one line each.
//   in:  a JSON object is a message the page posts; "navigate URL" is a link the page follows; "open URL" is
//        window.open.
//   out: "message JSON" (PostWebMessageAsJson), "script TEXT" (ExecuteScriptAsync), "navigated URL STATUS
//        CONTENT-TYPE" after each navigation, "print ..." (ShowPrintUI, PrintAsync).
// Document-created scripts are kept, not run. The control shows the current address and the page's title.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms {
    public class WebView2 : Control {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public WebView2() { SetStyle(ControlStyles.ResizeRedraw, true); }
        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
        public void NavigateToString(string htmlContent) { CoreWebView2.NavigateToString(htmlContent); }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            if (CoreWebView2 != null) TextRenderer.DrawText(e.Graphics, CoreWebView2.DocumentTitle + "\n" + CoreWebView2.Source, Font, ClientRectangle, ForeColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
        }
    }
}

namespace Microsoft.Web.WebView2.Core {
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2PrintDialogKind { Browser, System }
    public enum CoreWebView2PrintMediaSize { Default, Custom }
    public enum CoreWebView2PrintStatus { Succeeded, PrinterUnavailable, OtherError }
    public enum CoreWebView2WebErrorStatus { Unknown, Timeout, CannotConnect, HostNameNotResolved }
    public class CoreWebView2EnvironmentOptions { }
    public class CoreWebView2Environment {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options) {
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
            return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
        }
        public CoreWebView2PrintSettings CreatePrintSettings() { return new CoreWebView2PrintSettings(); }
    }
    public class CoreWebView2WebResourceResponse {
        public Stream Content { get; internal set; }
        public int StatusCode { get; internal set; }
        public string ReasonPhrase { get; internal set; }
        public string Headers { get; internal set; }
    }
    public class CoreWebView2PrintSettings {
        public string PrinterName { get; set; }
        public CoreWebView2PrintMediaSize MediaSize { get; set; }
        public double PageWidth { get; set; }
        public double PageHeight { get; set; }
    }
    public class CoreWebView2Settings {
        public bool AreDevToolsEnabled { get; set; }
        public bool IsStatusBarEnabled { get; set; }
        public bool AreDefaultContextMenusEnabled { get; set; }
        public bool IsScriptEnabled { get; set; }
    }
    public class CoreWebView2WebResourceRequest { public string Uri { get; internal set; } }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs {
        public bool IsSuccess { get; internal set; }
        public CoreWebView2WebErrorStatus WebErrorStatus { get; internal set; }
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs {
        public string Source { get; internal set; }
        public string WebMessageAsJson { get; internal set; }
    }
    public class CoreWebView2 {
        static CoreWebView2 main;
        static readonly object output = new object();
        readonly Control host;
        readonly List<Regex> filters = new List<Regex>();
        readonly List<string> documentScripts = new List<string>();
        public CoreWebView2Settings Settings { get; private set; }
        public string Source { get; private set; }
        public string DocumentTitle { get; private set; }
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        /// <summary>The first view made is the main view: it alone hears the page's side on standard input.</summary>
        internal CoreWebView2(Control host) {
            this.host = host; Settings = new CoreWebView2Settings(); Source = "about:blank"; DocumentTitle = "";
            if (main != null) return;
            main = this;
            new Thread(ReadPage) { IsBackground = true }.Start();
        }
        static void ReadPage() {
            string line;
            while ((line = Console.In.ReadLine()) != null) {
                string text = line.Trim();
                try { main.host.BeginInvoke(new Action(() => main.Receive(text))); } catch (InvalidOperationException) { return; }
            }
        }
        void Receive(string line) {
            if (line.StartsWith("{", StringComparison.Ordinal)) {
                var handler = WebMessageReceived;
                if (handler != null) handler(this, new CoreWebView2WebMessageReceivedEventArgs { Source = Source, WebMessageAsJson = line });
            } else if (line.StartsWith("navigate ", StringComparison.Ordinal)) Navigate(line.Substring(9).Trim());
            else if (line.StartsWith("open ", StringComparison.Ordinal)) {
                var handler = NewWindowRequested;
                if (handler != null) handler(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = line.Substring(5).Trim() });
            }
        }
        static void Write(string line) { lock (output) { Console.Out.WriteLine(line); Console.Out.Flush(); } }
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) {
            filters.Add(new Regex("^" + Regex.Escape(uri).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase));
        }
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) {
            documentScripts.Add(javaScript);
            return Task.FromResult(documentScripts.Count.ToString(CultureInfo.InvariantCulture));
        }
        public Task<string> ExecuteScriptAsync(string javaScript) {
            Write("script " + javaScript.Replace("\r", " ").Replace("\n", " "));
            return Task.FromResult("null");
        }
        public void PostWebMessageAsJson(string webMessageAsJson) { Write("message " + webMessageAsJson); }
        public void Navigate(string uri) {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            if (NavigationStarting != null) NavigationStarting(this, starting);
            if (!starting.Cancel) Load(uri, null);
        }
        public void NavigateToString(string htmlContent) { Load("about:blank", htmlContent); }
        /// <summary>The content comes from WebResourceRequested when a filter matches and a handler answers, else from an HTTP GET.</summary>
        async void Load(string uri, string html) {
            var page = Tuple.Create(200, "text/html", html ?? "", CoreWebView2WebErrorStatus.Unknown);
            if (html == null) {
                var request = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
                if (WebResourceRequested != null && filters.Any(filter => filter.IsMatch(uri))) WebResourceRequested(this, request);
                var response = request.Response;
                if (response != null) {
                    var type = Regex.Match(response.Headers ?? "", @"(?im)^Content-Type:\s*(.*?)\s*$");
                    using (var reader = new StreamReader(response.Content, Encoding.UTF8)) page = Tuple.Create(response.StatusCode, type.Groups[1].Value, reader.ReadToEnd(), CoreWebView2WebErrorStatus.Unknown);
                } else page = await Task.Run(() => Get(uri));
            }
            Source = uri;
            DocumentTitle = WebUtility.HtmlDecode(Regex.Match(page.Item3, @"<title>(.*?)</title>", RegexOptions.IgnoreCase | RegexOptions.Singleline).Groups[1].Value.Trim());
            host.Invalidate();
            Write("navigated " + uri + " " + page.Item1 + " " + page.Item2);
            if (NavigationCompleted != null) NavigationCompleted(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = page.Item1 >= 200 && page.Item1 < 300, WebErrorStatus = page.Item4 });
        }
        static Tuple<int,string,string,CoreWebView2WebErrorStatus> Get(string uri) {
            try {
                var request = (HttpWebRequest)WebRequest.Create(uri);
                request.Timeout = 20000;
                using (var response = (HttpWebResponse)request.GetResponse()) return Read(response);
            } catch (WebException e) {
                if (e.Response != null) using (var response = (HttpWebResponse)e.Response) return Read(response);
                var status = e.Status == WebExceptionStatus.NameResolutionFailure ? CoreWebView2WebErrorStatus.HostNameNotResolved
                    : e.Status == WebExceptionStatus.ConnectFailure ? CoreWebView2WebErrorStatus.CannotConnect
                    : e.Status == WebExceptionStatus.Timeout ? CoreWebView2WebErrorStatus.Timeout : CoreWebView2WebErrorStatus.Unknown;
                return Tuple.Create(0, "", "", status);
            } catch (NotSupportedException) { return Tuple.Create(0, "", "", CoreWebView2WebErrorStatus.Unknown); }
        }
        static Tuple<int,string,string,CoreWebView2WebErrorStatus> Read(HttpWebResponse response) {
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
                return Tuple.Create((int)response.StatusCode, response.ContentType ?? "", reader.ReadToEnd(), CoreWebView2WebErrorStatus.Unknown);
        }
        public void ShowPrintUI(CoreWebView2PrintDialogKind printDialogKind) { Write("print dialog " + printDialogKind + " " + DocumentTitle); }
        /// <summary>There is no renderer to print with: the job is written out and reported as sent.</summary>
        public Task<CoreWebView2PrintStatus> PrintAsync(CoreWebView2PrintSettings printSettings) {
            Write("print " + printSettings.PrinterName + " " + printSettings.PageWidth.ToString("0.###", CultureInfo.InvariantCulture) + "x"
                + printSettings.PageHeight.ToString("0.###", CultureInfo.InvariantCulture) + "in " + DocumentTitle);
            return Task.FromResult(CoreWebView2PrintStatus.Succeeded);
        }
    }
}

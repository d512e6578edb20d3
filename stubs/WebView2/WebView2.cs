/*
 * Stand-in for the Edge WebView2 control and its runtime (a renderer, which this machine does not
 * have). Only the members the launcher calls. It renders nothing and runs no script: Navigate
 * raises NavigationStarting, takes the document from a WebResourceRequested handler whose filter
 * matches or else from an HTTP GET, and raises NavigationCompleted. Each line on standard input
 * stands for what a page loaded over HTTP posts (WebMessageReceived, with that page as Source);
 * "navigate <url>" and "new-window <url>" stand for the page following or opening a link. Loaded
 * and failed addresses and posted messages go to standard output as "loaded <url>", "failed <url>"
 * and "message <text>"; an initialised view refuses a second, different environment.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; }
        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(environment, SynchronizationContext.Current);
            // As the real control does, an initialised view refuses a different environment.
            else if (environment != null && environment != CoreWebView2.Environment) throw new ArgumentException("The WebView is already initialised with another environment.", nameof(environment));
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2WebResourceContext { Document }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder)
        {
            return Task.FromResult(new CoreWebView2Environment());
        }

        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers)
        {
            return new CoreWebView2WebResourceResponse { StatusCode = statusCode };
        }
    }

    public class CoreWebView2WebResourceResponse
    {
        public int StatusCode { get; internal set; }
    }

    public class CoreWebView2WebResourceRequest
    {
        public string Uri { get; internal set; }
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; internal set; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
    }

    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; internal set; }
        public CoreWebView2WebResourceResponse Response { get; set; }
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        readonly string message;
        internal CoreWebView2WebMessageReceivedEventArgs(string source, string message) { Source = source; this.message = message; }
        public string Source { get; }
        public string TryGetWebMessageAsString() { return message; }
    }

    public class CoreWebView2
    {
        static readonly HttpClient Http = new HttpClient(new HttpClientHandler { UseProxy = false });
        readonly SynchronizationContext ui;
        readonly List<string> filters = new List<string>();
        readonly TaskCompletionSource<bool> pageLoaded = new TaskCompletionSource<bool>();
        string page;

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;

        public CoreWebView2Environment Environment { get; }
        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        internal CoreWebView2(CoreWebView2Environment environment, SynchronizationContext ui)
        {
            Environment = environment;
            this.ui = ui;
            new Thread(ReadInput) { IsBackground = true }.Start();
        }

        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { filters.Add(uri); }
        public void RemoveWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) { filters.Remove(uri); }

        public void Navigate(string uri) { ui.Post(async delegate { await Load(uri); }, null); }

        public void PostWebMessageAsString(string message) { Print("message " + message); }

        async Task Load(string uri)
        {
            var starting = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, starting);
            if (starting.Cancel) return;
            int status;
            bool served = false;
            var request = new CoreWebView2WebResourceRequestedEventArgs { Request = new CoreWebView2WebResourceRequest { Uri = uri } };
            if (filters.Exists(filter => filter == "*" || filter == uri)) WebResourceRequested?.Invoke(this, request);
            if (request.Response != null) { status = request.Response.StatusCode; served = true; }
            else
            {
                try { using (var response = await Http.GetAsync(uri)) status = (int)response.StatusCode; }
                catch (HttpRequestException) { status = 0; }
            }
            var success = status >= 200 && status < 300;
            if (!success) Print("failed " + uri);
            else
            {
                Print("loaded " + uri);
                // Only a page the service delivered over HTTP would run the script that posts.
                if (!served) { page = uri; pageLoaded.TrySetResult(true); }
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = success });
        }

        void ReadInput()
        {
            // Bytes are read one at a time, so no line meant for a process started after this one
            // is taken from the shared input.
            var input = Console.OpenStandardInput();
            var line = new List<byte>();
            int value;
            while ((value = input.ReadByte()) >= 0)
            {
                if (value != '\n') { line.Add((byte)value); continue; }
                var text = Encoding.UTF8.GetString(line.ToArray()).TrimEnd('\r');
                line.Clear();
                pageLoaded.Task.Wait();
                ui.Post(delegate { Handle(text); }, null);
            }
        }

        void Handle(string line)
        {
            if (line.StartsWith("navigate ", StringComparison.Ordinal)) Navigate(line.Substring(9));
            else if (line.StartsWith("new-window ", StringComparison.Ordinal))
                NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs { Uri = line.Substring(11) });
            else WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(page, line));
        }

        static void Print(string line)
        {
            Console.Out.WriteLine(line);
            Console.Out.Flush();
        }
    }
}

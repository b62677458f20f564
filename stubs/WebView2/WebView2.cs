// A stand-in for Microsoft's WebView2 (the 3D view's browser), whose runtime is a Windows renderer
// that cannot run here. Only the types and members the program calls. It draws no page: the control
// is a plain control; the environment and the core are made at once; Navigate raises
// NavigationStarting and then NavigationCompleted; scripts answer "null"; messages posted to the page
// go nowhere, and the page sends none; a preview is the control's own image.
using System.Drawing.Imaging;
using System.IO;
using System.Threading.Tasks;

namespace Microsoft.Web.WebView2.Core
{
    public enum CoreWebView2HostResourceAccessKind { Allow }
    public enum CoreWebView2WebResourceContext { All }
    public enum CoreWebView2CapturePreviewImageFormat { Png }

    public class CoreWebView2EnvironmentOptions
    {
        // The browser's switches have no browser to go to.
        public CoreWebView2EnvironmentOptions(string? additionalBrowserArguments = null) { }
        public bool IsCustomCrashReportingEnabled { get; set; }
        public bool EnableTrackingPrevention { get; set; } = true;
    }

    public class CoreWebView2Environment
    {
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder = null, string? userDataFolder = null,
            CoreWebView2EnvironmentOptions? options = null)
            => Task.FromResult(new CoreWebView2Environment());
        public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream? content, int statusCode, string reasonPhrase, string headers)
            => new() { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
        public bool IsReputationCheckingRequired { get; set; } = true;
        public bool IsPasswordAutosaveEnabled { get; set; }
        public bool IsGeneralAutofillEnabled { get; set; } = true;
    }

    public class CoreWebView2WebResourceRequest { public string Uri { get; set; } = ""; }
    public class CoreWebView2WebResourceResponse
    {
        public Stream? Content { get; set; }
        public int StatusCode { get; set; }
        public string ReasonPhrase { get; set; } = "";
        public string Headers { get; set; } = "";
    }
    public class CoreWebView2WebResourceRequestedEventArgs : EventArgs
    {
        public CoreWebView2WebResourceRequest Request { get; } = new();
        public CoreWebView2WebResourceResponse? Response { get; set; }
    }
    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        public string WebMessageAsJson { get; set; } = "null";
        public string TryGetWebMessageAsString() => System.Text.Json.JsonSerializer.Deserialize<string>(WebMessageAsJson)
            ?? throw new ArgumentException("The message is not a string.");
    }
    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Handled { get; set; }
    }
    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; set; } = "";
        public bool Cancel { get; set; }
    }
    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess { get; set; }
    }

    public class CoreWebView2
    {
        readonly Control owner;
        internal CoreWebView2(Control owner) => this.owner = owner;
        public CoreWebView2Settings Settings { get; } = new();
        public event EventHandler<CoreWebView2WebResourceRequestedEventArgs>? WebResourceRequested;
        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationStartingEventArgs>? NavigationStarting;
        internal event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public void SetVirtualHostNameToFolderMapping(string hostName, string folderPath, CoreWebView2HostResourceAccessKind accessKind) { }
        public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext resourceContext) { }
        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript) => Task.FromResult(Guid.NewGuid().ToString());
        // No page runs a script, so every answer is JSON null.
        public Task<string> ExecuteScriptAsync(string javaScript) => Task.FromResult("null");
        // There is no page to receive it.
        public void PostWebMessageAsJson(string webMessageAsJson) { }

        // Like the real one, it returns at once and tells of the navigation afterwards.
        public async void Navigate(string uri)
        {
            await Task.Yield();
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs { IsSuccess = !e.Cancel });
        }

        // The control's own image (no page is drawn in it).
        public Task CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat imageFormat, Stream imageStream)
        {
            using var b = new Bitmap(Math.Max(1, owner.Width), Math.Max(1, owner.Height));
            owner.DrawToBitmap(b, new Rectangle(0, 0, b.Width, b.Height));
            b.Save(imageStream, ImageFormat.Png);
            return Task.CompletedTask;
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        public Color DefaultBackgroundColor { get; set; } = Color.White;
        public CoreWebView2? CoreWebView2 { get; private set; }
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment = null)
        {
            if (CoreWebView2 == null)
            {
                CoreWebView2 = new CoreWebView2(this);
                CoreWebView2.NavigationCompleted += (s, e) => NavigationCompleted?.Invoke(this, e);
            }
            return Task.CompletedTask;
        }

        protected override void OnPaintBackground(PaintEventArgs e)
        {
            using var b = new SolidBrush(DefaultBackgroundColor);
            e.Graphics.FillRectangle(b, ClientRectangle);
        }
    }
}

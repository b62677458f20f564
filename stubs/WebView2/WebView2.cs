// A stand-in for Microsoft's WebView2 (the 3D view's browser), whose runtime is a Windows renderer
// that cannot run here. Only the types and members the program calls; it draws no page.
namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2 { }
    public class CoreWebView2Environment { }
    public class CoreWebView2EnvironmentOptions { }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : System.Windows.Forms.Control { }
}

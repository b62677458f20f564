/*
 * Switches the window between the mesh view and the 3D view, creates the mesh viewer on first use,
 * then waits for the view now shown to report ready.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel;

public sealed partial class PostWindow
{
    internal async Task ShowMeshMode(bool mesh)
    {
        UiContext();
        if (mesh && meshDir == null) throw new InvalidOperationException("This run has no mesh data to show.");
        // The mesh viewer is built once and kept; later switches only change which control is
        // visible.
        if (mesh && meshViewer == null)
        {
            meshViewer = Web.Viewer(meshDir!, Study.Analyse(doc!).UpAxis, null, "mesh&figs=1", Units.US(doc!), OnMeshMessage);
            meshViewer.Dock = DockStyle.Fill;
            viewHost.Controls.Add(meshViewer);
        }
        meshMode = mesh;
        if (meshViewer != null) meshViewer.Visible = mesh;
        if (viewer != null) viewer.Visible = !mesh;
        (mesh ? (Control?)meshViewer : viewer)?.BringToFront();
        modeSwitch?.Select(mesh ? 1 : 0);
        // Entering the mesh calls ShownMesh; leaving it re-enables the 3D page's tree by script,
        // without waiting for the script, and only if that page is ready.
        if (mesh) ShownMesh();
        else if (viewerReady && Wv?.CoreWebView2 != null)
            _ = Wv.CoreWebView2.ExecuteScriptAsync("calsavel.setTree && calsavel.setTree(true)");
        // wait up to 30 seconds for the shown view to be ready
        for (int i = 0; i < 300 && !ActiveReady; i++) await Task.Delay(100);
        // The loop above polls 300 times at 100 ms, so it gives up after about 30 seconds.
        if (!ActiveReady) throw new TimeoutException(mesh ? "The mesh view did not load." : "The 3D view did not load.");
        // the mesh page is told the figure count
        if (mesh) PushCountTo(MeshWv);
    }
}

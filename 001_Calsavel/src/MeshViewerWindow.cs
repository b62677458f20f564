using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel;

// The saved mesh, in 3D, in its own window.
// It reads <results>/mesh_cells.json + .bin, and waits while the .bin is still arriving.
// <see cref="CloseCurrent"/> closes it.
public sealed class MeshViewerWindow : Form
{
  /// <summary>
  /// Only one mesh window at a time. Open closes the one before.
  /// </summary>
  private static MeshViewerWindow? current;
  public static void CloseCurrent()
  {
    try { if (current != null && !current.IsDisposed) current.Close(); } catch { }
    current = null;
  }

  private readonly string results;
  private readonly string up;
  private System.Windows.Forms.Timer? wait;

  public static void Open(string meshJob, string upAxis)
  {
    try { current?.Close(); } catch { }
    current = new MeshViewerWindow(Path.Combine(meshJob, "results"), upAxis, SoloJobPath.Shown(meshJob));
    Ui.Modeless(current, Ui.Owner);
  }

  // The run's own name in the title.
  private MeshViewerWindow(string results, string upAxis, string name)
  {
    this.results = results;
    up = upAxis;
    Text = "Calsavel: the mesh in 3D · " + RunWindow.Pretty(name);
    Font = new Font("Segoe UI", 9f);
    // a result window is its own thing, not something in the taskbar
    ShowInTaskbar = false;
    StartPosition = FormStartPosition.CenterScreen;
    BackColor = Color.White;
    // placed where it was left the last time
    StartPosition = FormStartPosition.Manual;
    Ui.Place(this, "mesh3d", new Size(Ui.Px(1100), Ui.Px(760)), new Size(Ui.Px(600), Ui.Px(420)));
    FormClosed += (_, _) => {
      Ui.Remember(this, "mesh3d");
      wait?.Stop();
      wait?.Dispose();
      // Only the window still held here clears it, so an older window closing late leaves a newer
      // one in place.
      if (current == this) current = null;
      Ui.FrontInventor();
    };
    // disposed without a close, the wait stops with the window
    Disposed += (_, _) => {
      try { wait?.Stop(); wait?.Dispose(); } catch { }
    };
    Fill();
  }

  /// <summary>
  /// The .bin counts as complete only at exactly the size the .json lists. A missing file, bad JSON
  /// or a read error all read as not ready, with nothing known.
  /// </summary>
  private static (bool ready, long shown, long total) State(string dir)
  {
    try
    {
      var meta = Path.Combine(dir, "mesh_cells.json");
      if (!File.Exists(meta)) return (false, 0, 0);
      using var doc = JsonDocument.Parse(File.ReadAllText(meta));
      var total = doc.RootElement.GetProperty("files").GetProperty("mesh_cells.bin").GetInt64();
      var bin = Path.Combine(dir, "mesh_cells.bin");
      var shown = File.Exists(bin) ? new FileInfo(bin).Length : 0;
      // shown is capped at total, so the message never shows more than the full size.
      return (shown == total, Math.Min(shown, total), total);
    }
    catch { return (false, 0, 0); }
  }

  /// <summary>
  /// Rebuilds the window each time: the viewer once the data is complete, otherwise a message.
  /// While waiting, a timer calls this again.
  /// </summary>
  private void Fill()
  {
    // The old content goes first.
    foreach (var c in Controls.Cast<Control>().ToList()) c.Dispose();
    Controls.Clear();
    // Only one wait timer at a time. A call from its own tick replaces it.
    wait?.Stop();
    wait?.Dispose();
    wait = null;
    var (ready, shown, total) = State(results);
    if (ready)
    {
      var view = Web.Viewer(results, up, null, "mesh", Units.US(Ui.ActiveDoc));
      view.Dock = DockStyle.Fill;
      Controls.Add(view);
      return;
    }
    var msg = new Label { AutoSize = true, Padding = new Padding(14), ForeColor = Color.FromArgb(30, 96, 176) };
    // old meshes have lines but no cells
    msg.Text = total <= 0
      ? (File.Exists(Path.Combine(results, "mesh_lines.json"))
        ? "This mesh was made with an older version and has no 3D cell data: generate it again."
        : "The mesh data is still arriving from the solver PC…")
      : $"The mesh data is still {(Job.RemoteSolver() != null ? "arriving from the solver PC" : "being written")}: {Fmt.F(shown / 1e6, "0.#")} of {Fmt.F(total / 1e6, "0.#")} MB… It opens by itself when it is complete.";
    Controls.Add(msg);
    // Polling stops for an old mesh that has lines but no cell data, since it will never be
    // complete.
    if (total > 0 || !File.Exists(Path.Combine(results, "mesh_lines.json")))
    {
      wait = new System.Windows.Forms.Timer { Interval = 3000 };
      // A tick that comes after the window is gone does nothing.
      wait.Tick += (_, _) => { if (!IsDisposed) Fill(); };
      wait.Start();
    }
  }
}

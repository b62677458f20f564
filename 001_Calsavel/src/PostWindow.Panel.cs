/*
 * Builds a non-modal Views window that shows each saved view with no Kind as a tile with a
 * thumbnail, name, saved time, caption, report checkbox and apply, rename and delete buttons. The
 * local rebuild function clears the grid and recreates every tile from Store.Views. Rename and
 * delete call it after saving, while the checkbox only refreshes the main window's lists. The
 * manager records itself in manageOpen, and closing it can queue a save of the current view when
 * the empty-state button was used.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel;

public sealed partial class PostWindow
{
    // Views manager: a grid of saved-view tiles, each with a thumbnail
    void OpenViews()
    {
        var f = Ui.Get("Views", 760, 620);
        manageOpen = f; // FormClosed below clears it
        f.MinimumSize = new Size(Ui.Px(520), Ui.Px(460));

        var grid = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill, AutoScroll = true, BackColor = Card.Back,
            WrapContents = true, Padding = new Padding(Ui.Px(8)),
        };

        // Set only by the empty-state button and read in FormClosed, so the save runs after this
        // window has closed.
        bool saveNow = false;

        void rebuild()
        {
            grid.SuspendLayout();
            // The controls are copied to a list first because removing them from the live
            // collection while enumerating it would fail; each old control is disposed so its
            // resources are released.
            foreach (var c in grid.Controls.Cast<Control>().ToList())
            {
                grid.Controls.Remove(c); c.Dispose();
            }
            var views = Store.Views.Where(x => x.Kind == null).ToList(); // plans have their own manager
            if (views.Count == 0)
            {
                // the empty state doubles as a second door to saving
                var ghost = new TableLayoutPanel
                {
                    ColumnCount = 1, Width = Ui.Px(230), Height = Ui.Px(200),
                    BackColor = Color.White, Margin = new Padding(Ui.Px(6)),
                };
                // The dashed border is drawn one pixel inside the bounds so its right and bottom
                // edges stay visible.
                ghost.Paint += (_, e) =>
                {
                    using var pen = new Pen(Color.FromArgb(184, 194, 204)) { DashStyle = System.Drawing.Drawing2D.DashStyle.Dash };
                    e.Graphics.DrawRectangle(pen, 0, 0, ghost.Width - 1, ghost.Height - 1);
                };
                var emptyAdd = Card.Primary("＋ Save the current view");
                emptyAdd.AccessibleName = "Save the current view";
                emptyAdd.Anchor = AnchorStyles.None;
                // The click only sets the flag and closes the manager; FormClosed does the saving.
                emptyAdd.Click += (_, _) => { saveNow = true; f.Close(); };
                // The 60/40 rows put the centred button in the upper part and the explanatory
                // label below it.
                ghost.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
                ghost.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
                ghost.Controls.Add(emptyAdd);
                ghost.Controls.Add(new Label
                {
                    Text =
                        "No saved views yet. A view keeps the camera, the cuts and the colours by name; ticked views are the report's figures.",
                    AutoSize = true, MaximumSize = new Size(Ui.Px(210), 0),
                    ForeColor = Card.Grey, Anchor = AnchorStyles.Top,
                    TextAlign = ContentAlignment.TopCenter,
                });
                grid.Controls.Add(ghost);
            }
            foreach (var sv in views)
            {
                var tile = new TableLayoutPanel
                {
                    ColumnCount = 1, Width = Ui.Px(296), AutoSize = true,
                    BackColor = Color.White, Margin = new Padding(Ui.Px(6)),
                    Padding = new Padding(0, 0, 0, Ui.Px(6)),
                };
                tile.Paint += (_, e) =>
                {
                    using var pen = new Pen(Color.FromArgb(221, 227, 234));
                    e.Graphics.DrawRectangle(pen, 0, 0, tile.Width - 1, tile.Height - 1);
                };
                var pic = new PictureBox
                {
                    Width = Ui.Px(294), Height = Ui.Px(165),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    BackColor = Color.FromArgb(243, 244, 246), Margin = new Padding(1),
                };
                // Any failure while reading the thumbnail leaves the picture blank. The Bitmap
                // copy lets the stream close, because an image made by Image.FromStream needs its
                // stream for as long as it exists.
                try
                {
                    var tp = ThumbFile(sv); // load a copy; never lock the file
                    if (File.Exists(tp))
                        using (var fs = new FileStream(tp, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                        using (var img = Image.FromStream(fs))
                            pic.Image = new Bitmap(img);
                }
                catch { }
                tile.Controls.Add(pic);
                // UseMnemonic is false on these labels, so an ampersand in a name or caption shows
                // literally instead of becoming an access-key underline.
                tile.Controls.Add(new Label
                {
                    Text = sv.Name, AutoSize = true, MaximumSize = new Size(Ui.Px(214), 0),
                    Font = new Font("Segoe UI", 10f, FontStyle.Bold),
                    ForeColor = Card.Ink, Margin = new Padding(Ui.Px(8), Ui.Px(6), Ui.Px(8), 0),
                    UseMnemonic = false,
                });
                // The regex turns a trailing dotted time into a colon form, e.g. "… 9.30" becomes
                // "… 9:30". It needs a space, a one- or two-digit hour and a two-digit minute at
                // the end. A null Saved shows as empty, and a non-blank caption goes on a second
                // line.
                tile.Controls.Add(new Label
                {
                    Text = "Saved · " + Regex.Replace(sv.Saved ?? "", " (\\d{1,2})\\.(\\d{2})$", " $1:$2")
                        + (string.IsNullOrWhiteSpace(sv.Caption) ? "" : "\n" + sv.Caption),
                    AutoSize = true, MaximumSize = new Size(Ui.Px(214), 0),
                    ForeColor = Card.Grey,
                    Margin = new Padding(Ui.Px(8), Ui.Px(2), Ui.Px(8), Ui.Px(2)),
                    UseMnemonic = false,
                });
                var inRep = new CheckBox
                {
                    Text = "In the report", AutoSize = true, Checked = sv.Star,
                    Margin = new Padding(Ui.Px(8), Ui.Px(2), 0, Ui.Px(2)),
                    AccessibleName = "In the report: " + sv.Name,
                };
                inRep.CheckedChanged += (_, _) => Guard(() =>
                {
                    sv.Star = inRep.Checked;
                    // A view ticked for the first time (Order 0) takes the highest Order of all
                    // views, plans included, plus one; orders 0, 2 and 5 give 6, and an empty list
                    // gives 1. Unticking keeps the Order.
                    if (sv.Star && sv.Order == 0)
                        sv.Order = Store.Views.Select(x => x.Order).DefaultIfEmpty().Max() + 1;
                    SaveStore();
                    // No rebuild is needed here, because the tile stays and its checkbox already
                    // shows the new state.
                    FillViews();
                    FillTray();
                });
                tile.Controls.Add(inRep);

                var row = new FlowLayoutPanel
                {
                    AutoSize = true, WrapContents = false,
                    Margin = new Padding(Ui.Px(6), Ui.Px(2), 0, 0),
                };
                var app = Card.Primary("Apply view");
                app.AccessibleName = "Apply view: " + sv.Name;
                app.Click += (_, _) => Guard(() =>
                {
                    // a mesh view or a viewer that is not ready does nothing;
                    // otherwise leave the mesh first, then apply
                    if (sv.View != null && !sv.View.Contains("\"mode\":\"mesh\"") && viewerReady)
                    {
                        // Both tasks are started here without being awaited, the mode switch
                        // first, and the manager closes without waiting for either.
                        if (meshMode) GuardAsync(() => ShowMeshMode(false));
                        GuardAsync(() => ApplyView(sv.View));
                        f.Close();
                    }
                });
                var ren = Card.Secondary("Rename…");
                ren.AccessibleName = "Rename: " + sv.Name;
                ren.Click += (_, _) => Guard(() =>
                {
                    var n = Ui.Ask("rename view", "Name of the view:", sv.Name);
                    // A cancelled or blank answer leaves the name unchanged. The new name is
                    // trimmed and is not checked against other view names.
                    if (string.IsNullOrWhiteSpace(n)) return;
                    sv.Name = n.Trim();
                    SaveStore();
                    FillViews();
                    FillTray();
                    // Rebuild is needed because this tile's label and accessible names still hold
                    // the old name.
                    rebuild();
                });
                var del = Card.Secondary("Delete");
                del.AccessibleName = "Delete: " + sv.Name;
                del.Click += (_, _) => Guard(() =>
                {
                    if (!Ui.Confirm("delete view", $"Delete the view \"{sv.Name}\"?", "Delete", "Keep", f))
                        return;
                    Store.Views.Remove(sv);
                    // A missing or locked thumbnail file does not stop the delete; the cached
                    // thumbnail image is then dropped by the view's Id.
                    try { File.Delete(ThumbFile(sv)); } catch { }
                    thumbs.Images.RemoveByKey(sv.Id);
                    SaveStore();
                    FillViews();
                    FillTray();
                    rebuild();
                });
                row.Controls.Add(app);
                row.Controls.Add(ren);
                row.Controls.Add(del);
                tile.Controls.Add(row);
                grid.Controls.Add(tile);
            }
            grid.ResumeLayout();
        }

        rebuild();
        f.Controls.Add(grid);
        f.FormClosed += (_, _) =>
        {
            // This is cleared only if manageOpen still points at this form, so a manager opened
            // later is not forgotten.
            if (ReferenceEquals(manageOpen, f)) manageOpen = null;
            // IsDisposed refers to the main window. AddView and the disposal are posted with
            // BeginInvoke, so they run after this FormClosed handler has returned.
            if (saveNow && !IsDisposed)
                BeginInvoke(new Action(() => Guard(() => AddView(true))));
            BeginInvoke(new Action(() => { try { f.Dispose(); } catch { } }));
        };
        // closing this window closes the manager too
        FormClosed += (_, _) => { try { f.Close(); } catch { } };
        f.Show();
        Theme.Apply(f);
    }
}

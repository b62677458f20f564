/*
 * Builds the "Look at:" row of buttons that each ask the 3D viewer to show one view. The base set
 * of views depends on InternalFlow, and a temperature view goes in front when HeatRun is set.
 * Friction and heat-transfer views are added only when a meta.json has the matching surface_x
 * fields, and each porous body listed there adds one more view. The finished list is stored in
 * looks and passed on through PushLooks, and then one button is made per entry whose click runs
 * calsavel.recipe with that entry's key.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel;

public sealed partial class PostWindow : Form
{
    private void FillLook()
    {
        // Clearing first lets the row be rebuilt on a later call without keeping the buttons from
        // the last one.
        lookRow.Controls.Clear();
        lookRow.Controls.Add(new Label
        {
            Text = "Look at:",
            AutoSize = true,
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Padding = new Padding(0, Ui.Px(6), Ui.Px(4), 0)
        });

        (string key, string label, string hint)[] looksList = InternalFlow ? new[]
        {
            ("through", "Velocity through it", "A cut along the part's length, coloured by velocity: where the flow is fast, slow or turns back"),
            ("pressure", "Where the pressure is", "The same cut coloured by pressure: where it is lost"),
            ("streams", "Streamlines", "Tubes from the inlets through the part, coloured by velocity"),
            ("profile", "Velocity profile across it", "A line across the flow from wall to wall, and a chart of the velocity along it: how even the flow is")
        } : new[]
        {
            ("wake", "The wake", "A level cut through the part, coloured by velocity: the slow wake behind it and the fast flow round it"),
            ("pressure", "Pressure on the part", "The part coloured by pressure: red where the flow pushes, blue where it pulls"),
            ("streams", "Streamlines", "Tubes from just in front of the part, coloured by velocity"),
            ("profile", "Velocity profile behind it", "A line across the wake half a part length behind the part, and a chart of the velocity along it: how wide and deep the wake is")
        };
        // Concat after the new single-item array puts the temperature view first, ahead of the
        // flow views.
        if (HeatRun) looksList = new[] { ("temperature", "Temperatures", "A cut along the part coloured by temperature, with the solid parts in their own temperature: where it is hot and how the heat is carried away") }
            .Concat(looksList)
            .ToArray();
        bool frictionHere = false;
        bool heatHere = false;
        try
        {
            // The two folders are searched in order, view3d under ResDir first and then ready3d. A
            // null ResDir turns into the relative path "view3d", and a null ready3d is skipped.
            foreach (string? dir in new[] { Path.Combine(ResDir ?? "", "view3d"), ready3d })
            {
                string? meta = dir == null ? null : Path.Combine(dir, "meta.json");
                if (meta == null || !File.Exists(meta)) continue;
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(meta));
                if (doc.RootElement.TryGetProperty("surface_x", out var sp)
                    && sp.ValueKind == JsonValueKind.Object
                    && (sp.TryGetProperty("wss", out _) || sp.TryGetProperty("htc", out _)))
                {
                    // Both flags come from the same surface_x object, and the break means a later
                    // folder cannot change them once a match is found.
                    frictionHere = sp.TryGetProperty("wss", out _);
                    heatHere = sp.TryGetProperty("htc", out _);
                    break;
                }
            }
        }
        catch { }
        if (frictionHere)
        {
            looksList = looksList.Append(InternalFlow
                ? ("friction", "Friction on the walls", "The walls coloured by the wall shear stress: where the flow rubs hardest (friction losses) and where it barely moves")
                : ("friction", "Where the fluid rubs", "The part coloured by the wall shear stress: where the flow rubs hardest (friction drag) and where it barely moves (separation)")).ToArray();
        }
        // The heat view is added after the friction view, so when both are present they come last
        // in that order.
        if (heatHere)
        {
            looksList = looksList.Append(
                ("heat", InternalFlow ? "Heat transfer on the walls" : "Heat transfer on the part",
                 "The heated walls coloured by the heat transfer coefficient h (W/m²K, against the air coming in): where the flow carries heat away best and where it hardly does (hot spots)")).ToArray();
        }
        try
        {
            foreach (string? dir in new[] { Path.Combine(ResDir ?? "", "view3d"), ready3d })
            {
                string? meta = dir == null ? null : Path.Combine(dir, "meta.json");
                if (meta == null || !File.Exists(meta)) continue;
                using JsonDocument doc = JsonDocument.Parse(File.ReadAllText(meta));
                if (doc.RootElement.TryGetProperty("porous", out var pins) && pins.ValueKind == JsonValueKind.Array)
                {
                    // k numbers the porous views into0, into1 and so on, in array order, so each
                    // button gets its own recipe key.
                    int k = 0;
                    foreach (var pin in pins.EnumerateArray())
                    {
                        string? label = pin.TryGetProperty("label", out var pl) ? pl.GetString() : "the porous body";
                        looksList = looksList.Append((
                            $"into{k++}",
                            "Flow through " + label,
                            "A cut through " + label + ", across the way the flow passes it, coloured by the speed over its own face: where it carries most of the flow and where little")).ToArray();
                    }
                }
                // Unlike the first search, this break runs after the first meta.json that exists,
                // even if it has no porous array. A later folder is then never checked.
                break;
            }
        }
        catch { }

        // The tuples become anonymous objects with key, label and hint, in the same order as the
        // buttons made below.
        looks = looksList.Select(x => new { x.key, x.label, x.hint }).Cast<object>().ToList();
        PushLooks();
        lookRow.Visible = false;
        foreach (var (key, label, hint) in looksList)
        {
            var b = new Button
            {
                Text = label + " ›",
                AutoSize = true,
                Margin = new Padding(0, 0, Ui.Px(4), Ui.Px(2)),
                AccessibleName = "Look at: " + label
            };
            Card.AsSecondary(b);
            tip.SetToolTip(b, hint + " (in the 3D view beside this column).");
            // If meshMode is set, ShowMeshMode(false) goes through GuardAsync and is not awaited
            // here, so the recipe script is sent right after it. When the viewer is not ready or
            // has no CoreWebView2, the click does nothing more.
            b.Click += delegate
            {
                Guard(delegate
                {
                    if (meshMode) GuardAsync(() => ShowMeshMode(false));
                    if (viewerReady && Wv?.CoreWebView2 != null)
                        Wv.CoreWebView2.ExecuteScriptAsync("calsavel.recipe('" + key + "')");
                });
            };
            // Buttons are added in list order, after the bold label placed at the start of the
            // row.
            lookRow.Controls.Add(b);
        }
    }
}

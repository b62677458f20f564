/*
 * Asks a geometry server, reached through the part's model, which faces of a part are openings,
 * describes them, and fills the space they enclose into a new body. The Window panel runs a
 * picking session in the 3D view. Start preselects the suggested openings. Each select or unselect
 * posts Count, which describes every picked face, updates the summary, enables Fill and rebuilds
 * the tickable list through SyncList. Ticking a row posts ApplyTicks, which turns ticks into the
 * 3D selection and recounts, while the syncing flag keeps list rebuilds from feeding back. DoFill
 * calls Make: success ends picking, closes the panel and hands the body to done, and failure
 * leaves the panel open for another try.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// Fills the inside of a part with a fluid body, capping each picked opening.
/// </summary>
internal static class FillInside
{
    /// <summary>
    /// Quoted in the panel's introductory text as the name of the body the fill creates.
    /// </summary>
    public const string BodyName = "Fluid (inside)";

    /// <summary>The geometry server behind the part.</summary>
    private static StepPartModel Server(CadShape.PartDocument doc) =>
        doc.Part as StepPartModel ?? throw new CadShape.NotInStepPart(
            "FillInside", "the part is not served by the geometry server");

    /// <summary>The document behind a face, reached through Parent.Parent.Document.</summary>
    private static CadShape.PartDocument DocOf(CadShape.Face f) => f.Parent.Parent.Document;

    /// <summary>
    /// Wraps each id as a JSON string node so the list can be sent as the "ids" array of a server
    /// request.
    /// </summary>
    private static JsonArray Ids(IEnumerable<string> ids) => new(ids.Select(i => (JsonNode)i).ToArray());

    /// <summary>The server's reading of one face: an opening or not, and the opening's diameter.
    /// Null means the face is not taken as an opening, and the reason says why.</summary>
    public static Opening? Describe(CadShape.Face f, out string why)
    {
        var doc = DocOf(f);
        // Sends a one-element ids array and reads entry 0 of the reply's "openings" array.
        var r = Server(doc).Ask("describe_openings", new JsonObject { ["ids"] = Ids([f.Id]) })["openings"]![0];
        // The reason is read whether or not the face is accepted, and it comes out null when the
        // server gives none.
        why = (string?)r!["why"];
        // The "ok" flag decides, and dia_mm and holes are read only for an accepted face, so a
        // refusal need not carry them.
        return (bool)r["ok"]!
            ? new Opening { Face = f, DiaMm = (double)r["dia_mm"]!, Holes = (int)r["holes"]! }
            : null;
    }

    /// <summary>The openings the server suggests for a part.</summary>
    public static List<CadShape.Face> Suggest(CadShape.PartDocument doc, CadShape.Application app = null)
        => Server(doc).Ask("suggest_openings")["faces"]!.AsArray()
                      .Select(x => doc.FaceById((string)x!)).ToList();

    /// <summary>The server's note on what to check first, for a selection or, empty, for the
    /// whole part; empty when there is nothing to say.</summary>
    private static string CurvedText(CadShape.PartDocument doc, IEnumerable<CadShape.Face> picked)
    {
        // A null or empty selection falls back to the part-wide note from suggest_openings;
        // otherwise the note comes from describing exactly the picked ids.
        var ids = picked?.Select(f => f.Id).ToList() ?? [];
        if (ids.Count == 0)
        {
            var why = (string)Server(doc).Ask("suggest_openings")["check_first"]!;
            // A leading space lets the caller append the note straight after "Check first:"; null
            // or empty becomes "", which the caller treats as nothing to show.
            return string.IsNullOrEmpty(why) ? "" : " " + why;
        }
        var checkFirst = (string)Server(doc).Ask("describe_openings", new JsonObject { ["ids"] = Ids(ids) })["check_first"]!;
        return string.IsNullOrEmpty(checkFirst) ? "" : " " + checkFirst;
    }

    /// <summary>
    /// Runs the server fill for the picked face ids synchronously, blocking the calling thread
    /// until FillAsync completes, and does not let exceptions out: any exception becomes a red
    /// refusal with a user-facing message.
    /// </summary>
    public static Outcome Make(CadShape.Application app, CadShape.PartDocument doc, IList<CadShape.Face> picked)
    {
        var outcome = new Outcome();
        var ids = picked.Select(f => f.Id).ToList();
        try
        {
            var r = doc.Part.FillAsync(ids).GetAwaiter().GetResult();
            // A reply that says ok but names no body still counts as a failure, since there would
            // be no body to hand back.
            outcome.Ok = r.Ok && r.BodyId != null;
            outcome.Text = r.Text;
            // The server's own level wins; without one, green means success and red failure.
            outcome.Level = r.Level ?? (outcome.Ok ? "green" : "red");
            if (!outcome.Ok)   // a failed fill, or one without a body, is a refusal
                return outcome;
            // This runs before BodyById so that lookup is not served from the dropped cache entry.
            doc.Forget(r.BodyId);            // drop what the document cached for this body
            outcome.Fluid = doc.BodyById(r.BodyId);
            var made = doc.Part.Body(r.BodyId);     // the body's own record: each enclosed space
            // With no body record the fill is reported as one space, and the volume below falls
            // back to 0.
            outcome.Spaces = made?.Solids ?? 1;     // is a solid
            outcome.VolumeCm3 = CadShape.CadUnits.Cm3(made?.VolumeMm3 ?? 0);
        }
        catch (Exception ex)
        {
            // The full exception text goes to the log, while the user sees only its message.
            Log.Write("fill inside: " + ex);
            outcome.Ok = false;
            outcome.Level = "red";
            outcome.Text = "Calsavel could not fill the inside of this part (" + ex.Message +
                           "). Nothing was changed. Model the fluid as its own body in your CAD instead.";
        }
        return outcome;
    }

    private static double Dot(double[] a, double[] b) => a[0] * b[0] + a[1] * b[1] + a[2] * b[2];

    /// <summary>
    /// Collects every edge loop of the face not marked as outer; if enumerating the loops throws,
    /// the loops gathered so far are returned instead of an exception.
    /// </summary>
    public static List<CadShape.EdgeLoop> Holes(CadShape.Face f)
    {
        var holes = new List<CadShape.EdgeLoop>();
        try
        {
            foreach (CadShape.EdgeLoop loop in f.EdgeLoops)
                if (!loop.IsOuterEdgeLoop)
                    holes.Add(loop);
        }
        catch
        {
        }
        return holes;
    }

    /// <summary>
    /// True only for a plane surface; any failure while reading the surface type counts as not
    /// flat.
    /// </summary>
    public static bool IsFlat(CadShape.Face f)
    {
        try
        {
            return f.SurfaceType == CadShape.SurfaceTypeEnum.kPlaneSurface;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Modeless panel that owns the picking session; constructing it neither starts picking nor
    /// shows it, and Start does both.
    /// </summary>
    public sealed class Window : PanelForm
    {
        /// <summary>
        /// Cleared on close only while it still points at this panel, so an older panel closing
        /// does not clear a newer one.
        /// </summary>
        public static Window? Current;             // the open panel, if any
        public IReadOnlyList<Row> Rows => rows;    // read by the regression test
        /// <summary>
        /// Ids of the ticked rows in list order; empty while the list has not been built.
        /// </summary>
        public IReadOnlyList<string> Ticked
            => openList != null ? openList.CheckedIndices.Cast<int>().Select(i => rows[i].Id).ToList() : [];
        private readonly List<Row> rows = [];
        private CheckedListBox? openList;   // openings and picked faces, tickable
        private Label? openHead;            // the header above the list
        private bool syncing;               // setting tickmarks must not feed back into picking
        // the suggested openings, in the server's order
        private IReadOnlyList<string> suggested = [];
        /// <summary>
        /// Face ids currently highlighted; Light compares against this to skip repeated highlight
        /// calls.
        /// </summary>
        public IReadOnlyList<string> Lit { get; private set; } = [];

        /// <summary>
        /// Builds the list section hidden; SyncList shows it once there is at least one row.
        /// </summary>
        private Control OpeningList()
        {
            var panel = new FlowLayoutPanel
            {
                FlowDirection = FlowDirection.TopDown,
                AutoSize = true,
                WrapContents = false,
                Margin = new Padding(0, Ui.Px(6), 0, 0),
                Visible = false
            };
            openHead = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(Ui.Px(520), 0),
                UseMnemonic = false,
                ForeColor = Ui.Note,
                Text = "Or tick them here: the openings Calsavel found, and any face you picked. "
                       + "The 3D view lights the one under the mouse."
            };
            openList = new CheckedListBox
            {
                CheckOnClick = true,
                IntegralHeight = true,
                Width = Ui.Px(520),
                BorderStyle = BorderStyle.FixedSingle,
                AccessibleName = "Openings"
            };
            // Ticks set in code while syncing are ignored here, so only user ticks reach the 3D
            // selection.
            openList.ItemCheck += (_, _) =>
            {
                if (!syncing)
                    BeginInvoke(new Action(ApplyTicks));   // after the tick has applied
            };
            // Hovering lights the hovered row's faces, and pointing at no row clears the light.
            openList.MouseMove += (_, e) =>
            {
                int i = openList.IndexFromPoint(e.Location);
                Light(i >= 0 && i < rows.Count ? rows[i].Faces : null);
            };
            // On leaving the list, the light goes back to the selected row only while the list
            // still has focus; otherwise it clears.
            openList.MouseLeave += (_, _) => Light(openList.SelectedIndex >= 0 && openList.Focused
                ? rows[openList.SelectedIndex].Faces : null);
            openList.SelectedIndexChanged += (_, _) =>
            {
                if (openList.SelectedIndex >= 0 && openList.SelectedIndex < rows.Count)
                    Light(rows[openList.SelectedIndex].Faces);
            };
            // Losing focus or closing the panel clears the light so no highlight is left in the
            // view.
            openList.Leave += (_, _) => Light(null);
            FormClosed += (_, _) => Light(null);
            panel.Controls.Add(openHead);
            panel.Controls.Add(openList);
            return panel;
        }

        /// <summary>Lights the given faces in the 3D view, or clears the light if none. No
        /// document is touched.</summary>
        private void Light(IReadOnlyList<string> faces)
        {
            // Null means clear; asking for the faces already lit does nothing, so mouse moves
            // within one row cost no view call.
            var want = faces?.ToList() ?? [];
            if (want.SequenceEqual(Lit))
                return;
            // Lit is updated before the call, so a highlight that fails is not retried for the
            // same faces.
            Lit = want;
            try
            {
                PartViews.Of(doc.Part)?.Highlight(want);
            }
            catch (Exception ex)
            {
                Log.Write("fill list highlight: " + ex.Message);
            }
        }

        /// <summary>The ticked rows become the selection in the 3D view.</summary>
        private void ApplyTicks()
        {
            // Does nothing once Stop has cleared the select events.
            if (se == null || openList == null)
                return;
            var wanted = new List<CadShape.Face>();
            foreach (int i in openList.CheckedIndices)
            {
                // Rows whose id no longer resolves to a face are skipped.
                CadShape.Face f = doc.FaceById(rows[i].Id);
                if (f != null)
                    wanted.Add(f);
            }
            try
            {
                // The selection is replaced wholesale, so unticking a row drops its face.
                se.ResetSelections();
                foreach (CadShape.Face f in wanted)
                    se.AddToSelectedEntities(f);
            }
            catch (Exception ex)
            {
                Log.Write("fill list pick: " + ex.Message);
            }
            // Count then rebuilds the list and re-ticks it from the new selection.
            Count();
        }

        /// <summary>Regression hook: ticking a row, exactly what a click at the list does.</summary>
        public void TestTick(int row, bool on)
        {
            // With syncing off, this also fires ItemCheck and posts ApplyTicks; calling ApplyTicks
            // directly makes the result visible without waiting for the posted call.
            openList.SetItemChecked(row, on);
            ApplyTicks();
        }

        /// <summary>Rebuilds the list from the suggested openings and the picked faces, with the
        /// server's description of each, and ticks the picked ones.</summary>
        private void SyncList(List<CadShape.Face> picked)
        {
            if (openList == null)
                return;
            var server = doc.Part as StepPartModel;
            var ids = picked.Select(f => f.Id).ToList();
            // Rows start with the suggested ids in the server's order, and picked faces not
            // already listed are appended after them.
            var list = new List<string>(suggested);
            var info = new Dictionary<string, JsonNode>();
            try
            {
                // One describe request covers the suggested and picked ids together, duplicates
                // removed; if it fails, rows fall back to bare ids and "not an opening: ?" lines.
                var all = suggested.Concat(ids).Distinct().ToList();
                if (all.Count > 0 && server != null)
                    foreach (var v in server.Ask("describe_openings",
                        new JsonObject { ["ids"] = new JsonArray(all.Select(x => (JsonNode)x).ToArray()) })["openings"]!.AsArray())
                        info[(string)v!["id"]!] = v;
            }
            catch (Exception ex)
            {
                Log.Write("fill list describe: " + ex.Message);
            }
            // A picked face is labelled with the server's "opening" value when its description has
            // one, else with its own id.
            var label = ids.Select(id => info.TryGetValue(id, out var v) && (string)v["opening"] != null ? (string)v["opening"] : id).ToList();
            foreach (var id in label)
                if (!list.Contains(id))
                    list.Add(id);
            // Rows and items are rebuilt only when the ids or their order changed, so a mere
            // change of ticks leaves the list items alone.
            if (!list.SequenceEqual(rows.Select(r => r.Id)))
            {
                rows.Clear();
                foreach (var id in list)
                {
                    // A row finds its description by id, or else by an entry whose "opening" value
                    // equals the row id; with neither, its only face is the id itself.
                    var o = info.TryGetValue(id, out var v) ? v : info.Values.FirstOrDefault(x => (string)x["opening"] == id);
                    var faces = o?["faces"] is JsonArray arr ? arr.Select(n => (string)n!).ToList() : [id];
                    rows.Add(new Row { Id = id, Faces = faces, Text = RowText(server, faces, o) });
                }
                // Held while the items are replaced so no item-check event posts ApplyTicks.
                syncing = true;
                try
                {
                    openList.Items.Clear();
                    foreach (var r in rows)
                        openList.Items.Add(r.Text);
                }
                finally
                {
                    syncing = false;
                }
                // The list is sized for 1 to 8 rows: 12 rows give 8 item heights plus 4 scaled
                // pixels, and the rest scroll.
                openList.Height = openList.ItemHeight * Math.Clamp(rows.Count, 1, 8) + Ui.Px(4);
            }
            // Ticks follow the current selection.
            syncing = true;
            try
            {
                // A row is ticked exactly when its id is one of the picked labels.
                for (int i = 0; i < rows.Count; i++)
                    openList.SetItemChecked(i, label.Contains(rows[i].Id));
            }
            finally
            {
                syncing = false;
            }
            // The whole section stays hidden while there are no rows.
            openList.Parent.Visible = rows.Count > 0;
        }

        /// <summary>A listed face's own line: what the server said it is, and where its faces are.</summary>
        private string RowText(StepPartModel server, List<string> faces, JsonNode o)
        {
            bool us = false;
            try
            {
                // If the unit setting cannot be read, the line is shown in millimetres.
                us = Units.US(doc);
            }
            catch
            {
            }
            // In US units the diameter is dia_mm / 25.4, so 50.8 mm shows in inches as 2; a
            // missing description reads "not an opening: ?".
            var about = o != null && (bool)o["ok"]!
                ? (us ? "Ø " + Fmt.Sig4((double)o["dia_mm"]! / 25.4) + " in" : "Ø " + Fmt.Sig4((double)o["dia_mm"]!) + " mm")
                : "not an opening: " + ((string)o?["why"] ?? "?");
            double a = 0, s = us ? 25.4 : 1;
            var where = new double[3];
            // Faces the server doesn't know, or that have no centroid, are left out of the
            // position.
            foreach (var p in faces.Select(id => server?.Face(id)).Where(x => x?.CentroidMm != null))
            {
                a += p.AreaMm2;
                for (int k = 0; k < 3; k++)
                    where[k] += p.CentroidMm[k] * p.AreaMm2;   // area-weighted, one spot per opening
            }
            // With no area to weight by, the line carries no position.
            if (a <= 0)
                return about;
            // Each coordinate is the area-weighted sum over total area, then divided by 25.4 for
            // inches: faces of 100 and 300 mm² at x 0 and x 40 give x 30 mm.
            string mm(double v) => Fmt.F(v / a / s, us ? "0.##" : "0");
            string u = us ? "in" : "mm";
            return $"{about} · at x {mm(where[0])}, y {mm(where[1])}, z {mm(where[2])} {u}";
        }

        /// <summary>
        /// One list line: Id is what a tick maps back to, Faces what gets lit, Text what is shown.
        /// </summary>
        public sealed class Row
        {
            public string Id, Text;
            public List<string> Faces = [];
        }

        /// <summary>
        /// The done callback receives the fluid body and message on success, and two nulls on
        /// Cancel or when picking is ended from outside.
        /// </summary>
        public Window(CadShape.Application app, CadShape.PartDocument doc, Action<CadShape.SurfaceBody, string> done)
        {
            this.app = app;
            this.doc = doc;
            this.done = done;
            Text = "Calsavel: Fill the inside";
            Font = new Font("Segoe UI", 9F);
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(12);
            Ui.AsPanel(this, "Fill the inside", true, null, true);
            PanelPlace.Attach(this, "fill");

            var stack = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill };
            stack.Controls.Add(new Label
            {
                Text = "Make the fluid for the flow through your part", AutoSize = true,
                Font = new Font("Segoe UI", 10.5F, FontStyle.Bold), Padding = new Padding(0, 0, 0, 4)
            });
            stack.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(Ui.Px(520), 0), UseMnemonic = false,
                Text = "Calsavel closes each opening with a cap, fills the space inside the part and keeps it as a new "
                       + "body \"" + FillInside.BodyName + "\". Your part itself is not changed."
            });
            stack.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(Ui.Px(520), 0), UseMnemonic = false,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold), Padding = new Padding(0, 8, 0, 2),
                Text = "Click the flat face round each opening in the 3D view (Ctrl+click for more)."
            });
            stack.Controls.Add(new Label
            {
                AutoSize = true, MaximumSize = new Size(Ui.Px(520), 0), UseMnemonic = false,
                ForeColor = Ui.Note,
                Text = "An opening is where the fluid enters or leaves: the end face of a pipe, a port or a flange. "
                       + "Calsavel has selected the ones it found; check them in the 3D view."
            });
            stack.Controls.Add(picks);
            stack.Controls.Add(result);
            stack.Controls.Add(OpeningList());

            var buttons = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Dock = DockStyle.Fill, Padding = new Padding(0, 10, 0, 0) };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(fill);
            stack.Controls.Add(buttons);
            Controls.Add(stack);

            // Enter presses Fill and Escape presses Cancel.
            AcceptButton = fill;
            CancelButton = cancel;
            fill.Click += (_, _) => DoFill();
            // Cancel stops picking before closing, then reports no body; the FormClosed handler's
            // Stop then finds nothing left to end.
            cancel.Click += (_, _) =>
            {
                Stop();
                Close();
                done(null, null);
            };
            // Every way of closing stops picking, so the session never outlives the panel.
            FormClosed += (_, _) =>
            {
                Stop();
                if (ReferenceEquals(Current, this))
                    Current = null;
            };
        }

        /// <summary>Start takes over the picking in the 3D view, Stop hands it back. Cancel and
        /// closing the panel both stop, so a closed panel cannot keep the picking.</summary>
        public void Start()
        {
            // The panel becomes Current before any picking starts.
            Current = this;
            ie = app.CommandManager.CreateInteractionEvents();
            ie.StatusBarText = "Click the flat face round each opening, then Fill the inside.";
            se = ie.SelectEvents;
            // Several faces can be picked one by one, matching the Ctrl+click instruction, but not
            // by dragging a window.
            se.SingleSelectEnabled = false;
            se.WindowSelectEnabled = false;
            // Any face may be picked; Count tells which ones are not taken as openings.
            se.AddSelectionFilter(CadShape.SelectionFilterEnum.kPartFaceFilter);
            // Count is posted to the panel's thread; a failure to post, such as when the window
            // handle no longer exists, is ignored.
            se.OnSelect += (_, _, _, _, _) =>
            {
                try { BeginInvoke(new Action(Count)); } catch { }
            };
            se.OnUnSelect += (_, _, _, _, _) => { try { BeginInvoke(new Action(Count)); } catch { } };
            // When picking is ended from outside, the panel closes itself and reports no body;
            // closing is checked before posting and again when the posted call runs, so Cancel,
            // Fill or a repeated terminate cannot report twice.
            ie.OnTerminate += () =>
            {
                try
                {
                    if (!closing)
                        BeginInvoke(new Action(() =>
                        {
                            if (!closing)
                            {
                                closing = true;
                                Close();
                                done(null, null);
                            }
                        }));
                }
                catch
                {
                }
            };
            // Events are started before the suggested faces are added, so those faces land in this
            // session's selection.
            ie.Start();
            IReadOnlyList<CadShape.Face> found = [];
            try
            {
                found = FillInside.Suggest(doc, app);
                suggested = found.Select(f => f.Id).ToList();
                // Suggested openings start selected; a failure here is logged and the panel still
                // opens.
                foreach (var f in found)
                    se.AddToSelectedEntities(f);
            }
            catch (Exception ex)
            {
                Log.Write("fill suggest: " + ex.Message);
            }
            // The server's note on what to check first, shown before any fill.
            var checkFirst = "";
            try
            {
                // Passes the suggested faces, so when none were found the note is the part-wide
                // one.
                checkFirst = FillInside.CurvedText(doc, found);
            }
            catch (Exception ex)
            {
                Log.Write("fill check first: " + ex.Message);
            }
            if (checkFirst != "")
            {
                result.Visible = true;
                result.ForeColor = Ui.Amber;
                result.Text = "Check first:" + checkFirst;
            }
            // Fills the summary and list once before the panel is shown.
            Count();
            Ui.Modeless(this, Ui.Owner);
        }

        private void Stop()
        {
            // Set first so a terminate event raised by ie.Stop does not close the panel and report
            // a second time.
            closing = true;
            try { ie?.Stop(); } catch { }
            ie = null;
            // With se cleared, a later ApplyTicks does nothing and Picked returns an empty list.
            se = null;
        }

        public List<CadShape.Face> Picked()
        {
            var faces = new List<CadShape.Face>();
            try
            {
                // Only faces are kept; with no select events (after Stop) or on any read error the
                // result is empty.
                foreach (object e in se.SelectedEntities)
                    if (e is CadShape.Face f)
                        faces.Add(f);
            }
            catch
            {
            }
            return faces;
        }

        public string PickText => picks.Text;          // read by the regression test
        public string ResultText => result.Visible ? result.Text : "";
        public string CheckText => result.Visible ? result.Text : "";

        /// <summary>For the regression test only.</summary>
        public void TestSelect(IEnumerable<CadShape.Face> faces)
        {
            try
            {
                // Replaces the selection as a user pick would, then recounts directly instead of
                // waiting for a posted Count.
                se.ResetSelections();
                foreach (var f in faces)
                    se.AddToSelectedEntities(f);
            }
            catch (Exception ex)
            {
                Log.Write("fill test select: " + ex.Message);
            }
            Count();
        }

        private void Count()
        {
            // Asks the server about every picked face on each selection change, one request per
            // face.
            var picked = Picked();
            bool us = false;
            try
            {
                // If the unit setting cannot be read, diameters are shown in millimetres.
                us = Units.US(doc);
            }
            catch
            {
            }
            var dia = new List<string>();
            int refused = 0;
            string why = null;
            foreach (CadShape.Face f in picked)
            {
                Opening r = FillInside.Describe(f, out string note);
                if (r != null)
                    dia.Add(us ? "Ø " + Fmt.Sig4(r.DiaMm / 25.4) + " in" : "Ø " + Fmt.Sig4(r.DiaMm) + " mm");
                else
                {
                    refused++;
                    // Only the first refused face's reason is shown, however many were refused.
                    why ??= note;
                }
            }
            if (picked.Count == 0)
            {
                picks.ForeColor = Card.Bad;
                picks.Text = "No opening picked yet: click the flat face round each opening.";
            }
            else
            {
                picks.ForeColor = refused > 0 ? Ui.Amber : Card.Good;
                // Two accepted faces and one refused read "2 openings picked: " with both
                // diameters, then " 1 picked face left out: one " and the first reason.
                picks.Text = $"{dia.Count} opening{(dia.Count == 1 ? "" : "s")} picked"
                             + (dia.Count > 0 ? ": " + string.Join(", ", dia) : "") + "."
                             + (refused > 0 ? $" {refused} picked face{(refused == 1 ? "" : "s")} left out: one {why}" : "");
            }
            // Fill needs at least one accepted opening; refused faces alone do not enable it.
            fill.Enabled = dia.Count > 0;
            // The list is rebuilt and re-ticked to follow this selection.
            SyncList(picked);
        }

        public void DoFill()
        {
            var picked = Picked();
            // The fill runs on the panel's thread, so the panel does not respond until Make
            // returns.
            Cursor = Cursors.WaitCursor;
            fill.Enabled = false;
            Outcome r;
            try
            {
                r = Make(app, doc, picked);
            }
            finally
            {
                // The cursor is restored even if Make throws.
                Cursor = Cursors.Default;
            }
            result.Visible = true;
            result.Text = r.Text;
            // Red shows as bad and orange as amber; any other level shows as good.
            result.ForeColor = r.Level == "red" ? Card.Bad : r.Level == "orange" ? Ui.Amber : Card.Good;
            if (!r.Ok)
            {
                fill.Enabled = true;           // the panel stays open for another try
                return;
            }
            // On success, picking stops and the panel closes before done receives the body, so the
            // callback runs with the session already ended.
            Stop();
            Close();
            done(r.Fluid, r.Text);
        }

        private readonly CadShape.Application app;
        private readonly CadShape.PartDocument doc;
        private readonly Action<CadShape.SurfaceBody, string> done;
        /// <summary>
        /// The picking session objects exist only between Start and Stop, and are null outside that
        /// span.
        /// </summary>
        private CadShape.InteractionEvents ie;
        private CadShape.SelectEvents se;
        /// <summary>
        /// Set by Stop or by a terminate-driven close; guards against closing and reporting twice.
        /// </summary>
        private bool closing;
        private readonly Label picks = new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(520), 0), UseMnemonic = false };
        private readonly Label result = new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(520), 0), UseMnemonic = false, Visible = false };
        private readonly Button fill = new Button { Text = "Fill the inside", AutoSize = true, MinimumSize = new Size(Ui.Px(110), 0) };
        private readonly Button cancel = new Button { Text = "Cancel", AutoSize = true, MinimumSize = new Size(80, 0) };
    }

    /// <summary>
    /// A face the server accepted as an opening, with its diameter in millimetres and the server's
    /// holes count.
    /// </summary>
    public sealed class Opening
    {
        public CadShape.Face Face;
        public double DiaMm;
        public int Holes;
    }

    /// <summary>
    /// Result of Make. Level is the server's word, or green or red by default; the panel gives red
    /// and orange their own colours.
    /// </summary>
    public sealed class Outcome
    {
        public bool Ok;
        public CadShape.SurfaceBody Fluid;
        /// <summary>
        /// Number of solids in the fill body, each an enclosed space.
        /// </summary>
        public int Spaces;
        public double VolumeCm3;
        public string Text;
        public string Level = "green";
    }
}

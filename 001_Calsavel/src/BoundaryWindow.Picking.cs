/*
 * Handles the boundary window's picks in the 3D view and the edits they lead to. Start arms a
 * single interaction with selection filters under a mode name ("browse", "pick", "dir", "paxis",
 * "pholes", "opening"). StopInteraction unhooks it. The host's select, key and terminate callbacks
 * are marshalled onto the form thread through BeginInvoke, and Picked then branches on the mode
 * captured at the click. Every document change goes through Edit. Edit wraps the action in a named
 * transaction, recomputes the fluid from the inlets, and reloads the rows while keeping a row key
 * or face selected. When an interaction ends, the window returns to browse mode, where clicking a
 * face finds its row.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using Calsavel.CadShape;
using WinForms = System.Windows.Forms;
using Draw = System.Drawing;
using Point = Calsavel.CadShape.Point;
using View = Calsavel.CadShape.View;

namespace Calsavel
{
    public sealed partial class BoundaryWindow : PanelForm
    {
        void SelectKind(string k)
        {
            // FirstOrDefault yields 0 when no item matches k, so an unknown kind falls back to the
            // first entry.
            int i = Enumerable.Range(0, kind.Items.Count).FirstOrDefault(j => KindAt(j) == k);
            // An empty list would reject index 0, so the selection is only set when there are
            // items.
            if (kind.Items.Count > 0) kind.SelectedIndex = i;
        }

        /// <summary>
        /// Picks the quantity that the value box holds, from the role and the kind at kindIndex.
        /// </summary>
        Q ValueQ(Role role, int kindIndex)
        {
            string k = KindAt(kindIndex);
            // An outlet defined through the "outletpart" kind list takes a flow rate. Every other
            // outlet kind falls through to the pressure quantity.
            if (role == Role.Outlet && kindsLoaded == "outletpart" && k == "flow") return Q.FlowRate;
            // Non-outlets take a rate or a speed unless the kind is total pressure. A kind of
            // "wind", or any study that is not internal (including a null study), gives a wind
            // speed.
            if (role != Role.Outlet && k != "ptotal")
            {
                if (k == "flow") return Q.FlowRate;
                if (k == "wind" || study?.Type != FlowType.Internal) return Q.WindSpeed;
                return Q.Speed;
            }
            return Units.PressureOf(study);
        }

        // A wind above 70 m/s in metric units was most likely typed in mph.
        bool MphCheck(ref double si)
        {
            // No question is asked in US units or at 70 m/s and below. Example: typing 100 m/s
            // offers 100 / 2.236936292 ≈ 44.7 m/s as the mph reading.
            if (us || si <= 70d) return true;
            double asMph = si / 2.236936292;
            int answer = Ui.Ask3("speed",
                $"{Fmt.Sig4(si)} m/s is {Fmt.Sig4(si * 2.236936292)} mph: a hurricane. Did you mean {Fmt.Sig4(si)} mph (= {Fmt.Sig4(asMph)} m/s)?",
                "It was mph: use " + Fmt.Sig4(asMph) + " m/s",
                "Keep " + Fmt.Sig4(si) + " m/s",
                "Change it", this);
            // Answer 0 rewrites both the caller's value and the box. Answer 1 keeps the value. Any
            // other answer returns the focus to the box and returns false, so the caller stops
            // without saving.
            if (answer == 0)
            {
                si = asMph;
                value.Text = Units.Box(Q.WindSpeed, si, false);
                return true;
            }
            if (answer == 1) return true;
            value.Focus();
            value.SelectAll();
            return false;
        }

        /// <summary>
        /// Applies the edits of a flow-side row ("up", "floor" or "upaxis") to the flow settings,
        /// then writes them back in one transaction. Each validation failure returns before Edit,
        /// so nothing is written to the document.
        /// </summary>
        void ApplySide(BRow r)
        {
            // The settings stored in the document take priority. The study's settings are used
            // only when none are stored.
            FlowSettings f = Store.ReadFlow(doc) ?? study.Flow;
            if (r.Side == "up")
            {
                // The first wind kind in the list is the EN profile, which keeps its basic
                // velocity in Vb0. The other kind keeps a single WindSpeed.
                f.WindKind = kind.SelectedIndex == 0 ? "en" : "uniform";
                double speed;
                // The box may show user units. The text is parsed in invariant culture after
                // Fmt.Typed, and Take then converts it through Q.WindSpeed.
                if (double.TryParse(Fmt.Typed(value.Text), NumberStyles.Float, CultureInfo.InvariantCulture, out speed) && speed > 0d)
                {
                    speed = Take(value, Q.WindSpeed, speed);
                    if (!MphCheck(ref speed)) return;
                    if (f.WindKind == "en") f.Vb0 = speed;
                    else f.WindSpeed = speed;
                    ClearError();
                }
                else
                {
                    ShowError((f.WindKind == "en" ? "v_b,0" : "The wind velocity") + " must be a number greater than 0 " + Units.Unit(Q.WindSpeed, us) + ".");
                    return;
                }
                string windDir = (string)dir.SelectedItem ?? f.WindDir;
                // Directions are compared by their second character, the axis letter. A wind and
                // an up that share an axis are refused, whatever the first character of each is.
                if (windDir[1] == f.Up[1])
                {
                    ShowError("The wind and 'up' must be different axes (up is " + f.Up + "): pick another direction for the wind.");
                    return;
                }
                f.WindDir = windDir;
                // The EN profile assumes a ground, so selecting it switches the floor to Ground
                // and reports the change.
                if (f.WindKind == "en" && !f.Ground)
                {
                    f.Ground = true;
                    Status("The EN 1991-1-4 wind blows over the ground: the floor is now Ground.");
                }
            }
            else if (r.Side == "floor")
            {
                // Floor type index 0 means Ground. Leaving the ground forces a uniform wind,
                // because the EN profile cannot apply.
                f.Ground = type.SelectedIndex == 0;
                if (!f.Ground && f.WindKind == "en")
                {
                    f.WindKind = "uniform";
                    Status("A part free in the air gets a uniform velocity (the EN wind profile needs the ground).");
                }
                // When nothing is selected, the index is -1 and clamps to the first terrain
                // category.
                f.Terrain = Terrain.All[Math.Max(0, terrain.SelectedIndex)].Cat;
                string up = (string)dir.SelectedItem ?? f.Up;
                if (up[1] == f.WindDir[1])
                {
                    ShowError("The wind and 'up' must be different axes (the wind blows towards " + f.WindDir + "): pick another up.");
                    return;
                }
                f.Up = up;
            }
            else if (r.Side == "upaxis")
            {
                string up = (string)dir.SelectedItem ?? f.Up;
                // A negative WindAxis is taken as no known wind axis, so any up is accepted.
                // Otherwise the axis letter of up is mapped to 0, 1 or 2 through "XYZ" and
                // compared.
                int windAxis = study.WindAxis();
                if (windAxis >= 0 && up != null && up.Length == 2 && "XYZ".IndexOf(up[1]) == windAxis)
                {
                    ShowError($"Up cannot be along the wind (it blows along {up[1]}): pick another axis.");
                    return;
                }
                f.Up = up;
                // UpSet records that up was chosen explicitly. SoloUpConfirm is told which axis
                // the part now takes.
                f.UpSet = true;
                SoloUpConfirm.PartTakes(doc, up);
            }
            // Writing the flow also marks the boundaries as confirmed. The reload reselects this
            // row by r.Key.
            Edit("wind", () =>
            {
                Store.WriteFlow(doc, f);
                Store.Confirm(doc, "boundaries", true);
            }, r.Key);
        }

        /// <summary>
        /// Accepts three numbers separated by commas, semicolons or spaces, such as "0;3;4" or "0 3
        /// 4", and returns them through Geometry.Unit.
        /// </summary>
        static double[] ParseVec(string s)
        {
            string[] parts = (s ?? "").Replace(';', ',').Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries);
            // Two or four components, or any part that does not parse in invariant culture, give
            // null rather than a partial vector.
            if (parts.Length != 3) return null;
            double[] v = new double[3];
            for (int i = 0; i < 3; i++)
                if (!double.TryParse(parts[i], NumberStyles.Float, CultureInfo.InvariantCulture, out v[i])) return null;
            // A vector whose squared length is 1e-12 or less is refused, because it has no usable
            // direction. The negated test also refuses NaN components.
            if (!(Geometry.Dot(v, v) > 1e-12)) return null;
            return Geometry.Unit(v);
        }

        // Turns a direction so that it points into the fluid, against the row's outward normal.
        static double[] Orient(double[] v, BRow r)
        {
            // The outward normal comes from the row. Failing that, it comes from the normal of the
            // row's first face. A row with neither leaves v unchanged.
            double[] outward = r.OutNormal ?? (r.Faces.Count > 0 ? Geometry.Normal(r.Faces[0]) : null);
            // Only a vector with a positive dot product against outward is flipped. Example:
            // outward (0,0,1) and v (0,0,1) give (0,0,-1). A v of (0,0,-1) is returned as it is.
            if (outward == null || !(Geometry.Dot(v, outward) > 0d)) return v;
            return v.Select(x => -x).ToArray();
        }

        /// <summary>
        /// keepKey and then keepKey2 choose the row to reselect after the reload, and keepFace
        /// gives a face for it. An exception from the action does not escape: it becomes a refusal
        /// message shown after the reload.
        /// </summary>
        void Edit(string what, Action a, string keepKey = null, Face keepFace = null, string keepKey2 = null)
        {
            string refused = null;
            Stopwatch sw = Stopwatch.StartNew();
            // SoloOkHideNow reports whether it hid something. Only in that case does SoloOkAfter
            // get the chance to finish the edit itself and skip the reload.
            bool hidOk = SoloOkHideNow();
            try
            {
                Tx(what, () =>
                {
                    a();
                    // The fluid is derived again from the inlets inside the same transaction, so
                    // both the edit and its effect on the fluid roll back together on failure.
                    Job.FluidFromInlets(doc);
                });
                // This is reached only when the transaction committed.
                MarkStored();
            }
            catch (Exception ex)
            {
                refused = "The part refused the change (" + ex.Message + ").";
                Status("Could not change it: " + ex.Message);
            }
            double changeMs = sw.Elapsed.TotalMilliseconds;
            if (hidOk && SoloOkAfter(refused, what, sw, changeMs)) return;
            // The rows are reloaded even after a refusal, so the list matches whatever the
            // document now holds.
            Reload(keepKey ?? keepKey2, keepFace);
            double reloadMs = sw.Elapsed.TotalMilliseconds - changeMs;
            // The refusal is shown after the reload, so the fresh rows do not clear it.
            if (refused != null) Refuse(refused, false);
            // An exception from the listener is ignored, so an edit that committed is not reported
            // as failed.
            try { onChanged?.Invoke(); } catch { }
            // The log splits the time into the change, the reload and the remaining tree and
            // colour work.
            Log.Write($"timing edit ({what}): change {changeMs:F0} · reload {reloadMs:F0} · tree and colours {sw.Elapsed.TotalMilliseconds - changeMs - reloadMs:F0} · total {sw.Elapsed.TotalMilliseconds:F0} ms ({rows.Count} rows)");
        }

        void Tx(string what, Action a)
        {
            // Each edit gets its own named transaction, shown as "Calsavel: " plus what.
            Transaction t = app.TransactionManager.StartTransaction(doc, "Calsavel: " + what);
            try
            {
                a();
                t.End();
            }
            catch
            {
                // A failure aborts the transaction and then rethrows, so Edit's catch can report
                // it.
                t.Abort();
                throw;
            }
        }

        void Status(string s)
        {
            // Setting the host status bar may throw. That is ignored, so the help label still
            // shows the message, in orange.
            try { app.StatusBarText = "Calsavel: " + s; } catch { }
            help.Text = s;
            help.ForeColor = Draw.Color.FromArgb(176, 96, 0);
        }

        void StopInteraction()
        {
            // ie and mode are cleared before anything is unhooked. A queued OnTerminate callback
            // then sees that its interaction is gone and does not restart browsing.
            InteractionEvents was = ie;
            ie = null;
            mode = null;
            // Each handler is detached in its own try, so one failure still lets the others be
            // detached and the interaction be stopped.
            try { if (se != null) se.OnSelect -= OnSelect; } catch { }
            try { if (ke != null) ke.OnKeyPress -= OnKeyPress; } catch { }
            try { if (was != null) was.OnTerminate -= OnTerminate; } catch { }
            try { was?.Stop(); } catch { }
            se = null;
            ke = null;
            finishBtn.Visible = cancelPickBtn.Visible = false;
            pickBtn.Enabled = true;
            // Only body rows show the pick button again.
            if (Cur?.Kind == "body") pickBtn.Visible = true;
            // In edit mode, the help line hides and returns to grey after a pick.
            if (editMode)
            {
                help.Visible = false;
                help.ForeColor = Draw.Color.DimGray;
            }
        }

        /// <summary>
        /// Stops any running interaction first, so at most one set of handlers stays hooked. multi
        /// allows several selected entities; otherwise only single selection is on.
        /// </summary>
        void Start(string m, string status, bool multi, params SelectionFilterEnum[] filters)
        {
            StopInteraction();
            ie = app.CommandManager.CreateInteractionEvents();
            ie.Name = "Calsavel.Boundaries." + m;
            ie.StatusBarText = "Calsavel: " + status;
            se = ie.SelectEvents;
            se.SingleSelectEnabled = !multi;
            foreach (SelectionFilterEnum filter in filters) se.AddSelectionFilter(filter);
            se.OnSelect += OnSelect;
            ie.OnTerminate += OnTerminate;
            // Keyboard events are optional. Without them, Enter cannot finish a pick, and the
            // Finish button remains the only way.
            try
            {
                ke = ie.KeyboardEvents;
                ke.OnKeyPress += OnKeyPress;
            }
            catch
            {
                ke = null;
            }
            // The mode is set just before Start, so callbacks raised by this interaction see its
            // name.
            mode = m;
            ie.Start();
        }

        void StartBrowse()
        {
            // Browsing by clicks is skipped when SoloBrowseByShell is set.
            if (SoloBrowseByShell) return;
            try
            {
                // An internal study with no fluid yet also accepts edges, so clicking the rim of
                // an opening can find its opening row.
                if (study?.Type == FlowType.Internal && study.Fluid == null)
                    Start("browse", "click a face or an opening edge to find its row in Boundaries", false,
                        SelectionFilterEnum.kPartFaceFilter, SelectionFilterEnum.kPartEdgeFilter);
                else
                    Start("browse", "click a face to find its row in Boundaries", false,
                        SelectionFilterEnum.kPartFaceFilter);
            }
            catch
            {
                // If the interaction cannot start, the mode is cleared so that no callback acts on
                // a stale mode.
                mode = null;
            }
        }

        void StartPick()
        {
            BRow r = Cur;
            if (r?.Body == null) return;
            // Faces are picked for the body's own row, found by body name. If that row is missing,
            // the current row is used.
            pickFor = rows.FirstOrDefault(x => x.Kind == "body" && x.Body.Name == r.Body.Name) ?? r;
            // Selections build up in the select events and are read only in FinishPick. OnSelect
            // ignores "pick" mode.
            Start("pick", "click the faces of " + pickFor.Body.Name + " that differ · Ctrl+click adds more · Enter to finish · Esc to cancel", true,
                SelectionFilterEnum.kPartFaceFilter);
            finishBtn.Visible = cancelPickBtn.Visible = true;
            pickBtn.Visible = false;
            help.Text = "Now click the faces of " + pickFor.Body.Name + " in the 3D view that should be different (e.g. its outer face); Ctrl+click adds more. Then Finish picking (or Enter); Esc cancels.";
            help.ForeColor = Draw.Color.FromArgb(30, 96, 176);
            help.Visible = true;
        }

        void StartDirPick()
        {
            BRow r = Cur;
            if (r == null) return;
            pickFor = r;
            // Only planar faces pass this filter. Their normal becomes the inlet direction in
            // Picked.
            Start("dir", "click a flat face in the 3D view: the inlet flow runs along its normal, into the fluid · Esc to cancel", false,
                SelectionFilterEnum.kPartFacePlanarFilter);
            cancelPickBtn.Visible = true;
            help.Text = "Click a flat face in the 3D view for the inlet direction: the flow runs along its normal. For any other direction choose Vector (x, y, z).";
        }

        void StartPorAxisPick()
        {
            BRow r = Cur;
            if (r == null || r.Kind != "porous") return;
            pickFor = r;
            // Accepts faces, straight edges, work axes and work planes. PorousAxis.FromEntity
            // turns the pick into a direction or explains why it cannot.
            Start("paxis", "click a flat face (its normal) or a cylinder face (its axis): the flow passes along it · Esc to cancel", false,
                SelectionFilterEnum.kPartFaceFilter, SelectionFilterEnum.kPartEdgeLinearFilter,
                SelectionFilterEnum.kWorkAxisFilter, SelectionFilterEnum.kWorkPlaneFilter);
            cancelPickBtn.Visible = true;
            help.Text = "Now click in the 3D view: a flat face (the flow passes along its normal) or a cylinder face (along its axis). Esc cancels.";
            help.ForeColor = Draw.Color.FromArgb(30, 96, 176);
            help.Visible = true;
        }

        void StartPorHolesPick()
        {
            BRow r = Cur;
            if (r == null || r.Kind != "porous") return;
            pickFor = r;
            Start("pholes", "click the flat face of the plate that the holes go through · Esc to cancel", false,
                SelectionFilterEnum.kPartFacePlanarFilter);
            cancelPickBtn.Visible = true;
            help.Text = "Now click in the 3D view: the flat face of the plate that the holes go through (of any body). Esc cancels.";
            help.ForeColor = Draw.Color.FromArgb(30, 96, 176);
            help.Visible = true;
        }

        /// <summary>
        /// Fills the porous fields from the holes measured on a face and returns a one-line
        /// summary. On failure, it returns the reason and leaves the fields unchanged.
        /// </summary>
        public string PorHolesFrom(object face)
        {
            string why;
            PorousHoles.Result holes = PorousHoles.Measure(face, out why);
            if (holes == null)
            {
                porNote.ForeColor = Card.Fair;
                porNote.Text = why;
                return "not measured: " + why;
            }
            porNote.ForeColor = Draw.Color.DimGray;
            // The open fraction is shown with 3 significant figures and any spaces removed.
            porOpen.Text = Fmt.SigN(holes.Open, 3).Replace(" ", "");
            // The measurement is in millimetres, so dividing by 1000 gives metres for the
            // unit-aware box.
            porHole.Text = Units.Box(Q.SmallLength, holes.HoleMm / 1000d, us);
            // A thickness of zero or less is taken as unmeasured, and the typed thickness is kept.
            if (holes.ThickMm > 0d) porThick.Text = Units.Box(Q.SmallLength, holes.ThickMm / 1000d, us);
            MarkDirty();
            // PorNote rebuilds the note from the new values, and the measurement is then put in
            // front of that text.
            PorNote();
            porNote.Text = "Measured: " + PorousHoles.Text(holes, us) + ". " + porNote.Text;
            return "measured: " + PorousHoles.Text(holes, us);
        }

        void StartOpeningPick()
        {
            Start("opening", "click an edge of an opening (the rim of a pipe end) · Esc to cancel", false,
                SelectionFilterEnum.kPartEdgeFilter);
            cancelPickBtn.Visible = true;
            help.Text = "Click the rim edge of an opening in the 3D view.";
            help.ForeColor = Draw.Color.FromArgb(30, 96, 176);
        }

        void OnTerminate()
        {
            // The mode is captured now, so the queued check can tell whether the same interaction
            // is still running when it runs.
            string m = mode;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed) return;
                    // Nothing happens if StopInteraction has already run (ie is null) or another
                    // mode has started. An interaction that ends on its own falls back to browse,
                    // unless it was browse.
                    if (ie != null && mode == m)
                    {
                        StopInteraction();
                        if (m != "browse") StartBrowse();
                    }
                }));
            }
            catch { }
        }

        void OnKeyPress(int ascii)
        {
            // 13 is the ASCII carriage return sent by Enter. Enter finishes a multi-face pick
            // only.
            if (ascii == 13 && mode == "pick")
            {
                try
                {
                    BeginInvoke(new Action(() =>
                    {
                        if (!IsDisposed) FinishPick();
                    }));
                }
                catch { }
            }
        }

        void OnSelect(ObjectsEnumerator just, SelectionDeviceEnum dev, Point model, Point2d view, View v)
        {
            // The first selected entity is at index 1. An empty selection is ignored.
            object ent = just != null && just.Count > 0 ? just[1] : null;
            string m = mode;
            if (ent == null || m == "pick") return;
            // The Ctrl key is read at the click, so the queued action uses the key state of that
            // moment.
            bool ctrl = (WinForms.Control.ModifierKeys & WinForms.Keys.Control) != 0;
            try
            {
                BeginInvoke(new Action(() =>
                {
                    if (IsDisposed) return;
                    // Ctrl+click on a face while browsing adds it to or removes it from the
                    // multi-selection, then clears the host selection so the next click starts
                    // fresh.
                    if (ctrl && m == "browse")
                    {
                        Face face = ent as Face;
                        if (face != null)
                        {
                            ToggleFace(face);
                            try { se?.ResetSelections(); } catch { }
                            return;
                        }
                    }
                    // A plain click ends any multi-selection before the pick is handled.
                    if (multi.Count > 0)
                    {
                        multi.Clear();
                        oneBoundary.Visible = false;
                    }
                    Picked(m, ent);
                }));
            }
            catch { }
        }

        /// <summary>
        /// Handles one entity picked in the given mode on the form thread. Any exception is shown
        /// in the status line.
        /// </summary>
        void Picked(string m, object ent)
        {
            try
            {
                if (m == "browse")
                {
                    Face face = ent as Face;
                    if (face != null)
                    {
                        FocusFace(face);
                    }
                    else
                    {
                        Edge edge = ent as Edge;
                        if (edge != null)
                        {
                            // Two edges are matched as the same opening when the centroids of
                            // their opening loops lie within 1e-4 of each other, so the squared
                            // gap must be below 1e-8.
                            int i = rows.FindIndex(row =>
                            {
                                if (row.Kind != "opening" || row.Edge == null) return false;
                                Geometry.Loop had = Geometry.OpeningLoop(row.Edge);
                                if (had == null) return false;
                                Geometry.Loop got = Geometry.OpeningLoop(edge);
                                if (got == null) return false;
                                double[] gap = Geometry.Sub(had.Centroid, got.Centroid);
                                return Geometry.Dot(gap, gap) < 1e-08;
                            });
                            if (i >= 0) SelectIndex(i);
                        }
                    }
                    // The host selection is cleared, so the clicked entity does not stay
                    // highlighted.
                    try { se?.ResetSelections(); } catch { }
                }
                else if (m == "dir")
                {
                    double[] picked = null;
                    Face face = ent as Face;
                    Edge edge = ent as Edge;
                    WorkAxis axis = ent as WorkAxis;
                    WorkPlane plane = ent as WorkPlane;
                    if (face != null)
                    {
                        picked = Geometry.Normal(face);
                    }
                    else if (edge != null && edge.GeometryType == CurveTypeEnum.kLineSegmentCurve)
                    {
                        Point p0 = edge.StartVertex.Point;
                        Point p1 = edge.StopVertex.Point;
                        picked = Geometry.Unit(new[] { p1.X - p0.X, p1.Y - p0.Y, p1.Z - p0.Z });
                    }
                    else if (axis != null)
                    {
                        WorkGeometryLine line = axis.Line;
                        picked = Geometry.Unit(new[] { line.Direction.X, line.Direction.Y, line.Direction.Z });
                    }
                    else if (plane != null)
                    {
                        UnitVector n = plane.Plane.Normal;
                        picked = Geometry.Unit(new[] { n.X, n.Y, n.Z });
                    }
                    // The row is taken before StopInteraction, and the interaction ends before
                    // Edit reloads the rows.
                    BRow r = pickFor;
                    StopInteraction();
                    if (picked != null && r != null)
                    {
                        // A row without a tag starts as an inlet with the default inlet value.
                        Roles.Tag t = r.Tag ?? new Roles.Tag { Role = Role.Inlet, Value = Roles.Info(Role.Inlet).Default };
                        double[] into = Orient(picked, r);
                        // sign is -1 when Orient flipped the picked direction to point into the
                        // fluid.
                        int sign = Geometry.Dot(into, picked) >= 0d ? 1 : -1;
                        // Work planes and work axes are stored by name with the sign, not as a
                        // fixed vector. Other picks store the oriented vector as text.
                        t.Dir = plane != null ? Roles.FeatureDir("wp", plane.Name, sign)
                            : axis != null ? Roles.FeatureDir("wa", axis.Name, sign)
                            : Roles.DirString(into);
                        // The row's first face is kept selected through the reload.
                        Edit("inlet direction", () => BoundaryModel.SetTag(doc, r, t), null, r.Faces.FirstOrDefault());
                    }
                    StartBrowse();
                }
                else if (m == "paxis")
                {
                    string why;
                    double[] along = PorousAxis.FromEntity(ent, out why);
                    BRow r = pickFor;
                    StopInteraction();
                    // The result is applied only if the same porous row is still current, so a row
                    // changed during the pick is not overwritten.
                    if (ReferenceEquals(Cur, r) && r?.Kind == "porous")
                    {
                        if (along != null)
                        {
                            PorSetAxis(along, false);
                            MarkDirty();
                        }
                        else
                        {
                            porAxisNote.ForeColor = Card.Fair;
                            porAxisNote.Text = "That face is curved and gives no direction: pick a flat face or a cylinder face.";
                        }
                    }
                    StartBrowse();
                }
                else if (m == "pholes")
                {
                    BRow r = pickFor;
                    StopInteraction();
                    if (ReferenceEquals(Cur, r) && r?.Kind == "porous") PorHolesFrom(ent);
                    StartBrowse();
                }
                else if (m == "opening")
                {
                    Edge oe = ent as Edge;
                    if (oe != null)
                    {
                        StopInteraction();
                        if (Geometry.OpeningLoop(oe) == null)
                        {
                            Status("That edge is not on a flat closed opening. Pick the rim of a pipe end.");
                        }
                        else
                        {
                            // The first opening becomes an inlet. Once any inlet exists, each new
                            // opening becomes an outlet.
                            Role role = study.Openings.Any(o => o.Item3.Role == Role.Inlet) ? Role.Outlet : Role.Inlet;
                            // The new row is reselected by the key "opening:" plus the edge's
                            // transient key in invariant digits.
                            Edit("opening", () => Roles.Write(oe, new Roles.Tag { Role = role, Value = Roles.Info(role).Default }),
                                "opening:" + oe.TransientKey.ToString(CultureInfo.InvariantCulture));
                        }
                        StartBrowse();
                    }
                }
            }
            catch (Exception ex)
            {
                Status(ex.Message);
            }
        }

        void FinishPick()
        {
            FinishPick(null);
        }

        /// <summary>
        /// injected replaces the host selection when it is given. Only faces whose body has the
        /// picked body's name are kept, and all other entities are counted.
        /// </summary>
        void FinishPick(List<object> injected)
        {
            if (mode != "pick" || se == null) return;
            SurfaceBody body = pickFor?.Body;
            List<Face> faces = new List<Face>();
            int others = 0;
            try
            {
                foreach (object o in injected ?? se.SelectedEntities.Cast<object>().ToList())
                {
                    Face face = o as Face;
                    if (face != null)
                    {
                        SurfaceBody owner = face.Parent;
                        if (owner != null && body != null && owner.Name == body.Name)
                        {
                            faces.Add(face);
                            continue;
                        }
                    }
                    others++;
                }
            }
            catch { }
            StopInteraction();
            if (faces.Count == 0)
            {
                Status(others > 0 ? "Only faces of " + body?.Name + " can be picked here." : "No face picked.");
                StartBrowse();
                return;
            }
            BodyTag bodyTag = Store.ReadBody(body);
            // The new group starts with a type that differs from its body: Wall if the body is
            // slip/symmetry, otherwise slip/symmetry.
            Roles.Tag start = new Roles.Tag
            {
                Role = bodyTag != null && bodyTag.Boundary == Role.SlipSymmetry ? Role.Wall : Role.SlipSymmetry
            };
            Edit("faces that differ", () => BoundaryModel.AddGroup(body, faces, start), null, faces[0]);
            help.Text = $"{faces.Count} face{(faces.Count == 1 ? "" : "s")} added as one row: choose their type below."
                + (others > 0 ? $" ({others} face(s) of other bodies ignored.)" : "");
            help.ForeColor = Draw.Color.DimGray;
            StartBrowse();
            // The type box gets the focus, so the next step is to choose the type of the new row.
            type.Focus();
        }

        public void FocusFace(Face f)
        {
            Stopwatch sw = Stopwatch.StartNew();
            try
            {
                FocusFaceTimed(f, sw);
            }
            finally
            {
                Log.Write($"timing editor pick: total {sw.Elapsed.TotalMilliseconds:F0} ms ({rows.Count} rows)");
            }
        }

        void FocusFaceTimed(Face f, Stopwatch swf)
        {
            int i = RowOfFace(f);
            Log.Write($"timing editor pick: row of face {swf.Elapsed.TotalMilliseconds:F0} ms (row {i})");
            // A face with no row only sets edit mode and leaves the selection unchanged.
            if (i < 0)
            {
                editMode = true;
                return;
            }
            ShowIndex(i);
        }

        /// <summary>
        /// Faces are compared by the name of their parent body. Any exception while reading the
        /// names counts as the same body.
        /// </summary>
        static bool SameBody(Face a, Face b)
        {
            try
            {
                return a.Parent.Name == b.Parent.Name;
            }
            catch
            {
                return true;
            }
        }

        void SelectIndex(int i)
        {
            // An index outside the rows is ignored.
            if (i < 0 || i >= rows.Count) return;
            curKey = rows[i].Key;
            merging.Clear();
            // The multi-selection is cleared unless it is being set by code.
            if (multi.Count > 0 && !settingMulti)
            {
                multi.Clear();
                oneBoundary.Visible = false;
            }
            SoloModeControls();
            OnRowSelected();
            SetMode();
            stateL.Text = "";
            // While quietRow is positive, the row listener is not called. treeDue marks the tree
            // update as pending.
            if (quietRow > 0)
            {
                treeDue = true;
                return;
            }
            try { onRow?.Invoke(curKey); } catch { }
        }

        public bool IsFor(PartDocument d)
        {
            // Two documents match if they are the same object or have the same full document name.
            return ReferenceEquals(d, doc) || d.FullDocumentName == doc.FullDocumentName;
        }

        /// <summary>
        /// Builds a text snapshot of the window. Each row gives its dot, an indent of two spaces
        /// per level, its label, type, value, direction, kind and face count, and the footer,
        /// button, error, explanation and turbulence fields follow.
        /// </summary>
        public string Dump()
        {
            return string.Join("\n", rows.Select(r =>
                    $"[{r.Dot}] {new string(' ', 2 * r.Indent)}{r.Label} | {r.TypeText} | {r.ValueText} | {r.DirText} | {r.Kind} {r.Faces.Count}f"))
                + "\nfooter: " + footer.Text
                + "\nbutton: " + doneBtn.Text
                + "\nerror: " + errL.Text
                + "\nexplains: " + desc.Text
                + $"\nturbulence: I '{turbI.Text}' at x {turbI.Left} · L '{turbLen.Text}' at x {turbLen.Left} · own {turbOwn} · shown {turbI.Visible}";
        }

        /// <summary>
        /// Sets the turbulence intensity and length boxes directly, and returns the turbOwn flag as
        /// it stands after the change.
        /// </summary>
        public string SetTurb(string i, string l)
        {
            turbI.Text = i;
            turbLen.Text = l;
            return $"own {turbOwn}";
        }
    }
}

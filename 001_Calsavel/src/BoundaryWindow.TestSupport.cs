using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Calsavel.CadShape;
using Application = System.Windows.Forms.Application;

namespace Calsavel;

/// <summary>
/// Boundary conditions (Inventor dialect): a tree of bodies → faces → roles, a highlight set, a
/// picking filter, and a per-row box for the chosen condition's values.
/// </summary>
public sealed partial class BoundaryWindow : PanelForm
{
    internal static readonly bool SoloBrowseByShell = true;
    static readonly string[] Axes = { "+X", "-X", "+Y", "-Y", "+Z", "-Z" };

    static readonly Role[] FluidTypes = { Role.Inlet, Role.Outlet, Role.OpenFarField, Role.Wall, Role.SlipSymmetry, Role.Ground };
    static readonly Role[] SolidFaceTypes = { Role.Wall, Role.SlipSymmetry, Role.Ground, Role.Inlet, Role.Outlet, Role.OpenFarField };
    static readonly string[] OutsideKeys = { "insulated", "room", "h" };
    static readonly string[] PorKeys = PorousLaw.Modes;
    static readonly string[] CKeys = { "perfect", "paste", "metal", "pad", "r" };

    /// <summary>What the roughness row shows for the current row, for the tests to read.
    /// <paramref name="typed"/> writes the own-length box before the row is read back.</summary>
    public string RoughForTest(string key, string typed)
    {
        // A null key is matched as an empty string, and FindIndex gives -1 when no preset matches.
        int sel = Array.FindIndex(Roughness.Presets, p => p.Key == (key ?? ""));
        // The visibility check comes before the preset check, so on a row without roughness an
        // unknown key still reports "not shown".
        if (!roughBox.Visible) return "roughness not shown here";
        if (sel < 0) return "no such preset";
        roughList.SelectedIndex = sel;
        if (key == "own") roughVal.Text = typed ?? "";
        // Pumps messages so the selection-change handlers have updated the own box and the warning
        // before they are read.
        Application.DoEvents();
        return $"list '{roughList.Text}' · own box {(roughVal.Visible ? "'" + roughVal.Text + "' " + roughU.Text : "hidden")} · orange '{(roughWarn.Visible ? roughWarn.Text : "")}'";
    }

    /// <summary>Select a row and return what the editor makes of it — test support.</summary>
    public string SelectRow(int i)
    {
        if (i < 0 || i >= rows.Count) return "no row";
        SelectIndex(i);
        return $"{rows[i].Label}: highlighted {hl?.Count ?? 0} item(s); editor: {selLabel.Text}";
    }

    /// <summary>Set the role and value of the current row. The role is the type's name
    /// (Inlet/Outlet/OpenFarField/Wall/SlipSymmetry/Ground) and the value goes into the value box.</summary>
    public string SetCurrent(string role, double val)
    {
        if (rows.FindIndex(r => r.Key == curKey) < 0) return "no row";
        _ = Cur;
        var roles = typeRoles ?? Array.Empty<Role>();
        // Enum.Parse is case-sensitive here and throws on a name that is not a Role.
        var r = Enum.Parse<Role>(role);
        int at = Array.IndexOf(roles, r);
        if (at < 0) return "no such type here";
        // When the type list has an unset entry it comes first, so every role sits one place lower
        // than in typeRoles.
        type.SelectedIndex = at + (typeHasUnset ? 1 : 0);
        TypeChosen();
        Application.DoEvents();
        // An inlet is switched to the speed kind so the number below is read as a speed.
        if (r == Role.Inlet) SelectKind("speed");
        value.Text = val.ToString(System.Globalization.CultureInfo.InvariantCulture);
        SyncEditor();
        MarkDirty();
        Application.DoEvents();
        return "set " + role + " " + val + " · " + stateL.Text;
    }

    /// <summary>Set any row's boundary type, value and direction in one step, the way a tester drives
    /// the window. <paramref name="role"/> is the type's name: for a floor row "Ground" or not; for a body
    /// "None" or "SlipSymmetry". <paramref name="kindName"/> is speed/ptotal/flow/wind/fan (or, on an up
    /// side row, en or another kind). <paramref name="terrainCat"/> is a terrain category. For an inlet,
    /// <paramref name="dirText"/> is "normal" or a "vx, vy, vz" vector; for a side row it is the direction item.</summary>
    public string SetRow(int i, string role, string kindName, double val,
                         string terrainCat, string dirText)
    {
        SelectIndex(i);
        var row = rows[i];
        if (row.Kind == "side")
        {
            if (row.Side == "up")
            {
                // On the up side, "en" picks the first kind and any other name picks the second.
                kind.SelectedIndex = kindName == "en" ? 0 : 1;
                value.Text = val.ToString(System.Globalization.CultureInfo.InvariantCulture);
                if (dirText != null) dir.SelectedItem = dirText;
            }
            if (row.Side == "floor")
            {
                // On the floor, "Ground" picks the first type and any other role picks the second.
                type.SelectedIndex = role == "Ground" ? 0 : 1;
                if (terrainCat != null)
                    terrain.SelectedIndex = Array.FindIndex(Terrain.All, t => t.Cat == terrainCat);
                if (dirText != null) dir.SelectedItem = dirText;
            }
            if (row.Side == "upaxis" && dirText != null) dir.SelectedItem = dirText; // The guideline's direction.
            // The row is marked dirty before ApplySide, so the side values are applied rather than
            // skipped.
            dirty = true;
            ApplySide(row);
            return Dump();
        }
        // loading stays set while the controls are filled, and is dropped only around each
        // SyncEditor. The type is synced first because the kinds on offer depend on it.
        loading = true;
        // A body row offers only two types, so any role other than SlipSymmetry selects the first.
        if (row.Kind == "body")
            type.SelectedIndex = role == "SlipSymmetry" ? 1 : 0;
        else if (role == "None")
            type.SelectedIndex = 0;
        else
            type.SelectedIndex = Array.IndexOf(typeRoles, Enum.Parse<Role>(role)) + (typeHasUnset ? 1 : 0);
        loading = false;
        SyncEditor();
        loading = true;
        // Any kind other than fan/ptotal/flow/wind falls back: to ptotal when the outletpart kinds
        // are loaded, otherwise to speed.
        SelectKind(kindName == "fan" || kindName == "ptotal" || kindName == "flow" || kindName == "wind"
            ? kindName : kindsLoaded == "outletpart" ? "ptotal" : "speed");
        value.Text = val.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // With no FanForTest curve set, the fan editor's curve is left as it is.
        if (kindName == "fan" && FanForTest != null) fanEd.SetCurve(Roles.ParseCurve(FanForTest), false);
        if (terrainCat != null)
            terrain.SelectedIndex = Array.FindIndex(Terrain.All, t => t.Cat == terrainCat);
        // Entry 0 of the direction list is the face normal and entry 2 takes the vector typed into
        // vec.
        if (dirText == null || dirText == "normal") dir.SelectedIndex = 0;
        else { dir.SelectedIndex = 2; vec.Text = dirText; }
        loading = false;
        SyncEditor();
        dirty = true;
        Apply();
        return Dump();
    }

    /// <summary>Pick faces on a body by face index (through the screen-based picker); returns Dump.</summary>
    public string PickFaces(int bodyRow, string bodyName, string faceIdx)
    {
        SelectIndex(bodyRow);
        StartPick();
        var body = doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>()
            .First(x => x.Name == bodyName);
        // faceIdx is a comma-separated list of face indices. A non-numeric entry throws, and so
        // does a body name that matches nothing (First).
        FinishPick(faceIdx.Split(',').Select(k => (object)body.Faces[int.Parse(k)]).ToList());
        return Dump();
    }

    /// <summary>Press Split on a row, edited as a tree row's double-click opens it (the row's
    /// buttons show only while it is edited); returns Dump.</summary>
    public string Split(int i) { ShowIndex(i); splitBtn.PerformClick(); return Dump(); }

    /// <summary>Merge the rows whose 0-based indices are given (comma-separated); returns Dump.</summary>
    public string Merge(string idx)
    {
        // The first listed row becomes the current row before the merge (what the Merge button
        // runs), which keeps it.
        merging = idx.Split(',').Select(k => rows[int.Parse(k)]).ToList();
        curKey = merging[0].Key;
        MergeKeys(merging.Select(r => r.Key).ToList());
        return Dump();
    }

    /// <summary>Merge the rows carrying the given keys. The rows are found by key rather than
    /// remembered by position; keys with no row are skipped.</summary>
    public void MergeKeys(List<string> keys)
    {
        // Keys with no row are dropped here, so a list naming only one existing row merges
        // nothing.
        merging = keys.Select(k => rows.FirstOrDefault(r => r.Key == k)).Where(r => r != null).ToList();
        if (merging.Count > 1)
        {
            // The merge gets its own copy because the edit's delegate holds on to it, while
            // merging is cleared straight after.
            var sel = merging.ToList();
            Edit("merge faces", () => BoundaryModel.Merge(sel), null, sel[0].Faces.FirstOrDefault());
        }
        // Cleared so that a later Merge button press does not reuse these rows.
        merging.Clear();
    }

    /// <summary>Select a row by its key and press Split on it.</summary>
    public void SplitKey(string k) { ShowKey(k); splitBtn.PerformClick(); }

    /// <summary>Select a row by its key and press Remove on it.</summary>
    public void RemoveKey(string k) { ShowKey(k); removeBtn.PerformClick(); }

    /// <summary>Select a row by its key and start picking faces for it.</summary>
    public void PickKey(string k) { ShowKey(k); StartPick(); }

    /// <summary>Select a row and remove it; returns Dump.</summary>
    public string RemoveRow(int i) { ShowIndex(i); removeBtn.PerformClick(); return Dump(); }

    /// <summary>Press the All↔Partial toggle on a body row; returns Dump.</summary>
    public string ToggleAll(int i) { ShowIndex(i); allBtn.PerformClick(); return Dump(); }

    /// <summary>What the highlighted faces are shown with — &quot;none&quot; or a mode, for the REPL.</summary>
    public string Mode => mode ?? "none";

    /// <summary>Read a fan datasheet into the fan editor without opening the file chooser.</summary>
    public void FanReadForTest(string file) => fanEd.ReadDatasheet(file);

    /// <summary>The fan editor's reading state, as text for the REPL.</summary>
    public string FanReadState => fanEd.ReadState;

    /// <summary>Pick a row in the fan editor. For the REPL; what the editor reports is returned.</summary>
    public string FanPickForTest(int i) => fanEd.PickForTest(i);

    /// <summary>Return what the fan editor looks like right now, with the window's size and place.</summary>
    public string FanState => fanEd.State + $" · editor {Width}x{Height} at {Left},{Top}";

    /// <summary>Type into the fan editor's table at a row and column; returns what the editor reports.</summary>
    public string FanType(int row, int col, string text) => fanEd.TypeCell(row, col, text);

    /// <summary>Tidy the fan editor and return its state.</summary>
    public string FanLeave() { fanEd.Tidy(); return fanEd.State; }

    /// <summary>Put rows onto the fan editor's table the way a paste into it would. For the REPL.</summary>
    public string FanPasteForTest(string text) => fanEd.PasteForTest(text);

    /// <summary>Switch the fan editor's flow and pressure units by name; returns the editor's state.</summary>
    public string FanUnits(string q, string p)
    {
        fanEd.SetUnitsByName(q, p);
        return fanEd.State;
    }

    /// <summary>Press OK and report the refusal, if any, with the state line. For the REPL.</summary>
    public string PressOkRefuse()
    {
        okBtn.PerformClick();
        // The refusal text is reported only while its label is visible.
        return (refuseL.Visible ? refuseL.Text : "no refusal") + " · " + stateL.Text;
    }

    /// <summary>Select a row, make it an inlet with a fan kind and show the fan editor with a known curve
    /// in the user's units. For a behaviour check.</summary>
    public void ShowFanForTest(int i, string curveSi)
    {
        SelectIndex(i);
        editMode = true; SetMode();
        // The type is set under loading so its change handler does not run before SyncEditor.
        loading = true; type.SelectedIndex = Array.IndexOf(typeRoles, Role.Inlet) + (typeHasUnset ? 1 : 0); loading = false;
        SyncEditor();
        loading = true;
        SelectKind("fan");
        // The editor's units are set before the curve is loaded into it.
        fanEd.SetUnits(us);
        fanEd.SetCurve(Roles.ParseCurve(curveSi), false);
        loading = false;
        SyncEditor();
    }

    /// <summary>Toggle a face into the selection the way a Ctrl+click does, with the window in editing,
    /// and report what the window saw.</summary>
    public string CtrlClickFace(string bodyName, int faceIndex)
    {
        var body = doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>()
            .First(x => x.Name == bodyName);
        editMode = true;
        ToggleFace(body.Faces[faceIndex]);
        return selLabel.Text + " · one boundary box " + (oneBoundary.Visible ? "shown" : "hidden");
    }

    /// <summary>Set type, kind, value and the one-boundary box for the current selection and apply it
    /// through the window's own Apply — for a behaviour check.</summary>
    public string MultiSet(string role, string k, double v, bool one)
    {
        loading = true;
        // The finally puts loading back even when Enum.Parse throws. Otherwise the window would
        // stay in its loading state.
        try
        {
            type.SelectedIndex = Array.IndexOf(typeRoles, Enum.Parse<Role>(role)) + (typeHasUnset ? 1 : 0);
            // An empty kind keeps whatever kind the type change left selected.
            if (k != "") SelectKind(k);
            value.Text = v.ToString(System.Globalization.CultureInfo.InvariantCulture);
            oneBoundary.Checked = one;
        }
        finally { loading = false; }
        SyncEditor();
        Apply();
        return Dump();
    }

    /// <summary>Pick a body face by name (and 0-based index) in the current mode. Returns the
    /// current row's label.</summary>
    public string ClickFace(string bodyName, int faceIndex)
    {
        var body = doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>()
            .First(x => x.Name == bodyName);
        // With no mode active, the pick is handled as a browse pick.
        Picked(mode ?? "browse", body.Faces[faceIndex]);
        return Cur?.Label ?? "no row";
    }

    /// <summary>Move the selection one row down, as the down arrow would.</summary>
    public string ArrowDown()
    {
        // From the row shown; with none, at is -1, so the first row gets selected. On the last row
        // nothing moves.
        int at = rows.FindIndex(r => r.Key == curKey);
        if (at + 1 < rows.Count) SelectIndex(at + 1);
        return $"{Cur?.Label} · highlighted {hl?.Count ?? 0}";
    }
}

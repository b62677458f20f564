/*
 * These tests drive study steps 1–3 the way the shell calls them. The Ui.TestModal hook fills each
 * window in as a user would. Reopen then saves the project, opens the STEP again into a new
 * geometry and requires every attribute set to come back the same. The later tests check the pure
 * rules behind the steps without any window: air box margins and blockage, boundary row grouping,
 * and fluid properties.
 */
using System.Windows.Forms;
using Calsavel.CadShape;
using Application = System.Windows.Forms.Application;

namespace Calsavel.Tests;

/// <summary>
/// Steps 1-3 as the shell calls them (SoloWindows.NewStudy, OpenBoundaries, OpenFluid), the windows
/// answered through the program's test hook as a user fills them, and what each writes read back
/// after the project is saved and the STEP opened again. Then the rules they rest on: the air box's
/// sizes and sides, the boundary rows' groups, the fluid library.
/// </summary>
public class StepsTests : IDisposable
{
    public StepsTests()
    {
        TestEnv.Init();
        // Starts each test with no list of saved projects, so a STEP identical to one from another
        // test is not opened as that test's project.
        File.Delete(SoloPaths.Under("projects", "saved.json"));   // see ModelTests: projects are listed by the file's hash
    }

    public void Dispose()
    {
        Ui.TestModal = null;
        // Forms left open by a failed test would stay in Application.OpenForms for the next one,
        // so each is disposed here.
        foreach (Form f in Application.OpenForms.Cast<Form>().ToList()) f.Dispose();
    }

    static IEnumerable<Control> All(Control c) => new[] { c }.Concat(c.Controls.Cast<Control>().SelectMany(All));
    static void Click(Control b) => typeof(Control).GetMethod("OnClick", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.Invoke(b, new object[] { EventArgs.Empty });
    static DialogResult Press(Form f, string button) { Click(All(f).OfType<Button>().First(b => b.Text == button)); return f.DialogResult; }
    /// <summary>
    /// Has and Press match a button by its exact text. Tick checks the first radio button whose
    /// text starts with the given words.
    /// </summary>
    static bool Has(Form f, string button) => All(f).OfType<Button>().Any(b => b.Text == button);
    static void Tick(Form f, string text) => All(f).OfType<RadioButton>().First(r => r.Text.StartsWith(text)).Checked = true;
    /// <summary>
    /// Pumps messages ten times about 10 ms apart, roughly 100 ms, so a window's layout and queued
    /// work settle before fields are read.
    /// </summary>
    static void Pump() { for (int i = 0; i < 10; i++) { Application.DoEvents(); Thread.Sleep(10); } }

    /// <summary>A STEP opened as the shell opens it, and a new study made in 1 Geometry with
    /// <paramref name="model"/> ticked and the air box built around the part; later notices answered Later.
    /// <paramref name="open"/> opens the window another way than the tree's "New study…" row.</summary>
    static StepPartModel NewStudy(string shape, string model, string? porous = null, Action<StepPartModel>? open = null)
    {
        // Opens the STEP through SoloProject as the shell does. The geometry it holds stays open
        // until the caller disposes part.Geo.
        var part = SoloProject.OpenAsync(TestEnv.Geo(), TestEnv.Step("part", shape)).GetAwaiter().GetResult().Part!;
        Ui.TestModal = f =>
        {
            // Only the New study window has "Create study". Any other window, such as a later
            // notice, is answered Later when it offers that button and Cancel otherwise.
            if (!Has(f, "Create study")) return Has(f, "Later") ? Press(f, "Later") : DialogResult.Cancel;
            Tick(f, model);
            Tick(f, "Calsavel shall build the fluid volume around my part");
            if (porous != null)                           // the body's Role in the table: its name, then its list
            {
                // The porous choice sits in the bodies table. The body's name label gives the row,
                // and column 1 of that row holds its role list.
                var name = All(f).OfType<Label>().First(l => l.Text.StartsWith(porous));
                var table = (TableLayoutPanel)name.Parent;
                ((ComboBox)table.GetControlFromPosition(1, table.GetRow(name))).SelectedItem = GeometryDialog.PorousText;
            }
            return Press(f, "Create study");
        };
        // Without an open action the tree's path is used, and it must report that a study was
        // made.
        if (open != null) open(part); else Assert.True(SoloWindows.NewStudy(part, null, null));
        return part;
    }

    /// <summary>
    /// Each set becomes one string: owner, set name, then its key=value pairs sorted by key. Two
    /// snapshots then compare equal whatever order the values were stored in.
    /// </summary>
    static List<string> Sets(StepPartModel p) => p.AllSets()
        .Select(x => x.owner + " " + x.set + " " + string.Join(",", x.values.OrderBy(k => k.Key).Select(k => k.Key + "=" + k.Value))).ToList();

    /// <summary>Saves the project as closing the part does and opens the STEP again: every attribute
    /// set the steps wrote must come back as it was.</summary>
    static StepPartModel Reopen(StepPartModel part)
    {
        // The snapshot is taken before saving. Once saved, the old geometry is disposed, and a new
        // one opens the same path.
        var before = Sets(part);
        SoloProject.Save(part);
        part.Geo.Dispose();
        var open = SoloProject.OpenAsync(TestEnv.Geo(), part.Path).GetAwaiter().GetResult();
        // Existing means the saved project was found for this STEP, and Changed false means the
        // file matched it. No notes or unplaced attributes may come back, and all sets must equal
        // the snapshot.
        Assert.True(open.Existing && !open.Changed);
        Assert.Empty(open.Notes);
        Assert.Empty(open.NotPlaced);
        Assert.Equal(before, Sets(open.Part!));
        return open.Part!;
    }

    /// <summary>
    /// Collects the faces of every body in the study that carry the given boundary role.
    /// </summary>
    static List<Face> Tagged(PartDocument doc, Role role) =>
        Study.Bodies(doc).SelectMany(b => b.Faces.Cast<Face>()).Where(f => Roles.Read(f)?.Role == role).ToList();
    /// <summary>
    /// Reads a private field of BoundaryWindow by name. Tests use it to reach the card controls the
    /// window does not expose.
    /// </summary>
    static T Field<T>(BoundaryWindow w, string name) => (T)typeof(BoundaryWindow).GetField(name, System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)!.GetValue(w)!;
    /// <summary>
    /// Returns the index of the first line of the window's dump that contains the label, or -1 when
    /// none does. The row methods below take that index.
    /// </summary>
    static int Row(BoundaryWindow w, string label) => Array.FindIndex(w.Dump().Split('\n'), l => l.Contains(label));

    [Fact]
    public void Job10_NewStudyAroundAPartOnTheFloorBuildsItsAirBoxWithOneGroundThatReadsBack()
    {
        // The hole goes through the part down to the floor: the box's floor is two faces.
        var part = NewStudy(TestEnv.BoxWithHole, "Flow around a part");
        // Analysing the study right after creation gives an outside flow in a box this code made,
        // named "Study 1" by default.
        var st = Study.Analyse(part.Doc);
        Assert.Equal((FlowType.ExternalBox, "Study 1"), (st.Type, Studies.Active(part.Doc)!.Name));
        Assert.True(AirBox.IsOurs(st.Fluid));
        Assert.Equal("0.5 × 0.27 × 0.13", AirBox.Dims(st.Fluid));
        Assert.Empty(st.Issues);                      // "Only one ground face is allowed (found 2)" before the mend
        var ground = Tagged(part.Doc, Role.Ground);
        // The floor is two faces tagged Ground in one group, so the study counts one ground and
        // raises no issue. The inlet starts at the default wind speed.
        Assert.Equal(2, ground.Count);
        Assert.Single(ground.Select(Roles.Group).Distinct());
        Assert.Equal(AirBox.DefaultSpeed(false), Roles.Read(Assert.Single(Tagged(part.Doc, Role.Inlet)))!.Value);

        var again = Reopen(part);
        using var _ = again.Geo;
        var st2 = Study.Analyse(again.Doc);
        Assert.Equal(FlowType.ExternalBox, st2.Type);
        Assert.Equal(BodyRole.Fluid, Store.RoleIn(st2.Fluid, Studies.ActiveId(again.Doc)!));
        Assert.Empty(st2.Issues);
    }

    [Fact]
    public void Job11_BoundariesSetAFanASolidsMaterialAndHeatAndPickSplitMergeAndRemoveFacesThatReadBack()
    {
        // In the Heat study the box's sides are openings, so the box face first becomes a fan
        // inlet. The fan curve is given as flow:pressure points separated by semicolons.
        var part = NewStudy(TestEnv.BoxWithHole, "Heat");     // cooling in still air: the box's sides are openings
        var doc = part.Doc;
        var solid = Study.Analyse(doc).Solids[0];
        var w = (BoundaryWindow)SoloWindows.OpenBoundaries(part, null, null);
        Pump();
        w.FanForTest = "0:120;0.005:100;0.01:60;0.014:0";
        Assert.Contains("| Inlet | fan curve", w.SetRow(Row(w, "Air box · face 1 (flat)"), "Inlet", "fan", 0, null, null).Split('\n')[0]);
        // Picks faces 1 and 2 of the solid body into one row. The dump line holding "2 faces
        // picked together" is row g.
        var picked = w.PickFaces(Row(w, "solid body"), solid.Name, "1,2").Split('\n');
        int g = Array.FindIndex(picked, l => l.Contains("2 faces picked together"));
        Assert.True(g > 0, string.Join("\n", picked));
        // Right after the pick, both faces carry SlipSymmetry. Removing the row later clears that
        // role again.
        Assert.Equal(2, Tagged(doc, Role.SlipSymmetry).Count(f => f.Parent == solid));   // a pick starts as the body's opposite
        // Splitting row g puts face 2 on its own row right after it. Merging g and g+1 joins them
        // again, and removing g leaves no picked group.
        Assert.Contains("face 2 (flat)", w.Split(g).Split('\n')[g + 1]);
        Assert.Contains("2 faces picked together", w.Merge(g + "," + (g + 1)).Split('\n')[g]);
        Assert.DoesNotContain("picked together", w.RemoveRow(g));
        w.ShowKey(w.KeyAt(Row(w, "solid body")));
        Pump();
        var mat = Field<ComboBox>(w, "mat");
        mat.SelectedItem = mat.Items.Cast<object>().First(x => x.ToString()!.StartsWith("Copper"));
        Field<TextBox>(w, "powBox").Text = "5";
        // OK on the solid card stores its material and heat. Copper with 5 W is then read back
        // from the body's store and again after the reopen.
        w.PressOk();                                          // the solid card: its material and the heat it makes
        w.Close();
        Assert.Empty(Study.Analyse(doc).Issues);
        Assert.Empty(Tagged(doc, Role.SlipSymmetry));
        var fan = Roles.Read(Tagged(doc, Role.Inlet).Single(f => Roles.Read(f)!.Kind == "fan"))!;
        Assert.Equal(new[] { (0.0, 120.0), (0.005, 100), (0.01, 60), (0.014, 0) }, fan.FanCurve);
        var body = Store.ReadBody(solid)!;
        Assert.Equal(("Copper", 5.0), (body.Material, body.PowerW));

        var again = Reopen(part);
        using var _ = again.Geo;
        Assert.Equal(fan.Curve, Roles.Read(Tagged(again.Doc, Role.Inlet).Single(f => Roles.Read(f)!.Kind == "fan"))!.Curve);
        body = Store.ReadBody(Study.Analyse(again.Doc).Solids[0])!;
        Assert.Equal(("Copper", 5.0), (body.Material, body.PowerW));
    }

    [Fact]
    public void Job12_FluidAndFlowKeepsTheFluidItsTemperatureTurbulenceAndHeatThroughAReopen()
    {
        var part = NewStudy(TestEnv.BoxWithHole, "Heat");     // cooling in still air: flow inside the box, heat on
        // The fluid window's medium list is found by one of its items. The temperature box sits at
        // column 3, row 1 of the list's own table.
        Ui.TestModal = f =>
        {
            var med = All(f).OfType<ComboBox>().First(c => c.Items.Contains("Engine oil SAE 30"));
            med.SelectedItem = "Air";
            ((TableLayoutPanel)med.Parent).GetControlFromPosition(3, 1).Text = "35";
            All(f).OfType<ComboBox>().First(c => c.Items.Contains("k-ω SST")).SelectedItem = "Laminar";
            All(f).OfType<CheckBox>().First(c => c.Text.StartsWith("Radiation")).Checked = false;
            return Press(f, "OK");
        };
        Assert.True(SoloWindows.OpenFluid(part, null, null));
        var doc = part.Doc;
        var flow = Store.ReadFlow(doc);
        // Heat and gravity stay on from the Heat study while radiation is switched off. The stored
        // medium name maps back to the "Air" list item.
        Assert.Equal(("Air", 35.0, true, true, false), (SoloFluidList.Items[SoloFluidList.IndexOf(flow.Medium)], flow.TempC, flow.HeatOn, flow.Gravity, flow.Radiation));
        Assert.Equal(1.1454, flow.Rho, 4);             // air at 35 °C and 1 atm
        Assert.Equal(1.66e-5, flow.Nu, 7);
        Assert.Equal("laminar", Store.ReadSim(doc).Turbulence);
        Assert.True(Store.Confirmed(doc, "fluid"));

        var again = Reopen(part);
        using var _ = again.Geo;
        var flow2 = Store.ReadFlow(again.Doc);
        // Density, viscosity and temperature come back as stored, and radiation stays off.
        Assert.Equal((flow.Medium, flow.Rho, flow.Nu, flow.TempC, false), (flow2.Medium, flow2.Rho, flow2.Nu, flow2.TempC, flow2.Radiation));
        Assert.Equal("laminar", Store.ReadSim(again.Doc).Turbulence);
    }

    /// <summary>
    /// A tube has no fluid body, so "fill the inside" runs first. NewStudy returns false while the
    /// fill panel is open, and the panel suggests both open ends. DoFill builds the fluid body and
    /// opens New study again, which is the second call to the hook. The study then treats the
    /// filled body as the internal flow, marked "fill", and the body is made again on reopen.
    /// </summary>
    [Fact]
    public void FillInsideAskedInNewStudyMakesTheTubesFluidThatIsMadeAgainOnReopen()
    {
        var part = SoloProject.OpenAsync(TestEnv.Geo(), TestEnv.Step("tube", "Part.makeCylinder(20,100).cut(Part.makeCylinder(15,100))")).GetAwaiter().GetResult().Part!;
        int asked = 0;
        Ui.TestModal = f =>
        {
            if (!Has(f, "Create study")) return Has(f, "Later") ? Press(f, "Later") : DialogResult.Cancel;
            if (asked++ == 0) { Tick(f, "Flow inside a part"); Tick(f, "Calsavel shall fill the inside of my part"); }
            return Press(f, "Create study");
        };
        Assert.False(SoloWindows.NewStudy(part, null, null));    // the fill panel comes first
        var fill = FillInside.Window.Current!;
        Assert.Equal(2, fill.Picked().Count);                    // both open ends suggested
        fill.DoFill();                                            // made: New study opens again around it
        Assert.Equal(2, asked);
        var st = Study.Analyse(part.Doc);
        Assert.Equal((FlowType.Internal, FillInside.BodyName, "Study 1"), (st.Type, st.Fluid?.Name, Studies.Active(part.Doc)!.Name));
        Assert.Equal("fill", part.Body(st.Fluid.Id)?.Derived);

        var again = Reopen(part);
        using var _ = again.Geo;
        Assert.Equal(FillInside.BodyName, Study.Analyse(again.Doc).Fluid?.Name);
    }

    [Fact]
    public void PorousBodyChosenInOneGeometryTakesItsPlateLawInBoundariesAndReadsBackButBlocksOutsideAFluidBody()
    {
        // Body 2 is a thin plate standing beside the main box. It is given the porous role in 1
        // Geometry and gets the plate law's open area, hole and thickness values in Boundaries.
        var part = NewStudy("Part.makeCompound([Part.makeBox(100,50,20), Part.makeBox(2,50,40,Vector(150,0,0))])", "Flow around a part", "Body 2");
        var doc = part.Doc;
        var screen = Assert.Single(Study.Analyse(doc).Porous);
        Assert.Equal("Body 2", screen.Name);
        var w = (BoundaryWindow)SoloWindows.OpenBoundaries(part, null, null);
        Pump();
        w.ShowKey(w.KeyAt(Row(w, "Body 2 · porous")));
        Pump();
        // The mode is set by its index in PorousLaw.Modes, so the list's order and the window's
        // items must agree.
        Field<ComboBox>(w, "porMode").SelectedIndex = Array.IndexOf(PorousLaw.Modes, "plate");
        Field<TextBox>(w, "porOpen").Text = "0.4";
        Field<TextBox>(w, "porHole").Text = "3";
        Field<TextBox>(w, "porThick").Text = "2";
        w.PressOk();
        w.Close();
        var t = Store.ReadBody(screen)!;
        Assert.Equal((BodyRole.Porous, "plate", 0.4, 3.0, 2.0), (t.Role, t.PorMode, t.PorOpen, t.PorHoleMm, t.PorThickMm));
        // the study's rule: porous bodies are solved inside a modelled fluid body only, so this one blocks the run
        Assert.StartsWith("Porous parts work with the flow inside a part", Assert.Single(Study.Analyse(doc).Issues).Message);

        var again = Reopen(part);
        using var _ = again.Geo;
        Assert.Equal("plate", Store.ReadBody(Assert.Single(Study.Analyse(again.Doc).Porous))!.PorMode);
    }

    [Fact]
    public void PorousCardOpensWithEveryBoxOfThePlateInsideTheWindow()
    {
        var part = NewStudy("Part.makeCompound([Part.makeBox(100,50,20), Part.makeBox(2,50,40,Vector(150,0,0))])", "Flow around a part", "Body 2");
        using var _ = part.Geo;
        var w = (BoundaryWindow)SoloWindows.OpenBoundaries(part, null, null);
        Pump();
        w.ShowKey(w.KeyAt(Row(w, "Body 2 · porous")));
        Field<ComboBox>(w, "porMode").SelectedIndex = Array.IndexOf(PorousLaw.Modes, "plate");
        Pump();
        var boxes = All(Field<FlowLayoutPanel>(w, "porBox")).Where(c => c is TextBox or ComboBox && c.Visible).ToList();
        Assert.Contains(Field<TextBox>(w, "porThick"), boxes);
        // Mono measured the rows' table without its spanning cells: the window came out 254 wide, the plate cut off
        foreach (var b in boxes)
            Assert.True(w.ClientRectangle.Contains(w.RectangleToClient(b.RectangleToScreen(b.ClientRectangle))), $"{b.AccessibleName ?? b.Text} lies outside the window {w.ClientSize}");
    }

    [Fact]
    public void ContactBetweenTouchingSolidsIsSetAsAPadAndReadsBack()
    {
        // A box resting on top of the plate touches it, so Boundaries lists one contact row
        // between the two bodies.
        var part = NewStudy("Part.makeCompound([Part.makeBox(100,50,20), Part.makeBox(40,40,10,Vector(10,5,20))])", "Heat");
        var doc = part.Doc;
        var w = (BoundaryWindow)SoloWindows.OpenBoundaries(part, null, null);
        Pump();
        w.ShowKey(w.KeyAt(Row(w, "Body 1 ↔ Body 2")));
        Pump();
        All(w).OfType<RadioButton>().First(r => r.Text == "A thermal pad").Checked = true;
        Field<TextBox>(w, "cMm").Text = "0.5";
        Field<TextBox>(w, "cK").Text = "5";
        w.PressOk();
        w.Close();
        // The contact is stored in the flow's attribute set. Its resistance follows from thickness
        // over conductivity: 0.0005 m / 5 = 0.0001 m²·K/W.
        var c = Assert.Single(HeatSetup.ReadContacts(Store.ReadFlow(doc)));
        Assert.Equal(("Body 1", "Body 2", "pad", 0.5, 5.0), (c.A, c.B, c.Kind, c.Mm, c.K));
        Assert.Equal(1.0, c.RNow, 9);                          // 0.5 mm / 5 W/m·K = 1 K·cm²/W

        var again = Reopen(part);
        using var _ = again.Geo;
        Assert.Equal(c.RNow, Assert.Single(HeatSetup.ReadContacts(Store.ReadFlow(again.Doc))).RNow);
    }

    [Fact]
    public void Job10_OneGeometryOnAPartWithNoStudyMakesTheStudy()
    {
        // the step button, as the bottom panel's "Choose where the fluid is…" opens it
        var part = NewStudy(TestEnv.BoxWithHole, "Flow around a part", open: p => SoloWindows.OpenStep(1, p, null, null));
        using var _ = part.Geo;
        Assert.Equal("Study 1", Assert.Single(part.Studies).Name);
        Assert.True(SoloChoice.Made(part));
    }

    [Fact]
    public void Job10_ARefusedOkLeavesOneGeometryOpenWithWhatWasTyped()
    {
        var part = NewStudy(TestEnv.BoxWithHole, "Flow around a part");
        using var _ = part.Geo;
        var notes = new List<string>();
        (bool open, string upstream, string down) seen = default;
        // Here the hook shows the window for real with ShowDialog. A modal without Cancel is a
        // refusal notice: its texts are recorded and it is answered OK.
        Ui.TestModal = f =>
        {
            if (!Has(f, "Cancel")) { notes.Add(string.Join(" / ", All(f).Select(c => c.Text))); return DialogResult.OK; }
            var sides = (TableLayoutPanel)All(f).OfType<Label>().First(l => l.Text == "Upstream").Parent;
            TextBox up = (TextBox)sides.GetControlFromPosition(1, 0), down = (TextBox)sides.GetControlFromPosition(3, 0);
            // The timer types as a user would while the dialog's own loop runs. The first tick
            // empties Upstream, sets Downstream and presses OK, which the empty field refuses. The
            // next tick finds the window still visible with both texts as typed, records them, and
            // cancels.
            using var t = new System.Windows.Forms.Timer { Interval = 300 };
            t.Tick += (s, e) =>                                   // on screen, as a user types and clicks OK, then looks again
            {
                if (down.Text != "1.25") { up.Text = ""; down.Text = "1.25"; Press(f, "OK"); }
                else { t.Stop(); seen = (f.Visible, up.Text, down.Text); f.DialogResult = DialogResult.Cancel; }
            };
            t.Start();
            return f.ShowDialog();
        };
        SoloWindows.OpenGeometry(part, null, null);
        Assert.Contains("Air box: Upstream: type a number.", Assert.Single(notes));
        Assert.Equal((true, "", "1.25"), seen);
    }

    /// <summary>
    /// A fan inlet is saved, then Boundaries opens on the reopened part. Showing the fan row and
    /// then the contact row must ask nothing and change no attribute set. Typing a point and
    /// leaving the row asks once to keep the change, and the answer Yes stores it.
    /// </summary>
    [Fact]
    public void Job11_AReopenedFanRowAndARowSwitchAskNothingAndChangeNothingWhileATypedPointIsKept()
    {
        var part = NewStudy("Part.makeCompound([Part.makeBox(100,50,20), Part.makeBox(40,40,10,Vector(10,5,20))])", "Heat");
        var w = (BoundaryWindow)SoloWindows.OpenBoundaries(part, null, null);
        Pump();
        w.FanForTest = "0:150;0.015:90;0.03:0";
        w.SetRow(Row(w, "Air box · face 1"), "Inlet", "fan", 0, null, null);
        w.Close();
        part = Reopen(part);                                  // the fan row is filled from what is stored
        var before = Sets(part);
        var asked = new List<string>();
        Ui.TestModal = f => { asked.Add(string.Join(" / ", All(f).Select(c => c.Text))); return DialogResult.Yes; };   // Keep, were it asked
        w = (BoundaryWindow)SoloWindows.OpenBoundaries(part, null, null);
        Pump();
        var state = Field<Label>(w, "stateL").Text;
        w.ShowKey(w.KeyAt(Row(w, "Air box · face 1")));
        Pump();
        // The fan card is filled from the stored curve, which has three points.
        Assert.Contains("| 3 points,", w.FanState);
        w.ShowKey(w.KeyAt(Row(w, "Body 1 ↔ Body 2")));
        Pump();
        Assert.StartsWith("Body 1 ↔ Body 2", Field<Label>(w, "selLabel").Text);
        Assert.False(Field<FanEditor>(w, "fanEd").Visible);                  // the contact card holds no fan curve
        Assert.DoesNotContain("not applied", state);
        Assert.Empty(asked);
        Assert.Equal(before, Sets(part));
        w.ShowKey(w.KeyAt(Row(w, "Air box · face 1")));
        // Types 35 into the flow column of point 2. The stored value is read back as 0.035 m³/s,
        // so the editor's flow unit is a thousandth of the stored one.
        w.FanType(2, 0, "35");                                // a point typed: Keep is asked, and stores it
        w.ShowKey(w.KeyAt(Row(w, "Body 1 ↔ Body 2")));
        w.Close();
        Assert.Contains("Keep the changes", Assert.Single(asked));
        Assert.Equal(0.035, Roles.Read(Tagged(part.Doc, Role.Inlet).Single(f => Roles.Read(f)!.Kind == "fan"))!.FanCurve[2].FlowM3S, 9);
        part.Geo.Dispose();
    }

    // --- the rules the steps rest on ---

    [Fact]
    public void AirBoxTurnedInOneGeometryCarriesTheWindsSpeedToTheNewUpstreamSideAndKeepsOneGround()
    {
        // The upstream face gets a 12 m/s inlet. In 1 Geometry the wind is then turned to −X; only
        // the wind list has −X without +Z.
        var part = NewStudy(TestEnv.BoxWithHole, "Flow around a part");
        var doc = part.Doc;
        var w = (BoundaryWindow)SoloWindows.OpenBoundaries(part, null, null);
        Pump();
        w.SetRow(Row(w, "upstream side"), "Inlet", "speed", 12, null, null);
        w.Close();
        var notices = new List<string>();
        Ui.TestModal = f =>
        {
            if (!Has(f, "Cancel")) { notices.Add(string.Join(" / ", All(f).Select(c => c.Text))); return DialogResult.OK; }
            All(f).OfType<ComboBox>().First(c => c.Items.Contains("−X") && !c.Items.Contains("+Z")).SelectedItem = "−X";
            return Press(f, "OK");
        };
        SoloWindows.OpenGeometry(part, null, null);
        Assert.Empty(notices);
        var st = Study.Analyse(doc);
        Assert.Equal(("−X", FlowType.ExternalBox), (AirBox.Pretty(st.Flow.WindDir), st.Type));
        var inlet = Assert.Single(Tagged(doc, Role.Inlet));
        // After the turn the inlet is on the xmax side and still holds 12 m/s. The outlet moves to
        // xmin, and the floor is still one ground group.
        Assert.Equal(("xmax", 12.0), (st.OuterSide[inlet], Roles.Read(inlet)!.Value));
        Assert.Equal("xmin", st.OuterSide[Assert.Single(Tagged(doc, Role.Outlet))]);
        Assert.Single(Tagged(doc, Role.Ground).Select(Roles.Group).Distinct());
        Assert.Empty(st.Issues);
        part.Geo.Dispose();
    }

    [Fact]
    public void BoundaryRowsKeepAGroupAsOneRowAndASplitGroundCountsAsTwo()
    {
        var part = NewStudy(TestEnv.BoxWithHole, "Flow around a part");
        using var _ = part.Geo;
        var doc = part.Doc;
        // Builds the boundary rows again each time, because Split, Merge and Remove change the
        // document and not a row list.
        BRow Floor() => Assert.Single(BoundaryModel.Build(doc, Study.Analyse(doc)), r => r.Tag?.Role == Role.Ground);
        Assert.Equal(("group", 2), (Floor().Kind, Floor().Faces.Count));
        // Splitting the floor makes two Ground rows, which the study refuses. Merging them gives
        // back one group of two faces. Removing it leaves no Ground row.
        BoundaryModel.Split(Floor());
        var rows = BoundaryModel.Build(doc, Study.Analyse(doc)).Where(r => r.Tag?.Role == Role.Ground).ToList();
        Assert.Equal(2, rows.Count);
        Assert.Contains(Study.Analyse(doc).Issues, i => i.Message == "Only one ground face is allowed (found 2).");
        BoundaryModel.Merge(rows);
        Assert.Equal(2, Floor().Faces.Count);
        Assert.Empty(Study.Analyse(doc).Issues);
        BoundaryModel.Remove(Floor());
        Assert.DoesNotContain(BoundaryModel.Build(doc, Study.Analyse(doc)), r => r.Tag?.Role == Role.Ground);
    }

    [Fact]
    public void AirBoxRuleWidensAWidePartsBoxToThreePercentOfItsCrossSectionAndRefusesAFullerOne()
    {
        (double[] Lo, double[] Hi) plate = (new[] { 0.0, 0, 0 }, new[] { 10.0, 5, 2 });   // 100 × 50 × 20 mm, in cm
        // The plate's bounds are given in cm. A wide part with its margin at 0.02 widens to 5.5,
        // while a small cube keeps the usual margin.
        Assert.Equal(5.5, SoloAirBoxRule.Margin(plate.Lo, plate.Hi, true, "+Z", "+X", 0.02));
        Assert.Equal(SoloAirBoxRule.Usual, SoloAirBoxRule.Margin(new[] { 0.0, 0, 0 }, new[] { 1.0, 1, 1 }, false, "+Z", "+X", 0.01));
        var made = new AirBox.Spec { Up = "+Z", Wind = "+X", Upstream = 0.1, Downstream = 0.3, Sides = 0.11, Top = 0.11 };
        // The wind runs along +X, so the part blocks its Y×Z face: 5 cm × 2 cm = 0.001 m². The box
        // section is 0.05 + 2 × 0.11 = 0.27 wide and 0.02 + 0.11 = 0.13 high. The ratio is about
        // 2.85 %.
        Assert.Equal(0.001 / (0.27 * 0.13), SoloAirBoxRule.Blockage(plate, made), 6);
        var (note, block) = SoloAirBoxRule.Note(plate, made, made);
        Assert.False(block);
        Assert.StartsWith("We put the sides and the top further out", note);
        var narrower = made.Copy();
        // Narrower sides of 0.1 give 0.25 × 0.13 = 0.0325 m². The blockage is then about 3.08 %,
        // so the note blocks.
        narrower.Sides = 0.1;
        Assert.True(SoloAirBoxRule.Note(plate, narrower, made).Block);
        narrower.Still = true;                                  // still air has no forces to spoil
        Assert.Null(SoloAirBoxRule.Note(plate, narrower, made).Message);
    }

    [Fact]
    public void FluidLibraryGivesEachFluidsPropertiesByItsOwnLawAndRefusesOutsideItsRange()
    {
        Assert.Equal(new[] { "Air", "Water", "Carbon dioxide", "Helium", "Nitrogen", "Engine oil SAE 30", "Ethylene glycol 50 %", "Custom" }, SoloFluidList.Items);
        var (rho, mu, _) = SoloLibrary.Props(SoloLibrary.ByName("Nitrogen"), 20, 101325);     // ideal gas, Sutherland
        // Nitrogen at 20 °C and 101325 Pa uses the ideal gas law for density and Sutherland's law
        // for viscosity, both rounded before comparing.
        Assert.Equal((1.1646, 1.757e-5), (Math.Round(rho, 4), Math.Round(mu, 8)));
        var oil = SoloLibrary.FromMedium("Engine oil SAE 30 (40 °C)");                          // expansion, Walther
        var (rhoOil, _, nuOil) = SoloLibrary.Props(oil, 40, 101325);
        // The oil medium is named with its reference temperature in brackets. At 40 °C it gives ν
        // = 1.0e-4 m²/s, falling to 1.1e-5 at 100 °C.
        Assert.Equal((865.7, 1.0e-4), (Math.Round(rhoOil, 1), Math.Round(nuOil, 8)));
        Assert.Equal(1.1e-5, SoloLibrary.Props(oil, 100, 101325).nu, 8);
        var (rhoEg, muEg, _) = SoloLibrary.Props(SoloLibrary.Find("eg50"), 30, 101325);       // tables: ρ linear, ln μ linear
        Assert.Equal(1063.5, rhoEg);
        // Interpolating ln μ linearly halfway between two table rows gives the geometric mean of
        // their viscosities, which is what this expects at 30 °C.
        Assert.Equal(Math.Sqrt(0.0038 * 0.0022), muEg, 10);
        // Below the oil's range of 0 to 120 °C, Props throws ArgumentOutOfRangeException with a
        // message stating that range.
        var cold = Assert.Throws<ArgumentOutOfRangeException>(() => SoloLibrary.Props(oil, -5, 101325));
        Assert.StartsWith("Engine oil SAE 30 is in the library from 0 to 120 °C.", cold.Message);
        // 2e6 Pa is 20 bar, above Helium's 10 bar limit, so PressureReason gives the limit as its
        // reason.
        Assert.Equal("Helium is in the library up to 10 bar.", SoloLibrary.PressureReason(SoloLibrary.ByName("Helium"), 2e6, false));
    }
}

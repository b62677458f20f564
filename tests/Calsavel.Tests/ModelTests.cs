/*
 * Drives SoloProject, Roles, Store, Studies and SoloWindows against STEP parts written by TestEnv,
 * then reopens the same file to see what the project file beside it kept. Each test opens its own
 * geometry client through Open and disposes it through part.Geo, so a later Open of the same STEP
 * reads only what was saved. Edits go inside part.Edit, and each such edit saves the project; an
 * air box is kept only by SoloProject.Save. Studies share the document, and the active study
 * decides which flow settings Store.ReadFlow returns.
 */
using System.Text.Json.Nodes;
using Calsavel.CadShape;

namespace Calsavel.Tests;

/// <summary>
/// Jobs 6-9 on the part's side (open a STEP part into its project, save on close, the up direction,
/// the studies and a variant) and the rules they rest on: tags and groups (Roles), the project file
/// (ProjectFile, SoloProject), a study's settings kept per study (Store), a changed STEP.
/// </summary>
public class ModelTests
{
    public ModelTests()
    {
        TestEnv.Init();
        // FreeCAD writes the same bytes for the same shape within a second, and the home's list of
        // saved set-ups is by the file's hash: another test's project must not read as left behind.
        File.Delete(SoloPaths.Under("projects", "saved.json"));
    }

    /// <summary>
    /// Each call starts a new geometry client that the caller disposes through the part's Geo.
    /// </summary>
    static Task<ProjectOpen> Open(string step) => SoloProject.OpenAsync(TestEnv.Geo(), step);
    /// <summary>
    /// The project file sits in a folder beside the STEP file.
    /// </summary>
    static string ProjectJson(string step) => Path.Combine(ProjectFile.BesideFolder(step), ProjectFile.FileName);
    static JsonObject Saved(string step) => (JsonObject)JsonNode.Parse(File.ReadAllText(ProjectJson(step)))!;
    /// <summary>
    /// The plane facing +Z with its centroid above z = 19, which on the 20 mm plate is the top at z
    /// = 20; Single throws if none or several match.
    /// </summary>
    static string Top(StepPartModel p) => p.Faces(p.Bodies[0].Id).Single(f => f.Kind == "plane" && f.Normal![2] > 0.9 && f.CentroidMm![2] > 19).Id;
    /// <summary>
    /// The plane whose normal along the axis, times the sign, exceeds 0.9: axis 2 with −1 is the
    /// bottom, axis 0 with −1 the face at x = 0.
    /// </summary>
    static string Side(StepPartModel p, int axis, double sign) => p.Faces(p.Bodies[0].Id).Single(f => f.Kind == "plane" && f.Normal![axis] * sign > 0.9).Id;

    [Fact]
    public async Task Job6_OpenStepGivesItsPartAndANewProjectThatIsSavedBesideIt()
    {
        var step = TestEnv.Step("plate", TestEnv.BoxWithHole);
        var open = await Open(step);
        var part = open.Part!;
        using var _ = part.Geo;
        // No project file exists yet, so the project is new and nothing is refused.
        Assert.False(open.Existing);
        Assert.Null(open.Refused);
        Assert.Equal(7, part.Faces(Assert.Single(part.Bodies).Id).Count);
        Assert.False(File.Exists(ProjectJson(step)));          // nothing is written until something is set
        // A tag set inside an edit saves the project, so the file now holds the part's project_id.
        using (part.Edit("tag")) Roles.Write(part, Top(part), Role.Inlet, 2);
        Assert.Equal(part.ProjectId, (string)Saved(step)["project_id"]);
        Assert.Equal(ProjectFile.BesideFolder(step), SoloProject.FolderOf(part));
    }

    [Fact]
    public async Task Job7_SavedOnCloseAndOpenedAgainWithItsTagsGroupsAndAirBox()
    {
        var step = TestEnv.Step("plate", TestEnv.BoxWithHole);
        var part = (await Open(step)).Part!;
        // One group id is given to both top and bottom, to be read back from the bottom after
        // reopening.
        string top = Top(part), bottom = Side(part, 2, -1), group = Roles.NewGroupId();
        using (part.Edit("tags"))
        {
            // The direction is stored as a string of the vector (0, 0, −1).
            Roles.Write(part, top, new Roles.Tag { Role = Role.Inlet, Value = 1.5, TempC = 35, Dir = Roles.DirString(new[] { 0.0, 0, -1 }) });
            Roles.SetGroup(part.Doc.FaceById(top), group);
            Roles.SetGroup(part.Doc.FaceById(bottom), group);
        }
        // an air box is kept by the save on closing, not by the save each attribute change makes
        var box = await part.AirBoxAsync(new JsonObject { ["upstream"] = 0.1, ["downstream"] = 0.2, ["sides"] = 0.05, ["top"] = 0.05 }, default, null, true);
        SoloProject.Save(part);                                 // as closing the part does
        part.Geo.Dispose();

        var again = await Open(step);
        using var _ = again.Part!.Geo;
        // Found in the folder beside the STEP, and not changed, since the STEP is the same file.
        Assert.True(again.Existing && again.Beside && !again.Changed);
        Assert.Equal(part.ProjectId, again.Part.ProjectId);
        // Every saved tag found its face again.
        Assert.Empty(again.NotPlaced);
        var t = Roles.Read(again.Part, top)!;
        Assert.Equal((Role.Inlet, 1.5, 35.0), (t.Role, t.Value, t.TempC!.Value));
        Assert.Equal(new[] { 0.0, 0, -1 }, t.DirVector);
        Assert.Equal(group, Roles.Group(again.Part.Doc.FaceById(bottom)));
        // The air box comes back as a body marked as derived "airbox".
        Assert.Equal("airbox", again.Part.Body(box)?.Derived);
    }

    [Fact]
    public async Task Job8_ChosenUpIsStoredInTheProjectAndComesBack()
    {
        var step = TestEnv.Step("plate", TestEnv.BoxWithHole);
        var part = (await Open(step)).Part!;
        // Null means the choice was taken.
        Assert.Null(ShellState.ChooseUp(part, "+Y"));
        // Before reopening the source reads "chosen"; after reopening, the same choice reads
        // "user".
        Assert.Equal(("+Y", "chosen"), ShellState.UpOf(part));
        var up = Saved(step)["up"]!;
        // Kept in the project under "up" with confirmed true.
        Assert.Equal(("+Y", true), ((string)up["axis"]!, (bool)up["confirmed"]!));
        part.Geo.Dispose();

        var again = (await Open(step)).Part!;
        using var _ = again.Geo;
        Assert.Equal(("+Y", "user"), (again.UpAxis, again.UpSource));
    }

    [Fact]
    public async Task UpIsRefusedAlongTheWindAndWhileAGroundFaceSetsItAndAChosenUpIsStoredInTheStudy()
    {
        // a part inside the box of air the user modelled: "my own box"
        var step = TestEnv.Step("room", "Part.makeCompound([Part.makeBox(300,150,100,Vector(-100,-50,0)).cut(Part.makeBox(100,50,20)), Part.makeBox(100,50,20)])");
        var part = (await Open(step)).Part!;
        using var _ = part.Geo;
        var study = SoloWindows.CreateStudy(part, "Wind", FlowType.ExternalBox);
        // The air is the body with the larger volume.
        var air = part.Bodies.OrderByDescending(b => b.VolumeMm3).First();
        var faces = part.Faces(air.Id).Where(f => f.Kind == "plane").ToList();
        using (part.Edit("set-up"))
        {
            Store.SetRoleIn(part.Doc.BodyById(air.Id), study.Id, BodyRole.Fluid);
            // The air's face at x = −100 is the upstream end, so an inlet there blows along +X.
            Roles.Write(part, faces.Single(f => f.CentroidMm![0] < -99).Id, Role.Inlet, 3);   // wind along +X
        }
        // With no choice and no ground face, up falls back to +Z, unconfirmed.
        Assert.Equal(("+Z", "unconfirmed"), ShellState.UpOf(part));
        // −X lies on the wind's axis, so it is refused with a message.
        Assert.Contains("along the wind", ShellState.ChooseUp(part, "-X"));
        Assert.Null(ShellState.ChooseUp(part, "+Y"));
        // The chosen up lands in the active study's flow settings.
        Assert.Equal(("+Y", true), (Store.ReadFlow(part.Doc)!.Up, Store.ReadFlow(part.Doc)!.UpSet));
        // Of the planes at z = 0, the air's bottom is 300·150 − 100·50 = 40000 mm², while the
        // plate's bottom is only 5000 mm², so the area test leaves one face.
        using (part.Edit("ground")) Roles.Write(part, faces.Single(f => f.CentroidMm![2] < 1 && f.AreaMm2 > 30000).Id, Role.Ground, 0);
        // A ground face sets up to +Z by itself and refuses any other choice.
        Assert.Equal(("+Z", "ground"), ShellState.UpOf(part));
        Assert.Contains("Ground face", ShellState.ChooseUp(part, "+Y"));
        Assert.Equal("Open a STEP file first.", ShellState.ChooseUp(null, "+Z"));
    }

    [Fact]
    public async Task Job9_StudiesNewActiveCopyRenameDeleteAreKeptInTheProject()
    {
        var step = TestEnv.Step("plate", TestEnv.BoxWithHole);
        var part = (await Open(step)).Part!;
        var a = SoloWindows.CreateStudy(part, "Inside", FlowType.Internal);
        var b = SoloWindows.CreateStudy(part, "Outside", FlowType.ExternalBox);
        // The window arguments are passed as null here; only the part's document is under test.
        SoloWindows.MakeActive(part, null!, null!, a.Id);
        // The copy of the first study becomes the active one, as read back after reopening.
        var copy = SoloWindows.CopyStudy(part, null!, null!, a.Id);
        using (part.Edit("rename study")) Studies.Rename(part.Doc, copy, "Inside, finer");
        // Deleting the second study reports true.
        Assert.True(SoloWindows.DeleteStudy(part, null!, null, b.Id, false));
        part.Geo.Dispose();

        var again = (await Open(step)).Part!;
        using var _ = again.Geo;
        var doc = again.Doc;
        Assert.Equal(new[] { "Inside", "Inside, finer" }, Studies.All(doc).Select(s => s.Name));
        Assert.Equal(copy, Studies.ActiveId(doc));
        // The active copy carries the first study's Internal flow type.
        Assert.Equal(FlowType.Internal, Store.ReadFlow(doc)!.Type);
        var listed = Saved(step)["studies"]!.AsArray().Select(s => (string)s!["id"]!);
        // The project file lists the studies by id, in their order.
        Assert.Equal(new[] { a.Id, copy }, listed);
    }

    [Fact]
    public async Task Job9_VariantCarriesOneStudyToAnotherStepFileAsItsOwnProject()
    {
        var step = TestEnv.Step("valve_a", TestEnv.BoxWithHole);
        // A second STEP with a radius-6 hole is copied into the same folder as the first.
        var other = Path.Combine(Path.GetDirectoryName(step)!, "valve_b.step");
        File.Copy(TestEnv.Step("valve_b", "Part.makeBox(100,50,20).cut(Part.makeCylinder(6,20,Vector(50,25,0)))"), other);
        var part = (await Open(step)).Part!;
        using var geo = part.Geo;
        var a = SoloWindows.CreateStudy(part, "Wind", FlowType.Internal);
        SoloWindows.CreateStudy(part, "Other", FlowType.Internal);
        using (part.Edit("tag")) Roles.Write(part, Side(part, 0, -1), Role.Inlet, 3);

        // Only study a is carried across, with its tags, into a project of the other file.
        var made = await SoloProject.MakeVariantAsync(geo, part, a.Id, other);
        using var _ = made.Part!.Geo;
        Assert.Null(made.Refused);
        Assert.Null(made.Nothing);
        // The variant names the study and the STEP it came from.
        Assert.Equal("Wind of valve_a.step", SoloProject.VariantOf(made.Part));
        Assert.Equal(new[] { "Wind" }, Studies.All(made.Part.Doc).Select(s => s.Name));
        // The inlet on the face at x = 0 is found again on the other shape.
        Assert.Equal(Role.Inlet, Roles.Read(made.Part, Side(made.Part, 0, -1))!.Role);
        Assert.True(File.Exists(ProjectJson(other)));
        // one project per file: a second variant onto the same file is refused, the original untouched
        var twice = await SoloProject.MakeVariantAsync(geo, part, a.Id, other);
        Assert.Contains("already has its own Calsavel project", twice.Refused);
        // The source part still has both of its studies.
        Assert.Equal(2, Studies.All(part.Doc).Count);
    }

    [Fact]
    public async Task TagsAndGroupsAreWrittenAndReadBack()
    {
        var part = (await Open(TestEnv.Step("plate", TestEnv.BoxWithHole))).Part!;
        using var _ = part.Geo;
        var doc = part.Doc;
        Face top = doc.FaceById(Top(part)), bottom = doc.FaceById(Side(part, 2, -1));
        // A wall tag with heat flux, roughness, ambient temperature, emissivity, its own
        // turbulence, a direction taken from a feature, and a two-point curve.
        var wall = new Roles.Tag
        {
            Role = Role.Wall, Kind = "heat_flux", Value = 100, Ks = 4.5e-5, KsPreset = "steel", TaC = 20, Emis = 0.8,
            TurbOwn = true, TurbI = 0.05, Dir = Roles.FeatureDir("wp", "Plane:A", -1),
            Curve = Roles.CurveString(new[] { (0.0, 100.0), (0.5, 0.0) }),
        };
        using (part.Edit("tags")) { Roles.Write(top, wall); Roles.Write(part, bottom.Id, Role.Outlet, 0); }
        var r = Roles.Read(top)!;
        Assert.True(r.IsHeat && r.IsRough);
        Assert.Equal((100.0, 4.5e-5, "steel", 20.0, 0.8, true, 0.05), (r.Value, r.Ks, r.KsPreset, r.TaC!.Value, r.Emis, r.TurbOwn, r.TurbI));
        Assert.Equal(("wp", "Plane:A", -1), Roles.FeatureOf(r.Dir));
        // A direction given by a feature has no vector.
        Assert.Null(r.DirVector);
        Assert.Equal(new[] { (0.0, 100.0), (0.5, 0.0) }, r.FanCurve);
        Assert.Equal("outlet", part.Tag(bottom.Id)?.Role.ToLowerInvariant());
        // The summary counts the bottom's outlet and the top's wall.
        Assert.Equal("1 outlet, 1 wall (no-slip)", Roles.Summary(doc));

        var g = Roles.NewGroupId();
        // Setting the group to null takes the bottom out again.
        using (part.Edit("group")) { Roles.SetGroup(top, g); Roles.SetGroup(bottom, g); Roles.SetGroup(bottom, null); }
        Assert.Equal((g, (string?)null), (Roles.Group(top), Roles.Group(bottom)));
        Roles.ClearAll(doc);
        // ClearAll removes tags and groups, and the summary of an empty part is null.
        Assert.Equal((null, null, 0), (Roles.Summary(doc), Roles.Group(top), part.Tags.Count));
    }

    [Fact]
    public async Task AStudysSettingsAreKeptPerStudyCopiedWithItAndDeletedWithIt()
    {
        var part = (await Open(TestEnv.Step("plate", TestEnv.BoxWithHole))).Part!;
        using var _ = part.Geo;
        var doc = part.Doc;
        var a = SoloWindows.CreateStudy(part, "A", FlowType.Internal);
        // SetWind writes to the active study, here the one just created.
        SetWind(part, 3);
        var b = SoloWindows.CreateStudy(part, "B", FlowType.ExternalBox);
        SetWind(part, 5);
        SoloWindows.MakeActive(part, null!, null!, a.Id);
        // Making A active again brings back A's own type and speed.
        Assert.Equal((FlowType.Internal, 3.0), (Store.ReadFlow(doc)!.Type, Store.ReadFlow(doc)!.WindSpeed));
        var copy = SoloWindows.CopyStudy(part, null!, null!, b.Id);
        // The copy of B becomes active with B's settings.
        Assert.Equal((FlowType.ExternalBox, 5.0), (Store.ReadFlow(doc)!.Type, Store.ReadFlow(doc)!.WindSpeed));
        SetWind(part, 8);
        SoloWindows.MakeActive(part, null!, null!, b.Id);
        Assert.Equal(5.0, Store.ReadFlow(doc)!.WindSpeed);      // the copy's change stays the copy's
        SoloWindows.DeleteStudy(part, null!, null, copy, false);
        // Deleting the copy removes its settings set, which is keyed by its study id.
        Assert.DoesNotContain(part.AllSets(), s => s.set == Store.Key("Calsavel.Flow", copy));
    }

    /// <summary>
    /// Reads the active study's flow settings, changes the speed, and writes them back inside one
    /// edit, so the change is saved.
    /// </summary>
    static void SetWind(StepPartModel part, double speed)
    {
        using (part.Edit("wind"))
        {
            var f = Store.ReadFlow(part.Doc)!;
            f.WindSpeed = speed;
            Store.WriteFlow(part.Doc, f);
        }
    }

    [Fact]
    public async Task AProjectOfANewerFormatIsRefusedAndLeftUntouched()
    {
        var step = TestEnv.Step("plate", TestEnv.BoxWithHole);
        Directory.CreateDirectory(ProjectFile.BesideFolder(step));
        // A project file with a format number above the one this reader takes.
        File.WriteAllText(ProjectJson(step), "{\"format\":9,\"project_id\":\"x\"}");
        var open = await Open(step);
        using var _ = open.Part!.Geo;
        // The part still opens, but the project is refused.
        Assert.Contains("newer Calsavel", open.Refused);
        using (open.Part.Edit("tag")) Roles.Write(open.Part, Top(open.Part), Role.Inlet, 1);
        SoloProject.Save(open.Part);
        // Neither the tag edit nor Save touches the refused file.
        Assert.Equal("{\"format\":9,\"project_id\":\"x\"}", File.ReadAllText(ProjectJson(step)));
    }

    [Fact]
    public async Task OfTwoSavedCopiesTheNewerIsOpenedAndTheOlderNamed()
    {
        var step = TestEnv.Step("plate", TestEnv.BoxWithHole);
        var part = (await Open(step)).Part!;
        using (part.Edit("tag")) Roles.Write(part, Top(part), Role.Inlet, 1);
        part.Geo.Dispose();
        // A copy of the saved project, one hour newer and with its own id, is saved in the home
        // folder.
        var home = new ProjectFile(Saved(step).DeepClone().AsObject());
        home.Root["saved_utc"] = DateTime.UtcNow.AddHours(1).ToString("yyyy-MM-ddTHH:mm:ssZ");
        home.Root["project_id"] = "home-copy";
        home.Save(ProjectFile.ElsewhereFolder(step));
        try
        {
            var open = await Open(step);
            using var _ = open.Part!.Geo;
            // The newer copy in the home is opened, not the one beside the STEP.
            Assert.Equal(("home-copy", false), (open.Part.ProjectId, open.Beside));
            // A note names the beside folder as the other saved project.
            Assert.Contains(open.Notes, n => n.Contains("two saved projects") && n.Contains(ProjectFile.BesideFolder(step)));
        }
        finally { Directory.Delete(ProjectFile.ElsewhereFolder(step), true); }
    }

    [Fact]
    public async Task AStepFolderThatCannotTakeTheProjectKeepsItInTheHomeWhereItIsFoundAgain()
    {
        var step = TestEnv.Step("plate", TestEnv.BoxWithHole);
        File.WriteAllText(ProjectFile.BesideFolder(step), "");  // a file where the project folder would go
        var part = (await Open(step)).Part!;
        using (part.Edit("tag")) Roles.Write(part, Top(part), Role.Inlet, 1);
        part.Geo.Dispose();
        try
        {
            // The project went to the home folder instead.
            Assert.Equal(ProjectFile.ElsewhereFolder(step), SoloProject.FolderOf(part));
            var open = await Open(step);
            using var _ = open.Part!.Geo;
            // Found again on reopening, though not beside the STEP.
            Assert.True(open.Existing && !open.Beside);
            // The note says where the project was found.
            Assert.Contains(ProjectFile.ElsewhereFolder(step), open.WhereNote);
            Assert.Equal(Role.Inlet, Roles.Read(open.Part, Top(open.Part))!.Role);
        }
        finally { Directory.Delete(ProjectFile.ElsewhereFolder(step), true); }
    }

    [Fact]
    public async Task AChangedStepCarriesTheTagsOfFacesFoundAgainAndNamesTheRest()
    {
        var step = TestEnv.Step("plate", TestEnv.BoxWithHole);
        var part = (await Open(step)).Part!;
        string hole = part.Faces(part.Bodies[0].Id).Single(f => f.Kind == "cylinder").Id;
        using (part.Edit("tags")) { Roles.Write(part, Side(part, 0, -1), Role.Inlet, 2); Roles.Write(part, hole, Role.Outlet, 0); }
        SoloProject.Save(part);
        part.Geo.Dispose();
        File.Copy(TestEnv.Step("solid", "Part.makeBox(100,50,20)"), step, true);   // the hole is gone

        var open = await Open(step);
        using var _ = open.Part!.Geo;
        // Found again, and marked as a changed STEP.
        Assert.True(open.Existing && open.Changed);
        // The inlet's face at x = 0 still exists and keeps its tag.
        Assert.Equal(Role.Inlet, Roles.Read(open.Part, Side(open.Part, 0, -1))!.Role);
        // The outlet's cylinder is gone, so that boundary is listed as not placed.
        Assert.Contains(open.NotPlaced, n => n.What == "boundary" && n.Name.Contains("outlet"));
    }
}

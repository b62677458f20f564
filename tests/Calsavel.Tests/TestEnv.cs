using System.Diagnostics;
using Calsavel.Geo;

namespace Calsavel.Tests;

/// <summary>
/// What the tests share: the repo's stand-ins found through the program's own settings
/// (CALSAVEL_PYTHON, CALSAVEL_STEPGEO), a home folder of their own, and STEP parts made with FreeCAD.
/// </summary>
static class TestEnv
{
    public static readonly string Root = FindRoot();
    public static readonly string Home = Path.Combine(Path.GetTempPath(), "calsavel-tests-" + Process.GetCurrentProcess().Id);

    static TestEnv()
    {
        Environment.SetEnvironmentVariable("CALSAVEL_PYTHON", "/usr/bin/python3");
        Environment.SetEnvironmentVariable("CALSAVEL_STEPGEO", Path.Combine(Root, "stubs", "stepgeo", "server.py"));
        Environment.SetEnvironmentVariable("CALSAVEL_SOLO_HOME", Home);
        // The engine's stand-in, as the README's start command names it; short jobs.
        foreach (var (k, v) in new[] { ("SOLO_DEV_PYTHON", "/usr/bin/python3"), ("SOLO_ENGINE_PYTHON", "/usr/bin/python3"),
                                       ("CALSAVEL_SOLO_DEV_ENGINE", "1"), ("CALSAVEL_STANDIN_SECONDS", "1") })
            Environment.SetEnvironmentVariable(k, v);
        Directory.CreateDirectory(Home);
    }

    public static void Init() { }

    static string FindRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "stubs", "stepgeo", "server.py"))) d = d.Parent;
        return d?.FullName ?? throw new InvalidOperationException("repo root not found");
    }

    public static GeoClient Geo()
    {
        var (py, server) = GeoClient.Locate();
        return new GeoClient(py, server);
    }

    /// <summary>Writes a STEP file from a FreeCAD Part expression, e.g. <c>Part.makeBox(10,10,10)</c>.</summary>
    public static string Step(string name, string shape)
    {
        var dir = Path.Combine(Home, "parts", Guid.NewGuid().ToString("N").Substring(0, 6));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, name + ".step");
        var script = "import sys\nsys.path.append('/usr/lib/freecad-python3/lib')\nimport FreeCAD, Part\nfrom FreeCAD import Vector\n"
                   + $"({shape}).exportStep('{path}')\n";
        var psi = new ProcessStartInfo("/usr/bin/python3", "-") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        using var p = Process.Start(psi)!;
        p.StandardInput.Write(script); p.StandardInput.Close();
        p.StandardOutput.ReadToEnd(); p.WaitForExit();
        if (!File.Exists(path)) throw new InvalidOperationException("FreeCAD wrote no STEP: " + p.StandardError.ReadToEnd());
        // A comment makes each file's bytes (and so its hash) its own.
        File.WriteAllText(path, File.ReadAllText(path).Replace("ISO-10303-21;", "ISO-10303-21;\n/* " + Guid.NewGuid() + " */"));
        return path;
    }

    // --- the part: a fluid body (a duct 100 x 20 x 20 mm), inlet at x = 0, outlet at x = 100 ---

    public static (GeoClient geo, StepPartModel part) Duct()
    {
        var geo = Geo();
        var part = (StepPartModel)SoloProject.OpenAsync(geo, Step("duct", "Part.makeBox(100,20,20)")).GetAwaiter().GetResult().Part;
        var doc = part.Doc;
        Studies.Create(doc, "Duct", "");
        Store.WriteFlow(doc, new FlowSettings { Type = FlowType.Internal });
        var body = Study.Bodies(doc).Single();
        Store.WriteBody(body, new BodyTag { Role = BodyRole.Fluid });
        var faces = part.Faces(part.Bodies.Single().Id);
        Roles.Write(part, faces.Single(f => f.CentroidMm![0] < 1).Id!, Role.Inlet, 2.0);
        Roles.Write(part, faces.Single(f => f.CentroidMm![0] > 99).Id!, Role.Outlet, 0);
        var st = Study.Analyse(doc);
        Assert.True(st.Ok, string.Join(" | ", st.Issues.Select(i => i.Message)));
        return (geo, part);
    }

    /// What Job.Submit writes once the gate lets a job go: the folder through SoloJob.Write (a sweep point with its sweep).
    public static string WriteJob(StepPartModel part, bool meshOnly, object? sweep = null)
    {
        var doc = part.Doc; var st = Study.Analyse(doc); var sim = Store.ReadSim(doc) ?? new SimSettings();
        var level = SoloMemory.Level(doc);                                      // what 4 Mesh and 5 Run open at
        var est = Job.Make(st, sim, level);
        var dir = Path.Combine(SoloPaths.Jobs, (meshOnly ? "mesh-" : "run-") + Guid.NewGuid().ToString("N").Substring(0, 6));
        int n = Studies.NextRunNumber(doc);
        var runFolder = Studies.RunFolderFor(doc, Studies.Active(doc), n, est.Fineness, est.Quick);
        SoloJob.Write(doc, est, dir, meshOnly, n, runFolder, null, sweep: sweep, sim: sim, rw: Steps.AllGoals(st));
        if (meshOnly) Store.WriteMeshJob(doc, dir, Steps.MeshHash(doc, level), level);
        else Studies.AddRun(doc, new RunInfo { JobFolder = dir, RunFolder = runFolder, Submitted = DateTime.UtcNow.ToString("u"),
            GeometryHash = Steps.Hash(doc), PartHash = Steps.PartHash(doc), Level = est.Fineness, EstCells = est.Cells });
        return dir;
    }

    public const string BoxWithHole = "Part.makeBox(100,50,20).cut(Part.makeCylinder(5,20,Vector(50,25,0)))";
}

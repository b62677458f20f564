using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Calsavel.CadShape;
using Attribute = Calsavel.CadShape.Attribute;
// Where the plugin keeps its numbers: as user-data attribute sets on the document and its bodies,
// one set per piece of state. This file is the only code that knows where they live.
namespace Calsavel;
public static class Store
{
    private const string FlowSet = "Calsavel.Flow";
    private const string BodySet = "Calsavel.Body";
    private const string StudySet = "Calsavel.Study";
    private const string ResultsSet = "Calsavel.Results";
    private const string JobSet = "Calsavel.Job";
    private const string MeshSet = "Calsavel.Mesh";
    private const string ConfirmSet = "Calsavel.Confirm";
    /// <summary>
    /// Body sets live on the bodies rather than the document, so they are handled by CopyBodies and
    /// DeleteBodies instead. The legacy job set is not kept per study.
    /// </summary>
    public static readonly string[] StudyScopedSets =
        { FlowSet, StudySet, ResultsSet, MeshSet, ConfirmSet, "Calsavel.InnerFans", "Calsavel.InnerScreens" };
    public const string BodySetName = BodySet;
    /// <summary>
    /// The default study keeps the bare name and every other study gets a suffix. For example,
    /// Key("Calsavel.Flow", "s2") is "Calsavel.Flow.s2", while for "s1" it stays "Calsavel.Flow".
    /// Sets written without any study id therefore read as study s1.
    /// </summary>
    public static string Key(string baseName, string studyId) =>
        studyId == "s1" ? baseName : baseName + "." + studyId;
    private static string K(PartDocument doc, string baseName) => Key(baseName, Studies.ActiveId(doc));
    private static readonly CultureInfo C = CultureInfo.InvariantCulture;

    private static AttributeSet Fresh(AttributeSets sets, string name)
    {
        // Every write goes through here, so a save replaces the whole set and any key missing from
        // the new dictionary is gone. That is why the mesh, confirm and role writers read the set
        // first and write back the full dictionary with their one change.
        if (sets.NameIsUsed[name]) sets[name].Delete();
        return sets.Add(name);
    }

    private static Dictionary<string, string> ReadAll(AttributeSets sets, string name)
    {
        Dictionary<string, string> d = new();
        // Null means the set was never written, which callers turn into a null result. An existing
        // but empty set gives an empty dictionary, and every field then reads as its default.
        if (!sets.NameIsUsed[name]) return null;
        foreach (Attribute a in sets[name]) d[a.Name] = Convert.ToString(a.Value, C);
        return d;
    }

    private static void WriteAll(AttributeSets sets, string name, Dictionary<string, string> kv)
    {
        AttributeSet s = Fresh(sets, name);
        // A null value is stored as "". Readers treat "" like a missing number, or like a null for
        // Terrain, LimitC, RoomC and OutsideTaC.
        foreach (KeyValuePair<string, string> kv2 in kv) s.Add(kv2.Key, ValueTypeEnum.kStringType, kv2.Value ?? "");
    }

    private static double D(Dictionary<string, string> d, string k, double def) =>
        d != null && d.TryGetValue(k, out string v) && double.TryParse(v, NumberStyles.Float, C, out double x) ? x : def;
    /// <summary>
    /// Only "1" reads as true. A present key with any other value reads as false, and def applies
    /// only when the key is absent.
    /// </summary>
    private static bool B(Dictionary<string, string> d, string k, bool def) => d != null && d.TryGetValue(k, out string v) ? v == "1" : def;
    /// <summary>
    /// The "R" format with the invariant culture makes a double read back to the same value,
    /// whatever the machine's locale.
    /// </summary>
    private static string F(double x) => x.ToString("R", C);

    // The document this body belongs to, when we can find it. ReadBody/WriteBody only ever get a
    // body, so the key has to come from there; a body whose parent has vanished reads as the
    // default study, which is what an unattributed document means anyway.
    private static PartDocument DocOf(SurfaceBody b)
    {
        try { return b.Parent.Document; } catch { return null; }
    }
    private static string BodyKey(SurfaceBody b)
    {
        PartDocument d = DocOf(b);
        return d != null ? K(d, BodySet) : BodySet;
    }

    public static BodyTag ReadBody(SurfaceBody b)
    {
        // A study with no set of its own on this body falls back to the unsuffixed set, which is
        // the default study's. An untouched body therefore shows the default study's tag in every
        // study.
        Dictionary<string, string> d = ReadAll(b.AttributeSets, BodyKey(b)) ?? ReadAll(b.AttributeSets, BodySet); if (d == null) return null;
        string outside = d.GetValueOrDefault("outside", "insulated");
        // An unrecognised boundary name must not flip a patch to symmetry, whose planes pass no heat
        // — a silent numerical change. Anything unknown reads as a wall, the thing it was drawn as.
        Role boundary = d.GetValueOrDefault("boundary") == nameof(Role.SlipSymmetry) ? Role.SlipSymmetry : Role.Wall;
        BodyTag t = new()
        {
            Role = Enum.TryParse(d.GetValueOrDefault("role", ""), out BodyRole r) ? r : BodyRole.Solid,
            Medium = d.GetValueOrDefault("medium", ""), Rho = D(d, "rho", 1.204), Nu = D(d, "nu", 1.516e-5),
            TempC = D(d, "tempC", 20), Boundary = boundary,
            // Read-raw: no medium supplies a solid, so a body in air must keep its value for a
            // later liquid study.
            Material = d.GetValueOrDefault("material", ""),
            SolidRho = D(d, "srho", 0), K = D(d, "k", 0), Cp = D(d, "cp", 0),
            Emis = D(d, "emis", 0), KThrough = D(d, "kthrough", 0), PowerW = D(d, "power", 0),
            ContactR = D(d, "contactR", 0), CoatMm = D(d, "coatMm", 0), CoatK = D(d, "coatK", 0),
            Outside = outside, OutsideH = D(d, "outsideH", 0), Absorb = D(d, "absorb", 0.6),
            OutsidePreset = d.GetValueOrDefault("outsidePreset", ""),
        };
        // A missing or empty value stays null rather than becoming a number, matching the empty
        // string WriteBody writes for an unset ambient.
        t.OutsideTaC = d.TryGetValue("outsideTa", out string ota) && double.TryParse(ota, NumberStyles.Float, C, out double oc) ? oc : null;
        t.PorMode = d.GetValueOrDefault("porMode", "datasheet");
        t.PorV1 = D(d, "porV1", 1); t.PorDp1 = D(d, "porDp1", 0);
        t.PorV2 = D(d, "porV2", 0); t.PorDp2 = D(d, "porDp2", 0);
        t.PorOpen = D(d, "porOpen", 0.40);
        t.PorHoleMm = D(d, "porHole", 3); t.PorThickMm = D(d, "porThick", 2);
        t.PorPoints = d.GetValueOrDefault("porPoints", "");
        t.PorCpsi = D(d, "porCpsi", 400); t.PorWallMm = D(d, "porWall", 0.165);
        t.PorPitchMm = D(d, "porPitch", 0);
        t.PorDir = d.GetValueOrDefault("porDir", "thin");
        t.PorAxis = d.GetValueOrDefault("porAxis", "");
        // The (int) cast truncates, so a stored "2.7" reads as 2.
        t.PorRev = (int)D(d, "porRev", 0);
        t.PorBase = d.GetValueOrDefault("porBase", "");
        t.Refine = d.GetValueOrDefault("refine") == "1";
        t.RefineLevels = (int)D(d, "refineLevels", 1);
        // An emissivity that was not typed by the owner and only matches a default reads as unset.
        if (d.GetValueOrDefault("emisRule") != "typed" && t.Emis > 0)
            if (t.Outside == "insulated" && Math.Abs(t.Emis - 0.9) < 1e-9
                || t.Material != "Custom" && Math.Abs(t.Emis - Materials.For(t, b).Item1.Emis) < 1e-9)
                t.Emis = 0;
        return t;
    }

    public static void WriteBody(SurfaceBody b, BodyTag t)
    {
        AttributeSets sets = b.AttributeSets;
        string setName = BodyKey(b);
        Dictionary<string, string> d = new()
        {
            ["role"] = t.Role.ToString(), ["refine"] = t.Refine ? "1" : "0", ["refineLevels"] = F(t.RefineLevels),
            ["medium"] = t.Medium, ["rho"] = F(t.Rho), ["nu"] = F(t.Nu), ["tempC"] = F(t.TempC),
            ["boundary"] = t.Boundary.ToString(), ["schema"] = "2",
            ["material"] = t.Material ?? "", ["srho"] = F(t.SolidRho), ["k"] = F(t.K), ["cp"] = F(t.Cp),
            ["emis"] = F(t.Emis), ["emisRule"] = "typed", ["kthrough"] = F(t.KThrough), ["power"] = F(t.PowerW),
            ["porMode"] = t.PorMode ?? "datasheet", ["porV1"] = F(t.PorV1), ["porDp1"] = F(t.PorDp1),
            ["porV2"] = F(t.PorV2), ["porDp2"] = F(t.PorDp2), ["porOpen"] = F(t.PorOpen),
            ["porHole"] = F(t.PorHoleMm), ["porThick"] = F(t.PorThickMm), ["porPoints"] = t.PorPoints ?? "", ["porCpsi"] = F(t.PorCpsi),
            ["porWall"] = F(t.PorWallMm), ["porPitch"] = F(t.PorPitchMm), ["porDir"] = t.PorDir ?? "thin", ["porAxis"] = t.PorAxis ?? "",
            ["porRev"] = F(t.PorRev), ["porBase"] = t.PorBase ?? "",
            ["outside"] = t.Outside ?? "insulated", ["outsideH"] = F(t.OutsideH),
            ["absorb"] = F(t.Absorb), ["outsidePreset"] = t.OutsidePreset ?? "",
            // An unset ambient is written empty, not as NaN.
            ["outsideTa"] = t.OutsideTaC is double oc ? F(oc) : "",
            ["contactR"] = F(t.ContactR), ["coatMm"] = F(t.CoatMm), ["coatK"] = F(t.CoatK),
        };
        WriteAll(sets, setName, d);
    }

    public static void ClearBody(SurfaceBody b)
    {
        string n = BodyKey(b);
        if (b.AttributeSets.NameIsUsed[n]) b.AttributeSets[n].Delete();
    }

    public static void CopyBodies(PartDocument doc, string fromId, string toId)
    {
        foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
        {
            // The destination set is replaced outright. A body with no source set keeps whatever
            // destination set it already had.
            string s = Key(BodySet, fromId), d = Key(BodySet, toId);
            if (!b.AttributeSets.NameIsUsed[s]) continue;
            if (b.AttributeSets.NameIsUsed[d]) b.AttributeSets[d].Delete();
            AttributeSet dst = b.AttributeSets.Add(d);
            // Each attribute is copied with its own value type rather than through WriteAll, so
            // non-string values stay as they were.
            foreach (Attribute a in b.AttributeSets[s]) dst.Add(a.Name, a.ValueType, a.Value);
        }
    }

    /// <summary>
    /// Deleting "s1" removes the unsuffixed set, which is also the fallback ReadBody and RoleIn use
    /// for every other study.
    /// </summary>
    public static void DeleteBodies(PartDocument doc, string id)
    {
        foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
        {
            string n = Key(BodySet, id);
            if (b.AttributeSets.NameIsUsed[n]) b.AttributeSets[n].Delete();
        }
    }
    /// <summary>The role this body plays in one particular study, or null if that study never set it.</summary>
    public static BodyRole? RoleIn(SurfaceBody b, string studyId)
    {
        // The same fallback as ReadBody applies, so a study that never set a role still reports
        // the default study's role. Null comes back only when neither set exists.
        Dictionary<string, string> d = ReadAll(b.AttributeSets, Key(BodySet, studyId)) ?? ReadAll(b.AttributeSets, BodySet);
        return d == null ? null : Enum.TryParse(d.GetValueOrDefault("role", ""), out BodyRole r) ? r : BodyRole.Solid;
    }

    /// <summary>Give a body a role in one study, leaving every other study's role on it untouched.</summary>
    public static void SetRoleIn(SurfaceBody b, string studyId, BodyRole role)
    {
        // Only the study's own set is read here, with no fallback. A new set holds just schema and
        // role, so once it exists ReadBody for that study finds it and reads every other field as
        // its default, not the default study's values.
        Dictionary<string, string> d = ReadAll(b.AttributeSets, Key(BodySet, studyId)) ?? new Dictionary<string, string>{{ "schema", "2" }};
        d["role"] = role.ToString();
        WriteAll(b.AttributeSets, Key(BodySet, studyId), d);
    }

    /// <summary>
    /// This checks the study's exact key only. Unlike RoleIn, it does not count the default study's
    /// set as a role.
    /// </summary>
    public static bool AnyBodyRole(PartDocument doc, string id) =>
        doc.ComponentDefinition.SurfaceBodies.Cast<SurfaceBody>().Any(b => b.AttributeSets.NameIsUsed[Key(BodySet, id)]);

    public static FlowSettings ReadFlow(PartDocument doc)
    {
        Dictionary<string, string> d = ReadAll(doc.AttributeSets, K(doc, FlowSet)); if (d == null) return null;
        bool edition = Edition.Heat;
        FlowSettings f = new()
        {
            Type = Enum.TryParse(d.GetValueOrDefault("type", ""), out FlowType t) ? t : FlowType.ExternalBox,
            Medium = d.GetValueOrDefault("medium", "Air (20 °C)"), Rho = D(d, "rho", 1.204), Nu = D(d, "nu", 1.516e-5),
            TempC = D(d, "tempC", 20), PressurePa = D(d, "pPa", 101325),
            WindSpeed = D(d, "windSpeed", 10), WindDir = d.GetValueOrDefault("windDir", "+X"), Up = d.GetValueOrDefault("up", "+Z"),
            Ground = B(d, "ground", true), Z0 = D(d, "z0", 0.03), WindKind = d.GetValueOrDefault("windKind", "uniform"),
            Vb0 = D(d, "vb0", 25), Terrain = string.IsNullOrEmpty(d.GetValueOrDefault("terrain")) ? null : d["terrain"],
            MediumSet = B(d, "mediumSet", false), UpSet = B(d, "upSet", false),
            // The edition decides what it becomes here, once, at the door; the rest of the code
            // asks HeatOn and never sees where it came from. The stored toggle is kept as well, so
            // an edition without heat still remembers what the document had.
            HeatOn = B(d, "heatOn", false) && edition,
            HeatEdition = edition, HeatStored = B(d, "heatOn", false),
            Conduction = B(d, "conduction", false), Gravity = B(d, "gravity", false), Radiation = B(d, "radiation", false),
            Down = d.GetValueOrDefault("down", "-Z"), EmisWalls = D(d, "emisWalls", 0.9),
            LimitC = d.TryGetValue("limitC", out string lc) && double.TryParse(lc, NumberStyles.Float, CultureInfo.InvariantCulture, out double lcv) ? lcv : null,
            RoomC = d.TryGetValue("roomC", out string rc) && double.TryParse(rc, NumberStyles.Float, CultureInfo.InvariantCulture, out double rcv) ? rcv : null,
            SunOn = B(d, "sunOn", false), SunMode = d.GetValueOrDefault("sunMode", "place"),
            SunDir = d.GetValueOrDefault("sunDir", "0,0,1"), SunDate = d.GetValueOrDefault("sunDate", "2026-06-21"),
            SunTime = d.GetValueOrDefault("sunTime", "13:00"), SunNorth = d.GetValueOrDefault("sunNorth", "+Y"),
            SunTz = D(d, "sunTz", 2), SunLat = D(d, "sunLat", 47.17), SunLon = D(d, "sunLon", 8.52), SunG = D(d, "sunG", 800),
            DownSet = B(d, "downSet", false), Contacts = d.GetValueOrDefault("contacts", ""),
            AirBox = B(d, "airBox", false), StillAir = B(d, "stillAir", false),
        };
        return f;
    }
    public static void WriteFlow(PartDocument doc, FlowSettings f)
    {
        AttributeSets sets = doc.AttributeSets;
        Dictionary<string, string> d = SoloFluid.WithPressure(f, new Dictionary<string, string>
        {
            ["type"] = f.Type.ToString(), ["medium"] = f.Medium, ["rho"] = F(f.Rho), ["nu"] = F(f.Nu),
            ["tempC"] = F(f.TempC), ["windSpeed"] = F(f.WindSpeed), ["windDir"] = f.WindDir, ["up"] = f.Up,
            ["ground"] = f.Ground ? "1" : "0", ["z0"] = F(f.Z0), ["windKind"] = f.WindKind, ["vb0"] = F(f.Vb0),
            ["terrain"] = f.Terrain, ["mediumSet"] = f.MediumSet ? "1" : "0", ["upSet"] = f.UpSet ? "1" : "0",
            ["schema"] = "2",
            // An edition without heat keeps the stored toggle as it was, so opening a heat study
            // and saving it does not quietly switch heat off.
            ["heatOn"] = f.HeatOn || (!f.HeatEdition && f.HeatStored) ? "1" : "0",
            ["conduction"] = f.Conduction ? "1" : "0", ["gravity"] = f.Gravity ? "1" : "0", ["radiation"] = f.Radiation ? "1" : "0",
            ["down"] = f.Down ?? "-Z", ["emisWalls"] = F(f.EmisWalls),
            ["limitC"] = f.LimitC is double lc ? F(lc) : "", ["roomC"] = f.RoomC is double rc ? F(rc) : "",
            ["sunOn"] = f.SunOn ? "1" : "0", ["sunMode"] = f.SunMode, ["sunDir"] = f.SunDir, ["sunDate"] = f.SunDate,
            ["sunTime"] = f.SunTime, ["sunNorth"] = f.SunNorth, ["sunTz"] = F(f.SunTz), ["sunLat"] = F(f.SunLat),
            ["sunLon"] = F(f.SunLon), ["sunG"] = F(f.SunG),
            ["downSet"] = f.DownSet ? "1" : "0", ["contacts"] = f.Contacts ?? "",
            ["airBox"] = f.AirBox ? "1" : "0", ["stillAir"] = f.StillAir ? "1" : "0",
        });
        WriteAll(sets, K(doc, FlowSet), d);
    }

    public static SimSettings ReadSim(PartDocument doc)
    {
        Dictionary<string, string> d = ReadAll(doc.AttributeSets, K(doc, StudySet)); if (d == null) return null;
        return new SimSettings
        {
            Transient = B(d, "transient", false), Iterations = (int)D(d, "iterations", 1500),
            EndTime = D(d, "endTime", 6), Turbulence = d.GetValueOrDefault("turbulence", "auto (k-ω SST)"),
            StopTol = D(d, "stopTol", 0.01), RefArea = D(d, "refArea", 0), Layers = (int)D(d, "layers", 3),
            // 0 reads as "leave the count alone" downstream, which is what every job written before
            // this key looked like.
            YPlus = D(d, "yPlus", 0),
            // Absent key reads false, so a study that never settled fluid-only runs behaves as before.
            SettleAir = B(d, "settleAir", false),
        };
    }
    public static void WriteSim(PartDocument doc, SimSettings s)
    {
        Dictionary<string, string> d = new()
        {
            ["transient"] = s.Transient ? "1" : "0", ["iterations"] = s.Iterations.ToString(C), ["endTime"] = F(s.EndTime),
            ["turbulence"] = s.Turbulence, ["stopTol"] = F(s.StopTol), ["refArea"] = F(s.RefArea), ["layers"] = s.Layers.ToString(C),
            ["yPlus"] = F(s.YPlus),
        };
        // Absent reads as false, so only a yes needs writing; a study that never settled writes
        // exactly the file it wrote before this key existed.
        if (s.SettleAir) d["settleAir"] = "1";
        WriteAll(doc.AttributeSets, K(doc, StudySet), d);
    }

    public static ResultsWanted ReadResults(PartDocument doc)
    {
        Dictionary<string, string> d = ReadAll(doc.AttributeSets, K(doc, ResultsSet)); if (d == null) return null;
        return new ResultsWanted
        {
            Forces = B(d, "forces", false), PressureDrop = B(d, "pressureDrop", false), Pictures = B(d, "pictures", false),
            Video = B(d, "video", false), Report = B(d, "report", false),
        };
    }
    public static void WriteResults(PartDocument doc, ResultsWanted r) => WriteAll(doc.AttributeSets, K(doc, ResultsSet), new Dictionary<string, string>
    {
        ["forces"] = r.Forces ? "1" : "0", ["pressureDrop"] = r.PressureDrop ? "1" : "0",
        ["pictures"] = r.Pictures ? "1" : "0", ["video"] = r.Video ? "1" : "0", ["report"] = r.Report ? "1" : "0",
    });

    public static JobState ReadJob(PartDocument doc)
    {
        // The newest recorded run IS the job.
        RunInfo run = Studies.LastRun(doc, null);
        return run == null ? null : new JobState
        {
            Folder = run.JobFolder, Submitted = run.Submitted, GeometryHash = run.GeometryHash,
            EstCells = run.EstCells, EstMinutes = run.EstMinutes,
        };
    }

    public static string ReadMeshLevel(PartDocument doc)
    {
        Dictionary<string, string> d = ReadAll(doc.AttributeSets, K(doc, MeshSet)); return d == null ? null : d.GetValueOrDefault("level");
    }
    /// <summary>Saving a mesh target keeps the rest of the mesh set, so the rounding choice
    /// survives moving the slider and coming back.</summary>
    public static void WriteMeshLevel(PartDocument doc, string level)
    {
        // This read-modify-write keeps rounded, roundedAt, roundedNew and the mesh job keys when
        // only the level changes.
        Dictionary<string, string> cur = ReadAll(doc.AttributeSets, K(doc, MeshSet)) ?? new Dictionary<string, string>();
        cur["level"] = level;
        WriteAll(doc.AttributeSets, K(doc, MeshSet), cur);
    }
    /// <summary>Whether rounding is on by default for this level: from a target of about 1.84M
    /// cells up.</summary>
    public static bool RoundedDefault(string level) => Job.TargetCells(level) >= 1.84e6;

    /// <summary>The rounding choice for this document: the one stored for this level, else the
    /// default.</summary>
    public static bool ReadRounded(PartDocument doc, string level)
    {
        // No document behind the question — a test driving the decision table asks the level's
        // default directly, which is what a new model gets.
        if (doc == null) return RoundedDefault(level);
        Dictionary<string, string> m = ReadAll(doc.AttributeSets, K(doc, MeshSet));
        // A stored choice counts only for the level it was made at. For example, rounded=0 saved
        // at one level has no effect when a different level is asked, and that level's default
        // applies.
        return m != null && m.GetValueOrDefault("roundedAt") == level && m.TryGetValue("rounded", out string v)
            ? v == "1" : RoundedDefaultOf(doc, m, level);
    }
    /// <summary>
    /// The roundedNew mark only counts while the active study's flow type is ExternalBox. The mark
    /// stays stored under any other type but has no effect there.
    /// </summary>
    public static bool RoundedDefaultOf(PartDocument doc, Dictionary<string, string> meshSet, string level) =>
        meshSet != null && meshSet.GetValueOrDefault("roundedNew") == "1" && ReadFlow(doc)?.Type == FlowType.ExternalBox
        || RoundedDefault(level);
    /// <summary>Marks the mesh set so that an external box study rounds by default at every level
    /// from here on.</summary>
    public static void MarkRoundedNew(PartDocument doc)
    {
        Dictionary<string, string> m = ReadAll(doc.AttributeSets, K(doc, MeshSet)) ?? new Dictionary<string, string>();
        // An already marked set is left untouched, which saves a full rewrite of the set.
        if (m.GetValueOrDefault("roundedNew") == "1") return;
        m["roundedNew"] = "1";
        WriteAll(doc.AttributeSets, K(doc, MeshSet), m);
    }
    public static void WriteRounded(PartDocument doc, string level, bool on)
    {
        Dictionary<string, string> m = ReadAll(doc.AttributeSets, K(doc, MeshSet)) ?? new Dictionary<string, string>();
        // Only a choice that differs from the level's default is stored, and only one level at a
        // time. Picking the default removes the override. Picking a non-default at another level
        // replaces the one stored before. Nothing is written when nothing changes.
        if (on == RoundedDefaultOf(doc, m, level)) { if (!m.ContainsKey("rounded")) return; m.Remove("rounded"); m.Remove("roundedAt"); }
        else if ((on ? "1" : "0") != m.GetValueOrDefault("rounded") || level != m.GetValueOrDefault("roundedAt"))
        { m["rounded"] = on ? "1" : "0"; m["roundedAt"] = level; }
        else return;
        WriteAll(doc.AttributeSets, K(doc, MeshSet), m);
    }
    /// <summary>The job whose computed mesh the current target board is showing, with the geometry
    /// hash it was computed for — so Snap can warn when the level changed underneath it, and the
    /// play-button hash of this study can be rebuilt exactly as it will be written at submission.</summary>
    public static (string job, string hash, string level) ReadMeshJob(PartDocument doc)
    {
        Dictionary<string, string> d = ReadAll(doc.AttributeSets, K(doc, MeshSet));
        // The presence of "job" alone decides whether a handle exists. The hash is rebuilt from
        // the stored geometry and shape parts.
        return d != null && d.ContainsKey("job")
            ? (d["job"], Steps.Rejoin(d.GetValueOrDefault("hash"), d.GetValueOrDefault("shape")), d.GetValueOrDefault("meshLevel")) : (null, null, null);
    }
    /// <summary>Forgets the computed mesh's job, hash and level, keeping the rest of the mesh set.</summary>
    public static void ClearMeshJob(PartDocument doc)
    {
        Dictionary<string, string> d = ReadAll(doc.AttributeSets, K(doc, MeshSet));
        if (d == null) return;
        d.Remove("job"); d.Remove("hash"); d.Remove("shape"); d.Remove("meshLevel");
        WriteAll(doc.AttributeSets, K(doc, MeshSet), d);
    }
    /// <summary>The handle on a STUDY's current mesh, whichever study it belongs to, rather than the
    /// active study's.</summary>
    public static (string job, string hash, string level) ReadMeshJobOf(PartDocument doc, string studyId)
    {
        // The study id is given explicitly here, so this reads another study's mesh without
        // switching the active one.
        Dictionary<string, string> d = ReadAll(doc.AttributeSets, Key(MeshSet, studyId));
        return d != null && d.ContainsKey("job")
            ? (d["job"], Steps.Rejoin(d.GetValueOrDefault("hash"), d.GetValueOrDefault("shape")), d.GetValueOrDefault("meshLevel")) : (null, null, null);
    }
    public static void WriteMeshJob(PartDocument doc, string job, string hash, string level)
    {
        Dictionary<string, string> d = ReadAll(doc.AttributeSets, K(doc, MeshSet)) ?? new Dictionary<string, string>();
        // The hash is stored split into geometry and shape. When the new hash has no shape part,
        // the old shape key is removed, so a stale shape from an earlier job is never rejoined
        // onto the new geometry.
        d["job"] = job; d["hash"] = Steps.Split(hash).hash; d["meshLevel"] = level;
        string sh = Steps.ShapeFor(hash);
        if (sh != null) d["shape"] = sh; else d.Remove("shape");
        WriteAll(doc.AttributeSets, K(doc, MeshSet), d);
    }
    /// <summary>The mesh that was applied to the CURRENT geometry when the geometry last changed.
    /// Kept per study, so the one shown on open is the one the owner last left.</summary>
    public static (string job, string hash, string level) ReadPrevMesh(PartDocument doc)
    {
        Dictionary<string, string> d = ReadAll(doc.AttributeSets, K(doc, MeshSet));
        return d != null && d.ContainsKey("prevJob")
            ? (d["prevJob"], Steps.Rejoin(d.GetValueOrDefault("prevHash"), d.GetValueOrDefault("prevShape")), d.GetValueOrDefault("prevLevel")) : (null, null, null);
    }
    public static void WritePrevMesh(PartDocument doc, string job, string hash, string level)
    {
        Dictionary<string, string> d = ReadAll(doc.AttributeSets, K(doc, MeshSet)) ?? new Dictionary<string, string>();
        // A null job clears all four prev keys together, so ReadPrevMesh never returns a partial
        // handle.
        if (job == null) { d.Remove("prevJob"); d.Remove("prevHash"); d.Remove("prevShape"); d.Remove("prevLevel"); }
        else
        {
            // Same split as WriteMeshJob, under the prev keys, so a previous shape is never paired
            // with a new geometry.
            d["prevJob"] = job; d["prevHash"] = Steps.Split(hash).hash; d["prevLevel"] = level;
            string sh = Steps.ShapeFor(hash);
            if (sh != null) d["prevShape"] = sh; else d.Remove("prevShape");
        }
        WriteAll(doc.AttributeSets, K(doc, MeshSet), d);
    }

    /// <summary>"This step has been looked at, and what it says is what I meant."</summary>
    public static bool Confirmed(PartDocument doc, string step) =>
        ReadAll(doc.AttributeSets, K(doc, ConfirmSet)) is { } d && d.GetValueOrDefault(step) == "1";
    public static void Confirm(PartDocument doc, string step, bool yes = true)
    {
        Dictionary<string, string> d = ReadAll(doc.AttributeSets, K(doc, ConfirmSet)) ?? new Dictionary<string, string>();
        // A "no" is stored as "0" rather than the key being removed. It reads the same as absent
        // in Confirmed.
        d[step] = yes ? "1" : "0";
        WriteAll(doc.AttributeSets, K(doc, ConfirmSet), d);
    }

    public static JobState ReadLegacyJob(PartDocument doc)
    {
        // The legacy job set uses the bare name with no study suffix, so every study reads the
        // same record.
        Dictionary<string, string> d = ReadAll(doc.AttributeSets, JobSet);
        return d == null ? null : new JobState
        {
            Folder = d.GetValueOrDefault("folder"), Submitted = d.GetValueOrDefault("submitted"),
            GeometryHash = d.GetValueOrDefault("hash"), EstCells = (long)D(d, "estCells", 0), EstMinutes = D(d, "estMinutes", 0),
        };
    }
}

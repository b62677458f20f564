using Calsavel.Panels;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>The shell's whole picture of the current part: the walk, the tree and the boundary
/// colours.</summary>
public sealed class ShellState
{
    public IReadOnlyList<StepRow> Steps { get; init; } = Array.Empty<StepRow>();
    public (int Number, string Title) Next { get; init; }
    public IReadOnlyList<TreeRow> Tree { get; init; } = Array.Empty<TreeRow>();

    /// <summary>Face id → (role name, boundary colour hex).</summary>
    public IReadOnlyDictionary<string, (string Role, string Colour)> Colours { get; init; } =
        new Dictionary<string, (string Role, string Colour)>();

    /// <summary>Boundary colour legend lines: swatch hex (null where the line has no colour) and
    /// text.</summary>
    public IReadOnlyList<(string Hex, string Text)> Key { get; init; } = Array.Empty<(string, string)>();

    public string? Status { get; init; }
    public string? Pick { get; init; }             // prompt of the pending face pick, if any
    public RunState RunState { get; init; }

    /// <summary>Faces of veiled boundaries on an external-box study with a fluid, while boundary
    /// colours are on. Empty everywhere else.</summary>
    public IReadOnlyList<string> Veils { get; init; } = Array.Empty<string>();

    internal static IReadOnlyList<string> VeilFaces(IReadOnlyList<BRow> rows, Study? study)
    {
        // Veils need a study, boundary colours on, and an external box with a fluid. Anything else
        // gives none.
        if (rows == null || study == null || !UserSettings.Load().BoundaryColours) return Array.Empty<string>();
        bool box = study.Type == FlowType.ExternalBox && study.Fluid != null;
        if (!box) return Array.Empty<string>();
        // box is always true here. Distinct drops a face that more than one row lists.
        return rows.Where(r => BoundaryColours.Veiled(r, box) && r.Faces != null)
            .SelectMany(r => r.Faces!.Select(f => f.Id)).Distinct().ToList();
    }

    public static IReadOnlyList<string> VeilsOf(IPartModel part)
    {
        if (part is not StepPartModel sp || part.Studies.Count == 0) return Array.Empty<string>();
        var one = Study.Analyse(sp.Doc);
        return VeilFaces(BoundaryModel.Build(sp.Doc, one, null), one);
    }

    /// <summary>The up axis and where it comes from: the part's own (+Z assumed) when there is no
    /// study, else as the study gives it.</summary>
    public static (string Axis, string Source) UpOf(IPartModel? part)
    {
        // Only an up source of "user" reads as chosen. With no part the answer is +Z, assumed.
        string axis = part?.UpAxis ?? "+Z"; string source = part?.UpSource == "user" ? "chosen" : "assumed";
        if (part is not StepPartModel a || part.Studies.Count == 0) return (axis, source);
        Study study;
        // A failed analysis is logged, and the part's own axis and source are reported instead of
        // throwing.
        try { study = Study.Analyse(a.Doc); }
        catch (Exception e) { Log.Write("up of the study: " + e.Message); return (axis, source); }
        // Until the up axis of a solo part is confirmed, it is reported as unconfirmed.
        if (SoloUpConfirm.Needed(study)) return (study.UpAxis, "unconfirmed");
        return study.UpSource switch
        {
            "ground" => (study.UpAxis, "ground"),
            "chosen" when study.Flow.AirBox && AirBox.Of(study) != null => (study.UpAxis, "air box"),
            "chosen" => (study.UpAxis, "chosen"),
            "inventor" => (study.UpAxis, study.UpAxis == axis ? source : "assumed"),
            _ => (axis, source),
        };
    }

    /// <summary>Sets the up axis; returns why it cannot be set, else null. Where the study's up is
    /// chosen or comes from Inventor, the flow settings are written too, with UpSet on.</summary>
    public static string? ChooseUp(IPartModel? part, string axis)
    {
        if (part == null || string.IsNullOrEmpty(axis)) return "Open a STEP file first.";
        // Only ground and air-box sources block a choice, so an unconfirmed or assumed up can
        // still be set.
        string source = UpOf(part).Source;
        if (source == "ground") return "Up follows the Ground face in this study (up is away from it): change the Ground face in 2 Boundaries to change it.";
        if (source == "air box") return "Up is the air box's own in this study: change it in 1 Geometry › Air box.";
        Study? study = null;
        if (part is StepPartModel sp && part.Studies.Count > 0)
        {
            study = Study.Analyse(sp.Doc);
            int across = study.UpSource is "chosen" or "inventor"
                ? study.WindAxis() : -1;
            // The second character of an axis like "-Y" gives its index in XYZ (Y is 1), so both
            // signs of the wind axis are refused. across stays -1 unless the study's up is chosen
            // or comes from Inventor, and then no axis is refused.
            if (across >= 0 && axis.Length == 2 && "XYZ".IndexOf(axis[1]) == across)
                return $"Up cannot be along the wind (it blows along {axis[1]}): pick another axis.";
        }
        // The part's up is set even when there is no study, but the flow settings are written only
        // for a chosen or Inventor up.
        part.SetUp(axis, "user");
        if (study is not null && study.UpSource is "chosen" or "inventor")
        {
            // The flow write happens inside an edit named "up", which closes when the block ends.
            using var edit = part.Edit("up");
            var settings = study.Flow; settings.Up = axis; settings.UpSet = true;
            Store.WriteFlow(((StepPartModel)part).Doc, settings);
        }
        return null;
    }

    public static ShellState Of(IPartModel part)
    {
        if (part is not StepPartModel sp || part.Studies.Count == 0)
            return new ShellState
            {
                Steps = Enumerable.Range(0, 6).Select(i => new StepRow
                {
                    Number = i + 1, Title = Calsavel.Steps.Titles[i], Label = Calsavel.Steps.Label(i), State = "todo",
                    Missing = new[] { "Say where the fluid is first: choose one of the three answers in 1 Geometry." },
                    Line = $"{i + 1} {Calsavel.Steps.Titles[i]}: · {"Say where the fluid is first: choose one of the three answers in 1 Geometry."}",
                }).ToList(),
                Next = (0, "Next: say where the fluid is (New study)"),
                Tree = new[] { new TreeRow { Key = "new", Label = "▶ New study… · next: say where the fluid is",
                    Icon = "add", Tip = "Say where the fluid is first: choose one of the three answers in 1 Geometry.\nDouble-click to open New study." } },
                Status = (part as StepPartModel)?.Doc.App.StatusBarText is string t ? CadShape.Application.SoloText(t) : null,
                Pick = part?.PendingPick?.Prompt,
            };
        PartDocument doc = sp.Doc;
        Ui.PartOf = () => part;
        List<StepStatus> status = Calsavel.Steps.Evaluate(doc);
        var tree = new StudyTree();
        List<TreeRow> rows = tree.Build(doc);
        var study = Study.Analyse(doc);
        (Dictionary<string, (string Role, string Colour)> colours, List<(string Hex, string Text)> key)
            = UserSettings.Load().BoundaryColours ? Looks(tree.BoundaryRows, study)
                : (new Dictionary<string, (string Role, string Colour)>(), new List<(string Hex, string Text)>());
        return new ShellState
        {
            Veils = VeilFaces(tree.BoundaryRows, study),
            Steps = status.Select((x, i) => new StepRow
            {
                Number = x.Number, Title = x.Title, Label = Calsavel.Steps.Label(i), State = x.State,
                Missing = x.Missing.ToList(), Line = x.Line,
            }).ToList(),
            Next = Calsavel.Steps.Next(status), Tree = rows, Colours = colours, Key = key,
            Status = CadShape.Application.SoloText(doc.App.StatusBarText), Pick = part.PendingPick?.Prompt,
            RunState = SoloWindows.RunStateOf(part),
        };
    }

    public static IReadOnlyDictionary<string, (string Role, string Colour)> ColoursOf(IPartModel part)
    {
        if (part is not StepPartModel sp || part.Studies.Count == 0) return new Dictionary<string, (string, string)>();
        if (!UserSettings.Load().BoundaryColours) return new Dictionary<string, (string, string)>();   // colours switched off
        var study = Study.Analyse(sp.Doc);
        return Looks(BoundaryModel.Build(sp.Doc, study, null), study).Colours;
    }

    /// <summary>Face colours with the text the faces take, and the legend lines, from the boundary
    /// rows.</summary>
    private static (Dictionary<string, (string Role, string Colour)> Colours, List<(string Hex, string Text)> Key)
        Looks(IReadOnlyList<BRow> rows, Study study)
    {
        List<BRow> all = rows.ToList();
        var colours = BoundaryColours.Assign(all);
        var faces = new Dictionary<string, (string Role, string Colour)>();
        // Rows that Assign gave no colour put none of their faces in the map.
        foreach (BRow r in all)
            if (r.Faces != null && colours.TryGetValue(r.Key, out var c))
            {
                // Faces read by their boundary's role; an untagged row counts as a wall.
                string role = r.Tag != null ? RoleName(r.Tag) : "wall";
                // A face listed in several coloured rows takes the role and colour of the last
                // such row.
                foreach (var f in r.Faces) faces[f.Id] = (role, Hex(c));
            }
        bool box = study.Type == FlowType.ExternalBox && study.Fluid != null;
        var key = BoundaryColours.KeyLines(all, colours, box)
            .Select(k => (k.colour == null ? null : Hex(k.colour.Value), k.meaning)).ToList();
        return (faces, key);
    }

    /// <summary>
    /// Lower-case RGB with the alpha dropped, so (255, 128, 0) gives "#ff8000".
    /// </summary>
    private static string Hex(System.Drawing.Color c) => $"#{c.R:x2}{c.G:x2}{c.B:x2}";

    // A heat tag (other than heat_none) reads as a heat source; any other tag by its role.
    private static string RoleName(Roles.Tag t) =>
        t.IsHeat && t.Kind != "heat_none" ? "heat source" : t.Role switch
        {
            Role.Inlet => "inlet", Role.Outlet => "outlet", Role.Wall => "wall",
            Role.SlipSymmetry => "symmetry", Role.OpenFarField => "open", Role.Ground => "ground",
            _ => t.Role.ToString().ToLowerInvariant(),
        };
}

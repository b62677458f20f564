using Calsavel.CadShape;

namespace Calsavel;

/// <summary>
/// Which kind of study a fluid body makes: the flow inside the part, or the air around it (a
/// fluid body that encloses the part, or a block whose hollow is the part). The words and the
/// question 1 Geometry asks about it.
/// </summary>
public static class SoloKind
{
    /// <summary>The bodies of the file itself: not Calsavel's box, not a hollow taken as the part.</summary>
    private static List<SurfaceBody> Own(IEnumerable<SurfaceBody> bodies)
        => bodies.Where(b => !AirBox.IsOurs(b) && !SoloTerms.IsHollow(b)).ToList();

    /// <summary>The one body of the file when it is a block whose hollow is the part; null otherwise.</summary>
    public static SurfaceBody HollowAir(List<SurfaceBody> bodies)
    {
        var own = Own(bodies);
        return own.Count == 1 && SoloHollow.IsHollowBox(own[0]) ? own[0] : null;
    }

    /// <summary>A body drawn as the fluid round the others: it encloses them and, with them,
    /// fills its own box (a housing round its parts does not). Null when there is none.</summary>
    public static SurfaceBody ModelledFluid(List<SurfaceBody> bodies)
    {
        var own = Own(bodies);
        if (own.Count < 2 || Steps.Encloser(own) is not { } enc) return null;
        var r = enc.RangeBox;
        double box = (r.MaxPoint.X - r.MinPoint.X) * (r.MaxPoint.Y - r.MinPoint.Y) * (r.MaxPoint.Z - r.MinPoint.Z);
        double filled = own.Sum(b => b.Info.VolumeMm3) / 1000;   // cm³, as the box
        return box > 0 && filled >= 0.9 * box ? enc : null;
    }

    /// <summary>True when the fluid <paramref name="fluid"/> is the air around the other bodies.</summary>
    public static bool Around(List<SurfaceBody> bodies, SurfaceBody fluid, FlowSettings cur, SurfaceBody curFluid)
    {
        if (cur != null && fluid == curFluid && cur.Type is FlowType.ExternalBox or FlowType.Internal) return cur.Type == FlowType.ExternalBox;
        return fluid == ModelledFluid(bodies) || fluid == HollowAir(bodies) || Study.TypeFor(bodies, fluid, false) == FlowType.ExternalBox;
    }

    /// <summary>The question: is the chosen fluid body inside the part or around it.</summary>
    public static Control Panel(out RadioButton inside, out RadioButton around)
    {
        var p = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false, Margin = new Padding(Ui.Px(18), 0, 0, Ui.Px(4)), Visible = false };
        p.Controls.Add(new Label { Text = "The fluid body is:", AutoSize = true });
        inside = new RadioButton { Text = "the fluid inside the part (a duct, a housing, a pipe)", AutoSize = true };
        around = new RadioButton { Text = "the air around the part (its faces round the part are the part's walls)", AutoSize = true };
        p.Controls.Add(inside);
        p.Controls.Add(around);
        return p;
    }

    private static Label Note(string text) => new()
    {
        Text = text, AutoSize = true, ForeColor = Ui.Note, UseMnemonic = false, Visible = false,
        MaximumSize = new Size(Ui.Px(560), 0), Margin = new Padding(Ui.Px(18), 0, 0, Ui.Px(4)),
    };

    public static Label WhyNote(SurfaceBody air)
        => Note($"'{air.Name}' has a hollow inside it: we take the hollow as the part and '{air.Name}' as the air around it (a study of the flow around a part).");
    public static Label AirAroundAirNote(SurfaceBody air)
        => Note($"'{air.Name}' is already the air around the part (its hollow is the part): a box of Calsavel's round it would put air around air. Choose 'I've modelled the fluid myself' with '{air.Name}' as the fluid.");
    public static Label ModelledFluidNote(SurfaceBody fluid)
        => Note($"'{fluid.Name}' encloses the other bodies and fills its box with them: it looks like the fluid you modelled. With Calsavel's own box it is left out of the study.");

    /// <summary>The switch to the air around the part offered for faces set to slip or open on a
    /// flow inside: only when the fluid could be that air; "" otherwise.</summary>
    public static string SwitchHint(Study s, List<Face> faces)
    {
        if (s?.Fluid == null || faces == null || faces.Count == 0) return "";
        var bodies = Study.Bodies(s.Doc ?? s.Fluid.Parent.Document);
        bool air = s.Fluid == ModelledFluid(bodies) || s.Fluid == HollowAir(bodies) || Steps.Encloser(Own(bodies)) == s.Fluid;
        return air ? $" Or, if '{s.Fluid.Name}' is the air around the part, switch 1 Geometry to 'Air around a part': then {(faces.Count == 1 ? "this face is a side" : "these faces are sides")} of the air." : "";
    }

    /// <summary>Where the fluid is, for the study's first step line.</summary>
    public static string Where(Study s)
        => s.Type == FlowType.ExternalBox ? $"the air around the part is '{s.Fluid.Name}'" : $"the flow inside the part, in '{s.Fluid.Name}'";

    /// <summary>The active study's kind, for its row's tip (" · flow inside the part" …); "" before one is set.</summary>
    public static string TipOf(PartDocument doc)
    {
        try
        {
            return Store.ReadFlow(doc)?.Type switch
            {
                FlowType.Internal => " · flow inside the part",
                FlowType.ExternalBox => " · air around the part (your fluid body)",
                FlowType.ExternalAuto => " · air around the part (Calsavel's box)",
                _ => "",
            };
        }
        catch (Exception ex) { Log.Write("study kind: " + ex.Message); return ""; }
    }
}

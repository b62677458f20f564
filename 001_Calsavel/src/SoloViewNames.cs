namespace Calsavel;

// Pure, UI-free helpers for naming a saved view.
public static class SoloViewNames
{
    // The name `name` to give a new saved view, never one already in `saved` (the names
    // already taken, in order). `viewJson` is the saved camera (only its direction is
    // read); it is used just to describe which way the view looks.
    //
    //   nothing typed         -> name              (the caller names it itself, "View 3")
    //   name is free          -> name              (saved as typed)
    //   name is taken         -> "name · seen from <side>"   e.g. "inlet · seen from −Z"
    //   that one is taken too -> "name (2)", "name (3)", ...
    //
    // Never two views with one name: a second could not be told apart in the list.
    public static string Distinct(string name, string viewJson, IEnumerable<(string Name, string ViewJson)>? saved)
    {
        // A blank name is returned unchanged, so the caller can number it itself.
        if (string.IsNullOrWhiteSpace(name)) return name;
        var all = (saved ?? Enumerable.Empty<(string, string)>()).ToList();
        // Names match after trimming, and case counts: "Inlet" and "inlet" are different names. A
        // null saved name counts as empty.
        bool Taken(string n) => all.Any(s => string.Equals((s.Name ?? "").Trim(), n.Trim(), StringComparison.Ordinal));
        if (!Taken(name)) return name;
        // The side suffix is tried only if no view already holding this name looks the same way; a
        // shared side would not tell them apart, so numbering is used instead.
        string? side = Side(viewJson);
        if (side != null
            && all.Where(s => string.Equals((s.Name ?? "").Trim(), name.Trim(), StringComparison.Ordinal))
                  .All(s => Side(s.ViewJson) != side))
        {
            string withSide = name + " · seen from " + side;
            if (!Taken(withSide)) return withSide;
        }
        // Numbering starts at 2 because the bare name is the first. The loop always ends, since
        // only finitely many names are taken.
        for (int n = 2; ; n++) { string num = $"{name} ({n})"; if (!Taken(num)) return num; }
    }

    // The axis the camera looks along, "+X"/"−Z"/... or null if there is no camera saved,
    // it cannot be read, or the view looks along no axis clearly (no component of the
    // viewing direction reaches 0.75). The direction is built from yaw and pitch around
    // the camera's up vector.
    public static string? Side(string? viewJson)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(viewJson)) return null;
            if (System.Text.Json.Nodes.JsonNode.Parse(viewJson) is not System.Text.Json.Nodes.JsonObject v) return null;
            if (v["camera"] is not System.Text.Json.Nodes.JsonObject c) return null;
            // A missing or non-numeric yaw, pitch or up component throws, and the catch returns
            // null.
            double yaw = (double)c["yaw"]!, pitch = (double)c["pitch"]!;
            var up = c["up"] is System.Text.Json.Nodes.JsonArray ua && ua.Count == 3
                ? new[] { (double)ua[0]!, (double)ua[1]!, (double)ua[2]! }
                : new[] { 0.0, 0.0, 1.0 };
            // The helper axis is picked not to lie along up, so the cross product below is never
            // zero.
            var axis = Math.Abs(up[0]) < 0.9 ? new[] { 1.0, 0, 0 } : new[] { 0.0, 1, 0 };
            var side = Norm(Cross(up, axis));                                                   //   side = up × axis
            var away = Cross(up, side);                                                         //   away = up × side
            var d = new double[3];
            for (int i = 0; i < 3; i++)
                d[i] = side[i] * Math.Cos(pitch) * Math.Cos(yaw) + away[i] * Math.Cos(pitch) * Math.Sin(yaw) + up[i] * Math.Sin(pitch);
            int k = 0;
            // On a tie the lower axis wins (X before Y before Z).
            for (int i = 1; i < 3; i++) if (Math.Abs(d[i]) > Math.Abs(d[k])) k = i;
            // A diagonal view, with components near 0.707, stays under 0.75 and gets null.
            if (Math.Abs(d[k]) < 0.75) return null;
            // The sign is "−" (U+2212), not a hyphen. Distinct compares only Side results with
            // each other, so both sides of the comparison agree.
            return (d[k] > 0 ? "+" : "−") + "XYZ"[k];
        }
        catch { return null; }
    }
    private static double[] Cross(double[] a, double[] b) => new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
    private static double[] Norm(double[] a) { double l = Math.Sqrt(a[0] * a[0] + a[1] * a[1] + a[2] * a[2]); return l > 0 ? new[] { a[0] / l, a[1] / l, a[2] / l } : a; }
}

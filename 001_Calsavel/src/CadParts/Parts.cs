namespace Calsavel.CadParts;

/// <summary>A body of the open part, as the geometry reader reports it.</summary>
public sealed class PartBody
{
    public string Id { get; init; } = "";
    public string? Name { get; init; }
    public double[]? Colour { get; init; }
    public bool Solid { get; init; }
    public bool LeftOut { get; init; }
    public string? Status { get; init; }
    public bool Closed { get; init; }
    public int FaceCount { get; init; }
    public double VolumeMm3 { get; init; }
    public double AreaMm2 { get; init; }
    public double[]? MinMm { get; init; }
    public double[]? MaxMm { get; init; }
    public List<PartNote> Problems { get; init; } = new();
    public bool Visible { get; set; }
    /// <summary>"fill", "airbox" or "hollow" for a body the app made; null for the file's own.</summary>
    public string? Derived { get; init; }
    public int Solids { get; init; }
    public int Voids { get; init; }
    public string? HollowOf { get; init; }
}

/// <summary>A face of the open part.</summary>
public sealed class PartFace
{
    public string Id { get; init; } = "";
    public string Body { get; init; } = "";
    public string? Kind { get; init; }
    public double AreaMm2 { get; init; }
    public double? RadiusMm { get; init; }
    public double[]? MinMm { get; init; }
    public double[]? MaxMm { get; init; }
    public double[]? Normal { get; init; }
    public double[]? CentroidMm { get; init; }
    public string Group { get; init; } = "";
    public List<PartLoop> Loops { get; init; } = new();
    public double[]? AxisOriginMm { get; set; }
    public double[]? AxisDir { get; set; }
    /// <summary>Where a derived face came from: cap_of, wire, wall_of or airbox_side.</summary>
    public Dictionary<string, string>? Origin { get; set; }
    public string? Signature { get; set; }
}

/// <summary>A wire (loop of edges) of a face.</summary>
public sealed class PartLoop
{
    public string Id { get; init; } = "";
    public bool Outer { get; init; }
    public List<string> Edges { get; init; } = new();
}

/// <summary>An edge of a body.</summary>
public sealed class PartEdge
{
    public string Id { get; init; } = "";
    public string Body { get; init; } = "";
    public string? Kind { get; init; }
    public double LengthMm { get; init; }
    public List<string> Faces { get; init; } = new();
    public bool Seam { get; init; }
}

/// <summary>A notice or problem the reader gave, the same shape as GeoNote.</summary>
public sealed class PartNote
{
    public string? Code { get; init; }
    public string Where { get; init; } = "";
    public string Severity { get; init; } = "";
    public string Text { get; init; } = "";
}

/// <summary>A face's role and the values riding along in its tag set.</summary>
public sealed class FaceTag
{
    public string Role { get; init; } = "";
    public Dictionary<string, string> Values { get; init; } = new();
}

/// <summary>A request to pick faces in the view.</summary>
public sealed class PickRequest
{
    public string Prompt { get; init; } = "";
    public string Mode { get; init; } = "face";
    public bool Multi { get; init; }
    public bool PlanarOnly { get; init; }
}

/// <summary>One study of the part, as listed in the part's studies set.</summary>
public sealed class StudyEntry
{
    public string Id { get; init; } = "";
    public string Name { get; init; } = "";
    public string Question { get; init; } = "";
    public string? Folder { get; init; }
}

/// <summary>The answer of the reader's <c>fill</c> op.</summary>
public sealed class FillResult
{
    public bool Ok { get; init; }
    public string Level { get; init; } = "";
    public string Text { get; init; } = "";
    public string? BodyId { get; init; }
}

public sealed class AttributesChangedEventArgs : EventArgs
{
    public string? Label { get; init; }
    public IReadOnlyCollection<(string owner, string set)> Touched { get; init; } = Array.Empty<(string, string)>();
}

/// <summary>A saved setting that could not be placed on the part opened again.</summary>
public sealed class NotPlaced
{
    public string What { get; init; } = "";
    public string Owner { get; init; } = "";
    public string? Set { get; init; }
    public string Name { get; init; } = "";
}

/// <summary>One of the six steps, as the steps band shows it (the same shape as StepStatus).</summary>
public sealed class StepState
{
    public int Number { get; init; }
    public string Title { get; init; } = "";
    public string State { get; set; } = "todo";
    public List<string> Missing { get; init; } = new();
}

/// <summary>Marks a document that a transaction can be opened on.</summary>
public interface _Document { }

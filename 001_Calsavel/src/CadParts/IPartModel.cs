namespace Calsavel;

/// <summary>
/// The open part as the windows see it: its bodies, faces, attribute sets, selection and
/// studies. <see cref="StepPartModel"/> is the one model.
/// </summary>
public interface IPartModel
{
    string Path { get; }
    string DisplayName { get; }
    string PartId { get; }
    string? FileUnit { get; }
    bool IsUs { get; }
    int GeometryVersion { get; }
    string? ProjectId { get; set; }
    bool Dirty { get; set; }
    string UpAxis { get; }
    string UpSource { get; }
    IReadOnlyList<PartBody> Bodies { get; }
    IEnumerable<PartBody> ShownBodies { get; }
    IReadOnlyList<PartNote> Notices { get; }
    IReadOnlyList<PartNote> Problems { get; }
    IReadOnlyList<StudyEntry> Studies { get; }
    string? ActiveStudyId { get; }
    IReadOnlyDictionary<string, FaceTag> Tags { get; }
    IReadOnlyList<string> Selection { get; }
    PickRequest? PendingPick { get; }
    PartBody? Body(string id);
    IReadOnlyList<PartFace> Faces(string bodyId);
    PartFace? Face(string faceId);
    IReadOnlyList<PartEdge> Edges(string bodyId);
    double[] PointOnFace(string faceId);
    IReadOnlyDictionary<string, string>? Attributes(string owner, string setName);
    IReadOnlyDictionary<string, string>? AttributeTypes(string owner, string setName);
    bool HasAttributes(string owner, string setName);
    void SetAttributes(string owner, string setName, IReadOnlyDictionary<string, string>? values, IReadOnlyDictionary<string, string>? types = null);
    IDisposable Edit(string label);
    void SetUp(string axis, string? source = "user");
    void SetVisible(string bodyId, bool visible);
    void SetSelection(IEnumerable<string> faceIds);
    Task<IReadOnlyList<string>> PickAsync(PickRequest request, CancellationToken ct = default);
    void CancelPick();
    Task<FillResult> FillAsync(IReadOnlyList<string> openings, CancellationToken ct = default, IReadOnlyCollection<string>? notCutting = null);
    event EventHandler? SelectionChanged;
}

/// <summary>The 3D view of a part, as the windows drive it; <c>Shell.ViewerHost</c> is the one view.</summary>
public interface IPartView
{
    void ShowResults(RunView? run);
    /// <summary>The air box's outline; <paramref name="sides"/> names what each side is.</summary>
    void ShowAirBox(double[] lo, double[] hi, IReadOnlyDictionary<string, string>? sides = null);
    void HideAirBox();
    void Highlight(IReadOnlyList<string> faceIds);
    void ShowSelection(IReadOnlyList<string> faceIds);
    void ZoomTo(IReadOnlyList<string> faceIds);
    void ZoomToBox(double[] lo, double[] hi);
    void Fit();
    void ShowTagLooks(IReadOnlyDictionary<string, (string Role, string? Colour)> looks);
    void ShowVeils(IReadOnlyList<string> faceIds);
}

/// <summary>A run shown in the part's view: its results (or its mesh) in place of the part.</summary>
public sealed class RunView
{
    public string JobFolder { get; init; } = "";
    public string? Label { get; init; }
    public string? DataDir { get; init; }
    public string? MeshDir { get; init; }
    public string UpAxis { get; init; } = "+Z";
    public bool Us { get; init; }
    public string? Mode { get; init; }
}

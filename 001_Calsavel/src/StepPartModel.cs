using System.Globalization;
using System.Text.Json.Nodes;
using Calsavel.CadShape;
using Calsavel.Checks;
using Calsavel.Geo;
using Calsavel.Rules.Studies;

namespace Calsavel;

/// <summary>
/// An open STEP file <b>as our own model</b>: its bodies and faces as the geometry server
/// reports them, the part attributes held here (tags, groups, studies), and the derived
/// bodies the app makes — <see cref="FillAsync"/>, <see cref="HollowAsync"/> and
/// <see cref="AirBoxAsync"/>.
///
/// <para><b>Studies</b> are saved as part attributes, never on a face — see
/// <see cref="StudiesSet"/> and <see cref="StudyEntry"/>.</para>
///
/// <para><b>Selection</b> travels in both directions: <see cref="SetSelection"/> from a
/// list or from the 3D view, <see cref="PickAsync"/> from the rules composer.</para>
/// </summary>
public sealed class StepPartModel : IPartModel
{
    /// <summary>
    /// The attribute set holding a face's <b>role</b>, with any further values riding along
    /// in the same set.
    /// <para>Tagging a face is never required.</para>
    /// </summary>
    public const string TagSet = "Calsavel";

    /// <summary>The attribute set holding a face's <b>group</b>.</summary>
    public const string GroupSet = "Calsavel.Group";

    /// <summary>
    /// The attribute set holding a part's studies, the active one and the counter that
    /// keeps study ids unique. Kept on the <b>part</b> — owner <c>""</c>.
    /// <para><c>list</c> holds one <c>"\n"</c>-separated record per study,
    /// <c>id "\t" name "\t" question "\t" folder</c>, in the order they are listed;
    /// <c>active</c> the active id; <c>next</c> the next id number.</para>
    /// </summary>
    public const string StudiesSet = "Calsavel.Studies";

    /// <summary>
    /// The <c>"fill"</c> operation's request — the openings it was given — recorded on the
    /// derived body it made.
    /// </summary>
    public const string FillSet = "Solo.Fill";

    private readonly GeoClient geo;
    private readonly GeoPart part;
    private readonly List<PartBody> bodies;
    private readonly object sync = new();
    /// <summary>
    /// Shared by every model in the process, so each opened part gets a GeometryVersion that no
    /// other model has had.
    /// </summary>
    private static int versions;
    private int editDepth;
    private string? editLabel;
    private HashSet<(string owner, string set)> touched = new();
    private List<string> selection = new();
    private TaskCompletionSource<IReadOnlyList<string>>? pickDone;
    private readonly Dictionary<string, List<PartFace>> facesByBody = new();
    private readonly Dictionary<string, PartFace> faceById = new();
    private readonly Dictionary<string, List<string>> groups = new();
    private readonly Dictionary<string, List<PartEdge>> edgesByBody = new();
    private readonly Dictionary<string, double[]> points = new();
    private readonly List<DerivedRecipe> recipes = new();
    private readonly Dictionary<string, double[][]> exact = new();
    private readonly Dictionary<string, JsonObject?> meshFacts = new();
    private readonly Dictionary<(string a, string b), double?> gaps = new();

    private StepPartModel(GeoClient geo, GeoPart part)
    {
        this.geo = geo;
        this.part = part;
        // Incremented atomically, so two parts opened at the same time never get the same version.
        GeometryVersion = Interlocked.Increment(ref versions);
        bodies = part.Bodies.Select(MakeBody).ToList();
        Notices = part.Notices.Select(Note).ToList();
        Problems = part.Problems.Select(Note).ToList();
    }

    /// <summary>The up direction, or one the user chose (<see cref="SetUp"/>).
    /// <c>"assumed"</c> means +Z was taken because nothing said otherwise.</summary>
    public string UpAxis { get; private set; } = "+Z";
    public string UpSource { get; private set; } = "assumed";

    /// <summary>
    /// A body starts visible unless the file left it out.
    /// </summary>
    private static PartBody MakeBody(GeoBody b) => new()
    {
        Id = b.Id, Name = b.Name, Colour = b.Colour, Solid = b.Solid, LeftOut = b.LeftOut,
        Status = b.Status, Closed = b.Closed, FaceCount = b.FaceCount, VolumeMm3 = b.VolumeMm3,
        AreaMm2 = b.AreaMm2, MinMm = b.Box.Min, MaxMm = b.Box.Max,
        Problems = b.Problems.Select(Note).ToList(), Visible = !b.LeftOut,
        Derived = b.Derived, Solids = b.Solids, Voids = b.Voids, HollowOf = b.HollowOf,
    };

    private static PartNote Note(GeoNote n) => new() { Code = n.Code, Where = n.Where, Severity = n.Severity, Text = n.Text };

    /// <summary>Opens <paramref name="path"/> in <paramref name="geo"/> and loads its faces.</summary>
    public static async Task<StepPartModel> OpenAsync(
        GeoClient geo, string path, IProgress<GeoProgress>? progress = null, CancellationToken ct = default)
    {
        // The part is opened first; the model is built from this reply before its faces are asked
        // for.
        var reply = await geo.CallAsync("open", new JsonObject { ["path"] = path }, progress, ct).ConfigureAwait(false);
        var m = new StepPartModel(geo, GeoPart.From(reply));
        var faces = await geo.CallAsync("faces", null, progress, ct).ConfigureAwait(false);
        m.LoadFaces(faces);
        return m;
    }

    /// <summary>
    /// Loads the faces in a server reply, filed under their body and group. Replaces any
    /// face already there with the same id.
    /// </summary>
    private void LoadFaces(JsonObject reply)
    {
        // A reply without a "faces" array loads nothing.
        var faces = reply["faces"] as JsonArray ?? new JsonArray();
        foreach (var f in faces)
        {
            var b = f!["bbox_mm"];
            // A face with no "group" forms its own group, keyed by its own id.
            var face = new PartFace
            {
                Id = (string?)f["id"]!,
                Body = (string?)f["body"]!,
                Kind = (string?)f["kind"]!,
                AreaMm2 = (double)f["area_mm2"]!,
                RadiusMm = (double?)f["radius_mm"],
                MinMm = Box3.Vec(b?["min"]),
                MaxMm = Box3.Vec(b?["max"]),
                Normal = Box3.Vec(f["normal"]),
                CentroidMm = Box3.Vec(f["centroid_mm"]),
                Group = (string?)f["group"] ?? (string?)f["id"],
                Loops = (f["wires"] as JsonArray ?? new JsonArray()).Select(w => new PartLoop
                {
                    Id = (string?)w!["id"]!,
                    Outer = (bool)w["outer"]!,
                    Edges = (w["edges"] as JsonArray ?? new JsonArray()).Select(e => (string?)e!).ToList()!,
                }).ToList(),
            };
            face.AxisOriginMm = Box3.Vec(f["axis_mm"]?["origin"]);
            face.AxisDir = Box3.Vec(f["axis_mm"]?["dir"]);
            // Entries with a null value are left out, and the rest are kept as their JSON text.
            face.Origin = f["origin"] is JsonObject g
                ? g.Where(kv => kv.Value is not null).ToDictionary(kv => kv.Key, kv => kv.Value!.ToString())
                : null;
            face.Signature = (string?)f["signature"];
            // The old entry comes out of its body list and its group first, so a face that is
            // loaded again is never listed twice and does not stay in a group it has left.
            if (faceById.ContainsKey(face.Id))
                RemoveFace(face.Id);
            faceById[face.Id] = face;
            if (!facesByBody.TryGetValue(face.Body, out var list)) facesByBody[face.Body] = list = new();
            list.Add(face);
            if (!groups.TryGetValue(face.Group, out var g2)) groups[face.Group] = g2 = new();
            g2.Add(face.Id);
        }
    }

    private void RemoveFace(string id)
    {
        var f = faceById[id];
        faceById.Remove(id);
        if (facesByBody.TryGetValue(f.Body, out var l)) l.RemoveAll(x => x.Id == id);
        // An emptied group is removed, so GroupOf falls back to the face alone.
        if (groups.TryGetValue(f.Group, out var g)) { g.Remove(id); if (g.Count == 0) groups.Remove(f.Group); }
    }

    /// <summary>The geometry server holding this part.</summary>
    public GeoClient Geo => geo;

    /// <summary>This file's record, in the server's own words.</summary>
    public GeoPart Part => part;

    /// <summary>This file's document, made once something asks for it; it forgets every
    /// body whenever the bodies change.</summary>
    public PartDocument Doc
    {
        get
        {
            if (doc is not null)
                return doc;
            doc = new PartDocument(this);
            // Subscribed once, since the document is made once. On each change it forgets every
            // body held at that moment.
            BodiesChanged += (s, e) =>
            {
                foreach (var b in bodies)
                    doc.Forget(b.Id);
            };
            return doc;
        }
    }
    private PartDocument? doc;

    /// <summary>The set names a face or body holds, sorted.</summary>
    public IEnumerable<string> SetNamesOf(string owner)
    {
        lock (sync)
            return attrs.Keys.Where(k => k.owner == owner).Select(k => k.set)
                .OrderBy(s => s, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// The edges of a body and the faces each one borders, asked of the geometry server at
    /// most once per body.
    /// </summary>
    public IReadOnlyList<PartEdge> Edges(string bodyId)
    {
        // The lock covers only the cache check. The round trip runs outside it, so two callers can
        // both ask, and the last answer stored wins.
        lock (sync)
            if (edgesByBody.TryGetValue(bodyId ?? "", out var have))
                return have;
        if (Body(bodyId) is null)
            throw new ArgumentException($"There is no body \"{bodyId}\" in this part.");
        var r = geo.CallAsync("edges", new JsonObject { ["body"] = bodyId })
            .ConfigureAwait(false).GetAwaiter().GetResult()["edges"] as JsonArray ?? new JsonArray();
        var list = r.Select(e => new PartEdge
        {
            Id = (string?)e!["id"]!, Body = bodyId!, Kind = (string?)e["kind"]!,
            LengthMm = (double)e["length_mm"]!, Faces = (e["faces"] as JsonArray ?? new JsonArray()).Select(x => (string?)x!).ToList(),
            Seam = (bool)e["seam"]!,
        }).ToList();
        lock (sync) edgesByBody[bodyId!] = list;
        return list;
    }

    /// <summary>
    /// Everything the server's <c>plate_measure</c> gives one plate face. Not cached.
    /// </summary>
    public JsonObject? PlateMeasure(string faceId) =>
        // Off the caller's thread: it is a synchronous round trip the caller blocks on.
        Task.Run(() => geo.CallAsync("plate_measure", new JsonObject { ["face"] = faceId }))
            .GetAwaiter().GetResult();

    /// <summary>One point on a face, asked of the geometry server. The points of the
    /// face's whole body are asked in one query and kept.
    /// </summary>
    public double[] PointOnFace(string faceId)
    {
        lock (sync)
            if (points.TryGetValue(faceId ?? "", out var have))
                return have;
        if (Face(faceId) is null)
            throw new ArgumentException($"There is no face \"{faceId}\" in this part.");
        // Batch the faces of this face's body together.
        var body = Face(faceId)!.Body;
        // Only faces of this body that have no point yet are asked for. A face the server gives no
        // point for is not cached, so a later call asks again.
        var ids = Faces(body).Select(f => f.Id).Where(id => !points.ContainsKey(id)).ToList();
        var r = geo.CallAsync("points", new JsonObject { ["ids"] = new JsonArray([.. ids.Select(i => (JsonNode)i)]) })
            .ConfigureAwait(false).GetAwaiter().GetResult();
        lock (sync)
            foreach (var kv in r["points"] as JsonObject ?? new JsonObject())
                if (Box3.Vec(kv.Value) is { } pt) points[kv.Key] = pt;
        // A face the server gave no point for throws, just like a face missing from the reply.
        return points.TryGetValue(faceId!, out var p) ? p
            : throw new GeoProblem("no_point", $"We could not find a point on face {faceId}.");
    }

    /// <summary>
    /// "Fill" the given openings of this part with a solid and remember it as a derived body,
    /// recording the openings on it.
    /// </summary>
    public async Task<FillResult> FillAsync(
        IReadOnlyList<string> openings, CancellationToken ct = default, IReadOnlyCollection<string>? notCutting = null)
    {
        var req = new JsonObject { ["openings"] = new JsonArray([.. openings.Select(o => (JsonNode)o)]) };
        // The file's own bodies that are not to be cut.
        List<string> skip;
        // Only the file's own bodies count. Unknown ids and derived ones are dropped, duplicates
        // removed, and the rest ordered by body number, so the recipe does not depend on the order
        // the caller gave.
        lock (sync)
            skip = [.. (notCutting ?? [])
                .Where(id => bodies.Any(b => b.Id == id && b.Derived is null))
                .Distinct().OrderBy(BodyNumber)];
        // With nothing to skip no "bodies" list is sent, and which bodies to cut is left to the
        // server.
        if (skip.Count > 0)
        {
            // Every other shown solid of the file.
            lock (sync)
                req["bodies"] = new JsonArray([.. bodies
                    .Where(b => b.Derived is null && b.Solid && !b.LeftOut && !skip.Contains(b.Id))
                    .Select(b => (JsonNode)b.Id)]);
        }
        var reply = await geo.CallAsync("fill", req, null, ct).ConfigureAwait(false);
        var v = reply["fill"]!;
        var r = new FillResult { Ok = (bool)v["ok"]!, Level = (string?)v["level"]!, Text = (string?)v["text"]!, BodyId = (string?)v["fluid_body_id"] };
        // On failure, or when no body came back, nothing is added and no event is raised.
        if (!r.Ok || reply["body"] is null)
            return r;
        var body = AddDerived(reply);
        Remember(new DerivedRecipe { Id = body.Id, Kind = "fill", Openings = [.. openings], NotCutting = skip.Count > 0 ? skip : null });
        SetAttributes(body.Id, FillSet, new Dictionary<string, string> { ["openings"] = string.Join(",", openings) });
        BodiesChanged?.Invoke(this, EventArgs.Empty);
        return r;
    }

    /// <summary>
    /// Makes the air box — <c>"airbox_make"</c> — from <paramref name="spec"/> and adopts it as
    /// a derived body, remembering the spec. With <paramref name="bodyId"/> an existing box is
    /// re-made; otherwise <paramref name="asNew"/> asks for a new one.
    /// </summary>
    public async Task<string> AirBoxAsync(
        JsonObject spec, CancellationToken ct = default, string? bodyId = null, bool asNew = false)
    {
        // The spec is cloned because a JsonNode can have only one parent and adding the caller's
        // node to a second tree throws. Up falls back to "+Z" when the spec names none; the
        // model's UpAxis is not used here.
        var req = new JsonObject { ["spec"] = spec.DeepClone(), ["up"] = (string?)spec["up"] ?? "+Z",
            ["wind"] = (string?)spec["wind"] };
        // A body id wins over asNew. With neither, the request says nothing about which box.
        if (bodyId is not null) req["body"] = bodyId;
        else if (asNew) req["new"] = true;
        var reply = await geo.CallAsync("airbox_make", req, null, ct).ConfigureAwait(false);
        var body = AddDerived(reply);
        // The recipe keeps its own clone, so later changes to the caller's spec do not change what
        // is remembered.
        Remember(new DerivedRecipe { Id = body.Id, Kind = "airbox", Spec = (JsonObject)spec.DeepClone() });
        BodiesChanged?.Invoke(this, EventArgs.Empty);
        return body.Id;
    }

    /// <summary>
    /// The "hollow" action, <c>"hollow_make"</c>, on <paramref name="fluidId"/>. Each body it
    /// returns is adopted as a derived body of its own, with its faces. Returns the adopted
    /// bodies' ids, in the order the server gave them.
    /// </summary>
    public async Task<List<string>> HollowAsync(string fluidId, CancellationToken ct = default)
    {
        var reply = await geo.CallAsync("hollow_make", new JsonObject { ["body"] = fluidId }, null, ct).ConfigureAwait(false);
        // The reply carries one face array for all bodies. Each body below takes only the faces
        // whose "body" is its id, cloned because a node can have only one parent.
        var bodyOut = reply["faces"] as JsonArray ?? [];
        var added = new List<string>();
        foreach (var b in reply["bodies"] as JsonArray ?? [])
        {
            var id = (string?)b!["id"]!;
            var faceOut = new JsonArray([.. bodyOut.Where(f => (string?)f!["body"] == id).Select(f => f!.DeepClone())]);
            var body = AddDerived(new JsonObject { ["body"] = b.DeepClone(), ["faces"] = faceOut });
            Remember(new DerivedRecipe { Id = body.Id, Kind = "hollow", Spec = new JsonObject { ["of"] = fluidId } });
            added.Add(body.Id);
        }
        // No event is raised when the server returned no bodies.
        if (added.Count > 0)
            BodiesChanged?.Invoke(this, EventArgs.Empty);
        return added;
    }

    /// <summary>
    /// Recorded recipes in the order of their bodies' numbers (see <see cref="BodyNumber"/>).
    /// </summary>
    public IReadOnlyList<DerivedRecipe> Recipes
    {
        // This returns a sorted copy, so later changes do not reach the caller's list.
        get { lock (sync) return recipes.OrderBy(r => BodyNumber(r.Id)).ToList(); }
    }

    /// <summary>Replaces a recipe with the same id, then adds it — so a re-made body
    /// keeps one recipe, not a trail of stale ones.</summary>
    private void Remember(DerivedRecipe r)
    {
        lock (sync)
        {
            recipes.RemoveAll(x => x.Id == r.Id);
            recipes.Add(r);
        }
    }

    /// <summary>The number inside a body id (<c>b12</c> → 12), <see cref="int.MaxValue"/>
    /// for anything else. Read off the number, not off the string.</summary>
    public static int BodyNumber(string? id) =>
        id is not null && id.StartsWith("b") && int.TryParse(id[1..], NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : int.MaxValue;

    /// <summary>
    /// The project this part's model has been declared a part of; <see langword="null"/>
    /// when none.
    /// </summary>
    public string? ProjectId { get; set; }

    /// <summary>Every set, on every body and face, sorted by owner then set name, each with
    /// copies of its values and types.</summary>
    public List<(string owner, string set, Dictionary<string, string> values, Dictionary<string, string> types)> AllSets()
    {
        lock (sync)
            return attrs.OrderBy(kv => kv.Key.owner, StringComparer.Ordinal).ThenBy(kv => kv.Key.set, StringComparer.Ordinal)
                .Select(kv => (kv.Key.owner, kv.Key.set, new Dictionary<string, string>(kv.Value),
                    attrTypes.TryGetValue(kv.Key, out var t) ? new Dictionary<string, string>(t) : new Dictionary<string, string>()))
                .ToList();
    }

    public event EventHandler? UpChanged;

    /// <summary>Ask geometry a question this surface does not name.</summary>
    public JsonObject Ask(string op, JsonObject? args = null) => geo.CallAsync(op, args).GetAwaiter().GetResult();

    /// <summary>
    /// Exact bounding box from the B-rep, not a tessellated one.
    /// </summary>
    public double[][] ExactBoxMm(string bodyId)
    {
        lock (sync)
            if (exact.TryGetValue(bodyId, out var b))
                return b;
        var r = geo.CallAsync("exact_box", new JsonObject { ["body"] = bodyId })
            .ConfigureAwait(false).GetAwaiter().GetResult();
        var box = new[] { Box3.Vec(r["bbox"]?["min_mm"]), Box3.Vec(r["bbox"]?["max_mm"]) };
        lock (sync) exact[bodyId] = box;
        return box;
    }

    /// <summary>A body's <c>mesh_facts</c>, asked once per body (cached, like <see cref="ExactBoxMm"/>).
    /// <c>null</c> when the server could not answer.</summary>
    public JsonObject? MeshFacts(string bodyId)
    {
        lock (sync)
            if (meshFacts.TryGetValue(bodyId ?? "", out var have))
                return have;
        // Asked off the caller's thread.
        JsonObject? r;
        // A failed call is logged and cached as null, so the server is not asked again for that
        // body until AddDerived re-makes it and drops the entry.
        try
        {
            r = Task.Run(() => geo.CallAsync("mesh_facts", new JsonObject { ["body"] = bodyId }))
                .GetAwaiter().GetResult();
        }
        catch (Exception e)
        {
            Log.Write($"mesh facts: {e.Message}");
            r = null;
        }
        lock (sync)
            meshFacts[bodyId ?? ""] = r;          // a no-answer is kept too
        return r;
    }

    /// <summary>The empty distance between two bodies' boundaries, millimetres (<c>null</c>
    /// when the server gives none). Cached per pair.</summary>
    public double? BodyGapMm(string a, string b)
    {
        (string a, string b) key = string.CompareOrdinal(a, b) <= 0 ? (a, b) : (b, a);
        // The pair was put in ordinal order above, so (a, b) and (b, a) share one cache entry.
        lock (sync)
            if (gaps.TryGetValue(key, out var have))
                return have;
        var reply = geo.CallAsync("body_gaps", new JsonObject { ["bodies"] = new JsonArray(key.a, key.b) })
            .ConfigureAwait(false).GetAwaiter().GetResult();
        // Only the first pair's "mm" is read. If it is missing or not a number the gap is null,
        // and that null is cached too.
        double? gap = (reply["pairs"] as JsonArray)?.FirstOrDefault()?["mm"] is JsonValue v && v.TryGetValue<double>(out var mm) ? mm : null;
        lock (sync) gaps[key] = gap;
        return gap;
    }

    /// <summary>Records a body the server added or re-made, with its faces from the same
    /// reply, and drops what was cached about it.</summary>
    private GeoBody AddDerived(JsonObject r)
    {
        var derived = GeoBody.From(r["body"]);
        lock (sync)
        {
            // Cached facts about this id are dropped first; on a re-make they describe the old
            // shape.
            meshFacts.Remove(derived.Id);
            var existing = bodies.FindIndex(x => x.Id == derived.Id);
            var m = MakeBody(derived);
            if (existing >= 0)
            {
                // Re-made in place — its old faces and edges go.
                foreach (var f in Faces(derived.Id).Select(f => f.Id).ToList()) RemoveFace(f);
                edgesByBody.Remove(derived.Id);
                bodies[existing] = m;
            }
            else
            {
                bodies.Add(m);
            }
            // Points are dropped for every key that starts with the body id and a dot.
            foreach (var k in points.Keys.Where(k => k.StartsWith(derived.Id + ".")).ToList()) points.Remove(k);
        }
        // The faces are cloned because they already have a parent in the reply. A reply without
        // "faces" throws here.
        LoadFaces(new JsonObject { ["faces"] = r["faces"]!.DeepClone() });
        lock (sync)
        {
            exact.Remove(derived.Id);
            // A gap measured against the body as it was is not a fact about the re-made one.
            foreach (var k in gaps.Keys.Where(k => k.a == derived.Id || k.b == derived.Id).ToList())
                gaps.Remove(k);
        }
        return derived;
    }

    /// <summary>
    /// Removes a derived body and its faces and attributes. Bodies of the file itself are
    /// refused. Asks the server, which owns the shape.
    /// </summary>
    public void RemoveDerived(string bodyId)
    {
        PartBody? body;
        lock (sync) body = bodies.FirstOrDefault(x => x.Id == bodyId);
        if (body is not null && body.Derived is null)
            throw new ArgumentException($"Body {bodyId} is a body of the STEP file: Calsavel removes only the bodies it made.");
        var reply = geo.CallAsync("remove_derived", new JsonObject { ["body"] = bodyId })
            .ConfigureAwait(false).GetAwaiter().GetResult();
        // The server's list is refreshed before anything is removed here. It is then compared by
        // Agrees, even when the body was not known locally.
        ServerBodies = (reply["bodies"] as JsonArray ?? new JsonArray()).Select(x => (string?)x!["id"]!).ToList();
        if (body is null) { Agrees(); return; }
        lock (sync)
        {
            // Face ids are copied before removal because Faces returns the live list that
            // RemoveFace changes.
            var faceIds = Faces(bodyId).Select(f => f.Id).ToList();
            foreach (var f in faceIds) RemoveFace(f);
            facesByBody.Remove(bodyId);
            edgesByBody.Remove(bodyId);
            exact.Remove(bodyId);
            foreach (var g in gaps.Keys.Where(k => k.a == bodyId || k.b == bodyId).ToList()) gaps.Remove(g);
            foreach (var k in points.Keys.Where(k => k.StartsWith(bodyId + ".")).ToList()) points.Remove(k);
            // Attributes on the body and on each of its faces go, and every removed set is
            // recorded as touched.
            var owners = new HashSet<string>(faceIds) { bodyId };
            foreach (var k in attrs.Keys.Where(k => owners.Contains(k.owner)).ToList())
            {
                attrs.Remove(k);
                attrTypes.Remove(k);
                touched.Add(k);
            }
            bodies.Remove(body);
            recipes.RemoveAll(x => x.Id == bodyId);
            selection.RemoveAll(s => owners.Contains(s));
        }
        Agrees();
        Dirty = true;
        BodiesChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The bodies the geometry server last reported, in order.
    /// </summary>
    public IReadOnlyList<string>? ServerBodies { get; private set; }

    /// <summary>Whether the server's bodies are the ones we hold; logs when they are not.</summary>
    public bool Agrees()
    {
        List<string> here;
        lock (sync) here = bodies.Select(x => x.Id).ToList();
        // The order matters and ids compare ordinally. With no server list yet, the answer is
        // always false.
        var agree = ServerBodies is not null && here.SequenceEqual(ServerBodies, StringComparer.Ordinal);
        if (!agree) Log.Write($"part: the app's bodies ({string.Join(", ", here)}) and the geometry server's ({string.Join(", ", ServerBodies ?? [])}) disagree");
        return agree;
    }

    public event EventHandler? BodiesChanged;

    public string Path => part.Path;
    public string DisplayName => part.Name;
    public string PartId => part.Sha256;
    public int GeometryVersion { get; }
    /// <summary>The unit the file says it is drawn in, as the server names it.</summary>
    public string? FileUnit => part.Unit;

    /// <summary>Whether the file's unit is one of <see cref="UsUnits"/>.</summary>
    public bool IsUs => UsUnits.Contains(part.Unit ?? "");

    /// <summary>Units that count as US units.</summary>
    private static readonly string[] UsUnits = ["in", "ft", "mil", "yd", "mi"];

    /// <summary>
    /// Tabs and newlines separate study records, so here they become spaces. For example, "a\tb\n"
    /// becomes "a b".
    /// </summary>
    internal static string OneLine(string? n) => (n ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();

    /// <summary>Sets the up direction; the source defaults to the user's word.</summary>
    public void SetUp(string axis, string? source = "user")
    {
        // Only the six signed axes are allowed.
        if (axis is not ("+X" or "-X" or "+Y" or "-Y" or "+Z" or "-Z"))
            throw new ArgumentException("Up is one of +X, -X, +Y, -Y, +Z, -Z.");
        UpAxis = axis;
        UpSource = source ?? "user";
        Dirty = true;
        UpChanged?.Invoke(this, EventArgs.Empty);
    }

    public IReadOnlyList<PartBody> Bodies => bodies;
    /// <summary>Every body the file did not leave out, derived ones included.</summary>
    public IEnumerable<PartBody> ShownBodies => bodies.Where(b => !b.LeftOut);
    public PartBody? Body(string id) => bodies.FirstOrDefault(b => b.Id == id);
    public IReadOnlyList<PartFace> Faces(string bodyId) =>
        facesByBody.TryGetValue(bodyId ?? "", out var l) ? l : [];
    /// <summary>
    /// A null id looks up "" rather than throwing, so it simply finds no face.
    /// </summary>
    public PartFace? Face(string faceId) => faceById.TryGetValue(faceId ?? "", out var f) ? f : null;
    public IReadOnlyList<string> GroupOf(string faceId) =>
        Face(faceId) is not { } f ? [] : groups.TryGetValue(f.Group, out var g) ? g : [faceId];
    public IReadOnlyList<PartNote> Notices { get; }
    /// <inheritdoc cref="IPartModel.Problems"/>
    public IReadOnlyList<PartNote> Problems { get; }

    public void SetVisible(string bodyId, bool visible)
    {
        var b = Body(bodyId);
        // A left-out body can never be shown, and an unchanged value raises nothing.
        if (b is null || b.LeftOut || b.Visible == visible)
            return;
        b.Visible = visible;
        VisibilityChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? VisibilityChanged;

    // ---- part attributes ----
    // `owner` is a body id or a face id of this part, or "" for the part itself.

    private static void CheckOwner(string owner)
    {
        // Only null is refused; "" stands for the part itself.
        if (owner is null)
            throw new ArgumentNullException(nameof(owner));
    }

    private readonly Dictionary<(string owner, string set), Dictionary<string, string>> attrs = new();

    /// <summary>The <b>types</b> those names were declared with — <c>double</c> or <c>int</c>,
    /// one per name that had one. A name with no entry here is a string. Owned by the same
    /// lock as <see cref="attrs"/>.</summary>
    private readonly Dictionary<(string owner, string set), Dictionary<string, string>> attrTypes = new();

    /// <summary>
    /// A copy of every name and value in a set; <c>null</c> when there is no such set.
    /// </summary>
    public IReadOnlyDictionary<string, string>? Attributes(string owner, string setName)
    {
        CheckOwner(owner);
        lock (sync)
            return attrs.TryGetValue((owner, setName), out var v) ? new Dictionary<string, string>(v) : null;
    }

    /// <summary>Whether this part holds a set at all — no copy of its values.</summary>
    public bool HasAttributes(string owner, string setName)
    {
        lock (sync)
            return attrs.ContainsKey((owner, setName));
    }

    public IReadOnlyDictionary<string, string>? AttributeTypes(string owner, string setName)
    {
        CheckOwner(owner);
        lock (sync)
        {
            if (!attrs.TryGetValue((owner, setName), out var values))
                return null;
            attrTypes.TryGetValue((owner, setName), out var t);
            // A name with no recorded type is reported as "string".
            return values.Keys.ToDictionary(k => k, k => t is not null && t.TryGetValue(k, out var x) ? x : "string");
        }
    }

    /// <summary>
    /// Sets — or, with <c>null</c>, <b>removes</b> — every value and type in a set.
    /// <c>types</c> may only say <c>"double"</c> or <c>"int"</c>; <c>string</c> is the absence
    /// of a type.
    /// </summary>
    public void SetAttributes(
        string owner, string setName,
        IReadOnlyDictionary<string, string>? values, IReadOnlyDictionary<string, string>? types = null)
    {
        CheckOwner(owner);
        if (string.IsNullOrEmpty(setName)) throw new ArgumentException("A set needs a name.");
        // A non-empty owner must be a body or face of this part.
        if (owner.Length > 0 && Body(owner) is null && Face(owner) is null)
            throw new ArgumentException($"There is no body or face \"{owner}\" in this part.");
        // Inside an outer edit this passes that edit's label. It only matters when there is no
        // outer edit, because Edit ignores the label when nested.
        using (Edit(editLabel ?? "Set " + setName))
        {
            lock (sync)
            {
                if (values is null)
                {
                    attrs.Remove((owner, setName));
                    attrTypes.Remove((owner, setName));
                }
                else
                {
                    // The values are copied, so later changes to the caller's dictionary do not
                    // reach the part.
                    attrs[(owner, setName)] = new Dictionary<string, string>(values);
                    // Only the names given a type other than string are recorded.
                    var t = (types ?? new Dictionary<string, string>()).Where(kv => values.ContainsKey(kv.Key) && kv.Value != "string").ToDictionary(kv => kv.Key, kv => kv.Value);
                    foreach (var x in t.Values)
                        if (x is not ("double" or "int"))
                            throw new ArgumentException($"An attribute type is string, double or int, not {x}.");
                    if (t.Count > 0) attrTypes[(owner, setName)] = t;
                    else attrTypes.Remove((owner, setName));
                }
                // The set counts as touched even when removing one that was not there.
                touched.Add((owner, setName));
            }
        }
    }

    /// <summary>Owners of one set name, in owner order (stable for the UI).</summary>
    public IEnumerable<string> OwnersOf(string setName)
    {
        lock (sync)
            return attrs.Keys.Where(k => k.set == setName).Select(k => k.owner)
                .OrderBy(o => o, StringComparer.Ordinal).ToList();
    }

    /// <summary>
    /// Groups several mutations so observers see one coalesced signal. Nesting is allowed and
    /// the outermost end is the one that calls out.
    /// </summary>
    public IDisposable Edit(string label)
    {
        // Only the outermost Edit sets the label. A nested one keeps the outer label and only
        // deepens the count.
        lock (sync) if (editDepth++ == 0) editLabel = label;
        return new Scope(this);
    }
    private sealed class Scope(StepPartModel m) : IDisposable
    {
        private bool done;
        /// <summary>
        /// The done flag makes a second Dispose do nothing, so one scope can never lower the edit
        /// depth twice.
        /// </summary>
        public void Dispose() { if (!done) { done = true; m.EndEdit(); } }
    }

    private void EndEdit()
    {
        HashSet<(string owner, string set)>? t = null;
        string? label = null;
        lock (sync)
        {
            // Only the outermost end goes on. The touched set is swapped for a fresh one under the
            // lock, and the events are raised after the lock is released.
            if (--editDepth > 0)
                return;
            if (touched.Count > 0)
            {
                t = touched;
                touched = new();
                label = editLabel;
            }
            editLabel = null;
        }
        // An edit that changed nothing raises nothing and leaves Dirty as it was.
        if (t is null)
            return;
        // Every path that edits attributes leaves the part to be saved.
        Dirty = true;
        AttributesChanged?.Invoke(this, new AttributesChangedEventArgs { Label = label, Touched = t });
        // Tags and groups changing means the viewer repaints.
        if (t.Any(x => x.set is TagSet or GroupSet))
            TagsChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler<AttributesChangedEventArgs>? AttributesChanged;

    /// <summary>Whether the part differs from its last save.</summary>
    public bool Dirty { get; set; }

    /// <summary>The face's tag; <c>null</c> when it has none — tagging is optional.</summary>
    public FaceTag? Tag(string faceId)
    {
        // A face whose set has no "role" has no tag.
        if (Attributes(faceId, TagSet) is not { } a || !a.TryGetValue("role", out var role))
            return null;
        return new FaceTag
        {
            Role = role,
            Values = a.Where(kv => kv.Key != "role" && kv.Key != "schema").ToDictionary(kv => kv.Key, kv => kv.Value),
        };
    }

    // ---- tags ----

    /// <summary>
    /// Tags every face with the same role and values.
    /// </summary>
    public void SetTag(IEnumerable<string> faceIds, FaceTag tag)
    {
        if (tag is null || string.IsNullOrEmpty(tag.Role))
            throw new ArgumentException("A tag needs a role.");
        // Every id is checked before any tag is written, so one unknown id leaves all faces
        // unchanged.
        var ids = faceIds.ToList();
        foreach (var id in ids)
            if (Face(id) is null) throw new ArgumentException($"There is no face \"{id}\" in this part.");
        // One outer edit, so tagging many faces raises AttributesChanged once.
        using (Edit("Set " + tag.Role))
        {
            foreach (var id in ids)
            {
                // Role and schema are always set here. The same keys in tag.Values are ignored.
                var v = new Dictionary<string, string> { ["role"] = tag.Role, ["schema"] = "1" };
                foreach (var kv in tag.Values ?? new Dictionary<string, string>())
                    if (kv.Key != "role" && kv.Key != "schema") v[kv.Key] = kv.Value;
                SetAttributes(id, TagSet, v);
            }
        }
    }

    /// <summary>Removes the tag from each face that has one.</summary>
    public void ClearTag(IEnumerable<string> faceIds)
    {
        // Faces with no tag are skipped, so they are not reported as touched.
        using (Edit("Clear"))
            foreach (var id in faceIds.ToList())
                if (HasAttributes(id, TagSet)) SetAttributes(id, TagSet, null);
    }

    /// <summary>Every tagged face and its tag.</summary>
    public IReadOnlyDictionary<string, FaceTag> Tags =>
        OwnersOf(TagSet).Select(o => (o, Tag(o))).Where(x => x.Item2 is not null)
                        .ToDictionary(x => x.Item1, x => x.Item2!);

    /// <summary>Coalesced: several tag or group changes in one edit are one raise.</summary>
    public event EventHandler? TagsChanged;

    /// <summary>A number as round-trippable invariant text.</summary>
    public static string Num(double v) => v.ToString("R", CultureInfo.InvariantCulture);

    // ---- selection ----

    public IReadOnlyList<string> Selection
    {
        get { lock (sync) return selection.ToList(); }
    }

    /// <summary>Selects the given faces (unknown ids are dropped); raises
    /// <see cref="SelectionChanged"/> only when the selection changes.</summary>
    public void SetSelection(IEnumerable<string> faceIds)
    {
        // Unknown ids are dropped and duplicates keep their first place. A null list clears the
        // selection.
        var ids = faceIds?.Where(id => Face(id) is not null).Distinct().ToList() ?? new List<string>();
        lock (sync)
        {
            // The comparison is ordered, so the same faces in another order count as a change.
            if (ids.SequenceEqual(selection))
                return;
            selection = ids;
        }
        SelectionChanged?.Invoke(this, EventArgs.Empty);
    }

    public event EventHandler? SelectionChanged;

    /// <summary>The pick waiting for an answer, if any.</summary>
    public PickRequest? PendingPick { get; private set; }

    public event EventHandler? PendingPickChanged;

    /// <summary>Asks for faces or bodies to be picked; cancels any pick already waiting.
    /// Completes when <see cref="AnswerPick"/> is called, and is cancelled by
    /// <see cref="CancelPick"/> or <paramref name="ct"/>.</summary>
    public Task<IReadOnlyList<string>> PickAsync(PickRequest request, CancellationToken ct = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Any pick already waiting has its task cancelled first.
        CancelPick();
        // Continuations run asynchronously, so code awaiting the pick does not run inline inside
        // AnswerPick or CancelPick on the caller's thread.
        var tcs = new TaskCompletionSource<IReadOnlyList<string>>(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (sync)
        {
            pickDone = tcs;
            PendingPick = request;
        }
        if (ct.CanBeCanceled)
            ct.Register(() =>
            {
                // The token cancels only if this pick is still the one waiting, so a token from an
                // earlier pick can never cancel a later one.
                if (pickDone == tcs)
                    CancelPick();
            });
        PendingPickChanged?.Invoke(this, EventArgs.Empty);
        return tcs.Task;
    }

    /// <summary>Answers the waiting pick with the ids that fit its request.</summary>
    public void AnswerPick(IReadOnlyList<string> ids)
    {
        PickRequest? req;
        TaskCompletionSource<IReadOnlyList<string>>? done;
        lock (sync)
        {
            done = pickDone;
            req = PendingPick;
            pickDone = null;
            PendingPick = null;
        }
        if (done is null)
            return;
        var picked = (ids ?? [])
            .Where(id => req!.Mode == "body" ? Body(id) is not null : Face(id) is not null)
            .Where(id => !req!.PlanarOnly || Face(id)?.Kind == "plane")
            .Distinct().ToList();
        // A single pick keeps only the first id that fits.
        if (!req!.Multi && picked.Count > 1)
            picked = picked.Take(1).ToList();
        PendingPickChanged?.Invoke(this, EventArgs.Empty);
        done.TrySetResult(picked);
    }

    public void CancelPick()
    {
        TaskCompletionSource<IReadOnlyList<string>>? done;
        lock (sync)
        {
            done = pickDone;
            pickDone = null;
            PendingPick = null;
        }
        if (done is null)
            return;
        PendingPickChanged?.Invoke(this, EventArgs.Empty);
        done.TrySetCanceled();
    }

    // ---- studies ----

    /// <summary>The part's studies, in their listed order.</summary>
    public IReadOnlyList<StudyEntry> Studies
    {
        get
        {
            var list = new List<StudyEntry>();
            // Missing fields fall back: the name to the id, the question to "", and an empty
            // folder to null. For example, "s3\tWind" gives id s3, name Wind, question "" and
            // folder null.
            if (Attributes("", StudiesSet) is { } a && a.TryGetValue("list", out var text))
                foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    var f = line.Split('\t');
                    list.Add(new StudyEntry
                    {
                        Id = f[0], Name = f.Length > 1 ? f[1] : f[0], Question = f.Length > 2 ? f[2] : "",
                        Folder = f.Length > 3 && f[3].Length > 0 ? f[3] : null,
                    });
                }
            return list;
        }
    }

    /// <summary>The active study's id: the saved one if it still exists, else the first;
    /// <c>null</c> when there are no studies.</summary>
    public string? ActiveStudyId
    {
        get
        {
            var a = Attributes("", StudiesSet);
            var list = Studies;
            if (list.Count == 0)
                return null;
            // When the saved active id is no longer listed, the first study is active.
            return a is not null && a.TryGetValue("active", out var id) && list.Any(x => x.Id == id) ? id : list[0].Id;
        }
    }

    /// <summary>The next study number: never below the saved counter, always above every listed id.</summary>
    private int Next()
    {
        var a = Attributes("", StudiesSet);
        var stored = a is not null && a.TryGetValue("next", out var s) && int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var n) ? n : 0;
        // Ids not of the form "s" plus a number count as 0. For example, with ids s2 and s7 and a
        // saved next of "5", the result is max(5, 8) = 8.
        var highest = Studies.Select(x => x.Id.StartsWith("s") && int.TryParse(x.Id[1..], out var k) ? k : 0).DefaultIfEmpty(0).Max();
        return Math.Max(stored, highest + 1);
    }

    private void Save(List<StudyEntry> list, string? active, int next)
    {
        var v = new Dictionary<string, string>
        {
            ["list"] = string.Join("\n", list.Select(x => $"{x.Id}\t{OneLine(x.Name)}\t{x.Question}" + (x.Folder is not null ? "\t" + x.Folder : ""))),
            ["active"] = active!,
        };
        // A counter of zero or less is not stored.
        if (next > 0)
            v["next"] = next.ToString(CultureInfo.InvariantCulture);
        SetAttributes("", StudiesSet, v, new Dictionary<string, string> { ["next"] = "int" });
    }

    /// <summary>Adds a study and makes it the active one.</summary>
    public StudyEntry AddStudy(string name, string? question = null)
    {
        var list = Studies.ToList();
        // The number is taken before the study is added, and the counter saved is one past it.
        var n = Next();
        var study = new StudyEntry
        {
            Id = "s" + n, Name = string.IsNullOrWhiteSpace(name) ? $"Study {n}" : name.Trim(), Question = question ?? "",
        };
        list.Add(study);
        using (Edit("New study"))
            Save(list, study.Id, n + 1);
        return study;
    }

    public void RenameStudy(string id, string name)
    {
        var list = Studies.ToList();
        var i = list.FindIndex(x => x.Id == id);
        // An unknown id or a blank name leaves everything as it was.
        if (i < 0 || string.IsNullOrWhiteSpace(name))
            return;
        list[i] = new StudyEntry { Id = id, Name = name.Trim(), Question = list[i].Question, Folder = list[i].Folder };
        using (Edit("Rename study"))
            Save(list, ActiveStudyId, Next());
    }

    /// <summary>Deletes a study; the set goes with the last one.</summary>
    public void DeleteStudy(string id)
    {
        var list = Studies.ToList();
        if (list.RemoveAll(x => x.Id == id) == 0)
            return;
        // With the last study gone the whole set goes, counter included, so the next new study
        // starts again at s1.
        if (list.Count == 0)
        {
            using (Edit("Delete study"))
                SetAttributes("", StudiesSet, null);
            return;
        }
        // Deleting the active study makes the first remaining one active. ActiveStudyId still
        // reads the saved list here.
        var active = ActiveStudyId == id ? list[0].Id : ActiveStudyId;
        using (Edit("Delete study"))
            Save(list, active, Next());
    }

    public void MakeActive(string id)
    {
        var list = Studies.ToList();
        // An unknown id, or the study already active, changes nothing and raises nothing.
        if (list.All(x => x.Id != id) || ActiveStudyId == id)
            return;
        using (Edit("Make study active"))
            Save(list, id, Next());
    }
}

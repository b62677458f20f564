/*
 * Provides attribute sets, the part document and its component definition over an IPartModel.
 * Attributes live in the part model as per-owner, per-set maps of name to string, with a parallel
 * map of type names. Each AttributeSet rereads these maps on every access and writes by passing
 * whole rebuilt maps to SetAttributes. PartDocument caches SurfaceBody and Face wrappers by id, so
 * repeated lookups return the same object until Forget drops a body's entries. It also packs
 * string ids into integer transient keys.
 */
using Calsavel.CadParts;
using System.Text.Json.Nodes;

namespace Calsavel.CadShape;

public sealed class AttributeSet : System.Collections.Generic.IEnumerable<Attribute>
{
    private readonly IPartModel part;
    private readonly string owner;
    public string Name { get; }

    internal AttributeSet(IPartModel part, string owner, string name) => (this.part, this.owner, Name) = (part, owner, name);

    /// <summary>
    /// The values are reread from the part each time. A null result means the set no longer exists,
    /// so any use after Delete throws.
    /// </summary>
    private System.Collections.Generic.IReadOnlyDictionary<string, string> Values
        => part.Attributes(owner, Name) ?? throw new NotInStepPart("AttributeSet \"" + Name + "\"", "it was deleted");
    /// <summary>
    /// A missing type map counts as empty, so every attribute then falls back to "string".
    /// </summary>
    private System.Collections.Generic.IReadOnlyDictionary<string, string> Types
        => part.AttributeTypes(owner, Name) ?? new System.Collections.Generic.Dictionary<string, string>();

    public Indexed<string, bool> NameIsUsed => new(n => Values.ContainsKey(n));
    public int Count => Values.Count;

    /// <summary>
    /// An unknown name throws ArgumentException, and an attribute with no recorded type is typed
    /// "string".
    /// </summary>
    public Attribute this[string name]
        => !Values.TryGetValue(name, out string? v)
            ? throw new ArgumentException($"The attribute set \"{Name}\" has no \"{name}\".")
            : new Attribute(this, name, v, Types.GetValueOrDefault(name, "string"));

    public Attribute Add(string name, ValueTypeEnum type, object? value)
    {
        // Both maps are copied, the new entry is added, and the whole set is written back. The
        // attribute is then reread through the indexer, so the caller gets the stored string form.
        // Doubles use round-trip invariant formatting, so 0.1 is stored as "0.1". Integers go
        // through Convert.ToInt32, so 2.5 becomes 2 and 3.5 becomes 4. A failed conversion throws
        // before anything is written.
        var v = Values.ToDictionary(kv => kv.Key, kv => kv.Value);
        var t = Types.ToDictionary(kv => kv.Key, kv => kv.Value);
        if (v.ContainsKey(name)) throw new ArgumentException($"The attribute set \"{Name}\" has \"{name}\" already.");
        (v[name], t[name]) = type switch
        {
            ValueTypeEnum.kDoubleType => (Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture).ToString("R", System.Globalization.CultureInfo.InvariantCulture), "double"),
            ValueTypeEnum.kIntegerType => (Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture), "int"),
            _ => (Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture), "string"),
        };
        part.SetAttributes(owner, Name, v, t);
        return this[name];
    }

    internal void Replace(string name, ValueTypeEnum type, object? value)
    {
        // Replace creates or overwrites the value whatever its prior state, then writes the type
        // map back exactly as it was read.
        var v = Values.ToDictionary(kv => kv.Key, kv => kv.Value);
        var t = Types.ToDictionary(kv => kv.Key, kv => kv.Value);
        v[name] = type == ValueTypeEnum.kDoubleType
            ? Convert.ToDouble(value, System.Globalization.CultureInfo.InvariantCulture).ToString("R", System.Globalization.CultureInfo.InvariantCulture)
            : type == ValueTypeEnum.kIntegerType ? Convert.ToInt32(value, System.Globalization.CultureInfo.InvariantCulture).ToString(System.Globalization.CultureInfo.InvariantCulture)
            : Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture)!;
        part.SetAttributes(owner, Name, v, t);
    }

    internal void Remove(string name)
    {
        // Only the value entry is dropped; the type map is passed back as read.
        var v = Values.Where(kv => kv.Key != name).ToDictionary(kv => kv.Key, kv => kv.Value);
        part.SetAttributes(owner, Name, v, Types);
    }

    /// <summary>Removes this set.</summary>
    public void Delete() => part.SetAttributes(owner, Name, null, null);

    public System.Collections.Generic.IEnumerator<Attribute> GetEnumerator()
    {
        // The attributes are copied into a list, so later writes do not change an enumeration in
        // progress.
        var t = Types;
        return Values.Select(kv => new Attribute(this, kv.Key, kv.Value, t.GetValueOrDefault(kv.Key, "string"))).ToList().GetEnumerator();
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class AttributeSets : System.Collections.Generic.IEnumerable<AttributeSet>
{
    private readonly IPartModel part;
    private readonly string owner;
    private readonly bool readOnly;
    /// <summary>
    /// A read-only collection hides every set and refuses Add; edges build theirs this way.
    /// </summary>
    internal AttributeSets(IPartModel part, string owner, bool readOnly = false) => (this.part, this.owner, this.readOnly) = (part, owner, readOnly);

    /// <summary>
    /// When read-only this is always false, so the indexer always throws.
    /// </summary>
    public Indexed<string, bool> NameIsUsed => new(n => !readOnly && part.HasAttributes(owner, n));
    public AttributeSet this[string name] => NameIsUsed[name] ? new AttributeSet(part, owner, name) : throw new ArgumentException($"\"{owner}\" has no attribute set \"{name}\".");

    public AttributeSet Add(string name)
    {
        if (readOnly) throw new NotInStepPart("Edge.AttributeSets.Add", "a STEP part keeps no tags on edges (openings are faces)");
        // An existing set name throws. A new set starts with an empty value map and no type map.
        if (part.HasAttributes(owner, name)) throw new ArgumentException($"\"{owner}\" has an attribute set \"{name}\" already.");
        part.SetAttributes(owner, name, new System.Collections.Generic.Dictionary<string, string>(), null);
        return new AttributeSet(part, owner, name);
    }

    /// <summary>
    /// Counting enumerates the whole collection, so it throws for a writable collection whose part
    /// is not a StepPartModel.
    /// </summary>
    public int Count => this.Count();

    public System.Collections.Generic.IEnumerator<AttributeSet> GetEnumerator() =>
        (readOnly ? Enumerable.Empty<string>() : SetNamesOf(part, owner)).Select(n => new AttributeSet(part, owner, n)).ToList().GetEnumerator();
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    private static System.Collections.Generic.IEnumerable<string> SetNamesOf(IPartModel part, string owner)
        => part is StepPartModel s ? s.SetNamesOf(owner) : throw new NotInStepPart("AttributeSets enumeration", null);
}

public sealed class PartDocument : _Document
{
    public IPartModel Part { get; }
    /// <summary>
    /// The component definition is built here with this document, so it exists from construction
    /// on.
    /// </summary>
    public PartDocument(IPartModel part) { Part = part; ComponentDefinition = new(this); }
    public PartComponentDefinition ComponentDefinition { get; }
    private readonly System.Collections.Generic.Dictionary<string, SurfaceBody> bodies = new();
    private readonly System.Collections.Generic.Dictionary<string, Face> faces = new();

    /// <summary>
    /// These are the document's own attribute sets, and they are writable.
    /// </summary>
    public AttributeSets AttributeSets => new(Part, "", false);

    public string FullFileName => Part.Path;
    public string FullDocumentName => Part.Path;
    /// <inheritdoc/>
    public void Save() => Part.Dirty = false;

    public string DisplayName => Part.DisplayName;

    /// <summary>
    /// ProjectId is preferred, with PartId as the fallback when it is null.
    /// </summary>
    public string InternalName => Part.ProjectId ?? Part.PartId;

    public bool Dirty { get => Part.Dirty; set => Part.Dirty = value; }
    public object Parent => App;

    public DisplaySettings DisplaySettings => new(Part);
    public object ActiveMaterial => new Unanswerable("PartDocument.ActiveMaterial");
    public object SelectSet => new Unanswerable("PartDocument.SelectSet");
    public void Activate() { }

    public object GraphicsDataSetsCollection => new Unanswerable("PartDocument.GraphicsDataSetsCollection");
    public HighlightSet CreateHighlightSet() => new(this);

    /// <summary>
    /// The Application is created on first use and then reused.
    /// </summary>
    public Application App => app ??= new(this);
    private Application? app;

    internal Face FaceById(string id) => FaceOf(id);
    internal SurfaceBody BodyById(string id) => BodyOf(id);

    internal SurfaceBody BodyOf(string id)
        => bodies.TryGetValue(id, out SurfaceBody? b) ? b : bodies[id] = new(this, Part.Body(id) ?? throw new ArgumentException("no body " + id));
    internal Face FaceOf(string id)
        => faces.TryGetValue(id, out Face? f) ? f : faces[id] = new(this, Part.Face(id) ?? throw new ArgumentException("no face " + id));

    internal void Forget(string bodyId)
    {
        bodies.Remove(bodyId);
        // Matching on the id plus a dot removes "b3.f1" but not "b30.f1" when forgetting "b3". The
        // keys are copied to a list first because removing while iterating the dictionary's keys
        // would throw.
        foreach (string k in faces.Keys.Where(k => k.StartsWith(bodyId + ".")).ToList()) faces.Remove(k);
    }

    internal static int KeyOf(string id, bool edge)
    {
        // Each id must have two dot-separated parts, each a single character followed by an
        // integer, so "b3.f17" gives b=3 and i=17. These pack as 3<<20 | 17 = 3145745, and an edge
        // adds 1<<30 to give 1076887569. The limits keep b<<20|i inside 30 bits, so the edge bit
        // never overlaps it. A malformed id throws from Split indexing or int.Parse.
        string[] p = id.Split('.');
        int b = int.Parse(p[0][1..], System.Globalization.CultureInfo.InvariantCulture), i = int.Parse(p[1][1..], System.Globalization.CultureInfo.InvariantCulture);
        if (b >= 1024 || i >= 1048576) throw new NotInStepPart("TransientKey", id + " is beyond the key's range");
        return (edge ? 1 << 30 : 0) | b << 20 | i;
    }
}

public sealed class DisplaySettings
{
    private readonly IPartModel part;
    internal DisplaySettings(IPartModel part) => this.part = part;
    public GroundPlaneSettings GroundPlaneSettings => new(part);
}
public sealed class GroundPlaneSettings
{
    private readonly IPartModel part;
    internal GroundPlaneSettings(IPartModel part) => this.part = part;
    public UnitVector UpDirection
    {
        get
        {
            string a = part.UpAxis;         // "+Z" or "-Y"
            // The first character gives the sign (only '-' is negative) and the second gives the
            // axis, so "-Y" yields (0,-1,0).
            double s = a[0] == '-' ? -1 : 1;
            return new(new double[] { a[1] == 'X' ? s : 0, a[1] == 'Y' ? s : 0, a[1] == 'Z' ? s : 0 });
        }
    }
}

public sealed class PartComponentDefinition
{
    internal PartComponentDefinition(PartDocument doc) => Document = doc;
    public PartDocument Document { get; }
    /// <summary>
    /// Only shown bodies are listed, and they come through the document's body cache.
    /// </summary>
    public Items<SurfaceBody> SurfaceBodies => new(Document.Part.ShownBodies.Select(b => Document.BodyOf(b.Id)));
    /// <summary>
    /// Left-out bodies appear here as their bare id strings.
    /// </summary>
    public Items<object> WorkSurfaces => new(Document.Part.Bodies.Where(b => b.LeftOut).Select(b => (object)b.Id));
    public Items<WorkPlane> WorkPlanes => new(System.Array.Empty<WorkPlane>());
    public Items<WorkAxis> WorkAxes => new(System.Array.Empty<WorkAxis>());
    public Items<WorkPoint> WorkPoints => new(System.Array.Empty<WorkPoint>());
    public Box RangeBox
    {
        get
        {
            var bs = Document.Part.ShownBodies.ToList();
            if (bs.Count == 0) throw new NotInStepPart("PartComponentDefinition.RangeBox", "the part has no body");
            // The box takes the minimum of mins and the maximum of maxes on each axis over all
            // shown bodies. For example, bodies spanning x 0..5 and x -2..3 give x -2..5.
            return new(System.Linq.Enumerable.Range(0, 3).Select(i => bs.Min(b => b.MinMm[i])).ToArray(),
                       System.Linq.Enumerable.Range(0, 3).Select(i => bs.Max(b => b.MaxMm[i])).ToArray());
        }
    }
    public int ModelGeometryVersion => Document.Part.GeometryVersion;
    public object Material => new Unanswerable("PartComponentDefinition.Material");
    public object ClientGraphicsCollection => new Unanswerable("PartComponentDefinition.ClientGraphicsCollection");
    public object Parameters => new Unanswerable("PartComponentDefinition.Parameters");
}

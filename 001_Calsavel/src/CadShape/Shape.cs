using System.Collections;
using System.Dynamic;

namespace Calsavel.CadShape;

/// A member that only exists against Inventor says so, and by name, rather
/// than returning nothing.
public sealed class NotInStepPart : Exception
{
    public string Member { get; }
    public NotInStepPart(string member, string? why = null)
        : base(member + " has no answer for a STEP part" +
               (why is null ? "." : ": " + why))
    {
        Member = member;
    }
}

/// Internal units are centimetres; the part data speaks millimetres. Every
/// number crossing this line says which way it is going, because the two
/// readings differ by a factor of exactly 10 and nothing fails when the wrong
/// one is used -- it is only wrong.
public static class CadUnits
{
    /// <summary>
    /// mm to cm is ×0.1. Areas scale by its square and volumes by its cube: 25 mm → 2.5 cm, 100 mm²
    /// → 1 cm², 1000 mm³ → 1 cm³.
    /// </summary>
    public const double CmPerMm = 0.1;
    public static double Cm(double mm) => mm * CmPerMm;
    public static double Cm2(double mm2) => mm2 * CmPerMm * CmPerMm;
    public static double Cm3(double mm3) => mm3 * CmPerMm * CmPerMm * CmPerMm;
    /// <summary>
    /// A null array gives a null point. Otherwise it needs at least three entries, in X, Y, Z
    /// order.
    /// </summary>
    public static Point? P(double[] mm) => mm is null ? null : new Point(Cm(mm[0]), Cm(mm[1]), Cm(mm[2]));
}

/// A contract member with no honest answer for a STEP part. Any use of it
/// throws rather than returning a confident null.
public sealed class Unanswerable : DynamicObject
{
    private readonly string name;
    public Unanswerable(string name) => this.name = name;
    /// <summary>
    /// Each override throws before returning. The out value is set only because the signature
    /// requires it, so no dynamic use ever yields a value.
    /// </summary>
    public override bool TryGetMember(GetMemberBinder b, out object? r) { r = null; throw new NotInStepPart(name + "." + b.Name); }
    public override bool TrySetMember(SetMemberBinder b, object? v) { throw new NotInStepPart(name + "." + b.Name); }
    public override bool TryInvokeMember(InvokeMemberBinder b, object?[]? a, out object? r) { r = null; throw new NotInStepPart(name + "." + b.Name + "()"); }
    public override bool TryGetIndex(GetIndexBinder b, object?[]? i, out object? r) { r = null; throw new NotInStepPart(name + "[]"); }
    public override bool TryConvert(ConvertBinder b, out object? r) { r = null; throw new NotInStepPart(name); }
}

/// Plain classes with public fields.
public sealed class Point      { public double X, Y, Z; public Point(double x, double y, double z) => (X, Y, Z) = (x, y, z); }
/// <summary>
/// Components are taken as given and are not passed through CadUnits: a direction has no length
/// unit.
/// </summary>
public sealed class UnitVector { public double X, Y, Z; public UnitVector(double[] v) => (X, Y, Z) = (v[0], v[1], v[2]); }
public sealed class Box
{
    public Point? MinPoint { get; }
    public Point? MaxPoint { get; }
    /// <summary>
    /// Corners arrive in mm and are stored in cm. A null corner stays null.
    /// </summary>
    public Box(double[] minMm, double[] maxMm) { MinPoint = CadUnits.P(minMm); MaxPoint = CadUnits.P(maxMm); }
}

/// Indexable without holding the elements: `Nodes[id]` resolves a value on
/// demand rather than holding one.
public sealed class Indexed<TK, TV>
{
    private readonly Func<TK, TV> get;
    public Indexed(Func<TK, TV> get) => this.get = get;
    /// <summary>
    /// The function runs on every access; nothing is cached.
    /// </summary>
    public TV this[TK k] => get(k);
}

/// A list of items with a Count and one-based access.
public class Items<T> : IEnumerable<T>
{
    protected readonly IReadOnlyList<T> list;
    /// <summary>
    /// A snapshot taken at construction; later changes to the source are not seen.
    /// </summary>
    public Items(IEnumerable<T> items) => list = items.ToList();
    public int Count => list.Count;
    /// <summary>
    /// Index 1 is the first item. 0, or Count + 1, is out of range and throws.
    /// </summary>
    public T this[int oneBased] => list[oneBased - 1];
    public IEnumerator<T> GetEnumerator() => list.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

/// A named value: double, int, or anything else read as a string.
public sealed class Attribute
{
    private readonly AttributeSet set;
    private object? value;
    public string Name { get; }
    public ValueTypeEnum ValueType { get; }

    /// Values come back as JSON text and the declared type says how to read
    /// them; parsing once here is what lets .Value below stay the boxed union
    /// the contract promises instead of a string someone must tag-test.
    internal Attribute(AttributeSet set, string name, string text, string type)
    {
        this.set = set; Name = name;
        (ValueType, value) = type switch
        {
            "double" => (ValueTypeEnum.kDoubleType,  (object)double.Parse(text, System.Globalization.NumberStyles.Float,   System.Globalization.CultureInfo.InvariantCulture)),
            "int"    => (ValueTypeEnum.kIntegerType, (object)int.Parse   (text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture)),
            _        => (ValueTypeEnum.kStringType,  (object)text),
        };
    }

    public object? Value
    {
        get => value;
        // The set is updated first; if Replace throws, the local value stays as it was. The
        // declared ValueType is passed on unchanged.
        set { this.set.Replace(Name, ValueType, value); this.value = value; }
    }

    /// <summary>
    /// Removes the entry from the set only; this object still holds its last value.
    /// </summary>
    public void Delete() => set.Remove(Name);
}

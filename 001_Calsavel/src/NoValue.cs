using System.Text.Json;

namespace Calsavel;

/// <summary>The Results page's no-value handling: a missing value is an honest nothing —
/// a blank mark, and a note with the reason.</summary>
internal static class NoValue
{
    /// <summary>
    /// The mark is an en dash, not a hyphen.
    /// </summary>
    public const string Mark = "–", Why = "not available for this run";

    public static bool Obj(JsonElement parent, string key, out JsonElement v)
    {
        // On false, v may still hold the property with the wrong kind. Callers go by the return
        // value.
        v = default;
        return parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(key, out v)
               && v.ValueKind == JsonValueKind.Object;
    }

    public static bool Arr(JsonElement parent, string key, out JsonElement v)
    {
        v = default;
        return parent.ValueKind == JsonValueKind.Object && parent.TryGetProperty(key, out v)
               && v.ValueKind == JsonValueKind.Array;
    }

    /// <summary>A reported number, or nothing: absent, nonsense, NaN or infinite all read the
    /// same as the value not being there.</summary>
    public static double? Num(JsonElement e, string key)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v) ? Num(v) : null;

    /// <summary>
    /// A non-number, a number that does not read as a double, NaN and infinity all give null.
    /// </summary>
    public static double? Num(JsonElement v)
        => v.ValueKind == JsonValueKind.Number && v.TryGetDouble(out double d)
           && !double.IsNaN(d) && !double.IsInfinity(d) ? d : (double?)null;

    /// <summary>
    /// Only a JSON string counts. A number or null under the key gives null.
    /// </summary>
    public static string Str(JsonElement e, string key)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(key, out var v)
           && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>A number shows through f, nothing shows as the blank mark.</summary>
    public static string Show(double? v, Func<double, string> f) => v is double d ? f(d) : Mark;

    /// <summary>A known value keeps its own note, a missing one says why there is nothing.</summary>
    public static string Note(double? v, string note) => v is double ? note : Why;
}

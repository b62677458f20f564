using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>4 Mesh's level, kept between page builds: the level, the edge-rounding ask and
/// the per-model refine asks the user chose for a document.</summary>
public static class SoloMeshChoice
{
    private static readonly ConditionalWeakTable<PartDocument, Choice>
        open = new ConditionalWeakTable<PartDocument, Choice>();

    public sealed class Choice
    {
        public string Level;                                       // the level the user chose
        public bool? Rounded;                                      // edge-rounding asked, or null
        public System.Collections.Generic.IDictionary<SurfaceBody, int> Refine;  // per-model asks, or null
        /// <summary>
        /// The refine part is only the values in the dictionary's order. The bodies are not in the
        /// key, so two asks with the same values in the same order compare equal.
        /// </summary>
        internal string Key => $"{Level}|{Rounded}|" +
            (Refine == null ? "" : string.Join(",", Refine.Select(kv => kv.Value)));
    }

    /// <summary>Record the page's choice and report whether it differs from the one held
    /// before (or, the first time, from the study's saved level). A null document or level
    /// records nothing.</summary>
    public static bool Set(PartDocument doc, string level, bool? rounded,
                           System.Collections.Generic.IDictionary<SurfaceBody, int> refine)
    {
        if (doc == null || level == null) return false;
        var key = new Choice { Level = level, Rounded = rounded,
            Refine = refine == null ? null : new System.Collections.Generic.Dictionary<SurfaceBody, int>(refine) };
        string prev;
        if (open.TryGetValue(doc, out Choice old)) prev = old.Key;
        else
        {
            string saved = SoloMemory.Level(doc);
            bool savedRounded = false;
            // An unreadable saved rounding reads as not rounded.
            try { savedRounded = Store.ReadRounded(doc, saved); } catch { }
            // On first use the refine part is empty, so any refine ask counts as a change. The
            // saved rounding is compared only when the page sent one.
            prev = $"{saved}|{(rounded.HasValue ? savedRounded : (bool?)null)}|";
        }
        open.AddOrUpdate(doc, key);
        return key.Key != prev;
    }

    public static void Clear(PartDocument doc) { if (doc != null) open.Remove(doc); }

    public static Choice Of(PartDocument doc)
        => doc != null && open.TryGetValue(doc, out Choice c) ? c : null;
}

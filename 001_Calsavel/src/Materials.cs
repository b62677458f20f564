/*
 * Holds a fixed library of thermal materials and maps each CAD solid to one of them. For() tries a
 * sequence of sources in order: the body's own tag, then the physical values of the material asset
 * the CAD model assigns, then a keyword match on the assigned material's name, then a keyword
 * match on the body's name. If none of these gives a material, it returns the first library entry
 * and flags the result as unknown. Placeholder decides whether a component's own part carries a
 * real material or whether the body's parent part is used instead. Errors from the dynamic CAD
 * calls are caught and turned into null or placeholder results.
 */
using System;
using System.Collections.Generic;
using Calsavel.CadShape;
using CadPart = Calsavel.CadShape.PartDocument;
using System.Linq;

namespace Calsavel;

public static class Materials
{
    /// <summary>
    /// Constructor arguments follow the Mat order: name, Rho, K, Cp, Emis, note and an optional
    /// KThrough. Lookups elsewhere match these names exactly or by prefix, so renaming an entry
    /// breaks them. The first entry is the fallback in For.
    /// </summary>
    public static readonly List<Mat> All = new()
    {
        new("Aluminium (6061 / 6063)", 2700, 180, 900, 0.10, "bare; ε 0.8 anodised"),
        new("Aluminium, anodised",     2700, 180, 900, 0.80, "heat sinks"),
        new("Aluminium, cast (A380)",  2700,  96, 960, 0.20, "die-cast housings"),
        new("Copper",                  8930, 390, 385, 0.05, "polished; ε 0.6 oxidised"),
        new("Brass",                   8500, 110, 380, 0.10, ""),
        new("Steel, mild",             7850,  50, 470, 0.30, "ε 0.8 painted or oxidised"),
        new("Stainless steel (304 / 316)", 8000, 16, 500, 0.30, ""),
        new("Titanium (Ti-6Al-4V)",    4430, 6.7, 526, 0.30, ""),
        new("ABS",                     1050, 0.17, 1400, 0.90, ""),
        new("Polyamide (PA6 / PA66)",  1140, 0.25, 1700, 0.90, ""),
        new("Polycarbonate",           1200, 0.20, 1200, 0.90, ""),
        new("POM (acetal)",            1410, 0.31, 1460, 0.90, ""),
        new("PVC",                     1380, 0.16, 1000, 0.90, ""),
        new("Glass",                   2500, 1.00,  840, 0.90, ""),
        new("Circuit board (FR-4 with copper layers)", 1900, 20, 1100, 0.90, "along the board 20, through it 0.3 W/m·K", 0.3),
        new("FR-4 (no copper)",        1850, 0.30, 1100, 0.90, ""),
        new("Silicon (chip)",          2330, 150,  700, 0.90, ""),
        new("Thermal pad (silicone)",  2500,  3.0, 1000, 0.90, ""),
        new("Silicone rubber",         1200, 0.20, 1300, 0.90, ""),
        new("Ceramic (alumina)",       3900, 25,   880, 0.80, ""),
        new("Wood (pine)",              500, 0.12, 1600, 0.90, ""),
    };

    /// <summary>
    /// KThrough defaults to 0, and only the circuit-board entry sets it (0.3). For that entry K
    /// holds the along-board value of 20.
    /// </summary>
    public sealed record Mat(string Name, double Rho, double K, double Cp, double Emis, string Note, double KThrough = 0);

    /// <summary>
    /// The match is exact and case-sensitive, and the first match wins. Returns null when no name
    /// matches.
    /// </summary>
    public static Mat Find(string name) => All.FirstOrDefault(m => m.Name == name);

    /// <summary>the library material whose name best matches an Inventor material name, by keyword;
    /// null when the name is empty, generic or not recognised</summary>
    public static Mat FromInventor(string inv)
    {
        // A null name becomes empty and the text is lowercased, so every keyword test below is
        // case-insensitive.
        string n = (inv ?? "").ToLowerInvariant();
        if (n.Length == 0 || n.Contains("default") || n.Contains("generic"))
        {
            return null;
        }

        // The tests run in order and the first hit wins. Stainless is checked before steel because
        // "stainless steel" also contains "steel". In the same way, "Aluminum, Cast" picks the
        // cast entry, and "Cast Iron" reaches the steel branch through "iron".
        if (n.Contains("stainless"))
        {
            return All.First(m => m.Name.StartsWith("Stainless"));
        }

        if (n.Contains("aluminum") || n.Contains("aluminium"))
        {
            return All.First(m => n.Contains("cast") ? m.Name.StartsWith("Aluminium, cast")
                : n.Contains("anodi") ? m.Name.StartsWith("Aluminium, anodised")
                : m.Name.StartsWith("Aluminium (6061"));
        }

        if (n.Contains("copper"))
        {
            return All.First(m => m.Name == "Copper");
        }

        if (n.Contains("brass") || n.Contains("bronze"))
        {
            return All.First(m => m.Name == "Brass");
        }

        if (n.Contains("titanium"))
        {
            return All.First(m => m.Name.StartsWith("Titanium"));
        }

        if (n.Contains("steel") || n.Contains("iron"))
        {
            return All.First(m => m.Name.StartsWith("Steel"));
        }

        // This is a plain substring test, so any name containing "abs" matches here.
        if (n.Contains("abs"))
        {
            return All.First(m => m.Name == "ABS");
        }

        if (n.Contains("nylon") || n.Contains("polyamide") || n.Contains("pa6") || n.Contains("pa 6"))
        {
            return All.First(m => m.Name.StartsWith("Polyamide"));
        }

        // Only the exact name "pc" matches here, not names that merely contain those letters.
        if (n.Contains("polycarbonate") || n == "pc")
        {
            return All.First(m => m.Name == "Polycarbonate");
        }

        if (n.Contains("acetal") || n.Contains("pom") || n.Contains("delrin"))
        {
            return All.First(m => m.Name.StartsWith("POM"));
        }

        if (n.Contains("pvc"))
        {
            return All.First(m => m.Name == "PVC");
        }

        if (n.Contains("glass"))
        {
            return All.First(m => m.Name == "Glass");
        }

        // "silicone" resolves to the rubber entry, so the thermal pad entry is never chosen by
        // keyword.
        if (n.Contains("rubber") || n.Contains("silicone"))
        {
            return All.First(m => m.Name == "Silicone rubber");
        }

        if (n.Contains("ceramic") || n.Contains("alumina"))
        {
            return All.First(m => m.Name.StartsWith("Ceramic"));
        }

        if (n.Contains("wood") || n.Contains("pine") || n.Contains("oak"))
        {
            return All.First(m => m.Name.StartsWith("Wood"));
        }

        return null;
    }

    /// <summary>true when the part has no active material, its material name is empty, generic or
    ///          default, or the material cannot be read</summary>
    private static bool Placeholder(CadPart d)
    {
        try
        {
            // Comparing a dynamic value yields a dynamic result, which is why it is cast to bool.
            // Any failure reading the material counts as a placeholder.
            dynamic a = d.ActiveMaterial;
            if ((bool)(a == null)) return true;
            string mn = (string)a.DisplayName ?? (string)a.Name ?? "";
            string ml = mn.ToLowerInvariant();
            return ml.Length == 0 || ml.Contains("generic") || ml.Contains("default");
        }
        catch
        {
            return true;
        }
    }

    /// <summary>the name of the material the CAD model assigns to this solid – the component's own part
    ///          when it carries a real material, else the body's parent part</summary>
    public static string InventorName(SurfaceBody b)
    {
        try
        {
            // The component's own part is used only when its material is real. If that part is
            // missing, is a placeholder, or the call throws, control falls through to the body's
            // parent part.
            CadPart d = Assemblies.ComponentDoc(b);
            if (d != null && !Placeholder(d)) return ((dynamic)d.ComponentDefinition.Material)?.Name;
        }
        catch { }
        try { return ((dynamic)b.Parent.Material)?.Name; } catch { return null; }
    }

    /// <summary>a material built from the physical values of the assigned material asset; null when
    ///          there is none, it is generic, or its values are missing</summary>
    public static Mat FromInventorValues(SurfaceBody b)
    {
        try
        {
            CadPart over = b.Parent.Document;
            CadPart own = Assemblies.ComponentDoc(b);
            // This uses the same source rule as InventorName, so the name and the values come from
            // the same part.
            CadPart src = (own != null && !Placeholder(own)) ? own : over;
            dynamic cur = src.ActiveMaterial;
            if ((bool)(cur == null)) return null;
            string mn = (string)cur.DisplayName ?? (string)cur.Name ?? "";
            if (string.IsNullOrEmpty(mn) || mn.ToLowerInvariant().Contains("generic")
                || mn.ToLowerInvariant().Contains("default")) return null;
            dynamic pa = cur.PhysicalPropertiesAsset;
            if ((bool)(pa == null)) return null;
            double V(string k)
            {
                // A missing or non-numeric key yields 0, which the check below rejects.
                try { return Convert.ToDouble(pa.Value[k]); } catch { return 0; }
            }
            // Specific heat is scaled by 1000, so an asset value of 0.9 becomes 900, which is on
            // the library's scale.
            double rho = V("structural_Density"), k = V("structural_Thermal_conductivity"), cp = V("structural_Specific_heat") * 1000;
            // Non-positive density or specific heat, or a conductivity at or below 0.01, means the
            // asset is unusable. In that case the caller moves on to name matching.
            if (rho <= 0 || k <= 0.01 || cp <= 0) return null;
            Mat m = FromInventor(mn);
            // Emissivity is not read from the asset. It is taken from the keyword-matched library
            // entry when there is one. Otherwise a conductivity of 200 gives 0.2 and one of 0.2
            // gives 0.9.
            double emis = m?.Emis ?? (k > 10 ? 0.2 : 0.9);
            return new Mat(mn + " (from the CAD model)", rho, k, cp, emis, "the CAD model's own values");
        }
        catch { return null; }
    }

    /// <summary>Calsavel's own tag when there is one, else the model's values or its material name
    ///          resolved through the library. Reports whether nothing is known.</summary>
    public static (Mat mat, bool unknown) For(BodyTag t, SurfaceBody b)
    {
        // A tag naming a library material always wins over anything in the CAD model.
        if (!string.IsNullOrEmpty(t?.Material))
        {
            Mat m = Find(t.Material);
            if (m != null) return (m, false);
            // "Custom" is accepted only when the tag's K is positive. A missing or non-positive
            // emissivity becomes 0.9.
            if (t.Material == "Custom" && t.K > 0) return (new Mat("Custom", t.SolidRho, t.K, t.Cp, t.Emis > 0 ? t.Emis : 0.9, "", t.KThrough), false);
        }
        Mat fromValues = FromInventorValues(b);
        if (fromValues != null) return (fromValues, false);
        Mat inv = FromInventor(InventorName(b));
        if (inv != null) return (inv, false);
        // This is the last resort: a keyword match on the body's own name, else the first library
        // entry. This is the only path that reports unknown as true.
        return (FromInventor(b?.Name) ?? All[0], true);
    }

    /// <summary>the model names no material, or only a generic or default one</summary>
    public static bool InventorGeneric(SurfaceBody b)
    {
        // InventorName already catches its own errors, so a failure here shows up as an empty name
        // and counts as generic.
        string n = (InventorName(b) ?? "").ToLowerInvariant();
        return n.Length == 0 || n.Contains("generic") || n.Contains("default");
    }
}

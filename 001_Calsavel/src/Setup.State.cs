using System;
using System.Globalization;
using System.Text.Json;

namespace Calsavel;

public sealed class Terrain
{
    public string Cat, Label;
    public double Z0, Zmin;          // roughness length [m], minimum height [m]

    /// <summary>Terrain roughness classes 0–IV, each with its roughness length z0 [m] and
    /// minimum height zmin [m].</summary>
    public static readonly Terrain[] All = new[]
    {
        new Terrain { Cat = "0",   Z0 = 0.003, Zmin = 1, Label = "0 · sea or coastal area exposed to the open sea" },
        new Terrain { Cat = "I",   Z0 = 0.01,  Zmin = 1, Label = "I · lakes or flat land, no obstacles" },
        new Terrain { Cat = "II",  Z0 = 0.05,  Zmin = 2, Label = "II · low vegetation, isolated obstacles" },
        new Terrain { Cat = "III", Z0 = 0.3,   Zmin = 5, Label = "III · villages, suburbs, forest" },
        new Terrain { Cat = "IV",  Z0 = 1.0,   Zmin = 10, Label = "IV · city, ≥15 % built over, buildings > 15 m" },
    };
    /// <summary>
    /// An unknown or null class falls back to All[2], class II, which matches FlowSettings' default
    /// Terrain.
    /// </summary>
    public static Terrain Of(string cat) => Array.Find(All, t => t.Cat == cat) ?? All[2];

    /// <summary>Mean wind speed at height z from the logarithmic profile; heights below
    /// zmin are taken at zmin.</summary>
    public double MeanWind(double vb, double z) =>
        0.19 * Math.Pow(Z0 / 0.05, 0.07) * Math.Log(Math.Max(z, Zmin) / Z0) * vb;
}

public sealed class Medium
{
    public static readonly Medium[] Presets =
    {
        new Medium { Name = "Air (20 °C)",   Rho = 1.204,  Nu = 1.516e-5, TempC = 20 },
        new Medium { Name = "Water (20 °C)", Rho = 998.2,  Nu = 1.004e-6, TempC = 20 },
    };

    /// <summary>"Air (20 °C)" or "Air (527 °C)", and water the same way. A preset of that name
    /// gives its own values; otherwise the properties at that temperature are used, falling
    /// back to those at 20 °C.</summary>
    public static (string Name, double Rho, double Nu) Named(string bas, double tC)
    {
        // Temperatures within 0.05 °C of 20 (19.96 to 20.04) get the exact "(20 °C)" name, so they
        // hit the preset below. Other temperatures keep at most one decimal, e.g. 527 gives "Air
        // (527 °C)".
        string name = Math.Abs(tC - 20) < 0.05 ? $"{bas} (20 °C)" : $"{bas} ({Fmt.F(tC, "0.#")} °C)";
        var p = Array.Find(Presets, m => m.Name == name);
        if (p is not null)
            return (name, p.Rho, p.Nu);
        // If no properties are found at tC, the 20 °C values are used, but the name keeps the
        // requested temperature.
        var c = Props(bas, tC) ?? Props(bas, 20);
        // Both lookups returning null makes .Value throw, so bas must be a medium that Props can
        // resolve at 20 °C at least.
        return (name, c.Value.Item1, c.Value.Item2);
    }

    public string Name;
    public double Rho, Nu;            // kg/m³, m²/s
    public double TempC;

    /// <summary>Density and kinematic viscosity of the named medium at tC °C; null when
    /// there is no name.</summary>
    public static (double Rho, double Nu)? Props(string? name, double tC)
    {
        if (name is null)
            return null;
        // Properties are always taken at 101325 Pa, one standard atmosphere.
        return SoloFluid.Props(Base(name), tC, 101325.0);
    }

    /// <summary>The base medium ("Air" or "Water") a display name starts with. null when
    /// the name is null, the library holds the medium itself, or it is neither.</summary>
    public static string? Base(string? name)
    {
        if (name is null)
            return null;
        // A name found in the library gives null even when it starts with "Air" or "Water".
        return SoloLibrary.FromMedium(name) is not null ? null
            : name.StartsWith("Air") ? "Air"
            : name.StartsWith("Water") ? "Water" : null;
    }
}

public sealed class BodyTag
{
    public BodyRole Role;
    /// <summary>
    /// These defaults are the values of the "Air (20 °C)" preset, so keep them in step with
    /// Medium.Presets.
    /// </summary>
    public string Medium = "Air (20 °C)";
    public double Rho = 1.204;
    public double Nu = 1.516e-5;
    public double TempC = 20;          // the medium's own temperature
    public int RefineLevels = 1;       // surface refinement depth
    public Role Boundary = Calsavel.Role.Wall;
    public bool Refine;
    public string Material = "";
    // Conducting solid:
    public double SolidRho;     // kg/m3
    public double K;            // W/(m·K)
    public double Cp;           // J/(kg·K)
    public double Emis;
    public double KThrough;

    // Sources / sinks:
    public double PowerW = 0;   // W
    public double ContactR;             // °C/W
    public double CoatMm;               // mm
    public double CoatK;                // W/(m·K)
    public double OutsideH = 0;                  // W/(m²·K)
    public double? OutsideTaC;                   // °C
    public string OutsidePreset = "";
    public string Outside = "insulated";
    public double Absorb = 0.6;
    public double PorDp1;
    public double PorV2;
    public double PorDp2;
    public double PorPitchMm; // mm
    public int PorRev;
    /// <summary>
    /// PorMode is the first field of PorText, so its position there must stay fixed.
    /// </summary>
    public string PorMode = "datasheet";
    public double PorV1 = 1.0;            // m/s
    public double PorOpen = 0.4;         //   open area fraction, 0–1
    public double PorHoleMm = 3.0;       //   hole diameter, mm
    public double PorThickMm = 2.0;      //   material thickness, mm
    public string PorPoints = "";
    public double PorCpsi = 400;         // cpsi
    public double PorWallMm = 0.165;     // mm
    public string PorDir = "thin";
    public string PorAxis = "";
    public string PorBase = "";

    /// <summary>All porous inputs joined with '|', numbers round-trip and culture-invariant.</summary>
    public string PorText() => string.Join("|", new[]
    {
        PorMode,
        PorousLaw.PointsText(PorousLaw.PointsOf(this)),
        PorOpen.ToString("R", CultureInfo.InvariantCulture),
        PorHoleMm.ToString("R", CultureInfo.InvariantCulture),
        PorThickMm.ToString("R", CultureInfo.InvariantCulture),
        PorCpsi.ToString("R", CultureInfo.InvariantCulture),
        PorWallMm.ToString("R", CultureInfo.InvariantCulture),
        PorPitchMm.ToString("R", CultureInfo.InvariantCulture),
        PorDir,
        PorAxis,
    });
}

public sealed class FlowSettings
{
    public FlowType Type;
    public string Medium = "Air (20 °C)";
    public bool MediumSet;
    /// <summary>
    /// Same defaults as the "Air (20 °C)" preset; PressurePa is one standard atmosphere.
    /// </summary>
    public double Rho = 1.204, Nu = 1.516e-5, TempC = 20, PressurePa = 101325;
    public double WindSpeed = 10;   // m/s
    public string WindDir = "+X";
    public string Up = "+Z";
    public bool UpSet;
    public bool Ground = true;      // ground plane
    /// <summary>
    /// This value is set on its own and is not looked up from the Terrain class below. Class II in
    /// the table uses 0.05.
    /// </summary>
    public double Z0 = 0.03;        // roughness length, m
    public string WindKind = "uniform"; // 'uniform' | 'datum'
    public double Vb0 = 25;
    public string Terrain = "II";   // Eurocode roughness class 0/I/II/III/IV
    public bool Conduction = false;
    public bool HeatEdition = Edition.Heat;
    public string Down = "-Z";
    public bool DownSet;
    public bool Gravity = false;
    public bool Radiation = false;
    public bool HeatStored = false;
    public double EmisWalls = 0.9;
    public bool SunOn;
    public string SunMode = "place";
    public string SunDir = "0,0,1";
    public string SunDate = "2026-06-21";
    public string SunTime = "13:00";
    public string SunNorth = "+Y";
    public double SunTz = 2;           // UTC offset, h
    public double SunLat = 47.17, SunLon = 8.52;
    public double SunG = 800;
    public bool AirBox;
    public bool StillAir;
    public bool HeatOn;
    public string Contacts = "";
    public double? LimitC;
    public double? RoomC;

    /// <summary>The opposite axis ("+X" → "-X"); "+Z" for anything shorter than two characters.</summary>
    public static string Opp(string ax)
    {
        // Null, empty or single-character axes give "+Z".
        if (string.IsNullOrEmpty(ax) || ax.Length < 2)
            return "+Z";
        // Only a leading '-' counts as negative, and any other first character is replaced by '-'.
        // For example "-Y" gives "+Y", and both "+X" and "X1" give "-X" and "-1".
        return (ax[0] == '-' ? "+" : "-") + ax.Substring(1);
    }

    /// <summary>
    /// Every FlowType except these two gets the around-the-part title.
    /// </summary>
    public static string Label(FlowType t) => t switch
    {
        FlowType.ExternalAuto => "Calsavel builds the fluid around the part",
        FlowType.Internal => "Flow inside a part",
        _ => SoloTerms.AroundTitle,
    };
}

public sealed class SimSettings
{
    public bool Transient;
    public int Iterations = 1500;
    public double YPlus;
    public int Layers = 3;
    public double RefArea;          // frontal area, m²
    public bool SettleAir;
    public double EndTime = 6.0;    // s, transient end time
    public string Turbulence = "auto (k-ω SST)";
    public double StopTol = 0.01;
}

public sealed class ResultsWanted
{
    public bool Forces = true;
    public bool PressureDrop;
    public bool Pictures = true;
    public bool Video;
    public bool Report;
    /// <summary>
    /// False only when no output at all is requested.
    /// </summary>
    public bool Any => Forces || PressureDrop || Pictures || Video || Report;
}

public sealed class JobState
{
    public string Folder;
    public string Submitted;
    public string GeometryHash; public long EstCells;
    public double EstMinutes;
}

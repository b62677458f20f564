namespace Calsavel;

/// <summary>Wall roughness: the sand-grain roughness presets and their checks.</summary>
public static class Roughness
{
    public sealed record Preset(string Key, double Ks, string Label, string Note);
}

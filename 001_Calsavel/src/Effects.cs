namespace Calsavel;

/// <summary>Helpers the boundary window imports statically.</summary>
public static class Effects
{
}

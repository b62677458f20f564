namespace Calsavel.Shell;

/// <summary>A ribbon button: an icon above its word.</summary>
public sealed class RibbonButton : Button
{
}

namespace Calsavel.Shell;

/// <summary>The start card shown while no part is open: open a STEP file or an example.</summary>
public sealed class StartCard : Panel
{
}

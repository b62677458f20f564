namespace Calsavel;

/// <summary>The picture of what is open, as the suggestion dialog adds it.</summary>
static class RenderBox
{
    /// <summary>How long a picture may take to render before the dialog goes on without it.</summary>
    public static int RenderWaitSeconds = 30;
}

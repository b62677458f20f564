namespace Calsavel;

/// <summary>How the AI windows reach the engine's AI maker and what they show while waiting.</summary>
public static class SoloAiReach
{
    public sealed class Watch
    {
    }
}

/*
 * Keeps one user-facing notice as a compile-time constant, so every use shares the same wording.
 */
namespace Calsavel
{
    public static class SoloAiShape
    {
        public const string Line = "Pictures sent to the AI show your part's shape.";
    }
}

/*
 * Keeps a settings group heading as a constant, so every caller shows the same wording.
 */
namespace Calsavel
{
    public static class SoloSettingsGroups
    {
        public const string DisplayHead = "Display and notices";
    }
}

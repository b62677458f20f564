/*
 * Declares the commands a finder shell must offer to move through numbered steps and start studies
 * or views, and exposes the open part document.
 */
namespace Calsavel
{
    public interface IFinderShell
    {
        void OpenStep();
        void Step(int oneToSix);
        void Say(string text);
        void NewStudy();
        void AiStudy();
        void Compare();
        void Settings();
        void Explore();
        void Report();
        void Video();
        Calsavel.CadShape.PartDocument Doc { get; }
    }
}

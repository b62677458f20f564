using System.Windows.Forms;

namespace Calsavel;

/// <summary>
/// One explicit answer per study on where the fluid is, and the refusal shown until it is given.
/// Nothing about the fluid or what to model is guessed from the part.
/// </summary>
public static class SoloChoice
{
    /// <summary>The stop page's line.</summary>
    public const string Line = "Say where the fluid is first: choose one of the three answers in 1 Geometry.";

    /// <summary>The stop page's button text.</summary>
    public const string FixText = "Choose where the fluid is…";

    /// <summary>Why the page stops.</summary>
    public const string Why = "Calsavel does not guess where the fluid is. You choose it in 1 Geometry (New study on a part without a study), under \"Where is the fluid?\":\n\n• Calsavel shall build the fluid volume around my part (the flow around it)\n• Calsavel shall fill the inside of my part (the flow through it)\n• I've modelled the fluid myself as a separate body\n\nThe boundaries, the fluid, the mesh and the run all follow from that choice, so they open once it is made.";

    /// <summary>The refusal's line where the choice is asked in the same window.</summary>
    public const string InWindowLine = "Say where the fluid is: choose one of the three answers under \"Where is the fluid?\".";

    /// <summary>The refusal's line when what to model is not chosen.</summary>
    public const string KindLine = "Say what you want to model: the flow inside a part, the flow around it, or heat.";

    /// <summary>A test hook: when set and it returns true for a part, the choice is looked up again before refusing.</summary>
    public static Func<IPartModel, bool>? TestAssume;

    /// <summary>
    /// True when the part has an active study whose document records where the fluid is.
    /// </summary>
    public static bool Made(IPartModel part)
    {
        try
        {
            // Only step parts with an active study and a study in their document can hold the
            // answer.
            if (part is not StepPartModel sp || part.Studies.Count == 0 || part.ActiveStudyId == null || !Studies.HasAny(sp.Doc)) return false;
            // The answer counts as made only when a flow record is stored in the document.
            return Store.ReadFlow(sp.Doc) != null;
        }
        catch (Exception e) { Log.Write("choice: " + e.Message); return false; }
    }

    /// <summary>The refusal shown where the choice is asked in the same window.</summary>
    public static SoloRefusal.Short InWindowRefusal()
    {
        return new SoloRefusal.Short { Line = InWindowLine, Why = Why };
    }

    /// <summary>The refusal shown when what to model is not chosen.</summary>
    public static SoloRefusal.Short KindRefusal()
    {
        return new SoloRefusal.Short { Line = KindLine, Why = "Calsavel does not guess what you want to model. Choose one of the three answers under \"What do you want to model?\": each says what it gives (a pressure drop and flow split, drag and lift, or temperatures)." };
    }

    /// <summary>The stop page, whose button opens the choice.</summary>
    public static SoloRefusal.Short Refusal(Action openChoice)
    {
        return new SoloRefusal.Short { Line = Line, FixText = FixText, Fix = openChoice, Why = Why };
    }

    /// <summary>Shows the stop page when where the fluid is has not been chosen for the part.</summary>
    /// <returns>True when the page was refused; the stop page then opens step 1 for the part and a line is written to the log.</returns>
    public static bool Refused(IPartModel part, IPartView view, IWin32Window owner, string title)
    {
        if (Made(part)) return false;
        // The hook alone never lets a part through: the choice must be read again and found.
        if (TestAssume != null && TestAssume(part) && Made(part)) return false;
        // The refusal is logged before the stop page shows, with the page title.
        Log.Write("choice: " + title + " refused, where the fluid is is not chosen yet");
        // The stop page's button opens step 1 for this part and view, owned by the same window.
        Ui.Refuse(title, Refusal(() => SoloWindows.OpenStep(1, part, view, owner)), owner);
        return true;
    }
}

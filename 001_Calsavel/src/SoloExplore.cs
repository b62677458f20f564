//
// Reaching the tutor from a finished run, and opening a ready-made example.
//

using System;

namespace Calsavel;

public static class SoloExplore
{
    /// <summary>Hands a question to the tutor panel. While it is not set, Ask only says where the
    /// tutor is.</summary>
    public static Action<string> AskTutor;

    /// <summary>Opens a ready-made example into the form.</summary>
    public static Action<string> OpenExample;

    public static void Ask(string question)
    {
        // Until AskTutor is set, the question is not sent. It is shown in the notice along with
        // where the tutor sits.
        if (AskTutor != null) AskTutor(question);
        else Ui.Notice("CFD Tutor", "Open the CFD Tutor (beside AI study, above the study tree) and ask: " + question, true);
    }
}

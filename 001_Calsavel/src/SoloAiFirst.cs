namespace Calsavel;

/// <summary>The AI question at the first results of a start: asked once, on a paid plan while the
/// results' AI is still "ask"; the results window takes what was asked and chosen.</summary>
public static class SoloAiFirst
{
    static bool asked;
    static bool? chose;

    public static void Ask()
    {
        var s = UserSettings.Load();
        if (asked || SoloPlan.IsFree || s.AiReports != "ask") return;
        bool? v = PostWindow.OptIn();
        asked = true; chose = v;
        // A closed question leaves the setting at "ask".
        if (v != null) { s.AiReports = v == true ? "yes" : "no"; if (v == true) SoloAiConsent.Yes(s); s.Save(); }
    }

    /// <summary>True once after Ask put its question, so it is not asked twice.</summary>
    public static bool TakeAsked() { bool a = asked; asked = false; return a; }

    /// <summary>False once after the person chose the fixed template at that question.</summary>
    public static bool TakeChoseAi() { bool? c = chose; chose = null; return c != false; }
}

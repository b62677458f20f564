namespace Calsavel;

/// <summary>The shared record of the AI consent: every consent page also tells of the run checks,
/// so agreeing to one of them switches the checks on unless they were already decided.</summary>
public static class SoloAiConsent
{
    public static void Yes(UserSettings s)
    {
        if (s.AiChecks == "ask") s.AiChecks = "yes";
    }

    /// <summary>Settings from before the shared record: a consent given earlier counts.</summary>
    public static void Migrate()
    {
        try
        {
            var s = UserSettings.Load();
            if (s.AiChecks == "ask" && (s.AiTutor == "yes" || s.AiStudy == "yes" || s.AiReports == "yes")) { Yes(s); s.Save(); }
        }
        catch (Exception e) { Log.Write("ai consent: " + e.Message); }
    }
}

using System.Text.Json;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>The mesh level an AI study runs at: the plan's fineness, never finer than this PC and the plan can run.</summary>
public static class SoloAiLevel
{
    public static string Used(PartDocument doc, JsonElement plan)
    {
        string want = AiStudy.Fineness(plan);
        try { return SoloMemory.Suggested(Study.Analyse(doc), Store.ReadSim(doc), want); }
        catch (Exception e) { Log.Write("ai study: level: " + e.Message); return want; }
    }
}

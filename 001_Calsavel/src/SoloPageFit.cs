using System.Text.Json;

namespace Calsavel;

// A results page fitted to the narrow column it is shown in: nothing wider than the page, long
// words and code wrap. Its wheel turns come to the host as {"wheel": px}.
public static class SoloPageFit
{
    public const string Script =
        "(function(){function add(){try{var s=document.createElement('style');" +
        "s.textContent='html,body{overflow-x:hidden}body{overflow-wrap:anywhere}img,svg,video,canvas,table{max-width:100%;height:auto}pre{white-space:pre-wrap}';" +
        "(document.head||document.documentElement).appendChild(s);}catch(x){}}" +
        "if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',add);else add();})();";

    // A page message that is a wheel turn, and its pixels.
    public static bool Wheel(string message, out int px)
    {
        px = 0;
        try
        {
            using var d = JsonDocument.Parse(message);
            if (d.RootElement.ValueKind != JsonValueKind.Object || !d.RootElement.TryGetProperty("wheel", out var w) || w.ValueKind != JsonValueKind.Number) return false;
            px = w.GetInt32();
            return true;
        }
        catch { return false; }
    }
}

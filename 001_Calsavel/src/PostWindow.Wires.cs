using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel;

public sealed partial class PostWindow
{
    // Saves each view the assistant describes as a ticked figure of the
    // open run; a name that is saved already is left alone
    internal static async Task<string> RebuildDoorsFrom(string? job, string specs)
    {
        if (current == null || current.IsDisposed) return "no window";
        var w = current;
        // the same guard as to a saved view: only onto this run's
        // model, only once its 3D shell is there to hear them
        if (job != null && (w.run == null || !SameJob(w.run.JobFolder, job))) return "other run";
        if (!w.viewerReady || w.Wv?.CoreWebView2 == null) return "not ready";
        // leave the mesh first — the manager does the same before a
        // view applies
        if (w.meshMode) await w.ShowMeshMode(false);
        var kept = new List<string>();
        int n = 0;
        // specs must be a JSON array of objects. An entry with no name is called after the count,
        // so with four views saved it becomes "View 5".
        foreach (var el in JsonDocument.Parse(specs).RootElement.EnumerateArray())
        {
            var name = el.TryGetProperty("name", out var nn) ? nn.GetString()?.Trim() : null;
            if (string.IsNullOrEmpty(name)) name = $"View {w.Store.Views.Count + 1}";
            var caption = el.TryGetProperty("caption", out var cc) ? cc.GetString() : null;
            // Names are compared case-sensitively, so "Deck" and "deck" are both saved.
            if (w.Store.Views.Any(x => x.Name.Equals(name, StringComparison.CurrentCulture)))
            { kept.Add($"kept: \"{name}\" (a view of this name is saved already)"); continue; }
            string? r;
            try
            {
                r = await w.Wv!.CoreWebView2.ExecuteScriptAsync(
                    "calsavel.aiView(" + el.GetRawText() + ")");
                // The script result comes back JSON-encoded; this unwraps it to the string itself.
                // Any answer not starting with "{", including errors marked with "!", is reported
                // and skipped.
                r = JsonSerializer.Deserialize<string>(r);
            }
            catch (Exception ex) { r = "!" + ex.Message; }
            if (r == null || !r.StartsWith("{"))
            { kept.Add($"not shown: \"{name}\": {(r ?? "!no answer").TrimStart('!')}"); continue; }
            var sv = new SavedView
            {
                Id = Guid.NewGuid().ToString("N")[..8], Name = name!, View = r, Star = true,
                Caption = string.IsNullOrWhiteSpace(caption) ? null : caption.Trim(),
                Order = w.Store.Views.Select(x => x.Order).DefaultIfEmpty().Max() + 1,
                Saved = DateTime.Now.ToString("yyyy-MM-dd HH:mm"),
            };
            // Added before the thumbnail is made, so a failed thumbnail never loses the view.
            w.Store.Views.Add(sv);
            n++;
            kept.Add($"saved: \"{name}\"");
            try { await w.MakeThumb(sv, false); }
            catch (Exception ex) { Log.Write("ai view thumb: " + ex.Message); }
        }
        // The store is written once, and only if something was added.
        if (n > 0) { w.SaveStore(); w.FillViews(); w.FillTray(); }
        return string.Join("\n", kept);
    }
}

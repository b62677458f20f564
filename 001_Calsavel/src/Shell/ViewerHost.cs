using System.Text.Json.Nodes;
using Calsavel.Geo;
using Calsavel.Shell;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel.Shell;

/// Renders the 3D view. It is a window part, docked into the shell, talking
/// to the viewer script over WebMessage.
public sealed class ViewerHost : IPartView, IDisposable
{
    /// Everything the viewer shows comes from this host name. Inside
    /// CacheRoot so one mapping serves both the viewer and each part.
    public const string Host = "calsavel.local";

    /// The viewer page, served from the mapped host.
    public static readonly string ViewerUrl =
        $"https://{Host}/viewer/viewer.html?mode=cad&up=%2BZ";

    /// <summary>
    /// The Windows Forms container the WebView2 control is docked into; created and added only
    /// after StartAsync begins.
    /// </summary>
    private readonly Control parent;
    private readonly ShellForm owner;
    private WebView2? web;
    /// <summary>
    /// Messages sent before the page reports "ready" wait here and go out in the order they were
    /// sent.
    /// </summary>
    private readonly Queue<JsonObject> waiting = new();
    private bool ready;

    public string CacheRoot { get; }
    public event Action<IReadOnlyList<string>, bool>? Picked;

    /// The faces the viewer reports as selected.
    public event Action<IReadOnlyList<string>>? SelectionReported;

    /// Right-click a face in the viewer.
    public event Action<string>? RightClicked;

    /// The last JSON the viewer page posted, so the harness can tell that the
    /// check ran in a viewer and not just that it was dispatched.
    public string? LastViewerMessage { get; private set; }

    public ViewerHost(Control parent, ShellForm owner) : this(parent, owner, start: true) { }

    /// One face double-clicked -> ask for the facts of it.
    public event Action<string>? FaceOpened;

    /// Escape while the viewer has the keyboard -> leave the current mode
    /// (and with it any leftover selection). WebView2 keeps focus and does
    /// not forward keys to the shell's own form, so this has to come over
    /// the message channel or the shell never sees the key.
    public event Action? EscapePressed;

    /// Ctrl+W -> close the active part. Same channel as Escape, and for the
    /// same reason: WebView2 keeps the keyboard and the shell's form handler
    /// never runs.
    public event Action? ClosePartPressed;

    /// `internal start` lets a test build the control tree and exercise the
    /// panel logic without starting a browser process. The shell uses the
    /// public constructor, which starts the engine.
    internal ViewerHost(Control parent, ShellForm owner, bool start)
    {
        this.parent = parent;
        this.owner = owner;
        CacheRoot = SoloPaths.Cache;
        // Not awaited: StartAsync catches and logs its own failures, so the constructor returns
        // before the browser is up.
        if (start) _ = StartAsync();
    }

    /// <summary>
    /// A copy, so a test can inspect it while the queue keeps changing.
    /// </summary>
    internal IReadOnlyList<JsonObject> Queued => waiting.ToList();
    internal bool IsReady => ready;

    private async Task StartAsync()
    {
        try
        {
            // Copied before the mapping and navigation below, so the page's files are in place
            // when it is requested.
            CopyViewer();
            web = new WebView2 { Dock = DockStyle.Fill };
            parent.Controls.Add(web);
            // Puts the browser above any other controls docked into the same parent.
            web.BringToFront();
            var env = await SoloWebView.CreateAsync(SoloPaths.WebViewProfile);
            await web.EnsureCoreWebView2Async(env);
            SoloWebView.Quiet(web.CoreWebView2);
            // One mapping serves the viewer and every part model, so the page
            // can never point somewhere the host cannot reach.
            web.CoreWebView2.SetVirtualHostNameToFolderMapping(
                Host, CacheRoot, CoreWebView2HostResourceAccessKind.Allow);
            // Subscribed before Navigate so the page's "ready" post cannot arrive with no handler
            // attached.
            web.CoreWebView2.WebMessageReceived += (_, e) => HandleMessage(e.WebMessageAsJson);
            web.CoreWebView2.Navigate(ViewerUrl);
        }
        catch (Exception ex) { Log.Write("viewer: " + ex.Message); }
    }

    private void CopyViewer()
    {
        // The viewer files are copied into the cache at run time.
        string src = Path.Combine(AppContext.BaseDirectory, "viewer");
        string dst = Path.Combine(CacheRoot, "viewer");
        Directory.CreateDirectory(dst);
        // The destination folder exists even when there is nothing to copy.
        if (!Directory.Exists(src)) return;                 // not yet, in tests
        foreach (string f in Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories))
        {
            // Keeps the source subfolder layout. Overwriting means files from the current build
            // replace any copy left in the cache.
            string r = Path.Combine(dst, Path.GetRelativePath(src, f));
            Directory.CreateDirectory(Path.GetDirectoryName(r)!);
            File.Copy(f, r, overwrite: true);
        }
    }

    // -- the dialect: verbs out, faces back, everything by id --

    internal void HandleMessage(string json)
    {
        JsonObject? m;
        try
        {
            var node = JsonNode.Parse(json);
            // A page that posts a JSON string instead of an object arrives as a quoted string
            // literal, so it is parsed a second time.
            if (node is JsonValue jv && jv.TryGetValue<string>(out var inner))
                node = JsonNode.Parse(inner);
            m = node as JsonObject;
        }
        catch { return; }
        switch ((string?)m?["type"])
        {
            // Queued messages go out in order, then Send posts directly.
            case "ready": ready = true; Flush(); break;
            case "pick":
                // Right-click names one face; "faces" may carry the whole set
                // under the cursor, which is not what a pick means here.
                if (m["button"] is JsonValue whichButton && whichButton.TryGetValue<int>(out var btn) && btn == 2)
                {
                    // "face" wins if present; otherwise the first entry of "faces".
                    string? hit = (string?)m["face"] ?? (m["faces"] as JsonArray)?.Select(x => (string?)x).FirstOrDefault();
                    if (hit is not null) RightClicked?.Invoke(hit);
                    break;
                }
                var faces = (m["faces"] as JsonArray)?.Select(x => (string?)x)
                                                     .Where(x => x is not null).Cast<string>().ToList() ?? new();
                // Only a JSON true counts; a missing flag, a string or a number all mean false.
                bool additive = (m["additive"] is JsonValue av && av.TryGetValue<bool>(out var add)) && add;
                Picked?.Invoke(faces, additive);
                break;
            case "open":
                // One face was double-clicked. Empty means a tool or a body is in
                // the way: ask for nothing.
                if ((string?)m["face"] is string face && face.Length > 0) FaceOpened?.Invoke(face);
                break;
            case "selectionChanged":
                // The viewer owns highlight; its post is the record of what the
                // user may act on. Only emitted for the face picker -- others may
                // highlight (ZoomTo, for one) without meaning to select.
                SelectionReported?.Invoke((m["faces"] as JsonArray)?.Select(x => (string?)x)
                                        .Where(x => x is not null).Cast<string>().ToList() ?? new());
                break;
            case "key":
                // WebView2 keeps the keyboard, so Escape arrives as a message
                // rather than reaching the shell's own handler.
                if ((string?)m["key"] == "Escape") EscapePressed?.Invoke();
                else if ((string?)m["key"] == "Ctrl+W") ClosePartPressed?.Invoke();
                break;
            case "partLoaded":
                // The harness reads the light from here; without it the
                // check comes back blank and nothing can be said about it.
                LastViewerMessage = m.ToJsonString();
                PartShown?.Invoke();
                break;
            case "error":
                LastViewerMessage = m.ToJsonString();
                Log.Write("viewer: " + (string?)m["text"]);
                break;
        }
    }

    private void Send(JsonObject msg)
    {
        // Queued until the page has said "ready" and the core exists. After Dispose the core is
        // gone, so messages queue here.
        if (!ready || web?.CoreWebView2 == null) { waiting.Enqueue(msg); return; }
        Post(msg);
    }
    private void Post(JsonObject msg)
    {
        // A failed post is logged and the message is dropped, not queued again.
        try { web!.CoreWebView2!.PostWebMessageAsJson(msg.ToJsonString()); }
        catch (Exception ex) { Log.Write("viewer post: " + ex.Message); }
    }
    /// <summary>
    /// Stops if the core goes away; whatever is left stays queued.
    /// </summary>
    private void Flush() { while (waiting.Count > 0 && web?.CoreWebView2 != null) Post(waiting.Dequeue()); }

    // -- verbs: each one sentence in, nothing interpreted --

    public async Task LoadPartAsync(StepPartModel part, bool keepCamera = false)
    {
        // A part that was never shown must be visible for the user to see
        // the change.
        SetShown(true);
        // The model writes the view data where the viewer reads from.
        string dir = Path.Combine(CacheRoot, "parts", part.PartId);
        try { await part.Geo.CallAsync("viewdata", new JsonObject { ["dir"] = dir }); }
        catch (GeoProblem ex) { Log.Write("viewdata: " + ex.Code + " " + ex.Message); return; }
        var m = new JsonObject { ["type"] = "loadPart", ["dir"] = "../parts/" + part.PartId + "/" };
        if (keepCamera) m["keepCamera"] = true;
        Send(m);
    }
    public void SetShown(bool shown)
    {
        // Recorded even when there is no browser yet, so tests and a later start can read it.
        Hidden = !shown;
        try
        {
            if (web != null && web.Visible != shown) web.Visible = shown;
        }
        catch (Exception ex) { Log.Write("viewer: " + ex.Message); }
    }
    internal bool Hidden { get; private set; }
    public void SetSelectionMode(string mode, bool multi)
        => Send(new JsonObject { ["type"] = "setSelectionMode", ["mode"] = mode, ["multi"] = multi });
    public void ShowTags(IReadOnlyDictionary<string, string> roleByFace)
    {
        // Lower-case: `flat` not `Flat`.
        var tags = new JsonObject();
        // Face ids are kept as given; only the role is lower-cased, culture-invariantly.
        foreach (var (face, role) in roleByFace) tags[face] = role.ToLowerInvariant();
        Send(new JsonObject { ["type"] = "setTags", ["tags"] = tags });
    }
    public void ShowSelection(IReadOnlyList<string> faceIds)
        => Send(new JsonObject { ["type"] = "setSelection", ["faces"] = new JsonArray(faceIds.Select(f => (JsonNode)f).ToArray()) });
    public void Highlight(IReadOnlyList<string> faceIds)
        => Send(new JsonObject { ["type"] = "setHighlight", ["faces"] = new JsonArray((faceIds ?? Array.Empty<string>()).Select(f => (JsonNode)f).ToArray()) });
    public void SetBodyVisible(string bodyId, bool visible)
        => Send(new JsonObject { ["type"] = "setVisible", ["body"] = bodyId, ["visible"] = visible });
    public void ShowAirBox(double[] lo, double[] hi, IReadOnlyDictionary<string, string>? sides)
    {
        var s = new JsonObject();
        // A null map sends an empty "sides" object.
        foreach (var (k, v) in sides ?? new Dictionary<string, string>()) s[k] = v;
        Send(new JsonObject { ["type"] = "showAirBox",
            ["lo"] = new JsonArray(lo.Select(x => (JsonNode)x).ToArray()),
            ["hi"] = new JsonArray(hi.Select(x => (JsonNode)x).ToArray()),
            ["sides"] = s });
    }
    /// <summary>
    /// The same verb as ShowAirBox; null corners and no "sides" mean hide.
    /// </summary>
    public void HideAirBox() => Send(new JsonObject { ["type"] = "showAirBox", ["lo"] = null, ["hi"] = null });
    public void ShowTagLooks(IReadOnlyDictionary<string, (string Role, string? Colour)> looks)
    {
        var tags = new JsonObject();
        foreach (var (face, l) in looks)
            tags[face] = new JsonObject { ["role"] = l.Role, ["colour"] = l.Colour };
        Send(new JsonObject { ["type"] = "setTags", ["tags"] = tags });
    }
    public void SetUp(string axis) => Send(new JsonObject { ["type"] = "setUp", ["axis"] = axis });
    public void SetCutPlane(string axis, double pos)
        => Send(new JsonObject { ["type"] = "setCutPlane", ["axis"] = axis, ["pos"] = pos });
    public void Fit() => Send(new JsonObject { ["type"] = "fit" });
    public void ShowVeils(IReadOnlyList<string> faceIds)
        => Send(new JsonObject { ["type"] = "setVeils", ["faces"] = new JsonArray((faceIds ?? Array.Empty<string>())
               .Select(f => (JsonNode)f).ToArray()) });
    public void ZoomTo(IReadOnlyList<string> faceIds)
        => Send(new JsonObject { ["type"] = "zoomTo",
               ["faces"] = new JsonArray((faceIds ?? Array.Empty<string>()).Select(f => (JsonNode)f).ToArray()) });
    public void ZoomToBox(double[] lo, double[] hi)
        => Send(new JsonObject { ["type"] = "zoomBox",
               ["lo"] = new JsonArray(lo.Select(v => (JsonNode)v).ToArray()),
               ["hi"] = new JsonArray(hi.Select(v => (JsonNode)v).ToArray()) });
    public void SetView(string name) => Send(new JsonObject { ["type"] = "setView", ["name"] = name });
    public event Action? PartShown;
    public void EndPick() => Send(new JsonObject { ["type"] = "endPick" });
    /// <summary>Shows a run's results (or its mesh) in place of the part; null goes back to the part.</summary>
    public void ShowResults(RunView? run) => Send(run is null ? new JsonObject { ["type"] = "showResults" }
        : new JsonObject { ["type"] = "showResults", ["job"] = run.JobFolder, ["label"] = run.Label, ["data"] = run.DataDir,
            ["mesh"] = run.MeshDir, ["up"] = run.UpAxis, ["us"] = run.Us, ["mode"] = run.Mode });
    public void Dispose()
    {
        try { web?.Dispose(); } catch { /* tearing down */ }
        // With web null, later verbs queue instead of reaching a disposed control.
        web = null!;
    }
}

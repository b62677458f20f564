using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

namespace Calsavel;

// The pages shown in a WebView2: the 3D viewer and the results pages.
// Each maps its folders onto virtual hosts.
internal static class Web
{
  // What the page says when the clipboard could not be written.
  internal const string ClipBusy = "Could not copy: Windows did not let Calsavel use the clipboard just now (another program had it, or the screen is locked). Try again in a moment.";

  private static string DataDir
  {
    get
    {
      var dir = SoloPaths.WebViewProfile;
      // Read on every use, so the folder is made again if it was removed.
      Directory.CreateDirectory(dir);
      return dir;
    }
  }

  private static string ViewerDir => Path.Combine(Home.Dir, "viewer");

  /// <summary>The 8.3 spelling of a path.</summary>
  [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
  private static extern uint GetShortPathName(string longPath, StringBuilder shortPath, uint size);

  // A long folder by its 8.3 spelling, where that is shorter; otherwise the folder as it is.
  private static string Short(string dir)
  {
    try
    {
      // Paths under 160 characters are left as they are.
      if (string.IsNullOrEmpty(dir) || dir.Length < 160) return dir;
      var b = new StringBuilder(1024);
      // The \\?\ prefix lets the call take a path longer than the usual limit. A result of zero
      // means failure, and one at or past the capacity means the buffer was too small; either way
      // the path stays as it is.
      var n = GetShortPathName(@"\\?\" + dir, b, (uint)b.Capacity);
      if (n == 0 || n >= b.Capacity) return dir;
      var s = b.ToString();
      if (s.StartsWith(@"\\?\")) s = s.Substring(4);
      // The short spelling is used only when it actually saves characters.
      if (s.Length >= dir.Length) return dir;
      Log.Write($"3D viewer: the run folder ({dir.Length} characters) opened by its short name ({s.Length})");
      return s;
    }
    catch
    {
      return dir;
    }
  }

  private static void Map(CoreWebView2 c, CoreWebView2Environment env, string host, string dir)
  {
    var served = Short(dir);
    // A folder is mapped directly only at 190 characters or less. Longer ones are answered request
    // by request below.
    if (served.Length <= 190)
    {
      c.SetVirtualHostNameToFolderMapping(host, served, CoreWebView2HostResourceAccessKind.Allow);
      return;
    }
    // Too long even by its short name: the add-in serves the folder's files itself.
    Log.Write($"3D viewer: {host} served by the add-in (its folder has {served.Length} characters even by its short name)");
    // The trailing backslash keeps "…\run" from also matching "…\run2\…".
    var root = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
    c.AddWebResourceRequestedFilter("https://" + host + "/*", CoreWebView2WebResourceContext.All);
    c.WebResourceRequested += (_, e) =>
    {
      try
      {
        var req = new Uri(e.Request.Uri);
        // The handler sees requests for every host, so it answers only its own.
        if (!req.Host.Equals(host, StringComparison.OrdinalIgnoreCase)) return;
        var rel = Uri.UnescapeDataString(req.AbsolutePath).TrimStart('/').Replace('/', '\\');
        // GetFullPath resolves ".." after unescaping, so the check below sees the real target.
        var file = Path.GetFullPath(Path.Combine(root, rel));
        // inside its folder, and no dots past it - and CORS like the host it stands for
        if (!file.StartsWith(root, StringComparison.OrdinalIgnoreCase) || !File.Exists(file))
          e.Response = env.CreateWebResourceResponse(null, 404, "Not Found", "Access-Control-Allow-Origin: *");
        else
        {
          const string js = "text/javascript", html = "text/html", mp4 = "video/mp4", webm = "video/webm", svg = "image/svg+xml", txt = "text/plain",
            css = "text/css", json = "application/json", png = "image/png", jpeg = "image/jpeg", bin = "application/octet-stream";
          var ext = Path.GetExtension(file).ToLowerInvariant();
          // Any extension not listed here is sent as octet-stream.
          var type = ext == ".json" ? json : ext == ".png" ? png : ext is ".jpeg" or ".jpg" ? jpeg : ext == ".mp4" ? mp4 :
                 ext == ".webm" ? webm : ext == ".svg" ? svg : ext == ".html" ? html : ext == ".js" ? js : ext == ".css" ? css :
                 ext is ".csv" or ".txt" ? txt : bin;
          // The whole file is read into memory for each request.
          e.Response = env.CreateWebResourceResponse(new MemoryStream(File.ReadAllBytes(file)), 200, "OK",
            $"Content-Type: {type}\nAccess-Control-Allow-Origin: *");
        }
      }
      catch (Exception ex)
      {
        // The error is logged and no response is set for this request.
        Log.Write("3D viewer: " + host + ": " + ex.Message);
      }
    };
  }

  /// <summary>
  /// Put <paramref name="data"/> on the clipboard, tolerating the transient lock another process holds.
  /// </summary>
  internal static bool ToClipboard(object data)
  {
    // Up to 4 tries with 150 ms after each failure. Each SetDataObject call also retries 5 times,
    // 100 ms apart, so a busy clipboard can hold the UI thread for about 2.6 s.
    for (var tries = 0; tries < 4; tries++)
      try
      {
        var o = new DataObject();
        if (data is string s) o.SetText(s);
        else o.SetImage((Image)data);
        // true keeps the data on the clipboard after the program exits.
        Clipboard.SetDataObject(o, true, 5, 100);
        return true;
      }
      catch (ExternalException e)
      {
        Log.Write("clipboard: " + e.Message);
        Thread.Sleep(150);
      }

    return false;
  }

  /// <summary>
  /// A page's copy or copyPng message, put on the clipboard; the page is told how it went.
  /// False for any other message.
  /// </summary>
  internal static bool Copy(WebView2 wv, string? type, JsonElement r)
  {
    void Say(string t)
    {
      // A failure to tell the page is ignored, since the page may already be gone.
      try { wv.CoreWebView2.ExecuteScriptAsync("calsavel.flash(" + JsonSerializer.Serialize(t) + ")"); } catch { }
    }

    if (type != "copy" && type != "copyPng") return false;
    try
    {
      if (type == "copy")
      {
        var text = r.GetProperty("text").GetString() ?? "";
        // A missing or non-numeric "rows" gives the plain message.
        var rows = r.TryGetProperty("rows", out var el) && el.ValueKind == JsonValueKind.Number ? el.GetInt32() : 0;
        Say(ToClipboard(text)
          ? (rows > 0 ? $"Copied {rows} rows: paste them into Excel" : "Copied: paste it into Excel or Word")
          : ClipBusy);
      }
      else
      {
        var data = r.GetProperty("data").GetString() ?? "";
        // With no "what" given, the message says "the picture".
        string? what = r.TryGetProperty("what", out var el2) ? el2.GetString() : "the picture";
        var ok = false;
        try
        {
          // Takes the base64 after the first comma of a data URL. With no comma, IndexOf gives -1,
          // so the whole string is decoded.
          using var ms = new MemoryStream(Convert.FromBase64String(data.Substring(data.IndexOf(',') + 1)));
          using var src = Image.FromStream(ms);
          using var img = SoloFreeMark.Stamp(src);
          ok = ToClipboard(img);
        }
        catch (Exception e)
        { Log.Write("copy png: " + e.Message); }

        Say(ok ? "Copied " + what + " as a picture: paste it into Word, PowerPoint or an e-mail." : ClipBusy);
      }
    }
    catch (Exception e)
    {
      Log.Write("copy: " + e.Message);
      Say(ClipBusy);
    }

    // True means the message was handled, even when the copy failed.
    return true;
  }

  /// <summary>3D viewer hosted from the add-in's viewer folder as <c>https://app.calsavel/viewer.html</c>.
  /// <paramref name="dataDir"/> is mapped as <c>https://data.calsavel/</c>;
  /// a message <c>{type:"view", view:{...}}</c> is delivered to <paramref name="onView"/>,
  /// copy messages go to the clipboard, and any other message to <paramref name="onMsg"/>.</summary>
  public static Control Viewer(string dataDir, string upAxis, Action<string>? onView, string? mode = null,
    bool us = false, Action<string, string>? onMsg = null, IEnumerable<(string host, string dir)>? more = null)
  {
    var wv = new WebView2 { DefaultBackgroundColor = Card.Bg, BackColor = Card.Bg };
    wv.HandleCreated += async (_, _) =>
    {
      if (Ui.NoScreen) return;
      try
      {
        var env = await SoloWebView.CreateAsync(DataDir);
        await wv.EnsureCoreWebView2Async(env);
        SoloWebView.Quiet(wv.CoreWebView2);
        var c = wv.CoreWebView2;
        c.Settings.AreDevToolsEnabled = false;
        c.Settings.IsStatusBarEnabled = false;
        c.Settings.IsZoomControlEnabled = false;
        // The viewer's own folder is mapped directly, with no length check.
        c.SetVirtualHostNameToFolderMapping("app.calsavel", ViewerDir, CoreWebView2HostResourceAccessKind.Allow);
        Map(c, env, "data.calsavel", dataDir);
        // the run folder above the data, as its own host
        try
        {
          // Trailing separators are trimmed, so "…\results\" gives the run folder and not results
          // itself.
          var parent = Path.GetDirectoryName(dataDir.TrimEnd('\\', '/'));
          if (!string.IsNullOrEmpty(parent)) Map(c, env, "run.calsavel", parent);
        }
        catch
        { /* leave it */ }

        // A failure in one extra host is logged and the others are still mapped.
        foreach (var (host, dir) in more ?? [])
          try { Directory.CreateDirectory(dir); Map(c, env, host, dir); }
          catch (Exception ex) { Log.Write("3D viewer: " + host + ": " + ex.Message); }

        wv.CoreWebView2.WebMessageReceived += (_, e) =>
        {
          try
          {
            var raw = e.TryGetWebMessageAsString();
            using var doc = JsonDocument.Parse(raw);
            // A message without "type" throws here and is dropped.
            var type = doc.RootElement.GetProperty("type").GetString();
            if (type == "view")
              onView?.Invoke(doc.RootElement.GetProperty("view").GetRawText());
            else if (!Copy(wv, type, doc.RootElement))
              onMsg?.Invoke(type!, raw);
          }
          catch
          {
            /* a malformed message is not an error */
          }
        };
        // no page opens a window
        c.NewWindowRequested += (_, e) => e.Handled = true;
        c.Navigate("https://app.calsavel/viewer.html?data="
                   + Uri.EscapeDataString("https://data.calsavel/") + "&up=" + Uri.EscapeDataString(upAxis ?? "+Y")
                   + (mode != null ? $"&mode={mode}" : "")
                   + (us ? "&units=us" : ""));
      }
      catch (Exception ex)
      {
        Log.Write("3D viewer: " + ex.Message);
      }
    };
    return wv;
  }

  /// <summary>
  /// Show a static HTML file in a WebView2.
  /// </summary>
  /// <param name="html">path of a UTF-8 HTML file</param>
  /// <param name="onAction">optional: receives what follows <c>calsavel://</c> when the page navigates to such a link</param>
  /// <param name="onHeight">optional: receives the pixel height the page wants, read from the page's own layout</param>
  /// <param name="onWheel">optional: receives the page's wheel turns, in pixels</param>
  public static Control Page(string html, Action<string>? onAction = null, Action<int>? onHeight = null, Action<int>? onWheel = null)
  {
    var wv = new WebView2 { DefaultBackgroundColor = Card.Bg, BackColor = Card.Bg };
    wv.HandleCreated += async (_, _) =>
    {
      if (Ui.NoScreen) return;
      try
      {
        var env = await SoloWebView.CreateAsync(DataDir);
        await wv.EnsureCoreWebView2Async(env);
        SoloWebView.Quiet(wv.CoreWebView2);
        wv.CoreWebView2.Settings.AreDevToolsEnabled = false;
        wv.CoreWebView2.Settings.IsZoomControlEnabled = false;
        // Before navigating, so it is there for the page's first document
        try { await wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(SoloPageFit.Script); }
        catch (Exception x) { Log.Write("results page: " + x.Message); }
        // The wheel goes to the host, which does the scrolling
        if (onWheel != null)
          try
          {
            // Ctrl+wheel is left to the page. Line steps count as 40 px and page steps as one
            // window height. The page's own scrolling is stopped only once the message has gone.
            await wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
              "(function(){addEventListener('wheel',function(e){if(e.ctrlKey||!e.deltaY)return;" +
              "var d=e.deltaY;if(e.deltaMode===1)d*=40;else if(e.deltaMode===2)d*=innerHeight;" +
              "try{window.chrome.webview.postMessage(JSON.stringify({wheel:Math.round(d)}));e.preventDefault();}catch(x){}" +
              "},{passive:false,capture:true});})();");
          }
          catch (Exception x) { Log.Write("results page wheel: " + x.Message); }
        // The page says how tall it wants to be: the body's bottom, or lower where a visible popup reaches further;
        // a popup that would run past the bottom is turned up above its anchor.
        if (onHeight != null)
          try
          {
            // The page's own scrollbar is hidden, and the host sizes the control to the height
            // reported. __lamVisible takes the visible band, which limits how far a popup may flip
            // up. A popup is narrowed to the width minus 8 px and moved left to keep a 4 px
            // margin.
            await wv.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
              "(function(){var vt=null,vb=null;" +
              "window.__lamVisible=function(t,b){vt=t;vb=b;fit();};" +
              "function place(p,b){p.style.left='';p.style.top='';p.style.bottom='';p.style.width='';" +
              "var w=document.documentElement.clientWidth,r=p.getBoundingClientRect();" +
              "if(r.width>w-8){p.style.width=(w-8)+'px';r=p.getBoundingClientRect();}" +
              "if(r.right>w-4){p.style.left=Math.round(w-4-r.right)+'px';r=p.getBoundingClientRect();}" +
              "var q=p.parentElement.getBoundingClientRect();" +
              "var lim=vb==null?b:Math.min(b,vb),flo=vt==null?0:Math.max(0,vt);" +
              "if(r.bottom>lim-4&&q.top-r.height-8>flo){p.style.top='auto';p.style.bottom='19px';r=p.getBoundingClientRect();}" +
              "return r;}" +
              "function fit(){try{var b=document.body;if(!b)return;" +
              "var m=b.getBoundingClientRect().bottom+scrollY,p=document.querySelectorAll('.pop');" +
              "for(var i=0;i<p.length;i++){if(p[i].getBoundingClientRect().height>0){" +
              "var r=place(p[i],m-scrollY);m=Math.max(m,r.bottom+scrollY+8);}}" +
              "window.chrome.webview.postMessage(JSON.stringify({fit:Math.ceil(m)}));}catch(x){}}" +
              "function later(){setTimeout(fit,0);}function now(){fit();later();}" +
              "function start(){try{var s=document.createElement('style');s.textContent='html{overflow:hidden}';" +
              "(document.head||document.documentElement).appendChild(s);}catch(x){}" +
              "fit();try{new ResizeObserver(later).observe(document.body);}catch(x){}" +
              "}" +
              "['focusin','focusout','mouseover','mouseout','toggle'].forEach(function(t){document.addEventListener(t,now,true);});" +
              "addEventListener('load',later);addEventListener('resize',later);" +
              "if(document.readyState==='loading')document.addEventListener('DOMContentLoaded',start);else start();})();");
          }
          catch (Exception x) { Log.Write("results page height: " + x.Message); }
        wv.CoreWebView2.WebMessageReceived += (_, e) =>
        {
          try
          {
            // Wheel messages are checked first; everything else must be a fit message.
            if (SoloPageFit.Wheel(e.TryGetWebMessageAsString(), out var wheelPx))
            {
              // The callbacks run after this handler has returned.
              wv.BeginInvoke(() => onWheel?.Invoke(wheelPx));
              return;
            }
            using var d = JsonDocument.Parse(e.TryGetWebMessageAsString());
            if (!d.RootElement.TryGetProperty("fit", out var h)) return;
            var px = h.GetInt32();
            wv.BeginInvoke(() => onHeight?.Invoke(px));
          }
          catch
          {
            /* a malformed message is not an error */
          }
        };
        // A long path opens by its short spelling, or its folder is served as a host
        var folder = Path.GetDirectoryName(html)!;
        var start = new Uri(html).AbsoluteUri;
        var served = false;
        // Only page paths over 240 characters are opened by their short spelling or a host.
        if (html.Length > 240)
        {
          var accepted = Short(folder);
          if (accepted.Length <= 190) start = new Uri(Path.Combine(accepted, Path.GetFileName(html))).AbsoluteUri;
          else
          {
            Map(wv.CoreWebView2, env, "page.calsavel", folder);
            // Tells ResultsFile to turn page.calsavel addresses back into files in this folder.
            served = true;
            start = "https://page.calsavel/" + Uri.EscapeDataString(Path.GetFileName(html));
          }
        }
        // A link that asks for a new window opens outside, with the program of its file
        wv.CoreWebView2.NewWindowRequested += (_, e) =>
        {
          e.Handled = true;
          try { SoloLaunch.Start(new ProcessStartInfo(ResultsFile(e.Uri)) { UseShellExecute = true }); } catch { }
        };
        // The page itself, by its address or by its file
        bool OpensIn(string uri)
        {
          try
          {
            return string.Equals(uri, start, StringComparison.OrdinalIgnoreCase)
                   || string.Equals(Path.GetFullPath(ResultsFile(uri)), Path.GetFullPath(html), StringComparison.OrdinalIgnoreCase);
          }
          catch
          {
            // An address that cannot be read stays in the page instead of being launched.
            return true;
          }
        }
        wv.CoreWebView2.NavigationStarting += (_, e) =>
        {
          if (e.Uri.StartsWith("calsavel://", StringComparison.OrdinalIgnoreCase))
          {
            e.Cancel = true;
            var act = e.Uri.Substring("calsavel://".Length).Trim('/');
            wv.BeginInvoke(() => onAction?.Invoke(act));
          }
          else if (!OpensIn(e.Uri))
          {
            // Any other address is cancelled here and opened by the program for its file.
            e.Cancel = true;
            try { SoloLaunch.Start(new ProcessStartInfo(ResultsFile(e.Uri)) { UseShellExecute = true }); } catch { }
          }
        };
        wv.CoreWebView2.Navigate(start);
        // The file an address names, also on the served host
        string ResultsFile(string uri)
        {
          // For a file: address this is the file path itself.
          var local = new Uri(uri).LocalPath;
          return served && new Uri(uri).Host.Equals("page.calsavel", StringComparison.OrdinalIgnoreCase)
            ? Path.Combine(folder, Uri.UnescapeDataString(new Uri(uri).AbsolutePath).TrimStart('/').Replace('/', '\\'))
            : local;
        }
      }
      catch (Exception e)
      {
        Log.Write("results page: " + e.Message);
      }
    };
    return wv;
  }
}

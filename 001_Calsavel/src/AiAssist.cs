using System;
using System.IO;
using System.Text.Json;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>A request is a folder (request.json plus any file) written under the
/// jobs root and renamed from request.tmp to request.json once it is whole. The
/// answer comes back as response.json in the same folder.</summary>
public static class AiAssist
{
    static string Base => Path.Combine(Job.Root(), "_ai");

    /// <summary>Whether this copy of the app may send an AI request at all: the
    /// AI help setting must not be "no" and the plan must not be the free one.</summary>
    public static bool Allowed() => UserSettings.Load().AiHelp != "no" && !SoloPlan.IsFree;

    public static string Send(object request, string? file = null) => Send(request, file, "_ai");

    /// <summary>Writes the request into its own time-stamped folder under the
    /// given folder. Requests to the AI folder are refused on the free plan.</summary>
    public static string Send(object request, string? file, string folder)
    {
        if (folder == "_ai" && SoloPlan.IsFree)
            throw new InvalidOperationException("Not sent: the AI is in the full version.");
        string dir = Path.Combine(Job.Root(), folder,
            DateTime.UtcNow.ToString("yyyyMMdd-HHmmss") + "-" + Guid.NewGuid().ToString("N")[..6]);
        Directory.CreateDirectory(dir);
        if (file != null) Disk.Copy(file, Path.Combine(dir, Path.GetFileName(file)));
        Licence.WriteSidecar(dir);
        string tmp = Path.Combine(dir, "request.tmp");
        Disk.WriteAllText(tmp, JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = true }));
        // The rename comes last, so the copied file and the sidecar are in place before
        // request.json appears.
        Disk.Move(tmp, Path.Combine(dir, "request.json"));
        return dir;
    }

    /// <summary>Who answers the AI: "this PC" by default, or the remote solver
    /// reached through the shared jobs folder.</summary>
    public static string Who()
    {
        string? s = Job.RemoteSolver();
        return s != null ? s + " (through the shared jobs folder)" : "this PC";
    }

    /// <summary>The user never sees the internal reason for a refused licence:
    /// it becomes a sentence naming what to do about it. Every other reason
    /// passes through unchanged.</summary>
    public static string Why(string why) => AiReview.LicenceRefused(why)
        ? "The Calsavel service could not confirm your licence for the AI. Open Settings › Licence to check it, then ask again."
        : why;

    /// <summary>Polls the request folder for response.json every half second.
    /// Reports elapsed seconds, the answer, or a failure; returns an action that
    /// stops waiting and removes the folder.</summary>
    public static Action Wait(string dir, Action<int> progress, Action<JsonElement> done, Action<string> failed, int timeoutS = 300, bool rawWhy = false)
    {
        if (!rawWhy)
        {
            Action<string> f0 = failed;
            // The lambda calls f0, not failed, because it would otherwise capture the reassigned
            // parameter and call itself forever.
            failed = w => f0(Why(w));
        }
        var t = new System.Windows.Forms.Timer { Interval = 500 };
        DateTime t0 = DateTime.UtcNow;
        bool warnedOff = false;
        t.Tick += (s, e) =>
        {
            int secs = (int)(DateTime.UtcNow - t0).TotalSeconds;
            string resp = Path.Combine(dir, "response.json");
            if (File.Exists(resp))
            {
                JsonElement answer;
                try
                {
                    // Clone lets the answer outlive the parsed document.
                    answer = JsonDocument.Parse(File.ReadAllText(resp)).RootElement.Clone();
                }
                catch
                {
                    // A parse failure leaves the timer running, so a response.json still being
                    // written is read again on the next tick.
                    return;
                }
                t.Stop();
                t.Dispose();
                try { Directory.Delete(dir, true); } catch { }
                // An answer without a status counts as failed.
                string status = answer.TryGetProperty("status", out JsonElement st) ? st.GetString() ?? "" : "failed";
                if (status == "done")
                {
                    done(answer);
                    return;
                }
                failed(answer.TryGetProperty("error", out JsonElement err) ? err.GetString() ?? "" : "The AI gave no answer.");
                return;
            }
            // This fires at most once, and only if nothing marked the folder "taken" after 20
            // seconds while this copy sends no jobs.
            if (secs >= 20 && !warnedOff && !File.Exists(Path.Combine(dir, "taken")) && !SoloWindows.SendJobs)
            {
                warnedOff = true;
                t.Stop();
                t.Dispose();
                try { Directory.Delete(dir, true); } catch { }
                failed("This copy of Calsavel CFD sends nothing from this PC, so the AI cannot answer here.");
                return;
            }
            if (secs > timeoutS)
            {
                t.Stop();
                t.Dispose();
                // On timeout the folder is kept and a cancel marker is written into it instead of
                // deleting it.
                try { Disk.WriteAllText(Path.Combine(dir, "cancel"), ""); } catch { }
                // Integer division: 300 seconds reads as 5 minutes and 90 as 1.
                failed($"No answer after {timeoutS / 60} minutes. Try again.");
                return;
            }
            progress(secs);
        };
        t.Start();
        return () =>
        {
            try
            {
                t.Stop();
                t.Dispose();
                Directory.Delete(dir, true);
            }
            catch { }
        };
    }
}

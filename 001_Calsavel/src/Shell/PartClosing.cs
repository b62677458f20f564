using System.IO;

namespace Calsavel.Shell;

// Closing a part, the other half of opening it: what closing keeps, the live work still
// going on its studies, and the sentences that say so.
public static class PartClosing
{
    // The studies that closing a model keeps.
    public static List<string> StudyNames(IPartModel part)
    {
        try
        {
            // Only StepPartModel has a document to read studies from. Any other model, no studies,
            // or a throw gives an empty list, never null.
            if (part is not StepPartModel m || part.Studies.Count == 0 || !Studies.HasAny(m.Doc))
            {
                return new List<string>();
            }
            return Studies.All(m.Doc).Select(s => s.Name).ToList();
        }
        catch (Exception ex)
        {
            Log.Write("close part: studies: " + ex.Message);
            return new List<string>();
        }
    }

    // "Mesh 1", "Mesh 1 and Mesh 2", "a, b and c".
    public static string Join(IReadOnlyList<string> names)
    {
        // No comma before "and"; an empty list gives an empty string.
        return names.Count switch
        {
            0 => "",
            1 => names[0],
            _ => string.Join(", ", names.Take(names.Count - 1)) + " and " + names[names.Count - 1],
        };
    }

    // The line naming the kept studies, or null where there are none.
    public static string? KeptLine(IPartModel part)
    {
        List<string> s = StudyNames(part);
        return s.Count switch
        {
            0 => null,
            1 => $"{s[0]} is kept and comes back when you open this file again.",
            _ => $"{Join(s)} are kept and come back when you open this file again.",
        };
    }

    // One job still going under this model: where it runs, and what to say about it.
    public sealed class LiveJob
    {
        public string Study;
        public string What;
        public string Folder;
        public string Status;
        public bool Mesh;
    }

    // The live work on this model's studies: runs first, then the mesh.
    public static List<LiveJob> LiveJobs(IPartModel part)
    {
        var r = new List<LiveJob>();
        if (part is not StepPartModel m || part.Studies.Count == 0)
        {
            return r;
        }
        // One failure stops the whole scan, but the jobs found before it are still returned.
        try
        {
            Calsavel.CadShape.PartDocument doc = m.Doc;
            foreach (StudyInfo s in Studies.All(doc))
            {
                foreach (RunInfo run in Studies.Runs(doc, s.Id))
                {
                    // A run without a job folder has no state on disk to read.
                    if (string.IsNullOrEmpty(run.JobFolder))
                    {
                        continue;
                    }
                    RunState st = RunState.Read(run.JobFolder);
                    // Mesh jobs are left out here; the study's own mesh job is read below.
                    if (st.Live && !st.IsMesh)
                    {
                        r.Add(new LiveJob { Study = s.Name, What = $"Run {run.N}", Folder = run.JobFolder, Status = st.Status });
                    }
                }
                string mf = Store.ReadMeshJobOf(doc, s.Id).job;
                if (!string.IsNullOrEmpty(mf))
                {
                    RunState mst = RunState.Read(mf);
                    if (mst.Live)
                    {
                        r.Add(new LiveJob { Study = s.Name, What = "mesh", Folder = mf, Status = mst.Status, Mesh = true });
                    }
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write("close part: jobs: " + ex.Message);
        }
        return r;
    }

    // One job's sentence, "queued" where the job has not started yet.
    public static string JobLine(LiveJob j)
    {
        // What is not used for the mesh; the head is always "<study>'s mesh".
        string head = j.Mesh ? j.Study + "'s mesh" : j.Study + "'s " + j.What;
        // Any status other than exactly "queued" reads as running or being made.
        bool queued = j.Status == "queued";
        if (j.Mesh)
        {
            return queued
                ? head + " is queued: it is made in turn while Calsavel is open, and it is the study's mesh when you open this file again."
                : head + " is being made: it goes on while Calsavel is open, and it is the study's mesh when you open this file again.";
        }
        return queued
            ? head + " is queued: it starts in turn while Calsavel is open, and its results are listed again when you open this file again."
            : head + " is running: it goes on while Calsavel is open, and its results are listed again when you open this file again.";
    }

    // The lines for the live jobs, then the kept studies.
    public static string[] OpenAnotherLines(IPartModel part)
    {
        // Job lines come first and the kept line last; the array is empty when there are neither.
        var r = LiveJobs(part).Select(JobLine).ToList();
        string? keep = KeptLine(part);
        if (keep != null)
        {
            r.Add(keep);
        }
        return r.ToArray();
    }

    // What opening a model brought back: its studies, each with its mesh state and its
    // runs as read from disk, and the part's saved date.
    public static string? OpenedLine(IPartModel part, DateTime? savedUtc)
    {
        if (part is not StepPartModel m)
        {
            return null;
        }
        var ps = new List<(string N, string S)>();
        try
        {
            Calsavel.CadShape.PartDocument doc = m.Doc;
            if (part.Studies.Count > 0 && Studies.HasAny(doc))
            {
                foreach (StudyInfo s in Studies.All(doc))
                {
                    ps.Add((s.Name, StateOf(doc, s.Id)));
                }
            }
        }
        catch (Exception ex)
        {
            Log.Write("opened line: " + ex.Message);
        }
        // The saved UTC time is turned into local time first. The invariant culture keeps English
        // month abbreviations whatever the UI culture.
        string date = savedUtc is DateTime w ? " from " + w.ToLocalTime().ToString("d MMM yyyy", System.Globalization.CultureInfo.InvariantCulture) : "";
        // A failure reading the studies falls through to the "no study yet" line.
        return ps.Count switch
        {
            0 => "Opened with its saved project" + date + " (no study yet)",
            1 => $"Opened with {ps[0].N}{date} ({ps[0].S})",
            _ => $"Opened with {ps.Count} studies{date}: {Join(ps.Select(p => p.N + " (" + p.S + ")").ToList())}",
        };
    }

    private static string StateOf(Calsavel.CadShape.PartDocument doc, string sid)
    {
        string ms = "not meshed";
        try
        {
            string f = Store.ReadMeshJobOf(doc, sid).job;
            if (!string.IsNullOrEmpty(f))
            {
                RunState st = RunState.Read(f);
                // Live wins over status, and only "done" counts as meshed. Any other status, a
                // throw, or no folder leaves "not meshed".
                ms = st.Live ? "meshing" : st.Status == "done" ? "meshed" : "not meshed";
            }
        }
        catch
        {
        }
        int runs = 0;
        try
        {
            // A run counts only while its folder exists and its status is one of these five.
            runs = Studies.Runs(doc, sid).Count(r => !string.IsNullOrEmpty(r.JobFolder)
                && Directory.Exists(r.JobFolder)
                && RunState.Read(r.JobFolder).Status is "done" or "stopped" or "failed" or "running" or "queued");
        }
        catch
        {
        }
        // Counted runs imply a mesh, so the study reads as meshed even where its mesh job shows
        // none.
        if (ms == "not meshed" && runs > 0)
        {
            ms = "meshed";
        }
        // This gives, for example, "meshed, 2 runs" or "not meshed, no runs".
        return ms + ", " + (runs == 1 ? "1 run" : runs == 0 ? "no runs" : runs + " runs");
    }
}

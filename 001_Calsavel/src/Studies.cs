using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Calsavel.CadShape;
using Attribute = Calsavel.CadShape.Attribute;

namespace Calsavel;

public static class Studies
{
    const string ListSet = "Calsavel.Studies";
    const string RunsSet = "Calsavel.Runs";

    // The study list: "Calsavel.Studies" holds one line per study (id, name, question, folder),
    // which one is active and the next free number.
    public static List<StudyInfo> All(PartDocument doc)
    {
        var list = new List<StudyInfo>();
        if (doc.AttributeSets.NameIsUsed[ListSet])
        {
            var set = doc.AttributeSets[ListSet];
            if (set.NameIsUsed["list"])
            {
                foreach (var line in ((string)set["list"].Value).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                {
                    // Fields are tab-separated. A line with only an id takes the id as its name,
                    // and an empty folder field reads as null.
                    var p = line.Split('\t');
                    list.Add(new StudyInfo
                    {
                        Id = p[0],
                        Name = p.Length > 1 ? p[1] : p[0],
                        Question = p.Length > 2 ? p[2] : "",
                        Folder = p.Length > 3 && p[3].Length > 0 ? p[3] : null,
                    });
                }
            }
        }
        // All never returns an empty list: with no stored list there is one made-up Study 1 with
        // id s1, so callers can take [0] and Max.
        if (list.Count == 0)
            list.Add(new() { Id = "s1", Name = "Study 1", Question = "" });
        return list;
    }

    public static bool HasAny(PartDocument doc)
    {
        try
        {
            var a = doc.AttributeSets;
            return a.NameIsUsed[ListSet] || a.NameIsUsed["Calsavel.Flow"]
                || a.NameIsUsed["Calsavel.Study"] || a.NameIsUsed["Calsavel.Job"]
                || a.NameIsUsed["Calsavel.Results"];
        }
        catch { return false; }
    }

    public static string ActiveId(PartDocument doc)
    {
        try
        {
            if (doc.AttributeSets.NameIsUsed[ListSet] && doc.AttributeSets[ListSet].NameIsUsed["active"])
            {
                var id = (string)doc.AttributeSets[ListSet]["active"].Value;
                if (All(doc).Any(x => x.Id == id)) return id;
            }
        }
        catch { }
        return All(doc)[0].Id;
    }

    public static StudyInfo Active(PartDocument doc)
    {
        var id = ActiveId(doc);
        return All(doc).First(x => x.Id == id);
    }

    // The number after the s ("s3" -> 3). 0 for anything else.
    public static int Number(string id)
    {
        // The first character is skipped whatever it is, so "t3" also gives 3. "s" and "sx" give
        // 0.
        return id != null && id.Length > 1 && int.TryParse(id.AsSpan(1), out var n) ? n : 0;
    }

    // The number for a name that is free: the first "Study N" nobody uses, among the
    // names and the folders already there.
    public static int NameNumber(PartDocument doc)
    {
        // Without any Calsavel set the made-up Study 1 from All is not counted, so a fresh part
        // starts at 1.
        var taken = (HasAny(doc) ? All(doc).Select(x => x.Name) : []).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // The search starts at the count plus one, not at 1. With "Study 1" and "Study 3" it
        // starts at 3, finds it taken and returns 4.
        int n = taken.Count + 1;
        while (taken.Contains("Study " + n) || FolderTaken(doc, "Study " + n)) n++;
        return n;
    }

    static bool FolderTaken(PartDocument doc, string name)
    {
        try { return Directory.Exists(Path.Combine(ResultsRoot(doc), DirOf(name))); }
        catch { return false; }
    }

    public static int NextNumber(PartDocument doc)
    {
        int next = 0;
        try
        {
            if (doc.AttributeSets.NameIsUsed[ListSet] && doc.AttributeSets[ListSet].NameIsUsed["next"])
                next = (int)doc.AttributeSets[ListSet]["next"].Value;
        }
        catch { }
        // The stored counter is floored by the highest id. Ids s1 and s4 with a stored 3 give 5.
        int floor = All(doc).Max(x => Number(x.Id)) + 1;
        return Math.Max(next, floor);
    }

    static void Save(PartDocument doc, List<StudyInfo> list, string active, int next = 0)
    {
        // Read before the set is deleted below. Otherwise a call without a counter would drop it.
        // The stored counter never goes down: stored 7 and passed 0 writes 7.
        next = Math.Max(next, NextNumberOrZero(doc));
        // The whole set is rewritten. Only list, active and next survive a Save.
        if (doc.AttributeSets.NameIsUsed[ListSet]) doc.AttributeSets[ListSet].Delete();
        var set = doc.AttributeSets.Add(ListSet);
        // Names go through Plain so a tab or newline cannot split a line or field. The folder
        // field is written only when set, so a line has three or four fields.
        set.Add("list", ValueTypeEnum.kStringType,
            string.Join("\n", list.Select(x => $"{x.Id}\t{Plain(x.Name)}\t{x.Question}" + (x.Folder != null ? "\t" + x.Folder : ""))));
        set.Add("active", ValueTypeEnum.kStringType, active);
        // With no counter stored, NextNumber falls back to the floor from the ids.
        if (next > 0) set.Add("next", ValueTypeEnum.kIntegerType, next);
    }

    // The counter survives a write that does not carry it.
    static int NextNumberOrZero(PartDocument doc)
    {
        try
        {
            return doc.AttributeSets.NameIsUsed[ListSet] && doc.AttributeSets[ListSet].NameIsUsed["next"]
                ? (int)doc.AttributeSets[ListSet]["next"].Value
                : 0;
        }
        catch { return 0; }
    }

    public static string StudyFolder(PartDocument doc) => System.IO.Path.Combine(ResultsRoot(doc), Active(doc).Dir);

    // The folder for a study name: the cleaned name itself when it is safe as it is,
    // otherwise a safe form of it.
    public static string CleanName(string n) => Clean(n);
    static string Plain(string n) => (n ?? "").Replace('\t', ' ').Replace('\n', ' ').Replace('\r', ' ').Trim();
    public static string DirOf(string n)
    {
        var d = Clean(n);
        // The cleaned name is used only when cleaning changed nothing and it passes the safety
        // check. "A/B" cleans to "A B", which differs from "A/B", so the safe form is used.
        return d == Plain(n) && SoloFileName.IsSafe(d, int.MaxValue) ? d : SoloFileName.Safe(Plain(n), "Study", int.MaxValue);
    }
    /// <summary>
    /// Each forbidden character becomes a space, so "a//b" gives "a  b" with two spaces. Only the
    /// ends are trimmed.
    /// </summary>
    static string Clean(string n) => string.Join(" ",
        (n ?? "").Split('\t', '\n', '\r', '/', '\\', ':', '*', '?', '"', '<', '>', '|')).Trim();

    public static void SetActive(PartDocument doc, string id) => Save(doc, All(doc), id);

    public static StudyInfo Create(PartDocument doc, string name, string question)
    {
        if (!HasAny(doc))
        {
            // The first study of a part: the work that went in before counts as Study 1.
            ClearOrphans(doc);
            var first = new StudyInfo { Id = "s1", Name = UniqueName(doc, [], string.IsNullOrWhiteSpace(name) ? "Study 1" : name), Question = question ?? "" };
            // The counter starts at 2 so the next study made is s2.
            Save(doc, [first], "s1", 2);
            Lost.Forget(doc, "s1");
            return first;
        }
        var list = All(doc);
        int n = NextNumber(doc);
        // The default name takes the same number as the new id. The new study becomes the active
        // one.
        var s = new StudyInfo { Id = "s" + n, Name = UniqueName(doc, list, string.IsNullOrWhiteSpace(name) ? "Study " + n : name), Question = question ?? "" };
        list.Add(s);
        Save(doc, list, s.Id, n + 1);
        Lost.Forget(doc, s.Id);
        return s;
    }

    static string UniqueName(PartDocument doc, List<StudyInfo> list, string name)
    {
        // Runs of whitespace become one space, and a cut at 60 characters drops trailing spaces
        // and hyphens.
        name = System.Text.RegularExpressions.Regex.Replace(Plain(name), @"\s+", " ").Trim();
        if (name.Length > 60) name = name[..60].TrimEnd(' ', '-');
        if (name.Length == 0) name = "Study";
        string final = name;
        int n = 2;
        // Clashes are case-insensitive and get " (2)", " (3)", and so on: "Wing" taken gives "Wing
        // (2)". The suffix can take a name past 60 characters. With no document only the list is
        // checked, not folders on disk.
        while (list.Any(x => x.Name.Equals(final, StringComparison.OrdinalIgnoreCase))
               || (doc != null && FolderTaken(doc, final)))
            final = $"{name} ({n++})";
        return final;
    }
    static string UniqueName(List<StudyInfo> list, string name) => UniqueName(null, list, name);

    public static void Rename(PartDocument doc, string id, string name)
    {
        var list = All(doc);
        var s = list.First(x => x.Id == id);
        // Set only when empty, so later renames keep the folder fixed by the first one.
        s.Folder ??= s.Dir; // keep the folders it has, even a leftover one
        // The study's own current name does not block the new one.
        s.Name = UniqueName(list.Where(x => x.Id != id).ToList(), name);
        Save(doc, list, ActiveId(doc));
    }

    // Everything a study holds, on a second study under the same question; the original
    // stays the same as it was.
    public static StudyInfo Duplicate(PartDocument doc, string id)
    {
        var src = All(doc).First(x => x.Id == id);
        var copy = Create(doc, src.Name + " (copy)", src.Question);
        foreach (var set in Store.StudyScopedSets)
        {
            var from = Store.Key(set, id);
            if (!doc.AttributeSets.NameIsUsed[from]) continue;
            var to = Store.Key(set, copy.Id);
            // A leftover set already under the copy's id is replaced, not merged.
            if (doc.AttributeSets.NameIsUsed[to]) doc.AttributeSets[to].Delete();
            var s = doc.AttributeSets.Add(to);
            foreach (Attribute a in doc.AttributeSets[from])
                s.Add(a.Name, a.ValueType, a.Value);
        }
        Store.CopyBodies(doc, id, copy.Id);
        // The copy moves to just after its source and stays active, as Create left it. If this
        // fails the copy stays at the end of the list.
        try
        {
            var list = All(doc);
            var moved = list.First(x => x.Id == copy.Id);
            list.Remove(moved);
            list.Insert(list.FindIndex(x => x.Id == id) + 1, moved);
            Save(doc, list, ActiveId(doc));
        }
        catch { }
        return copy;
    }

    public static void Delete(PartDocument doc, string id)
    {
        var list = All(doc);
        // All of this study's attributes go with it.
        foreach (var set in Store.StudyScopedSets.Append(RunsSet))
        {
            var own = Store.Key(set, id);
            if (doc.AttributeSets.NameIsUsed[own])
                doc.AttributeSets[own].Delete();
        }
        // A model body is never lost with a study: when study 1 goes, every other study
        // that has no bodies of its own gets a copy of them first.
        if (id == "s1")
            foreach (var other in list.Where(x => x.Id != "s1"))
            {
                if (!Store.AnyBodyRole(doc, other.Id)) Store.CopyBodies(doc, "s1", other.Id);
            }
        Store.DeleteBodies(doc, id);
        list.RemoveAll(x => x.Id == id);
        // When the last study goes, the list and job sets are removed, and All again returns the
        // made-up Study 1.
        if (list.Count == 0)
        {
            foreach (var set in new[] { ListSet, "Calsavel.Job" })
                if (doc.AttributeSets.NameIsUsed[set]) doc.AttributeSets[set].Delete();
            ClearOrphans(doc);
            return;
        }
        // ActiveId still checks against the stored list, which holds the deleted study until this
        // Save, so it can return id here. The first remaining study then becomes active.
        Save(doc, list, ActiveId(doc) == id ? list[0].Id : ActiveId(doc));
        // Runs after Save so the known ids are the new list.
        ClearOrphans(doc);
    }

    // Model attributes carry a study's id in their name. Sets of studies that no longer
    // exist are taken away for good. Names that carry no study are other add-ins' and stay.
    public static void ClearOrphans(PartDocument doc)
    {
        try
        {
            // With no list set nothing is known, so every study-scoped set is removed.
            var known = doc.AttributeSets.NameIsUsed[ListSet]
                ? All(doc).Select(x => x.Id).ToHashSet() : new HashSet<string>();
            var scoped = Store.StudyScopedSets.Append(RunsSet).ToList();
            var gone = new List<string>();
            foreach (AttributeSet set in doc.AttributeSets)
            {
                var name = set.Name;
                foreach (var s in scoped)
                    if (name == s) { if (!known.Contains("s1")) gone.Add(name); }
                    else if (name.StartsWith(s + ".s") && !known.Contains(name[(s.Length + 1)..])) gone.Add(name);
            }
            // Deleted after the loop, not while enumerating. One failure does not stop the rest.
            foreach (var n in gone.Distinct()) { try { doc.AttributeSets[n].Delete(); } catch { } }
            // Bodies keep their own attributes, so it happens there as it does on the part.
            foreach (SurfaceBody b in doc.ComponentDefinition.SurfaceBodies)
            {
                var gone2 = new List<string>();
                foreach (AttributeSet set in b.AttributeSets)
                    if (set.Name == "Calsavel.Body" ? !known.Contains("s1") : set.Name.StartsWith("Calsavel.Body.s") && !known.Contains(set.Name[("Calsavel.Body".Length + 1)..]))
                        gone2.Add(set.Name);
                foreach (var n in gone2) { try { b.AttributeSets[n].Delete(); } catch { } }
            }
            if (gone.Count > 0) Log.Write("orphan study sets removed: " + string.Join(", ", gone.Distinct()));
        }
        catch (Exception e) { Log.Write("orphan sets: " + e.Message); }
    }

    public sealed class StudyFolders
    {
        public string Root;
        public List<string> results = [], jobs = [];
    }

    // The current folders of one study: its results folders inside the part's folder and
    // the job folders of its runs.
    public static StudyFolders FoldersOf(PartDocument doc, string id)
    {
        var r = new StudyFolders();
        try
        {
            var st = All(doc).FirstOrDefault(x => x.Id == id);
            if (st == null) return r;
            r.Root = ResultsRoot(doc);
            var studyRuns = Runs(doc, id, false);
            // Both the current and the old study folder are tried, plus the parent of each run
            // folder.
            var cands = new List<string> { Path.Combine(r.Root, st.Dir), Path.Combine(r.Root, st.OldDir) };
            foreach (var x in studyRuns) if (!string.IsNullOrEmpty(x.RunFolder))
                cands.Add(Path.GetDirectoryName(x.RunFolder));
            // Inside our folder is not enough: folders of runs that are not ours stay.
            // A folder whose owner cannot be read counts as ours.
            var root = Path.GetFullPath(r.Root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            var notMine = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var x in studyRuns)
                try
                {
                    if (!string.IsNullOrEmpty(x.RunFolder) && !Calsavel.AddInServer.OwnFolders(doc, x.JobFolder, x.RunFolder).Item1)
                        notMine.Add(Path.GetFullPath(Path.GetDirectoryName(x.RunFolder)).TrimEnd('\\', '/'));
                }
                catch { }
            r.results = cands.Where(d => !string.IsNullOrEmpty(d) && Directory.Exists(d))
                .Select(d => Path.GetFullPath(d).TrimEnd('\\', '/'))
                .Where(d => d.StartsWith(root, StringComparison.OrdinalIgnoreCase) && !notMine.Contains(d))
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();

            // Job folder names may come in either form, so both prefixes are accepted.
            var jobPrefix = PartName(doc) + " · " + Clean(st.Name) + " · "; // the job's own "{part} · {study} · {level} · …"
            var soloPrefix = SoloFileName.Safe(PartName(doc), "Part", int.MaxValue) + " · " + SoloFileName.Safe(st.Name, "Study", int.MaxValue) + " · ";
            // A job folder that another kept study also remembers (a pasted study) is that
            // other study's, whatever its name suggests.
            var others = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var o in All(doc).Where(x => x.Id != id))
            {
                foreach (var x in Runs(doc, o.Id, false)) if (!string.IsNullOrEmpty(x.JobFolder)) others.Add(x.JobFolder);
                var jf = Store.ReadMeshJobOf(doc, o.Id).Item1;
                if (!string.IsNullOrEmpty(jf)) others.Add(jf);
            }
            var jobCands = studyRuns.Select(x => x.JobFolder).Append(Store.ReadMeshJobOf(doc, id).Item1);
            // A job folder must exist, carry one of the prefixes, be claimed by no other study and
            // pass the ownership check.
            r.jobs = jobCands.Where(j => !string.IsNullOrEmpty(j) && !others.Contains(j) && Directory.Exists(j)
                    && (Path.GetFileName(j.TrimEnd('\\', '/')).StartsWith(jobPrefix, StringComparison.OrdinalIgnoreCase)
                        || Path.GetFileName(j.TrimEnd('\\', '/')).StartsWith(soloPrefix, StringComparison.OrdinalIgnoreCase))
                    && Calsavel.AddInServer.OwnFolders(doc, j, null).Item2)
                .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        }
        catch (Exception e) { Log.Write("study folders: " + e.Message); }
        // After an error, what was filled so far is returned, possibly with Root set and empty
        // lists.
        return r;
    }

    public static void DeleteFolders(StudyFolders f)
    {
        foreach (var dir in f.results.Concat(f.jobs))
            try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
            catch (Exception e) { Log.Write("delete study: " + dir + ": " + e.Message); }
        // A job is forgotten only if its folder is really gone.
        foreach (var j in f.jobs) if (!Directory.Exists(j)) Job.Forget(j); // deleted job folders are forgotten too
        try
        {
            // The root goes only when nothing but the marker is left in it.
            if (!string.IsNullOrEmpty(f.Root) && Directory.Exists(f.Root) && !Directory.EnumerateFileSystemEntries(f.Root).Any(x => Path.GetFileName(x) != MarkerFile))
                Directory.Delete(f.Root, true); // the marker is ours; it goes with the folder
        }
        catch (Exception e) { Log.Write("delete study: root: " + e.Message); }
        if (f.results.Count + f.jobs.Count > 0) Log.Write("delete study: removed " + string.Join(", ", f.results.Concat(f.jobs)));
    }

    // Runs of a study, oldest first. Set "Calsavel.Runs.<studyId>", attribute run<N>.
    public static List<RunInfo> Runs(PartDocument doc, string studyId = null, bool asRecorded = false)
    {
        studyId ??= ActiveId(doc);
        var name = Store.Key(RunsSet, studyId);
        var list = new List<RunInfo>();
        if (doc.AttributeSets.NameIsUsed[name])
        {
            string dir = null, folder = null;
            // Ours calls Runs with asRecorded true, and ResultsRoot calls Ours. Only the
            // not-as-recorded path reaches ResultsRoot, so Ours must keep passing true or the two
            // would call each other without end.
            if (!asRecorded)
                try
                {
                    var s = All(doc).FirstOrDefault(x => x.Id == studyId);
                    if (s != null) folder = s.Dir;
                    // No study folder is given for an unsaved part, so Beside leaves runs as
                    // recorded.
                    if (s != null && !string.IsNullOrEmpty(doc.FullFileName)) dir = Path.Combine(ResultsRoot(doc), s.Dir);
                }
                catch { }
            // Unreadable entries are skipped.
            foreach (Attribute a in doc.AttributeSets[name])
                try
                {
                    var d = JsonSerializer.Deserialize<RunDto>((string)a.Value);
                    list.Add(SoloRunCopies.Fallback(doc, Beside(d.ToRun(), dir), folder));
                }
                catch { }
        }
        else if (studyId == "s1")
        {
            var job = Store.ReadLegacyJob(doc);
            if (job != null) list.Add(new RunInfo { N = 1, JobFolder = job.Folder, Submitted = job.Submitted, GeometryHash = job.GeometryHash, EstCells = job.EstCells, EstMinutes = job.EstMinutes, Level = "Standard" });
        }
        // Sorted by N, whatever order the attributes are in.
        return list.OrderBy(r => r.N).ToList();
    }

    // The newest recorded run of a study: never-ran drafts (nothing behind them: no solve
    // started at all) count only when nothing else is there.
    public static RunInfo LastRun(PartDocument doc, string studyId = null)
    {
        var runs = Runs(doc, studyId);
        for (int i = runs.Count - 1; i >= 0; i--)
            if (!NeverRan(runs[i])) return runs[i];
        // Only drafts, or no runs at all: the last draft, or null.
        return runs.LastOrDefault();
    }

    // A run nothing ever started: no results, no job folder (and so no state file), or a
    // state that says "cancelled" or "queued, asked to stop". That is what a draft leaves
    // behind, whatever its order in the set was.
    static bool NeverRan(RunInfo r)
    {
        try
        {
            // Any summary means the run ran.
            if (File.Exists(Path.Combine(ResultsDir(r) ?? "", "summary.json"))) return false;
            // Without a state file it never ran only when neither folder exists.
            if (!File.Exists(Path.Combine(r.JobFolder ?? "", "job.json")))
                return !Directory.Exists(r.RunFolder ?? "") && !Directory.Exists(r.JobFolder ?? "");
            using var doc = JsonDocument.Parse(RunState.ReadShared(Path.Combine(r.JobFolder, "job.json")));
            var status = doc.RootElement.TryGetProperty("status", out var s) ? s.GetString() : null;
            return status == "cancelled" || (status == "queued" && File.Exists(Path.Combine(r.JobFolder, "cancel")));
        }
        catch { return false; }
    }

    // A recorded run folder that is found by its name inside this study's folder is taken
    // from there.
    static RunInfo Beside(RunInfo r, string studyDir)
    {
        static string F(string x) => Path.GetFullPath(x).TrimEnd(Path.DirectorySeparatorChar);
        // Without a study folder or run folder the run comes back unchanged.
        if (r == null || studyDir == null || string.IsNullOrEmpty(r.RunFolder)) return r;
        try
        {
            // Looks up the recorded folder's last name inside the study folder. "…\Study 1\Run 2 ·
            // …" is looked for as "<study folder>\Run 2 · …".
            var local = Path.Combine(studyDir, Path.GetFileName(r.RunFolder.TrimEnd(Path.DirectorySeparatorChar, '/')));
            if (!Directory.Exists(local)) return r;
            // The job folder moves along when it was the run folder itself, or is missing.
            if (string.Equals(F(local), F(r.RunFolder), StringComparison.OrdinalIgnoreCase)) return r;
            if (string.IsNullOrEmpty(r.JobFolder) || string.Equals(F(r.JobFolder), F(r.RunFolder), StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrEmpty(r.JobFolder) || !Directory.Exists(r.JobFolder))
                r.JobFolder = local;
            // Only the returned run changes; the stored entry keeps its recorded paths.
            r.RunFolder = local;
        }
        catch { }
        return r;
    }

    // Removes the recorded run with this job folder; returns the removed run, or null.
    public static RunInfo RemoveRun(PartDocument doc, string jobFolder)
    {
        foreach (var s in All(doc))
        {
            // Compared with the job folder as Runs returns it, which may already be the relocated
            // one. The run counter is left alone, so the number is not reused.
            var run = Runs(doc, s.Id).FirstOrDefault(x => string.Equals(x.JobFolder, jobFolder, StringComparison.OrdinalIgnoreCase));
            if (run == null) continue;
            var set = Store.Key(RunsSet, s.Id);
            if (doc.AttributeSets.NameIsUsed[set] && doc.AttributeSets[set].NameIsUsed["run" + run.N])
                doc.AttributeSets[set]["run" + run.N].Delete();
            return run;
        }
        return null;
    }

    // Numbers are never used twice, not even after a deletion: the counter goes on beside
    // the runs, and the highest number found there floors it.
    public static int NextRunNumber(PartDocument doc, string studyId = null)
    {
        studyId ??= ActiveId(doc);
        // Recorded runs 1 and 2 with a kept counter of 5 give 6.
        int n = Runs(doc, studyId).Select(x => x.N).DefaultIfEmpty(0).Max();
        try
        {
            var set = Store.Key(RunCountSet, studyId);
            if (doc.AttributeSets.NameIsUsed[set])
                foreach (Attribute a in doc.AttributeSets[set])
                    if (a.Name == "n") n = Math.Max(n, Convert.ToInt32(a.Value));
        }
        catch { }
        return n + 1;
    }

    const string RunCountSet = "Calsavel.RunCount";

    // The counter set, on its own, so losing a run from the documents list cannot lose the
    // number that keeps the next one unique.
    internal static void KeepRunNumber(PartDocument doc, string studyId, int n)
    {
        try
        {
            var name = Store.Key(RunCountSet, studyId);
            // The set is recreated so it holds just the one n.
            if (doc.AttributeSets.NameIsUsed[name]) doc.AttributeSets[name].Delete();
            doc.AttributeSets.Add(name).Add("n", ValueTypeEnum.kIntegerType, n);
        }
        catch { }
    }

    // Joins recorded runs back with their solve folders after the Results folder has gone
    // somewhere else; the part carries the recorded folders and nothing else does. Returns
    // the number of runs followed forward.
    public static int Relocate(PartDocument doc)
    {
        int fixed_ = 0;
        try
        {
            var root = ResultsRoot(doc);
            foreach (var s in All(doc))
            {
                var set = Store.Key(RunsSet, s.Id);
                if (!doc.AttributeSets.NameIsUsed[set]) continue;
                foreach (Attribute a in doc.AttributeSets[set])
                {
                    RunDto d;
                    try { d = JsonSerializer.Deserialize<RunDto>(a.Value.ToString()); } catch { continue; }
                    // Only runs whose recorded folder is gone are followed.
                    if (string.IsNullOrEmpty(d?.run) || Directory.Exists(d.run)) continue;
                    var leaf = Path.GetFileName(d.run.TrimEnd(Path.DirectorySeparatorChar, '/'));
                    var here = Path.Combine(root, s.Dir, leaf);
                    // The old study folder name is tried after the current one.
                    if (!Directory.Exists(here)) here = Path.Combine(root, s.OldDir, leaf);
                    if (!Directory.Exists(here)) continue;
                    d.run = here;
                    if (string.IsNullOrEmpty(d.job) || !Directory.Exists(d.job)) d.job = here;
                    // Unlike Runs, this writes the new paths back into the part.
                    a.Value = JsonSerializer.Serialize(d);
                    fixed_++;
                }
            }
        }
        catch (Exception e) { Log.Write("relocate runs: " + e.Message); }
        return fixed_;
    }

    // Records a run with its folders. Returns the run with its number (N) set.
    public static RunInfo AddRun(PartDocument doc, RunInfo r, string studyId = null)
    {
        studyId ??= ActiveId(doc);
        // Read before anything is written. When no runs set exists yet, these runs, such as the
        // older single job, are written into the new set first.
        var list = Runs(doc, studyId);
        r.N = NextRunNumber(doc, studyId);
        // The number is kept on its own before the run is recorded.
        KeepRunNumber(doc, studyId, r.N);
        var set = Store.Key(RunsSet, studyId);
        if (!doc.AttributeSets.NameIsUsed[set])
        {
            var ra = doc.AttributeSets.Add(set);
            foreach (var x in list)
                ra.Add("run" + x.N, ValueTypeEnum.kStringType, JsonSerializer.Serialize(RunDto.From(x)));
        }
        doc.AttributeSets[set].Add("run" + r.N, ValueTypeEnum.kStringType, JsonSerializer.Serialize(RunDto.From(r)));
        return r;
    }

    sealed class RunDto
    {
        /// <summary>
        /// The lowercase names are the stored JSON keys. Renaming one leaves older entries reading
        /// it as its default.
        /// </summary>
        public int n { get; set; }
        public string job { get; set; }
        public string run { get; set; }
        public string submitted { get; set; }
        public string hash { get; set; }
        public string geom { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string shape { get; set; }
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public string gshape { get; set; }
        public string level { get; set; }
        public bool quick { get; set; }
        public long cells { get; set; }
        public double minutes { get; set; }
        public static RunDto From(RunInfo r) => new()
        {
            n = r.N, job = r.JobFolder, run = r.RunFolder, submitted = r.Submitted,
            hash = Steps.Split(r.GeometryHash).Item1, geom = Steps.Split(r.PartHash).Item1,
            shape = Steps.ShapeFor(r.GeometryHash), gshape = Steps.ShapeFor(r.PartHash),
            level = r.Level, quick = r.Quick, cells = r.EstCells, minutes = r.EstMinutes
        };
        public RunInfo ToRun() => new()
        {
            N = n, JobFolder = job, RunFolder = run, Submitted = submitted,
            GeometryHash = Steps.Rejoin(hash, shape), PartHash = Steps.Rejoin(geom, gshape),
            Level = level, Quick = quick, EstCells = cells, EstMinutes = minutes
        };
    }

    // ============================================================================ files ==

    // Where a study's results live: one folder per part, "<part> · Calsavel", and inside it
    // one folder per study, named after the study. A study that kept its old folder name
    // still finds its runs there.

    // The part's results folder, in the place the user settings choose.
    public static string ResultsRoot(PartDocument doc)
    {
        var settings = UserSettings.Load();
        // Beside the part only when it is saved. Otherwise the chosen folder, or the default when
        // none is set.
        string baseDir = (settings.ResultsBesidePart || string.IsNullOrWhiteSpace(settings.ResultsFolder)) && !string.IsNullOrEmpty(doc.FullFileName)
            ? SoloPaths.Under(new[] { "Results" })
            : string.IsNullOrWhiteSpace(settings.ResultsFolder) ? Disk.MineUnlessSynced("Results") : settings.ResultsFolder;
        string part = PartName(doc);
        // Tries "<part> · Calsavel", then "<part> (2) · Calsavel", up to (99), and takes the first
        // that is free or this part's.
        for (int i = 1; i < 100; i++)
        {
            string dir = Path.Combine(baseDir, (i == 1 ? part : $"{part} ({i})") + " · Calsavel");
            if (!Directory.Exists(dir) || Ours(doc, dir)) return dir;
        }
        // With all 99 names taken by others, the first name is used anyway.
        return Path.Combine(baseDir, part + " · Calsavel");
    }

    public const string MarkerFile = ".calsavel-part.json";

    // Which part a folder belongs to: its marker, or, before one was written, a study in it
    // that remembers this exact document.
    static string DocId(PartDocument doc)
    {
        try { return doc.InternalName; }
        catch { return null; }
    }

    static bool Ours(PartDocument doc, string root)
    {
        try
        {
            string marker = Path.Combine(root, MarkerFile);
            if (File.Exists(marker))
            {
                using var m = JsonDocument.Parse(File.ReadAllText(marker));
                return m.RootElement.TryGetProperty("part_id", out var pid)
                    && (pid.GetString() == DocId(doc) || pid.GetString() == doc.Part?.PartId);
            }
            // An unmarked folder with a study of this document is still this part's: renaming
            // the part must not start a second folder for what is already there.
            string full = Path.GetFullPath(root).TrimEnd('\\', '/') + Path.DirectorySeparatorChar;
            // Runs as recorded, without ResultsRoot. A folder holding any recorded run folder of
            // this document counts as this part's.
            return All(doc).Any(st => Runs(doc, st.Id, true).Any(r =>
                !string.IsNullOrEmpty(r.RunFolder) && Path.GetFullPath(r.RunFolder).StartsWith(full, StringComparison.OrdinalIgnoreCase)));
        }
        catch { return false; }
    }

    static void ClaimRoot(PartDocument doc, string root)
    {
        try
        {
            string marker = Path.Combine(root, MarkerFile);
            // An existing marker is never overwritten.
            if (File.Exists(marker)) return;
            Directory.CreateDirectory(root);
            Disk.WriteAllText(marker, JsonSerializer.Serialize(new { part_id = DocId(doc), part = PartName(doc), file = doc.FullFileName, claimed = DateTime.UtcNow.ToString("u") }));
            try { File.SetAttributes(marker, FileAttributes.Hidden); } catch { }
        }
        catch (Exception e) { Log.Write("results folder marker: " + e.Message); }
    }

    public static string RunFolderFor(PartDocument doc, StudyInfo st, int n, string level, bool quick)
    {
        string root = ResultsRoot(doc);
        ClaimRoot(doc, root);
        string studyDir = st.Dir;
        // The time uses dots, as a colon is not allowed in Windows file names.
        return Path.Combine(root, studyDir, $"Run {n} · {(quick ? "Quick look" : level)} · {DateTime.Now:yyyy-MM-dd HH.mm}");
    }

    // Where the run's results live: the run folder once its results are complete there;
    // otherwise the results folder of the job it came from.
    public static string ResultsDir(RunInfo r)
    {
        if (r == null) return null;
        // The run folder counts only once summary.json is there, the last file CollectResults
        // writes.
        if (!string.IsNullOrEmpty(r.RunFolder) && File.Exists(Path.Combine(r.RunFolder, "summary.json")))
            return r.RunFolder;
        return Path.Combine(r.JobFolder ?? "", "results");
    }

    public static string PartName(PartDocument doc)
    {
        string file = !string.IsNullOrEmpty(doc?.FullFileName)
            ? Path.GetFileNameWithoutExtension(doc.FullFileName)
            : doc?.DisplayName;
        string name = file ?? "";
        // A display name can still carry the extension.
        if (name.EndsWith(".ipt", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".iam", StringComparison.OrdinalIgnoreCase))
            name = name[..^4];
        if (!string.IsNullOrWhiteSpace(name))
            return new string(name.Where(c => !Path.GetInvalidFileNameChars().Contains(c)).ToArray());
        return "Unsaved part";
    }

    // ---- 3D data (results/view3d/) and finished answers folded into their run folder ------

    // Whether a 3D result folder holds every file its meta.json lists at the recorded length,
    // with the bytes there and the bytes wanted. A meta.json without a file list counts as
    // complete when grid.bin and surface.bin are there.
    public static (bool complete, long have, long want) View3dState(string dir)
    {
        try
        {
            var metaPath = Path.Combine(dir ?? "", "meta.json");
            if (!File.Exists(metaPath)) return (false, 0, 0);
            using var meta = JsonDocument.Parse(File.ReadAllText(metaPath));
            if (!meta.RootElement.TryGetProperty("files", out var files))
                return (new[] { "grid.bin", "surface.bin" }.All(n => File.Exists(Path.Combine(dir, n))), 0, 0);
            long have = 0, want = 0;
            bool complete = true;
            foreach (var p in files.EnumerateObject())
            {
                long wantOne = p.Value.GetInt64();
                want += wantOne;
                string f = Path.Combine(dir, p.Name);
                long haveOne = File.Exists(f) ? new FileInfo(f).Length : 0;
                // Each file counts at most its recorded length. With a at 100 of 100 and b at 20
                // of 50, have is 120, want 150, not complete.
                have += Math.Min(haveOne, wantOne);
                if (haveOne != wantOne) complete = false;
            }
            return (complete, have, want);
        }
        catch { return (false, 0, 0); }
    }

    // Copies the job's 3D data into the run folder once it is complete there; meta.json last.
    public static void CollectView3d(RunInfo r)
    {
        try
        {
            if (r == null || string.IsNullOrEmpty(r.RunFolder) || string.IsNullOrEmpty(r.JobFolder)
                || !Directory.Exists(r.RunFolder)) return;
            string src = Path.Combine(r.JobFolder, "results", "view3d");
            string dest = Path.Combine(r.RunFolder, "view3d");
            // The time steps come along when the job's 3D data is complete and the run's is
            // complete too or not there yet.
            string times = Path.Combine(src, "times"), destTimes = Path.Combine(dest, "times");
            // The time steps are copied only when the source is complete and the run's copy is
            // complete or absent. A half-copied run folder gets none this time.
            if (Directory.Exists(times) && View3dState(src).complete
                && (View3dState(dest).complete || !Directory.Exists(dest)))
            {
                Directory.CreateDirectory(destTimes);
                foreach (var g in Directory.GetFiles(times))
                {
                    string t = Path.Combine(destTimes, Path.GetFileName(g));
                    // A time file is copied again when its length differs.
                    if (!File.Exists(t) || new FileInfo(t).Length != new FileInfo(g).Length) Disk.Copy(g, t, true);
                }
            }
            if (View3dState(dest).complete) return; // already copied
            if (!View3dState(src).complete) return;
            Directory.CreateDirectory(dest);
            foreach (var f in Directory.GetFiles(src).Where(x => !x.EndsWith("meta.json")))
                Disk.Copy(f, Path.Combine(dest, Path.GetFileName(f)), true);
            // meta.json last: View3dState needs it, so the run's copy counts as complete only once
            // everything else is there.
            Disk.Copy(Path.Combine(src, "meta.json"), Path.Combine(dest, "meta.json"), true);
        }
        catch (Exception e) { Log.Write("3D data copy: " + e.Message); }
    }

    static readonly System.Globalization.CultureInfo C = System.Globalization.CultureInfo.InvariantCulture;

    // The finished answers are copied next to the run once; summary.json last, as the marker
    // that the folder is complete.
    public static bool CollectResults(RunInfo r)
    {
        // Nothing is copied while either folder is still being written to.
        if (r != null && (!Disk.Answers(r.JobFolder, 1500) || !Disk.Answers(r.RunFolder, 1500))) return false;
        // Called before the checks below, so 3D data arrives even when the answers are not copied
        // this time.
        CollectView3d(r);
        try
        {
            if (r == null || string.IsNullOrEmpty(r.RunFolder) || string.IsNullOrEmpty(r.JobFolder)) return false;
            string src = Path.Combine(r.JobFolder, "results");
            if (!File.Exists(Path.Combine(src, "summary.json"))) return false;

            // The run folder is complete already: only the pages and pictures it lacks
            // are added.
            if (File.Exists(Path.Combine(r.RunFolder, "summary.json")))
            {
                foreach (var page in new[] { "Quality.html", "Results.html" })
                {
                    var s = Path.Combine(src, page);
                    var t = Path.Combine(r.RunFolder, page);
                    if (File.Exists(s) && !File.Exists(t))
                        try { Disk.Copy(s, t); SoloEngineWords.InFile(t); } catch { }
                }
                try { foreach (var png in Directory.GetFiles(src, "*.png"))
                    { var t = Path.Combine(r.RunFolder, "pictures", Path.GetFileName(png));
                      if (!File.Exists(t)) { Directory.CreateDirectory(Path.GetDirectoryName(t)); Disk.Copy(png, t); } } }
                catch { }
                // Adding missing pages or pictures does not count as collecting; only the first
                // full copy returns true.
                return false;
            }
            // Only a job that has ended is copied.
            var status = RunState.Read(r.JobFolder).Status;
            // Only a job that has ended is copied. A running or queued one returns false.
            if (status != "done" && status != "stopped" && status != "failed")
                return false;
            Directory.CreateDirectory(Path.Combine(r.RunFolder, "pictures"));
            Directory.CreateDirectory(Path.Combine(r.RunFolder, "data"));
            // The solver's files get names that say what they hold.
            var dataName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                ["forceCoeffs1_coefficient.dat"] = "Force coefficients per iteration.dat",
                ["forces1_force.dat"] = "Forces per iteration.dat",
                ["forces1_moment.dat"] = "Moments per iteration.dat",
                ["surface.csv"] = "Surface pressure.csv",
                ["run.log"] = "Run log.txt",
                ["mesh_report.json"] = "Mesh report.json",
                ["duct_report.json"] = "Duct report.json",
            };
            foreach (var f in Directory.GetFiles(src))
            {
                var name = Path.GetFileName(f);
                if (name == "summary.json") continue;
                // Progress files are left behind.
                if (name.StartsWith("progress.json", StringComparison.OrdinalIgnoreCase)) continue;
                var dest = name.EndsWith(".png", StringComparison.OrdinalIgnoreCase) ? Path.Combine(r.RunFolder, "pictures", name)
                         // The web pages sit at the top of the run folder, where someone opens them.
                         : name.Equals("Results.html", StringComparison.OrdinalIgnoreCase) || name.Equals("Quality.html", StringComparison.OrdinalIgnoreCase) ? Path.Combine(r.RunFolder, name)
                         : Path.Combine(r.RunFolder, "data", dataName.TryGetValue(name, out var real) ? real : name);
                Disk.Copy(f, dest, true);
                SoloEngineWords.InFile(dest);
            }
            var html = Path.Combine(r.RunFolder, "Results.html");
            if (File.Exists(html))
            {
                string page = File.ReadAllText(html);
                foreach (var png in Directory.GetFiles(Path.Combine(r.RunFolder, "pictures")))
                {
                    var name = Path.GetFileName(png);
                    // Only exact quoted file names are pointed at pictures/.
                    page = page.Replace("\"" + name + "\"", "\"pictures/" + name + "\"");
                }
                Disk.WriteAllText(html, page);
            }
            Disk.WriteAllText(Path.Combine(r.RunFolder, "Read me.txt"),
                "Open Results.html for the numbers, the set-up, the convergence and the pictures. " +
                "pictures\\ holds the images, data\\ the raw data (for Excel or your own checks).\r\n");
            var jobJson = Path.Combine(r.JobFolder, "job.json");
            if (File.Exists(jobJson))
            {
                Disk.Copy(jobJson, Path.Combine(r.RunFolder, "job.json"), true);
                SoloEngineWords.InFile(Path.Combine(r.RunFolder, "job.json"));
            }
            // Again now that the run folder exists, so the 3D data lands before summary.json marks
            // the folder complete.
            CollectView3d(r);
            Disk.WriteAllText(Path.Combine(r.RunFolder, "data", "OpenFOAM case (where it is).txt"),
                "The complete OpenFOAM case of this run is kept on the computer that solved it:\r\n" +
                "C:\\Users\\<user>\\CFD\\cases\\job_<job name>\\case  (job folder: " + r.JobFolder + ")\r\n");
            // summary.json last: its arrival marks the folder complete.
            Disk.Copy(Path.Combine(src, "summary.json"), Path.Combine(r.RunFolder, "summary.json"), true);
            return true;
        }
        catch { return false; }
    }
}

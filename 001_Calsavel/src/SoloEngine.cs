using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace Calsavel;

/// <summary>What the engine's record says about the simulation engine on this PC.</summary>
public enum EngineState
{
    Ready,
    NeverInstalled,
    Partial,
    Broken,
    /// <summary>Every tool is here and the self-test has not passed, so a mesh may fail. Repair
    /// repeats it.</summary>
    SelfTestFailed,
    /// <summary>OpenFOAM is installed, but a different version of it - Calsavel needs v2606 and leaves
    /// any other version alone.</summary>
    Older,
    /// <summary>engine.json is there but unreadable; Calsavel never guesses at a damaged record.</summary>
    Unreadable,
    /// <summary>Calsavel cannot find its install record (solo-install.json beside its program) - a breakage
    /// Calsavel gives a sentence and a blocked line for, never a software failure.</summary>
    InstallRecordMissing,
    /// <summary>Calsavel's install record (solo-install.json) is there but unreadable.</summary>
    InstallRecordUnreadable,
    /// <summary>Calsavel's install record names an engine folder, or engine record, that is gone.</summary>
    EngineFolderGone,
}

public sealed class EngineCheck
{
    public EngineState State;
    public List<string> Present = new(), Missing = new();
    public string? OlderVersion;
    public DateTime? SelfTestUtc;
    public bool SelfTestRecorded;
    /// <summary>The engine's Python and some OpenFOAM are on this PC, so the question may be dismissed
    /// and the work tried anyway.</summary>
    public bool CanTry;
    /// <summary>The engine's Python when its record names one that is there; otherwise null.</summary>
    public string? Python;
    public string? Error;
    /// <summary>
    /// Only a missing Microsoft MPI makes the installer ask for administrator rights.
    /// </summary>
    public bool NeedsAdmin => Missing.Contains("Microsoft MPI");
}

public static class SoloEngine
{
    /// <summary>True or false to answer for a test; otherwise whether Calsavel runs from a development copy.</summary>
    public static bool? TestDevTree;
    /// <summary>The solver, below the OpenFOAM folder the engine's record names.</summary>
    public const string OfExe = "msys64\\home\\ofuser\\OpenFOAM\\OpenFOAM-v2606\\platforms\\win64MingwDPInt32Opt\\bin\\simpleFoam.exe";

    /// <summary>The folder last asked about and whether it lies in a development copy.</summary>
    private static (string Dir, bool In) devTree;

    public const string Size = "about 2 GB";
    public const string Time = "10 to 30 minutes";
    public const string Passed = "Self-test PASSED";

    /// <summary>True or false to answer for a test; otherwise whether the engine question is skipped on purpose.</summary>
    public static bool? TestDevSkip;

    // What Calsavel answered for one engine and whether its answer was yes: nothing is asked again for
    // ten minutes - but only while the engine has not changed, so a just-finished Repair is seen at once.
    private static (EngineState State, string Missing) passed;
    private static DateTime passedUtc;
    /// <summary>A test's stand-in for starting the installer.</summary>
    public static Action<ProcessStartInfo>? TestStart;
    /// <summary>What the installer was last started with.</summary>
    public static ProcessStartInfo? LastStart;

    /// <summary>Read the engine's record and build the engine's current state, without asking anything.</summary>
    public static EngineCheck Check(string jsonPath)
    {
        var c = new EngineCheck();
        // With no record, Python is not listed as missing and CanTry stays false, so the question
        // cannot be dismissed.
        if (!File.Exists(jsonPath))
        {
            c.State = EngineState.NeverInstalled;
            c.Missing.AddRange(new[] { "OpenFOAM v2606", "Microsoft MPI", "ParaView" });
            return c;
        }
        try
        {
            using var json = JsonDocument.Parse(File.ReadAllText(jsonPath));
            var root = json.RootElement;
            string? S(string p) => root.TryGetProperty(p, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
            var of = S("openfoam");
            var mpi = S("msmpi");
            var pv = S("paraview");
            var py = S("python");
            var hasPv = pv != null && File.Exists(pv);
            var hasPy = py != null && File.Exists(py);
            // Only the v2606 solver at its fixed path counts; another OpenFOAM version is looked
            // for only when that solver is absent.
            var ofOk = of != null && File.Exists(Path.Combine(of, OfExe));
            var otherOf = ofOk ? null : OtherOpenFoam(of);
            var mpiOk = mpi != null && File.Exists(Path.Combine(mpi, "mpiexec.exe"));
            var pvOk = hasPv;
            var pyOk = hasPy;
            c.Python = hasPy ? py : null;
            foreach (var (name, ok) in new[]
            {
                ("OpenFOAM v2606", ofOk), ("Microsoft MPI", mpiOk), ("ParaView", pvOk),
                ("Python", pyOk)
            })
                (ok ? c.Present : c.Missing).Add(name);
            // A record with no selftest block counts as passed, so every tool present reads Ready;
            // with the block, only a JSON true for ok passes.
            var selfTestOk = true;
            if (root.TryGetProperty("selftest", out var st) && st.ValueKind == JsonValueKind.Object)
            {
                c.SelfTestRecorded = true;
                selfTestOk = st.TryGetProperty("ok", out var passv)
                             && passv.ValueKind == JsonValueKind.True;
                if (st.TryGetProperty("utc", out var t) && t.ValueKind == JsonValueKind.String
                    && DateTime.TryParse(t.GetString(), out var when))
                    c.SelfTestUtc = when;
            }
            // The work can be tried anyway only with the engine's Python and some OpenFOAM.
            c.CanTry = hasPy && (ofOk || otherOf is not null);
            // Another OpenFOAM version outranks every other finding, even a missing Microsoft MPI,
            // so the question is about v2606 alone.
            if (otherOf is not null)
            {
                c.State = EngineState.Older;
                c.OlderVersion = otherOf;
            }
            else
            {
                var nothing = !(ofOk || mpiOk || pvOk);
                // With only Microsoft MPI missing, a record holding a self-test reads Broken and
                // one without reads Partial. Python is left out of the nothing test, so a record
                // with only Python present and no self-test reads NeverInstalled.
                if (c.Missing.Count == 0)
                    c.State = selfTestOk ? EngineState.Ready : EngineState.SelfTestFailed;
                else if (!c.SelfTestRecorded) c.State = nothing ? EngineState.NeverInstalled : EngineState.Partial;
                else c.State = EngineState.Broken;
            }
        }
        catch (Exception e)
        {
            // Any failure reading or parsing the record gives Unreadable with its message, and
            // CanTry stays false.
            c.State = EngineState.Unreadable;
            c.Error = e.Message;
        }
        return c;
    }

    /// <summary>The version of any other OpenFOAM install Calsavel does not run, or null: Calsavel
    /// runs v2606 and leaves any other version alone.</summary>
    private static string? OtherOpenFoam(string? of)
    {
        if (of is null || !Directory.Exists(of))
            return null;
        // A folder named like OpenFOAM-v2312 is read as that version directly; otherwise the
        // versions in its own msys64 tree are listed and the highest other than v2606 wins, since
        // four digits make text order version order.
        var installed = Regex.Match(Path.GetFileName(of.TrimEnd('\\', '/')), @"^OpenFOAM-(v\d{4})$", RegexOptions.IgnoreCase);
        if (installed.Success && !installed.Groups[1].Value.Equals("v2606", StringComparison.OrdinalIgnoreCase))
            return installed.Groups[1].Value;
        var versions = Path.Combine(of, "msys64", "home", "ofuser", "OpenFOAM");
        if (!Directory.Exists(versions)) return null;
        return Directory.GetDirectories(versions, "OpenFOAM-v*")
                   .Select(d => Regex.Match(Path.GetFileName(d), @"^OpenFOAM-(v\d{4})$"))
                   .Where(m => m.Success && m.Groups[1].Value != "v2606")
                   .Select(m => m.Groups[1].Value)
                   .OrderByDescending(v => v)
                   .FirstOrDefault();
    }

    /// <summary>
    /// ["A", "B", "C"] gives "A, B and C", one name gives itself, and none gives "".
    /// </summary>
    private static string List(IReadOnlyList<string> xs)
    {
        return xs.Count > 1
            ? string.Join(", ", xs.Take(xs.Count - 1)) + " and " + xs[xs.Count - 1]
            : string.Concat(xs);
    }

    /// <summary>
    /// An empty list counts as plural.
    /// </summary>
    private static string IsAre(IReadOnlyList<string> xs) => xs.Count == 1 ? "is" : "are";

    /// <summary>" on 5 Jul 2026" from the record's own stamp, or "" when it has none.</summary>
    private static string When(EngineCheck c)
    {
        return c.SelfTestUtc is { } at ? " on " + at.ToLocalTime().ToString("d MMM yyyy") : "";
    }

    private static string Admin(EngineCheck c) =>
        c.NeedsAdmin ? "; Windows asks once for administrator rights, for Microsoft MPI" : "";

    private static string Again =>
        "When that window says \"Self-test PASSED\", start the mesh or the run again.";

    /// <summary>The line a card shows for the engine's own record - one sentence for each state.</summary>
    public static (string Text, bool Ok) Line(string jsonPath)
    {
        // The app's own engine record goes through Current, so an installed copy shows its
        // install-record states on that card; any other path is read as it is.
        var c = string.Equals(jsonPath, EngineInfo.JsonPath, StringComparison.OrdinalIgnoreCase)
            ? Current()
            : Check(jsonPath);
        switch (c.State)
        {
            case EngineState.Ready:
            {
                // The Ready card gives the self-test date without the year.
                var at = c.SelfTestUtc is { } t ? " · self-test passed " + t.ToLocalTime().ToString("d MMM") : "";
                return (string.Join(" · ", c.Present) + at, true);
            }
            case EngineState.NeverInstalled:
                return
                    ("not installed yet. Meshing and runs need it; Install… downloads about 2 GB and sets it up in 10 to 30 minutes",
                        false);
            case EngineState.Partial:
                return
                    ($"not complete yet: {List(c.Missing)} {IsAre(c.Missing)} not on this PC. Install… adds what is missing",
                        false);
            case EngineState.Broken:
                return
                    ($"damaged: {List(c.Missing)} {IsAre(c.Missing)} gone since it was installed. Repair puts it right",
                        false);
            case EngineState.SelfTestFailed:
                return
                    (string.Join(" · ", c.Present) + " · self-test FAILED" + When(c) +
                     ". Repair installs again what is broken and repeats the self-test", false);
            case EngineState.Older:
                return
                    ($"OpenFOAM {c.OlderVersion} is here, and Calsavel needs OpenFOAM v2606. Install… adds v2606 and leaves {c.OlderVersion} as it is",
                        false);
            case EngineState.InstallRecordMissing:
            case EngineState.InstallRecordUnreadable:
                return ($"not found: Calsavel's install record is {(c.State == EngineState.InstallRecordMissing ? "missing" : "unreadable")}. Run Calsavel's setup again to put it right", false);
            case EngineState.EngineFolderGone:
                return ($"not where it was installed ({c.Error}). Run Calsavel's setup again to put it back", false);
            default:
                return ($"its record ({Path.GetFileName(jsonPath)}) could not be read: {c.Error}. Repair checks every part and writes it again",
                    false);
        }
    }

    /// <summary>
    /// False when ready, and for the install-record states, which only Calsavel's setup puts right.
    /// </summary>
    public static bool CanInstall(EngineCheck c) => InstallSentence(c) is null && c.State != EngineState.Ready;

    /// <summary>What an engine's button says.</summary>
    public static string ButtonText(EngineCheck c) => c.State switch
    {
        EngineState.NeverInstalled => "Install the simulation engine…",
        EngineState.Partial => "Install the rest of the simulation engine…",
        EngineState.Older => "Install OpenFOAM v2606…",
        _ => "Repair the simulation engine…"
    };

    public static string ButtonTip(EngineCheck c) => c.State switch
    {
        EngineState.NeverInstalled => $"It downloads {Size} and installs in its own window in {Time}{Admin(c)}.",
        EngineState.Partial or EngineState.Older => $"It installs what is missing, in its own window{Admin(c)}.",
        _ =>
            "Repair installs again what is missing or broken, in its own window. Use it when runs do not start or a step says the engine is missing."
    };

    /// <summary>The question for one engine, with what its answer means: each state its own sentence, then
    /// whether the work may be tried anyway - or dismissed.</summary>
    public static (string Text, string Yes, string No, bool CanDismiss) Question(EngineCheck c, string jsonPath)
    {
        // One dismiss for every state: dismissing lets the work be tried, or skipped entirely where there
        // is no engine.
        var no = c.CanTry ? "Try anyway" : "Not now";
        switch (c.State)
        {
            case EngineState.NeverInstalled:
                // NeverInstalled cannot be dismissed: without an engine there is nothing to try.
                return ("Calsavel needs its simulation engine (the mesher and the solver) before it can mesh or run, and it is not on this PC yet. " +
                        $"It downloads {Size} and installs in its own window in {Time}{Admin(c)}. Your study stays as it is, and everything up to 4 Mesh can be set up meanwhile. " +
                        Again + " Install it now?", "Install the simulation engine…", "Not now", false);
            case EngineState.Partial:
                return ($"The simulation engine on this PC is not complete yet: {List(c.Missing)} {IsAre(c.Missing)} not installed, and Calsavel needs {(c.Missing.Count == 1 ? "it" : "them")} to mesh and run. " +
                        $"It installs what is missing in its own window{Admin(c)}; your studies, results and settings stay. " +
                        Again + " Install the rest now?",
                    "Install the rest of the simulation engine…", no, c.CanTry);
            case EngineState.Broken:
                return ($"The simulation engine on this PC is damaged: {List(c.Missing)} {IsAre(c.Missing)} gone since it was installed. " +
                        $"Repair installs again what is missing, in its own window{Admin(c)}; your studies, results and settings stay. " +
                        Again + " Repair it now?", "Repair the simulation engine…", no, c.CanTry);
            case EngineState.SelfTestFailed:
                return ("The simulation engine on this PC failed its self-test" + When(c) + ", so a mesh or a run may fail too. Repair installs again what is broken and repeats the self-test, in its own window; your studies, results and settings stay. " +
                        Again + " Repair it now?", "Repair the simulation engine…", no, c.CanTry);
            case EngineState.Older:
                return ($"This PC has OpenFOAM {c.OlderVersion}, and Calsavel needs OpenFOAM v2606. It installs v2606 in its own window{Admin(c)} and leaves {c.OlderVersion} as it is; " +
                        "your studies, results and settings stay. " + Again + " Install v2606 now?", "Install OpenFOAM v2606…", no, c.CanTry);
            // From Gate and BeforeRun only Unreadable reaches here. The record cannot tell what is
            // present, so a dismiss is always offered as Try anyway, even though CanTry is false.
            default:
                return ($"Calsavel cannot read the record of its simulation engine ({jsonPath}: {c.Error}). " +
                        "Repair checks every part, installs again what is missing and writes the record again, in its own window; your studies, results and settings stay. " +
                        Again +
                        " Repair it now?", "Repair the simulation engine…", "Try anyway", true);
        }
    }

    /// <summary>
    /// An installed copy is never a development copy, whatever folder it runs from.
    /// </summary>
    private static bool DevTree => TestDevTree
                                   ?? (!SoloInstall.Installed && InSourceTree(SoloInstall.AppDir));

    /// <summary>True when the folder, or any folder above it, is the repository's own standalone tree -
    /// a development copy opened in place, never an install.</summary>
    private static bool InSourceTree(string appDir)
    {
        // Only the last folder asked about is remembered, so the walk runs once while the folder
        // stays the same.
        if (devTree.Dir == appDir)
            return devTree.In;
        var found = false;
        // Walks up to the drive root and stops at the first folder holding both tools.
        for (var dir = new DirectoryInfo(appDir); dir is not null && !found; dir = dir.Parent)
        {
            var tools = Path.Combine(dir.FullName, "standalone", "tools");
            found = File.Exists(Path.Combine(tools, "solve_gate.py"))
                && File.Exists(Path.Combine(tools, "solo_runner.py"));
        }
        devTree = (appDir, found);
        return found;
    }

    /// <summary>True inside a development copy - Calsavel not installed - that runs without a screen or with
    /// CALSAVEL_SOLO_DEV_ENGINE=1: then no engine question is asked before the work runs.</summary>
    private static bool DevSkip =>
        TestDevSkip ?? (DevTree && (Ui.NoScreen || Environment.GetEnvironmentVariable("CALSAVEL_SOLO_DEV_ENGINE") == "1"));

    /// <summary>The engine's state as this copy of Calsavel finds it: through its install record when
    /// installed, or the development copy's engine record.</summary>
    public static EngineCheck Current()
    {
        if (SoloInstall.Installed)
        {
            var root = SoloInstall.EngineRoot;
            // A missing folder and a missing engine.json read the same; Error holds the engine
            // folder.
            if (!Directory.Exists(root) || !File.Exists(SoloInstall.EngineJson))
                return new EngineCheck { State = EngineState.EngineFolderGone, Error = root };
            return Check(SoloInstall.EngineJson);
        }
        // SoloInstall reports not installed while its record file exists, so the file is taken as
        // unreadable rather than missing.
        if (File.Exists(SoloInstall.FilePath))
            return new EngineCheck { State = EngineState.InstallRecordUnreadable, Error = SoloInstall.FilePath };
        // Outside a development copy, a missing install record blocks all meshing and runs.
        return DevTree
            ? Check(EngineInfo.JsonPath)
            : new EngineCheck { State = EngineState.InstallRecordMissing, Error = SoloInstall.FilePath };
    }

    /// <summary>The one sentence a page holds up for an install Calsavel cannot put right by itself, or
    /// null when the engine itself is merely not ready.</summary>
    public static string? InstallSentence(EngineCheck c)
    {
        return c.State switch
        {
            EngineState.InstallRecordMissing
                => $"Calsavel cannot find its simulation engine: its install record ({FileName(c.Error)} beside Calsavel's program) is missing, so nothing can be meshed or run. Run Calsavel's setup again to put it right.",
            EngineState.InstallRecordUnreadable
                => $"Calsavel cannot find its simulation engine: its install record ({c.Error}) cannot be read, so nothing can be meshed or run. Run Calsavel's setup again to put it right.",
            EngineState.EngineFolderGone
                => $"Calsavel's simulation engine is not where it was installed ({c.Error}): the folder or its record (engine.json) is gone, so nothing can be meshed or run. Run Calsavel's setup again to put it back.",
            _ => null
        };
    }

    /// <summary>The install record's file name, or its usual name when none is known.</summary>
    private static string FileName(string? p) => p is null ? "solo-install.json" : Path.GetFileName(p);

    /// <summary>The one place that looks at the engine before work begins: <see cref="InstallSentence"/> for
    /// the installed states Calsavel cannot put right by itself, otherwise the engine question. A dismissed
    /// question stays answered for ten minutes while the engine is unchanged. A development copy without a
    /// screen, or with CALSAVEL_SOLO_DEV_ENGINE=1, is never held up.</summary>
    public static bool Gate()
    {
        if (DevSkip) return true;
        var c = Current();
        if (c.State == EngineState.Ready) return true;
        var state = InstallSentence(c);
        if (state is not null)
        {
            Ui.Notice("simulation engine", state);
            return false;
        }
        // The fingerprint is the state plus the missing names, so a Repair that changes either
        // asks again at once.
        var fingerprint = (c.State, string.Join(",", c.Missing));
        // A Partial engine missing ParaView and dismissed once goes ahead unasked nine minutes
        // later, and is asked again eleven minutes later.
        if (passed == fingerprint && DateTime.UtcNow - passedUtc < PassFor) return true;
        var jsonPath = SoloInstall.Installed ? SoloInstall.EngineJson : EngineInfo.JsonPath;
        var root = SoloInstall.Installed ? SoloInstall.EngineRoot : Path.GetDirectoryName(EngineInfo.JsonPath)!;
        var (text, yes, no, canDismiss) = Question(c, jsonPath);
        var ok = Ui.AskSafe("simulation engine", text, yes, no);
        if (ok is true)
        {
            Install(Ui.Owner, jsonPath, root);
            // A yes starts the installer and stops this start; the work has to be started again
            // once the self-test passes.
            return false;
        }
        // Only a dismiss the question allows is remembered; any other answer stops the work and
        // asks again next time.
        if (ok is false && canDismiss)
        {
            passed = fingerprint;
            passedUtc = DateTime.UtcNow;
            return true;
        }
        return false;
    }

    /// <summary>Tests only: nothing has been answered for any engine.</summary>
    public static void ResetPass()
    {
        passed = default;
        passedUtc = default;
    }

    /// <summary>If the engine needs attention, ask once; a yes starts the installer and stops this start,
    /// a dismiss lets the work go on where the question allows it.</summary>
    public static void BeforeRun(string jsonPath, string root)
    {
        // Unlike Gate, this reads the given record directly, remembers no dismiss, and signals a
        // stop by throwing Licence.Blocked.
        var c = Check(jsonPath);
        if (c.State == EngineState.Ready) return;
        var (text, yes, no, canDismiss) = Question(c, jsonPath);
        var ok = Ui.AskSafe("simulation engine", text, yes, no);
        if (ok is true)
        {
            Install(Ui.Owner, jsonPath, root);
            // The installer runs in its own window; this start stops here.
            throw new Licence.Blocked();
        }
        // A null answer stops the start even where a dismiss is allowed.
        if (ok is null || !canDismiss)
            throw new Licence.Blocked();
    }

    /// <summary>The command line the engine's own installer starts with: a window that stays open, a repair
    /// for a damaged engine, the engine folder and the engine's Python when there is one.</summary>
    public static string InstallerArgs(string ps1, string root, EngineCheck c)
    {
        // Only a damaged, failed or unreadable engine gets -Repair; a first install, a partial
        // install and a new v2606 install run without it.
        var repair = c.State is EngineState.Broken or EngineState.SelfTestFailed or EngineState.Unreadable;
        // A Broken engine with no Python, ps1 C:\T\install_engine.ps1 and root C:\T gives
        // -NoProfile -ExecutionPolicy Bypass -NoExit -File "C:\T\install_engine.ps1" -Repair
        // -NoWatcher -Root "C:\T". -NoExit keeps the window open after the script ends.
        return
            $"-NoProfile -ExecutionPolicy Bypass -NoExit -File \"{ps1}\"{(repair ? " -Repair" : "")} -NoWatcher -Root \"{root}\"{(c.Python is not null ? " -Python \"" + c.Python + "\"" : "")}";
    }

    /// <summary>Put the engine right in its own window: its own installer and self-test.</summary>
    public static void Install(IWin32Window? owner, string jsonPath, string root)
    {
        var ps1 = EngineInfo.Installer();
        if (ps1 is null)
        {
            Ui.Notice("note",
                "The engine installer (install_engine.ps1) is not in Calsavel's engine folder (" +
                Path.Combine(root, "pipeline") + "). Run Calsavel's setup again to put it back.", true, owner);
            return;
        }
        var start = new ProcessStartInfo("powershell.exe",
            InstallerArgs(ps1, root, Check(jsonPath))) { UseShellExecute = true };
        // Set before the test hook and before the start, so it holds even when the start fails.
        LastStart = start;
        // A test hook takes the place of the start, ahead of the no-screen check.
        if (TestStart is not null)
        {
            TestStart(start);
            return;
        }
        // Without a screen no installer window can be shown.
        if (Ui.NoScreen)
            throw new InvalidOperationException(
                "The engine installer never starts without a screen (the development PC).");
        // A start that fails shows a notice and returns normally.
        try
        {
            SoloLaunch.Start(start);
        }
        catch (Exception e)
        {
            Ui.Notice("note", "The engine installer did not start: " + e.Message + ". Nothing was changed.", true,
                owner);
        }
    }

    /// <summary>How long a dismissed question stays answered for one unchanged engine.</summary>
    public static readonly TimeSpan PassFor = TimeSpan.FromMinutes(10);
}

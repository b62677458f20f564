/*
 * Holds the user's preferences as one JSON-serialisable object that is read from and written to a
 * single settings path. Load returns a fresh instance on each call. Note therefore reloads the
 * settings, records a milestone only if it is absent, and saves straight away. Any failure in Note
 * is logged rather than thrown. Save writes only when SoloSettingsRead.MaySave allows it.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace Calsavel
{
    public sealed class UserSettings
    {
        public string ResultsFolder { get; set; }
        public string ExamplesUrl { get; set; }
        public string Units { get; set; } = "follow";
        public int Cores { get; set; } = Cpu.DefaultCores;
        public bool ResultsBesidePart { get; set; } = true;
        public Dictionary<string, string> Windows { get; set; }
        public string IconSize { get; set; } = "Auto";
        public string IconFormat { get; set; } = "icon";
        public string AiReports { get; set; } = "ask";
        public string AiHelp { get; set; } = "yes";
        public string AiStudy { get; set; } = "ask";
        public string AiTutor { get; set; } = "ask";
        public string AiChecks { get; set; } = "ask";
        public string ReportLanguage { get; set; } = "English";
        public bool AlwaysSaveFirst { get; set; }
        public bool AnonymiseReports { get; set; } = true;
        public string Colours { get; set; }
        public bool BoundaryColours { get; set; } = true;
        public bool Notifications { get; set; } = true;
        public string ReportFolder { get; set; }

        public string ReportDir
        {
            get
            {
                // Falls back to Ui.Downloads when the folder is unset, blank, or no longer exists
                // on disk.
                if (string.IsNullOrWhiteSpace(ReportFolder) || !Directory.Exists(ReportFolder)) return Ui.Downloads;
                return ReportFolder;
            }
        }
        /// <summary>The first time each milestone happened (e.g. "ReviewOpened"): when and where.</summary>
        public Dictionary<string, string> Noted { get; set; }
        /// <summary>Notes a milestone once, with the time and the window it happened in.</summary>
        public static void Note(string what, string where)
        {
            try
            {
                var s = Load();
                // A milestone already present keeps its first entry, so repeat calls write
                // nothing. Noted may still be null when the stored settings held no milestones,
                // which the null-coalescing assignment below handles.
                if (s.Noted?.ContainsKey(what) == true) return;
                (s.Noted ??= new Dictionary<string, string>())[what] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", System.Globalization.CultureInfo.InvariantCulture) + " · " + where;
                s.Save();
                Log.Write("first time: " + what + " (" + where + ")");
            }
            catch (Exception ex) { Log.Write("settings note: " + ex.Message); }
        }
        public static UserSettings Load() => SoloSettingsRead.Load<UserSettings>(PathOf);
        static string PathOf => SoloPaths.Settings;
        public void Save()
        {
            // Returns without touching the disk when MaySave refuses this instance for the path.
            if (!SoloSettingsRead.MaySave(this, PathOf)) return;
            // Creates the settings directory first, so a first save on a fresh machine can still
            // write the file.
            Directory.CreateDirectory(Path.GetDirectoryName(PathOf));
            Disk.WriteAllText(PathOf, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
    }
}

using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Microsoft.Win32;
using Calsavel.CadShape;

namespace Calsavel
{
	public static class SoloRefArea
	{
		// The wording for a run whose summary reports Aref_kind "outline".
		public const string OutlineWords = "the part's outline seen along the flow";

		// The outline area in m² from the newest run of the study whose summary reports one; null if none does.
		public static double? OutlineM2(Study st)
		{
			try
			{
				if (st?.Doc == null || !Studies.HasAny(st.Doc)) return null;
				// Runs are walked from the end of the list back, so the first summary found with
				// an outline area wins. Runs with other kinds or no summary are skipped.
				foreach (RunInfo r in Studies.Runs(st.Doc, null, false).AsEnumerable().Reverse())
					if (!string.IsNullOrEmpty(r.JobFolder))
					{
						string p = SoloRunCopies.Res(r.JobFolder, "summary.json");
						if (!File.Exists(p)) continue;
						using JsonDocument j = JsonDocument.Parse(File.ReadAllText(p));
						JsonElement rt = j.RootElement;
						double m;
						if (rt.TryGetProperty("Aref_kind", out JsonElement k) && k.ValueKind == JsonValueKind.String && k.GetString() == "outline"
							&& rt.TryGetProperty("Aref_m2", out JsonElement a) && a.TryGetDouble(out m) && m > 0) return m;
					}
			}
			catch (Exception ex) { Log.Write("reference area: " + ex.Message); }
			return null;
		}

		// The outline item's text, with the area ("0.0369 m²" / "0.398 ft²" by the study's units) when a run reported one.
		public static string OutlineItem(Study st)
		{
			double? a = OutlineM2(st);
			if (!a.HasValue) return OutlineWords;
			// 0.09290304 m² is one square foot (0.3048 m squared), so 0.1 m² is about 1.076 ft².
			return st != null && st.US ? OutlineWords + " · " + Fmt.SigN(a.Value / 0.09290304, 3) + " ft²"
				: OutlineWords + " · " + Fmt.SigN(a.Value, 3) + " m²";
		}

		// A summary's reference area and how it was found: its Aref_m2 and Aref_kind, else the area a note states, the kind read off
		// the note's words; a number without a kind is "box"; null if no number's there.
		public static (double? m2, string kind) Of(JsonElement s)
		{
			try
			{
				if (s.ValueKind != JsonValueKind.Object) return (null, null);
				// Zero or a negative Aref_m2 counts as absent, so the notes are tried instead.
				double? m2 = s.TryGetProperty("Aref_m2", out JsonElement a) && a.ValueKind == JsonValueKind.Number && a.GetDouble() > 0 ? a.GetDouble() : (double?)null;
				string kind = s.TryGetProperty("Aref_kind", out JsonElement k) && k.ValueKind == JsonValueKind.String ? k.GetString() : null;
				if (m2 == null && s.TryGetProperty("notes", out JsonElement notes) && notes.ValueKind == JsonValueKind.Array)
				{
					foreach (JsonElement n in notes.EnumerateArray())
						if (n.ValueKind == JsonValueKind.String)
						{
							Match mm = Regex.Match(n.GetString(), @"[Rr]eference area ([0-9.eE+-]+) m²");
							// Only the first matching note counts. "outline" is tested before
							// "your". An Aref_kind the summary gave is kept over the note's words.
							if (mm.Success && double.TryParse(mm.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double v)) { m2 = v; string note = n.GetString(); if (kind == null) kind = note.Contains("outline") ? "outline" : (note.Contains("your") ? "yours" : "box"); break; }
						}
				}
				// Without a number, both parts are null even if Aref_kind is present.
				return m2 == null ? (null, null) : (m2, kind ?? "box");
			}
			catch { return (null, null); }
		}

		public static string KindWords(string kind)
		{
			switch (kind)
			{
				case "outline": return "frontal area";
				case "yours": return "the area you gave";
				default: return "the part's bounding box";
			}
		}

		public static string AreaText(double m2, bool us) => us ? Fmt.SigN(m2 / 0.09290304, 3) + " ft²" : Fmt.SigN(m2, 3) + " m²";

		// "on 1.15 ft² (the part's bounding box)" for a study that carried an area; null for one that carried none.
		public static string On(JsonElement s, bool us)
		{
			var (m2, kind) = Of(s);
			return m2 == null || kind == null ? null : $"on {AreaText(m2.Value, us)} ({KindWords(kind)})";
		}

		// The whole "Cd 3.92" with the area its drag was divided by: "Cd 3.92 on 0.04 m² (the part's bounding box)".
		public static string Full(string coef, string value, JsonElement s, bool us)
		{
			string on = On(s, us);
			return on == null ? coef + " " + value : $"{coef} {value} {on}";
		}

		public static string Short(string coef, string value, JsonElement s, bool us)
		{
			// Unlike On, only the area is needed, not the kind.
			var (m2, _) = Of(s);
			return m2 == null ? coef + " " + value : $"{coef} {value} · A {AreaText(m2.Value, us)}";
		}

		public static string InHeadline(string t, JsonElement s, bool us)
		{
			if (string.IsNullOrEmpty(t)) return t;
			var (m2, _) = Of(s);
			// The capture cannot contain "·", so a headline already rewritten as "(Cd 3.92 · A …)"
			// is left alone and a second call adds nothing.
			return m2 == null ? t : Regex.Replace(t, @"\(Cd ([^()·]+?)\)", m => "(" + Short("Cd", m.Groups[1].Value.Trim(), s, us) + ")");
		}

		public static void HeadTip(ToolTip tip, Control head, JsonElement s, bool us)
		{
			try
			{
				string h = head?.Text ?? "";
				// Only a headline that InHeadline has already rewritten matches. Any other
				// headline keeps whatever tooltip it had.
				Match m = Regex.Match(h, @"\(Cd ([^()·]+?) · A ");
				if (tip == null || head == null || !m.Success) return;
				tip.SetToolTip(head, Full("Cd", m.Groups[1].Value.Trim(), s, us) + ": Cd = drag ÷ (dynamic pressure × this area).");
			}
			catch (Exception ex) { Log.Write("headline tip: " + ex.Message); }
		}

		// The cell's own value with the area its coefficient was divided by, for Cd; any other goal's value unchanged.
		public static string WithArea(string goal, string value, JsonElement s, bool us)
		{
			if (goal == "Cd")
			{
				var (m2, _) = Of(s);
				if (m2 != null) return value + " · A " + AreaText(m2.Value, us);
			}
			return value;
		}

		// One run's summary.json: the one in its results folder if there is one, else the one in the run's job folder copy; default if none.
		public static JsonElement SummaryOf(RunInfo r)
		{
			try
			{
				if (r == null) return default;
				string res = Studies.ResultsDir(r);
				string p = res != null && File.Exists(Path.Combine(res, "summary.json")) ? Path.Combine(res, "summary.json") : SoloRunCopies.Res(r.JobFolder, "summary.json");
				if (p == null || !File.Exists(p)) return default;
				using JsonDocument j = JsonDocument.Parse(File.ReadAllText(p));
				// Clone is needed because the JsonDocument is disposed at the end of this block,
				// and an element taken straight from it would no longer be readable.
				return j.RootElement.Clone();
			}
			catch { return default; }
		}

		public static string CompareNote(RunInfo a, RunInfo b, bool us)
		{
			var (ma, ka) = Of(SummaryOf(a));
			var (mb, kb) = Of(SummaryOf(b));
			if (ma == null || mb == null) return null;
			// The same kind with areas within 0.5% of the larger gives no note. For example,
			// 0.0400 and 0.0401 differ by 0.0001, which is at most 0.0002. Different kinds always
			// give a note.
			if (ka == kb && Math.Abs(ma.Value - mb.Value) <= 0.005 * Math.Max(ma.Value, mb.Value)) return null;
			return $"not on the same area: A on {AreaText(ma.Value, us)} ({KindWords(ka)}), B on {AreaText(mb.Value, us)} ({KindWords(kb)}): compare the drag in N";
		}

		public static void CompareCells(ListView table, RunInfo a, RunInfo b, bool us)
		{
			try
			{
				ListViewItem cd = table.Items.Cast<ListViewItem>().FirstOrDefault(i => i.Text == "Cd");
				if (cd == null) return;
				JsonElement sa = SummaryOf(a), sb = SummaryOf(b);
				// A "–" cell has no value and gets no area. SubItems[1] is run A and SubItems[2]
				// is run B.
				if (cd.SubItems.Count > 1) { var (m, _) = Of(sa); if (m != null && cd.SubItems[1].Text != "–") cd.SubItems[1].Text += " · A " + AreaText(m.Value, us); }
				if (cd.SubItems.Count > 2) { var (m, _) = Of(sb); if (m != null && cd.SubItems[2].Text != "–") cd.SubItems[2].Text += " · A " + AreaText(m.Value, us); }
				cd.ToolTipText = string.Join("\n", new[] { On(sa, us) == null ? null : "A: Cd " + (On(sa, us)), On(sb, us) == null ? null : "B: Cd " + (On(sb, us)) }.Where(t => t != null));
			}
			catch (Exception ex) { Log.Write("compare: the Cd's areas: " + ex.Message); }
		}

		// Widens the combo box and its drop-down to the widest item.
		public static void Fit(System.Windows.Forms.ComboBox cb)
		{
			try
			{
				// An empty item list throws in Max. That is caught and logged, and the widths stay
				// as they were. The box is only ever widened.
				int w = cb.Items.Cast<object>().Max(i => TextRenderer.MeasureText(cb.GetItemText(i), cb.Font).Width) + SystemInformation.VerticalScrollBarWidth + Ui.Px(12);
				if (w > cb.Width) cb.Width = w;
				cb.DropDownWidth = Math.Max(cb.DropDownWidth, w);
			}
			catch (Exception ex) { Log.Write("reference area: " + ex.Message); }
		}
	}
}

namespace Calsavel
{
	public static class SoloRefusal
	{
		public const string OrBoundaries = "Or set those sides to a wall, an inlet or an outlet in 2 Boundaries.";
		public const string HeatClosedLine = "A fluid body you modelled needs an inlet and an outlet: set them in 2 Boundaries. For still air, choose \"Calsavel builds the fluid\" in 1 Geometry.";
		public const string HeatClosedFix = "Open 2 Boundaries";
		public const string HeatClosedWhy = "A fluid body you modelled is run as flow inside a part: the fluid comes in through an inlet on its faces and leaves through an outlet, and a closed modelled volume without them is not computed. A part cooled by the still air of a room is run in the fluid region Calsavel builds round it: in 1 Geometry choose \"Calsavel builds the fluid\" (\"On a floor or a table\" when it stands on one); your own fluid body is then left out of the study.";
		public const string WhyLink = "Why?";
		public const string WhyName = "Why: the whole text";
		private const string CannotCarry = "Calsavel cannot carry that into the run: ";
		public const int BottomLines = 3;
		public static string OpenSidesLine => "Open sides need a study of the flow around a part. This one is set up as flow inside a part.";
		public static string SlipSidesLine => "Slip sides need a study of the flow around a part. This one is set up as flow inside a part.";
		public static string SwitchText => "Switch to \"" + SoloTerms.AroundTitle + "\"";
		// A modelled fluid body with heat on and no inlet: the refusal that points at the fluid region Calsavel builds.
		public static bool IsHeatClosed(Study s, string message)
			=> s != null && message != null && message.StartsWith("At least one inlet", StringComparison.Ordinal)
				&& s.Type == FlowType.Internal && s.Fluid != null && s.Flow != null && s.Flow.HeatOn && !s.Flow.AirBox;

		// An internal study with faces set to open far field or slip/symmetry, which the switch to flow around a part answers.
		public static bool IsSwitchCase(Study s, Study.Issue i)
			=> s != null && i != null && s.Type == FlowType.Internal && i.Faces.Count > 0
				&& (i.Message.Contains("set to " + Roles.Info(Role.OpenFarField).Label)
					|| i.Message.Contains("set to " + Roles.Info(Role.SlipSymmetry).Label))
				&& SoloKind.SwitchHint(s, i.Faces).Length > 0;
		// The message up to and including its first ". ".
		public static string FirstSentence(string m)
		{
			if (string.IsNullOrEmpty(m)) return m;
			int end = m.IndexOf(". ", StringComparison.Ordinal);
			// The period is kept. A message starting with ". " is returned whole.
			return end > 0 ? m.Substring(0, end + 1) : m;
		}
		public sealed class Short { public string Line, FixText, More, Why; public Action Fix; }
		public static Short Of(Study s, Action switchKind)
		{
			var blocking = s.Issues.Where(i => i.Blocking).ToList();
			// With nothing blocking, the first issue of any kind is shown. more is then -1, so no
			// More text is set.
			Study.Issue i = blocking.FirstOrDefault() ?? s.Issues.FirstOrDefault();
			var r = new Short { Why = s.Report() };
			if (i == null) { r.Line = "The study is not complete."; return r; }
			int more = blocking.Count - 1;
			if (IsSwitchCase(s, i))
			{
				r.Line = i.Message.Contains("set to " + Roles.Info(Role.SlipSymmetry).Label) ? SlipSidesLine : OpenSidesLine;
				r.FixText = SwitchText;
				r.Fix = switchKind;
				r.More = OrBoundaries + (more > 0 ? $" ({more} more to define: Why?)" : "");
			}
			else
			{
				r.Line = ShortLine(s, i.Message);
				if (IsHeatClosed(s, i.Message)) r.Why += "\n\n" + HeatClosedWhy;
				if (more > 0) r.More = $"{more} more to define: Why? lists them.";
			}
			return r;
		}

		public static void SwitchToAround(IPartModel part, PartDocument doc)
		{
			// A study with no stored flow starts from Terrain "II".
			FlowSettings f = Store.ReadFlow(doc) ?? new FlowSettings { Terrain = "II" };
			f.Type = FlowType.ExternalBox;
			f.AirBox = false;
			Store.WriteFlow(doc, f);
			Store.Confirm(doc, "geometry", true);
			// If the hollow step fails it is only logged, and the switch already written stays.
			try { SoloHollow.Apply(part, doc); } catch (Exception ex) { Log.Write("hollow (switch): " + ex); }
			Log.Write("refusal: switched the study to \"Air around a part\" (1 Geometry's choice, one click)");
		}

		public static string ShortLine(Study s, string message)
		{
			if (string.IsNullOrEmpty(message)) return message;
			// These messages are kept whole, not cut to their first sentence.
			if (message.StartsWith("Blocked", StringComparison.Ordinal)) return message;
			Study.Issue i = s?.Issues.FirstOrDefault(x => x.Message == message);
			if (i != null && IsSwitchCase(s, i))
				return i.Message.Contains("set to " + Roles.Info(Role.SlipSymmetry).Label) ? SlipSidesLine : OpenSidesLine;
			if (IsHeatClosed(s, message)) return HeatClosedLine;
			// "X. Calsavel cannot carry that into the run: Y. ..." reads as "X: Y."
			int cut = message.IndexOf(". " + CannotCarry, StringComparison.Ordinal);
			// This applies only when the phrase follows the first sentence. For example, "Face 3
			// is a wall. Calsavel cannot carry that into the run: no heat there. More." becomes
			// "Face 3 is a wall: no heat there."
			if (cut > 0 && message.IndexOf(". ", StringComparison.Ordinal) == cut)
			{
				string rest = message.Substring(cut + 2 + CannotCarry.Length);
				int end = rest.IndexOf(". ", StringComparison.Ordinal);
				return message.Substring(0, cut) + ": " + (end > 0 ? rest.Substring(0, end + 1) : rest);
			}
			return FirstSentence(message);
		}
		// Whether the study's first blocking issue is one the switch answers.
		public static bool SwitchHelps(Study s)
		{
			Study.Issue i = s?.Issues.FirstOrDefault(x => x.Blocking);
			return i != null && IsSwitchCase(s, i);
		}
		public sealed class Bottom { public string Text, Why, FixText; public bool Switch; public int FixStep = -1; }
		public static Bottom ForStep(Study s, int stepIndex, string state, IReadOnlyList<string> missing)
		{
			var b = new Bottom();
			List<string> all = missing.Select(m => "• " + m).ToList(), shown = missing.Select(m => "• " + ShortLine(s, m)).ToList();
			// At most three bullets are shown. For example, five missing gives three bullets and
			// "2 more".
			int rest = Math.Max(0, shown.Count - 3);
			if (rest > 0)
			{
				shown = shown.Take(3).ToList();
				shown.Add($"{rest} more: Why? lists them.");
			}
			b.Text = string.Join("\n", shown);
			string whyAll = string.Join("\n", all);
			// The full list goes to Why only when some line was shortened or cut off. Otherwise
			// Why stays null.
			bool trimmed = whyAll != string.Join("\n", missing.Select(m => "• " + ShortLine(s, m))) || rest > 0;
			b.Why = trimmed ? whyAll : null;
			// A finished step gets no remedy.
			if (state == "done") return b;
			if (missing.FirstOrDefault() == "Say where the fluid is first: choose one of the three answers in 1 Geometry.")
			{
				b.FixStep = 1;
				b.FixText = "Choose where the fluid is…";
				if (b.Why == null)
					b.Why = "Calsavel does not guess where the fluid is. You choose it in 1 Geometry (New study on a part without a study), under \"Where is the fluid?\":\n\n• Calsavel shall build the fluid volume around my part (the flow around it)\n• Calsavel shall fill the inside of my part (the flow through it)\n• I've modelled the fluid myself as a separate body\n\nThe boundaries, the fluid, the mesh and the run all follow from that choice, so they open once it is made.";
				return b;
			}
			// Only steps 1, 3 and 4 offer the switch.
			if ((stepIndex == 1 || stepIndex == 3 || stepIndex == 4) && SwitchHelps(s))
			{
				b.FixText = SwitchText;
				b.Switch = true;
				return b;
			}
			if (stepIndex == 1 && IsHeatClosed(s, missing.FirstOrDefault()))
			{
				b.FixStep = 2;
				b.FixText = HeatClosedFix;
				b.Why = (b.Why ?? whyAll) + "\n\n" + HeatClosedWhy;
				return b;
			}
			// Only a single-digit step is read. "Blocked by 2 Boundaries: …" gives FixStep 2 and
			// "Open 2 Boundaries".
			var m2 = System.Text.RegularExpressions.Regex.Match(missing.FirstOrDefault() ?? "", @"^Blocked by (\d) ([^:]+):");
			if (m2.Success) { b.FixStep = int.Parse(m2.Groups[1].Value); b.FixText = "Open " + m2.Groups[1].Value + " " + m2.Groups[2].Value; }
			return b;
		}

		public static Short NotReady(Study s, IReadOnlyList<StepStatus> blocking, Action switchKind, Action<int> openStep)
		{
			// blocking must hold at least one step.
			StepStatus first = blocking[0];
			string issue = first.Missing.FirstOrDefault();
			var why = "Not ready to run yet. Still to set:\n\n"
				+ string.Join("\n\n", blocking.Select(b => b.Explained));
			var r = new Short { Why = why };
			// The short line follows a colon here, hence the lower-case start.
			r.Line = $"Not ready to run: {first.Number} {first.Title}: " + (issue == null ? "open that step." : Lower(ShortLine(s, issue)));
			if (SwitchHelps(s) && switchKind != null) { r.FixText = SwitchText; r.Fix = switchKind; }
			else if (IsHeatClosed(s, issue)) { r.Line = HeatClosedLine; r.FixText = HeatClosedFix; r.Fix = () => openStep?.Invoke(2); r.Why += "\n\n" + HeatClosedWhy; }
			else { r.FixText = $"Open {first.Number} {first.Title}"; r.Fix = () => openStep?.Invoke(first.Number); }
			// A step with no missing items still counts as one, less the one in Line. For example,
			// steps with 2 and 0 missing give 2 more.
			int rest = blocking.Sum(b => Math.Max(1, b.Missing.Count)) - 1;
			if (rest > 0) r.More = $"{rest} more to set: Why? lists them.";
			return r;
		}
		// Lower-cases the first letter, unless the second is upper case or the text starts with a fluid's name.
		private static string Lower(string t)
		{
			// For example, "Set the inlet" becomes "set the inlet". "CO2 …", or text that starts
			// with a fluid's name, stays as it is.
			if (string.IsNullOrEmpty(t) || t.Length < 2 || char.IsUpper(t[1])
				|| SoloLibrary.All.Any(f => t.StartsWith(f.Name + " ", StringComparison.Ordinal))) return t;
			return char.ToLowerInvariant(t[0]) + t.Substring(1);
		}
	}
}

namespace Calsavel
{
	public static class SoloReportId
	{
		public static Func<DateTime> TestNow;

		// Claims a report folder named by the current time (" 2", " 3", … appended when taken) and marks it with a "claimed" file;
		// null when dirOf gives no folder for the name.
		public static string Claim(Func<string, string> dirOf)
		{
			// Dots stand in for colons, which Windows file names cannot hold. The stamp has
			// one-second resolution, so a second claim in the same second gets " 2". TestNow
			// replaces the clock.
			string stamp = (TestNow?.Invoke() ?? DateTime.Now).ToString("yyyy-MM-dd HH.mm.ss");
			for (int n = 1; n < 1000; n++)
			{
				string name = n == 1 ? stamp : stamp + " " + n.ToString();
				string dir = dirOf(name);
				// A null folder ends the search at once rather than trying the next number.
				if (dir == null) return null;
				lock (given)
				{
					// Names handed out earlier by this process are never given again, even if
					// their folder has since been removed. Full paths compared without case match
					// how Windows names folders.
					if (given.Contains(Path.GetFullPath(dir))) continue;
				}
				if (Directory.Exists(dir)) continue;
				Directory.CreateDirectory(dir);
				try
				{
					// CreateDirectory also succeeds on a folder that already exists, so this
					// marker is the real claim. CreateNew fails when the file is there, so if two
					// processes reach the same fresh folder only one makes it and the other moves
					// on to the next number.
					using (new FileStream(Path.Combine(dir, "claimed"), FileMode.CreateNew)) { }
				}
				catch (IOException) { continue; }
				lock (given) given.Add(Path.GetFullPath(dir));
				return dir;
			}
			// This is reached after 999 names are taken.
			throw new IOException("No free name for the report's folder.");
		}

		private static readonly HashSet<string> given = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
	}
}

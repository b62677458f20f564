using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Calsavel.CadShape;

namespace Calsavel
{
    /// <summary>The inlet's flow direction: how far off the box's axis it blows, and the notes and
    /// warnings about it.</summary>
    public static class SoloFlowDir
    {
        /// <summary>The face name as shown, e.g. "xmax" as "+X".</summary>
        private static string Pretty(string side) => (side.EndsWith("max") ? "+" : "−") + side.Substring(0, 1).ToUpperInvariant();

        /// <summary>Below this angle, in degrees, a direction counts as along the axis.</summary>
        private const double SnapDeg = 0.05;

        /// <summary>How far the direction is off the nearest axis, in degrees; 0 for no direction.</summary>
        public static double OffAxisDeg(double[] d)
        {
            if (d == null || d.Length != 3) return 0;
            double L = Math.Sqrt(d[0] * d[0] + d[1] * d[1] + d[2] * d[2]);
            if (L < 1e-12) return 0;
            // The largest component, normalised, is the cosine of the angle to the nearest axis.
            double along = d.Select(x => Math.Abs(x) / L).Max();
            // Rounding can push along just above 1, which would make Acos return NaN. Capping it
            // gives 0° instead.
            return Math.Acos(Math.Min(1, along)) * 180 / Math.PI;
        }

        /// <summary>Compares the port's direction with the outward normal of its first face.</summary>
        public static bool UnusedInside(Study.Port p)
        {
            try
            {
                if (p?.Dir == null || p.Faces.Count == 0) return false;
                double[] n = Geometry.Normal(p.Faces[0]);
                if (n == null) return false;
                // The dot product with the negated outward normal is the inward component. For a
                // unit direction, true means the flow leaves through the face or runs within about
                // 3° of its plane (cos 87.1° ≈ 0.05).
                return -(p.Dir[0] * n[0] + p.Dir[1] * n[1] + p.Dir[2] * n[2]) <= 0.05;
            }
            catch (Exception e) { Log.Write("inlet direction inside: " + e.Message); return false; }
        }

        /// <summary>A warning for an external box whose inlet blows off the box's axis towards sides that
        /// are not open far field, inlet-free outlets or unset; null where there is nothing to say.</summary>
        public static string RunLine(Study st)
        {
            try
            {
                if (st == null || st.Type != FlowType.ExternalBox || st.InletDir == null) return null;
                double[] d = st.InletDir;
                double off = OffAxisDeg(d);
                if (off < SnapDeg) return null;
                string inlet = st.Inlets.FirstOrDefault()?.Side;
                if (inlet == null) return null;
                // The inlet's axis comes from the first letter of its side, so "xmin" gives 0.
                // That axis is skipped below, because blowing along it is what the inlet does
                // anyway.
                int axis = "xyz".IndexOf(inlet[0]);
                var named = new List<string>();
                for (int i = 0; i < 3; i++)
                {
                    if (i == axis || Math.Abs(d[i]) < 0.001) continue;   // the inlet's own axis, or no blow along this one
                    foreach (string side in new[] { $"{"xyz"[i]}min", $"{"xyz"[i]}max" })
                    {
                        // Only the first face on each side is read. Its set role wins, and the
                        // study's default role is used where none is set.
                        var fs = st.OuterSide.Where(kv => kv.Value == side).Select(kv => kv.Key).ToList();
                        if (fs.Count == 0) continue;
                        Role r = Roles.Read(fs[0])?.Role ?? st.DefaultFor(fs[0]);
                        if (r != Role.OpenFarField && r != Role.Outlet && r != Role.Unset) named.Add(Pretty(side));
                    }
                }
                if (named.Count == 0) return null;
                // Names are joined as "side +Y", or "sides +Y, −Z and +Z".
                string which = named.Count == 1 ? "side " + named[0]
                    : "sides " + string.Join(", ", named.Take(named.Count - 1)) + " and " + named[^1];
                return $"The inlet blows {Fmt.F(off, "0.#")}° off the box's axis, but the box's {which} "
                     + $"{(named.Count == 1 ? "is not" : "are not")} Open (far field): "
                     + $"{(named.Count == 1 ? "it turns" : "they turn")} the flow back along the box, "
                     + $"so the angle is lost downstream. Set {(named.Count == 1 ? "it" : "them")} to Open (far field) in 2 Boundaries.";
            }
            catch (Exception e) { Log.Write("flow direction run line: " + e.Message); return null; }
        }

        /// <summary>The inlet direction a run used, read from <c>job.json</c> in the job folder, or else
        /// in the result folder; null where it is along an axis or not recorded.</summary>
        private static double[] Oblique(string jobFolder, string resDir)
        {
            // The job folder is tried first. The first job.json that exists decides, so a failed
            // read or a missing or malformed "inlet_dir" there returns null without trying the
            // result folder.
            foreach (string d in new[] { System.IO.Path.Combine(jobFolder ?? "", "job.json"),
                                         System.IO.Path.Combine(resDir ?? "", "job.json") })
            {
                try
                {
                    if (!System.IO.File.Exists(d)) continue;
                    using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(d));
                    if (!doc.RootElement.TryGetProperty("inlet_dir", out var a) || a.ValueKind != JsonValueKind.Array || a.GetArrayLength() != 3)
                        return null;
                    var v = a.EnumerateArray().Select(x => x.GetDouble()).ToArray();
                    // A direction within 0.05° of an axis counts as straight, so there is nothing
                    // to note.
                    return OffAxisDeg(v) >= SnapDeg ? v : null;
                }
                catch (Exception e) { Log.Write("flow direction of a run: " + e.Message); return null; }
            }
            return null;
        }

        /// <summary>The run's up axis, from the same <c>job.json</c>; null where it carries none.</summary>
        private static string UpOf(string jobFolder, string resDir)
        {
            foreach (string d in new[] { System.IO.Path.Combine(jobFolder ?? "", "job.json"),
                                         System.IO.Path.Combine(resDir ?? "", "job.json") })
            {
                try
                {
                    if (!System.IO.File.Exists(d)) continue;
                    using var doc = JsonDocument.Parse(System.IO.File.ReadAllText(d));
                    return doc.RootElement.TryGetProperty("up_axis", out var u) && u.ValueKind == JsonValueKind.String
                        ? u.GetString() : null;
                }
                catch { return null; }
            }
            return null;
        }

        /// <summary>The line about the drag of a run with an angled inlet: how far off which axis it blew.</summary>
        public static string DragNote(string jobFolder, string resDir)
        {
            double[] d = Oblique(jobFolder, resDir);
            if (d == null) return null;
            // The reported axis is the one with the largest component. For example, (0.9, 0.3, 0)
            // gives x, at about 18.4° off.
            int a = Enumerable.Range(0, 3).OrderByDescending(i => Math.Abs(d[i])).First();
            return $"along the flow, {Fmt.F(OffAxisDeg(d), "0.#")}° off the box's {"xyz"[a]} axis";
        }
        /// <summary>The line about the lift: the assumed up direction where there is one, else, for a run
        /// with an angled inlet, across the flow towards the run's up axis.</summary>
        public static string LiftNote(string jobFolder, string resDir, CadShape.PartDocument doc = null)
        {
            // An up direction assumed for the run takes priority over the angled-inlet note.
            string lifted = doc == null ? SoloUpConfirm.AssumedAtRun(jobFolder) : SoloUpConfirm.StillAssumed(jobFolder, doc);
            if (lifted != null) return SoloUpConfirm.LiftLine(lifted);
            if (Oblique(jobFolder, resDir) == null) return null;
            string up = UpOf(jobFolder, resDir);
            return "across the flow, towards up" + (string.IsNullOrEmpty(up) ? "" : " (" + SoloUpConfirm.Pretty(up) + ")");
        }
    }
}

using System.ComponentModel;
using System.Globalization;
using System.IO.Compression;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Web.WebView2.Core;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using CADS = Calsavel.CadShape;
using System.Windows.Forms;
using Microsoft.Win32;
using System;
using System.Linq;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Collections.Concurrent;
using System.Collections.Generic;
namespace Calsavel {
  // Lost boundaries: the faces you had tagged no longer exist (you changed
  // the STEP in your CAD and the faces lost their place). Remembered per
  // document and per study.
  public static class Lost {
    public const string Tip = "Tip: when the STEP file changes, Calsavel finds each tagged face again by its size and place; a face that was split, merged or moved far must be set again.";
    static string When(Group l) => l.opened
      ? "when the changed STEP file was opened (a face that was split, merged or moved in your CAD is not found again)"
      : "in the last change to the part";
    /// <summary>
    /// Lost when the group is gone and had faces, has fewer faces, or kept under 98 % of its area;
    /// e.g. 0.0200 m² shrinking to 0.0195 m² (97.5 %) is a loss.
    /// </summary>
    static bool Less(Group now, Group was) =>
      now is null ? was.n > 0
      : now.n < was.n || (was.a > 0 && now.a < 0.98 * was.a);
    static string FileTime(CADS.PartDocument doc) {
      // The time is kept as an ISO round-trip string and compared as text.
      try { string p = doc.FullFileName; return string.IsNullOrEmpty(p) ? null : File.GetLastWriteTimeUtc(p).ToString("o"); } catch { return null; }
    }
    static string FileOf(CADS.PartDocument doc, string sid) => FileOf(doc, sid, true);
    // Per document AND per study, so several open problems and parts each
    // have their own memory. Two keys: the current one (with the file's
    // path) and one WITHOUT the path, kept so the memory written under the
    // older key is found again.
    static string FileOf(CADS.PartDocument doc, string sid,
        bool withPath) {
      string id;
      try { id = doc.InternalName; } catch { id = null; }
      // the same internal name can sit in two folders: the path tells
      // them apart
      string p = string.IsNullOrEmpty(doc.FullFileName)
        ? null : doc.FullFileName.ToLowerInvariant();
      if (string.IsNullOrEmpty(id))
        id = p ?? doc.DisplayName;
      else if (withPath && p is not null) id += "|" + p;
      // The memory file is named by the first 16 hex digits (64 bits) of the SHA-1 of the id.
      string key = Convert.ToHexString(SHA1.HashData(
        Encoding.UTF8.GetBytes(id))).Substring(0, 16);
      return Path.Combine(SoloPaths.BoundaryMemory, key + "." + sid + ".json");
    }
    // Delete the memory of this study for the document, under both keys.
    public static void Forget(CADS.PartDocument doc, string sid) {
      foreach (bool withPath in new[] { true, false })
        try { string f = FileOf(doc, sid, withPath); if (File.Exists(f)) File.Delete(f); seenOpen.Remove(f); }
        catch { }
    }
    static Memory Load(string f) {
      try { return JsonSerializer.Deserialize<Memory>(File.ReadAllText(f)); }
      catch { return null; }
    }
    static void Save(string f, Memory m) {
      try {
        Directory.CreateDirectory(Path.GetDirectoryName(f));
        Disk.WriteAllText(f, JsonSerializer.Serialize(m));
      } catch { }
    }

    sealed class Group {
      public string label { get; set; }       // what it was: "outlet area (A = 0.0201 m²)"
      public string role { get; set; }        // Inlet / Outlet / Wall
      public int n { get; set; }              // faces there were
      public double a { get; set; }           // total area there was
      public bool opened { get; set; }        // true: the loss was found when
                                              // the changed file was opened,
                                              // false: by a change of the part
    }
    sealed class Memory {
      public string geom { get; set; }
      // the document had unsaved edits when this memory was last saved
      public bool dirty { get; set; }
      // the UTC time of the file on disk (null: the part had no file)
      public string fileTime { get; set; }
      public Dictionary<string, Group> groups { get; set; } = new();
      public Dictionary<string, Group> lost { get; set; } = new();
      // the face count of each lost role's groups when the loss was found
      public Dictionary<string, int> lostRole { get; set; } = new();
      // the old AREA of each lost role
      public Dictionary<string, double> lostRoleA { get; set; } = new();
    }
    static readonly HashSet<string> seenOpen = new();
    // the faces of each group key, keyed as Groups keys them
    static Dictionary<string, List<CADS.Face>> FacesByKey(List<BRow> rows) {
      var byKey = new Dictionary<string, List<CADS.Face>>();
      foreach (var r in rows) {
        var t = r.Tag;
        if (t is null || t.Role == Role.Wall
            || r.Faces is null || r.Faces.Count == 0) continue;
        if (r.Kind == "side" || r.Kind == "opening" || r.Kind == "body")
          continue;
        // This must build keys exactly as Groups does, so the same rows are skipped. G3 merges
        // values equal to three significant digits, e.g. 1.234 and 1.2341 both give "1.23".
        string key = r.Tag.Role + "|" + r.Tag.Kind + "|"
          + r.Tag.Value.ToString("G3", CultureInfo.InvariantCulture);
        if (!byKey.TryGetValue(key, out var lst))
          byKey[key] = lst = new();
        lst.AddRange(r.Faces);
      }
      return byKey;
    }
    static Dictionary<string, Group> Groups(List<BRow> rows,
        CADS.PartDocument doc = null) {
      var g = new Dictionary<string, Group>();
      foreach (var r in rows) {
        var t = r.Tag;
        if (t is null || t.Role == Role.Wall
            || r.Faces is null || r.Faces.Count == 0) continue;
        if (r.Kind == "side" || r.Kind == "opening" || r.Kind == "body")
          continue;
        // Values that print the same to three significant digits share one group.
        string key = t.Role + "|" + t.Kind + "|"
          + t.Value.ToString("G3", CultureInfo.InvariantCulture);
        // The label keeps only the text before " · " and before " (=".
        string label = (r.ValueText ?? "").Split(" · ")[0].Split(" (=")[0];
        if (!g.TryGetValue(key, out var gr))
          g[key] = gr = new Group {
            label = Roles.Info(t.Role).Label.ToLowerInvariant()
              + (label.Length > 0 ? " (" + label + ")" : ""),
            role = t.Role.ToString() };
        gr.n += r.Faces.Count;
        foreach (var f in r.Faces)
          try { gr.a += Geometry.AreaM2(f); } catch { }
      }
      // the forces you set as a group: a group whose target faces are
      // lost is as much a loss as an untagged face
      if (doc is not null)
        try {
          foreach (var (id, pend) in Forces.All(doc))
            g["F|" + id] = new Group {
              label = "force group \"" + pend.name + "\"",
              role = "Force", n = pend.faces.Count,
              a = pend.faces.Sum(f => {
                try { return Geometry.AreaM2(f); } catch { return 0; } }) };
        } catch { }
      return g;
    }
    // the label and face count of each group key of a study's boundary
    public static Dictionary<string, (string label, int n)>
        Counts(CADS.PartDocument doc, Study st)
        => Groups(BoundaryModel.Build(doc, st))
            .ToDictionary(k => k.Key, v => (v.Value.label, v.Value.n));
    // called on every refresh: if a study you had picks in no longer has
    // them, the face stamps were lost (STEP file changed) - say so until
    // the faces are back or the loss is accepted
    public static List<string> Check(CADS.PartDocument doc, List<BRow> rows) {
      var messages = new List<string>();
      try {
        string f = FileOf(doc, Studies.ActiveId(doc));
        var g = Groups(rows, doc);
        string geom = Geom(doc);
        Dictionary<string, List<CADS.Face>> byKey = null;
        // the faces of one memory group right now, from the tags left on the
        // part (null: no tags left at all there)
        List<CADS.Face> FacesOf(string k)
          => (byKey ??= FacesByKey(rows)).GetValueOrDefault(k);
        var m = Load(f);
        if (m is null) {   // the memory under the older key, without the path
          var o = Load(FileOf(doc, Studies.ActiveId(doc), false));
          // Older memory is taken only if the geometry still matches, and it is copied under the
          // current key.
          if (o is not null && o.geom == geom) { m = o; Save(f, m); }
        }
        bool save = false;
        // unsaved edits in the open document
        bool dirty = false;
        try { dirty = doc.Dirty; } catch { }
        if (m is null) {
          // The first sight of a study only records the state, so nothing is reported as lost.
          seenOpen.Add(f);
          // the time of the file as it is now
          Save(f, new Memory { geom = geom, groups = g, dirty = dirty,
                               fileTime = FileTime(doc) });
          return messages;
        }
        // True only on the first check of this file this session. The memory is trusted, and the
        // file counts as unchanged, only when it was saved with unsaved edits and the file time on
        // disk still matches.
        bool fileNew = seenOpen.Add(f)
          && (!m.dirty || m.fileTime is null || m.fileTime != FileTime(doc));
        if (m.geom != geom || fileNew) {
          // a changed geometry or a changed file opened for the first time
          // this session: note each group that lost faces
          foreach (var (k, was) in m.groups) {
            var now = g.GetValueOrDefault(k);
            if (!Less(now, was)
                || m.lost.ContainsKey(k)
                // as many faces as before and no untagged piece beside
                // them: not lost
                || now is not null && now.n >= was.n
                    && !UntypedPieceBeside(FacesOf(k)))
              continue;
            m.lost[k] = new Group {
              label = was.label, role = was.role,
              n = was.n, a = was.a, opened = m.geom == geom };
            // the role's old totals, to tell when its faces are back
            m.lostRole[was.role] = m.groups.Values
              .Where(x => x.role == was.role).Sum(x => x.n);
            m.lostRoleA[was.role] = m.groups.Values
              .Where(x => x.role == was.role).Sum(x => x.a);
            Log.Write("boundaries: " + was.label + " had " + was.n
              + " face(s) (" + was.a.ToString("0.######") + " m²), now "
              + (now?.n ?? 0) + " (" + (now?.a ?? 0).ToString("0.######")
              + " m²) after a geometry change");
          }
          // The fingerprint is updated only after the comparison, so a change is noted once.
          m.geom = geom; save = true;
        }
        // a lost group is back when it is no longer less than it was, or
        // when its role has its old face count again and its old area
        // within 2 %
        foreach (var k in m.lost.Keys.ToList()) {
          var was = m.lost[k];
          int roleN = g.Where(x => x.Value.role == was.role).Sum(x => x.Value.n);
          double roleA = g.Where(x => x.Value.role == was.role).Sum(x => x.Value.a);
          // With no old role area, or a zero one, the area test passes. Otherwise the role's area
          // now may fall short of the old role area by 2 % of this group's area; e.g. wasA 0.05
          // and was.a 0.02 give roleA >= 0.0496.
          bool same = !m.lostRoleA.TryGetValue(was.role, out double wasA)
            || wasA <= 0
            || roleA >= wasA - 0.02 * Math.Max(was.a, 1e-12);
          // The entry stays while the group is still less and the role is short of its old face
          // count or area, or has no count recorded.
          if (Less(g.GetValueOrDefault(k), was)
              && (!m.lostRole.TryGetValue(was.role, out int rawN)
                  || roleN < rawN || !same))
            continue;
          m.lost.Remove(k); save = true;
        }
        // a lost group whose faces are all back, with no untagged piece
        // beside them, is restored
        foreach (var k in m.lost.Keys.ToList()) {
          var was = m.lost[k];
          // A group with no recorded area is never restored here, because its area cannot be
          // compared.
          if (g.TryGetValue(k, out var now) && now.n >= was.n
              && was.a > 0 && !UntypedPieceBeside(FacesOf(k)))
            { m.lost.Remove(k); save = true; }
        }
        // Face counts must be equal and areas within 1 % of the larger area; otherwise the stored
        // groups are replaced.
        if (!SameGroups(m.groups, g)) {
          m.groups = g;
          save = true;
        }
        // The file time is saved whenever the dirty flag changes, which keeps the fileNew test
        // consistent.
        if (save || m.dirty != dirty) {
          m.dirty = dirty;
          m.fileTime = FileTime(doc);
          Save(f, m);
        }
        foreach (var kv in m.lost) {
          var l = kv.Value;
          int now = 0; double nowA = 0;
          // When the key is gone, for instance because the tag's value changed, faces are summed
          // from groups that carry the same label.
          if (g.TryGetValue(kv.Key, out var gr)) { now = gr.n; nowA = gr.a; }
          else foreach (var o in g)
            if (o.Value.label == l.label) { now += o.Value.n; nowA += o.Value.a; }
          // drop the region name ("(= ...)") from the label
          l.label = Regex.Replace(l.label ?? "", @" \(= [^()]*\)", "");
          int cut = l.n - now;
          // The face count is back but the area is smaller, which is a split or shrunk face, so
          // the message reports the share of area instead.
          if (cut <= 0 && l.a > 0 && now > 0)
            messages.Add($"The {l.label} now covers {Fmt.F(100 * nowA / l.a, "0")} % of its area "
              + $"({Fmt.Sig4(nowA*10000)} of {Fmt.Sig4(l.a*10000)} cm²): "
              + "part of it lost its type " + When(l)
              + ". Set it on the other pieces again (they are walls now)"
              + (l.role == "Inlet" || l.role == "Outlet"
                 ? "; the same flow rate through less area would blow faster." : "."));
          else
            messages.Add((cut < l.n
              ? $"{cut} of the {l.n} faces of the {l.label} lost their type " + When(l) + ": set them again (they are walls now)."
              : $"{(l.n == 1 ? "1" : "The")} {l.label} lost {(l.n == 1 ? "its face" : $"its {l.n} faces")} " + When(l) + ": set it again (it is a wall now)."));
        }
      } catch (Exception ex) { Log.Write("lost boundaries: " + ex.Message); }
      return messages;
    }
    static bool SameGroups(Dictionary<string, Group> a, Dictionary<string, Group> b)
      => a.Count == b.Count && a.All(kv =>
          b.TryGetValue(kv.Key, out var o) && o.n == kv.Value.n
          && Math.Abs(o.a - kv.Value.a) <= 0.01 * Math.Max(o.a, kv.Value.a));
    // a fingerprint of the part's geometry: each body's name, face count
    // and volume
    public static string Geom(CADS.PartDocument doc) {
      var sb = new StringBuilder();
      foreach (CADS.SurfaceBody body
               in doc.ComponentDefinition.SurfaceBodies)
        sb.Append(body.Name + "|" + body.Faces.Count + "|"
          + GeoCache.Volume(body).ToString("F4")
          + ";");
      return sb.ToString();
    }
    static bool UntypedPieceBeside(List<CADS.Face> faces) {
      // No tags are left for the group, so it counts as not restored.
      if (faces is null) return true;
      try {
        var set = new HashSet<int>(faces.Select(f => f.TransientKey));
        foreach (var f in faces)
          foreach (CADS.Edge e in f.Edges)
            foreach (CADS.Face o in e.Faces) {
              if (set.Contains(o.TransientKey)
                  || Roles.Read(o) is not null
                  || !SameSurface(f, o)) continue;
              // an untagged piece directly beside the group, on the same
              // surface
              return true;
            }
        return false;
      }
      catch { return true; }      // cannot tell: keep the entry
    }
    static bool SameSurface(CADS.Face a, CADS.Face b) {
      try {
        if (a.SurfaceType != b.SurfaceType) return false;
        // The normals must be parallel either way, with |dot| > 0.9999 (about 0.8°), and b's root
        // point must lie within 1e-4 of a's plane.
        if (a.Geometry is CADS.Plane pa && b.Geometry is CADS.Plane pb)
          return Math.Abs(pa.Normal.X*pb.Normal.X + pa.Normal.Y*pb.Normal.Y
            + pa.Normal.Z*pb.Normal.Z) > 0.9999
            && Math.Abs((pa.RootPoint.X - pb.RootPoint.X) * pa.Normal.X
              + (pa.RootPoint.Y - pb.RootPoint.Y) * pa.Normal.Y
              + (pa.RootPoint.Z - pb.RootPoint.Z) * pa.Normal.Z) < 1e-4;
        if (a.Geometry is CADS.Cylinder ca && b.Geometry is CADS.Cylinder cb) {
          double d = Math.Abs(ca.AxisVector.X*cb.AxisVector.X
            + ca.AxisVector.Y*cb.AxisVector.Y + ca.AxisVector.Z*cb.AxisVector.Z);
          double dx = cb.BasePoint.X - ca.BasePoint.X,
                 dy = cb.BasePoint.Y - ca.BasePoint.Y,
                 dz = cb.BasePoint.Z - ca.BasePoint.Z;
          double along = dx*ca.AxisVector.X + dy*ca.AxisVector.Y + dz*ca.AxisVector.Z;
          // This is the distance of cb's base point from ca's axis; Max(0, …) keeps rounding from
          // giving a negative square root.
          double off = Math.Sqrt(Math.Max(0, dx*dx + dy*dy + dz*dz - along*along));
          return d > 0.9999 && off < 1e-4
            && Math.Abs(ca.Radius - cb.Radius) < 1e-4;
        }
        // Unknown types count as the same surface, so an untagged neighbour keeps the loss.
        return true;             // unknown surface type: keep the entry
      }
      catch { return true; }
    }
    // the user accepts the losses: forget them
    public static void Accept(CADS.PartDocument doc) {
      try {
        string f = FileOf(doc, Studies.ActiveId(doc));
        var m = Load(f);
        if (m is not null && m.lost.Count > 0)
          { m.lost.Clear(); m.lostRole.Clear(); Save(f, m); }
      } catch { }
    }
  }
}

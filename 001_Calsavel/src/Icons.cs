using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace Calsavel {
// Step-number icons drawn with GDI+, with embedded PNGs preferred where they exist.
static class Icons {
    // Inventor's WPF chrome renders DIPs (96/inch); GDI+ images from System.Drawing.Common are pixel bitmaps,
    // so the icon size is picked from the effective DPI.

    [DllImport("user32.dll")] static extern uint GetDpiForSystem();
    [DllImport("user32.dll")] static extern uint GetDpiForWindow(IntPtr hwnd);
    // Query per-monitor DPI from a thread that isn't DPI-aware (automation opens often are) or the answer is the system DPI.
    [DllImport("user32.dll")] static extern IntPtr SetThreadDpiAwarenessContext(IntPtr ctx);
    const int PICTYPE_ICON = 3;

    // Transparent-capable image handle for Inventor: OLE Picture, thru AxHost.GetIPictureDispFromPicture().
    // OleCreatePictureIndirect below builds an icon picture instead when the "icon" format is chosen.
    sealed class Ole : AxHost { Ole() : base("") { } public static object Get(Image img) { return GetIPictureDispFromPicture(img); } }
    [StructLayout(LayoutKind.Sequential)] struct PICTDESC { public int cbSizeOfStruct, picType; public IntPtr handle, extra; }
    [DllImport("oleaut32.dll")]
    static extern int OleCreatePictureIndirect(ref PICTDESC desc, ref Guid iid, bool own, [MarshalAs(UnmanagedType.IDispatch)] out object pic);

    // Detected from the Inventor/Windows DPI, or chosen in Settings.
    public static (int icons, int pair) Pair = (16, 32);
    public static float ScaleDpi = 96f;
    public static string Diag = "icons 16/32 (not initialised)";
    public static string SizeChoice = "Auto", Format = "icon";
    public static readonly string[] SizeChoices = { "Auto", "16-32", "20-40", "24-48", "32-64" };
    public static readonly string[] FormatChoices = { "bitmap", "icon" };
    static string detected = "";
    // Effective DPI is the largest of the main window's, the system's and the logon DPI (at least 96).
    public static void Init(IntPtr inventorMainWindow) {
        float win = 0, sys = 0, logon = 0;
        try {
            // Failure leaves the old context as zero, and there is then nothing to restore. If the
            // call throws, win and sys stay 0 and the other sources decide.
            IntPtr old = SetThreadDpiAwarenessContext(new IntPtr(-4));   // PER_MONITOR_AWARE_V2
            try {
                // With no main window handle, win stays 0 and cannot win the maximum below.
                win = inventorMainWindow != IntPtr.Zero ? GetDpiForWindow(inventorMainWindow) : 0;
                sys = GetDpiForSystem();
            } finally { if (old != IntPtr.Zero) SetThreadDpiAwarenessContext(old); }
        } catch { }
        try {
            // AppliedDPI is only used when stored as an integer; any other value type is ignored.
            using (Microsoft.Win32.RegistryKey k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Control Panel\Desktop\WindowMetrics"))
                if (k?.GetValue("AppliedDPI") is int d) logon = d;
        } catch { }
        // Example: window 144, system 120, no logon value gives 144, so 1.5× picks 24/48. The 96
        // floor keeps the result at or above 16/32 when every query fails.
        ScaleDpi = Math.Max(96f, Math.Max(win, Math.Max(sys, logon)));
        Pair = PairFor(ScaleDpi);
        Diag = $"icons {Pair.Item1}/{Pair.Item2} at {Fmt.F(ScaleDpi, "0")} dpi (window {Fmt.F(win, "0")}, system {Fmt.F(sys, "0")}, logon {Fmt.F(logon, "0")})";
    }
    // Settings pick a glyph size, or Auto to follow the detected DPI. format: 'bitmap' = WPF bitmap (→ GDI+ Image),
    // 'icon' = OLE Picture (IPictureDisp, → WICBitmap — lighter on Inventor's WPF).
    public static void Apply(string size, string format) {
        // Unknown values fall back to defaults, so the Split below only ever sees one of the "a-b"
        // entries.
        SizeChoice = Array.IndexOf(SizeChoices, size) >= 0 ? size : "Auto";
        Format = Array.IndexOf(FormatChoices, format) >= 0 ? format : "bitmap";
        if (SizeChoice == "Auto") Pair = PairFor(ScaleDpi);
        else { string[] p = SizeChoice.Split('-'); Pair = (int.Parse(p[0]), int.Parse(p[1])); }
        // Captured once, as the text from "at …" onward of the Init diagnostics. If Init never
        // ran, " at " is absent, IndexOf gives -1 and the whole string is kept.
        if (detected == "") detected = Diag.Substring(Diag.IndexOf(" at ") + 1);
        Diag = $"icons {Pair.Item1}/{Pair.Item2} {Format}{(SizeChoice == "Auto" ? "" : " (set in Settings)")} {detected}";
    }
    /// <summary>
    /// Returns the effective DPI from Init, not only the system's.
    /// </summary>
    public static float SystemDpi() { return ScaleDpi; }
    public static (int, int) PairFor(float dpi) {
        // up to ~112% → 16/32, ~137% → 20/40, 175% → 24/48, above → 32/64
        float s = dpi / 96f;
        // 120 dpi is 1.25 and gives 20/40, 168 dpi is exactly 1.75 and gives 24/48, and 192 dpi
        // gives 32/64.
        if (s <= 1.12f)          return (16, 32);
        if (s <= 1.37f)          return (20, 40);
        if (s <= 1.75f)          return (24, 48);
        return (32, 64);
    }

    static readonly Dictionary<(string, int, int), Bitmap> ringBitmaps =
        new Dictionary<(string, int, int), Bitmap>();

    public static object Ring(string state, int tenths, int size) {
        // Ring bitmaps go through the same keyed picture cache as other non-step glyphs.
        return Keep($"ring_{state}_{tenths}_{size}", () => (Image)RingBitmap(state, tenths, size));
    }

    // GDI+ bitmap for ribbon thumbnails and overlays.
    // Memoized per (state, tenths, size) so repeated requests don't redraw the ring.
    public static Bitmap RingBitmap(string state, int tenths, int size) {
        // Entries are never evicted, and the same Bitmap is handed to every caller, so callers
        // must not dispose it.
        if (!ringBitmaps.TryGetValue((state, tenths, size), out Bitmap cached)) {
            cached = DrawRing(state, tenths, size);
            ringBitmaps[(state, tenths, size)] = cached;
        }
        return cached;
    }
    static Bitmap DrawRing(string state, int tenths, int size) {
        // A new Bitmap is 32bpp ARGB, so clearing to Transparent leaves a see-through background.
        var bmp = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bmp)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            float pen = Math.Max(2f, size * 0.14f);   // ~2px at 16, ~4px at 32
            // At size 16, pen 2.24 gives inset m 2.08 and diameter d 11.84, which keeps the stroke
            // inside the bitmap.
            float m = pen / 2f + size * 0.06f, d = size - 2 * m;
            using (var track = new Pen(Color.FromArgb(201, 206, 214), pen))
                g.DrawEllipse(track, m, m, d, d);
            if (state == "running" || state == "queued") {
                using (var fore = new Pen(Color.FromArgb(30, 136, 229), pen) { StartCap = LineCap.Round, EndCap = LineCap.Round })
                    if (tenths > 0) g.DrawArc(fore, m, m, d, d, -90, 36f * Math.Min(10, tenths));
            }
            Color? mark = state == "done" ? Color.FromArgb(67, 160, 71)
                        : (state == "failed" || state == "stopped") ? Color.FromArgb(245, 158, 11) : (Color?)null;
            // The disc is drawn after the arc, so it covers the ring's centre.
            if (mark != null) {
                // center mark: status wins over progress (white glyph, colored disc)
                float o = size * 0.27f, c = size / 2f;
                using (var disc = new SolidBrush(mark.Value)) g.FillEllipse(disc, c - o, c - o, 2 * o, 2 * o);
                using (var glyph = new Pen(Color.White, Math.Max(1.5f, size * 0.08f)) { StartCap = LineCap.Round, EndCap = LineCap.Round }) {
                    if (state == "done") g.DrawLines(glyph, new[] { new PointF(c - o * 0.45f, c + o * 0.02f), new PointF(c - o * 0.1f, c + o * 0.38f), new PointF(c + o * 0.5f, c - o * 0.35f) });
                    else {   // warning glyph — bar + period
                        g.DrawLine(glyph, c, c - o * 0.5f, c, c + o * 0.12f);
                        g.FillEllipse(Brushes.White, c - size * 0.04f, c + o * 0.38f, size * 0.08f, size * 0.08f);
                    }
                }
            } else if (state == "queued" || state == "idle") {
                // Only reached when there is no status mark, so a queued ring shows the dot under
                // its progress arc.
                using (var dot = new SolidBrush(Color.FromArgb(122, 133, 148)))
                    g.FillEllipse(dot, size / 2f - size * 0.07f, size / 2f - size * 0.07f, size * 0.14f, size * 0.14f);
            }
        }
        return bmp;
    }

    public static Bitmap Draw(int number, bool done, int size) {
        var bmp = new Bitmap(size, size);
        using (var g = Graphics.FromImage(bmp)) {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
            g.Clear(Color.Transparent);
            Color ring = done ? Color.FromArgb(34, 160, 80) : Color.FromArgb(120, 130, 145);
            float pad = size * 0.06f;
            using (var c = new SolidBrush(ring)) g.FillEllipse(c, pad, pad, size - 2 * pad, size - 2 * pad);
            if (done) {
                using (var p = new Pen(Color.White, size * 0.13f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
                    g.DrawLines(p, new[] { new PointF(size * 0.27f, size * 0.52f), new PointF(size * 0.44f, size * 0.69f), new PointF(size * 0.74f, size * 0.33f) });
            } else {
                // The font is half the icon height, and the text is centred from its measured
                // size.
                using (var f = new Font("Segoe UI", size * 0.5f, FontStyle.Bold, GraphicsUnit.Pixel)) {
                    string t = number.ToString();
                    SizeF s = g.MeasureString(t, f);
                    g.DrawString(t, f, Brushes.White, (size - s.Width) / 2, (size - s.Height) / 2);
                }
            }
        }
        return bmp;
    }

    // per-monitor DPI can change during automation — callers pass the target monitor's size
    static readonly Dictionary<(int, string, int, string), object> cache = new Dictionary<(int, string, int, string), object>();
    static readonly List<Image> keepAlive = new List<Image>();
    public static object Picture(int number, bool done, int size) { return Picture(number, done ? "done" : "todo", size); }
    public static object Picture(int glyph, string state, int size) {
        // Format is part of the key, so changing it in Apply builds new pictures while the old
        // ones stay cached.
        if (cache.TryGetValue((glyph, state, size, Format), out object p)) return p;
        Image base_;
        if (state.StartsWith("next:")) {   // "next step" pointers: glyph with a gold target ring
            string s2 = state.Substring(5);
            // Copies the base, so the ring is drawn onto a separate bitmap.
            Bitmap b = new Bitmap(Approved(glyph, s2, size) ?? Draw(glyph, s2 == "done", size));
            using (Graphics g = Graphics.FromImage(b)) {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                // At 32: d 17.92 and m 13.44, so the ring sits toward the lower-right corner.
                float d = size * 0.56f, m = size - d - size * 0.02f;   // inset from the button edge
                using (var pen = new Pen(Color.FromArgb(255, 179, 0), Math.Max(1.5f, size / 12f))) g.DrawEllipse(pen, m, m, d, d);
            }
            base_ = b;
        } else base_ = Approved(glyph, state, size) ?? Draw(glyph, state == "done", size);
        // Rooted for the life of the add-in; keepAlive is never cleared.
        keepAlive.Add(base_);
        return cache[(glyph, state, size, Format)] = ToPicture(base_);
    }
    // General embedded-PNG lookup, native size first, then larger sizes scaled down.
    // Returns null when no resource fits.
    public static Image Png(string name, int size) {
        // Size is tried first. For 20 with only 24 and 48 embedded, 24 is scaled down; a size
        // above 64 only matches itself.
        foreach (int cand in new[] { size, 16, 20, 24, 32, 40, 48, 64 }) {
            if (cand < size) continue;   // never upscale a smaller image
            using (Stream stream = typeof(Icons).Assembly.GetManifestResourceStream($"icons.{name}_{cand}.png")) {
                if (stream == null) continue;
                // Copied because a GDI+ image needs its source stream kept open, and the using
                // block closes it.
                Bitmap src = new Bitmap(Image.FromStream(stream));
                if (cand == size) return src;
                Bitmap scaled = new Bitmap(size, size);
                using (Graphics g = Graphics.FromImage(scaled)) {
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.DrawImage(src, 0, 0, size, size);
                }
                return scaled;
            }
        }
        return null;
    }
    // Embedded step glyphs win over GDI+ drawing when present.
    static Image Approved(int number, string state, int size) {
        // No size fallback here, unlike Png: only an exact-size resource matches.
        string name = $"icons.step{number}_{state}_{size}.png";
        using (Stream stream = typeof(Icons).Assembly.GetManifestResourceStream(name))
            return stream == null ? null : new Bitmap(Image.FromStream(stream));
    }

    // Stable-reference wrapper for cached non-step glyphs — same keepAlive rooting the step cache uses;
    // the GDI+ image behind an uncached Ole picture can be collected mid-enumeration.
    public static object Keep(string key, Func<Image> make) {
        key += "|" + Format;     // format is part of the cache key
        if (keyed.TryGetValue(key, out object p)) return p;
        Image base_ = make();
        keepAlive.Add(base_);
        return keyed[key] = ToPicture(base_);
    }
    static readonly Dictionary<string, object> keyed = new Dictionary<string, object>();

    static object ToPicture(Image img) {
        // An Image param behind WPF's ImageSource conversion may arrive as something the converter doesn't accept,
        // so keep handing it a real Picture instead.
        if (Format == "icon" && img is Bitmap bmp) try {   // OLE icon Picture built from the bitmap's HICON
            // With own set to true, the picture takes over the HICON from GetHicon and destroys it
            // when released.
            var desc = new PICTDESC { cbSizeOfStruct = Marshal.SizeOf<PICTDESC>(), picType = PICTYPE_ICON, handle = bmp.GetHicon() };
            Guid iid = new Guid("7BF80981-BF32-101A-8BBB-00AA00300CAB");     // IID_IPictureDisp
            // Zero is S_OK. Any other result or an exception falls through to the AxHost picture.
            if (OleCreatePictureIndirect(ref desc, ref iid, true, out object pic) == 0) return pic;
        } catch { }
        return Ole.Get(img);
    }
}
}

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Calsavel.CadShape;

namespace Calsavel;

/// <summary>One fluid's controls: the pressure box, the line that explains why nothing can run, and the small grey
/// line that says where the numbers came from. The temperature box belongs to the caller and is passed in.</summary>
public sealed class SoloFluidRow
{
    public readonly TextBox P; public readonly Label No; public readonly Label Source;
    readonly Form form;
    string tKeep; bool tFixed;
    readonly bool us; readonly string tText0, pText0;
    readonly double p0;
    string pKeep;
    readonly SoloToolTip tip = new();
    public SoloFluidRow(Form f, string medium, FlowSettings cur, string tText, bool us)
    {
        this.us = us; tText0 = tText; form = f;
        // With no settings, the pressure starts from the standard atmosphere, 101325 Pa.
        p0 = SoloFluid.PressureOf(medium, cur?.PressurePa ?? 101325d);
        pText0 = Units.Box(Q.AbsPressure, p0, us);
        P = new TextBox { Width = Ui.Px(60), Text = pText0, AccessibleName = "p, absolute pressure" };
        tip.SetToolTip(P, "The fluid's absolute pressure (" + Fmt.Sig4(Units.Out(Q.AbsPressure, 101325d, us)) + " " + Units.Unit(Q.AbsPressure, us) + " is the atmosphere at sea level).");
        // AutoEllipsis keeps a long refusal from widening the narrow column; the tooltip shows it whole.
        No = new Label { AutoSize = false, AutoEllipsis = true, Height = Ui.Px(17), Width = Ui.Px(10), Dock = DockStyle.Top, ForeColor = Card.Fair, UseMnemonic = false, Margin = new Padding(0, Ui.Px(2), 0, 0), Text = "" };
        Source = new Label { AutoSize = true, MaximumSize = new Size(Ui.Px(480), 0), ForeColor = Ui.Note, UseMnemonic = false, Margin = new Padding(0), Padding = new Padding(0, Ui.Px(2), 0, 0), Text = "" };
        No.TextChanged += (_, _) => tip.SetToolTip(No, No.Text);
        // The tooltip is disposed when the form is, since it is created here and not added to the
        // form's controls.
        f.Disposed += (_, _) => tip.Dispose();
    }
    /// <summary>Heading of the pressure column, with its unit.</summary>
    public string Head => "p [" + Units.Unit(Q.AbsPressure, us) + "]";
    /// <summary>Stacks the source line, the refusal line and the given heading in one column.</summary>
    public Control HeadRow(Control turbHead)
    {
        var stack = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Dock = DockStyle.Fill, Margin = new Padding(0), Padding = new Padding(0), AccessibleName = "" };
        turbHead.Padding = new Padding(0, 0, 0, Ui.Px(2));
        stack.Controls.Add(Source, 0, 0);
        stack.Controls.Add(No, 0, 1);
        stack.Controls.Add(turbHead, 0, 2);
        ReserveSource();
        return stack;
    }
    /// <summary>Reserves room on the source label for the longest line it can say, so choosing a fluid does not
    /// resize the layout. The reservation is measured now and again whenever the font changes or the form is
    /// shown.</summary>
    void ReserveSource()
    {
        // Each probe copies Source's font, width limit and padding, so a text that wraps at 480 px
        // is measured at its wrapped height.
        var texts = SoloLibrary.All.Select(SourceText).ToList();
        void Fit()
        {
            int w = 0, h = 0;
            using var probe = new Label { AutoSize = true, Font = Source.Font, MaximumSize = Source.MaximumSize, Padding = Source.Padding, UseMnemonic = false };
            // The current text is measured too, so a text outside the library list is never
            // clipped.
            foreach (var t in texts.Append(Source.Text))
            {
                probe.Text = t;
                var s = probe.PreferredSize;
                w = Math.Max(w, s.Width); h = Math.Max(h, s.Height);
            }
            Source.MinimumSize = new Size(w, h);
        }
        Fit();
        Source.FontChanged += (_, _) => Fit();
        form.Shown += (_, _) => Fit();
    }
    public static string SourceText(SoloLibrary.Fluid f) => f == null ? "" : (f.Typical ? "Typical values. " : "") + f.Source;
    /// <summary>Width of the longest name in SoloFluidList.Items under a font, plus room for the scrollbar.</summary>
    public static int ListWidth(Font font)
    {
        var w = 0;
        foreach (var n in SoloFluidList.Items)
            w = Math.Max(w, TextRenderer.MeasureText(n, font).Width);
        return w + Ui.Px(8) + SystemInformation.VerticalScrollBarWidth;
    }
    /// <summary>Runs the turbulence suggestion over a range of viscosities and collects every reason and warning it
    /// can give, then reserves room on the two labels for the largest of them.</summary>
    public void ReserveTurb(Form f, Label why, Label warn, Study study)
    {
        var whys = new HashSet<string>();
        var warns = new HashSet<string>();
        try
        {
            // Viscosity runs from 1e-8 to 1e-2 in tenths of a decade, 61 values. NuNow is cleared
            // in finally so later suggestions use the real viscosity. After a failure, whatever
            // was collected is still reserved.
            for (var i = 0; i <= 60; i++)
            {
                Turb.NuNow = Math.Pow(10, -8 + i * 0.1);
                var (model, reason, unsure) = Turb.Suggest(study);
                foreach (var k in Turb.Keys)
                {
                    // The automatic choice is reserved with the same prefix it is shown with.
                    whys.Add(k == "auto" ? "suggested: " + Turb.Name(model) + " · " + reason : reason);
                    var w = Turb.Contradiction(k == "auto" ? model : k, study)
                        ?? (k == "auto" && unsure ? "Between laminar and turbulent: results are less certain. Compare with Laminar if it matters." : null);
                    if (w != null) warns.Add(w);
                    // Both replacement messages are collected, with and without the 3D case.
                    foreach (var no3d in new[] { false, true })
                    {
                        var r = Turb.Replaced(k, no3d);
                        if (r != null) warns.Add(r + " Choose k-ω SST or Automatic to see what runs.");
                    }
                }
            }
        }
        catch (Exception e) { Log.Write("M30g reserve: " + e.Message); }
        finally { Turb.NuNow = null; }
        warn.Visible = true;
        void Fit()
        {
            foreach (var (lbl, set) in new[] { (why, whys), (warn, warns) })
            {
                int w = 0, h = 0;
                // UseMnemonic is copied because '&' handling changes the measured width.
                using var probe = new Label { AutoSize = true, Font = lbl.Font, MaximumSize = lbl.MaximumSize, Padding = lbl.Padding, UseMnemonic = lbl.UseMnemonic };
                foreach (var t in set.Append(lbl.Text))
                {
                    probe.Text = t;
                    var s = probe.PreferredSize;
                    w = Math.Max(w, s.Width); h = Math.Max(h, s.Height);
                }
                lbl.MinimumSize = new Size(w, h);
            }
        }
        Fit();
        why.FontChanged += (_, _) => Fit();
        warn.FontChanged += (_, _) => Fit();
        f.Shown += (_, _) => Fit();
    }
    /// <summary>Enable for what the fluid has: a library liquid takes no pressure, so its box is emptied and
    /// disabled; any other choice takes one.</summary>
    public void Choose(string bas, TextBox tt, bool fromInlet, double? inletT = null)
    {
        var f = SoloLibrary.ByName(bas);
        // Nothing picked counts as a liquid. A name missing from the library counts as a gas and
        // takes a pressure.
        var liquid = bas == null || f is { IsGas: false };
        // The P.Enabled guards keep a second call from overwriting pKeep with the emptied text.
        if (liquid && P.Enabled) { pKeep = P.Text; P.Text = ""; P.Enabled = false; }
        else if (!liquid && !P.Enabled) { P.Text = pKeep ?? pText0; P.Enabled = true; }
        // A fluid with a single temperature fixes T: show it and keep the box's own text aside.
        var fixedT = f is { TMinC: var a, TMaxC: var b } && a >= b;
        if (fixedT)
        {
            // The box's text is saved only on entering the fixed state, so moving between two
            // fixed fluids keeps the user's text, not the first fluid's value.
            if (!tFixed) tKeep = tt.Text;
            var want = Units.Out(Q.Temperature, f.TMinC, us).ToString("G4", Fmt.Num);
            if (tt.Text != want) tt.Text = want;
        }
        else if (tFixed) tt.Text = tKeep ?? tText0;
        tFixed = fixedT;
        tt.Enabled = !fromInlet && !fixedT;
        // An inlet temperature outside the library fluid's range is not copied in; the box keeps
        // its text.
        if (fromInlet && !fixedT && inletT is double t && (f == null || SoloLibrary.InRange(f, t)))
        {
            var want = Units.Out(Q.Temperature, t, us).ToString("G4", Fmt.Num);
            if (tt.Text != want) tt.Text = want;
        }
        Source.Text = SourceText(f);
        // A refusal is cleared only when nothing is picked; otherwise Live sets it.
        if (bas == null) No.Text = "";
    }
    /// <summary>Resolve the two boxes to data: (T, p, reason). p ignores the box for a library liquid, puts a
    /// typed value that shows as the default back on the default, and reports its own error.</summary>
    public (double Tc, double Pa, string Why) Read(string bas, TextBox tt, double tc0)
    {
        var lib = SoloLibrary.ByName(bas);
        var tc = tc0;
        if (lib != null && lib.TMinC >= lib.TMaxC) tc = lib.TMinC; // a single-temperature fluid: the box is not read
        else if (tt.Text != tText0)
        {
            // The temperature reads as NaN, which the caller must not use as data.
            if (!Ui.Num(tt, out var n)) return (double.NaN, p0, "Type the temperature as a number.");
            tc = Units.In(Q.Temperature, n, us);
        }
        var pa = p0; // a liquid's pressure is not used: it reads as the standard atmosphere
        if (lib is { IsGas: false }) pa = 101325d;
        else if (P.Text != pText0)
        {
            if (!Ui.Num(P, out var n)) return (tc, double.NaN, "Type the pressure as a number.");
            pa = Units.In(Q.AbsPressure, n, us);
            // A value that shows as the default is the default.
            if (Units.Box(Q.AbsPressure, pa, us) == Units.Box(Q.AbsPressure, 101325d, us)) pa = 101325d;
        }
        return (tc, pa, SoloFluid.Refusal(bas, tc, pa, us));
    }
    public bool Commit(FlowSettings fs, string bas, TextBox tt, string medium0, double rho0, double nu0, double tc0)
    {
        var (medium, rho, nu, tc, pa, why) = Values(bas, tt, medium0, rho0, nu0, tc0);
        // On a refusal, fs is left unchanged.
        if (why != null) { No.Text = why; Ui.Notice("note", why); return false; }
        fs.Medium = medium; fs.Rho = rho; fs.Nu = nu; fs.TempC = tc; fs.PressurePa = pa;
        return true;
    }
    /// <summary>Yields (medium, rho, nu, tc, p, why). Keeps the current medium's own values when nothing about it
    /// was changed, and derives everything from (medium, tc, pa) otherwise, so a typed temperature or pressure wins
    /// over the picked fluid's defaults.</summary>
    public (string Medium, double Rho, double Nu, double Tc, double P, string Why) Values(string bas, TextBox tt, string medium0, double rho0, double nu0, double tc0)
    {
        var (tc, pa, why) = Read(bas, tt, tc0);
        if (why != null) return (null, 0, 0, tc, pa, why);
        var lib = SoloLibrary.ByName(bas);
        if (lib != null)
        {
            // Untouched boxes and the same library fluid keep the saved values. A pressure edit
            // does not count for a liquid.
            if (tt.Text == tText0 && (P.Text == pText0 || !lib.IsGas) && SoloLibrary.FromMedium(medium0) == lib)
                return (medium0, rho0, nu0, tc0, pa, null);
            var (r, _, n) = SoloLibrary.Props(lib, tc, pa);
            return (SoloFluid.Name(lib.Name, tc, pa), r, n, tc, pa, null);
        }
        var deflt = SoloFluid.IsDefault(pa);
        var noEdit = tt.Text == tText0 && P.Text == pText0 && Medium.Base(medium0) == bas;
        var pr = Array.Find(Medium.Presets, m => Medium.Base(m.Name) == bas);
        // Untouched boxes keep the saved values, except at the default pressure with tc0 at the
        // preset's own temperature, which falls through and takes the preset's stored values.
        if (noEdit && (!deflt || !(Math.Abs(tc0 - pr.TempC) < 1e-9))) return (medium0, rho0, nu0, tc0, pa, null);
        if (deflt)
        {
            // A preset without data at this temperature, or at its own temperature, stays the preset; any other
            // temperature gets a name with the number.
            var ok = Medium.Props(pr.Name, tc);
            if (ok == null || Math.Abs(tc - pr.TempC) < 1e-9) return (pr.Name, pr.Rho, pr.Nu, pr.TempC, 101325d, null);
            // For example, bas "X" at 20.54 °C becomes "X (20.5 °C)", and at 20 °C "X (20 °C)".
            return (bas + " (" + Fmt.F(tc, "0.#") + " °C)", ok.Value.Item1, ok.Value.Item2, tc, 101325d, null);
        }
        var (nm, nr, nn) = SoloFluid.Named(bas, tc, pa);
        return (nm, nr, nn, tc, pa, null);
    }
    /// <summary>Density and viscosity for what the boxes hold, or null when they cannot be used; the reason is
    /// shown in No.</summary>
    public (double Rho, double Nu)? Live(string bas, TextBox tt, string medium0, double rho0, double nu0, double tc0)
    {
        var (_, rho, nu, _, _, why) = Values(bas, tt, medium0, rho0, nu0, tc0);
        if (No.Text != (why ?? "")) No.Text = why ?? "";
        return why == null ? (rho, nu) : null;
    }
}
/// <summary>Which tool made a study's fluid body, saved beside its job: "fill" (Fill with fluid), "airbox"
/// (Air box), or nothing for any other fluid.</summary>
public static class SoloFluidMark
{
    public static string MadeBy(SurfaceBody fluid)
        => fluid == null ? null : SoloFillOption.Is(fluid) ? "fill" : AirBox.IsOurs(fluid) ? "airbox" : null;
    public static void IntoJob(PartDocument doc, string jobDir)
    {
        try
        {
            string by = null;
            // If the analysis fails, by stays null and any existing mark is removed. The outer
            // catch only logs failures to read or write the file.
            try { by = MadeBy(Study.Analyse(doc).Fluid); }
            catch (Exception e) { Log.Write("fluid mark: " + e.Message); }
            Write(jobDir, by);
        }
        catch (Exception e) { Log.Write("fluid mark (job): " + e.Message); }
    }
    public static void Write(string jobDir, string by)
    {
        var path = Path.Combine(jobDir, "job.json");
        // A missing job.json, or one that is not a JSON object, is left alone. A parse error
        // throws to the caller.
        if (!File.Exists(path) || System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(path)) is not System.Text.Json.Nodes.JsonObject job) return;
        // No write when nothing changes. A null mark still rewrites if the key is present, even
        // when it holds JSON null.
        if ((string)job["fluid_made_by"] == by && (by != null || !job.ContainsKey("fluid_made_by"))) return;
        if (by == null) SoloJobText.Set(path, System.Array.Empty<(string, System.Text.Json.Nodes.JsonNode)>(), new[] { "fluid_made_by" });
        else SoloJobText.Set(path, new[] { ("fluid_made_by", (System.Text.Json.Nodes.JsonNode)System.Text.Json.Nodes.JsonValue.Create(by)) });
    }
}

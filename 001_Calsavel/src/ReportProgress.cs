using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace Calsavel;

// The steps of a report as a row of dots, with a bar below them.
// A hint below the bar says why the step is not done yet, and the current
// dot blinks while there is a hint or a question.
internal sealed class ReportProgress : Panel
{
  /// <summary>
  /// The order is the order of the steps: a step's index places its dot, and divided by the last
  /// index it gives the bar's default fill. Keep "done" last.
  /// </summary>
  private static readonly (string key, string words)[] All =
  [
    ("sent", "Sent"), ("started", "Started"), ("reading", "Reading the run"),
    ("writing", "Writing"), ("pictures", "Pictures / video"), ("files", "Files"),
    ("done", "Done"),
  ];
  private readonly string stage, why;
  private readonly double fraction;
  private bool blink;
  private readonly bool question;
  private readonly System.Windows.Forms.Timer t = new() { Interval = 500 };

  public ReportProgress(string stage, double fraction, string? why)
  {
    // <i>question</i> is shown on the writing step, in amber
    this.stage = stage == "question" ? "writing" : stage;
    this.fraction = fraction;
    this.why = why;
    question = stage == "question";
    DoubleBuffered = true;
    Margin = new Padding(0, 2, 0, 2);
    // The timer runs only while there is a hint or a question. With neither, the current dot stays
    // solid.
    if (why != null || question)
    {
      t.Tick += (_, _) => { blink = !blink; Invalidate(); };
      t.Start();
    }
    // the blink stops with the panel
    Disposed += (_, _) => { t.Stop(); t.Dispose(); };
  }

  protected override void OnPaint(PaintEventArgs e)
  {
    var g = e.Graphics;
    g.SmoothingMode = SmoothingMode.AntiAlias;
    var current = Array.FindIndex(All, a => a.key == stage);
    if (current < 0) current = 0; // an unknown stage counts as the first step
    // the names, at the size that fits this width
    float size = 8f;
    Font? f = null;
    // Tries 8 pt down to 6 pt in half-point steps. If nothing fits, the 6 pt font from the last
    // pass is kept.
    for (; size >= 6f; size -= 0.5f)
    {
      f?.Dispose();
      f = new Font("Segoe UI", size);
      var need = 0f;
      // Each step takes the same 12 + text + 8 that the drawing loop below moves x by.
      foreach (var a in All) need += 12 + TextRenderer.MeasureText(g, a.words, f).Width + 8;
      if (need <= Width - 2) break;
    }
    using var font = f!;
    var x = 0f;
    var top = Ui.Px(8);
    for (var i = 0; i < All.Length; i++)
    {
      var color = i < current || stage == "done" ? Color.FromArgb(67, 160, 71)
        : i == current ? (question ? Color.FromArgb(245, 158, 11) : Color.FromArgb(30, 136, 229)) : Color.Silver;
      // The current dot is left out on every other tick, but only while it blinks.
      if (i != current || (why == null && !question) || !blink)
        using (var b = new SolidBrush(color)) g.FillEllipse(b, x, top - 4, 8, 8);
      var size2 = TextRenderer.MeasureText(g, All[i].words, font);
      TextRenderer.DrawText(g, All[i].words, font, new Point((int)x + 11, (int)(top - size2.Height / 2f)),
        i == current ? Color.Black : Color.Gray);
      x += 12 + size2.Width + 8;
    }
    // the bar
    var barTop = Ui.Px(19);
    var barH = Ui.Px(8);
    using (var track = new SolidBrush(Color.FromArgb(230, 233, 238))) g.FillRectangle(track, 0, barTop, Width - 1, barH);
    // With no fraction given, the step index sets the fill: "reading" (index 2) gives 2/6 ≈ 0.33.
    // It never goes below 0.02, so some bar always shows, and "done" is always full.
    var fraction = Math.Max(stage == "done" ? 1.0 : 0.02,
      Math.Min(1.0, this.fraction > 0 ? this.fraction : (double)current / (All.Length - 1)));
    using (var fill = new SolidBrush(question ? Color.FromArgb(245, 158, 11) : Color.FromArgb(30, 136, 229)))
      g.FillRectangle(fill, 0, barTop, (float)((Width - 1) * fraction), barH);
    if (why != null)
      TextRenderer.DrawText(g, "● " + why, Font, new Point(0, barTop + barH + Ui.Px(4)), Color.FromArgb(176, 96, 0));
  }
}

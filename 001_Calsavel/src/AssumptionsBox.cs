/*
 * Shows a run's assumptions as a panel that can fold open and shut. Fill rebuilds two child panels
 * from an AssumptionList: one holds up to two heavy statements under a summary link, and the other
 * lists the entries grouped by weight rank 0, 1 and 2. Both the summary link and the "more" link
 * call Toggle, which swaps which of the two panels is visible and flips the arrow on the summary
 * text. FitTo caps label widths; it runs at the end of each Fill and on each layout of the parent.
 * State and LinkOf report what is shown, for automated checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Text.Json.Nodes;
using System.Windows.Forms;

namespace Calsavel;

// The run's assumptions: a summary line, up to two heavy statements,
// and a foldable list grouped by weight.
public sealed class AssumptionsBox : TableLayoutPanel
{
	/// <summary>
	/// When false, the head row and heavy panel stay hidden and the grouped list is always open, so
	/// Toggle does nothing.
	/// </summary>
	private readonly bool foldable;
	/// <summary>
	/// Callback from the latest Fill; the link handlers read this field when clicked, so they use
	/// whichever callback was passed last.
	/// </summary>
	private Action<Assumption>? open;
	public AssumptionList? Shown { get; private set; }
	public bool Open => list.Visible;

	private readonly LinkLabel line = new()
	{
		AutoSize = true, LinkBehavior = LinkBehavior.HoverUnderline,
		Margin = new Padding(0, 2, 0, 0), AccessibleName = "The run's assumptions",
	};
	private readonly Label heavyCount = new()
	{
		AutoSize = true, Margin = new Padding(0, 2, 0, 0),
		Font = Card.F(9, FontStyle.Bold), ForeColor = Card.Fair,
	};
	private readonly TableLayoutPanel top = new()
	{
		ColumnCount = 1, AutoSize = true, Margin = new Padding(0), Padding = new Padding(0),
	};
	private readonly TableLayoutPanel list = new()
	{
		ColumnCount = 1, AutoSize = true,
		Margin = new Padding(Ui.Px(10), Ui.Px(2), 0, Ui.Px(4)), Padding = new Padding(0), Visible = false,
	};
	/// <summary>
	/// Last width set by FitTo, after its floor; Fill reuses it so rebuilt labels get the same cap.
	/// </summary>
	private int width = 400;
	private static readonly Color Heavy = Color.FromArgb(122, 69, 0);

	public AssumptionsBox(bool foldable = true)
	{
		this.foldable = foldable;
		ColumnCount = 1;
		AutoSize = true;
		AutoSizeMode = AutoSizeMode.GrowAndShrink;
		Dock = DockStyle.Top;
		Visible = false;
		Margin = new Padding(0, Ui.Px(2), 0, Ui.Px(6));
		Padding = new Padding(0);

		var head = new FlowLayoutPanel
		{
			AutoSize = true, WrapContents = true, Margin = new Padding(0), Padding = new Padding(0),
		};
		line.LinkColor = Card.Ink;
		line.ActiveLinkColor = Card.Blue;
		line.LinkClicked += (_, _) => Toggle();
		head.Controls.Add(line);
		head.Controls.Add(heavyCount);
		Controls.Add(head);
		Controls.Add(top);
		Controls.Add(list);

		// When nothing folds, the list stands open under a plain heading
		// instead of the summary line.
		if (!foldable)
		{
			head.Visible = false;
			top.Visible = false;
			list.Visible = true;
			list.Margin = new Padding(0);
			var h = new Label
			{
				Text = "What this result rests on",
				AutoSize = true,
				Font = Card.F(9.5f, FontStyle.Bold),
				ForeColor = Card.Ink,
				Margin = new Padding(0, Ui.Px(8), 0, Ui.Px(2)),
			};
			Controls.Add(h);
			// Index 0 puts the heading above the hidden head row and the top and list panels.
			Controls.SetChildIndex(h, 0);
		}
	}

	public void Fill(AssumptionList? a, Action<Assumption> onOpen)
	{
		open = onOpen;
		// An empty list counts as no list, so the whole box hides instead of showing an empty
		// summary.
		Shown = a is { Count: > 0 } ? a : null;
		// Layout stays suspended while children are replaced, and the finally resumes it even on
		// the early return for an empty list.
		SuspendLayout();
		try
		{
			Clear(top);
			Clear(list);
			Visible = Shown != null;
			if (Shown == null) return;
			// Each refill of a foldable box starts folded, with the heavy panel showing.
			if (foldable)
			{
				list.Visible = false;
				top.Visible = true;
			}
			var (text, heavy) = Shown.Line();
			line.Text = text + (foldable ? " ▸" : "");
			heavyCount.Text = heavy == null ? "" : "· " + heavy;
			heavyCount.Visible = heavy != null;

			// Up to two heavy statements; the rest are counted behind a link
			// that opens the full list.
			var (prints, rest) = Shown.Heavy(2);
			foreach (var e in prints) top.Controls.Add(Sentence(e.Text, Heavy, "assumption " + e.Id));
			if (rest > 0)
			{
				var more = new LinkLabel
				{
					Text = $"and {rest} more ▸",
					AutoSize = true, LinkColor = Card.Blue, Margin = new Padding(0, 0, 0, Ui.Px(2)),
					AccessibleName = "More assumptions",
				};
				more.LinkClicked += (_, _) => Toggle(true);
				top.Controls.Add(more);
			}

			// Rank 0 is the heaviest group; entries with any other rank than 0, 1 or 2 get no
			// group and do not appear in the list.
			foreach (var (weight, title) in new[] { (0, "May change the answer"), (1, "Worth checking"), (2, "Information") })
			{
				var xs = Shown.Entries.Where(e => e.WeightRank == weight).ToList();
				if (xs.Count == 0) continue;
				list.Controls.Add(new Label
				{
					Text = title, AutoSize = true, Font = Card.F(9, FontStyle.Bold),
					ForeColor = weight == 0 ? Card.Fair : Card.Ink,
					Margin = new Padding(0, Ui.Px(4), 0, Ui.Px(1)),
				});
				foreach (var e in xs)
				{
					list.Controls.Add(Sentence(e.Text, weight == 0 ? Heavy : Card.Ink, "assumption " + e.Id));
					var v = e.ValueLine();
					if (v != null) list.Controls.Add(new Label
					{
						Text = v, AutoSize = true, ForeColor = Card.Grey, Font = Card.F(8.25f, FontStyle.Regular),
						Margin = new Padding(0, 0, 0, Ui.Px(1)), UseMnemonic = false,
						AccessibleName = "value " + e.Id,
					});
					// Only entries whose action has link text get a link; its Tag holds the entry,
					// so State and LinkOf can find it again.
					if (Assumptions.LinkText(e.Action) is { } lt)
					{
						var x = new LinkLabel
						{
							Text = lt, AutoSize = true, LinkColor = Card.Blue,
							Margin = new Padding(0, 0, 0, Ui.Px(3)), AccessibleName = "link " + e.Id,
							Tag = e,
						};
						x.LinkClicked += (_, _) => open?.Invoke(e);
						list.Controls.Add(x);
					}
				}
			}

			FitTo(width);
		}
		finally
		{
			ResumeLayout(true);
		}
	}

	private Label Sentence(string text, Color ink, string name) => new()
	{
		Text = text, AutoSize = true, ForeColor = ink,
		Margin = new Padding(0, 0, 0, Ui.Px(1)), UseMnemonic = false,
		AccessibleName = name,
	};

	/// <summary>
	/// Walks depth first, yielding each control before its own descendants, so FitTo reaches labels
	/// nested in the head row and in both panels.
	/// </summary>
	private static IEnumerable<Control> All(Control c)
	{
		foreach (Control x in c.Controls) { yield return x; foreach (var d in All(x)) yield return d; }
	}

	// Mono keeps the visible state (flag 2) in the field is_visible; it has no GetState.
	private static bool GetState(Control c, int flag) =>
		(bool)typeof(Control).GetField("is_visible", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(c)!;

	// What the control currently shows, for automated checks.
	public JsonObject State()
	{
		// Visibility here needs a non-empty list as well as the control's own state flag, read by
		// reflection through Control's non-public state.
		var d = new JsonObject { ["visible"] = Shown != null && GetState(this, 2) };
		// With nothing shown, only the "visible" key is reported.
		if (Shown is not { } s) return d;
		d["line"] = line.Text;
		d["heavy"] = heavyCount.Visible ? heavyCount.Text : null;
		d["open"] = list.Visible;
		d["printed_shown"] = GetState(top, 2);
		d["counts"] = new JsonObject { ["may_change"] = s.MayChange, ["check"] = s.Check, ["info"] = s.Info };
		// Texts of the heavy panel's children in order, including the "and N more" link when there
		// is one.
		d["printed"] = new JsonArray(top.Controls.Cast<Control>().Select(c => (JsonNode)c.Text).ToArray());
		var es = new JsonArray();
		foreach (var e in s.Entries) es.Add(new JsonObject
		{
			["id"] = e.Id, ["weight"] = e.Weight, ["text"] = e.Text,
			["value"] = e.ValueLine(),
			["link"] = list.Controls.OfType<LinkLabel>().FirstOrDefault(l => l.Tag == e)?.Text,
		});
		d["entries"] = es;
		return d;
	}

	public LinkLabel? LinkOf(string id) =>
		list.Controls.OfType<LinkLabel>().FirstOrDefault(l => l.Tag is Assumption a && a.Id == id);

	public LinkLabel LineLink => line;

	/// <summary>
	/// The children are copied out first so each can still be disposed after the collection is
	/// cleared.
	/// </summary>
	private static void Clear(Control c)
	{
		var xs = c.Controls.Cast<Control>().ToList();
		c.Controls.Clear();
		foreach (var x in xs) x.Dispose();
	}

	public void Toggle(bool? on = null)
	{
		if (!foldable || Shown == null) return;
		// A null argument flips the state; true forces the list open, as the "more" link does.
		list.Visible = on ?? !list.Visible;
		line.Text = Shown.Line().Item1 + (list.Visible ? " ▾" : " ▸");
		// The heavy preview hides while the full list is open, since the list repeats those
		// statements.
		top.Visible = !list.Visible;
	}

	// Caps each label at the control's width; a label that already has a
	// cap keeps it while its text fits on one line with some slack.
	public void FitTo(int w)
	{
		// The width is floored at 160 scaled pixels.
		width = Math.Max(Ui.Px(160), w);
		foreach (var l in All(this).OfType<Label>())
		{
			// Labels placed directly in the list lose its left indent, and every label keeps 4
			// pixels of slack. If Ui.Px returned its argument, width 400 would give 386 for list
			// labels and 396 for the others.
			var w2 = width - (l.Parent == list ? list.Margin.Left : 0) - Ui.Px(4);
			if (l.MaximumSize.Width == w2) continue;
			if (l.MaximumSize.Width != 0)
			{
				var outer = TextRenderer.MeasureText(l.Text ?? "", l.Font, new Size(int.MaxValue, 0),
					TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine).Width
					+ l.Padding.Horizontal + Ui.Px(12);
				// A label with an older cap keeps it while its one-line width plus 12 pixels fits
				// under both caps. For example, 300 wide text under an old cap of 380 and a new
				// cap of 386 is left alone.
				if (outer <= Math.Min(w2, l.MaximumSize.Width)) continue;
			}
			l.MaximumSize = new Size(w2, 0);
		}
	}

	protected override void OnParentChanged(EventArgs e)
	{
		base.OnParentChanged(e);
		// The handler measures the parent's client width, less its padding and this control's
		// margin, each time the parent lays out.
		if (Parent != null) Parent.Layout += (_, _) =>
		{
			// Refit to the container's current width on each of its layouts.
			if (Parent is { } p) FitTo(p.ClientSize.Width - p.Padding.Horizontal - Margin.Horizontal);
		};
	}
}

public sealed class DriveFailed(string m) : Exception(m);

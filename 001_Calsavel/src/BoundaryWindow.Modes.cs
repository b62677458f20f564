namespace Calsavel;

/// The boundary pane. Modeless, so you can work the 3D view while it
/// is open. The same pane serves both jobs: between edits it is a run
/// list that updates as you pick faces, and editing a boundary turns
/// it into the form beneath. Closing it never deletes boundaries.
public sealed partial class BoundaryWindow : PanelForm
{
    void SetMode()
    {
        ed.Visible = editMode && Cur != null;
        help.Text = editMode || footer.Text.StartsWith("Set at least one inlet") ? ""
              : "Double-click a boundary in the tree to edit it, or right-click a face in the 3D view (Ctrl+click for several): Set boundary…";
        help.Visible = !editMode && help.Text.Length > 0;
        help.ForeColor = Color.DimGray;
        offerSeeThrough = !editMode && SeeThroughOffer();
        okBtn.Visible = cancelBtn.Visible = editMode;
        applyBtn.Visible = stateL.Visible = backBtn.Visible = doneBtn.Visible = false;
        footer.Visible = !editMode;
        colourTick.Visible = !editMode;
        seeThrough.Visible = offerSeeThrough;
        // Placed after the visibility changes so the layout sizes only the controls now shown.
        PlaceForMode();
        if (editMode && mode == null) StartBrowse();
        // Only a browse interaction is stopped on leaving edit mode; other modes keep running.
        if (!editMode && mode == "browse") StopInteraction();
    }

    /// The browse pane fades so the 3D view shows through; the edit form
    /// sits where you put it and stays solid.
    void PlaceForMode()
    {
        fade.Stop();
        if (!hold) Opacity = 1;
        // The finally clears placing on every path, including the edit-mode return and any
        // exception.
        placing = true;
        try
        {
            if (editMode)
            {
                // Once the user has moved the form it stays put.
                if (!userMoved)
                {
                    PerformLayout();
                    var p = PanelPlace.Spot(this, "boundaries");
                    Location = p ?? editSpot;
                }
                return;
            }
            PanelNarrow.Fit(this);
            var area = Screen.FromHandle(new(app.MainFrameHWND)).WorkingArea;
            try
            {
                // Only the part of the window that's on this screen: on
                // a two-monitor setup the far screen would push the pane
                // onto your secondary display.
                if (GetWindowRect((nint)app.MainFrameHWND, out var wr))
                    area = Rectangle.Intersect(area,
                        Rectangle.FromLTRB(wr.L, wr.T, wr.R, wr.B));
            }
            catch { }
            PerformLayout();
            Location = new(area.Right - Width - Ui.Px(24),
                           area.Bottom - Height - Ui.Px(70));
            // Fading is skipped while the footer is amber, the see-through offer shows or
            // soloUpNeed is set, so the pane stays solid then.
            if (footer.ForeColor != Ui.Amber && !offerSeeThrough && !soloUpNeed) fade.Start();
        }
        catch { }
        finally { placing = false; }
    }

    /// For tests.
    public string HintState =>
        $"edit {editMode} · at {Location.X},{Location.Y} · {Width}x{Height} · fading {fade.Enabled} · " +
        $"help '{help.Text}' · footer '{footer.Text}'";
}

using Calsavel.CadShape;

namespace Calsavel;

/// <summary>The members the constructor (BoundaryWindow.Constructor.cs) wires its controls to: the
/// browse pane's fade, the panel fit's type visits, and the row buttons' changes.</summary>
public sealed partial class BoundaryWindow : PanelForm
{
    /// <summary>The pointer is over the pane: it is solid again and the wait before it fades
    /// starts anew.</summary>
    void Restart()
    {
        if (!hold && !IsDisposed && Opacity < 1) Opacity = 1;
        if (!fade.Enabled) return;
        fade.Stop(); fade.Start();
    }

    /// <summary>The wait is over with the pointer elsewhere: the browse pane fades so the 3D view
    /// shows through (PlaceForMode starts the wait; the edit form never fades).</summary>
    void TickFade()
    {
        fade.Stop();
        if (editMode || hold || IsDisposed || !Visible) return;
        Opacity = 0.35;
    }

    /// <summary>The roughness chosen or typed: the editor follows it, and the change is the
    /// user's (not while the editor is filled).</summary>
    void RerollType()
    {
        if (building || loading || syncing > 0) return;
        SyncEditor();
        MarkDirty();
    }

    /// <summary>Shows the Type list's entry i for the panel's fit to measure, without it counting
    /// as the user's choice; each kind list keeps the kind that was chosen on it.</summary>
    void SetType(int i)
    {
        if (i < 0 || i >= type.Items.Count || i == type.SelectedIndex) return;
        if (kindsLoaded != null) kindWas[kindsLoaded] = kind.SelectedIndex;
        bool was = loading;
        loading = true;
        try
        {
            type.SelectedIndex = i;
            SyncEditor();
            if (kindsLoaded != null && kindWas.TryGetValue(kindsLoaded, out int k) && k >= 0 && k < kind.Items.Count && k != kind.SelectedIndex)
            { kind.SelectedIndex = k; SyncEditor(); }
        }
        finally { loading = was; }
    }
    readonly Dictionary<string, int> kindWas = new();

    /// <summary>Ends a pick under way (faces that differ, a direction, an axis, an opening) and
    /// goes back to browsing.</summary>
    void CancelBoundaryPick()
    {
        if (mode == null || mode == "browse") return;
        StopInteraction();
        StartBrowse();
        help.Text = editMode ? "" : HelpText;
        help.ForeColor = Color.DimGray;
    }

    /// <summary>Gives each face of the current row a row of its own (they keep its type); false
    /// when the row has nothing to split.</summary>
    bool Split()
    {
        if (Cur is not { } r || r.Faces.Count < 2 || r.Kind is "body" or "side" or "opening") return false;
        Edit("split into faces", () => BoundaryModel.Split(r), null, r.Faces[0]);
        return true;
    }

    /// <summary>Takes a row out of what it was set to: a face row goes back to its body's type
    /// (its tag and group go), an opening is removed. Runs inside the caller's edit.</summary>
    void Take(BRow r)
    {
        if (r.Kind == "opening") BoundaryModel.SetTag(doc, r, null);
        else BoundaryModel.Remove(r);
    }
}

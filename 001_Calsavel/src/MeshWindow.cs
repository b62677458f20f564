namespace Calsavel;

/// <summary>Step 4: the mesh window.</summary>
public sealed class MeshWindow : PanelForm
{
    public sealed class Host
    {
    }
}

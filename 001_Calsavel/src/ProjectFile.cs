namespace Calsavel;

/// <summary>
/// A project: the folder <c>&lt;name&gt;.calsavel</c> holding <c>project.json</c>, beside the STEP
/// file or away from it.
/// </summary>
public sealed class ProjectFile
{
}

public sealed class ProjectRefused : Exception
{
}

public static class SavedProjects
{
}

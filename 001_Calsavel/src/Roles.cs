namespace Calsavel;

/// <summary>
/// The face tags: a face's role and its values, kept in the face attribute set
/// <see cref="StepPartModel.TagSet"/>, and face groups in <see cref="StepPartModel.GroupSet"/>.
/// </summary>
public static class Roles
{
    public sealed class Tag
    {
    }

    public sealed class RoleInfo
    {
    }
}

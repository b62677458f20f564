/*
 * Declares a public sealed class that has no members or state.
 */
namespace Calsavel;

public sealed class WindowDriveRun
{
}

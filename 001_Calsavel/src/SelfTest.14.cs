namespace Calsavel;

internal static partial class SelfTest
{
}

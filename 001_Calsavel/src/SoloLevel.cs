/*
 * Members have no explicit values, so they number 0 to 3 in declared order.
 */
namespace Calsavel
{
    public enum SoloLevel
    {
        FirstMonth,
        Free,
        PaidCfd,
        PaidBoth,
    }
}

/*
 * Splits a sequence into consecutive chunks of at most maxItems elements.
 */
namespace WSM.Helpers;

public static class BatchHelper
{
    public static IEnumerable<IEnumerable<T>> Batch<T>(this IEnumerable<T> items, int maxItems)
    {
        // Items are grouped by index / maxItems, so 5 items with maxItems 2 give [0,1], [2,3],
        // [4].
        return items.Select((item, inx) => new { item, inx })
            .GroupBy(x => (x.inx / maxItems))
            .Select(g => g.Select(x => x.item));
    }
}

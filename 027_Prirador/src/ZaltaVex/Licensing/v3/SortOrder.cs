/*
 * Sort direction, Ascending (0) or Descending (1), or Unsorted (2).
 */
namespace ZaltaVex.Licensing.v3 {
    internal enum SortOrder {
        Ascending = 0,
        Descending = 1,
        Unsorted = 2,
    }
}

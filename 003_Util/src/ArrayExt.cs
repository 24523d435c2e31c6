/*
 * Compares a window of one sequence, element by element, against the start of another, using the
 * element type's default equality comparer. The shorter overload starts the window at index zero
 * of first.
 */
namespace Util
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    public static class ArrayExt
    {
        public static bool cmp<TSource>(this IEnumerable<TSource> first, IEnumerable<TSource> second, int count)
        {
            return ArrayExt.cmp<TSource>(first, 0, second, count);
        }
        public static bool cmp<TSource>(this IEnumerable<TSource> first, int startIndex, IEnumerable<TSource> second, int count)
        {
            if (first == null) {
                throw new ArgumentNullException("first");
            }
            if (second == null) {
                throw new ArgumentNullException("second");
            }
            // Asking for more elements than second holds is an argument error rather than a
            // mismatch.
            if (second.Count() < count) {
                throw new ArgumentOutOfRangeException();
            }
            // False when the compared window does not fit in first.
            if (first.Count() < startIndex + count) {
                return false;
            }
            var comparer = EqualityComparer<TSource>.Default;
            // Example: first {1,2,3,4}, startIndex 1, second {2,3}, count 2 compares 2 with 2 and
            // 3 with 3, so the result is true; a count of zero yields true.
            for (var offset = 0; offset < count; offset++) {
                var position = startIndex + offset;
                if (!comparer.Equals(first.ElementAt(position), second.ElementAt(offset))) {
                    return false;
                }
            }
            return true;
        }
    }
}

/*
 * Enumerates every r-element combination of a sequence in lexicographic index order, yielding each
 * as a new list. It keeps an index array and advances the rightmost index that has not reached its
 * limit. With r = 0 it yields one empty list.
 */
using System.Collections.Generic;
using System.Linq;

namespace AltaTro
{
    public static class CombinatoricEnumeration
    {
        public static IEnumerable<List<T>> Combinations<T>(
            this IEnumerable<T> items, int r)
        {
            int n = items.Count();
            if (r > n) yield break;

            var pool = items.ToArray();
            var indices = Enumerable.Range(0, r).ToArray();
            yield return indices.Select(x => pool[x]).ToList();

            while (true)
            {
                int i = indices.Length - 1;
                // Position i can hold at most i + n - r; for n=4 and r=2, index 0 stops at 2 and
                // index 1 stops at 3.
                while (i >= 0 && indices[i] == i + n - r)
                    i--;

                if (i < 0)
                    yield break;

                indices[i]++;
                for (int j = i + 1; j < r; j++)
                    indices[j] = indices[j - 1] + 1;

                yield return indices.Select(x => pool[x]).ToList();
            }
        }
    }
}

/*
 * Partitions the indexes 0 to count-1 into connected groups with union-find: each pair is tested
 * once with the caller's predicate, so the callback runs count*(count-1)/2 times, and linked pairs
 * merge transitively.
 */
using System;
using System.Collections.Generic;

namespace Support
{
    internal static class DisjointSets
    {
        public static List<List<int>> GroupConnected(int count, Func<int, int, bool> connected)
        {
            var parent = new int[count];
            for (var i = 0; i < count; i++)
            {
                parent[i] = i;
            }

            for (var i = 0; i < count; i++)
            {
                for (var j = i + 1; j < count; j++)
                {
                    if (connected(i, j))
                    {
                        Union(i, j, parent);
                    }
                }
            }

            // Each index joins the list of its root; with count 4 and links (0,2) and (2,3) the
            // groups are [0,2,3] and [1], each in ascending order, and count 0 gives an empty
            // list.
            var groups = new Dictionary<int, List<int>>();
            for (var i = 0; i < count; i++)
            {
                var root = Find(i, parent);
                if (!groups.TryGetValue(root, out var items))
                {
                    items = new List<int>();
                    groups[root] = items;
                }
                items.Add(i);
            }
            return new List<List<int>>(groups.Values);
        }

        private static int Find(int item, int[] parent)
        {
            // Path halving: each step points the node at its grandparent, which shortens later
            // lookups.
            while (parent[item] != item)
            {
                parent[item] = parent[parent[item]];
                item = parent[item];
            }
            return item;
        }

        private static void Union(int first, int second, int[] parent)
        {
            var left = Find(first, parent);
            var right = Find(second, parent);
            if (left != right)
            {
                // The second root is hung under the first; no rank is kept, and path halving in
                // Find limits chain growth.
                parent[right] = left;
            }
        }
    }
}

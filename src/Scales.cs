/*
 * Holds scale values in two thread-safe tables, one keyed by paper alone (asset scales) and one
 * keyed by the board and paper pair (security scales). Add overwrites any existing entry, and each
 * Find looks in a single table without falling back to the other.
 */
using System;
using System.Collections.Concurrent;

namespace RALSANIX.ASTS.Client
{
    public class Scales
    {
        private readonly ConcurrentDictionary<string, sbyte> assetScales = new ConcurrentDictionary<string, sbyte>();
        private readonly ConcurrentDictionary<(string board, string paper), sbyte> secScales = new ConcurrentDictionary<(string, string), sbyte>();

        public bool Empty => assetScales.IsEmpty && secScales.IsEmpty;
        public bool HasAssetScales => !assetScales.IsEmpty;
        public bool HasSecurityScales => !secScales.IsEmpty;

        public void Clear()
        {
            assetScales.Clear();
            secScales.Clear();
        }

        public void Add(string board, string paper, sbyte scale)
        {
            if (string.IsNullOrEmpty(board))
            {
                throw new ArgumentException("Board must not be null or empty");
            }
            if (string.IsNullOrEmpty(paper))
            {
                throw new ArgumentException("Paper must not be null or empty");
            }
            // The indexer inserts or replaces, so adding the same board and paper twice keeps only
            // the last scale.
            secScales[(board, paper)] = scale;
        }

        public void Add(string paper, sbyte scale)
        {
            if (string.IsNullOrEmpty(paper))
            {
                throw new ArgumentException("Paper must not be null or empty");
            }
            assetScales[paper] = scale;
        }

        public bool Find(string board, string paper, out sbyte scale)
        {
            return secScales.TryGetValue((board, paper), out scale);
        }

        public bool Find(string paper, out sbyte scale)
        {
            // Looks only at paper-keyed scales, so an entry added together with a board is not
            // found here.
            return assetScales.TryGetValue(paper, out scale);
        }
    }
}

/*
 * Keeps a stack of reusable lists of index and multiplier pairs. Creating an HcContext raises the
 * static depth and takes the list stored for that depth, creating it the first time; Dispose
 * clears it and lowers the depth. current gives the innermost list, or null when none is open.
 * Example: after two nested contexts are disposed, the next two reuse the same two lists.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ItemStatistics
{
    /// <summary>
    /// A list of indexes and mults used for healing calculations
    /// contexts can be nested and they are reused to avoid allocations, the last one created is the one returned in `current`.
    /// </summary>
    internal readonly struct HcContext : IDisposable
    {
        internal readonly struct IndexMultPair
        {
            internal readonly Index index;
            internal readonly float mult;
            internal IndexMultPair(Index index, float mult)
            {
                this.index = index;
                this.mult = mult;
            }
        }

        readonly List<IndexMultPair> value;
        static int depth = 0;
        static readonly List<HcContext> contexts = new List<HcContext>();

        internal static List<IndexMultPair> current => depth <= 0 ? null : contexts[depth - 1].value;

        public HcContext()
        {
            depth++;
            if (depth > contexts.Count)
            {
                value = new List<IndexMultPair>();
                contexts.Add(this);
            }
            else
            {
                // reuse caches
                this = contexts[depth - 1];
            }
        }

        public void Dispose()
        {
            value.Clear();
            depth--;
        }
    }
}

using System;
using System.Collections.Generic;

namespace ItemStatistics
{
    /// <summary>
    /// A list of indexes and mults used for healing calculations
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
        
        private static int depth = 0;
        private static readonly List<HcContext> contexts = new();
        private readonly List<IndexMultPair> value;

        internal static List<IndexMultPair> current
        {
            get
            {
                if (depth <= 0)
                    return null;
                return contexts[depth - 1].value;
            }
        }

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

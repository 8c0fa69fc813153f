/*
 * Holds a pointer and length into a managed array that stays pinned by the GCHandle it carries, so
 * Burst jobs can read the data as a span without touching managed objects. The pointer is valid
 * only until Dispose frees the handle.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Unity.Collections.LowLevel.Unsafe;

namespace ItemStatistics.Gui {
    using static UnsafeUtils;

    unsafe internal static class ArrayHandle {
        /// <summary>
        /// Pins the list's backing array and covers its first Count elements.
        /// </summary>
        internal static ArrayHandle<T> from_list<T>(List<T> list) where T : unmanaged {
            var gc = GCHandle.Alloc(list.get_array(), GCHandleType.Pinned);
            return new((T*)gc.AddrOfPinnedObject(), list.Count, gc);
        }
    }

    // A GCHandle which explicitly stores a pointer to a pinned array of unmanaged data.
    [DebuggerTypeProxy(typeof(ArrayHandle<>.DebugView))]
    unsafe internal struct ArrayHandle<T> : IDisposable where T : unmanaged {

        [NativeDisableUnsafePtrRestriction]
        readonly T* ptr;
        readonly int length;
        GCHandle gc;

        /// <summary>
        /// The span covers exactly length elements from ptr and must not be used after Dispose.
        /// </summary>
        internal readonly ReadOnlySpan<T> as_span() {
            return new(ptr, length);
        }

        internal ArrayHandle(T* ptr, int length, GCHandle gc) {
            this.ptr = ptr;
            this.length = length;
            this.gc = gc;
        }

        public void Dispose() {
            // Free clears the handle stored in this struct, so a second Dispose on the same struct
            // does nothing.
            if(gc.IsAllocated) { gc.Free(); }
        }


        internal readonly struct DebugView {
            [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
            public readonly Memory<T> items;
            public DebugView(ArrayHandle<T> handle) {
                items = new((T[])handle.gc.Target, 0, handle.length);
            }
        }
    }
}

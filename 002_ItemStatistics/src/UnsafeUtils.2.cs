using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ItemStatistics {
    public static class UnsafeUtils {
        public static unsafe ref TValue GetValueRefOrNullRef<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key) {
            int i = dictionary.FindEntry(key);
            if (i >= 0) {
                return ref dictionary._entries[i].value;
            }
            return ref Unsafe.AsRef<TValue>(null);
        }

        public static DictionaryRefEntries<TKey, TValue> GetRefEntries<TKey, TValue>(this Dictionary<TKey, TValue> dictionary) {
            return new(dictionary);
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static bool IsNullRef<T>(in T value) {
            return Unsafe.IsNullRef(ref Unsafe.AsRef(in value));
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ref U As<T, U>(in T value) {
            return ref Unsafe.As<T, U>(ref Unsafe.AsRef(in value));
        }
    }

    public ref struct DictionaryRefEntries<TKey, TValue> {
        readonly Dictionary<TKey, TValue> dictionary;
        int current;
        
        public readonly ref TKey current_key => ref dictionary._entries[current - 1].key;
        public readonly ref TValue current_value => ref dictionary._entries[current - 1].value;

        public DictionaryRefEntries(Dictionary<TKey, TValue> dictionary) {
            this.dictionary = dictionary;
            current = default;
        }

        public bool MoveNext() {
            while ((uint)current < (uint)dictionary._count) {
                if (dictionary._entries[current++].hashCode >= 0) {
                    return true;
                }
            }

            current = dictionary._count - 1;
            return false;
        }
    }
}

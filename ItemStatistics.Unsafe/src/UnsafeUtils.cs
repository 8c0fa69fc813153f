/*
 * Gives by-reference access to Dictionary and List internal storage, so values change in place
 * without copies or repeat lookups. GetValueRefOrNullRef returns a reference into the entries
 * array, or a null reference that callers must test with IsNullRef before use.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace ItemStatistics
{
    public static class UnsafeUtils
    {
        public static unsafe ref TValue GetValueRefOrNullRef<TKey, TValue>(this Dictionary<TKey, TValue> dictionary, TKey key)
        {
            // FindEntry returns a negative index for an absent key, which selects the null
            // reference below.
            var index = dictionary.FindEntry(key);

            if (index >= 0)
            {
                return ref dictionary._entries[index].value;
            }

            return ref Unsafe.AsRef<TValue>(null);
        }

        public static DictionaryRefEntries<TKey, TValue> GetRefEntries<TKey, TValue>(this Dictionary<TKey, TValue> dictionary)
            => new DictionaryRefEntries<TKey, TValue>(dictionary);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe bool IsNullRef<T>(in T value) => Unsafe.AsPointer(ref Unsafe.AsRef(value)) == null;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static unsafe ref T NullRef<T>() => ref Unsafe.AsRef<T>(null);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static ref U As<T, U>(in T value) => ref Unsafe.As<T, U>(ref Unsafe.AsRef(value));

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static Span<T> as_span<T>(this List<T> list, int start, int length) => new Span<T>(list._items, start, length);

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static T[] get_array<T>(this List<T> list) => list._items;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        public static void set_size<T>(this List<T> list, int count) => list._size = count;
    }
}

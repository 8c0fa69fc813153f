/*
 * Walks a dictionary's entries by index, giving the current key and value by reference; MoveNext
 * must return true before either is read.
 */
using System.Collections.Generic;

namespace ItemStatistics
{
    public ref struct DictionaryRefEntries<TKey, TValue>
    {
        private readonly Dictionary<TKey, TValue> dictionary;

        /// <summary>
        /// Holds one past the slot last returned, so the accessors use current - 1; with slot 1 of
        /// 3 skipped, current becomes 1, then 3.
        /// </summary>
        private int current;

        public readonly ref TKey current_key => ref dictionary._entries[current - 1].key;

        public readonly ref TValue current_value => ref dictionary._entries[current - 1].value;

        public DictionaryRefEntries(Dictionary<TKey, TValue> dictionary)
        {
            this.dictionary = dictionary;
            current = 0;
        }

        public bool MoveNext()
        {
            while ((uint)current < (uint)dictionary._count)
            {
                if (dictionary._entries[current++].hashCode >= 0)
                {
                    return true;
                }
            }

            current = dictionary._count - 1;
            return false;
        }
    }
}

/*
 * Exercises UnsafeUtils' by-reference access to dictionaries and lists: writing through a
 * reference to a stored value, the null reference for a missing key, walking entries with writable
 * values, and reading or shrinking a list's backing array.
 */
using System.Collections.Generic;
using ItemStatistics;
using Xunit;

public class UnsafeUtilsTests
{
    [Fact]
    public void DictionaryEntriesAreReadAndWrittenByReference()
    {
        var dictionary = new Dictionary<string, int> { { "a", 1 }, { "b", 2 }, { "c", 3 } };
        ref var b = ref dictionary.GetValueRefOrNullRef("b");
        // A write through the reference changes the stored entry, so 2 + 10 = 12.
        b += 10;
        Assert.Equal(12, dictionary["b"]);
        Assert.True(UnsafeUtils.IsNullRef(in dictionary.GetValueRefOrNullRef("missing")));
        Assert.False(UnsafeUtils.IsNullRef(in b));

        dictionary.Remove("b");
        var seen = new List<string>();
        // After "b" is removed, the walk skips its slot and yields only "a" and "c". Each value is
        // multiplied in place, so "c" becomes 300.
        var entries = dictionary.GetRefEntries();
        while (entries.MoveNext())
        {
            entries.current_value *= 100;
            seen.Add(entries.current_key);
        }
        Assert.Equal(new[] { "a", "c" }, seen);
        Assert.Equal(300, dictionary["c"]);
    }

    [Fact]
    public void ListStorageAndNullRef()
    {
        var list = new List<int> { 1, 2, 3 };
        Assert.Same(list.get_array(), list.get_array());
        // Shrinking the size to 2 hides the third element.
        list.set_size(2);
        Assert.Equal(new[] { 1, 2 }, list);
        Assert.True(UnsafeUtils.IsNullRef(in UnsafeUtils.NullRef<long>()));
        long value = 0x100000001;
        // Reading an int from the start of the long gives its low half, 1, on a little-endian
        // machine.
        Assert.Equal(1, UnsafeUtils.As<long, int>(in value));
    }
}

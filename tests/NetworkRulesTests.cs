// Tests the network round trips: SerializationBuffer's wire layout, read cursors and size guard
// through the stand-in NetworkWriter/NetworkReader, Tracker and Totals rows sent from a start time
// and merged by time on receipt, and the bullet and overlap messages carrying their source index.
using System;
using System.Linq;
using ItemStatistics;
using ItemStatistics.Networking;
using ItemStatistics.Storage;
using RoR2;
using UnityEngine.Networking;
using Xunit;
using Index = ItemStatistics.Index;

/// <summary>
/// Placed in the TimeState collection so it never runs alongside HistoryRulesTests, which also
/// resets the static time.
/// </summary>
[Collection("TimeState")]
public class NetworkRulesTests
{
    /// <summary>
    /// One shared static buffer; the constructor clears it so each test starts empty.
    /// </summary>
    readonly SerializationBuffer buffer = SerializationBuffer.static_buffer;

    public NetworkRulesTests()
    {
        TimeState.ResetStaticTime(0.5f);
        buffer.Clear();
    }

    static byte[] Write(SerializationBuffer value)
    {
        var writer = new NetworkWriter();
        SerializationBuffer.Serialize(writer, value);
        return writer.ToArray();
    }

    float[] ReadRows(int wordsPerRow)
    {
        // Reads a row count, then count times wordsPerRow floats, advancing the buffer's read
        // cursor.
        var count = buffer.next_int;
        return Enumerable.Range(0, (int)count * wordsPerRow).Select(a => buffer.next_float).ToArray();
    }

    [Fact]
    public void SerializationBufferRoundTripKeepsItsCursors()
    {
        // Equip goes out as the short 2, 0 and 0x0102 as 2, 1, low byte first; 7u follows as four
        // little-endian bytes.
        buffer.Add(new Index(IndexType.Equip, 0x0102));
        buffer.Add(7u);
        // Both counts packed, then each index as kind and number (two shorts), then each word.
        Assert.Equal(new byte[] { 1, 1, 2, 0, 2, 1, 7, 0, 0, 0 }, Write(buffer));

        Index a = new Index(IndexType.Item, 3), b = new Index(IndexType.Equip, 3), c = new Index(IndexType.SkillSlot, -2);
        buffer.Clear();
        buffer.Add(a);
        buffer.Add(b);
        buffer.Add(c);
        buffer.Add(1.5f);
        buffer.Add(7u);
        var read = SerializationBuffer.Deserialize(new NetworkReader(Write(buffer)));

        Assert.Equal(new[] { a, b, c }, read);
        // get_top_index pops from the front, so enumeration then shows only what is left.
        // decrement_index steps back one, and popping past the end yields Index.none.
        Assert.Equal(a, read.get_top_index());
        Assert.Equal(new[] { b, c }, read);
        read.decrement_index();
        Assert.Equal(new[] { a, b, c }, new[] { read.get_top_index(), read.get_top_index(), read.get_top_index() });
        Assert.Equal(Index.none, read.get_top_index());
        Assert.Equal(1.5f, read.next_float);
        Assert.Equal(7u, read.next_int);
        // Reading a word past the last stored one throws.
        Assert.Throws<IndexOutOfRangeException>(() => read.next_int);

        // Two words are announced but only one is written, so Deserialize rejects the short
        // payload.
        var truncated = new NetworkWriter();
        truncated.WritePackedUInt32(0);
        truncated.WritePackedUInt32(2);
        truncated.Write(5u);
        Assert.Throws<ArgumentOutOfRangeException>(() => SerializationBuffer.Deserialize(new NetworkReader(truncated.ToArray())));
    }

    [Fact]
    public void TrackerSendsRowsFromTheStartTimeAndReceiverMergesByTime()
    {
        var sender = new Tracker(TrackerFlags.Damage);
        var receiver = new Tracker(TrackerFlags.Damage);
        // Sender rows sit at times 0..4 with totals 10..50. Receiver rows sit at 0, 1 and 2 (10,
        // 20, 30), plus a row at 2.8 holding 35.
        for (int t = 0; t <= 4; t++)
        {
            TimeState.current_time = t;
            sender.AddDamage(10f);
            if (t < 3)
            {
                receiver.AddDamage(10f);
            }
        }
        TimeState.current_time = 2.8f;
        receiver.AddDamage(5f);

        // A start of 100 is past every row, yet the last row is still sent; a start of 2.5 sends
        // the rows at 3 and 4.
        sender.Serialize(buffer, 100f);
        Assert.Equal(new[] { 4f, 50f }, ReadRows(2));
        buffer.Clear();
        sender.Serialize(buffer, 2.5f);
        Assert.Equal(new[] { 3f, 40f, 4f, 50f }, ReadRows(2));

        buffer.Clear();
        sender.Serialize(buffer, 2.5f);
        receiver.Deserialize(buffer);
        buffer.Clear();
        // A start of negative infinity sends every row, exposing the merged result.
        receiver.Serialize(buffer, float.NegativeInfinity);
        // The row at 2.8 takes the sent value for 3 but keeps its own time; 4 is appended.
        Assert.Equal(new[] { 0f, 10f, 1f, 20f, 2f, 30f, 2.8f, 40f, 4f, 50f }, ReadRows(2));
    }

    [Fact]
    public void TotalsRoundTripCarriesFloatAndUintColumns()
    {
        // An empty Totals reports nothing to send.
        Assert.False(new Totals().Serialize(buffer, 0f));
        var sender = new Totals();
        sender.add_damage(100f);
        sender.add_gold(7u);
        TimeState.current_time = 1f;
        sender.add_healing(3f);

        Assert.True(sender.Serialize(buffer, 0f));
        // The 11 words are read as raw uints, so float columns compare bit for bit. Reading uses
        // up the cursor, hence the clear and second Serialize before Deserialize.
        var sent = Enumerable.Range(0, 11).Select(a => buffer.next_int).ToArray();
        buffer.Clear();
        sender.Serialize(buffer, 0f);
        var receiver = new Totals();
        receiver.Deserialize(buffer);
        buffer.Clear();
        receiver.Serialize(buffer, 0f);
        Assert.Equal(sent, Enumerable.Range(0, 11).Select(a => buffer.next_int));
        Assert.Equal(7u, sent[5]);
        // BitConverter reinterprets word 9's bits as the healing float added at time 1.
        Assert.Equal(3f, BitConverter.ToSingle(BitConverter.GetBytes(sent[9]), 0));
    }

    [Fact]
    public void AttackMessagesCarryTheSourceIndexFirst()
    {
        var index = new Index(SkillSlot.Special);
        var writer = new NetworkWriter();
        Index.Serialize(writer, index);
        // The message body is the index followed by a length-prefixed byte array.
        writer.WriteBytesAndSize(new byte[] { 9, 8, 7 }, 3);
        var sent = writer.ToArray();

        var bullet = BulletMessage.Deserialize(new NetworkReader(sent));
        Assert.Equal(index, bullet.source_index);
        Assert.Equal(new byte[] { 9, 8, 7 }, bullet.buffer);
        var resent = new NetworkWriter();
        BulletMessage.Serialize(resent, bullet);
        // Re-serializing the bullet must reproduce the received bytes exactly.
        Assert.Equal(sent, resent.ToArray());

        Assert.Equal(index, OverlapMessage.Deserialize(new NetworkReader(sent)).source_index);
    }
}

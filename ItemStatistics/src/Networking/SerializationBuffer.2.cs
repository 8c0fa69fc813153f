/*
 * Collects a list of Index entries plus a flat stream of 32-bit words. Both are written to a
 * NetworkWriter as two packed counts followed by the entries and words, and read back into one
 * shared static instance. Floats travel as their raw bit patterns, so they round-trip exactly.
 * After deserializing, callers enumerate the indexes and pull words in order through nextInt or
 * nextFloat, which share one read cursor.
 */
using HG;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using UnityEngine.Networking;

namespace ItemStatistics.Networking {
    /// <summary>
    /// Small type responsible for handling the serialization and deserialization of variable sized bullet attacks.
    /// </summary> 
    public class SerializationBuffer : IEnumerable<Index> { 
        /// <summary>
        /// Both fields share offset 0, so writing one and reading the other reinterprets the same
        /// four bytes; for example, 1.0f reads back as 0x3F800000.
        /// </summary>
        [StructLayout(LayoutKind.Explicit)]
        private struct IntFloat {
            [FieldOffset(0)]
            private float floatValue;
            [FieldOffset(0)]
            private uint intValue;

            internal static float IntToFloat(uint value) { 
                return new IntFloat { intValue = value }.floatValue; 
            }
            internal static uint FloatToInt(float value) { 
                return new IntFloat { floatValue = value }.intValue; 
            }
        }

        /// <summary>
        /// Deserialize always fills and returns this one instance, so each call clears the result
        /// of the previous call.
        /// </summary>
        internal static readonly SerializationBuffer staticBuffer = new SerializationBuffer(4, 4);

        /// <summary>
        /// Each read returns the word at the cursor and then advances it; Clear resets the cursor
        /// to 0.
        /// </summary>
        public uint nextInt => bits[bitPos++];
        public float nextFloat => IntFloat.IntToFloat(nextInt);

        public bool hasSomething => indexSize != 0;

        private Index[] indexes;
        private uint[] bits;
        private uint indexSize, bitsSize, bitPos;

        private SerializationBuffer(uint initialIndexCapacity, uint initialBitsCapacity) {
            indexes = new Index[initialIndexCapacity];
            bits = new uint[initialBitsCapacity];
        }


        public void Add(float num) {
            Add(IntFloat.FloatToInt(num));
        }
        public void Add(uint num) {
            uint newSize = bitsSize + 1;
            // The array doubles once the new count reaches its length: with 4 slots, adding the
            // fourth word resizes it to 8.
            if(newSize >= bits.Length) {
                int size = bits.Length == 0 ? 4 : 2 * bits.Length;
                if(size < newSize) size = (int)newSize;
                Array.Resize(ref bits, size);
            }
            bits[bitsSize] = num;
            bitsSize = newSize;
        }

        internal void Add(Index index) {
            var newSize = indexSize + 1;
            if(newSize >= indexes.Length) {
                int size = indexes.Length == 0 ? 4 : 2 * indexes.Length;
                if(size < newSize) size = (int)newSize;
                Array.Resize(ref indexes, size);
            }
            indexes[indexSize] = index;
            indexSize = newSize;
        }

        internal static void Serialize(NetworkWriter writer, SerializationBuffer value) {
            // Both counts are written before the data so that Deserialize knows how many entries
            // and words to read.
            writer.WritePackedUInt32(value.indexSize);
            writer.WritePackedUInt32(value.bitsSize);
            for(uint i = 0; i < value.indexSize; ++i) {
                Index.Serialize(writer, value.indexes[i]);
            }
            for(uint i = 0; i < value.bitsSize; ++i) {
                writer.Write(value.bits[i]);
            }
        }

        internal static SerializationBuffer Deserialize(NetworkReader reader) {
            SerializationBuffer buffer = staticBuffer;
            buffer.Clear();

            var indexCount = reader.ReadPackedUInt32();
            var bitCount = reader.ReadPackedUInt32();
            for(uint i = 0; i < indexCount; ++i) {
                buffer.Add(Index.Deserialize(reader));
            }
            for(uint i = 0; i < bitCount; ++i) {
                buffer.Add(reader.ReadUInt32());
            }

            return buffer;
        }

        /// <summary>
        /// Only the counters are reset; the old array contents stay and are overwritten by later
        /// Adds.
        /// </summary>
        internal void Clear() {
            indexSize = 0;
            bitsSize = 0;
            bitPos = 0;
        }

        public IEnumerator<Index> GetEnumerator() {
            for(uint i = 0; i < indexSize; ++i) {
                yield return indexes[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() {
            return GetEnumerator();
        }
    }
}

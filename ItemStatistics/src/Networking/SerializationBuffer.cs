/*
 * Stores two growable sequences, one of Index values and one of raw 32-bit words, with floats kept
 * by bit pattern through math.asuint and math.asfloat. Writers append with Add, and readers
 * consume through separate read cursors (get_top_index, next_int, next_float). Serialize writes
 * both counts packed, then every index, then every word. Deserialize refills the single shared
 * static_buffer, so the returned object is only valid until the next Deserialize or Clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Unity.Mathematics;
using UnityEngine.Networking;

namespace ItemStatistics.Networking {
	public class SerializationBuffer : IEnumerable<Index> {
		internal static readonly SerializationBuffer static_buffer = new(4, 4);

		private Index[] indexes;
		private uint[] bits;

		private uint index_size = 0;
		private uint bits_size = 0;

		/// <summary>
		/// Read cursors, which advance independently of the sizes that Add grows.
		/// </summary>
		private uint bit_pos = 0;
		private uint index_pos = 0;

		internal uint next_int => read_bits();
		internal float next_float => math.asfloat(read_bits());

		/// <summary>
		/// Throws once every word is consumed, unlike get_top_index, which returns Index.none when
		/// exhausted.
		/// </summary>
		private uint read_bits() {
			if (bit_pos >= bits_size) {
				throw new IndexOutOfRangeException();
			}
			return bits[bit_pos++];
		}

		private SerializationBuffer(uint initialIndexCapacity, uint initialBitsCapacity) {
			indexes = new Index[initialIndexCapacity];
			bits = new uint[initialBitsCapacity];
		}

		internal Index get_top_index() {
			if (index_pos < index_size) {
				return indexes[index_pos++];
			}
			return Index.none;
		}

		internal void Add(float num) {
			Add(math.asuint(num));
		}

		internal void Add(uint num) {
			uint newBitsSize = bits_size + 1;

			// Grows as soon as the new count would reach the capacity. For example, a length of 4
			// with bits_size at 3 gives 4 >= 4, so the array doubles to 8.
			if (newBitsSize >= (uint)bits.Length) {
				int newBitsCapacity = bits.Length == 0 ? 4 : 2 * bits.Length;

				if (newBitsCapacity < newBitsSize) {
					newBitsCapacity = (int)newBitsSize;
				}

				Array.Resize(ref bits, newBitsCapacity);
			}

			bits[bits_size] = num;
			bits_size = newBitsSize;
		}

		internal void Add(Index index) {
			uint newIndexSize = index_size + 1;

			if (newIndexSize >= (uint)indexes.Length) {
				int newIndexCapacity = indexes.Length == 0 ? 4 : 2 * indexes.Length;

				if (newIndexCapacity < newIndexSize) {
					newIndexCapacity = (int)newIndexSize;
				}

				Array.Resize(ref indexes, newIndexCapacity);
			}

			indexes[index_size] = index;
			index_size = newIndexSize;
		}

		/// <summary>
		/// Steps the index cursor back one, so an index taken by get_top_index can be pushed back
		/// and read again.
		/// </summary>
		internal void decrement_index() {
			index_pos--;
		}

		internal static void Serialize(NetworkWriter writer, SerializationBuffer value) {
			writer.WritePackedUInt32(value.index_size);
			writer.WritePackedUInt32(value.bits_size);

			for (uint i = 0; i < value.index_size; i++) {
				Index.Serialize(writer, value.indexes[i]);
			}

			for (uint i = 0; i < value.bits_size; i++) {
				writer.Write(value.bits[i]);
			}
		}

		internal static SerializationBuffer Deserialize(NetworkReader reader) {
			SerializationBuffer buf = static_buffer;
			buf.Clear();

			uint indexes_count = reader.ReadPackedUInt32();
			uint bits_count = reader.ReadPackedUInt32();

			// Counts only the bytes still unread, and uses zero if Position is already at or past
			// Length. The ulong multiply keeps a huge bits_count from wrapping, which 0x40000000 *
			// 4 would do in uint.
			ulong remaining = reader.Position < (uint)reader.Length ? (uint)reader.Length - reader.Position : 0u;
			if ((ulong)bits_count * sizeof(uint) > remaining) {
				throw new ArgumentOutOfRangeException(nameof(reader));
			}

			for (uint i = 0; i < indexes_count; i++) {
				buf.Add(Index.Deserialize(reader));
			}

			for (uint i = 0; i < bits_count; i++) {
				buf.Add(reader.ReadUInt32());
			}

			return buf;
		}

		/// <summary>
		/// Resets counts and cursors but keeps both arrays, so their capacity is reused.
		/// </summary>
		internal void Clear() {
			index_size = 0;
			bits_size = 0;
			index_pos = 0;
			bit_pos = 0;
		}

		/// <summary>
		/// Yields only the indexes not yet read and leaves index_pos unchanged.
		/// </summary>
		public IEnumerator<Index> GetEnumerator() {
			uint i = index_pos;

			while (i < index_size) {
				yield return indexes[i++];
			}
		}

		IEnumerator IEnumerable.GetEnumerator() {
			return GetEnumerator();
		}
	}
}

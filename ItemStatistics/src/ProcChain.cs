/*
 * Represents a proc chain as an immutable array of Index values with the newest link first.
 * Building a chain from a parent copies the parent's links behind the new one, so the parent chain
 * is never altered. A default chain holds a null array, and every member treats that as empty: it
 * prints as an empty string, contains nothing and enumerates nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HG;
using RoR2;

namespace ItemStatistics
{
	/// <summary>A sequence of Index instances.</summary>
	public readonly struct ProcChain : IEnumerable<Index>, IEnumerable
	{
		/// <summary>
		/// This is the default value, with a null array, so isEmpty is true and source_index yields
		/// Index.none.
		/// </summary>
		public static readonly ProcChain empty;

		private readonly Index[] indexes;



		/// <summary>If this ProcChain is the product of another ProcChain, this is the lowest order Index used.</summary>
		public Index source_index => indexes?[0] ?? Index.none;
		public bool isEmpty => indexes == null;
		public bool isNotEmpty => indexes != null;



		/// <summary>
		/// creates chain with one link
		/// </summary>
		/// <param name="index"></param>
		public ProcChain(Index index) {
			indexes = new Index[] { index };
		}

		/// <summary>
		/// Allocates one slot more than the parent and puts index first. For example, parent [B, A]
		/// with index C gives [C, B, A], and an empty parent gives just [C].
		/// creates chain with parents index at [1+]
		/// </summary>
		/// <param name="index"></param>
		/// <param name="parent"></param>
		public ProcChain(Index index, ProcChain parent) {
			if (parent.indexes != null) {
				indexes = new Index[1 + parent.indexes.Length];
				indexes[0] = index;
				for (int i = 0; i < parent.indexes.Length; i++) {
					indexes[1 + i] = parent.indexes[i];
				}
			} else {
				indexes = new Index[] { index };
			}
		}

		/// <summary>
		/// Prints the oldest link first, so [C, B, A] becomes "A -&gt; B -&gt; C".
		/// </summary>
		public override string ToString() {
			if (indexes == null) {
				return string.Empty;
			}
			string text = indexes[0].ToString();
			for (int i = 1; i < indexes.Length; i++) {
				text = $"{indexes[i]} -> {text}";
			}
			return text;
		}



		internal bool Contains(Index index) {
			return indexes != null && System.Array.IndexOf(indexes, index) != -1;
		}

		public Enumerator GetEnumerator()
			=> new Enumerator(this);
		IEnumerator<Index> IEnumerable<Index>.GetEnumerator()
			=> new Enumerator(this);
		IEnumerator IEnumerable.GetEnumerator()
			=> new Enumerator(this);

		public struct Enumerator : IEnumerator<Index>
		{
			private readonly Index[] array;
			private int index;

			internal Enumerator(ProcChain chain) {
				this.array = chain.indexes ?? Array.Empty<Index>();
				this.index = -1;
			}

			public readonly Index Current => this.array[this.index];
			readonly object IEnumerator.Current => Current;

			public bool MoveNext() => ++this.index < this.array.Length;
			public void Reset() => this.index = -1;
			readonly void IDisposable.Dispose() { }
		}
	}
}

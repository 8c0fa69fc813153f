using ItemStatistics.Components;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

#pragma warning disable CS0618

namespace ItemStatistics;
public readonly struct ProcChain : IEnumerable<Index> {
  public struct Enumerator : IEnumerator<Index> {
    private readonly Index[] array;
    private int index;

    internal Enumerator(ProcChain chain) {
      array = chain.indexes ?? Array.Empty<Index>();
      index = -1;
    }

    public readonly Index Current => array[index];
    readonly object IEnumerator.Current => Current;
    public bool MoveNext() => ++index < array.Length;
    public void Reset() => index = -1;
    readonly void IDisposable.Dispose() { }
  }
  public static readonly ProcChain empty = new();
  private readonly Index[] indexes;

  public Index source_index => indexes?[0] ?? Index.none;
  [MemberNotNullWhen(false, nameof(indexes))]
  public bool isEmpty => indexes == null;
  [MemberNotNullWhen(true, nameof(indexes))]
  public bool isNotEmpty => indexes != null;

  /// <summary>
  /// creates chain with one link
  /// </summary>
  /// <param name="index"></param>
  public ProcChain(Index index) {
    indexes = new[] { index };
  }

  /// <summary>
  /// creates chain with parents index at [1+]
  /// </summary>
  /// <param name="index"></param>
  /// <param name="parent"></param>
  public ProcChain(Index index, ProcChain parent) {
    if (parent.indexes != null) {
      indexes = new Index[1 + parent.indexes.Length];
      indexes[0] = index;
      for (var i = 0; i < parent.indexes.Length; i++) {
        indexes[1 + i] = parent.indexes[i];
      }
    } else {
      indexes = new[] { index };
    }
  }

  public override string ToString() {
    if (indexes == null) {
      return string.Empty;
    }
    string str = indexes[0].ToString();
    for (var i = 1; i < indexes.Length; i++) {
      str = indexes[i].ToString() + " -> " + str;
    }
    return str;
  }
  public Enumerator GetEnumerator() => new(this);
  IEnumerator<Index> IEnumerable<Index>.GetEnumerator() => new Enumerator(this);
  IEnumerator IEnumerable.GetEnumerator() => new Enumerator(this);
}

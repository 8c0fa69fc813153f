/*
 * Data for one graph line: HistoryData pairs a time list with a value list, IEntry is what listed
 * items expose to the panel, and ItemParams couples a history with its line color.
 */
using UnityEngine;

namespace ItemStatistics.Gui;

public struct HistoryData {
  public System.Collections.Generic.List<float> time_history;
  public System.Collections.Generic.List<float> value_history;

  public HistoryData(System.Collections.Generic.List<float> time_history, System.Collections.Generic.List<float> value_history) {
    this.time_history = time_history;
    this.value_history = value_history;
  }
}

public interface IEntry {
  public HistoryData data { get; }
  public int id { get; }
  public float portion { get; }
  public string label { get; }
}

internal struct ItemParams {
  internal HistoryData    data;
  internal Color32 color;
}

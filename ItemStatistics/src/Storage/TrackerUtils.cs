/*
 * Keeps histories as two paired lists, ascending times and running totals, and reads how much was
 * added inside the selected time window. A total for a range is one subtraction of the cumulative
 * values that bound the window. Binary search on the times finds those values.
 */
using System;
using System.Collections.Generic;

namespace ItemStatistics.Storage;

internal static class TrackerUtils
{
  /// <summary>
  /// Sentinel for an empty history; get_time_range otherwise returns -1 at the lowest, never this
  /// value.
  /// </summary>
  private const int BAD_RANGE = -128;
  /// <summary>
  /// Marks an unused slot of a HistoryTuple.
  /// </summary>
  internal readonly struct Unit { }
  internal static (int, int) get_time_range(List<float> time_data)
  {
    if (time_data.Count == 0) return (BAD_RANGE, BAD_RANGE);
    var count = time_data.Count;
    // The decrement runs whether or not the start was found, so time_min is the last sample before
    // the window start, or -1 if there is none; with times [1,2,3] and window 1.5 to 2.5 it is 0.
    var time_min = time_data.as_span(0, count).BinarySearch(TimeState.time_range.x);
    if (time_min < 0) time_min = Math.Min(~time_min, count); time_min--;
    var first = Math.Max(time_min, 0); // they keep less than zero but wont use it
    // time_max is the last sample at or before the window end; the same example gives 1, so the
    // total is value_data[1] - value_data[0], the amount recorded at time 2.
    var time_max = time_data.as_span(first, count - first).BinarySearch(TimeState.time_range.y);
    if (time_max < 0) time_max = Math.Min(~time_max + first, count) - 1;
    else time_max += first;
    return (time_min, time_max);
  }
  internal static ref HistoryTuple<uint, uint> as_tuple(in Tracker tracker) =>
    ref UnsafeUtils.As<Tracker, HistoryTuple<uint, uint>>(in tracker); // this is a bit cursed but safe as long as 
  internal static ref HistoryTuple<float, uint> as_tuple(in Totals totals) =>
    ref UnsafeUtils.As<Totals, HistoryTuple<float, uint>>(in totals); // both structs have the same underlying types
  internal static bool add_value_to_history(List<float> time_data, List<float> value_data, float value)
  {
    var count = time_data.Count;
    var last = count == 0 ? 0f : value_data[count - 1];
    // A new sample starts only when the last one is at least a frame old; otherwise the value
    // merges into it. True means the lists grew. Times stay ascending, as BinarySearch needs.
    if (count == 0 || time_data[count - 1] <= TimeState.current_time - TimeState.delta_time)
    {
      time_data.Add(TimeState.current_time);
      value_data.Add(last + value);
      return true;
    }
    else value_data[count - 1] += value;
    return false;
  }
  internal static float total_in_range(List<float> time_data, List<float> value_data)
  {
    var (before, after) = get_time_range(time_data);
    if (before == BAD_RANGE) return 0f;
    return (after < 0 ? 0f : value_data[after]) - (before < 0 ? 0f : value_data[before]);
  }
  internal static bool add_value_to_history(List<float> time_data, List<uint> value_data, uint value)
  {
    var count = time_data.Count;
    var last = count == 0 ? 0U : value_data[count - 1];
    if (count == 0 || time_data[count - 1] <= TimeState.current_time - TimeState.delta_time)
    {
      time_data.Add(TimeState.current_time);
      value_data.Add(last + value);
      return true;
    }
    else value_data[count - 1] += value;
    return false;
  }
  internal static uint total_in_range(List<float> time_data, List<uint> value_data)
  {
    var (before, after) = get_time_range(time_data);
    if (before == BAD_RANGE) return 0u;
    return (after < 0 ? 0u : value_data[after]) - (before < 0 ? 0u : value_data[before]);
  }
}

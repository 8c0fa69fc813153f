// Tests the time-ranged history rules: TrackerUtils' merging of samples within delta_time into
// cumulative rows and its window bounds, TimeState.UpdateRange's period/end semantics, and
// HistoryTuple's padding that keeps a tracker's lists aligned row by row.
using System.Collections.Generic;
using ItemStatistics;
using ItemStatistics.Gui;
using ItemStatistics.Storage;
using UnityEngine;
using Xunit;

/// <summary>
/// Shares its collection with NetworkRulesTests, so xUnit runs them one after another instead of in
/// parallel; both mutate the static TimeState.
/// </summary>
[Collection("TimeState")]
public class HistoryRulesTests
{
    public HistoryRulesTests()
    {
        // Each test starts from fresh static time: a sample 0.3 after a row's time merges into
        // that row, while one 0.5 after opens a new row.
        TimeState.ResetStaticTime(0.5f);
    }

    [Fact]
    public void SamplesWithinDeltaTimeMergeIntoCumulativeRows()
    {
        var times = new List<float>();
        var values = new List<float>();
        // Rows hold running totals. The 2 opens row 0 (true), the 3 at 0.3 lifts that row to 5
        // without a new row (false), and the 1 at 0.5 opens row 1 at 5 + 1 = 6.
        Assert.True(TrackerUtils.add_value_to_history(times, values, 2f));
        TimeState.current_time = 0.3f;
        Assert.False(TrackerUtils.add_value_to_history(times, values, 3f));
        TimeState.current_time = 0.5f;
        Assert.True(TrackerUtils.add_value_to_history(times, values, 1f));
        Assert.Equal(new[] { 0f, 0.5f }, times);
        Assert.Equal(new[] { 5f, 6f }, values);
    }

    [Fact]
    public void WindowTotalsCountSamplesInsideTheWindowInclusive()
    {
        var times = new List<float> { 1f, 2f, 3f };
        var values = new List<float> { 10f, 30f, 60f };
        (float, float, (int, int), float)[] cases =
        {
            (1.5f, 2.5f, (0, 1), 20f),
            (2f, 3f, (0, 2), 50f),
            (0f, 10f, (-1, 2), 60f),
            (-5f, 0.5f, (-1, -1), 0f),
            (5f, 9f, (2, 2), 0f),
        };
        // The pair is the last index before start and the last index at or before end, with -1
        // meaning none. The total subtracts the first's value from the second's: 2..3 gives (0, 2)
        // and 60 - 10 = 50, and 0..10 gives 60 - 0.
        foreach (var (start, end, range, total) in cases)
        {
            TimeState.time_range = new Vector2(start, end);
            Assert.Equal(range, TrackerUtils.get_time_range(times));
            Assert.Equal(total, TrackerUtils.total_in_range(times, values));
        }
        Assert.Equal(0f, TrackerUtils.total_in_range(new List<float>(), new List<float>()));
    }

    [Fact]
    public void SliderPeriodSetsTheWindowLengthAndAnEndBelowOneStaysPinned()
    {
        TimeState.current_time = 200f;
        // At current time 200, period 0 with end 1 spans the whole run, and the label is infinite
        // on both sides.
        TimeState.UpdateRange(new SliderRange(0f, 1f));
        Assert.Equal(new Vector2(0f, 200f), TimeState.time_range);
        Assert.Equal(new Vector2(float.NegativeInfinity, float.PositiveInfinity), TimeState.time_label);

        // Period 4 gives a 120-second window ending now: 200 - 120 = 80.
        TimeState.UpdateRange(new SliderRange(4f, 1f));
        Assert.Equal(new Vector2(80f, 200f), TimeState.time_range);
        Assert.Equal(new Vector2(120f, float.PositiveInfinity), TimeState.time_label);

        TimeState.current_time = 100f;
        // End 0.5 at time 100 pins the end at 50 and the start at 50 - 120 = -70. A later
        // UpdateTime keeps that window and rescales the slider end to 50 / 200 = 0.25.
        TimeState.UpdateRange(new SliderRange(4f, 0.5f));
        Assert.Equal(new Vector2(-70f, 50f), TimeState.time_range);
        TimeState.UpdateTime(200f);
        Assert.Equal(new Vector2(-70f, 50f), TimeState.time_range);
        Assert.Equal(0.25f, TimeState.slider_range.end);
        Assert.Equal(new Vector2(120f, 50f), TimeState.time_label);

        TimeState.UpdateRange(new SliderRange(4f, 1f));
        // With end back at 1 the window follows the clock again: 300 - 120 = 180.
        TimeState.UpdateTime(300f);
        Assert.Equal(new Vector2(180f, 300f), TimeState.time_range);
    }

    [Fact]
    public void PaddingRepeatsTheLastValueSoSumsStayAligned()
    {
        var list = new List<float> { 3f, 5f };
        // Padding repeats the last entry, never shortens a longer list, and fills an empty list
        // with zeros.
        HistoryTuple<float, uint>.pad_to_count(list, 4);
        Assert.Equal(new[] { 3f, 5f, 5f, 5f }, list);
        HistoryTuple<float, uint>.pad_to_count(list, 2);
        Assert.Equal(4, list.Count);
        var empty = new List<uint>();
        HistoryTuple<float, uint>.pad_to_count(empty, 2);
        Assert.Equal(new[] { 0u, 0u }, empty);

        // An attempt in row 0, then damage opening row 1: the attempt count is carried into row 1,
        // so the success merged into row 1 is measured against one attempt.
        var tracker = new Tracker(TrackerFlags.Damage | TrackerFlags.Attempt);
        tracker.AddAttempt();
        TimeState.current_time = 1f;
        tracker.AddDamage(5f);
        tracker.AddSuccess();
        // Opening the window to all time makes the tooltip read both rows.
        TimeState.time_range = new Vector2(float.NegativeInfinity, float.PositiveInfinity);
        Assert.Equal("100%", tracker.GetTooltip(new Totals(), new[] { "{CHANCE()}" }));
    }
}

// Tests the graph drawing rules of DrawGraph: lines drawn from known points into the Color32
// buffer on one vertical scale shared by all items, each relative to its value at the start of
// the TimeInfo window, nothing drawn at that baseline, zero held before an item's first sample,
// and the output buffer reused (and cleared) across draws.
using System.Collections.Generic;
using System.Linq;
using ItemStatistics.Gui;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using UnityEngine;
using Xunit;

public class GraphRulesTests
{
    const int Width = 100, Height = 50;
    static readonly Color32 Red = new Color32(255, 0, 0, 200), Blue = new Color32(0, 0, 255, 200), Clear = default;

    static NativeArray<Color32> Draw(float start, float end, NativeArray<Color32> output)
    {
        var linear = Enumerable.Range(0, 11).Select(a => (float)a).ToList();
        var items = new List<ItemParams>
        {
            new ItemParams { data = new HistoryData(linear, linear.ToList()), color = Red },
            new ItemParams { data = new HistoryData(new List<float> { 5f, 10f }, new List<float> { 2f, 5f }), color = Blue },
        };
        var graph = DrawGraph.start_draw_job(new DrawGraph.Params
        {
            time_info = new TimeInfo(start, end, 1f),
            items = items,
            width = Width,
            height = Height,
            line_radius = 1.5f,
            color_output = output,
        });
        var image = graph.Finish();
        Assert.False(graph.Finish().IsCreated);
        return image;
    }

    [Fact]
    public unsafe void LinesShareOneScaleFromTheirWindowBaseline()
    {
        // Whole run 0..10: red climbs 0..10 (9.9 px per second, 4.9 px per unit); blue is held at
        // 0 until its first sample at 5, then sits at 2 (y 9.8) on red's scale.
        var image = Draw(0f, 10f, default);
        Color32 Pixel(int x, int y) => image[x + y * Width];
        Assert.Equal(Red, Pixel(54, 22));
        Assert.Equal(Blue, Pixel(79, 9));
        Assert.Equal(Clear, Pixel(40, 9));
        Assert.Equal(Clear, Pixel(3, 0));

        // Window 5..10: red starts from its value at 5, so its line leaves the bottom-left corner;
        // the reused buffer no longer shows blue's old line.
        var first = image.GetUnsafePtr();
        image = Draw(5f, 10f, image);
        Assert.True(first == image.GetUnsafePtr());
        Assert.Equal(Red, Pixel(9, 4));
        Assert.Equal(Clear, Pixel(79, 9));
        image.Dispose();
    }
}

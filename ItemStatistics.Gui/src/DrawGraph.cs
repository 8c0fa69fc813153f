/*
 * Draws each item's time and value history as an anti-aliased colored line into an RGBA pixel
 * buffer on a Burst job. start_draw_job pins every item's time and value lists, reuses the
 * caller's output buffer or reallocates it when its size differs, and schedules the job. Finish
 * completes the job, frees the pins and the item array, and returns the buffer, which can be
 * passed back in the next Params. The job first derives one vertical scale shared by all lines,
 * then walks each line in short segments and blends every pixel near each segment.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Burst;
using Unity.Burst.Intrinsics;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

namespace ItemStatistics.Gui {
    using static UnsafeUtils;

    // Job for drawing the graph into an image
    internal struct DrawGraph : IDisposable {

        internal struct Params {
            internal TimeInfo time_info;
            internal List<ItemParams> items;
            internal int width;
            internal int height;
            internal float line_radius;
            internal NativeArray<Color32> color_output;
        }

        [BurstCompile]
        struct DrawGraphJob : IJob {

            internal TimeInfo time_info;
            internal NativeArray<Item> items;
            internal NativeArray<uint> color_buffer;
            internal int width, height;
            internal float line_radius;

            public unsafe void Execute() {
                // Zeroing makes untouched pixels fully transparent, so mix_pixel's maximum on
                // alpha starts from zero.
                UnsafeUtility.MemClear(color_buffer.GetUnsafePtr(), (long)color_buffer.Length * sizeof(uint));
                Span<uint> out_colors = new(color_buffer.GetUnsafePtr(), color_buffer.Length);
                int max_x = width, max_y = height;
                float max_thickness_sq = line_radius * line_radius;
                // Pixels inside line_radius get full coverage, and the extra half pixel gives a
                // soft edge; with line_radius 1.5 these are 2.25 and 4.0, and pixels at squared
                // distance 4 or more are skipped.
                float outer_thickness_sq = (line_radius + 0.5f) * (line_radius + 0.5f);

                float start_time = time_info.start_time, end_time = time_info.end_time;
                // The next float above end_time serves as an exclusive end for the inclusive
                // window.
                float end_time_increment = bit_increment(time_info.end_time);
                var start_pos = new float2(start_time, 0);
                float max_value = float.NegativeInfinity;

                // The vertical extent of each line is the value at the last index of the window
                // minus the value at the first; for example, 10 and 40 give 30, and the largest
                // extent across all items sets the y scale.
                foreach(Item item in items) {
                    // estimate max height from the min and max value in range 
                    var item_range = get_index_range(item.times.as_span(), start_pos.x, end_time);
                    float min = value_at_index(item.values.as_span(), item_range.x);
                    float max = value_at_index(item.values.as_span(), item_range.y);
                    max_value = math.max(max_value, max - min);
                }
                // project from coordinate space to pixel space
                var scale = ((new float2(max_x, max_y) - 1) / new float2(time_info.end_time - time_info.start_time, max_value));
                // A zero-length window or a zero extent makes the scale infinite or NaN, and the
                // job then leaves the cleared image.
                if(!math.all(math.isfinite(scale))) {
                    return;
                }
                start_pos.y = 0;
                foreach(Item item in items) {
                    var timestamps = item.times.as_span();
                    var values = item.values.as_span();
                    if(timestamps.Length == 0) {
                        continue;
                    }

                    var range = get_index_range(timestamps, start_pos.x, end_time);
                    Color32 item_color = item.color;
                    // Only the RGB bits are kept; mix_pixel supplies the alpha from the computed
                    // coverage.
                    uint color = As<Color32, uint>(ref item_color) & 0xffffff;
                    float line_opacity = item.color.a;
                    // Each line's baseline is its own value at the first index of the window, so
                    // lines are drawn relative to their starting value and segments at or below it
                    // are skipped.
                    start_pos.y = value_at_index(values, range.x);

                    // range.x is -1 when no sample precedes the window start, and value_at_index
                    // then returns 0 for it.
                    int point_index = range.x;
                    float t = start_pos.x;
                    while(t <= end_time) {
                        var point1 = new float2(t, value_at_index(values, point_index));
                        var point2 = point1;
                        // sample color on <=1px length segments in pixel space
                        do {
                            // find next point
                            while(point_index < timestamps.Length - 1 && (point_index < 0 || timestamps[point_index + 1] <= t)) {
                                // The index is advanced to the last sample with a timestamp at or
                                // before t (a zero-order hold), and it never passes the last
                                // sample.
                                point_index++;
                            }
                            if(point_index > range.y) {
                                // Past the window's last index, the segment is extended flat to
                                // just beyond end_time, which also ends the outer loop.
                                t = end_time_increment;
                                point2 = new(t, point2.y);
                            } else if(timestamps[point_index] - t > time_info.delta_time * 2f) {
                                // if the next point is far away, jump directly to it
                                t = timestamps[point_index];
                                point2 = new(t, point2.y);
                                // Stepping back makes the next segment start from the held value,
                                // and the following pass advances to the new sample, drawing the
                                // step up or down.
                                point_index--;
                            } else {
                                // make sure, we dont overshoot, but never exceed the region by more than one sample
                                // end_time_increment exists because the range is inclusive, but we need exclusive end
                                t = math.min((uint)point_index >= (uint)(timestamps.Length - 1) ? end_time_increment : timestamps[point_index + 1], math.min(t + time_info.delta_time, end_time_increment));
                                point2 = new(t, value_at_index(values, point_index));
                            }
                        } while(point_index < range.y && math.lengthsq((point2 - point1) * scale) < 1f);

                        if(point1.y <= start_pos.y && point2.y <= start_pos.y) {
                            continue;
                        }

                        // precalc stuff outside of loop
                        var pstart = (point1 - start_pos) * scale;
                        var pend = (point2 - start_pos) * scale;
                        var pdelta = pend - pstart;
                        float pdeltalenrcp = math.rcp(math.lengthsq(pdelta));

                        var pmin = new int2(math.floor(math.min(pstart, pend) - line_radius));
                        // The box is padded by line_radius so the whole stroke is covered; pixels
                        // outside the image are skipped one by one below.
                        var pmax = new int2(math.ceil(math.max(pstart, pend) + line_radius));

                        // iterate over the xy box containing the full line
                        for(int y = pmin.y; y <= pmax.y; y++) {
                            if(y < 0 || y >= max_y) continue;
                            for(int x = pmin.x; x <= pmax.x; x++) {
                                if(x < 0 || x >= max_x) continue;
                                // project pixel p onto line segment (from closest point to closest point) and calc distance
                                var p = new float2(x, y) + 0.5f - pstart;
                                // Clamping the projection to [0, 1] makes d the squared distance
                                // to the nearest point of the segment, including its endpoints.
                                float h = math.clamp(math.dot(p, pdelta) * pdeltalenrcp, 0, 1);
                                float d = math.lengthsq(h * pdelta - p);
                                if(d >= outer_thickness_sq) continue; // early out if contribution is 0
                                                                      // ref SDFPaint
                                mix_pixel(ref out_colors[x + y * width], color, (uint)(line_opacity * math.min(max_thickness_sq / (2 * d), 1)) << 24);
                            }
                        }
                    }
                }
            }

            static float value_at_index(in ReadOnlySpan<float> values, int i) {
                // Indices below 0 read as 0 and indices past the end read the last value.
                return i >= 0 ? values[i < values.Length ? i : values.Length - 1] : 0; // data is assumed to do a zero order hold before the first measurement
            }

            /// <summary>
            /// The range runs from the last sample before t0, which may be -1, to the last sample
            /// at or before t1. Example: times [0,1,2,3], t0 1.5 and t1 2.5 give (1, 2), and an
            /// exact t0 of 1 gives start 0.
            /// </summary>
            static int2 get_index_range(in ReadOnlySpan<float> time_data, float t0, float t1) {
                int len = time_data.Length;
                // search for t0 and include first element with a smaller timestamp
                int start = time_data.BinarySearch(t0);
                if(start < 0)
                    start = math.min(~start, len);
                start--;
                int search_start = math.max(start, 0);
                // we only search t1 after element at start to avoid out of order timestamps crashing the search for end
                var end = time_data.Slice(search_start, len - search_start).BinarySearch(t1);
                if(end < 0)
                    end = math.min(~end + search_start, len) - 1;
                else
                    end += search_start;
                return new(start, end);
            }
            /// <summary>
            /// Adding 1 to a positive float's bits gives the next larger float, and subtracting 1
            /// from a negative float's bits moves it toward zero; 0 maps to the smallest denormal.
            /// </summary>
            static float bit_increment(float f) => f != 0 ? math.asfloat(math.asint(f) + math.select(1, -1, float.IsNegative(f))) : float.Epsilon;
            static void mix_pixel(ref uint dest, uint overlay, uint alpha) {
                // The RGB bits are ORed with the existing pixel's RGB bits, and alpha takes the
                // larger of the two.
                dest = (dest & 0xffffff) | overlay | math.max(dest & 0xff000000, alpha);
            }
        }

        struct Item {
            internal ArrayHandle<float> times;
            internal ArrayHandle<float> values;
            internal Color32 color;
        }

        /// <summary>
        /// active is true from start_draw_job until Dispose or Finish.
        /// </summary>
        internal bool active;
        internal int width;
        internal int height;
        JobHandle job_handle;
        NativeArray<Item> items;
        readonly NativeArray<Color32> color_output;

        private DrawGraph(JobHandle job_handle, NativeArray<Item> items, NativeArray<Color32> color_output, int width, int height) {
            active = true;
            this.job_handle = job_handle;
            this.items = items;
            this.color_output = color_output;
            this.width = width;
            this.height = height;
        }

        internal static DrawGraph start_draw_job(Params param) {
            // TempJob memory is released in Dispose after the job has completed.
            var items = new NativeArray<Item>(param.items.Count, Allocator.TempJob);
            for(int index = 0; index < param.items.Count; index++) {
                var item = param.items[index].data;
                items[index] = new() {
                    times = ArrayHandle.from_list(item.time_history),
                    values = ArrayHandle.from_list(item.value_history),
                    color = param.items[index].color
                };
            }

            // recreate buffer if needed
            NativeArray<Color32> color_output = param.color_output;
            // A buffer of the right size is reused; otherwise the old one is disposed and
            // replaced.
            if(!color_output.IsCreated || color_output.Length != param.width * param.height) {
                if(color_output.IsCreated) { color_output.Dispose(); }
                color_output = new(param.width * param.height, Allocator.Persistent);
            }

            var job = new DrawGraphJob() {
                time_info = param.time_info,
                items = items,
                color_buffer = color_output.Reinterpret<uint>(),
                width = param.width,
                height = param.height,
                line_radius = param.line_radius
            };

            return new(job.Schedule(), items, color_output, job.width, job.height);
        }

        public unsafe void Dispose() {
            // The job reads the pinned arrays, so it must finish before they are freed.
            job_handle.Complete();
            // free the pinned arrays stored in the item structs
            for(int index = 0; index < items.Length; index++) {
                // A pointer is used so Dispose runs on the struct stored in the array rather than
                // on a copy returned by the indexer.
                Item* item = (Item*)items.GetUnsafePtr() + index;
                item->times.Dispose();
                item->values.Dispose();
            }
            items.Dispose();
            active = false;
        }
        // call this to call dispose and get the color_output containing the image
        internal NativeArray<Color32> Finish() {
            if(!active) {
                // Once the graph has been finished or disposed, a default, uncreated array is
                // returned.
                return default;
            }
            Dispose();
            return color_output;
        }
    }
}

/*
 * Start, end and delta times that StartSetGraph passes to the graph drawing job as its time range.
 */
namespace ItemStatistics.Gui;

public readonly struct TimeInfo {
  public readonly float start_time;
  public readonly float end_time;
  public readonly float delta_time;

  public TimeInfo(float start_time, float end_time, float delta_time) {
    this.start_time = start_time;
    this.end_time = end_time;
    this.delta_time = delta_time;
  }
}

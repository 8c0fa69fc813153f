/*
 * Period and end slider values carried by on_slider_changed and slider_range.
 */
namespace ItemStatistics.Gui;

public readonly struct SliderRange {
  public readonly float period;
  public readonly float end;

  public SliderRange(float period, float end) {
    this.period = period;
    this.end = end;
  }
}

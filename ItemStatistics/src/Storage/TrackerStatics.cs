/*
 * Formats tracked numbers as display strings. Each method turns a value against a total, or
 * successes against attempts, into a percentage or rate. A zero denominator gives "NaN", and small
 * results get one extra decimal place.
 */
using HGCSharpUtils;
using System.Runtime.CompilerServices;

namespace ItemStatistics.Storage;

internal static class TrackerStatics
{
  internal static string IncreaseToString(float value, float total)
  {
    if (total == 0f) return "NaN";
    if (value >= 0.999999f * total) return "Max";
    // A non-negative value is treated as the share taken away, so 0.5 of 1 gives 100/0.5 - 100 =
    // 100%; a negative value is shown as a plain share.
    var increase = value >= 0f ? 100f / (1f - value / total) - 100.0f : 100.0f * value / total;
    return increase.ToString(increase < 3.0f ? "f1" : "f0") + "%";
  }
  internal static string ReductionToString(float value, float total)
  {
    if (total == 0f) return value > 0f ? "100%" : "NaN";
    if (value <= -0.999999f * total) return "Min";
    // Inverse of an increase: a value of 1 against a total of 1 gives 100 - 100/2 = 50%.
    var reduction = 100.0f - 100.0f / (1.0f + value / total);
    return reduction.ToString(reduction < 3.0f ? "f1" : "f0") + "%";
  }
  internal static string PortionToString(float value, float total)
  {
    if (total == 0f) return "NaN";
    var portion = 100.0f * value / total;
    return portion.ToString(portion < 3.0f ? "f1" : "f0") + "%";
  }
  internal static string ChanceToString(uint succeeded, uint attempted)
  {
    if (attempted == 0u) return "NaN";
    var chance = 100.0f * succeeded / attempted;
    return chance.ToString(chance < 10.0f ? "f1" : "f0") + "%";
  }
  internal static string RateToString(uint succeeded, uint attempted)
  {
    if (attempted == 0u) return "NaN";
    var rate = succeeded / (float)attempted;
    return rate.ToString(rate <= 1f ? "f2" : rate < 10f ? "f1" : "f0");
  }
}

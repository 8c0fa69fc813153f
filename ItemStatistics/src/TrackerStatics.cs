/*
 * Turns a tracked value and a total into tooltip text, mostly percentages. Each method returns
 * "NaN" when the total or attempt count is zero. Small results get one extra decimal place.
 */
using System.Runtime.CompilerServices;

namespace ItemStatistics;

internal static class TrackerStatics {
  internal static string IncreaseToString(float value, float total) {
    if (total == 0) {
      return "NaN";
    }
    if (value >= .999999f * total) {
      return "Max";
    }
    float percent;
    if (value < 0) {
      percent = 100 * value / total;
    } else {
      // Reads value as the part of total it added, and reports how much larger total is than it
      // would be without it. For example, value 25 of total 100 gives 100/0.75 − 100 = 33.3, shown
      // as "33%".
      percent = 100 / (1 - (value / total)) - 100;
    }
    return percent.ToString(percent < 3 ? "f1" : "f0") + "%";
  }
  internal static string ReductionToString(float value, float total) {
    if (total == 0) {
      return value > 0 ? "100%" : "NaN";
    }
    if (value <= -.999999f * total) {
      return "Min";
    }
    // For example, value 50 against total 100 gives 100 − 100/1.5 = 33.3, shown as "33%".
    var percent = 100 - 100 / (1 + (value / total));
    return percent.ToString(percent < 3 ? "f1" : "f0") + "%";
  }
  internal static string PortionToString(float value, float total) {
    if (total == 0) {
      return "NaN";
    }
    var percent = 100 * value / total;
    return percent.ToString(percent < 3 ? "f1" : "f0") + "%";
  }
  internal static string ChanceToString(uint succedded, uint attempted) {
    if (attempted == 0) {
      return "NaN";
    }
    var chance = 100 * (float)succedded / attempted;
    return chance.ToString(chance < 10 ? "f1" : "f0") + "%";
  }
  internal static string RateToString(uint succedded, uint attempted) {
    if (attempted == 0) {
      return "NaN";
    }
    var rate = (float)succedded / attempted;
    return rate.ToString(rate <= 1 ? "f2" : rate < 10 ? "f1" : "f0");
  }
}

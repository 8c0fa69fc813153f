/*
 * Counts one item's statistics in two slots whose meaning depends on flags: v1 holds damage, gold,
 * or healing and blocking when Damage is not set; v2 holds healing or blocking beside Damage, or
 * successes with the attempt count kept in total_when_set. Reset zeroes the sums and snapshots the
 * matching totals, so tooltips measure against what was gained since then. Serialize and
 * Deserialize pick fields by the same flag tests in the same order, so both sides need the same
 * flags. TooltipParser reaches the tracker and totals through static pointers that Parse sets.
 */
using ItemStatistics.Components;
using System;
using System.Text.RegularExpressions;

using static ItemStatistics.TrackerFlags;

namespace ItemStatistics;

public struct Tracker {
  /// <summary>
  /// Explicit layout puts i and f on the same four bytes, so i is the raw bit pattern of f. In each
  /// constructor the second assignment is the one that stays.
  /// </summary>
  [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Explicit)]
  private readonly struct num32 {
    [System.Runtime.InteropServices.FieldOffset(0)]
    internal readonly uint i;
    [System.Runtime.InteropServices.FieldOffset(0)]
    internal readonly float f;
    internal num32(uint i) {
      f = 0f;
      this.i = i;
    }
    internal num32(float f) {
      i = 0;
      this.f = f;
    }
    public static implicit operator num32(uint i) => new(i);
    public static implicit operator num32(float f) => new(f);
    /// <summary>
    /// The argument type picks the arithmetic: 1u adds to the integer view, a float damage adds to
    /// the float view.
    /// </summary>
    public static num32 operator +(num32 num, uint i) => new(num.i + i);
    public static num32 operator +(num32 num, float f) => new(num.f + f);
  }
  /// <summary>
  /// value is the running sum; total_when_set is either a totals snapshot taken at Reset or, in v2,
  /// the attempt count.
  /// </summary>
  private struct TrackedValue {
    internal num32 value;
    internal num32 total_when_set;
  }

  private TrackedValue v1;
  private TrackedValue v2;
  public TrackerFlags flags;
  /// <summary>
  /// Set by every Add method.
  /// </summary>
  internal bool dirty;
  /// <summary>
  /// Set by HandleBrokenWatch and cleared by Reset.
  /// </summary>
  private bool watch;

  public void AddDamage(float damage) {
    v1.value += damage;
    dirty = true;
  }
  public void AddHealing(float heal) {
    if ((flags & Damage) != 0) {
      v2.value += heal;
    } else {
      v1.value += heal;
    }
    dirty = true;
  }
  public void AddBlocked(float blocked) {
    if ((flags & Damage) != 0) {
      v2.value += blocked;
    } else {
      v1.value += blocked;
    }
    dirty = true;
  }
  public void AddGold(float gold) {
    v1.value += gold;
    dirty = true;
  }
  /// <summary>
  /// Attempts go into v2.total_when_set, the divisor for CHANCE and RATE.
  /// </summary>
  public void AddAttempt() {
    v2.total_when_set += 1u;
    dirty = true;
  }
  public void AddSuccess() {
    v2.value += 1u;
    dirty = true;
  }
  public void AddSuccess(uint count) {
    v2.value += count;
    dirty = true;
  }

  /// <summary>
  /// Regex.Replace passes Evaluator only the match, so tracker and totals travel through these
  /// pointers, which are valid only inside Parse's fixed blocks.
  /// </summary>
  private static class TooltipParser {
    private static unsafe Tracker* tracker;
    private static unsafe Totals* totals;
    /// <summary>
    /// For "{PORTION(DAMAGE?)}" the groups are PORTION, DAMAGE and "?"; "{COUNT()}" leaves group 2
    /// empty.
    /// </summary>
    private static readonly Regex tooltip_regex = new(@"{([A-Z]+)\(([A-Z]*)(\?)?\)}");
    /// <summary>
    /// Set when a "?" placeholder finds a zero sum; Parse then drops that line and clears the flag.
    /// </summary>
    private static bool ignore;
    internal static unsafe string Parse(in Tracker tracker, in Totals totals, string[] tooltips_unformatted) {
      fixed (Tracker* f_tracker = &tracker) {
        fixed (Totals* f_totals = &totals) {
          TooltipParser.tracker = f_tracker;
          TooltipParser.totals = f_totals;
          ignore = false;
          var result = string.Empty;
          // Kept lines are joined by newlines; for three lines with the middle dropped the result
          // is "a\nc".
          foreach (var unformatted in tooltips_unformatted) {
            var formatted = tooltip_regex.Replace(unformatted, Evaluator);
            if (!ignore) {
              if (result.Length > 0) {
                result = result + "\n" + formatted;
              } else {
                result += formatted;
              }
            } else {
              ignore = false;
            }
          }
          return result;
        }
      }
    }
    private static unsafe string Evaluator(System.Text.RegularExpressions.Match match) {
      string enumString = match.Groups[2].Value;
      (TrackedValue value, float total) = enumString switch {
        "BLOCK" when ((*tracker).flags & Damage) != 0 => ((*tracker).v2, (*totals).damageTaken),
        "BLOCK" => ((*tracker).v1, (*totals).damageTaken),
        "DAMAGE" => ((*tracker).v1, (*totals).damageDealt),
        "HEAL" when ((*tracker).flags & Damage) != 0 => ((*tracker).v2, (*totals).healed),
        "HEAL" => ((*tracker).v1, (*totals).healed),
        "GOLD" => ((*tracker).v1, (float)(*totals).goldEarned),
        "COUNT" => ((*tracker).v2, 0f),
        _ => ((*tracker).v2, 0f),
      };

      // Testing the bits means a float sum counts as zero only when it is exactly +0.
      if (match.Groups[3].Success && value.value.i == 0) {
        ignore = true;
        return string.Empty;
      }
      var enumFormat = match.Groups[1].Value;
      switch (enumFormat) {
        case "INCREASE":
          // The divisor is what the total gained since Reset: with damageDealt now 1000, 400 at
          // Reset and a value of 150, this passes 150 and 600.
          enumString = TrackerStatics.IncreaseToString(value.value.f, total - value.total_when_set.f);
          break;
        case "REDUCTION":
          enumString = TrackerStatics.ReductionToString(value.value.f, total - value.total_when_set.f);
          break;
        case "PORTION":
          enumString = TrackerStatics.PortionToString(value.value.f, total - value.total_when_set.f);
          break;
        case "CHANCE":
          enumString = TrackerStatics.ChanceToString(value.value.i, value.total_when_set.i);
          break;
        case "RATE":
          enumString = TrackerStatics.RateToString(value.value.i, value.total_when_set.i);
          break;
        case "COUNT":
          enumString = value.value.i.ToString("n0");
          break;
        case "VALUE":
          enumString = value.value.f.ToString("n0");
          break;
        default:
          enumString = "UNDEFINED:" + match.Value;
          break;
      }
      return enumString;
    }
  }
  internal readonly string GetTooltip(in Totals totals, string[] tooltips_unformatted) => TooltipParser.Parse(in this, in totals, tooltips_unformatted);

  /// <summary>
  /// v1's snapshot follows the first matching flag in the order Damage, Gold, Block, Heal; v2 gets
  /// damageTaken or healed only beside Damage, otherwise 0, which also clears the attempt count.
  /// </summary>
  internal void Reset(in Totals totals) {
    v1.value = 0u;
    v2.value = 0u;
    if ((flags & Damage) != 0) {
      v1.total_when_set = totals.damageDealt;
    } else if ((flags & Gold) != 0) {
      v1.total_when_set = (float)totals.goldEarned;
    } else if ((flags & (Block | Damage)) == Block) {
      v1.total_when_set = totals.damageTaken;
    } else if ((flags & (Damage | Heal)) == Heal) {
      v1.total_when_set = totals.healed;
    } else {
      v1.total_when_set = 0u;
    }
    if ((flags & (Block | Damage)) == (Block | Damage)) {
      v2.total_when_set = totals.damageTaken;
    } else if ((flags & (Damage | Heal)) == (Damage | Heal)) {
      v2.total_when_set = totals.healed;
    } else {
      v2.total_when_set = 0u;
    }
    if (watch) {
      watch = false;
    }
  }
  /// <summary>
  /// v1's snapshot is never written, so each side keeps its own.
  /// </summary>
  internal readonly void Serialize(Networking.SerializationBuffer data) {
    if ((flags & (Block | Damage | Gold | Heal)) != 0) {
      data.Add(v1.value.i);
    }
    if ((flags & (Attempt | Success)) != 0) {
      data.Add(v2.value.i);
      data.Add(v2.total_when_set.i);
    } else if ((flags & Damage) != 0 && (flags & (Block | Heal)) != 0) {
      data.Add(v2.value.i);
    }
  }
  internal void Deserialize(Networking.SerializationBuffer data) {
    if ((flags & (Block | Damage | Gold | Heal)) != 0) {
      v1.value = data.nextInt;
    }
    if ((flags & (Attempt | Success)) != 0) {
      v2.value = data.nextInt;
      v2.total_when_set = data.nextInt;
    } else if ((flags & Damage) != 0 && (flags & (Block | Heal)) != 0) {
      v2.value = data.nextInt;
    }
  }
  /// <summary>
  /// Adds the former tracker's damage; only the first call takes over its snapshot, so the share is
  /// measured from when that tracker began.
  /// </summary>
  internal void HandleBrokenWatch(in Tracker former_watch) {
    AddDamage(former_watch.v1.value.f);
    if (!watch) {
      v1.total_when_set = former_watch.v1.total_when_set;
      watch = true;
    }
  }
  /// <summary>
  /// Compares each tracker's share of damage dealt since its own snapshot: 100 of 500 (0.2) against
  /// 50 of 100 (0.5) returns a negative number.
  /// </summary>
  internal static int CompareDamage(in Tracker a, in Tracker b, in Totals totals) {
    var aenom = a.v1.value.f / (totals.damageDealt - a.v1.total_when_set.f);
    var benom = b.v1.value.f / (totals.damageDealt - b.v1.total_when_set.f);
    return aenom.CompareTo(benom);
  }
}

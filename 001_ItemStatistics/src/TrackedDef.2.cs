using RoR2;
using System;

using static ItemStatistics.TrackerFlags;

namespace ItemStatistics;

public sealed class TrackedDef {
  internal readonly TrackerFlags flags;
  private readonly string[] tooltip_tokens;

  private static readonly string tooltip_prefix = "ITEMSTATISTICS_TOOLTIPS_";
  public static readonly string damage_tooltip = tooltip_prefix + "DAMAGE";
  public static readonly string chance_tooltip = tooltip_prefix + "CHANCE";
  public static readonly string count_tooltip = tooltip_prefix + "COUNT";
  public static readonly string hit_tooltip = tooltip_prefix + "HIT";
  public static readonly string heal_tooltip = tooltip_prefix + "HEAL";
  public static readonly string heal_optional_tooltip = tooltip_prefix + "HEAL_OPTIONAL";
  public static readonly string gold_tooltip = tooltip_prefix + "GOLD";
  public static readonly string reduction_tooltip = tooltip_prefix + "REDUCTION";
  public static readonly string portion_tooltip = tooltip_prefix + "DAMAGEPORTION";
  public static readonly string portion_optional_tooltip = tooltip_prefix + "DAMAGEPORTION_OPTIONAL";
  public static readonly string recycled_tooltip = tooltip_prefix + "RECYCLED";
  public static readonly string barrier_gained_tooltip = tooltip_prefix + "BARRIERGAINED";
  public static readonly string total_crit_tooltip = tooltip_prefix + "CRITDAMAGE";
  public static readonly string stack_tooltip = tooltip_prefix + "STACK";
  public static readonly string stack_combat_tooltip = tooltip_prefix + "STACKCOMBAT";
  public static readonly string stack_hit_tooltip = tooltip_prefix + "STACKHIT";
  public static readonly string stack_hit_skill_tooltip = tooltip_prefix + "STACKHITSKILL";
  public static readonly string global_portion_tooltip = tooltip_prefix + "GLOBALPORTION";
  public static readonly string minion_portion_tooltip = tooltip_prefix + "MINIONPORTION";
  public static readonly string regen_portion_tooltip = tooltip_prefix + "REGENPORTION";
  public static readonly string barrier_blocked_tooltip = tooltip_prefix + "BARRIERBLOCKED";
  public static readonly string shield_blocked_tooltip = tooltip_prefix + "SHIELDBLOCKED";
  public static readonly string minion_body_portion_tooltip = tooltip_prefix + "MINIONBODYPORTION";
  public static readonly string sharedsuffering_tooltip = tooltip_prefix + "SHAREDSUFFERING";
  public TrackedDef(TrackerFlags flags, params string[] tooltip_tokens) {
    if (flags == 0) {
      throw new ArgumentException($"{nameof(flags)} must be non-zero");
    }
    this.flags = flags;
    this.tooltip_tokens = tooltip_tokens ?? throw new ArgumentNullException(nameof(tooltip_tokens));
  }
  internal string[] GetTooltipsLanguaged() {
    var result = new string[tooltip_tokens.Length];
    for (var i = 0; i < result.Length; i++) {
      result[i] = Language.GetString(tooltip_tokens[i]);
    }
    return result;
  }
  public static readonly TrackedDef ArmorCount = new(Block | Success, count_tooltip, reduction_tooltip);
  public static readonly TrackedDef ArmorCountChance = new(Block | Attempt, count_tooltip, chance_tooltip, reduction_tooltip);
  public static readonly TrackedDef ArmorChance = new(Block | Attempt, chance_tooltip, reduction_tooltip);
  public static readonly TrackedDef Armor = new(Block, reduction_tooltip);
  public static readonly TrackedDef Chance = new(Attempt, count_tooltip, chance_tooltip);
  public static readonly TrackedDef Count = new(Success, count_tooltip);
  public static readonly TrackedDef DamageChance = new(TrackerFlags.Damage | Attempt, chance_tooltip, damage_tooltip);
  public static readonly TrackedDef DamagePortionChance = new(TrackerFlags.Damage | Attempt, chance_tooltip, portion_tooltip);
  public static readonly TrackedDef DamagePortion = new(TrackerFlags.Damage, portion_tooltip);
  public static readonly TrackedDef Damage = new(TrackerFlags.Damage, damage_tooltip);
  public static readonly TrackedDef Gold = new(TrackerFlags.Gold, gold_tooltip);
  public static readonly TrackedDef Heal = new(TrackerFlags.Heal, heal_tooltip);
  public static readonly TrackedDef Skill = new(TrackerFlags.Damage | TrackerFlags.Heal, portion_optional_tooltip, heal_optional_tooltip);
  public static readonly TrackedDef Stack = new(Attempt, stack_tooltip);
  public static readonly TrackedDef StackCombat = new(TrackerFlags.Attempt, stack_combat_tooltip);
  public static readonly TrackedDef StackHit = new(TrackerFlags.Attempt, stack_hit_tooltip);
  public static readonly TrackedDef StackHitSkill = new(TrackerFlags.Attempt, stack_hit_skill_tooltip);

  internal static readonly TrackedDef MinionBody = new(TrackerFlags.Damage, minion_body_portion_tooltip);
}

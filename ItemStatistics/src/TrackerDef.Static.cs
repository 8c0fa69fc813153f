/*
 * Defines the tooltip localization keys and the preset definitions built from them. Each preset
 * pairs tracker flags with tooltip tokens given in the order their lines appear, and it is built
 * once when the class is initialized. Because every preset goes through the constructor, an
 * invalid flag mix would throw during that initialization.
 */
namespace ItemStatistics
{
	public partial class TrackedDef
	{
		/// <summary>
		/// Every key is this prefix plus a suffix, for example "ITEMSTATISTICS_TOOLTIPS_DAMAGE".
		/// </summary>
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



		/// <summary>
		/// A preset whose tooltips show a count or a chance includes Success or Attempt, so Tracker
		/// allocates the matching integer lists. Attempt alone also covers counts, because it
		/// allocates the success list too.
		/// </summary>
		public static readonly TrackedDef ArmorCount = new TrackedDef(TrackerFlags.Block | TrackerFlags.Success, count_tooltip, reduction_tooltip);
		public static readonly TrackedDef ArmorCountChance = new TrackedDef(TrackerFlags.Block | TrackerFlags.Attempt, count_tooltip, chance_tooltip, reduction_tooltip);
		public static readonly TrackedDef ArmorChance = new TrackedDef(TrackerFlags.Block | TrackerFlags.Attempt, chance_tooltip, reduction_tooltip);
		public static readonly TrackedDef Armor = new TrackedDef(TrackerFlags.Block, reduction_tooltip);
		public static readonly TrackedDef Chance = new TrackedDef(TrackerFlags.Attempt, count_tooltip, chance_tooltip);
		public static readonly TrackedDef Count = new TrackedDef(TrackerFlags.Success, count_tooltip);
		public static readonly TrackedDef DamageChance = new TrackedDef(TrackerFlags.Damage | TrackerFlags.Attempt, chance_tooltip, damage_tooltip);
		public static readonly TrackedDef DamagePortionChance = new TrackedDef(TrackerFlags.Damage | TrackerFlags.Attempt, chance_tooltip, portion_tooltip);
		public static readonly TrackedDef DamagePortion = new TrackedDef(TrackerFlags.Damage, portion_tooltip);
		public static readonly TrackedDef Damage = new TrackedDef(TrackerFlags.Damage, damage_tooltip);
		public static readonly TrackedDef Gold = new TrackedDef(TrackerFlags.Gold, gold_tooltip);
		public static readonly TrackedDef Heal = new TrackedDef(TrackerFlags.Heal, heal_tooltip);
		/// <summary>
		/// Damage and heal together, shown through the optional tooltip variants.
		/// </summary>
		public static readonly TrackedDef Skill = new TrackedDef(TrackerFlags.Damage | TrackerFlags.Heal, portion_optional_tooltip, heal_optional_tooltip);
		/// <summary>
		/// The stack presets only record attempts and differ only in their tooltip line.
		/// </summary>
		public static readonly TrackedDef Stack = new TrackedDef(TrackerFlags.Attempt, stack_tooltip);
		public static readonly TrackedDef StackCombat = new TrackedDef(TrackerFlags.Attempt, stack_combat_tooltip);
		public static readonly TrackedDef StackHit = new TrackedDef(TrackerFlags.Attempt, stack_hit_tooltip);
		public static readonly TrackedDef StackHitSkill = new TrackedDef(TrackerFlags.Attempt, stack_hit_skill_tooltip);

		/// <summary>
		/// Internal preset for damage credited to a minion body.
		/// </summary>
		internal static readonly TrackedDef MinionBody = new TrackedDef(TrackerFlags.Damage, minion_body_portion_tooltip);
	}
}

/*
 * Describes which statistics a tracked thing records and which localization tokens build its
 * tooltip lines, and resolves those tokens to text in the current language on demand.
 */
using System;
using RoR2;

namespace ItemStatistics
{
	/// <summary>Definition for the trackers each ItemParser has.</summary>
	public sealed partial class TrackedDef
	{
		internal readonly TrackerFlags flags;
		private readonly string[] tooltip_tokens;



		public TrackedDef(TrackerFlags flags, params string[] tooltip_tokens) {
			// kind keeps only the block, gold and heal bits, which share one value list in
			// Tracker. It must be Undefined or exactly one of them, so Block | Heal throws while
			// Damage | Gold passes.
			TrackerFlags kind = flags & (TrackerFlags.Block | TrackerFlags.Gold | TrackerFlags.Heal);
			if (flags == TrackerFlags.Undefined) {
				throw new ArgumentException("flags must be non-zero");
			} else if (kind != TrackerFlags.Undefined && kind != TrackerFlags.Block && kind != TrackerFlags.Gold && kind != TrackerFlags.Heal) {
				throw new ArgumentException($"overlapping tracker flags: {flags & (TrackerFlags.Block | TrackerFlags.Gold | TrackerFlags.Heal)}");
			}
			this.flags = flags;
			this.tooltip_tokens = tooltip_tokens ?? throw new ArgumentNullException(nameof(tooltip_tokens));
		}



		/// <summary>
		/// Looks tokens up each time it is called, so the text follows the current language.
		/// </summary>
		internal string[] GetTooltipsLanguaged() {
			string[] tooltips = new string[tooltip_tokens.Length];
			for (int i = 0; i < tooltips.Length; i++) {
				tooltips[i] = Language.GetString(tooltip_tokens[i]);
			}
			return tooltips;
		}
	}
}

/*
 * The placeholder rules of TooltipParser. In "{FORMAT(SOURCE?)}", SOURCE picks the tracker's sum
 * and the totals sum it is measured against: DAMAGE, BLOCK, HEAL or GOLD, or by default the
 * successes counted against the attempts. FORMAT turns the pair into text, and "?" drops the whole
 * line while the tracker's sum is still zero.
 */
using System.Text.RegularExpressions;

namespace ItemStatistics.Storage
{
	public partial struct Tracker
	{
		private static partial class TooltipParser
		{
			private static unsafe string Evaluator(Match match) {
				(num32 value, num32 total) = match.Groups[2].Value switch {
					"DAMAGE" => (tracker_sum(tracker->damage_history), totals_sum(totals->damageDealt)),
					"BLOCK" => (tracker_sum(tracker->amount_history), totals_sum(totals->damageTaken)),
					"HEAL" => (tracker_sum(tracker->amount_history), totals_sum(totals->healed)),
					"GOLD" => (tracker_sum(tracker->amount_history), (float)totals_sum(totals->goldEarned)),
					_ => ((num32, num32))(tracker_sum(tracker->success_history), tracker_sum(tracker->attempt_history)),
				};

				if (match.Groups[3].Success && value.i == 0) {
					ignore = true;
					return string.Empty;
				}
				switch (match.Groups[1].Value) {
					case "INCREASE":
						return TrackerStatics.IncreaseToString(value.f, total.f);
					case "REDUCTION":
						return TrackerStatics.ReductionToString(value.f, total.f);
					case "PORTION":
						return TrackerStatics.PortionToString(value.f, total.f);
					case "CHANCE":
						return TrackerStatics.ChanceToString(value.i, total.i);
					case "RATE":
						return TrackerStatics.RateToString(value.i, total.i);
					case "COUNT":
						return value.i.ToString("n0");
					case "VALUE":
						return value.f.ToString("n0");
					default:
						return "UNDEFINED:" + match.Value;
				}
			}
		}
	}
}

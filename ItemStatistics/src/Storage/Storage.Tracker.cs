/*
 * Stores per-source statistics as parallel, time-stamped histories. Tracker keeps only the value
 * lists its flags ask for, and Totals keeps a player's sums. Every value list is padded to the
 * length of its time_history, so one row index means one moment across all lists. Through
 * as_tuple, both use HistoryTuple to pad their lists and to exchange rows over the network: only
 * rows near or after a start time are sent, and received rows are merged by time. TooltipParser
 * turns a tracker and its totals into text by filling placeholders line by line, and TimeState
 * holds the clock, the merge tolerance and the slider-driven time window.
 */
using HG;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using static ItemStatistics.Storage.TrackerUtils;
using RoR2;
using System.Text.RegularExpressions;
using System.Runtime.InteropServices;
using System;

namespace ItemStatistics.Storage
{
	public partial struct Tracker
	{
		// main packet timing data
		private readonly List<float> time_history;

		// primary data packets
		private readonly List<float> damage_history;
		/// <summary>
		/// Block, gold and heal all share this one list. TrackedDef rejects flags that combine more
		/// than one of those kinds, so the list only ever holds a single kind of value.
		/// </summary>
		private readonly List<float> amount_history;
		/// <summary>
		/// Setting the Attempt flag allocates both attempt_history and success_history, so an
		/// Attempt tracker also records successes.
		/// </summary>
		private readonly List<uint> attempt_history;
		private readonly List<uint> success_history;

		public readonly TrackerFlags flags;
		/// <summary>
		/// Set to true by every Add method.
		/// </summary>
		internal bool dirty;



		/// <summary>
		/// Allocates a list only when the flags need it. For example, Damage | Attempt gets
		/// damage_history, attempt_history and success_history, while amount_history stays null.
		/// </summary>
		public Tracker(TrackerFlags flags) {
			time_history = new List<float>(16);
			damage_history = (flags & TrackerFlags.Damage) == 0 ? null : new List<float>(16);
			amount_history = (flags & (TrackerFlags.Block | TrackerFlags.Gold | TrackerFlags.Heal)) == 0 ? null : new List<float>(16);
			attempt_history = (flags & TrackerFlags.Attempt) == 0 ? null : new List<uint>(16);
			success_history = (flags & (TrackerFlags.Attempt | TrackerFlags.Success)) == 0 ? null : new List<uint>(16);

			this.flags = flags;
			this.dirty = false;
		}


		public void AddDamage(float damage) {
			add_value_to_histories(damage_history, damage);
			dirty = true;
		}

		public void AddHealing(float heal) {
			add_value_to_histories(amount_history, heal);
			dirty = true;
		}

		public void AddBlocked(float blocked) {
			add_value_to_histories(amount_history, blocked);
			dirty = true;
		}

		public void AddGold(float gold) {
			add_value_to_histories(amount_history, gold);
			dirty = true;
		}

		public void AddAttempt() {
			add_value_to_histories(attempt_history, 1);
			dirty = true;
		}

		public void AddSuccess() {
			add_value_to_histories(success_history, 1);
			dirty = true;
		}

		/// <summary>
		/// Adds count successes in one row instead of adding 1 per call.
		/// </summary>
		public void AddSuccess(uint count) {
			add_value_to_histories(success_history, count);
			dirty = true;
		}

		/// <summary>
		/// Starts the tracker over: every history is emptied, so its sums count again from the
		/// next Add.
		/// </summary>
		internal void Reset() {
			time_history.Clear();
			damage_history?.Clear();
			amount_history?.Clear();
			attempt_history?.Clear();
			success_history?.Clear();
			dirty = true;
		}



		// CURRENTLY: SLOW
		internal readonly string GetTooltip(in Totals totals, string[] tooltips_unformatted) {
			// Passes both structs by reference so the parser can pin them and read their lists
			// through pointers.
			return TooltipParser.Parse(in this, in totals, tooltips_unformatted);
		}

		// quickly converts the tracker into an entry
		internal readonly void MakeTrackerEntry(Index index, float total_damage, out TrackerEntry entry) {
			// The entry shares this tracker's lists by reference, so damage added later also
			// appears in the entry.
			entry._data.time_history = this.time_history;
			entry._data.value_history = this.damage_history;
			entry.index = index;
			// Portion is this tracker's summed damage over total_damage; for example, 250 out of
			// 1000 gives 0.25.
			entry._portion = total_in_range(time_history, damage_history) / total_damage;
		}

		internal readonly void Serialize(Networking.SerializationBuffer data, float start_time) {
			as_tuple(in this).Serialize(data, start_time);
		}

		internal readonly void Deserialize(Networking.SerializationBuffer data) {
			as_tuple(in this).Deserialize(data);
		}

		// HELPER
		internal static int CompareDamage(in Tracker a, in Tracker b) {
			// Orders trackers by ascending total damage over their whole history.
			float a_dmg = total_in_range(a.time_history, a.damage_history);
			float b_dmg = total_in_range(b.time_history, b.damage_history);
			return a_dmg.CompareTo(b_dmg);
		}

		/// <summary>
		/// The flag is checked first because damage_history is only allocated when the Damage flag is set.
		/// </summary>
		internal readonly bool HasDamage()
			=> (flags & TrackerFlags.Damage) != 0 && damage_history.Count > 0;

		private readonly void add_value_to_histories(List<float> history, float value) {
			// When the helper reports true, the other value lists are padded to the new row count
			// so that they stay aligned with time_history.
			if (add_value_to_history(time_history, history, value)) {
				as_tuple(in this).ensure_value_ranges(history.Count);
			}
		}

		private readonly void add_value_to_histories(List<uint> history, uint value) {
			if (add_value_to_history(time_history, history, value)) {
				as_tuple(in this).ensure_value_ranges(history.Count);
			}
		}



		// (imagine a namespace)
		private static partial class TooltipParser {
			/// <summary>
			/// These pointers are only valid inside the fixed blocks of Parse. They are static so
			/// that the match callback, which receives only the match, can read the current tracker
			/// and totals.
			/// </summary>
			private static unsafe Tracker* tracker;
			private static unsafe Totals* totals;
			private static bool ignore;



			/// <summary>
			/// Replaces the placeholders in each line, then joins the kept lines with newlines,
			/// without a leading newline.
			/// </summary>
			internal static unsafe string Parse(in Tracker tracker, in Totals totals, string[] tooltips_unformatted) {
				fixed (Tracker* tracker_ptr = &tracker) {
					fixed (Totals* totals_ptr = &totals) {
						TooltipParser.tracker = tracker_ptr;
						TooltipParser.totals = totals_ptr;
						// Clears any flag left over from an earlier call before the first line is
						// processed.
						ignore = false;

						string tooltip = string.Empty;
						foreach (var tooltip_unformatted in tooltips_unformatted) {
							string line = tooltip_regex.Replace(tooltip_unformatted, Evaluator);
							// A line during whose replacement ignore was set is dropped entirely.
							// The flag is then cleared so it only affects that one line.
							if (!ignore) {
								if (tooltip.Length > 0) {
									tooltip += "\n" + line;
								} else {
									tooltip += line;
								}
							} else {
								ignore = false;
							}
						}
						return tooltip;
					}
				}
			}



			// C# pointer scoping SUCKS
			private static unsafe float tracker_sum(List<float> list) {
				// Each sum uses the time history that owns the list, because row indexes are only
				// meaningful against their own time_history.
				return total_in_range(tracker->time_history, list);
			}
			private static unsafe uint tracker_sum(List<uint> list) {
				return total_in_range(tracker->time_history, list);
			}
			private static unsafe float totals_sum(List<float> list) {
				return total_in_range(totals->time_history, list);
			}
			private static unsafe uint totals_sum(List<uint> list) {
				return total_in_range(totals->time_history, list);
			}



			/// <summary>
			/// Matches placeholders such as "{ABC(DEF?)}", capturing "ABC", "DEF" and the optional
			/// "?"; the argument in parentheses may also be empty, as in "{ABC()}".
			/// </summary>
			private static readonly Regex tooltip_regex = new Regex(@"{([A-Z]+)\(([A-Z]*)(\?)?\)}", RegexOptions.Compiled);

			/// <summary>
			/// A union of the same 32 bits viewed as a uint or as a float. This lets one value type
			/// carry either kind of sum.
			/// </summary>
			[StructLayout(LayoutKind.Explicit)]
			private readonly struct num32 {
				[FieldOffset(0)]
				internal readonly uint i;
				[FieldOffset(0)]
				internal readonly float f;



				/// <summary>
				/// A struct constructor must assign every field. The other field is written first,
				/// so because the two fields overlap, the value written last survives.
				/// </summary>
				internal num32(uint i) {
					f = 0f;
					this.i = i;
				}
				internal num32(float f) {
					i = 0;
					this.f = f;
				}



				public static implicit operator num32(uint i) => new num32(i);
				public static implicit operator num32(float f) => new num32(f);

				/// <summary>
				/// The uint overload adds integer bits and the float overload adds float values.
				/// Mixing them on one num32 would reinterpret the bits.
				/// </summary>
				public static num32 operator +(num32 num, uint i) => new num32(num.i + i);
				public static num32 operator +(num32 num, float f) => new num32(num.f + f);
			}
		}
	}



	/// <summary>
	/// A tracker for the Player's totals. Like the sum of all trackers.
	/// </summary>
	internal readonly struct Totals
	{
		/// <summary>
		/// Holds only time and damage lists; its other lists are null.
		/// </summary>
		internal readonly static Totals global_totals;
		// main packet timing data
		internal readonly List<float> time_history;

		// primary data packets
		internal readonly List<float> damageDealt;
		internal readonly List<float> damageTaken;
		internal readonly List<float> healed;
		internal readonly List<uint> goldEarned;



		/// <summary>
		/// A per-player total with all four value lists.
		/// </summary>
		public Totals() {
			time_history = new List<float>(128);
			this.damageDealt = new List<float>(128);
			this.damageTaken = new List<float>(128);
			this.healed = new List<float>(128);
			this.goldEarned = new List<uint>(128);
		}

		static Totals() {
			global_totals = new Totals(0);
			// Global damage is cleared at the start of every run. Clearing works through a
			// readonly struct because the lists are references.
			Run.onRunStartGlobal += reset_global_damage;
		}

		private static void reset_global_damage(Run run) {
			global_totals.damageDealt.Clear();
			global_totals.time_history.Clear();
		}

		/// <summary>
		/// The byte parameter only tells this constructor apart from the parameterless one.
		/// </summary>
		private Totals(byte _) {
			time_history = new List<float>(256);
			this.damageDealt = new List<float>(256);
			this.damageTaken = null;
			this.healed = null;
			this.goldEarned = null;
		}



		internal void add_damage(float damage) {
			add_value_to(damageDealt, damage);
		}

		internal void add_healing(float heal) {
			add_value_to(healed, heal);
		}

		/// <summary>
		/// Blocked amounts are stored in damageTaken.
		/// </summary>
		internal void add_blocked(float blocked) {
			add_value_to(damageTaken, blocked);
		}

		internal void add_gold(uint gold) {
			add_value_to(goldEarned, gold);
		}

		private void add_value_to(List<float> history, float value) {
			// everything uses add_value_to_history (only Tracker uses add_value_to_histories)
			if (add_value_to_history(time_history, history, value)) {
				as_tuple(in this).ensure_value_ranges(history.Count);
			}
		}

		private void add_value_to(List<uint> history, uint value) {
			// everything uses add_value_to_history (only Tracker uses add_value_to_histories)
			if (add_value_to_history(time_history, history, value)) {
				as_tuple(in this).ensure_value_ranges(history.Count);
			}
		}



		/// <summary>
		/// Returns false when there are no rows to send.
		/// </summary>
		internal bool Serialize(Networking.SerializationBuffer data, float start_time) {
			return as_tuple(in this).Serialize(data, start_time);
		}

		internal void Deserialize(Networking.SerializationBuffer data) {
			as_tuple(in this).Deserialize(data);
		}
	}



	/// <summary>
	/// Four value lists aligned row by row with time_history. T3 and T4 are float, uint, or Unit to
	/// mark that the slot is unused.
	/// </summary>
	internal readonly struct HistoryTuple<T3, T4>
		where T3 : struct
		where T4 : struct
	{
		private readonly List<float> time_history;

		private readonly List<float> values1;
		private readonly List<float> values2;
		private readonly List<T3> values3;
		private readonly List<T4> values4;



		/// <summary>
		/// Pads every present list to end_count rows.
		/// </summary>
		internal void ensure_value_ranges(int end_count) {
			pad_to_count(values1, end_count);
			pad_to_count(values2, end_count);
			pad_to_count(values3, end_count);
			pad_to_count(values4, end_count);
		}



		internal bool Serialize(Networking.SerializationBuffer data, float start_time) {
			int count = time_history.Count;
			if (count == 0)
				return false;

			// Walks back while the previous row is later than start_time minus delta_time. For
			// example, with times [0, 1, 2, 3, 4], start_time 2.5 and delta_time 0.5, it stops at
			// index 3 and sends rows 3 and 4. The last row is always sent.
			int start_i = count - 1; // last element 
			while (start_i > 0 && time_history[start_i - 1] > start_time - TimeState.delta_time) {
				// index is not equal or greater than time
				start_i--;
			}
			if (count <= start_i) {
				return false;
			}

			// Writes the row count, then for each row the time followed by each non-null list in a
			// fixed order. The receiver reads in that same order, so both ends need the same lists
			// present.
			data.Add((uint)(count - start_i));
			while (start_i < count) {
				data.Add(time_history[start_i]);
				if (values1 != null) {
					data.Add(values1[start_i]);
				}
				if (values2 != null) {
					data.Add(values2[start_i]);
				}
				// typeof comparisons pick the list type, and the as cast then gives typed access
				// to the generic list.
				if (typeof(T3) != typeof(TrackerUtils.Unit) && values3 != null) {
					if (typeof(T3) == typeof(float)) {
						data.Add((values3 as List<float>)[start_i]);
					} else if (typeof(T3) == typeof(uint)) {
						data.Add((values3 as List<uint>)[start_i]);
					}
				}
				if (typeof(T4) != typeof(TrackerUtils.Unit) && values4 != null) {
					if (typeof(T4) == typeof(float)) {
						data.Add((values4 as List<float>)[start_i]);
					} else if (typeof(T4) == typeof(uint)) {
						data.Add((values4 as List<uint>)[start_i]);
					}
				}
				start_i++;
			}
			return true;
		}

		internal void Deserialize(Networking.SerializationBuffer data) {
			uint rem_count = data.next_int;
			for (uint i = 0; i < rem_count; i++) {
				float time = data.next_float;
				int j = time_history.Count;
				// Finds the first row later than time minus delta_time. For example, with times
				// [0, 1, 2] and delta_time 0.5, an incoming time of 2.2 matches row 2, while an
				// incoming time of 3 stops at j = 3 and is appended.
				while (j > 0 && time_history[j - 1] > time - TimeState.delta_time) {
					// index is not equal or greater than time
					j--;
				}
				// No existing row is close enough, so the incoming row is appended with its own
				// time.
				if (j == time_history.Count) {
					// time_history[j] > time (nothing found)
					time_history.Add(time);
					values1?.Add(data.next_float);
					values2?.Add(data.next_float);
					if (typeof(T3) != typeof(TrackerUtils.Unit) && values3 != null) {
						if (typeof(T3) == typeof(float)) {
							(values3 as List<float>).Add(data.next_float);
						} else if (typeof(T3) == typeof(uint)) {
							(values3 as List<uint>).Add(data.next_int);
						}
					}
					if (typeof(T4) != typeof(TrackerUtils.Unit) && values4 != null) {
						if (typeof(T4) == typeof(float)) {
							(values4 as List<float>).Add(data.next_float);
						} else if (typeof(T4) == typeof(uint)) {
							(values4 as List<uint>).Add(data.next_int);
						}
					}
				} else {
					// time_history[j] <= time (j is a match)
					if (values1 != null) {
						// Overwrites the matched row's values but keeps its stored time.
						values1[j] = data.next_float;
					}
					if (values2 != null) {
						values2[j] = data.next_float;
					}
					if (typeof(T3) != typeof(TrackerUtils.Unit) && values3 != null) {
						if (typeof(T3) == typeof(float)) {
							(values3 as List<float>)[j] = data.next_float;
						} else if (typeof(T3) == typeof(uint)) {
							(values3 as List<uint>)[j] = data.next_int;
						}
					}
					if (typeof(T4) != typeof(TrackerUtils.Unit) && values4 != null) {
						if (typeof(T4) == typeof(float)) {
							(values4 as List<float>)[j] = data.next_float;
						} else if (typeof(T4) == typeof(uint)) {
							(values4 as List<uint>)[j] = data.next_int;
						}
					}
				}
			}
		}



		/// <summary>
		/// Pads by repeating the last value, or the default value if the list is empty. For
		/// example, [3, 5] padded to 4 becomes [3, 5, 5, 5]. Unit lists, null lists and lists
		/// already long enough are left untouched.
		/// </summary>
		internal static void pad_to_count<T>(List<T> list, int end_count) where T : struct {
			if (typeof(T) == typeof(Unit) || list == null || list.Count >= end_count) {
				return;
			}
			T fill = list.Count > 0 ? list[list.Count - 1] : default(T);

			do {
				list.Add(fill);
			} while (list.Count < end_count);
		}
	}



	/// <summary>
	/// Shared clock and view window used by the history code and the graph slider.
	/// </summary>
	internal static class TimeState
	{
		/// <summary>
		/// Tolerance within which two times count as the same row during serialization.
		/// </summary>
		internal static float delta_time;

		internal static float current_time;
		/// <summary>
		/// The current_time recorded at the last range update, used to rescale a slider end that is
		/// not pinned.
		/// </summary>
		private static float pinned_time_pos;

		#region Variables for Graph/SliderScrubRange
		#pragma warning disable IDE1006 // Naming Styles
		internal static Gui.SliderRange slider_range;
		internal static UnityEngine.Vector2 time_range;
		internal static UnityEngine.Vector2 time_label;
		#pragma warning restore IDE1006 // Naming Styles
		#endregion



		internal static void UpdateTime(float current_time) {
			TimeState.current_time = current_time;
			UpdateRange(slider_range);
		}

		internal static void UpdateRange(Gui.SliderRange slider) {
			// An end of 1 follows the current time, and a period of 0 shows the whole run.
			bool end_range_static = slider.end == 1;
			bool range_static = slider.period == 0;
			// Keeps the absolute end time fixed as time advances. For example, with pinned time
			// 100, current time 200 and end 0.5, the new end is 0.25, and 200 × 0.25 = 100 × 0.5.
			if (!end_range_static && slider.end == slider_range.end) {
				// adjust slider.end to correct for new current_time
				slider = new Gui.SliderRange(slider.period, pinned_time_pos / current_time * slider.end);
			}

			float total_time = current_time * slider.end;
			// Window length is 60 × 2^(5 - period) seconds: period 5 gives 60 and period 1 gives
			// 960.
			float max_time_period = range_static ? 0 : 60 * MathF.Pow(2, 5 - slider.period);

			pinned_time_pos = current_time;
			slider_range = slider;
			time_range = new UnityEngine.Vector2(
				range_static ? 0 : total_time - max_time_period,
				total_time
			);
			// Infinities mark an unbounded start or an end that follows the current time.
			time_label = new UnityEngine.Vector2(
				range_static ? float.NegativeInfinity : max_time_period,
				end_range_static ? float.PositiveInfinity : total_time
			);
		}

		/// <summary>
		/// Zeroes the clock and the window and sets the merge tolerance.
		/// </summary>
		internal static void ResetStaticTime(float delta_time) {
			TimeState.delta_time = delta_time;
			current_time = 0;
			pinned_time_pos = 0;
			slider_range = default;
			time_range = default;
			time_label = default;
		}
	}
}

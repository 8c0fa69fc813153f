/*
 * Wraps one tracked index's damage history and its share of total damage as an entry.
 */
using System;
using ItemStatistics.Gui;
using RoR2;
using static ItemStatistics.Storage.TrackerUtils;

namespace ItemStatistics.Storage
{
	internal struct TrackerEntry : IEntry, IComparable<TrackerEntry>
	{
		internal HistoryData _data;
		internal Index index;
		internal float _portion;



		public int id => (int)index;
		public float portion => _portion;
		public string label => index.ToString();
		public HistoryData data => _data;



		/// <summary>
		/// Negated so that sorting puts the largest portion first.
		/// </summary>
		public readonly int CompareTo(TrackerEntry other) {
			return -_portion.CompareTo(other._portion);
		}
	}
}

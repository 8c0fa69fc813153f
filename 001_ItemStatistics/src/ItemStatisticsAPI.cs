/*
 * Gives other modifications an entry point to the tracker. They can attach tracking components to
 * prefabs, register sources with their tracking definitions and combat buff stacks, and look up a
 * master's tracked inventory. They can also create inflictor objects and credit damage, gold, proc
 * attempts, proc successes and healing to a source. Most calls forward to the plugin's shared
 * registries or to TrackedInventory.
 */
using ItemStatistics.Components;
using ItemStatistics.Hooks;
using RoR2;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ItemStatistics
{
    public static class ItemStatisticsAPI
    {
        /// <summary>
        /// Anything spawned from the prefab carries a ProcComponent that credits the given index.
        /// The minion variant below does the same with a MinionComponent.
        /// </summary>
        public static void AddTrackerToPrefab(GameObject prefab, Index indexToCredit)
        {
            prefab.AddComponent<ProcComponent>().index = indexToCredit;
        }

        public static void AddMinionTrackerToPrefab(GameObject prefab, Index indexToCredit)
        {
            prefab.AddComponent<MinionComponent>().index = indexToCredit;
        }

        /// <summary>
        /// Definitions whose flags are None are rejected and logged instead of registered.
        /// </summary>
        public static void AddTrackedIndex(Index indexToAdd, TrackedDef trackedDef)
        {
            if (trackedDef.flags != TrackedFlags.None)
            {
                ItemStatisticsPlugin.indexToDef.Add(indexToAdd, trackedDef);
            }
            else
            {
                Lanrania.log.error(string.Format("Attempted to give {0} an undefined tracker def", indexToAdd));
            }
        }

        /// <summary>
        /// Appends the pair to the plugin's shared list, linking a buff's stacks to the source it
        /// credits.
        /// </summary>
        public static void AddCombatStackTracker(Index index, BuffIndex buffIndex)
        {
            ItemStatisticsPlugin.combatBuffsTrackers.Add((index, buffIndex));
        }

        public static TrackedInventory GetTrackedInventory(CharacterMaster master, bool includeFromMinion) => Utils.GetTrackedInventory(master, includeFromMinion);
        public static bool TryGetTrackedInventory(CharacterMaster master, bool includeFromMinion, out TrackedInventory trackedInventory) => Utils.TryGetTrackedInventory(master, includeFromMinion, out trackedInventory);

        public static GameObject CreateNewInflictor(Index index, ProcChain parentChain = default) => ProcComponent.CreateInflictor(index, parentChain);

        /// <summary>
        /// Sets one static field shared by every caller, so a later call replaces the earlier value
        /// before it is used.
        /// </summary>
        public static void CreditNextHeal(Index indexToCredit)
        {
            HCHeal.healIndex = indexToCredit;
        }

        /// <summary>
        /// These helpers add the amount, or a single count, to the given index on the supplied
        /// inventory.
        /// </summary>
        public static void CreditDamage(TrackedInventory trackedInventory, Index index, float damage) => trackedInventory.AddDamage(index, damage);
        public static void CreditGold(TrackedInventory trackedInventory, Index index, float gold) => trackedInventory.AddGold(index, gold);
        public static void CreditProcAttempt(TrackedInventory trackedInventory, Index index) => trackedInventory.AddAttempt(index);
        public static void CreditProcSuccess(TrackedInventory trackedInventory, Index index) => trackedInventory.AddSuccess(index);
    }
}

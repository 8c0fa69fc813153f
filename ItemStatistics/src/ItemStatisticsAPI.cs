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
        /// Gives a prefab a tracker thing
        /// Anything spawned from the prefab carries a ProcComponent that credits the given index.
        /// The minion variant below does the same with a MinionComponent.
        /// </summary>
        /// <param name="indexToCredit">Index that will be credited.</param>
        public static void AddTrackerToPrefab(GameObject prefab, Index indexToCredit)
        {
            prefab.AddComponent<ProcComponent>().index = indexToCredit;
        }

        /// <summary>
        /// Gives a prefab a minion's tracker thing
        /// </summary>
        /// <param name="indexToCredit">Index that will be credited with damage. Basically who owns the minion.</param>
        public static void AddMinionTrackerToPrefab(GameObject prefab, Index indexToCredit)
        {
            prefab.AddComponent<MinionComponent>().index = indexToCredit;
        }

        /// <summary>
        /// Adds a tracking definition to an index. Used internally for items (<see cref="ItemIndex"/>), equipments (<see cref="EquipmentIndex"/>)
        /// and vanilla <see cref="MiscIndex"/>.
        /// <para>Can be used to register arbitrary indexes as long as they do not collide.</para>
        /// Definitions whose flags are Undefined are rejected and logged instead of registered.
        /// </summary>
        public static void AddTrackedIndex(Index indexToAdd, TrackedDef trackedDef)
        {
            if (trackedDef.flags != TrackerFlags.Undefined)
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

        /// <summary>
        /// Creates a tracker to be used as inflictor for damage or heal calls.
        /// </summary>
        public static GameObject CreateNewInflictor(Index index, ProcChain parentChain = default) => ProcComponent.CreateInflictor(index, parentChain);

        /// <summary>
        /// Credit the next heal that occurs. This works properly even when accounting for other damage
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
        /// Report damage
        /// </summary>
        /// <param name="trackedInventory"><see cref="GetTrackedInventory(CharacterMaster, bool)"/></param>
        /// <param name="index">who to report damage for</param>
        /// <param name="damage">the damage amount that was reported</param>
        public static void CreditDamage(TrackedInventory trackedInventory, Index index, float damage) => trackedInventory.AddDamage(index, damage);
        /// <summary>
        /// Report gold
        /// </summary>
        /// <param name="trackedInventory"><see cref="GetTrackedInventory(CharacterMaster, bool)"/></param>
        /// <param name="index">who to report gold for</param>
        /// <param name="gold">the gold amount that was reported</param>
        public static void CreditGold(TrackedInventory trackedInventory, Index index, float gold) => trackedInventory.AddGold(index, gold);
        public static void CreditProcAttempt(TrackedInventory trackedInventory, Index index) => trackedInventory.AddAttempt(index);
        public static void CreditProcSuccess(TrackedInventory trackedInventory, Index index) => trackedInventory.AddSuccess(index);
    }
}

using ItemStatistics.Components;
using ItemStatistics.Hooks;
using RoR2;
using UnityEngine;

namespace ItemStatistics
{
    public static class ItemStatisticsAPI
    {
        /// <summary>
        /// Gives a prefab a tracker thing
        /// </summary>
        /// <param name="indexToCredit">Index that will be credited.</param>
        public static void AddTrackerToPrefab(GameObject prefab, Index indexToCredit)
        {
            var proc = prefab.AddComponent<ProcComponent>();
            proc.index = indexToCredit;
        }

        /// <summary>
        /// Gives a prefab a minion's tracker thing
        /// </summary>
        /// <param name="indexToCredit">Index that will be credited with damage. Basically who owns the minion.</param>
        public static void AddMinionTrackerToPrefab(GameObject prefab, Index indexToCredit)
        {
            var proc = prefab.AddComponent<MinionComponent>();
            proc.index = indexToCredit;
        }

        /// <summary>
        /// Adds a tracking definition to an index. Used internally for items (<see cref="ItemIndex"/>), equipments (<see cref="EquipmentIndex"/>)
        /// and vanilla <see cref="MiscIndex"/>.
        /// <para>Can be used to register arbitrary indexes as long as they do not collide.</para>
        /// </summary>
        public static void AddTrackedIndex(Index indexToAdd, TrackedDef trackedDef)
        {
            if (trackedDef.flags == TrackedFlag.None)
            {
                Lanrania.log.error($"Attempted to give {indexToAdd} an undefined tracker def");
                return;
            }
            ItemStatisticsPlugin.indexToDef.Add(indexToAdd, trackedDef);
        }

        public static void AddCombatStackTracker(Index index, BuffIndex buffIndex)
        {
            ItemStatisticsPlugin.combatBuffsTrackers.Add((index, buffIndex));
        }

        public static TrackedInventory GetTrackedInventory(CharacterMaster master, bool includeFromMinion)
        {
            return Utils.GetTrackedInventory(master, includeFromMinion);
        }

        public static bool TryGetTrackedInventory(CharacterMaster master, bool includeFromMinion, out TrackedInventory trackedInventory)
        {
            return Utils.TryGetTrackedInventory(master, includeFromMinion, out trackedInventory);
        }

        /// <summary>
        /// Creates a tracker to be used as inflictor for damage or heal calls.
        /// </summary>
        public static GameObject CreateNewInflictor(Index index, ProcChain parentChain = default)
        {
            return ProcComponent.CreateInflictor(index, parentChain);
        }

        /// <summary>
        /// Credit the next heal that occurs. This works properly even when accounting for other damage
        /// </summary>
        public static void CreditNextHeal(Index indexToCredit)
        {
            HCHeal.healIndex = indexToCredit;
        }

        /// <summary>
        /// Report damage
        /// </summary>
        /// <param name="trackedInventory"><see cref="GetTrackedInventory(CharacterMaster, bool)"/></param>
        /// <param name="index">who to report damage for</param>
        /// <param name="damage">the damage amount that was reported</param>
        public static void CreditDamage(TrackedInventory trackedInventory, Index index, float damage)
        {
            trackedInventory.AddDamage(index, damage);
        }

        /// <summary>
        /// Report gold
        /// </summary>
        /// <param name="trackedInventory"><see cref="GetTrackedInventory(CharacterMaster, bool)"/></param>
        /// <param name="index">who to report gold for</param>
        /// <param name="gold">the gold amount that was reported</param>
        public static void CreditGold(TrackedInventory trackedInventory, Index index, float gold)
        {
            trackedInventory.AddGold(index, gold);
        }

        public static void CreditProcAttempt(TrackedInventory trackedInventory, Index index)
        {
            trackedInventory.AddAttempt(index);
        }

        public static void CreditProcSuccess(TrackedInventory trackedInventory, Index index)
        {
            trackedInventory.AddSuccess(index);
        }
    }
}

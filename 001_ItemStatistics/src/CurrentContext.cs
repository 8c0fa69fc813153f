using ItemStatistics.Components;
using RoR2;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace ItemStatistics
{
    /// <summary>
    /// For the attacking & victim
    /// </summary>
    public static class CurrentContext
    {
        /// <summary>
        /// Used to find the chain that started the flow of damage
        /// </summary>
        public static ProcChain proc_chain;
        public static ContextData attacker;
        public static ContextData victim;

        static DamageInfo cached_info;
        static ProcChain cached_chain;
        internal static ProcChain FindProcChain(DamageInfo damageInfo)
        {
            if (damageInfo == cached_info)
                return cached_chain;

            cached_info = damageInfo;

            if (damageInfo.source_inflictor != null)
                return cached_chain = damageInfo.source_inflictor.source_chain;

            if (damageInfo.inflictor)
            {
                if (damageInfo.inflictor.TryGetComponent<ProcComponent>(out var procComponent))
                    return cached_chain = procComponent.procChain;
            }

            if (damageInfo.damageType.IsDamageSourceSkillBased)
            {
                if (!damageInfo.attacker || !damageInfo.attacker.GetComponent<CharacterBody>()?.master?.minionOwnership?.ownerMaster)
                {
                    Index index = damageInfo.damageType.damageSource;
                    if (index.isNotNone)
                        return cached_chain = new ProcChain(index);
                }
            }

            return cached_chain = ProcChain.empty;
        }

        public readonly struct ContextData
        {
            /// <summary>
            /// Can be null
            /// </summary>
            public readonly TrackedInventory tracked_inventory;
            /// <summary>
            /// Inventory involved in the hit, which may not be the one the tracked inventory belongs to. Can be null
            /// </summary>
            public readonly Inventory inventory;
            /// <summary>
            /// A more efficient <see cref="bool"/> than <see cref="tracked_inventory"/> <c>==</c> <see langword="null"/>
            /// </summary>
            public readonly bool has_tracked_inv;
            /// <summary>
            /// Will only be true if <see cref="tracked_inventory"/> and <see cref="inventory"/> are not <see langword="null"/>
            /// </summary>
            public readonly bool is_not_minion;

            internal ContextData(TrackedInventory tracked, Inventory inventory)
            {
                tracked_inventory = tracked;
                this.inventory = inventory;

                has_tracked_inv = tracked;
                is_not_minion = has_tracked_inv && tracked.inventory == inventory;
            }
        }
    }
}

/*
 * Keeps the proc chain and the attacker and victim data for the damage being processed in static
 * fields, so hooks anywhere in the call stack can read them. ChainContext swaps in a chain for a
 * using scope and restores the previous one on Dispose, so scopes nest like a stack and must be
 * disposed in reverse order. FindProcChain works out a chain for a DamageInfo and caches the last
 * answer.
 */
namespace ItemStatistics
{
    public readonly struct ChainContext : IDisposable
    {
        readonly ProcChain prev;

        // Top level context
        public ChainContext(ProcChain value)
        {
            prev = CurrentContext.proc_chain;
            CurrentContext.proc_chain = value;
        }
        public ChainContext() : this(ProcChain.empty) { }

        public void Dispose()
        {
            CurrentContext.proc_chain = prev;
        }

        public override string ToString()
        {
            return $"current_static_chain: {CurrentContext.proc_chain}";
        }

        /// <summary>
        /// Reflection lookups of the parameterless and the ProcChain constructors, resolved again
        /// on each access.
        /// </summary>
        internal static ConstructorInfo constructor0 { get => typeof(ChainContext).GetConstructor(Type.EmptyTypes); }
        internal static ConstructorInfo constructor1 { get => typeof(ChainContext).GetConstructor([typeof(ProcChain)]); }
    }

    /// <summary>
    /// Controls the context of damagesources, one instance might hv multiple writers so it's all static.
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

        public readonly struct ContextData
        {
            /// <summary>
            /// Can be null
            /// </summary>
            public readonly Components.TrackedInventory tracked_inventory;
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

            /// <summary>
            /// has_tracked_inv uses Unity's object truth test, so a destroyed tracker counts as
            /// absent; is_not_minion holds only when the inventory is the tracker's own.
            /// </summary>
            internal ContextData(Components.TrackedInventory tracked, Inventory inventory)
            {
                tracked_inventory = tracked;
                this.inventory = inventory;
                has_tracked_inv = tracked;
                is_not_minion = has_tracked_inv && tracked.inventory == inventory;
            }
        }

        static DamageInfo cached_info;
        static ProcChain cached_chain;

        /// <summary>
        /// Tries, in order, the source inflictor's chain, a ProcComponent on the inflictor, and
        /// then the skill damage source for attackers without an owner master; anything else gives
        /// the empty chain. The cache is keyed on the DamageInfo reference, so repeated calls for
        /// the same object return the first answer.
        /// </summary>
        internal static ProcChain FindProcChain(DamageInfo damageInfo)
        {
            if (damageInfo == cached_info)
            {
                return cached_chain;
            }
            cached_info = damageInfo;
            if (damageInfo.source_inflictor != null)
            {
                return cached_chain = damageInfo.source_inflictor.source_chain;
            }
            if (damageInfo.inflictor && damageInfo.inflictor.TryGetComponent(out Components.ProcComponent proc_comp))
            {
                return cached_chain = proc_comp.procChain;
            }
            if (damageInfo.damageType.IsDamageSourceSkillBased &&
                !(damageInfo.attacker && damageInfo.attacker.GetComponent<CharacterBody>()?.master?.minionOwnership?.ownerMaster))
            {
                Index damageSource = damageInfo.damageType.damageSource;
                if (damageSource.isNotNone)
                {
                    return cached_chain = new ProcChain(damageSource);
                }
            }
            // unknown 
            return cached_chain = ProcChain.empty;
        }
    }
}

using ItemStatistics.Components;
using ItemStatistics.Hooks;
using RoR2;
using System;
using System.Collections.Generic;

namespace ItemStatistics
{
    public readonly struct HitContext : IDisposable
    {
        private readonly ChainContext chain_context;

        private readonly TrackedInventory attackerTrackedInventory;
        private readonly Inventory attackerInventory;

        private readonly TrackedInventory victimTrackedInventory;
        private readonly Inventory victimInventory;

        private static readonly List<HitContext> hits = new();

        public HitContext(ProcChain procChain,
            TrackedInventory attackerTrackedInventory, Inventory attackerInventory,
            TrackedInventory victimTrackedInventory, Inventory victimInventory)
        {
            chain_context = new ChainContext(procChain);

            this.attackerTrackedInventory = attackerTrackedInventory;
            this.attackerInventory = attackerInventory;

            this.victimTrackedInventory = victimTrackedInventory;
            this.victimInventory = victimInventory;

            CurrentContext.attacker = new CurrentContext.ContextData(attackerTrackedInventory, attackerInventory);
            CurrentContext.victim = new CurrentContext.ContextData(victimTrackedInventory, victimInventory);

            hits.Add(this);
        }

        public HitContext() : this(default, default, default, default, default) { }

        public void Dispose()
        {
            chain_context.Dispose();

            hits.RemoveAt(hits.Count - 1);

            HitContext fallback = hits.Count > 0 ? hits[hits.Count - 1] : default;

            CurrentContext.attacker = new CurrentContext.ContextData(fallback.attackerTrackedInventory, fallback.attackerInventory);
            CurrentContext.victim = new CurrentContext.ContextData(fallback.victimTrackedInventory, fallback.victimInventory);
        }

        static HitContext()
        {
            // that point where you're doing everything "just in case"
            Stage.onStageStartGlobal += SafetyCheck;
        }

        private static void SafetyCheck(Stage stage)
        {
            if (hits.Count != 0 || CurrentContext.attacker.has_tracked_inv)
            {
                Lanrania.log.error("HitContext has leaked hits: " + string.Join(",\n", hits));
                hits.Clear();
            }
        }

        public override string ToString() =>
            string.Join(", ", chain_context, attackerTrackedInventory, attackerInventory, victimTrackedInventory, victimInventory);
    }
}

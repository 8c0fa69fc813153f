/*
 * Sets the proc chain and the attacker and victim context for the duration of a hit, using a
 * static stack so hits can nest. The constructor writes CurrentContext and then pushes itself.
 * Dispose restores the chain, pops, and rewrites CurrentContext from the new top of the stack, or
 * from empty data when the stack is empty. Every instance must be disposed in reverse order of
 * creation.
 */
using System.Collections.Generic;

namespace ItemStatistics
{
    // Sets attacker/victim proc chains and current tracked inventories during on_hit
    public readonly struct HitContext : IDisposable
    {
        readonly ChainContext chain_context;
        readonly Components.TrackedInventory attackerTrackedInventory;
        readonly Inventory attackerInventory;
        readonly Components.TrackedInventory victimTrackedInventory;
        readonly Inventory victimInventory;


        public HitContext(
            ProcChain procChain,
            Components.TrackedInventory attackerTrackedInventory,
            Inventory attackerInventory,
            Components.TrackedInventory victimTrackedInventory,
            Inventory victimInventory)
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

        /// <summary>
        /// No Context, should only be used to reset the current context.
        /// </summary>
        public HitContext() : this(default, null, null, null, null) { }
        public void Dispose()
        {
            chain_context.Dispose();

            hits.RemoveAt(hits.Count - 1);
            var state = hits.Count > 0 ? hits[hits.Count - 1] : default(HitContext);
            CurrentContext.attacker = new CurrentContext.ContextData(state.attackerTrackedInventory, state.attackerInventory);
            CurrentContext.victim = new CurrentContext.ContextData(state.victimTrackedInventory, state.victimInventory);
        }

        /// <summary>
        /// Runs once before the type is first used and hooks the stage-start check.
        /// </summary>
        static HitContext()
        {
            // that point where you're doing everything "just in case"
            Stage.onStageStartGlobal += SafetyCheck;
        }

        /// <summary>
        /// At every stage start, any entries left on the stack, or a tracked attacker still set,
        /// are logged and the stack is cleared.
        /// </summary>
        static void SafetyCheck(Stage stage)
        {
            if (hits.Count > 0 || CurrentContext.attacker.has_tracked_inv)
            {
                log.error($"HitContext has leaked hits: {string.Join(",\n", hits)}");
                hits.Clear();
            }
        }

        static readonly List<HitContext> hits = new List<HitContext>();

        public override string ToString()
        {
            return $"{chain_context}, {attackerTrackedInventory}, {attackerInventory}, {victimTrackedInventory}, {victimInventory}";
        }
    }
}

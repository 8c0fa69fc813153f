/*
 * Credits healing and barrier to the item, skill or misc source that caused them. IL hooks store
 * an Index into the static healIndex just before a Heal, HealFraction, AddBarrier or
 * AddBarrierAuthority call. The Heal wrapper and the AddBarrier patch then read that value, credit
 * the amount to the healed body's tracked inventory, and reset healIndex to default so a later
 * untagged heal is not misattributed. The Find*AndTrack helpers are how other hook classes place
 * that store.
 */
using System;
using System.Reflection;
using MonoMod.Cil;
using UnityEngine;
using RoR2;
using Lanrania;
using ItemStatistics;
using ItemStatistics.Components;
using TMPro;
using UnityEngine.UI;
using Mono.Cecil.Cil;
using static ItemStatistics.Hooks.ILExtensions;
using MonoMod.Utils;

namespace ItemStatistics.Hooks {
    [Lanrania.Hook]
    public static class HCHeal {
        /// <summary>
        /// Misc Ignore index; a heal tagged with it is counted nowhere, neither per source nor in
        /// the totals.
        /// </summary>
        static readonly Index ignoreHealIndex = new Index(MiscIndex.Ignore);
        // this specifies who requested the heal when the heal is sent.
        public static Index healIndex;

        /// <summary>
        /// Reads healIndex before calling orig because code running inside Heal, such as the Aegis
        /// patch below, can overwrite it for a nested AddBarrier. A nonzero heal is added to
        /// totals.healed unless the index is Ignore, and also to the per-source table when an index
        /// is set: a 12-point heal tagged Regen adds 12 to both, and an untagged 12-point heal adds
        /// 12 to the totals only.
        /// </summary>
        [Lanrania.Hook(typeof(HealthComponent), nameof(HealthComponent.Heal))]
        static float GetDeltaHeal_On_HealthComponent_Heal(Func<HealthComponent, float, ProcChainMask, bool, float> orig,
            HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen) {

            var index = healIndex;
            var totalHealed = orig(self, amount, procChainMask, nonRegen);
            if (totalHealed != 0 && index != ignoreHealIndex && self.body.master.TryGetTrackedInventory(out var inventory)) {
                if (index.isNotNone) inventory.AddHealing(index, totalHealed);
                inventory.totals.healed += totalHealed;
            }
            // The reset runs even when nothing was credited, so each tag covers a single Heal
            // call.
            healIndex = default;
            return totalHealed;
        }

        /// <summary>
        /// Copies healIndex into a new local at the start of AddBarrier and clears the field at
        /// once, so the tag belongs to this call alone. Just before the barrier setter, the new
        /// value is duplicated and passed with this and the saved index to a delegate that consumes
        /// all three, leaving the setter's argument in place.
        /// </summary>
        [Lanrania.Hook(typeof(HealthComponent), nameof(HealthComponent.AddBarrier))]
        static void GetDeltaBarrier_IL_HealthComponent_AddBarrier(ILContext il) {
            var c = new ILCursor(il);
            var indexValue = c.AddNewVariable<Index>();
            // store healIndex in a variable 
            c.Emit(OpCodes.Ldsfld, typeof(HCHeal).GetField(nameof(healIndex)));
            c.Emit(OpCodes.Stloc, indexValue);
            // also, dont forget to clear healIndex
            c.Emit(OpCodes.Ldsflda, typeof(HCHeal).GetField(nameof(healIndex)));
            c.Emit(OpCodes.Initobj, typeof(Index));

            // If the setter is not found, the index is still copied and cleared but no barrier is
            // credited.
            if (!c.TryGotoNext(x => x.MatchCallOrCallvirt<HealthComponent>("set_Networkbarrier"))) {
                log.LogErrorCaller(c, "barrier gain");
                return;
            }

            c.Emit(OpCodes.Dup);
            c.Emit(OpCodes.Ldarg_0);
            c.Emit(OpCodes.Ldloc, indexValue);
            c.EmitDelegate<Action<float, HealthComponent, Index>>(func);
            void func(float newBarrier, HealthComponent self, Index index) {
                if (index.isNone || index == ignoreHealIndex) return;
                // self.barrier still holds the old value because the setter has not run yet, so
                // raising barrier from 20 to 50 credits 30. Barrier goes to the per-source table
                // only, not to the totals.
                var totalGained = newBarrier - self.barrier;
                if (totalGained != 0 && self.body.master.TryGetTrackedInventory(out var inventory)) {
                    inventory.AddHealing(index, totalGained);
                }
            }
        }

        /// <summary>
        /// Optionally moves past a load of the given static field first, then stops just before the
        /// next Heal call, where its arguments are already on the stack. The pushed index is stored
        /// straight into healIndex, leaving the stack unchanged. Only that one call is tagged, and
        /// a failed search emits nothing.
        /// </summary>
        public static void FindHealAndTrack(this ILCursor c, Type index_type, string index_name, bool find_item = false) {
            if (find_item && !c.TryGotoNext(a => a.MatchLdsfld(index_type, index_name))) {
                c.LogWarningCaller(index_name);
                return;
            }
            if (!c.TryGotoNext(x => x.MatchCallOrCallvirt<HealthComponent>("Heal"))) {
                c.LogWarningCaller(index_name);
                return;
            }
            c.EmitIndex(index_type, index_name);
            c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField("healIndex"));
        }

        /// <summary>
        /// Same pattern as FindHealAndTrack; this one and the two below differ only in the call
        /// they look for.
        /// </summary>
        public static void FindHealFractionAndTrack(this ILCursor c, Type index_type, string index_name, bool find_item = false) {
            if (find_item && !c.TryGotoNext(a => a.MatchLdsfld(index_type, index_name))) {
                c.LogWarningCaller(index_name);
                return;
            }
            if (!c.TryGotoNext(x => x.MatchCallOrCallvirt<HealthComponent>("HealFraction"))) {
                c.LogWarningCaller(index_name);
                return;
            }
            c.EmitIndex(index_type, index_name);
            c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField("healIndex"));
        }

        public static void FindBarrierAndTrack(this ILCursor c, Type index_type, string index_name, bool find_item = false) {
            if (find_item && !c.TryGotoNext(a => a.MatchLdsfld(index_type, index_name))) {
                c.LogWarningCaller(index_name);
                return;
            }
            if (!c.TryGotoNext(x => x.MatchCallOrCallvirt<HealthComponent>("AddBarrier"))) {
                c.LogWarningCaller(index_name);
                return;
            }
            c.EmitIndex(index_type, index_name);
            c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField("healIndex"));
        }

        public static void FindBarrierAuthorityAndTrack(this ILCursor c, Type index_type, string index_name, bool find_item = false) {
            if (find_item && !c.TryGotoNext(a => a.MatchLdsfld(index_type, index_name))) {
                c.LogWarningCaller(index_name);
                return;
            }
            if (!c.TryGotoNext(x => x.MatchCallOrCallvirt<HealthComponent>("AddBarrierAuthority"))) {
                c.LogWarningCaller(index_name);
                return;
            }
            c.EmitIndex(index_type, index_name);
            c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField("healIndex"));
        }

        /// <summary>
        /// Unlike the Find helpers, this places the store after the caller's pattern rather than
        /// before a known call.
        /// </summary>
        internal static void GotoAndHealTrack(ILCursor c, Type index_type, string index_name, Func<Instruction, bool> successIL) {
            if (c.TryGotoNext(MoveType.After, successIL)) {
                c.EmitIndex(index_type, index_name);
                c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField("healIndex"));
            } else {
                c.LogWarningCaller(index_name);
            }
        }

        /// <summary>
        /// Searches from the method start with find_item off, so the first Heal call in the method
        /// is tagged.
        /// </summary>
        public static void IL_FindHealAndTrack(this ILContext il, Type index_type, string index_name) {
            FindHealAndTrack(new ILCursor(il), index_type, index_name, false);
        }

        public static void IL_FindHealFractionAndTrack(this ILContext il, Type index_type, string index_name) {
            FindHealFractionAndTrack(new ILCursor(il), index_type, index_name, false);
        }

        #region specific heals
        /// <summary>
        /// Tags the first Heal call in ServerFixedUpdate as Regen.
        /// </summary>
        [Lanrania.Hook(typeof(HealthComponent), nameof(HealthComponent.ServerFixedUpdate))]
        static void TrackBodyRegen_IL_HealthComponent_ServerFixedUpdate(ILContext il) {
            var c = new ILCursor(il);
            if (!c.TryGotoNext(x => x.MatchCallOrCallvirt<HealthComponent>("Heal"))) {
                log.LogErrorCaller(c, "regen");
                return;
            }
            c.EmitIndex((short)MiscIndex.Regen, IndexType.Misc);
            c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField(nameof(healIndex)));
        }

        /// <summary>
        /// The first Heal in RecalculateStats is tagged Ignore, so the Heal wrapper neither totals
        /// nor attributes it.
        /// </summary>
        [Lanrania.Hook(typeof(CharacterBody), nameof(CharacterBody.RecalculateStats))]
        static void IgnoreMaxHpIncreaseHeal_IL_CharacterBody_RecalculateStats(ILContext il) {
            var c = new ILCursor(il);
            if (!c.TryGotoNext(x => x.MatchCallOrCallvirt<HealthComponent>("Heal"))) {
                log.LogErrorCaller(c, "max hp increase");
                return;
            }
            c.EmitIndex((short)MiscIndex.Ignore, IndexType.Misc);
            c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField(nameof(healIndex)));
        }
        #endregion

        #region items
        /// <summary>
        /// Patches Heal itself so that the AddBarrier after the barrierOnOverHeal count is tagged
        /// BarrierOnOverHeal. The Heal wrapper has already saved its own index, and the AddBarrier
        /// patch clears this one, so the heal's attribution is unaffected.
        /// </summary>
        [Lanrania.Hook(typeof(HealthComponent), nameof(HealthComponent.Heal))]
        static void Aegis_IL_HealthComponent_Heal(ILContext il) {
            var c = new ILCursor(il);
            if (c.TryGoToNextItemCounts("barrierOnOverHeal")) {
                c.FindBarrierAndTrack(RoR2Item, "BarrierOnOverHeal");
            }
        }
        #endregion
    }
}

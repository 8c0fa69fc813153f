/*
 * Attributes healing and barrier gains to their source through one shared static tag. Patched
 * callers store an Index into healIndex just before they call Heal, HealFraction, AddBarrier or
 * AddBarrierAuthority. The Heal wrapper and the AddBarrier patch read that tag when the gain
 * happens and credit the tracked inventory of the body's master. Each consumer clears the tag
 * afterwards, so a tag covers only the one call that follows it. Natural regeneration, heals from
 * a raised max HP and overheal barrier inside Heal are tagged here with fixed codes.
 */
#pragma warning disable IDE0060 // Remove unused parameter

using Lanrania;
using ItemStatistics.Components;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using System;
using System.Reflection;

namespace ItemStatistics.Hooks;
[Hook]
public static class HCHeal
{
    /// <summary>
    /// Set by a patched caller right before a heal or barrier call, and reset by whichever hook
    /// consumes it. The default value means no known source.
    /// </summary>
    public static Index healIndex;
    /// <summary>
    /// A heal carrying this tag is recorded nowhere, neither per source nor in the totals.
    /// </summary>
    static readonly Index ignoreHealIndex = new Index(MiscIndex.Ignore);

    [Hook(typeof(HealthComponent), "Heal")]
    static float GetDeltaHeal_On_HealthComponent_Heal(Func<HealthComponent, float, ProcChainMask, bool, float> orig, HealthComponent self, float amount, ProcChainMask procChainMask, bool nonRegen)
    {
        // The tag is read before orig, whose overheal barrier retags and clears it.
        Index index = healIndex;
        // A zero gain records nothing.
        float healed = orig(self, amount, procChainMask, nonRegen);
        if(healed != 0)
        {
            if (index != ignoreHealIndex)
            {
                if (Utils.TryGetTrackedInventory(self.body.master, false, out TrackedInventory inv))
                {
                    // An untagged heal still counts toward the totals but is credited to no
                    // source.
                    if (index.isNotNone) inv.AddHealing(index, healed);
                    inv.totals.add_healing(healed);
                }
            }
        }
        // Reset even when nothing was healed, so the tag never carries over to an unrelated later
        // heal.
        healIndex = default;
        return healed;
    }

    [Hook(typeof(HealthComponent), "AddBarrier")]
    static void GetDeltaBarrier_IL_HealthComponent_AddBarrier(ILContext il)
    {
        ILCursor c = new(il);
        // Copies the tag into a local at method entry and resets the field, so this call keeps the
        // tag meant for it and any heal it triggers starts untagged.
        var prev_index = c.AddNewVariable<Index>();
        c.Emit(OpCodes.Ldsfld, typeof(HCHeal).GetField(nameof(healIndex)));
        c.Emit(OpCodes.Stloc, prev_index);
        c.Emit(OpCodes.Ldsflda, typeof(HCHeal).GetField(nameof(healIndex)));
        c.Emit(OpCodes.Initobj, typeof(Index));

        if (c.TryGotoNext(a => a.MatchCallOrCallvirt<HealthComponent>("set_Networkbarrier")))
        {
            // Dup keeps the new barrier value for the setter while handing a copy to the delegate.
            c.Emit(OpCodes.Dup);
            c.Emit(OpCodes.Ldarg_0);
            c.Emit(OpCodes.Ldloc, prev_index);
            c.EmitDelegate<Action<float, HealthComponent, Index>>((newBarrier, self, index) =>
            {
                if (index.isNone || index == ignoreHealIndex)
                    return;
                // This runs before the setter, so self.barrier still holds the old value: old 20
                // and new 35 give a delta of 15. Barrier gains go only to the source, never to the
                // totals.
                float delta = newBarrier - self.barrier;
                if (delta == 0)
                    return;
                if (!Utils.TryGetTrackedInventory(self.body.master, false, out TrackedInventory inv))
                    return;
                inv.AddHealing(index, delta);
            });
        }
        else log.LogErrorCaller(c, "barrier gain");
    }

    public static void FindHealAndTrack(this ILCursor c, Type index_type, string index_name, bool find_item = false)
    {
        // With find_item false the item search is skipped. Otherwise the cursor first moves to the
        // load of that item field, so the Heal found after it is the one that gets tagged.
        if(!find_item || c.TryGotoNext(a => a.MatchLdsfld(index_type, index_name)))
            if (c.TryGotoNext(a => a.MatchCallOrCallvirt<HealthComponent>(nameof(HealthComponent.Heal))))
            {
                // The cursor sits before the call with its arguments already pushed. Pushing the
                // index and storing it is stack-neutral, so the call still sees the same
                // arguments.
                c.EmitIndex(index_type, index_name);
                c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField(nameof(healIndex)));
                return;
            }
        // Reached when either search fails, and the cursor may already have moved past the item
        // load.
        c.LogWarningCaller(index_name);
    }
    public static void FindHealFractionAndTrack(this ILCursor c, Type index_type, string index_name, bool find_item = false)
    {
        if(!find_item || c.TryGotoNext(a => a.MatchLdsfld(index_type, index_name)))
            if (c.TryGotoNext(a => a.MatchCallOrCallvirt<HealthComponent>(nameof(HealthComponent.HealFraction))))
            {
                c.EmitIndex(index_type, index_name);
                c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField(nameof(healIndex)));
                return;
            }
        c.LogWarningCaller(index_name);
    }
    public static void FindBarrierAndTrack(this ILCursor c, Type index_type, string index_name, bool find_item = false)
    {
        if(!find_item || c.TryGotoNext(a => a.MatchLdsfld(index_type, index_name)))
            if (c.TryGotoNext(a => a.MatchCallOrCallvirt<HealthComponent>(nameof(HealthComponent.AddBarrier))))
            {
                c.EmitIndex(index_type, index_name);
                c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField(nameof(healIndex)));
                return;
            }
        c.LogWarningCaller(index_name);
    }
    public static void FindBarrierAuthorityAndTrack(this ILCursor c, Type index_type, string index_name, bool find_item = false)
    {
        if(!find_item || c.TryGotoNext(a => a.MatchLdsfld(index_type, index_name)))
            if (c.TryGotoNext(a => a.MatchCallOrCallvirt<HealthComponent>(nameof(HealthComponent.AddBarrierAuthority))))
            {
                c.EmitIndex(index_type, index_name);
                c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField(nameof(healIndex)));
                return;
            }
        c.LogWarningCaller(index_name);
    }

    internal static void GotoAndHealTrack(ILCursor c, Type index_type, string index_name, Func<Instruction, bool> successIL)
    {
        // MoveType.After places the tag right after the instruction the caller matches, rather
        // than before a specific heal call.
        if (c.TryGotoNext(MoveType.After, successIL))
        {
            c.EmitIndex(index_type, index_name);
            c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField(nameof(healIndex)));
            return;
        }
        c.LogWarningCaller(index_name);
    }

    public static void IL_FindHealAndTrack(this ILContext il, Type index_type, string index_name) => (new ILCursor(il)).FindHealAndTrack(index_type, index_name);
    public static void IL_FindHealFractionAndTrack(this ILContext il, Type index_type, string index_name) => (new ILCursor(il)).FindHealFractionAndTrack(index_type, index_name);

    [Hook(typeof(HealthComponent), "ServerFixedUpdate")]
    static void TrackBodyRegen_IL_HealthComponent_ServerFixedUpdate(ILContext il)
    {
        ILCursor c = new(il);
        // Only the first Heal call in ServerFixedUpdate is tagged as body regeneration.
        if (c.TryGotoNext(a => a.MatchCallOrCallvirt<HealthComponent>(nameof(HealthComponent.Heal))))
        {
            c.EmitIndex(IndexType.BaseItemOrEquipment, (short)BaseItemCode.BodyRegen);
            c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField(nameof(healIndex)));
            return;
        }
        log.LogErrorCaller(c, "regen");
    }
    [Hook(typeof(CharacterBody), "RecalculateStats")]
    static void IgnoreMaxHpIncreaseHeal_IL_CharacterBody_RecalculateStats(ILContext il)
    {
        ILCursor c = new(il);
        // Only the first Heal call in RecalculateStats is tagged, with MaxHpIncreaseHeal.
        if (c.TryGotoNext(a => a.MatchCallOrCallvirt<HealthComponent>(nameof(HealthComponent.Heal))))
        {
            c.EmitIndex(IndexType.BaseItemOrEquipment, (short)BaseItemCode.MaxHpIncreaseHeal);
            c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField(nameof(healIndex)));
            return;
        }
        log.LogErrorCaller(c, "max hp increase");
    }

    [Hook(typeof(HealthComponent), "Heal")]
    static void Aegis_IL_HealthComponent_Heal(ILContext il)
    {
        ILCursor c = new(il);
        // Inside Heal, the AddBarrier call that follows the barrierOnOverHeal item count is tagged
        // with that item, so overheal barrier is credited to it.
        if (HCDamage.TryGoToNextItemCounts(c, "barrierOnOverHeal"))
        {
            c.FindBarrierAndTrack(ILExtensions.RoR2Item, nameof(RoR2Content.Items.BarrierOnOverHeal));
        }
    }
}

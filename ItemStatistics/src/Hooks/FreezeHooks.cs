/*
 * Records which proc source and which master caused each freeze. After the game queues a frozen
 * state through SetStateOnHurt.SetFrozen, SetFreezeParams writes the current proc chain's source
 * and the inflicting master onto that pending state, so it must run before the state machine
 * enters it. Frozen states are kept in freezeList from OnEnter until OnExit.
 */
using EntityStates;
using RoR2;
using ItemStatistics.Components;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ItemStatistics.Hooks;

[Hook]
static class FreezeHooks
{
    /// <summary>
    /// Holds every frozen state between its OnEnter and OnExit. A missing entry on exit is logged,
    /// not thrown.
    /// </summary>
    internal static readonly List<FrozenState> freezeList = [];

    public static void SetFreezeParams(SetStateOnHurt self, CharacterMaster inflictorMaster)
    {
        // Without a proc chain or a queued FrozenState nothing is written, and the freeze keeps no
        // source.
        if (CurrentContext.proc_chain.isEmpty)
        {
            Lanrania.log.warning("had no proc chain for frozenstate");
            return;
        }

        if (self.targetStateMachine.nextState is not FrozenState frozen)
        {
            Lanrania.log.warning("next state is not frozenstate");
            return;
        }

        frozen.freeze_source = CurrentContext.proc_chain.source_index;
        frozen.freeze_master = inflictorMaster;
    }

    [Hook(typeof(SetStateOnHurt), nameof(SetStateOnHurt.OnTakeDamageServer))]
    static void AddSource_IL_SetStateOnHurt_OnTakeDamageServer(ILContext il)
    {
        var c = new ILCursor(il);

        // Only the first SetFrozen call is patched. After it, the component and the damage
        // report's attacker master are passed in.
        if (c.TryGotoNext(MoveType.After, a => a.MatchCallOrCallvirt(typeof(SetStateOnHurt), nameof(SetStateOnHurt.SetFrozen))))
        {
            c.Emit(OpCodes.Ldarg_0);
            c.Emit(OpCodes.Ldarg_1);
            c.Emit<DamageReport>(OpCodes.Ldfld, nameof(DamageReport.attackerMaster));
            c.EmitDelegate(SetFreezeParams);
        }
        else
        {
            Lanrania.log.LogErrorCaller(c, "find");
        }
    }

    [Hook(typeof(FrozenState), nameof(FrozenState.OnEnter))]
    static void Add_On_FrozenState_OnEnter(Action<FrozenState> orig, FrozenState self)
    {
        orig(self);

        freezeList.Add(self);
    }

    [Hook(typeof(FrozenState), nameof(FrozenState.OnExit))]
    static void Remove_On_FrozenState_OnExit(Action<FrozenState> orig, FrozenState self)
    {
        orig(self);

        if (!freezeList.Remove(self))
        {
            Lanrania.log.warning("Failed to remove object from freezeList");
        }
    }

    [Hook(typeof(CharacterBody), nameof(CharacterBody.HandleCascadingBuffs))]
    [Hook(typeof(EntityStates.Chef.Sear), nameof(EntityStates.Chef.Sear.AddIceDebuffs))]
    static void DoChefFreeze_IL__(ILContext il)
    {
        var c = new ILCursor(il);

        if (c.TryGotoNext(MoveType.Before,
            a => a.MatchLdcR4(out _),
            a => a.MatchCallOrCallvirt<SetStateOnHurt>(nameof(SetStateOnHurt.SetFrozen))))
        {
            // Before the duration constant, the SetStateOnHurt is on top of the stack. dup keeps a
            // copy, and skipping the constant and the call leaves that copy for the delegate,
            // which relies on SetFrozen leaving nothing on the stack.
            c.Emit(OpCodes.Dup);
            c.Index += 2;
            // The master comes from the current attacker context and is null when that context has
            // no tracked inventory.
            c.EmitDelegate((SetStateOnHurt state) => SetFreezeParams(state, CurrentContext.attacker.tracked_inventory?.master));
        }
        else
        {
            Lanrania.log.LogErrorCaller(c, "Chef freeze");
        }
    }

    [Hook(typeof(EntityStates.Drone.DroneCopycat.FireLaserDisc), nameof(EntityStates.Drone.DroneCopycat.FireLaserDisc.Fire))]
    static void FreezeDrone_IL_FireLaserDisc_Fire(ILContext il)
    {
        il.IL_AddSourceToAttack<EntityStates.Drone.DroneCopycat.LaserDiscOrb>(typeof(MiscIndex), nameof(MiscIndex.FreezeCreditMinionBody));
    }
}

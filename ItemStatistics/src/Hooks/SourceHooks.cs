/*
 * Copies the source_inflictor value from an attack, orb or blast onto the damage, blast or
 * follow-up orb object it creates, so damage further down the chain is credited to the same
 * origin. Apply registers one generic IL patch for each producer type, paired with the object type
 * it constructs. Two dedicated patches cover cases that carry the source differently: the struct
 * built for each blast hit, and heal orbs, whose source index is handed to the heal through a
 * static field.
 */
#pragma warning disable IDE0060 // Remove unused parameter
using Lanrania;
using Mono.Cecil;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using MonoMod.Utils;
using RoR2;
using RoR2.Orbs;
using System;
using static EntityStates.Drone.Command.CommandBombardment;
using EntityStates.Drone.DroneCopycat;

namespace ItemStatistics.Hooks;

// patches to provide instigator information
[Hook]
static class SourceHooks
{
    /// <summary>
    /// Finds only the first construction of TNewAttack in the hooked method; later constructions of
    /// the same type in that method do not get the copied value.
    /// </summary>
    internal static void PassSource_IL_Attack_OnArrival<TNewAttack>(ILContext il)
    {
        var c = new ILCursor(il);

        if (!c.TryGotoNext(MoveType.After, a => a.MatchNewobj<TNewAttack>()))
        {
            log.LogErrorCaller(c, il.Method.Parameters[0].ParameterType.Name + " failed to find new " + typeof(TNewAttack).Name);
            return;
        }

        // Dup keeps the new object on the stack for the original code and uses the copy as the
        // target of the field store. Parameter 0 is the hooked instance, and GetElementType strips
        // any by-reference wrapper from its type before the field is looked up by name.
        c.Emit(OpCodes.Dup);
        c.Emit(OpCodes.Ldarg_0);
        c.Emit(OpCodes.Ldfld, il.Method.Parameters[0].ParameterType.GetElementType().ResolveReflection().GetField(source_inflictor));
        c.Emit(OpCodes.Stfld, typeof(TNewAttack).GetField(source_inflictor));
    }

    [Hook]
    static void Apply()
    {
        // Each registration pairs the hooked method with the type it constructs. DelayBlast hands
        // the value to the BlastAttack it detonates, and that BlastAttack then passes it on to its
        // DamageInfo.
        HookManager.Hook(typeof(BlastAttack), nameof(BlastAttack.PerformDamageServer), PassSource_IL_Attack_OnArrival<DamageInfo>);
        HookManager.Hook(typeof(DelayBlast), nameof(DelayBlast.Detonate), PassSource_IL_Attack_OnArrival<BlastAttack>);

        HookManager.Hook(typeof(BounceOrb), nameof(BounceOrb.OnArrival), PassSource_IL_Attack_OnArrival<DamageInfo>);

        HookManager.Hook(typeof(DevilOrb), nameof(DevilOrb.OnArrival), PassSource_IL_Attack_OnArrival<DamageInfo>);

        HookManager.Hook(typeof(GenericDamageOrb), nameof(GenericDamageOrb.OnArrival), PassSource_IL_Attack_OnArrival<DamageInfo>);

        HookManager.Hook(typeof(LightningStrikeOrb), nameof(LightningStrikeOrb.OnArrival), PassSource_IL_Attack_OnArrival<BlastAttack>);

        HookManager.Hook(typeof(SimpleLightningStrikeOrb), nameof(SimpleLightningStrikeOrb.OnArrival), PassSource_IL_Attack_OnArrival<BlastAttack>);

        HookManager.Hook(typeof(VoidLightningOrb), nameof(VoidLightningOrb.Strike), PassSource_IL_Attack_OnArrival<DamageInfo>);

        // Bouncing orbs are hooked twice: once for the DamageInfo of the hit, and once for the
        // next orb of the same type created on arrival, so every bounce in a chain keeps the first
        // source.
        HookManager.Hook(typeof(LightningOrb), nameof(LightningOrb.OnArrival), PassSource_IL_Attack_OnArrival<DamageInfo>);
        HookManager.Hook(typeof(LightningOrb), nameof(LightningOrb.OnArrival), PassSource_IL_Attack_OnArrival<LightningOrb>);

        HookManager.Hook(typeof(LaserDiscOrb), nameof(LaserDiscOrb.OnArrival), PassSource_IL_Attack_OnArrival<DamageInfo>);
        HookManager.Hook(typeof(LaserDiscOrb), nameof(LaserDiscOrb.OnArrival), PassSource_IL_Attack_OnArrival<LaserDiscOrb>);

        HookManager.Hook(typeof(ChainGunOrb), nameof(ChainGunOrb.OnArrival), PassSource_IL_Attack_OnArrival<DamageInfo>);
        HookManager.Hook(typeof(ChainGunOrb), nameof(ChainGunOrb.OnArrival), PassSource_IL_Attack_OnArrival<ChainGunOrb>);

        HookManager.Hook(typeof(BombardmentOrb), nameof(BombardmentOrb.OnArrival), PassSource_IL_Attack_OnArrival<DamageInfo>);
        HookManager.Hook(typeof(BombardmentOrb), nameof(BombardmentOrb.OnArrival), PassSource_IL_Attack_OnArrival<BombardmentOrb>);
        
        HookManager.Hook(typeof(VileCenserTendrilOrb), nameof(VileCenserTendrilOrb.SendTendril), PassSource_IL_Attack_OnArrival<VileCenserTendrilOrb>);
    }

    // source info is passed through BlastAttack directly, not DamageInfo
    [Hook(typeof(BlastAttack), nameof(BlastAttack.HandleHits))]
    static void PassChain_IL_BlastAttack_HandleHits(ILContext il)
    {
        var c = new ILCursor(il);
        // BlastAttackDamageInfo is a struct set up with initobj, which consumes an address rather
        // than producing an object. The address is duplicated before initobj, and the field is
        // written through that copy afterwards.
        if (!c.TryGotoNext(a => a.MatchInitobj<BlastAttack.BlastAttackDamageInfo>()))
        {
            log.LogErrorCaller(c, "BlastAttack failed to find new BlastAttackDamageInfo");
            return;
        }

        c.Emit(OpCodes.Dup);
        // Steps past initobj so the store lands on the already zeroed struct; a store placed
        // before it would be wiped by the initialization.
        c.Index += 1;
        c.Emit(OpCodes.Ldarg_0);
        c.Emit<BlastAttack>(OpCodes.Ldfld, source_inflictor);
        c.Emit<BlastAttack.BlastAttackDamageInfo>(OpCodes.Stfld, source_inflictor);
    }

    /// <summary>
    /// The same field name is looked up on both the source type and the constructed type, so every
    /// type paired in Apply needs a field with exactly this name.
    /// </summary>
    internal const string source_inflictor = "source_inflictor";

    // like damage, healing doesn't pass on source
    [Hook(typeof(HealOrb), nameof(HealOrb.OnArrival))]
    static void ApplySource_IL_HealOrb_OnArrival(ILContext il)
    {
        var c = new ILCursor(il);

        // The cursor stops before the Heal call; the emitted instructions push one value and store
        // it, leaving Heal's arguments on the stack untouched.
        if (!c.TryGotoNext(a => a.MatchCallOrCallvirt(typeof(HealthComponent), nameof(HealthComponent.Heal))))
        {
            log.LogErrorCaller(c, "failed to find Heal");
            return;
        }

        // The orb's source_index is written into the static HCHeal.healIndex right before Heal
        // runs, because Heal takes no source argument.
        c.Emit(OpCodes.Ldarg_0);
        c.Emit(OpCodes.Ldfld, typeof(HealOrb).GetField(nameof(HealOrb.source_index)));
        c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField(nameof(HCHeal.healIndex)));
    }
}
#pragma warning restore IDE0060 // Remove unused parameter

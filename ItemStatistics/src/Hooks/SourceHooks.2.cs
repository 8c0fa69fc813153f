/*
 * Copies a source_inflictor value from an attack, orb or blast onto the object it builds, so
 * damage further down a chain is credited to the same origin. Apply registers the generic
 * PassSource_IL_Attack_OnArrival patch for each producer method, with the type that method
 * constructs as its type argument. Two dedicated patches handle cases that carry the source
 * differently: the BlastAttackDamageInfo struct built for each blast hit, and heal orbs, whose
 * source index reaches Heal through the static HCHeal.healIndex.
 */
using Lanrania;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using MonoMod.Utils;
using RoR2;
using System;
using System.Reflection;
using RoR2.Orbs;

namespace ItemStatistics.Hooks
{
    [Hook]
    static class SourceHooks
    {
        /// <summary>
        /// The same field name is looked up on both the producer type and the constructed type, so
        /// every type paired in Apply needs a field with exactly this name.
        /// </summary>
        internal const string source_inflictor = nameof(source_inflictor);

        [Hook]
        static void Apply()
        {
            // PerformDamageServer is static and takes the blast info by reference, and the
            // explicit parameter list selects that overload. Each hook below passes an empty type
            // array, which selects a parameterless instance overload.
            HookManager.Hook(typeof(BlastAttack).GetMethod(nameof(BlastAttack.PerformDamageServer), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new Type[] { typeof(BlastAttack.BlastAttackDamageInfo).MakeByRefType() }, null), PassSource_IL_Attack_OnArrival<DamageInfo>);
            // DelayBlast hands the value to the BlastAttack it detonates, and that blast then
            // passes it on through HandleHits.
            HookManager.Hook(typeof(DelayBlast).GetMethod(nameof(DelayBlast.Detonate), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null), PassSource_IL_Attack_OnArrival<BlastAttack>);
            HookManager.Hook(typeof(BounceOrb).GetMethod(nameof(BounceOrb.OnArrival), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null), PassSource_IL_Attack_OnArrival<DamageInfo>);
            HookManager.Hook(typeof(DevilOrb).GetMethod(nameof(DevilOrb.OnArrival), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null), PassSource_IL_Attack_OnArrival<DamageInfo>);
            HookManager.Hook(typeof(GenericDamageOrb).GetMethod(nameof(GenericDamageOrb.OnArrival), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null), PassSource_IL_Attack_OnArrival<DamageInfo>);
            HookManager.Hook(typeof(LightningStrikeOrb).GetMethod(nameof(LightningStrikeOrb.OnArrival), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null), PassSource_IL_Attack_OnArrival<BlastAttack>);
            HookManager.Hook(typeof(SimpleLightningStrikeOrb).GetMethod(nameof(SimpleLightningStrikeOrb.OnArrival), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null), PassSource_IL_Attack_OnArrival<BlastAttack>);
            HookManager.Hook(typeof(VoidLightningOrb).GetMethod(nameof(VoidLightningOrb.Strike), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null), PassSource_IL_Attack_OnArrival<DamageInfo>);
            // Bouncing orbs are hooked twice: once for the hit's DamageInfo and once for the next
            // orb of the same type, so each bounce in a chain keeps the first source.
            HookManager.Hook(typeof(LightningOrb).GetMethod(nameof(LightningOrb.OnArrival), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null), PassSource_IL_Attack_OnArrival<DamageInfo>);
            HookManager.Hook(typeof(LightningOrb).GetMethod(nameof(LightningOrb.OnArrival), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null), PassSource_IL_Attack_OnArrival<LightningOrb>);
            HookManager.Hook(typeof(EntityStates.Drone.DroneCopycat.LaserDiscOrb).GetMethod(nameof(EntityStates.Drone.DroneCopycat.LaserDiscOrb.OnArrival), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null), PassSource_IL_Attack_OnArrival<DamageInfo>);
            HookManager.Hook(typeof(EntityStates.Drone.DroneCopycat.LaserDiscOrb).GetMethod(nameof(EntityStates.Drone.DroneCopycat.LaserDiscOrb.OnArrival), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null), PassSource_IL_Attack_OnArrival<EntityStates.Drone.DroneCopycat.LaserDiscOrb>);
            HookManager.Hook(typeof(ChainGunOrb).GetMethod(nameof(ChainGunOrb.OnArrival), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null), PassSource_IL_Attack_OnArrival<DamageInfo>);
            HookManager.Hook(typeof(ChainGunOrb).GetMethod(nameof(ChainGunOrb.OnArrival), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null), PassSource_IL_Attack_OnArrival<ChainGunOrb>);
            HookManager.Hook(typeof(EntityStates.Drone.Command.CommandBombardment.BombardmentOrb).GetMethod(nameof(EntityStates.Drone.Command.CommandBombardment.BombardmentOrb.OnArrival), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null), PassSource_IL_Attack_OnArrival<DamageInfo>);
            HookManager.Hook(typeof(EntityStates.Drone.Command.CommandBombardment.BombardmentOrb).GetMethod(nameof(EntityStates.Drone.Command.CommandBombardment.BombardmentOrb.OnArrival), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new Type[0], null), PassSource_IL_Attack_OnArrival<EntityStates.Drone.Command.CommandBombardment.BombardmentOrb>);
        }

        [Hook(typeof(BlastAttack), nameof(BlastAttack.HandleHits))]
        static void PassChain_IL_BlastAttack_HandleHits(ILContext il)
        {
            var c = new ILCursor(il);

            // initobj consumes an address instead of producing an object, so the address is
            // duplicated before it and the field is written through that copy afterwards.
            if (c.TryGotoNext(a => a.MatchInitobj<BlastAttack.BlastAttackDamageInfo>()))
            {
                c.Emit(OpCodes.Dup);
                // This steps past initobj, because a store placed before it would be wiped when
                // the struct is zeroed.
                c.Index++;

                c.Emit(OpCodes.Ldarg_0);
                c.Emit<BlastAttack>(OpCodes.Ldfld, source_inflictor);
                c.Emit<BlastAttack.BlastAttackDamageInfo>(OpCodes.Stfld, source_inflictor);
            }
            else
            {
                log.LogErrorCaller(c, $"{nameof(BlastAttack)} failed to find new {nameof(BlastAttack.BlastAttackDamageInfo)}");
            }
        }

        [Hook(typeof(HealOrb), nameof(HealOrb.OnArrival))]
        static void ApplySource_IL_HealOrb_OnArrival(ILContext il)
        {
            var c = new ILCursor(il);

            // The cursor stops before Heal, and the inserted code pushes and stores one value, so
            // Heal's arguments on the stack are untouched.
            if (c.TryGotoNext(a => a.MatchCallOrCallvirt<HealthComponent>(nameof(HealthComponent.Heal))))
            {
                c.Emit(OpCodes.Ldarg_0);
                // Heal takes no source argument, so the orb's source_index is written into the
                // static field just before the call.
                c.Emit(OpCodes.Ldfld, typeof(HealOrb).GetField("source_index"));
                c.Emit(OpCodes.Stsfld, typeof(HCHeal).GetField(nameof(HCHeal.healIndex)));
            }
            else
            {
                log.LogErrorCaller(c, $"failed to find {nameof(HealthComponent.Heal)}");
            }
        }

        /// <summary>
        /// Only the first construction of TNewAttack in the hooked method is patched; later
        /// constructions of that type keep their default field.
        /// </summary>
        internal static void PassSource_IL_Attack_OnArrival<TNewAttack>(ILContext il)
        {
            var c = new ILCursor(il);

            if (c.TryGotoNext(MoveType.After, a => a.MatchNewobj<TNewAttack>()))
            {
                // Dup keeps the new object on the stack for the original code and uses the copy as
                // the target of the store.
                c.Emit(OpCodes.Dup);
                c.Emit(OpCodes.Ldarg_0);
                // GetElementType strips any by-reference wrapper from argument 0's type, such as
                // PerformDamageServer's ref struct, before the field is found by name.
                c.Emit(OpCodes.Ldfld, il.Method.Parameters[0].ParameterType.GetElementType().ResolveReflection().GetField(source_inflictor));
                c.Emit(OpCodes.Stfld, typeof(TNewAttack).GetField(source_inflictor));
            }
            else
            {
                log.LogErrorCaller(c, $"{il.Method.Parameters[0].ParameterType.Name} failed to find new {typeof(TNewAttack).Name}");
            }
        }
    }
}

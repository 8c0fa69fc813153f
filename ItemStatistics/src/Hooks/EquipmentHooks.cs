/*
 * Patches equipment routines so that each effect is credited to the equipment behind it. IL hooks
 * either swap a loaded projectile prefab for a prefab held by ItemStatisticsPlugin, or hand heal
 * and attack tracking to shared helpers that are keyed by an equipment name. On hooks call the
 * original first and then record successes, attempts or gold on the owner's tracked inventory.
 * Helfire instead wraps its update in a proc chain context, so damage dealt inside that update is
 * attributed to it. Elite attacks keep their vanilla prefab only when the body's current equipment
 * is that elite's affix.
 */
using ItemStatistics.Components;
using RoR2;
using RoR2.Orbs;
using RoR2.Items;
using HG;
using System;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using UnityEngine;
using System.Linq;

namespace ItemStatistics.Hooks;

[Hook]
static class EquipmentHooks
{
    [Hook(typeof(EquipmentSlot), nameof(EquipmentSlot.FireMissile))]
    static void MissileLauncher_IL_EquipmentSlot_FireMissile(ILContext il)
    {
        var c = new ILCursor(il);

        // Matches the missile prefab string followed by its load call, and leaves the cursor after
        // the call, where the loaded prefab sits on the stack.
        if (c.TryGotoNext(MoveType.After, [
            a => a.MatchLdstr("Prefabs/Projectiles/MissileProjectile"),
            a => a.MatchCall(typeof(LegacyResourcesAPI).FullName, nameof(LegacyResourcesAPI.Load))
        ]))
        {
            // pop loaded prefab
            c.Emit(OpCodes.Pop);

            // additem contribution token
            c.Emit<ItemStatisticsPlugin>(OpCodes.Ldsfld, nameof(ItemStatisticsPlugin.missileLauncher));

            // next is the ldsfld just emitted. The branch added before the ldstr jumps straight to
            // it, so the load and pop never run and the missileLauncher prefab is what the rest of
            // the method fires.
            var next = c.Prev;

            // With no move type, TryGotoPrev stops before the ldstr, which is where the branch
            // must go. If no ldstr is found, the pop and ldsfld are still in place, so the load
            // runs but its result is still replaced, and the error below is logged.
            if (c.TryGotoPrev(a => a.MatchLdstr(out _)))
            {
                c.Emit(OpCodes.Br, next);
                return;
            }
        }

        log.error($"Failed IL hook Missile Launcher\n{c}");
    }

    [Hook(typeof(EquipmentSlot), nameof(EquipmentSlot.FireFruit))]
    static void ForeignFruit_IL_EquipmentSlot_FireFruit(ILContext il)
    {
        // The shared heal helper finds and credits the heal amount, tagged with
        // ILExtensions.RoR2Equip and the Fruit name.
        HCHeal.IL_FindHealFractionAndTrack(il, ILExtensions.RoR2Equip, nameof(RoR2Content.Equipment.Fruit));
    }

    [Hook(typeof(EquipmentSlot), nameof(EquipmentSlot.FireLightning))]
    static void RoyalCapacitor_IL_EquipmentSlot_FireLightning(ILContext il)
    {
        il.IL_AddSourceToAttack<LightningStrikeOrb>(ILExtensions.RoR2Equip, nameof(RoR2Content.Equipment.Lightning));
    }

    /// <summary>
    /// The initial passive-healing fire and every heal from the follower controller run the same
    /// rewrite, so all of them credit PassiveHealing.
    /// </summary>
    [Hook(typeof(EquipmentSlot), nameof(EquipmentSlot.FirePassiveHealing))]
    [Hook(typeof(HealingFollowerController), nameof(HealingFollowerController.DoHeal))]
    static void Woodsprite_IL(ILContext il)
    {
        HCHeal.IL_FindHealFractionAndTrack(il, ILExtensions.RoR2Equip, nameof(RoR2Content.Equipment.PassiveHealing));
    }

    [Hook(typeof(VendingMachineOrb), nameof(VendingMachineOrb.OnArrival))]
    static void RemoteCaffeinator_IL_VendingMachineOrb_OnArrival(ILContext il)
    {
        HCHeal.IL_FindHealFractionAndTrack(il, ILExtensions.DLC1Equip, nameof(DLC1Content.Equipment.VendingMachine));
    }

    [Hook(typeof(EquipmentSlot), nameof(EquipmentSlot.FireRecycle))]
    static bool Recycler_On_EquipmentSlot_FireRecycle(Func<EquipmentSlot, bool> orig, EquipmentSlot self)
    {
        // The original runs first and its result is returned unchanged, so only a recycle that the
        // game reports as done is counted as a success.
        var returnedTrue = orig(self);

        if (returnedTrue && self.characterBody.master.TryGetTrackedInventory(true, out var inventory))
        {
            inventory.AddSuccess((Index)RoR2Content.Equipment.Recycle);
        }

        return returnedTrue;
    }

    [Hook(typeof(EntityStates.GummyClone.GummyCloneSpawnState), nameof(EntityStates.GummyClone.GummyCloneSpawnState.OnEnter))]
    static void GooboJr_On_GummyCloneSpawnState_OnEnter(Action<EntityStates.GummyClone.GummyCloneSpawnState> orig, EntityStates.GummyClone.GummyCloneSpawnState self)
    {
        orig(self);

        // Clones that already carry a ProcComponent are left as they are. Otherwise a
        // MinionComponent tags the clone's object with the GummyClone index.
        if (!self.GetComponent<ProcComponent>())
        {
            self.gameObject.AddComponent<MinionComponent>().index = (Index)DLC1Content.Equipment.GummyClone;
        }
    }

    [Hook(typeof(MultiShopCardUtils), nameof(MultiShopCardUtils.OnPurchase))]
    static void ExecutiveCard_IL_MultiShopCardUtils_OnPurchase(ILContext il)
    {
        var c = new ILCursor(il);

        // First throws if the method has no CharacterMaster local, which fails the whole hook. The
        // first such local is the one passed to the delegate.
        var master_var = il.Body.Variables.First(a => a.VariableType.Name == nameof(CharacterMaster));

        if (c.TryGotoNext(a => a.MatchStfld<GoldOrb>(nameof(GoldOrb.goldAmount))))
        {
            // Before the stfld, the stack holds the orb and the gold value. dup copies the value,
            // so the delegate consumes the copy plus the master and leaves orb and value for the
            // original store. For example, an orb set to 25 gold credits 25 to MultiShopCard.
            c.Emit(OpCodes.Dup);
            c.Emit(OpCodes.Ldloc, master_var);

            c.EmitDelegate((uint incomingGold, CharacterMaster master) =>
            {
                if (master.TryGetTrackedInventory(false, out var inventory))
                {
                    inventory.AddGold((Index)DLC1Content.Equipment.MultiShopCard, incomingGold);
                }
            });
        }
        else
        {
            log.error($"IL error for Executive Card\n{c}");
        }
    }

    [Hook(typeof(HelfireController), nameof(HelfireController.ServerFixedUpdate))]
    static void Helfire_On_HelfireController_ServerFixedUpdate(Action<HelfireController> orig, HelfireController self)
    {
        // The context is disposed when this method returns, even on an exception, so only damage
        // dealt during this one server update carries the BurnNearby chain.
        using var _ = new ChainContext(new ProcChain((Index)RoR2Content.Equipment.BurnNearby));

        orig(self);
    }

    [Hook(typeof(EquipmentSlot), nameof(EquipmentSlot.FireParry))]
    static bool DeusExMachina_On_EquipmentSlot_FireParry(Func<EquipmentSlot, bool> orig, EquipmentSlot self)
    {
        // A successful activation counts as an attempt here, while ProcParry below counts a
        // success, so the two together give a hit ratio.
        var returnedTrue = orig(self);

        if (returnedTrue && self.characterBody.master.TryGetTrackedInventory(true, out var inventory))
        {
            inventory.AddAttempt((Index)DLC3Content.Equipment.Parry);
        }

        return returnedTrue;
    }

    [Hook(typeof(HealthComponent), nameof(HealthComponent.ProcParry))]
    static void DeusExMachina_On_HealthComponent_ProcParry(Action<HealthComponent, DamageInfo> orig, HealthComponent self, DamageInfo info)
    {
        orig(self, info);

        // This runs after every parry the health component processes, with no check of which
        // equipment is held.
        if (self.body.master.TryGetTrackedInventory(true, out var inventory))
        {
            inventory.AddSuccess((Index)DLC3Content.Equipment.Parry);
        }
    }

    [Hook(typeof(CharacterBody), nameof(CharacterBody.UpdateFireTrail))]
    static void FireTrail_IL_CharacterBody_UpdateFireTrail(ILContext il)
    {
        var c = new ILCursor(il);

        if (c.TryGotoNext(MoveType.After,
                          a => a.MatchLdstr("Prefabs/FireTrail"),
                          a => a.MatchCallOrCallvirt(typeof(LegacyResourcesAPI), nameof(LegacyResourcesAPI.Load))))
        {
            // next is the instruction right after the load. Moving back two places the cursor
            // before the ldstr, so the check runs before any load.
            var next = c.Next;
            c.Index -= 2;

            c.Emit(OpCodes.Ldarg_0);
            c.Emit<CharacterBody>(OpCodes.Call, $"get_{nameof(CharacterBody.inventory)}");
            // Returns true when the body has no inventory or is holding the AffixRed equipment,
            // and both cases keep the vanilla trail.
            c.EmitDelegate((Inventory inventory) => !inventory || inventory.currentEquipmentIndex == RoR2Content.Equipment.AffixRed.equipmentIndex);
            // c.Next is still the ldstr, so a true result branches into the untouched load. A
            // false result pushes hhFireTrail and jumps past the load to next. For example, a body
            // with AffixRed as its current equipment gets the original prefab.
            c.Emit(OpCodes.Brtrue, c.Next);
            c.Emit<ItemStatisticsPlugin>(OpCodes.Ldsfld, nameof(ItemStatisticsPlugin.hhFireTrail));
            c.Emit(OpCodes.Br, next);
        }
        else
        {
            log.LogErrorCaller(c, "FireTrail prefab");
        }
    }

    [Hook(typeof(AffixAurelioniteBehavior), nameof(AffixAurelioniteBehavior.FireAurelioniteAttack))]
    static void GoldEliteAttack_IL_AffixAurelioniteBehavior_FireAurelioniteAttack(ILContext il)
    {
        var c = new ILCursor(il);

        // After the static prefab field is pushed, argument 2 is loaded and GetOuterPrefab
        // consumes both, leaving the chosen prefab for the original code.
        if (c.TryGotoNext(MoveType.After, a => a.MatchLdsfld<AffixAurelioniteBehavior>(nameof(AffixAurelioniteBehavior.staticAffixAurelioniteProjectilePrefabOuter))))
        {
            c.Emit(OpCodes.Ldarg_2);
            c.EmitDelegate(GetOuterPrefab);
        }
        else
        {
            log.LogErrorCaller(c, "outer");
        }

        // The search continues from where the outer match left the cursor, or from the start if
        // that match failed.
        if (c.TryGotoNext(MoveType.After, a => a.MatchLdsfld<AffixAurelioniteBehavior>(nameof(AffixAurelioniteBehavior.staticAffixAurelioniteProjectilePrefabInner))))
        {
            c.Emit(OpCodes.Ldarg_2);
            c.EmitDelegate(GetInnerPrefab);
        }
        else
        {
            log.LogErrorCaller(c, "inner");
        }
    }

    /// <summary>
    /// Keeps the original prefab when the attacking body has no inventory or holds the Aurelionite
    /// elite equipment, and returns hhGoldOuter for any other equipment.
    /// </summary>
    internal static GameObject GetOuterPrefab(GameObject prefab, CharacterBody attackBody) => !attackBody.inventory || attackBody.inventory.currentEquipmentIndex == DLC2Content.Equipment.EliteAurelioniteEquipment.equipmentIndex ? prefab : ItemStatisticsPlugin.hhGoldOuter;

    internal static GameObject GetInnerPrefab(GameObject prefab, CharacterBody attackBody) => !attackBody.inventory || attackBody.inventory.currentEquipmentIndex == DLC2Content.Equipment.EliteAurelioniteEquipment.equipmentIndex ? prefab : ItemStatisticsPlugin.hhGoldInner;

    [Hook(typeof(AffixBeadAttachment), nameof(AffixBeadAttachment.FireProjectile))]
    static void BeadEliteAttack_IL_AffixBeadAttachment_FireProjectile(ILContext il)
    {
        var c = new ILCursor(il);

        // The loaded projectilePrefab and the attachment itself feed the delegate, which keeps the
        // prefab only when the attached body lacks an inventory or holds the bead elite equipment.
        if (c.TryGotoNext(MoveType.After, a => a.MatchLdfld<AffixBeadAttachment>(nameof(AffixBeadAttachment.projectilePrefab))))
        {
            c.Emit(OpCodes.Ldarg_0);

            c.EmitDelegate((GameObject prefab, AffixBeadAttachment self) =>
            {
                return !self.networkedBodyAttachment.attachedBody.inventory || self.networkedBodyAttachment.attachedBody.inventory.currentEquipmentIndex == DLC2Content.Equipment.EliteBeadEquipment.equipmentIndex ? prefab : ItemStatisticsPlugin.hhBead;
            });
        }
        else
        {
            log.LogErrorCaller(c, "proj");
        }
    }
}

/*
 * Patches game methods so that damage, heal orbs and attacks created by survivor skills carry a
 * source inflictor or source index naming a skill slot. Methods taking ILContext rewrite the
 * target's IL, mostly by finding the constructor call for the attack or orb and stamping a field
 * on the new object while it is still on the stack. The two methods taking orig run the original
 * first and then overwrite the finished attack's source. Many hooks pass only a type and slot to
 * shared helpers. When a pattern is not found, the hook logs an error and leaves the target
 * unchanged.
 */
using System;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using UnityEngine;
using Lanrania;
using ItemStatistics.Components;
using RoR2.CharacterAI;
using UnityEngine.Networking;
using OpCodes = Mono.Cecil.Cil.OpCodes;

namespace ItemStatistics.Hooks
{
    [Hook]
    public static class SurvivorHooks
    {
        // crocodisease special
        [Hook(typeof(RoR2.Projectile.ProjectileProximityBeamController), nameof(RoR2.Projectile.ProjectileProximityBeamController.UpdateServer))]
        static void MakeInflictorDisease_IL_ProjectileProximityBeamController_UpdateServer(ILContext il)
        {
            // Emitting starts just after the LightningOrb constructor, where the new orb is the
            // top stack value.
            var c = new ILCursor(il);
            if (!c.TryGotoNext
                (
                     MoveType.After,
                     i => i.MatchNewobj<RoR2.Orbs.LightningOrb>()
                ))
            {
                // Returning here emits nothing, so the method runs exactly as before.
                log.LogErrorCaller(c, "epidemic");
                return;
            }
            // Loads this controller's projectile catalog index and compares it with the index
            // stored on the plugin, so only one projectile type is singled out for the source
            // stamp.
            c.Emit(OpCodes.Ldarg_0);
            c.Emit<RoR2.Projectile.ProjectileProximityBeamController>(OpCodes.Ldfld, nameof(RoR2.Projectile.ProjectileProximityBeamController.projectileController));
            c.Emit<RoR2.Projectile.ProjectileController>(OpCodes.Ldfld, nameof(RoR2.Projectile.ProjectileController.catalogIndex));
            c.Emit<ItemStatisticsPlugin>(OpCodes.Ldsfld, nameof(ItemStatisticsPlugin.crocoDiseaseProjectileIndex));
            c.Emit(OpCodes.Ceq);
            c.Emit(OpCodes.Brfalse, c.MarkLabelBefore());
            {
                // Dup keeps a copy of the orb, because the stfld below consumes one reference and
                // the original code still needs the orb.
                c.Emit(OpCodes.Dup);
                c.EmitSourceInflictor(SkillSlot.Special);
                c.Emit<RoR2.Orbs.LightningOrb>(OpCodes.Stfld, nameof(RoR2.Orbs.LightningOrb.source_inflictor));
            }
        }
        
        [Hook(typeof(EntityStates.Toolbot.FireGrenadeLauncher), nameof(EntityStates.Toolbot.FireGrenadeLauncher.ModifyProjectileInfo))]
        static void Toolbot_PrimaryWrapper_Combo(ILContext il)
        {
            var c = new ILCursor(il);
            // With MoveType.After, the GenericSecondary combo is on the stack here. The delegate
            // takes it along with this state (ldarg_0) and returns the combo the original code
            // then uses. In effect, the delegate can swap the combo without changing any other
            // instruction.
            if (c.TryGotoNext(MoveType.After, i => i.MatchLdsfld<DamageTypeCombo>(nameof(DamageTypeCombo.GenericSecondary))))
            {
                c.MoveAfterLabels();
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Func<DamageTypeCombo, EntityStates.BaseState, DamageTypeCombo>>(Components.ToolbotStance.ModifyDamageCombo);
            }
            else log.LogErrorCaller(c, il.Method.DeclaringType);
        }
        
        [Hook(typeof(EntityStates.Toolbot.BaseNailgunState), nameof(EntityStates.Toolbot.BaseNailgunState.FireBullet))]
        static void Toolbot_PrimaryWrapper_Bullet(ILContext il)
        {
            var c = new ILCursor(il);
            // Dup plus ldarg_0 pass the new BulletAttack and this nailgun state to the delegate.
            // It returns nothing, so the original copy stays on the stack for the code that
            // follows.
            if (c.TryGotoNext(MoveType.After, i => i.MatchNewobj<BulletAttack>()))
            {
                c.Emit(OpCodes.Dup);
                c.Emit(OpCodes.Ldarg_0);
                c.EmitDelegate<Action<BulletAttack, EntityStates.BaseState>>(ModifyToolBulletAttack);
                return;
            }

            log.LogErrorCaller(c, il.Method.DeclaringType);
        }
        
        [Hook(typeof(EntityStates.Toolbot.FireSpear), nameof(EntityStates.Toolbot.FireSpear.ModifyBullet))]
        static void Toolbot_PrimaryWrapper_FireSpear_ModifyBullet(Action<EntityStates.Toolbot.FireSpear, BulletAttack> orig, EntityStates.Toolbot.FireSpear self, BulletAttack attack)
        {
            // Calling orig first means any source set inside ModifyBullet is overwritten by the
            // assignment below.
            orig(self, attack);
            ModifyToolBulletAttack(attack, self);
        }
        
        [Hook(typeof(EntityStates.Toolbot.FireBuzzsaw), nameof(EntityStates.Toolbot.FireBuzzsaw.OnEnter))]
        static void Toolbot_PrimaryWrapper_FireBuzzsaw_OnEnter(Action<EntityStates.Toolbot.FireBuzzsaw> orig, EntityStates.Toolbot.FireBuzzsaw self)
        {
            orig(self);
            // self.attack is read only after orig has run OnEnter. The attack is credited to the
            // Special slot only when the state reports a damage source other than NoneSpecified;
            // otherwise it is left as the original set it.
            if (self.GetDamageSource() != DamageSource.NoneSpecified)
                self.attack.source_inflictor = new SourceInflictor((Index)SkillSlot.Special);
        }

        /// <summary>
        /// This helper is shared by the nailgun IL hook and the FireSpear hook. Whatever the state
        /// reports, a specified damage source always maps to the Special slot, not to the state's
        /// own slot.
        /// </summary>
        static void ModifyToolBulletAttack(BulletAttack attack, EntityStates.BaseState toolstate)
        {
            if (toolstate.GetDamageSource() != DamageSource.NoneSpecified)
                attack.source_inflictor = new SourceInflictor((Index)SkillSlot.Special);
        }

        // heal orb stats with proc chain
        [Hook(typeof(RoR2.Projectile.ProjectileHealOwnerOnDamageInflicted), nameof(RoR2.Projectile.ProjectileHealOwnerOnDamageInflicted.OnDamageInflictedServer))]
        [Hook(typeof(RoR2.Projectile.UnseenHandHealingProjectile), nameof(RoR2.Projectile.UnseenHandHealingProjectile.OnDamageInflictedServer))]
        static void HealOrb_IL_ProjectileHealOwnerOnDamageInflicted_OnDamageInflictedServer(ILContext il)
        {
            var c = new ILCursor(il);
            // The same HealOrb rewrite is applied to both projectile types named on this method.
            if (c.TryGotoNext(MoveType.After, i => i.MatchNewobj<RoR2.Orbs.HealOrb>()))
            {
                c.Emit(OpCodes.Dup);
                c.Emit(OpCodes.Ldarg_0);
                // Returns the index of the ProcComponent on the projectile's GameObject. When
                // there is none, it returns Index.none, so the orb is then stored with an empty
                // source rather than skipped.
                c.EmitDelegate<Func<RoR2.Projectile.ProjectileHealOwnerOnDamageInflicted, Index>>(self =>
                {
                    if (self.TryGetComponent<ProcComponent>(out var procComponent))
                        return procComponent.index;
                    return Index.none;
                });
                // The field is looked up by its string name when the patch is built, then written
                // on the duplicated orb reference.
                c.Emit(OpCodes.Stfld, typeof(RoR2.Orbs.HealOrb).GetField("source_index"));
            }
            
            else log.LogErrorCaller(c, "failed find HealOrb");
        }

        [Hook(typeof(EntityStates.Treebot.Weapon.FirePlantSonicBoom), nameof(EntityStates.Treebot.Weapon.FirePlantSonicBoom.AddDebuff))]
        static void BrambleVolleyHeal_IL_FirePlantSonicBoom_AddDebuff(ILContext il)
        {
            var c = new ILCursor(il);
            if (c.TryGotoNext(MoveType.After, i => i.MatchNewobj<RoR2.Orbs.HealOrb>()))
            {
                c.Emit(OpCodes.Dup);
                // The heal orb from this sonic boom debuff is credited to the Utility slot.
                c.EmitIndex(SkillSlot.Utility);
                c.Emit(OpCodes.Stfld, typeof(RoR2.Orbs.HealOrb).GetField("source_index"));
            }
            
            else log.LogErrorCaller(c, "failed find HealOrb");
        }

        [Hook(typeof(EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile), nameof(EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile.HealPulse))]
        static void FlowerHeal_IL_TreebotFlower2Projectile_HealPulse(ILContext il)
        {
            var c = new ILCursor(il);
            if (c.TryGotoNext(MoveType.After, i => i.MatchNewobj<RoR2.Orbs.HealOrb>()))
            {
                c.Emit(OpCodes.Dup);
                // Unlike the debuff heal above, flower pulse heals are credited to the Special
                // slot.
                c.EmitIndex(SkillSlot.Special);
                c.Emit(OpCodes.Stfld, typeof(RoR2.Orbs.HealOrb).GetField("source_index"));
            }
            
            else log.LogErrorCaller(c, "failed find HealOrb");
        }

        [Hook(typeof(RoR2.HealingPulse), nameof(RoR2.HealingPulse.HealTarget))]
        static void Meditate_IL_HealingPulse_HealTarget(ILContext il)
        {
            // Heal tracking is handed to HCHeal with the Special slot. Unlike the command drone
            // hooks below, the slot type is passed as ILExtensions.TypeSkill, not
            // typeof(SkillSlot).
            HCHeal.IL_FindHealAndTrack(il, ILExtensions.TypeSkill, nameof(SkillSlot.Special));
        }

        [Hook(typeof(EntityStates.VoidSurvivor.Weapon.FireCorruptHandBeam), nameof(EntityStates.VoidSurvivor.Weapon.FireCorruptHandBeam.FireBullet))]
        static void CreditSpecial(ILContext il)
        {
            // Hands the work to IL_AddSourceToAttack with BulletAttack as the type argument and
            // the Special slot. The hooks below repeat this pattern with other attack, info and
            // orb types and other slots.
            il.IL_AddSourceToAttack<BulletAttack>(SkillSlot.Special);
        }

        [Hook(typeof(EntityStates.Chef.OilSpillBase), nameof(EntityStates.Chef.OilSpillBase.DetonateAuthority))]
        static void GiveProperSource_IL_OilSpillBase_DetonateAuthority(ILContext il)
        {
            il.IL_AddSourceToAttack<BlastAttack>(SkillSlot.Utility);
        }

        [Hook(typeof(RoR2.DrifterBagController), nameof(RoR2.DrifterBagController.CmdDamageBaggedObject))]
        static void CreditUtility_IL_DrifterBagController_CmdDamageBaggedObject(ILContext il)
        {
            il.IL_AddSourceToAttack<DamageInfo>(SkillSlot.Utility);
        }

        [Hook(typeof(EntityStates.Drone.Command.CommandBombardment), nameof(EntityStates.Drone.Command.CommandBombardment.Fire))]
        static void CreditSecondary_IL_CommandBombardment_Fire(ILContext il)
        {
            // The type argument here is the nested BombardmentOrb type, credited to the Secondary
            // slot.
            il.IL_AddSourceToAttack<EntityStates.Drone.Command.CommandBombardment.BombardmentOrb>(SkillSlot.Secondary);
        }

        [Hook(typeof(EntityStates.Drone.Command.CommandHealNovaPulse), nameof(EntityStates.Drone.Command.CommandHealNovaPulse.FixedUpdate))]
        static void CreditSecondary_IL_CommandHealNovaPulse_FixedUpdate(ILContext il)
        {
            // This uses the heal-fraction variant of the HCHeal helper, where the shot-orb hook
            // below uses the plain heal variant.
            HCHeal.IL_FindHealFractionAndTrack(il, typeof(SkillSlot), nameof(SkillSlot.Secondary));
        }

        [Hook(typeof(EntityStates.Drone.Command.CommandHealShot.HealShotOrb), nameof(EntityStates.Drone.Command.CommandHealShot.HealShotOrb.OnArrival))]
        static void CreditSecondary_IL_HealShotOrb_OnArrival(ILContext il)
        {
            HCHeal.IL_FindHealAndTrack(il, typeof(SkillSlot), nameof(SkillSlot.Secondary));
        }

        /// <summary>
        /// The target method is named by string rather than nameof, so a rename in the game shows
        /// up when the hook is applied, not at compile time.
        /// </summary>
        [Hook(typeof(RoR2.NanoBugDebuffController), "FireOrb")]
        static void CreditSpecial_IL_NanoBugDebuffController_FireOrb(ILContext il)
        {
            il.IL_AddSourceToAttack<RoR2.NanoBugDebuffController.NanoBugOrb>(SkillSlot.Special);
        }

        [Hook(typeof(EntityStates.Enforcer.ShieldSlamImpact), nameof(EntityStates.Enforcer.ShieldSlamImpact.OnEnter))]
        static void CreditSpecial_IL_ShieldSlamImpact_OnEnter(ILContext il)
        {
            il.IL_AddSourceToAttack<BlastAttack>(SkillSlot.Special);
        }

        [Hook(typeof(RoR2.AcolyteExtractedSoulController), nameof(RoR2.AcolyteExtractedSoulController.OnIncomingDamageServer))]
        static void CreditSecondary_IL_AcolyteExtractedSoulController_OnIncomingDamageServer(ILContext il)
        {
            il.IL_AddSourceToAttack<RoR2.AcolyteExtractedSoulController.DamageOrb>(SkillSlot.Secondary);
        }

        /// <summary>
        /// The same patch is applied to all three Fire methods, so each gets its BlastAttack
        /// credited to Special.
        /// </summary>
        [Hook(typeof(EntityStates.LilReaper.Weapon.SoulStorm), nameof(EntityStates.LilReaper.Weapon.SoulStorm.Fire))]
        [Hook(typeof(EntityStates.LilReaper.Weapon.ReactivateSoulStorm), nameof(EntityStates.LilReaper.Weapon.ReactivateSoulStorm.Fire))]
        [Hook(typeof(EntityStates.LilReaper.SoulStormDashArrival), nameof(EntityStates.LilReaper.SoulStormDashArrival.Fire))]
        static void CreditSpecial_IL_SoulStorm_Fire(ILContext il)
        {
            il.IL_AddSourceToAttack<BlastAttack>(SkillSlot.Special);
        }

        [Hook(typeof(RoR2.ReaperTetherController.ImpactState), nameof(RoR2.ReaperTetherController.ImpactState.OnEnter))]
        static void CreditSpecial_IL_ReaperTetherController_ImpactState(ILContext il)
        {
            il.IL_AddSourceToAttack<DamageInfo>(SkillSlot.Special);
        }

        [Hook(typeof(EntityStates.Acolyte.BackpackWeapon.BaseBackBladeCombo), nameof(EntityStates.Acolyte.BackpackWeapon.BaseBackBladeCombo.OnEnter))]
        static void CreditSpecial_IL_BaseBackBladeCombo_OnEnter(ILContext il)
        {
            // The combo's OverlapAttack is credited to the Special slot.
            il.IL_AddSourceToAttack<OverlapAttack>(SkillSlot.Special);
        }
    }
}

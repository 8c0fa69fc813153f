/*
 * Patches survivor and drone skill code so that the orbs, bullets, blasts, projectiles and heals
 * it creates carry a skill slot source, which lets their damage or healing be credited to that
 * slot. Most IL hooks find the instruction that constructs the attack object, duplicate the new
 * reference on the stack and store a source field into it, so the original code goes on using the
 * same object. When a pattern is not found, the hook logs through log.LogErrorCaller and leaves
 * the method unpatched. The remaining hooks wrap the original method, call it first, then adjust
 * the attack it built.
 */
using Lanrania;
using HG;
using ItemStatistics.Components;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Orbs;
using RoR2.Projectile;
using System;
using System.Linq;
using UnityEngine;

namespace ItemStatistics.Hooks
{
	[Hook]
	public static class SurvivorHooks
	{
		#region Acrid
		/// <summary>
		/// Only lightning orbs fired by the disease projectile are credited: the projectile's
		/// catalog index is compared with the stored disease index before the source is written.
		/// </summary>
		[Hook(typeof(ProjectileProximityBeamController), nameof(ProjectileProximityBeamController.UpdateServer))]
		static void MakeInflictorDisease_IL_ProjectileProximityBeamController_UpdateServer(ILContext il)
		{
			ILCursor c = new ILCursor(il);
			// The cursor stops just after the LightningOrb constructor, so the new orb sits on the
			// evaluation stack for the inserted code to copy.
			if (!c.TryGotoNext
				(
					MoveType.After,
					a => a.MatchNewobj<LightningOrb>()
				))
			{
				log.LogErrorCaller(c, "epidemic");
				return;
			}

			c.Emit(OpCodes.Ldarg_0);
			c.Emit<ProjectileProximityBeamController>(OpCodes.Ldfld, nameof(ProjectileProximityBeamController.projectileController));
			c.Emit<ProjectileController>(OpCodes.Ldfld, nameof(ProjectileController.catalogIndex));
			c.Emit<ItemStatisticsPlugin>(OpCodes.Ldsfld, nameof(ItemStatisticsPlugin.crocoDiseaseProjectileIndex));
			c.Emit(OpCodes.Ceq);
			// When the indices differ, the branch jumps to the label marked at the cursor, which
			// stays behind the instructions emitted next, so the orb is left untouched.
			c.Emit(OpCodes.Brfalse, c.MarkLabelBefore());

			// Dup keeps the orb on the stack for the original code, and the store consumes the
			// copy together with the source value.
			c.Emit(OpCodes.Dup);
			c.EmitSourceInflictor(SkillSlot.Special);
			c.Emit<LightningOrb>(OpCodes.Stfld, nameof(LightningOrb.source_inflictor));
		}
		#endregion
		#region MUL-T
		/// <summary>
		/// Replaces the secondary damage type combo loaded here with the one
		/// ToolbotStance.ModifyDamageCombo returns for the current state.
		/// </summary>
		[Hook(typeof(EntityStates.Toolbot.FireGrenadeLauncher), nameof(EntityStates.Toolbot.FireGrenadeLauncher.ModifyProjectileInfo))]
		static void Toolbot_PrimaryWrapper_Combo(ILContext il)
		{
			ILCursor c = new ILCursor(il);
			if (c.TryGotoNext
			(
				MoveType.After,
				a => a.MatchLdsfld<DamageTypeCombo>(nameof(DamageTypeCombo.GenericSecondary))
			))
			{
				// Moving after labels makes any branch that lands on the next instruction also run
				// the replacement delegate.
				c.MoveAfterLabels();
				c.Emit(OpCodes.Ldarg_0);
				c.EmitDelegate<Func<DamageTypeCombo, EntityStates.BaseState, DamageTypeCombo>>(ToolbotStance.ModifyDamageCombo);
			}
			else log.LogErrorCaller(c, il.Method.DeclaringType);
		}

		/// <summary>
		/// Each nailgun bullet is passed with the state to ModifyToolBulletAttack right after
		/// construction, while the original code still holds the same BulletAttack.
		/// </summary>
		[Hook(typeof(EntityStates.Toolbot.BaseNailgunState), nameof(EntityStates.Toolbot.BaseNailgunState.FireBullet))]
		static void Toolbot_PrimaryWrapper_Bullet(ILContext il)
		{
			ILCursor c = new ILCursor(il);
			if (c.TryGotoNext
			(
				MoveType.After,
				a => a.MatchNewobj<BulletAttack>()
			))
			{
				c.Emit(OpCodes.Dup);
				c.Emit(OpCodes.Ldarg_0);
				c.EmitDelegate<Action<BulletAttack, EntityStates.BaseState>>(ModifyToolBulletAttack);
			}
			else log.LogErrorCaller(c, il.Method.DeclaringType);
		}

		/// <summary>
		/// The original modification runs first, so the source written here is the last change made
		/// to the spear's bullet.
		/// </summary>
		[Hook(typeof(EntityStates.Toolbot.FireSpear), nameof(EntityStates.Toolbot.FireSpear.ModifyBullet))]
		static void Toolbot_PrimaryWrapper_FireSpear_ModifyBullet(Action<EntityStates.Toolbot.FireSpear, BulletAttack> orig, EntityStates.Toolbot.FireSpear self, BulletAttack attack)
		{
			orig(self, attack);
			ModifyToolBulletAttack(attack, self);
		}

		/// <summary>
		/// The hook is placed on FireBuzzsaw by method name. After the original OnEnter builds the
		/// attack, its source is set to the Special slot under the same stance check as the bullet
		/// hooks.
		/// </summary>
		[Hook(typeof(EntityStates.Toolbot.FireBuzzsaw), nameof(EntityStates.Toolbot.BaseNailgunState.OnEnter))]
		static void Toolbot_PrimaryWrapper_FireBuzzsaw_OnEnter(Action<EntityStates.Toolbot.FireBuzzsaw> orig, EntityStates.Toolbot.FireBuzzsaw self)
		{
			orig(self);
			if (ToolbotStance.GetDamageSource(self) != DamageSource.NoneSpecified)
			{
				self.attack.source_inflictor = new SourceInflictor((Index)SkillSlot.Special);
			}
		}

		/// <summary>
		/// Credits the attack to the Special slot only when ToolbotStance reports a damage source
		/// for the state; otherwise any source_inflictor already set is kept.
		/// </summary>
		static void ModifyToolBulletAttack(BulletAttack attack, EntityStates.BaseState toolstate)
		{
			if (ToolbotStance.GetDamageSource(toolstate) != DamageSource.NoneSpecified)
			{
				attack.source_inflictor = new SourceInflictor((Index)SkillSlot.Special);
			}
		}
		#endregion
		#region Croco Spore
		/// <summary>
		/// Both heal-on-damage projectiles get the same patch. Each new HealOrb receives the index
		/// of a ProcComponent on the projectile, or Index.none when there is none, so the heal is
		/// attributed to whatever created the projectile.
		/// </summary>
		[Hook(typeof(ProjectileHealOwnerOnDamageInflicted), nameof(ProjectileHealOwnerOnDamageInflicted.OnDamageInflictedServer))]
		[Hook(typeof(UnseenHandHealingProjectile), nameof(UnseenHandHealingProjectile.OnDamageInflictedServer))]
		static void HealOrb_IL_ProjectileHealOwnerOnDamageInflicted_OnDamageInflictedServer(ILContext il)
		{
			ILCursor c = new ILCursor(il);
			if (c.TryGotoNext
			(
				MoveType.After,
				a => a.MatchNewobj<HealOrb>()
			))
			{
				c.Emit(OpCodes.Dup);
				c.Emit(OpCodes.Ldarg_0);
				c.EmitDelegate<Func<ProjectileHealOwnerOnDamageInflicted, Index>>
				(
					delegate (ProjectileHealOwnerOnDamageInflicted self)
					{
						if (self.TryGetComponent(out ProcComponent pc))
							return pc.index;
						return Index.none;
					}
				);
				c.Emit(OpCodes.Stfld, typeof(HealOrb).GetField(nameof(HealOrb.source_index)));
			}
			else
			{
				log.LogErrorCaller(c, "failed find HealOrb");
			}
		}
		#endregion
		#region Treebot
		/// <summary>
		/// Heal orbs from this volley are credited to the Utility slot, and the flower's pulse
		/// heals below to the Special slot.
		/// </summary>
		[Hook(typeof(EntityStates.Treebot.Weapon.FirePlantSonicBoom), nameof(EntityStates.Treebot.Weapon.FirePlantSonicBoom.AddDebuff))]
		static void BrambleVolleyHeal_IL_FirePlantSonicBoom_AddDebuff(ILContext il)
		{
			ILCursor c = new ILCursor(il);
			if (c.TryGotoNext(MoveType.After, a => a.MatchNewobj<HealOrb>()))
			{
				c.Emit(OpCodes.Dup);
				c.EmitIndex(SkillSlot.Utility);
				c.Emit(OpCodes.Stfld, typeof(HealOrb).GetField(nameof(HealOrb.source_index)));
			}
			else log.LogErrorCaller(c, "failed find HealOrb");
		}

		[Hook(typeof(EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile), nameof(EntityStates.Treebot.TreebotFlower.TreebotFlower2Projectile.HealPulse))]
		static void FlowerHeal_IL_TreebotFlower2Projectile_HealPulse(ILContext il)
		{
			ILCursor c = new ILCursor(il);
			if (c.TryGotoNext(MoveType.After, a => a.MatchNewobj<HealOrb>()))
			{
				c.Emit(OpCodes.Dup);
				c.EmitIndex(SkillSlot.Special);
				c.Emit(OpCodes.Stfld, typeof(HealOrb).GetField(nameof(HealOrb.source_index)));
			}
			else log.LogErrorCaller(c, "failed find HealOrb");
		}
		#endregion
		#region Void Survivor
		/// <summary>
		/// Heals are routed through HCHeal helpers given the skill type and the slot name. Attacks
		/// go through ILExtensions.IL_AddSourceToAttack with the attack type each method creates.
		/// </summary>
		[Hook(typeof(HealingPulse), nameof(HealingPulse.HealTarget))]
		static void Meditate_IL_HealingPulse_HealTarget(ILContext il) => HCHeal.IL_FindHealAndTrack(il, ILExtensions.TypeSkill, nameof(SkillSlot.Special));

		[Hook(typeof(EntityStates.VoidSurvivor.Weapon.FireCorruptHandBeam), nameof(EntityStates.VoidSurvivor.Weapon.FireCorruptHandBeam.FireBullet))]
		static void CreditSpecial(ILContext il) => ILExtensions.IL_AddSourceToAttack<BulletAttack>(il, SkillSlot.Special);
		#endregion
		#region Chef
		[Hook(typeof(EntityStates.Chef.OilSpillBase), nameof(EntityStates.Chef.OilSpillBase.DetonateAuthority))]
		static void GiveProperSource_IL_OilSpillBase_DetonateAuthority(ILContext il) => ILExtensions.IL_AddSourceToAttack<BlastAttack>(il, SkillSlot.Utility);
		#endregion
		#region Drifter
		[Hook(typeof(DrifterBagController), nameof(DrifterBagController.CmdDamageBaggedObject))]
		static void CreditUtility_IL_DrifterBagController_CmdDamageBaggedObject(ILContext il) => ILExtensions.IL_AddSourceToAttack<DamageInfo>(il, SkillSlot.Utility);
		#endregion
		#region Drone
		[Hook(typeof(EntityStates.Drone.Command.CommandBombardment), nameof(EntityStates.Drone.Command.CommandBombardment.Fire))]
		static void CreditSecondary_IL_CommandBombardment_Fire(ILContext il) => ILExtensions.IL_AddSourceToAttack<EntityStates.Drone.Command.CommandBombardment.BombardmentOrb>(il, SkillSlot.Secondary);

		[Hook(typeof(EntityStates.Drone.Command.CommandHealNovaPulse), nameof(EntityStates.Drone.Command.CommandHealNovaPulse.FixedUpdate))]
		static void CreditSecondary_IL_CommandHealNovaPulse_FixedUpdate(ILContext il) => HCHeal.IL_FindHealFractionAndTrack(il, typeof(SkillSlot), "Secondary");

		[Hook(typeof(EntityStates.Drone.Command.CommandHealShot.HealShotOrb), nameof(EntityStates.Drone.Command.CommandHealShot.HealShotOrb.OnArrival))]
		static void CreditSecondary_IL_HealShotOrb_OnArrival(ILContext il) => HCHeal.IL_FindHealAndTrack(il, typeof(SkillSlot), "Secondary");
		#endregion
		#region Scavenger
		[Hook(typeof(NanoBugDebuffController), nameof(NanoBugDebuffController.FireOrb))]
		static void CreditSpecial_IL_NanoBugDebuffController_FireOrb(ILContext il) => ILExtensions.IL_AddSourceToAttack<NanoBugDebuffController.NanoBugOrb>(il, SkillSlot.Special);
		#endregion
		#region Enforcer
		[Hook(typeof(EntityStates.Enforcer.ProtectAndServeDeactivate), nameof(EntityStates.Enforcer.ProtectAndServeDeactivate.FireDamageOrbServer))]
		static void CreditSecondary_IL_ProtectAndServeDeactivate_FireDamageOrbServer(ILContext il) => ILExtensions.IL_AddSourceToAttack<LightningOrb>(il, SkillSlot.Secondary);

		/// <summary>
		/// Projectiles fired from the parry are marked by writing the constant 2 into
		/// lanrania_source_override of the local FireProjectileInfo before its first use.
		/// </summary>
		[Hook(typeof(EntityStates.Enforcer.ProtectAndServeDeactivate), nameof(EntityStates.Enforcer.ProtectAndServeDeactivate.TryFireProjectileServer))]
		static void CreditSecondary_IL_ProtectAndServeDeactivate_TryFireProjectileServer(ILContext il)
		{
			ILCursor c = new ILCursor(il);

			// First throws if the method has no FireProjectileInfo local, which fails the hook
			// instead of logging.
			var info = il.Body.Variables.First(a => a.VariableType.Name == "FireProjectileInfo");

			// AfterLabel keeps any branch that targets this load running the inserted store as
			// well.
			if (!c.TryGotoNext
			(
				MoveType.AfterLabel,
				a => a.MatchLdloc(info.Index)
			))
			{
				log.LogErrorCaller(c, "parry proj info");
				return;
			}

			// The info is a struct, so its address is loaded; storing through a copy would leave
			// the local unchanged.
			c.Emit(OpCodes.Ldloca, info);
			c.Emit(OpCodes.Ldc_I4_2);
			c.Emit<FireProjectileInfo>(OpCodes.Stfld, nameof(FireProjectileInfo.lanrania_source_override));
		}

		[Hook(typeof(EntityStates.Enforcer.ShieldSlamImpact), nameof(EntityStates.Enforcer.ShieldSlamImpact.OnEnter))]
		static void CreditSpecial_IL_ShieldSlamImpact_OnEnter(ILContext il) => ILExtensions.IL_AddSourceToAttack<BlastAttack>(il, SkillSlot.Special);
		#endregion
		#region Acolyte
		[Hook(typeof(AcolyteExtractedSoulController), nameof(AcolyteExtractedSoulController.OnIncomingDamageServer))]
		static void CreditSecondary_IL_AcolyteExtractedSoulController_OnIncomingDamageServer(ILContext il) => ILExtensions.IL_AddSourceToAttack<AcolyteExtractedSoulController.DamageOrb>(il, SkillSlot.Secondary);

		[Hook(typeof(EntityStates.LilReaper.Weapon.SoulStorm), nameof(EntityStates.LilReaper.Weapon.SoulStorm.Fire))]
		[Hook(typeof(EntityStates.LilReaper.Weapon.ReactivateSoulStorm), nameof(EntityStates.LilReaper.Weapon.ReactivateSoulStorm.Fire))]
		[Hook(typeof(EntityStates.LilReaper.SoulStormDashArrival), nameof(EntityStates.LilReaper.SoulStormDashArrival.Fire))]
		static void CreditSpecial_IL_SoulStorm_Fire(ILContext il) => ILExtensions.IL_AddSourceToAttack<BlastAttack>(il, SkillSlot.Special);

		[Hook(typeof(ReaperTetherController.ImpactState), nameof(ReaperTetherController.ImpactState.OnEnter))]
		static void CreditSpecial_IL_ReaperTetherController_ImpactState(ILContext il) => ILExtensions.IL_AddSourceToAttack<DamageInfo>(il, SkillSlot.Special);

		[Hook(typeof(EntityStates.Acolyte.BackpackWeapon.BaseBackBladeCombo), nameof(EntityStates.Acolyte.BackpackWeapon.BaseBackBladeCombo.OnEnter))]
		static void CreditSpecial_IL_BaseBackBladeCombo_OnEnter(ILContext il) => ILExtensions.IL_AddSourceToAttack<OverlapAttack>(il, SkillSlot.Special);
		#endregion
	}
}

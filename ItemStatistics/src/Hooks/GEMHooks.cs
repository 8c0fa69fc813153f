/*
 * Rewrites the IL of the game's hit, crit, kill, ignite-on-kill and hit-all handlers. At the
 * points where an item rolls, procs, heals, grants gold or builds an attack, the injected calls
 * record an attempt or success against the attacker's tracked inventory, or tag the spawned attack
 * with its source item. Each IL hook moves one cursor forward through the method in the order the
 * game code runs, so a helper's search starts where the previous helper left off and the calls
 * must stay in that order. The two On hooks wrap the hit and death handlers in a HitContext, and
 * the injected delegates read that context back through CurrentContext.
 */
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Orbs;
using System;
using UnityEngine;
using System.Collections.Generic;
using System.Reflection;
using System.Linq;
using ItemStatistics.Components;

namespace ItemStatistics.Hooks
{
	[Hook]
	static class GEMHooks
	{
		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.ProcessHitEnemy))]
		static void Track_IL_GlobalEventManager_OnHitEnemy(ILContext il)
		{
			// Looks for the nested LocalCheckRoll function of ProcessHitEnemy by its name prefix,
			// and every DoProcRoll below receives it. FirstOrDefault gives null when no name
			// matches.
			var local_check_roll_method = typeof(GlobalEventManager).GetMethods(BIND_ALL)
				.FirstOrDefault(a => a.Name.StartsWith("<" + nameof(GlobalEventManager.ProcessHitEnemy) + ">") && a.Name.Contains("LocalCheckRoll"));

			var c = new ILCursor(il);
			// Duplicating the master before get_inventory lets RollProjectiles consume the copy
			// together with damageInfo (argument 1), while the original call still gets its
			// receiver.
			if (c.TryGotoNext(a => a.MatchCallOrCallvirt<CharacterMaster>("get_inventory")))
			{
				c.Emit(OpCodes.Dup);
				c.Emit(OpCodes.Ldarg_1);
				c.Emit(OpCodes.Call, ((Action<CharacterMaster, DamageInfo>)RollProjectiles).Method);
			}
			else
			{
				log.LogErrorCaller(c, "Roll Projectiles");
			}

			HCHeal.FindHealAndTrack(c, RoR2Item, "Seed", true);

			// DoBleed leaves the cursor past the bleed section, so the BleedOnHitVoid roll search
			// begins after it.
			DoBleed(c);
            if (c.DoProcRoll(DLC1Item, "BleedOnHitVoid", local_check_roll_method))
            {
				c.DoProcImmediateSuccess(DLC1Item, "BleedOnHitVoid", c => c.ILInflictDot());

				// start keeps the instruction after the success hook. The cursor then steps back
				// to the AddProc call, where a BleedOnHitVoid chain context is emitted and scoped
				// up to start.
				var start = c.Next;
				if (c.TryGotoPrev(MoveType.AfterLabel, a => a.MatchCall<ProcChainMask>(nameof(ProcChainMask.AddProc))))
				{
					var context_var = c.EmitChainContext(DLC1Item, "BleedOnHitVoid", true);
					c.DoUsingContext<ChainContext>(c.Next, start, context_var);
                }
                else
                {
					c.LogWarningCaller("needletick");
				}
			}

			DoIgniteOnHit(c);
			if (c.DoProcRoll(DLC1Item, "SlowOnHitVoid", local_check_roll_method))
			{
				c.DoProcImmediateSuccess(DLC1Item, "SlowOnHitVoid", c => c.ILAddTimedBuff());
            }
			DoBrittleCrownGain(c);
			if (c.DoProcGetItemCountAttempt(DLC1Item, "MissileVoid"))
			{
				c.DoInflictorForMultiAttack<MissileVoidOrb>(DLC1Item, "MissileVoid", c => c.ILOnHitProcDamage());
			}
			if (c.DoProcRoll(RoR2Item, "ChainLightning", local_check_roll_method))
			{
				c.AddSourceToAttack<LightningOrb>(RoR2Item, "ChainLightning", true);
			}
			if (c.DoProcRoll(DLC1Item, "ChainLightningVoid", local_check_roll_method))
			{
				c.AddSourceToAttack<VoidLightningOrb>(DLC1Item, "ChainLightningVoid", true);
			}
			if (c.DoProcRoll(RoR2Item, "BounceNearby", local_check_roll_method))
			{
				c.DoInflictorForMultiAttack<BounceOrb>(RoR2Item, "BounceNearby", c => c.ILOnHitProcDamage());
			}
			// IceRing has no roll search here; its DamageInfo is tagged wherever AddSourceToAttack
			// finds it from the current position.
			c.AddSourceToAttack<DamageInfo>(RoR2Item, "IceRing", true);
			if (c.TryGoToLdsfld(typeof(RoR2Content.Buffs), nameof(RoR2Content.Buffs.LifeSteal)))
			{
				HCHeal.FindHealAndTrack(c, RoR2Equip, "LifestealOnHit");
			}
			if (c.DoProcRoll(RoR2Item, "LightningStrikeOnHit", local_check_roll_method))
			{
				c.AddSourceToAttack<SimpleLightningStrikeOrb>(RoR2Item, "LightningStrikeOnHit", true);
			}

			if (c.TryGoToLdsfld(DLC2Item, "IncreasePrimaryDamage"))
            {
				c.DoDelayBlastSource(DLC2Item, "IncreasePrimaryDamage");
            }

			HCHeal.FindHealAndTrack(c, DLC4Item, "GhostBlades", true);
		}


		/// <summary>
		/// Read by the death context hook: a non-empty value becomes the chain for exactly one
		/// death and is then reset to empty.
		/// </summary>
		internal static ProcChain on_death_proc_chain;

		/// <summary>
		/// Runs on every hit via the call injected at get_inventory and returns early when the
		/// attacker has no tracked inventory. StickyBomb counts an attempt whenever it is held; the
		/// other items count one only when their proc type is absent from the hit's proc chain
		/// mask. Example: with Missile and FireballsOnHit held and Missile already in the mask,
		/// only FireballsOnHit gets an attempt.
		/// </summary>
		static void RollProjectiles(CharacterMaster attackerMaster, DamageInfo damageInfo)
        {
			if (!attackerMaster.TryGetTrackedInventory(true, out var tinv))
			{
				return;
			}

			var inv = attackerMaster.inventory;

			var mask = damageInfo.procChainMask;

			if (inv.HasItem(RoR2Content.Items.StickyBomb.itemIndex))
			{
				tinv.AddAttempt(RoR2Content.Items.StickyBomb.itemIndex);
			}

			void AttemptAttempt(ItemDef def, ProcType proc_type)
			{
				if (inv.HasItem(def._itemIndex) && !mask.HasProc(proc_type))
				{
					tinv.AddAttempt(def._itemIndex);
				}
			}

			AttemptAttempt(RoR2Content.Items.Missile, ProcType.Missile);
			AttemptAttempt(RoR2Content.Items.FireballsOnHit, ProcType.BurnNearby);
			AttemptAttempt(DLC2Content.Items.MeteorAttackOnHighDamage, ProcType.MeteorAttackOnHighDamage);
			AttemptAttempt(DLC2Content.Items.StunAndPierce, ProcType.Pierce);
			AttemptAttempt(DLC3Content.Items.WyrmOnHit, ProcType.WyrmOnHitMarker);
		}



		/// <summary>
		/// Nested searches: bleed chance read, HasProc branch, crit load, AddProc, InflictDot. If
		/// any step fails, control falls through to the warning at the end.
		/// </summary>
		static void DoBleed(ILCursor c)
		{
			if (c.TryGotoNext(MoveType.After, a => a.MatchCallOrCallvirt<CharacterBody>("get_bleedChance")))
			{
				c.Emit(OpCodes.Dup);
				// The duplicated chance is consumed by add_bleed_attempt, so get_bleedChance still
				// leaves its value for the game's own comparison.
				c.EmitDelegate(add_bleed_attempt);
				var is_crit_var = c.AddNewVariable<bool>();

				if (c.TryGotoPrev(MoveType.AfterLabel, 
					a => a.MatchCallOrCallvirt(typeof(ProcChainMask), nameof(ProcChainMask.HasProc)),
					a => a.MatchBrtrue(out _)))
				{
					// The flag starts false at the HasProc test. It becomes true only on the path
					// that reaches the matched crit load, whose value is copied into it.
					c.Emit(OpCodes.Ldc_I4, 0);
					c.Emit(OpCodes.Stloc, is_crit_var);
					if (c.TryGotoNext(MoveType.After, a => a.MatchLdfld(typeof(DamageInfo), nameof(DamageInfo.crit))))
					{
						c.Emit(OpCodes.Dup);
						c.Emit(OpCodes.Stloc, is_crit_var);
						if (c.TryGotoNext(MoveType.AfterLabel, a => a.MatchCall<ProcChainMask>(nameof(ProcChainMask.AddProc))))
						{
							var context_var = c.AddNewVariable<ChainContext>();
							// The ChainContext local is built just before AddProc, from the chain
							// that get_chain returns for the flag.
							c.Emit(OpCodes.Ldloca, context_var);
							c.Emit(OpCodes.Ldloc, is_crit_var);
							c.EmitDelegate(get_chain);
							c.Emit(OpCodes.Call, ChainContext.constructor1);
							var start = c.Next;

							if (c.TryGotoNext(ILExtensions.ILInflictDot))
							{
								// c.Next.Next ends the scope after the InflictDot call, so the dot
								// is applied while the context is active.
								c.DoUsingContext<ChainContext>(start, c.Next.Next, context_var);
								return;
							}
						}
					}
				}
			}

			void add_bleed_attempt(float bleedChance)
			{
				if (bleedChance > 0)
				{
					AddProcAttemptAttacker(RoR2Content.Items.BleedOnHit.itemIndex);
				}
			}
			// When the flag is true, the chain is attributed to BleedOnHitAndExplode and no
			// success is counted. Otherwise it is attributed to BleedOnHit and a success is
			// recorded. Both extend the current context's chain.
			static ProcChain get_chain(bool isSpleenBlood)
			{
				ItemIndex index;
				if (isSpleenBlood)
				{
					index = RoR2Content.Items.BleedOnHitAndExplode.itemIndex;
				}
				else
				{
					index = RoR2Content.Items.BleedOnHit.itemIndex;
					AddProcSuccessAttacker(index);
				}
				return new ProcChain(index, CurrentContext.proc_chain);
			}

			c.LogWarningCaller("Bleed");
		}

		/// <summary>
		/// A flag is cleared where damageType is tested for IgniteOnHit. It is set on the
		/// fall-through side of the brfalse after the AffixRed buff load. The chain context is then
		/// built right after the last InflictDotInfo local access before InflictDot and scoped past
		/// that call.
		/// </summary>
		static void DoIgniteOnHit(ILCursor c)
		{
			if (c.TryGotoNext(a => a.MatchLdfld<DamageInfo>(nameof(DamageInfo.damageType)),
				a => a.MatchLdcI4((int)DamageType.IgniteOnHit)))
			{
				var elite_ignite_var = c.AddNewVariable<bool>();
				c.Emit(OpCodes.Ldc_I4_0);
				c.Emit(OpCodes.Stloc, elite_ignite_var);

				if (c.TryGotoNext(a => a.MatchLdsfld(typeof(RoR2Content.Buffs), nameof(RoR2Content.Buffs.AffixRed))))
				{
					if (c.TryGotoNext(MoveType.AfterLabel, a => a.MatchBrfalse(out _)))
					{
						c.Emit(OpCodes.Ldc_I4_1);
						c.Emit(OpCodes.Stloc, elite_ignite_var);
						if (c.TryGotoNext(c => c.ILInflictDot()))
						{
							var start = c.Next.Next;

							if (c.TryGotoPrev(MoveType.After, a => a.Operand is VariableReference v && v.VariableType.Name == "InflictDotInfo"))
							{
								var context_var = c.AddNewVariable<ChainContext>();
								c.Emit(OpCodes.Ldloca, context_var);
								c.Emit(OpCodes.Ldloc, elite_ignite_var);
								c.EmitDelegate(func);
								c.Emit(OpCodes.Call, ChainContext.constructor1);
								c.DoUsingContext<ChainContext>(c.Next, start, context_var);
								return;
							}
						}
					}
				}
			}

			// Returns an empty chain when the attacker is untracked. An elite ignite is credited
			// to the AffixRed equipment when it is equipped, and otherwise to HeadHunter.
			ProcChain func(bool eliteIgnite)
			{
				if (!CurrentContext.attacker.has_tracked_inv)
				{
					return ProcChain.empty;
				}

				var chain = CurrentContext.proc_chain;
				if (eliteIgnite)
				{
					if (CurrentContext.attacker.inventory.currentEquipmentIndex == RoR2Content.Equipment.AffixRed.equipmentIndex)
					{
						chain = new ProcChain(RoR2Content.Equipment.AffixRed.equipmentIndex, chain);
					}
					else
					{
						chain = new ProcChain(RoR2Content.Items.HeadHunter.itemIndex, chain);
					}
				}

				return chain;
			}

			c.LogWarningCaller("IgniteOnHit");
		}
		/// <summary>
		/// The gold amount being stored into GoldOrb.goldAmount is duplicated and passed to func
		/// together with damageInfo. func consumes both, leaving the original store intact.
		/// </summary>
		static void DoBrittleCrownGain(ILCursor c)
		{
			if (c.TryGoToLdsfld(RoR2Item, "GoldOnHit"))
            {
				if (c.TryGotoNext(a => a.MatchStfld<GoldOrb>("goldAmount")))
                {
					c.Emit(OpCodes.Dup);
					c.Emit(OpCodes.Ldarg_1);
					c.EmitDelegate(func);
					return;
                }
			}

			void func(uint incomingGold, DamageInfo damageInfo)
			{
				// Gold is credited only to tracked, non-minion attackers.
				if (CurrentContext.attacker.has_tracked_inv && CurrentContext.attacker.is_not_minion)
				{
					CurrentContext.attacker.tracked_inventory.AddGold(RoR2Content.Items.GoldOnHit.itemIndex, incomingGold);
				}
			}

			c.LogWarningCaller("Brittle Crown");
		}

		/// <summary>
		/// Finds the success instruction, emits the item's SourceInflictor just before it and keeps
		/// it in a new local. Then, at the next construction of TAttack, emits a store of that
		/// local into a field that is looked up by the name source_inflictor on TAttack. A failed
		/// search logs an error and stops.
		/// </summary>
		static void DoInflictorForMultiAttack<TAttack>(this ILCursor c, Type item_type, string item_name, Func<Instruction, bool> successIL)
		{
			if (!c.TryGotoNext(MoveType.AfterLabel, successIL))
			{
				log.LogErrorCaller(c, item_name);
				return;
			}

			var inflictor_var = c.AddNewVariable<SourceInflictor>();

			c.EmitSourceInflictor(item_type, item_name, true);

			c.Emit(OpCodes.Stloc, inflictor_var);

			if (!c.TryGotoNext(MoveType.After, a => a.MatchNewobj<TAttack>()))
			{
				log.LogErrorCaller(c, "Newobj<" + typeof(TAttack).Name + ">, " + item_name);
				return;
			}

			c.Emit(OpCodes.Dup);
			c.Emit(OpCodes.Ldloc, inflictor_var);
			c.Emit(OpCodes.Stfld, typeof(TAttack).GetField(nameof(BlastAttack.source_inflictor)));
		}

		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.OnCrit))]
		static void Track_IL_GlobalEventManager_OnCrit(ILContext il)
		{
			var c = new ILCursor(il);

			// Only the HealOnCrit heal is tracked in OnCrit.
			HCHeal.FindHealAndTrack(c, RoR2Item, "HealOnCrit", true);
		}

		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.OnCharacterDeath))]
		static void Track_IL_GlobalEventManager_OnCharacterDeath(ILContext il)
		{
			var c = new ILCursor(il);

			// Runs first because it searches from the method start for the DelayBlast attacker
			// store.
			DoGlacialExplosion(c);

			if (c.TryGoToLdsfld(RoR2Item, "ExplodeOnDeath"))
			{
				// The delayed blast source is set before the attempt is emitted at the same spot.
				c.DoDelayBlastSource(RoR2Item, "ExplodeOnDeath", true);
				c.EmitItemAttempt(RoR2Item, "ExplodeOnDeath");
			}
			
			DoMonsterTooth(c);

			if (c.TryGoToLdsfld(RoR2Item, "Bandolier"))
			{
				if (c.TryGotoNext(a => a.MatchLdstr("Prefabs/NetworkedObjects/AmmoPack")))
				{
					c.EmitItemAttempt(RoR2Item, "Bandolier");
				}
				else
				{
					c.LogWarningCaller("Bandolier");
				}
            }
			else
			{
				c.LogWarningCaller("Bandolier");
			}

			// Barrier tracking must come after the Bandolier search and before the
			// BleedOnHitAndExplode search.
			HCHeal.FindBarrierAndTrack(c, RoR2Item, "BarrierOnKill", true);

			if (c.TryGoToLdsfld(RoR2Item, "BleedOnHitAndExplode"))
			{
				c.DoDelayBlastSource(RoR2Item, "BleedOnHitAndExplode", true);
				c.EmitItemAttempt(RoR2Item, "BleedOnHitAndExplode");
			}

			DoWhispers(c);
			DoTotemOfAvarice(c);
		}

		/// <summary>
		/// First throws when the method has no DelayBlast local. After the store into
		/// DelayBlast.attacker, the blast and the damage report (argument 1) are pushed and
		/// consumed by func, so the attacker func sets is not overwritten.
		/// </summary>
		static void DoGlacialExplosion(ILCursor c)
		{
			var delayblast_var = c.Body.Variables.First(a => a.VariableType.Name == nameof(DelayBlast));
			if (c.TryGotoNext(MoveType.After, a => a.MatchStfld<DelayBlast>(nameof(DelayBlast.attacker))))
			{
				c.Emit(OpCodes.Ldloc, delayblast_var);
				c.Emit(OpCodes.Ldarg_1);

				c.EmitDelegate(func);
				return;
			}

			// Acts only when the victim body has an inventory and the victim master has a tracked
			// inventory. AffixWhite equipment takes precedence; the AffixWhite buff alone credits
			// HeadHunter.
			void func(DelayBlast attack, DamageReport damageReport)
			{
				if (damageReport.victimBody.inventory)
				{
					if (damageReport.victimMaster.TryGetTrackedInventory(true, out var tinv))
					{
						if (damageReport.victimBody.inventory.currentEquipmentIndex == RoR2Content.Equipment.AffixWhite.equipmentIndex)
						{
							attack.source_inflictor = new SourceInflictor(RoR2Content.Equipment.AffixWhite);
						}
						else if (damageReport.victimBody.HasBuff(RoR2Content.Buffs.AffixWhite))
						{
							attack.source_inflictor = new SourceInflictor(RoR2Content.Items.HeadHunter);
						}

						if (tinv.master != damageReport.victimMaster)
						{
							attack.attacker = tinv.master.bodyInstanceObject;
						}
					}
				}
			}

			c.LogWarningCaller("AffixWhite");
		}

		/// <summary>
		/// The cursor stops before the float constant stored into HealthPickup.flatHealing, with
		/// the pickup on the stack. The duplicate is handed to func.
		/// </summary>
		static void DoMonsterTooth(ILCursor c)
		{
			if (c.TryGotoNext(a => a.MatchLdsfld(RoR2Item, "Tooth")))
			{
				if (c.TryGotoNext(a => a.MatchLdcR4(out _), a => a.MatchStfld<HealthPickup>("flatHealing")))
				{
					c.Emit(OpCodes.Dup);
					c.EmitDelegate(func);
					return;
                }
			}

			static void func(HealthPickup healthPickup)
			{
				// Every call adds a new ProcComponent carrying the Tooth index to the pickup's
				// object.
				healthPickup.gameObject.AddComponent<ProcComponent>().index = RoR2Content.Items.Tooth.itemIndex;
			}

			c.LogWarningCaller("Monster Tooth");
		}

		/// <summary>
		/// The second ItemDropChanceOnKill load is the anchor for the attempt. The two
		/// CreatePickupDroplet calls after it each count a success.
		/// </summary>
		static void DoWhispers(ILCursor c)
		{
			if (c.TryGoToLdsfld(DLC2Item, "ItemDropChanceOnKill",  MoveType.After))
			{
				if (c.TryGoToLdsfld(DLC2Item, "ItemDropChanceOnKill", MoveType.After))
				{
					c.EmitItemAttempt(DLC2Item, "ItemDropChanceOnKill");
					c.DoProcImmediateSuccess(DLC2Item, "ItemDropChanceOnKill", a => a.MatchCallOrCallvirt(typeof(PickupDropletController), nameof(PickupDropletController.CreatePickupDroplet)));
					// Moves one instruction forward so the second search starts past the point
					// where the first one left the cursor.
					c.Index++;
					c.DoProcImmediateSuccess(DLC2Item, "ItemDropChanceOnKill", a => a.MatchCallOrCallvirt(typeof(PickupDropletController), nameof(PickupDropletController.CreatePickupDroplet)));
					return;
                }
			}

			c.LogWarningCaller("Whispers");

		}

		static void DoTotemOfAvarice(ILCursor c)
		{
			if (!c.TryGoToLdsfld(DLC4Item, "GoldenGoose"))
            {
				c.LogWarningCaller("Totem of Avarice");
				return;
			}

			// Stops after the first load of a MoneyPickup local after GoldenGoose. The pickup is
			// duplicated for func.
			if (!c.TryGotoNext(MoveType.After, a => a.MatchLdloc(out var i) && c.Body.Variables[i].VariableType.Name == "MoneyPickup"))
            {
				c.LogWarningCaller("Totem of Avarice");
				return;
            }

			c.Emit(OpCodes.Dup);
			c.EmitDelegate(func);

			// Overwrites the index of the pickup's existing ProcComponent with GoldenGoose. It
			// logs an error instead when the component is absent.
			static void func(MoneyPickup pickup)
			{
				if (pickup.TryGetComponent<ProcComponent>(out var proc_component))
				{
					proc_component.index = DLC4Content.Items.GoldenGoose;
				} 
				else
                {
					log.error("Totem of Avarice money pickup does not have proc component");
				}
			}
		}

		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.ProcIgniteOnKill))]
		static void Track_IL_GlobalEventManager_ProcIgniteOnKill(ILContext il)
		{
			var c = new ILCursor(il);

			// Emitted at the method start, so every call counts an IgniteOnKill attempt before any
			// other check.
			c.EmitItemIndex(RoR2Item, "IgniteOnKill");
			c.EmitDelegate<Action<ItemIndex>>(AddProcAttemptAttacker);

			var chain = c.EmitChainContext(RoR2Item, "IgniteOnKill", true);
			var start = c.Next;

			var clear = typeof(List<HurtBox>).GetMethod("Clear");

			// The chain context covers the body up to the Clear call on igniteOnKillHurtBoxBuffer.
			// If either search fails, the scope is never closed and an error is logged.
			if (c.TryGotoNext(MoveType.AfterLabel, a => a.MatchLdsfld<GlobalEventManager>("igniteOnKillHurtBoxBuffer")) &&
				c.TryGotoNext(MoveType.AfterLabel, a => a.MatchCallOrCallvirt(clear)))
			{
				c.DoUsingContext<ChainContext>(start, c.Next, chain);
			}
			else
			{
				log.LogErrorCaller(c, "IgniteOnKill dot dispose");
			}
			c.AddSourceToAttack<BlastAttack>(RoR2Item, "IgniteOnKill", true);
		}

		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.OnHitAllProcess))]
		static void Track_IL_GlobalEventManager_OnHitAll(ILContext il)
		{
			var c = new ILCursor(il);

			// First throws when the method has no Inventory local.
			var inventory_var = il.Body.Variables.First(a => a.VariableType.Name == "Inventory");

			c.AddSourceToAttack<BlastAttack>(RoR2Item, "Behemoth", true);
			if (c.TryGotoNext(MoveType.AfterLabel, 
				a => a.MatchLdstr("Prefabs/Projectiles/LightningStake"),
				a => a.MatchCallOrCallvirt(typeof(LegacyResourcesAPI), nameof(LegacyResourcesAPI.Load))))
			{
				// skip marks the LightningStake ldstr. Moving back two instructions puts the
				// injected test ahead of the two original instructions before it.
				var skip = c.MarkLabel();

				c.Index -= 2;
                c.Emit(OpCodes.Ldloc, inventory_var);
				c.EmitDelegate(func);
				// With AffixBlue equipped, execution continues into those two original
				// instructions. Otherwise hhOverloading is pushed in their place and control jumps
				// straight to the load.
				c.Emit(OpCodes.Brtrue, c.Next);
				c.Emit<ItemStatisticsPlugin>(OpCodes.Ldsfld, nameof(ItemStatisticsPlugin.hhOverloading));
				c.Emit(OpCodes.Br, skip);
				return;
            }

			static bool func(Inventory inventory)
			{
				return inventory.currentEquipmentIndex == RoR2Content.Equipment.AffixBlue.equipmentIndex;
			}
			c.LogWarningCaller("AffixBlue projectile");

		}



		[Hook]
		static void SetPriority()
		{
			// Passes a wildcard list as the last priority argument; End clears it again.
			HookManager.SetPriority(null, null, null, new[] { "*" });
		}

		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.OnHitEnemy))]
		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.OnHitAll))]
		static void SetContext_On_GlobalEventManager_OnHitEnemy(Action<GlobalEventManager, DamageInfo, GameObject> orig, GlobalEventManager self, DamageInfo damageInfo, GameObject victim)
		{
			// Serves both OnHitEnemy and OnHitAll. The chain comes from damageInfo, and either
			// side stays null when its object is missing or has no CharacterBody.
			var chain = CurrentContext.FindProcChain(damageInfo);

			TrackedInventory attacker_tinv;
			Inventory attackerInv;
			if (damageInfo.attacker && damageInfo.attacker.TryGetComponent<CharacterBody>(out var attacker_body))
			{
				attacker_tinv = attacker_body.master.GetTrackedInventory(true);
				attackerInv = attacker_body.inventory;
			} 
			else
			{
				attacker_tinv = null;
				attackerInv = null;
			}

			TrackedInventory victim_tinv;
			Inventory victimInv;
			if (victim && victim.TryGetComponent<CharacterBody>(out var victim_body))
			{
				victim_tinv = victim_body.master.GetTrackedInventory(true);
				victimInv = victim_body.inventory;
			}
			else
			{
				victim_tinv = null;
				victimInv = null;
			}

			// using disposes the context after orig returns or throws, so later events never see
			// this hit's context.
			using (new HitContext(chain, attacker_tinv, attackerInv, victim_tinv, victimInv))
				orig(self, damageInfo, victim);
		}

		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.OnCharacterDeath))]
		static void SetContext_On_GlobalEventManager_OnCharacterDeath(Action<GlobalEventManager, DamageReport> orig, GlobalEventManager self, DamageReport damageReport)
        {
			ProcChain chain;
			// Consumes the pending death chain so it applies to this death only. The victim side
			// is always null here.
			if (on_death_proc_chain.isEmpty)
			{
				chain = ProcChain.empty;
			}
			else
			{
				chain = on_death_proc_chain;
				on_death_proc_chain = ProcChain.empty;
			}

			TrackedInventory tinv;
			Inventory inv;

			if (damageReport.attackerMaster)
			{
				tinv = damageReport.attackerMaster.GetTrackedInventory(true);
				inv = damageReport.attackerMaster.inventory;
			}
			else
			{
				tinv = null;
				inv = null;
			}
			using (new HitContext(chain, tinv, inv, null, null))
				orig(self, damageReport);
		}


		[Hook]
		static void End()
		{
			// Resets every priority argument to null.
			HookManager.SetPriority(null, null, null, null);
		}
	}
}

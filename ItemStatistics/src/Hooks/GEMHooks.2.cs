/*
 * Patches the IL of several GlobalEventManager methods so that item proc attempts, successes,
 * heals, gold and attack sources are recorded against tracked inventories. It also wraps
 * OnHitEnemy, OnHitAll and OnCharacterDeath so a HitContext is open while the original runs, and
 * the injected delegates read that state through CurrentContext. Each IL hook moves one cursor
 * forward through the method body, so the helper calls must stay in the same order as the item
 * blocks in the game method. A failed match logs a warning or error and skips only that block.
 * Many blocks build a ChainContext local and pass an instruction range to DoUsingContext, so the
 * chain covers only that span.
 */
using Lanrania;
using ItemStatistics.Components;
using Mono.Cecil.Cil;
using MonoMod.Cil;
using RoR2;
using RoR2.Orbs;
using System;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace ItemStatistics.Hooks
{
	[Hook]
	static class GEMHooks
	{
		#region ProcessHitEnemy
		// ProcessHitEnemy
		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.ProcessHitEnemy))]
		static void Track_IL_GlobalEventManager_OnHitEnemy(ILContext il)
		{
			// Finds the local roll function nested in ProcessHitEnemy by its name pattern. Every
			// DoProcRoll below receives it, and the value is null if no declared method matches.
			var local_check_roll = (from a in typeof(GlobalEventManager).GetMethods(BindingFlags.DeclaredOnly | BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static) where a.Name.StartsWith("<ProcessHitEnemy>") && a.Name.Contains("LocalCheckRoll") select a).FirstOrDefault();

			// This one cursor is shared by every block below and only moves forward between them.
			// Reordering the blocks changes which instructions each search can still reach.
			var c = new ILCursor(il);

			// RollProjectiles
			if (c.TryGotoNext(a => a.MatchCallOrCallvirt<CharacterMaster>("get_inventory")))
			{
				// The cursor sits just before get_inventory with the CharacterMaster on the stack.
				// The copied master and damageInfo (argument 1) are consumed by RollProjectiles,
				// which leaves the original master for get_inventory.
				c.Emit(OpCodes.Dup);
				c.Emit(OpCodes.Ldarg_1);
				c.Emit(OpCodes.Call, ((Action<CharacterMaster, DamageInfo>)RollProjectiles).Method);
			}
			else
			{
				// On failure the cursor is not moved, so the following blocks still search from
				// the same point.
				log.LogErrorCaller(c, "Roll Projectiles");
			}

			// Seed
			c.FindHealAndTrack(ILExtensions.RoR2Item, "Seed", true);

			// Diffusion
			DoBleed(c);

			// BleedOnHitVoid
			if (c.DoProcRoll(ILExtensions.DLC1Item, "BleedOnHitVoid", local_check_roll))
			{
				c.DoProcImmediateSuccess(ILExtensions.DLC1Item, "BleedOnHitVoid", ILExtensions.ILInflictDot);
				// This remembers the instruction after the success point. The chain context must
				// end there once the cursor has moved back to where the context starts.
				var mark = c.Next;
				// The context starts right after the AddProc call that precedes the success point.
				// As a result, the inflicted DoT runs with BleedOnHitVoid prepended to the chain.
				if (c.TryGotoPrev(MoveType.After, a => a.MatchCall<ProcChainMask>(nameof(ProcChainMask.AddProc))))
				{
					var loc_chain_ctx = c.EmitChainContext(ILExtensions.DLC1Item, "BleedOnHitVoid", true);
					c.DoUsingContext<ChainContext>(c.Next, mark, loc_chain_ctx);
				}
				else
				{
					// Only the chain wrapping is skipped here; the roll and success tracking above
					// are already in place.
					c.LogWarningCaller("needletick");
				}
			}

			// IgniteOnHit
			DoIgniteOnHit(c);

			// SlowOnHitVoid
			if (c.DoProcRoll(ILExtensions.DLC1Item, "SlowOnHitVoid", local_check_roll))
			{
				c.DoProcImmediateSuccess(ILExtensions.DLC1Item, "SlowOnHitVoid", ILExtensions.ILAddTimedBuff);
			}

			// BrittleCrown
			DoBrittleCrownGain(c);

			// MissileVoid
			if (c.DoProcGetItemCountAttempt(ILExtensions.DLC1Item, "MissileVoid"))
			{
				// MissileVoid records its attempt from the item count check instead of a proc
				// roll. Its orb then gets a source inflictor after the OnHitProcDamage match.
				c.DoInflictorForMultiAttack<MissileVoidOrb>(ILExtensions.DLC1Item, "MissileVoid", ILExtensions.ILOnHitProcDamage);
			}

			// ChainLightning
			if (c.DoProcRoll(ILExtensions.RoR2Item, "ChainLightning", local_check_roll))
			{
				c.AddSourceToAttack<LightningOrb>(ILExtensions.RoR2Item, "ChainLightning", true);
			}

			// ChainLightningVoid
			if (c.DoProcRoll(ILExtensions.DLC1Item, "ChainLightningVoid", local_check_roll))
			{
				c.AddSourceToAttack<VoidLightningOrb>(ILExtensions.DLC1Item, "ChainLightningVoid", true);
			}

			// BounceNearby
			if (c.DoProcRoll(ILExtensions.RoR2Item, "BounceNearby", local_check_roll))
			{
				c.DoInflictorForMultiAttack<BounceOrb>(ILExtensions.RoR2Item, "BounceNearby", ILExtensions.ILOnHitProcDamage);
			}

			// IceRing
			c.AddSourceToAttack<DamageInfo>(ILExtensions.RoR2Item, "IceRing", true);

			// Ghor
			if (c.TryGoToLdsfld(typeof(RoR2Content.Buffs), nameof(RoR2Content.Buffs.LifeSteal), MoveType.Before))
			{
				c.FindHealAndTrack(ILExtensions.RoR2Equip, "LifestealOnHit", false);
			}

			// LightningStrikeOnHit
			if (c.DoProcRoll(ILExtensions.RoR2Item, "LightningStrikeOnHit", local_check_roll))
			{
				c.AddSourceToAttack<SimpleLightningStrikeOrb>(ILExtensions.RoR2Item, "LightningStrikeOnHit", true);
			}

			// IncreasePrimaryDamage
			if (c.TryGoToLdsfld(ILExtensions.DLC2Item, "IncreasePrimaryDamage", MoveType.Before))
			{
				// Ghor's equipment heal search above ran from before the LifeSteal buff load. The
				// cursor is now at IncreasePrimaryDamage's item load.
				c.DoDelayBlastSource(ILExtensions.DLC2Item, "IncreasePrimaryDamage", false);
			}
		}

		/// <summary>
		/// Records a proc attempt for each projectile item the tracked attacker holds. StickyBomb
		/// counts whenever it is held, and the others count only when damageInfo's proc chain mask
		/// lacks their proc type. It returns without recording anything when the attacker has no
		/// tracked inventory.
		/// </summary>
		static void RollProjectiles(CharacterMaster attackerMaster, DamageInfo damageInfo)
		{
			if (!Utils.TryGetTrackedInventory(attackerMaster, true, out var tinv))
			{
				return;
			}

			var inv = attackerMaster.inventory;

			var mask = damageInfo.procChainMask;

			// The closure shares inv, mask and tinv. An item counts only if it is held and its
			// proc type is absent, so an item held alongside a mask that has its proc records
			// nothing.
			void AttemptAttempt(ItemDef def, ProcType proc_type)
			{
				if (Utils.HasItem(inv, def._itemIndex) && !mask.HasProc(proc_type))
				{
					tinv.AddAttempt(def._itemIndex);
				}
			}

			// StickyBomb has no proc type check, so it counts on any hit by a holder.
			if (Utils.HasItem(inv, RoR2Content.Items.StickyBomb.itemIndex))
			{
				tinv.AddAttempt(RoR2Content.Items.StickyBomb.itemIndex);
			}

			AttemptAttempt(RoR2Content.Items.Missile, ProcType.Missile);
			AttemptAttempt(RoR2Content.Items.FireballsOnHit, ProcType.Meatball);

			AttemptAttempt(DLC2Content.Items.MeteorAttackOnHighDamage, ProcType.MeteorAttackOnHighDamage);

			AttemptAttempt(DLC2Content.Items.StunAndPierce, ProcType.StunAndPierce);

			// WyrmOnHit is gated on ElementalRingCooldown rather than on a proc type of its own.
			AttemptAttempt(DLC3Content.Items.WyrmOnHit, ProcType.ElementalRingCooldown);
		}
		#endregion

		#region Diffusion
		/// <summary>
		/// Instruments the bleed roll. First it copies the bleed chance to record a BleedOnHit
		/// attempt. Then it captures the crit flag and wraps the following InflictDot in a
		/// ChainContext whose chain comes from get_chain.
		/// </summary>
		static void DoBleed(ILCursor c)
		{
			if (c.TryGotoNext(MoveType.After, a => a.MatchCallOrCallvirt<CharacterBody>("get_bleedChance")))
			{
				c.Emit(OpCodes.Dup);

				c.EmitDelegate<Action<float>>(add_bleed_attempt);

				// The new local holds the crit flag, which is read later when the chain is built.
				var loc_is_crit = c.AddNewVariable<bool>();

				if (c.TryGotoPrev(MoveType.After, a => a.MatchCallOrCallvirt(typeof(ProcChainMask), nameof(ProcChainMask.HasProc)), a => a.MatchBrtrue(out _)))
				{
					// The flag is reset to false right after the HasProc branch. A path that skips
					// the crit load therefore builds its chain as plain BleedOnHit.
					c.Emit(OpCodes.Ldc_I4, 0);
					c.Emit(OpCodes.Stloc, loc_is_crit);
					if (c.TryGotoNext(MoveType.After, a => a.MatchLdfld(typeof(DamageInfo), "crit")))
					{
						// The crit value is copied into the local while the original stays on the
						// stack for the game's own check.
						c.Emit(OpCodes.Dup);
						c.Emit(OpCodes.Stloc, loc_is_crit);
						if (c.TryGotoNext(MoveType.After, a => a.MatchCall<ProcChainMask>(nameof(ProcChainMask.AddProc))))
						{
							var loc_bleed_ctx = c.AddNewVariable<ChainContext>();
							// The ChainContext is constructed in place at its local's address,
							// using the chain that get_chain returns for the stored crit flag.
							c.Emit(OpCodes.Ldloca, loc_bleed_ctx);
							c.Emit(OpCodes.Ldloc, loc_is_crit);

							c.EmitDelegate<Func<bool, ProcChain>>(get_chain);
							c.Emit(OpCodes.Call, ChainContext.constructor1);

							var mark = c.Next;

							if (c.TryGotoNext(ILExtensions.ILInflictDot))
							{
								// c.Next is the InflictDot call, so ending at c.Next.Next keeps
								// that call inside the context.
								c.DoUsingContext<ChainContext>(mark, c.Next.Next, loc_bleed_ctx);
								return;
							}
						}
					}
				}
			}

			// This is reached when any of the nested matches fails. Whatever was emitted before
			// the failure stays in place.
			c.LogWarningCaller("Bleed");

			void add_bleed_attempt(float bleedChance)
			{
				// A bleed chance of zero or below records no attempt.
				if (bleedChance > 0)
				{
					ILExtensions.AddProcAttemptAttacker(RoR2Content.Items.BleedOnHit.itemIndex);
				}
			}

			// When the flag is true the chain is attributed to BleedOnHitAndExplode with no
			// success recorded here. When it is false, BleedOnHit gets a success and heads the
			// chain. Either way the new link is prepended to the current context's chain.
			ProcChain get_chain(bool isSpleenBlood)
			{
				ItemIndex index;
				if (isSpleenBlood)
				{
					index = RoR2Content.Items.BleedOnHitAndExplode.itemIndex;
				}
				else
				{
					index = RoR2Content.Items.BleedOnHit.itemIndex;
					ILExtensions.AddProcSuccessAttacker(index);
				}
				return new ProcChain(index, CurrentContext.proc_chain);
			}
		}
		#endregion

		#region IgniteOnHit
		/// <summary>
		/// Marks whether the ignite comes from the AffixRed buff branch, and wraps the InflictDot
		/// in a ChainContext built from that flag.
		/// </summary>
		static void DoIgniteOnHit(ILCursor c)
		{
			if (c.TryGotoNext(a => a.MatchLdfld<DamageInfo>("damageType"), a => a.MatchLdcI4(128)))
			{
				var loc_when_tracked = c.AddNewVariable<bool>();

				//bool flag = false;
				c.Emit(OpCodes.Ldc_I4_0);
				// The flag starts false at the damageType check, so an ignite that does not pass
				// the AffixRed branch is tracked without an elite link.
				c.Emit(OpCodes.Stloc, loc_when_tracked);

				if (c.TryGotoNext(a => a.MatchLdsfld(typeof(RoR2Content.Buffs), nameof(RoR2Content.Buffs.AffixRed))))
				{
					if (c.TryGotoNext(MoveType.After, a => a.MatchBrfalse(out _)))
					{
						//flag = true;
						c.Emit(OpCodes.Ldc_I4_1);
						// The flag is set on the fall-through of the first brfalse after the
						// AffixRed buff load.
						c.Emit(OpCodes.Stloc, loc_when_tracked);

						if (c.TryGotoNext(ILExtensions.ILInflictDot))
						{
							// This is the instruction after InflictDot, which is where the context
							// ends.
							var mark = c.Next.Next;
							// The context starts before the first instruction, searching
							// backwards, whose operand is an InflictDotInfo local. That way it
							// covers building the DoT info as well as the call.
							if (c.TryGotoPrev(MoveType.AfterLabel, a => a.Operand is VariableReference variable && variable.VariableType.Name == "InflictDotInfo"))
							{
								var loc_elite_ctx = c.AddNewVariable<ChainContext>();

								c.Emit(OpCodes.Ldloca, loc_elite_ctx);

								c.Emit(OpCodes.Ldloc, loc_when_tracked);

								c.EmitDelegate<Func<bool, ProcChain>>(get_ignite_chain);

								c.Emit(OpCodes.Call, ChainContext.constructor1);

								c.DoUsingContext<ChainContext>(c.Next, mark, loc_elite_ctx);
								return;
							}
						}
					}
				}
			}

			c.LogWarningCaller("IgniteOnHit");

			// Returns an empty chain when the attacker has no tracked inventory. For an elite
			// ignite, the link is AffixRed if that equipment is equipped, and HeadHunter
			// otherwise, since the buff is then assumed to come from it.
			ProcChain get_ignite_chain(bool eliteIgnite)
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
		}
		#endregion

		#region BrittleCrown
		/// <summary>
		/// Reads the gold amount just before it is stored into GoldOrb.goldAmount and credits it to
		/// GoldOnHit. Only tracked attackers that are not minions are credited.
		/// </summary>
		static void DoBrittleCrownGain(ILCursor c)
		{
			if (c.TryGoToLdsfld(ILExtensions.RoR2Item, nameof(RoR2Content.Items.GoldOnHit), MoveType.Before))
			{
				if (c.TryGotoNext(a => a.MatchStfld<GoldOrb>(nameof(GoldOrb.goldAmount))))
				{
					// The copy of the amount is consumed by the delegate, and the original is
					// still stored into the orb.
					c.Emit(OpCodes.Dup);

					c.Emit(OpCodes.Ldarg_1);

					c.EmitDelegate<Action<uint, DamageInfo>>((incomingGold, damageInfo) =>
					{
						if (CurrentContext.attacker.has_tracked_inv && CurrentContext.attacker.is_not_minion)
						{
							CurrentContext.attacker.tracked_inventory.AddGold(RoR2Content.Items.GoldOnHit.itemIndex, incomingGold);
						}
					});
					return;
				}
			}

			c.LogWarningCaller("Brittle Crown");
		}
		#endregion

		#region DoInflictorForMultiAttack
		/// <summary>
		/// Gives each orb of type TAttack the source inflictor for the item. The inflictor is
		/// created once after the success instruction and is then written into the object just
		/// constructed by the next newobj.
		/// </summary>
		static void DoInflictorForMultiAttack<TAttack>(this ILCursor c, Type item_type, string item_name, Func<Instruction, bool> successIL)
		{
			if (!c.TryGotoNext(MoveType.After, successIL))
			{
				log.LogErrorCaller(c, item_name);
				return;
			}

			// The inflictor is computed at the success point and kept in a local, because the orb
			// is created later in the method.
			var loc_source = c.AddNewVariable<SourceInflictor>();

			c.EmitSourceInflictor(item_type, item_name, true);

			c.Emit(OpCodes.Stloc, loc_source);

			if (!c.TryGotoNext(MoveType.After, a => a.MatchNewobj<TAttack>()))
			{
				log.LogErrorCaller(c, $"Newobj<{typeof(TAttack).Name}>, {item_name}");
				return;
			}

			// The copied reference lets source_inflictor be set while the new object remains on
			// the stack for the game code. The field is looked up by name on TAttack when the
			// patch is applied.
			c.Emit(OpCodes.Dup);
			c.Emit(OpCodes.Ldloc, loc_source);
			c.Emit(OpCodes.Stfld, typeof(TAttack).GetField("source_inflictor"));
		}
		#endregion

		// OnCrit
		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.OnCrit))]
		static void Track_IL_GlobalEventManager_OnCrit(ILContext il)
		{
			// HealOnCrit
			new ILCursor(il).FindHealAndTrack(ILExtensions.RoR2Item, "HealOnCrit", true);
		}

		// OnCharacterDeath
		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.OnCharacterDeath))]
		static void Track_IL_GlobalEventManager_OnCharacterDeath(ILContext il)
		{
			// The death handlers are patched in the order they appear in OnCharacterDeath,
			// starting with the glacial explosion.
			var c = new ILCursor(il);

			// GlacialExplosion
			DoGlacialExplosion(c);

			// ExplodeOnDeath
			if (c.TryGoToLdsfld(ILExtensions.RoR2Item, "ExplodeOnDeath", MoveType.Before))
			{
				// The delay blast source is attached first, and then the attempt is emitted from
				// the same cursor position.
				c.DoDelayBlastSource(ILExtensions.RoR2Item, "ExplodeOnDeath", false);
				c.EmitItemAttempt(ILExtensions.RoR2Item, "ExplodeOnDeath");
			}

			// MonsterTooth
			DoMonsterTooth(c);

			// Bandolier
			if (c.TryGoToLdsfld(ILExtensions.RoR2Item, "Bandolier", MoveType.Before) && c.TryGotoNext(a => a.MatchLdstr("Prefabs/NetworkedObjects/AmmoPack")))
			{
				// The attempt is emitted just before the AmmoPack prefab path is loaded, so it is
				// recorded only on the path that spawns the pack.
				c.EmitItemAttempt(ILExtensions.RoR2Item, "Bandolier");
			}
			else
			{
				c.LogWarningCaller("Bandolier");
			}

			// BarrierOnKill
			c.FindBarrierAndTrack(ILExtensions.RoR2Item, "BarrierOnKill", true);

			// BleedOnHitAndExplode
			if (c.TryGoToLdsfld(ILExtensions.RoR2Item, "BleedOnHitAndExplode", MoveType.Before))
			{
				c.DoDelayBlastSource(ILExtensions.RoR2Item, "BleedOnHitAndExplode", false);
				c.EmitItemAttempt(ILExtensions.RoR2Item, "BleedOnHitAndExplode");
			}

			// Whispers
			DoWhispers(c);
		}

		/// <summary>
		/// Uses the first DelayBlast local in the body, and throws if there is none. After the
		/// blast's attacker is stored, set_source receives the blast and damageReport (argument 1).
		/// </summary>
		static void DoGlacialExplosion(ILCursor c)
		{
			var loc_delay_blast = c.Body.Variables.First(a => a.VariableType.Name == typeof(DelayBlast).Name);

			if (c.TryGotoNext(MoveType.After, a => a.MatchStfld<DelayBlast>("attacker")))
			{
				c.Emit(OpCodes.Ldloc, loc_delay_blast);
				c.Emit(OpCodes.Ldarg_1);
				c.EmitDelegate<Action<DelayBlast, DamageReport>>(set_source);
				return;
			}

			c.LogWarningCaller("AffixWhite");

			void set_source(DelayBlast attack, DamageReport damageReport)
			{
				// This runs only when the victim body has an inventory and a tracked inventory is
				// found for the victim master.
				if (damageReport.victimBody.inventory && Utils.TryGetTrackedInventory(damageReport.victimMaster, true, out var tinv))
				{
					// Equipped AffixWhite takes precedence. The buff without the equipment is
					// attributed to HeadHunter.
					if (damageReport.victimBody.inventory.currentEquipmentIndex == RoR2Content.Equipment.AffixWhite.equipmentIndex)
					{
						attack.source_inflictor = new SourceInflictor(RoR2Content.Equipment.AffixWhite);
					}
					else if (damageReport.victimBody.HasBuff(RoR2Content.Buffs.AffixWhite))
					{
						attack.source_inflictor = new SourceInflictor(RoR2Content.Items.HeadHunter);
					}

					// When the tracked inventory belongs to a different master than the victim,
					// the blast's attacker becomes that master's body object.
					if (tinv.master != damageReport.victimMaster)
					{
						attack.attacker = tinv.master.bodyInstanceObject;
					}
				}
			}
		}

		/// <summary>
		/// Tags each Monster Tooth health orb by adding a ProcComponent holding the Tooth index to
		/// its GameObject.
		/// </summary>
		static void DoMonsterTooth(ILCursor c)
		{
			if (c.TryGotoNext(a => a.MatchLdsfld(ILExtensions.RoR2Item, "Tooth")))
			{
				if (c.TryGotoNext(a => a.MatchLdcR4(out _), a => a.MatchStfld<HealthPickup>("flatHealing")))
				{
					// The cursor is before the flatHealing constant, so the HealthPickup is on top
					// of the stack and is duplicated for the delegate.
					c.Emit(OpCodes.Dup);
					c.EmitDelegate<Action<HealthPickup>>(healthPickup =>
					{
						healthPickup.gameObject.AddComponent<ProcComponent>().index = RoR2Content.Items.Tooth.itemIndex;
					});
					return;
				}
			}

			c.LogWarningCaller("Monster Tooth");
		}

		static void DoWhispers(ILCursor c)
		{
			// The first search reaches the first load of the item and the second reaches the next
			// one. The cursor ends after that second load.
			if (c.TryGoToLdsfld(ILExtensions.DLC2Item, "ItemDropChanceOnKill", MoveType.After) && c.TryGoToLdsfld(ILExtensions.DLC2Item, "ItemDropChanceOnKill", MoveType.After))
			{
				c.EmitItemAttempt(ILExtensions.DLC2Item, "ItemDropChanceOnKill");
				c.DoProcImmediateSuccess(ILExtensions.DLC2Item, "ItemDropChanceOnKill", a => a.MatchCallOrCallvirt(typeof(PickupDropletController), "CreatePickupDroplet"));
				// This moves the cursor one instruction ahead, so the second search for
				// CreatePickupDroplet starts past the current position.
				c.Index += 1;
				c.DoProcImmediateSuccess(ILExtensions.DLC2Item, "ItemDropChanceOnKill", a => a.MatchCallOrCallvirt(typeof(PickupDropletController), "CreatePickupDroplet"));
				return;
			}

			c.LogWarningCaller("Whispers");
		}

		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.ProcIgniteOnKill))]
		static void Track_IL_GlobalEventManager_ProcIgniteOnKill(ILContext il)
		{
			var c = new ILCursor(il);
			// The attempt is emitted at the start of the method, so every call records an
			// IgniteOnKill attempt.
			c.EmitItemIndex(ILExtensions.RoR2Item, "IgniteOnKill");
			c.EmitDelegate<Action<ItemIndex>>(ILExtensions.AddProcAttemptAttacker);

			var loc_chain_ctx = c.EmitChainContext(ILExtensions.RoR2Item, "IgniteOnKill", false);

			// The context begins at the first original instruction and ends after the pop that
			// follows BlastAttack.Fire.
			var mark = c.Next;
			c.AddSourceToAttack<BlastAttack>(ILExtensions.RoR2Item, "IgniteOnKill", false);
			if (c.TryGotoNext(MoveType.After, a => a.MatchCallOrCallvirt<BlastAttack>("Fire")))
			{
				if (c.TryGotoNext(MoveType.After, a => a.MatchPop()))
				{
					c.DoUsingContext<ChainContext>(mark, c.Next, loc_chain_ctx);
					return;
				}
			}

			log.LogErrorCaller(c, "IgniteOnKill dispose");
		}

		// OnHitAll
		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.OnHitAllProcess))]
		static void Track_IL_GlobalEventManager_OnHitAll(ILContext il)
		{
			var c = new ILCursor(il);
			// This is the first local whose type is named Inventory, and it throws if none exists.
			var loc_inventory = il.Body.Variables.First(a => a.VariableType.Name == "Inventory");

			// Behemoth
			c.AddSourceToAttack<BlastAttack>(ILExtensions.RoR2Item, "Behemoth", true);

			// AffixBlue
			if (c.TryGotoNext(MoveType.After, a => a.MatchLdstr("Prefabs/Projectiles/LightningStake"), a => a.MatchCallOrCallvirt(typeof(LegacyResourcesAPI), "Load")))
			{
				// The label marks the instruction after Load, where both branches join.
				var after_load = c.MarkLabel();
				// This steps back before the ldstr, so the new test is inserted ahead of the
				// original load.
				c.Index -= 2;
				c.Emit(OpCodes.Ldloc, loc_inventory);
				c.EmitDelegate<Func<Inventory, bool>>(inventory => inventory.currentEquipmentIndex == RoR2Content.Equipment.AffixBlue.equipmentIndex);
				// If AffixBlue is equipped, control jumps to the original ldstr and Load.
				// Otherwise ItemStatisticsPlugin.hhOverloading is loaded and the load is skipped.
				c.Emit(OpCodes.Brtrue, c.Next);
				c.Emit<ItemStatisticsPlugin>(OpCodes.Ldsfld, "hhOverloading");
				c.Emit(OpCodes.Br, after_load);
				return;
			}

			c.LogWarningCaller("AffixBlue projectile");
		}

		[Hook]
		static void SetPriority()
		{
			// The first three arguments are null and the fourth is a single "*" entry. End passes
			// null for all four.
			Lanrania.HookManager.SetPriority(null, null, null, new[] { "*" });
		}

		#region HitContext
		/// <summary>
		/// Builds a HitContext from the proc chain found for damageInfo and from the attacker's and
		/// victim's tracked and raw inventories. Either side is null when its object is missing or
		/// has no CharacterBody. The context is disposed once orig returns.
		/// </summary>
		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.OnHitEnemy))]
		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.OnHitAll))]
		static void SetContext_On_GlobalEventManager_OnHitEnemy(Action<GlobalEventManager, DamageInfo, GameObject> orig, GlobalEventManager self, DamageInfo damageInfo, GameObject victim)
		{
			var proc_chain = CurrentContext.FindProcChain(damageInfo);

			TrackedInventory attacker_tinv;
			Inventory attacker_inv;
			if (damageInfo.attacker && damageInfo.attacker.TryGetComponent(out CharacterBody attacker_cb))
			{
				attacker_tinv = Utils.GetTrackedInventory(attacker_cb.master, true);
				attacker_inv = attacker_cb.inventory;
			}
			else
			{
				attacker_tinv = null;
				attacker_inv = null;
			}

			TrackedInventory victim_tinv;
			Inventory victim_inv;
			if (victim && victim.TryGetComponent(out CharacterBody victim_cb))
			{
				victim_tinv = Utils.GetTrackedInventory(victim_cb.master, true);
				victim_inv = victim_cb.inventory;
			}
			else
			{
				victim_tinv = null;
				victim_inv = null;
			}

			using (var context = new HitContext(proc_chain, attacker_tinv, attacker_inv, victim_tinv, victim_inv))
			{
				orig.Invoke(self, damageInfo, victim);
			}
		}
		#endregion

		#region DeathContext
		/// <summary>
		/// Opens a context for the death with an empty proc chain and no victim. The attacker side
		/// comes from damageReport.attackerMaster, or is null when there is no master.
		/// </summary>
		[Hook(typeof(GlobalEventManager), nameof(GlobalEventManager.OnCharacterDeath))]
		static void SetContext_On_GlobalEventManager_OnCharacterDeath(Action<GlobalEventManager, DamageReport> orig, GlobalEventManager self, DamageReport damageReport)
		{
			TrackedInventory attacker_tinv;
			Inventory attacker_inv;
			if (damageReport.attackerMaster)
			{
				attacker_tinv = Utils.GetTrackedInventory(damageReport.attackerMaster, true);
				attacker_inv = damageReport.attackerMaster.inventory;
			}
			else
			{
				attacker_tinv = null;
				attacker_inv = null;
			}

			using (var context = new HitContext(ProcChain.empty, attacker_tinv, attacker_inv, null, null))
			{
				orig.Invoke(self, damageReport);
			}
		}
		#endregion

		/// <summary>
		/// This undoes SetPriority by passing null for all four arguments.
		/// </summary>
		[Hook]
		static void End()
		{
			Lanrania.HookManager.SetPriority(null, null, null, null);
		}
	}
}

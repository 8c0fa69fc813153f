using System;
using BepInEx;
using BepInEx.Configuration;
using MonoMod.Cil;
using Mono.Cecil.Cil;
using RoR2;
using RoR2.Orbs;
using System.Linq;
using MonoMod.RuntimeDetour.HookGen;
using UnityEngine;
using ItemStatistics.Components;
using System.Collections.Generic;
using EntityStates.Drone.DroneCopycat;
using EntityStates;
using EntityStates.Chef;

namespace ItemStatistics.Hooks
{
	[Lanrania.Hook]
	internal static class EquipmentHooks
	{
		[Lanrania.Hook(typeof(EquipmentSlot), nameof(EquipmentSlot.FireMissile))]
		private static void MissileLauncher_IL_EquipmentSlot_FireMissile(ILContext il)
		{
			ILCursor c = new ILCursor(il);
			if(c.TryGotoNext(MoveType.After, 
				a => a.MatchLdstr("Prefabs/Projectiles/MissileProjectile"),
				a => a.MatchCall(typeof(LegacyResourcesAPI).FullName, nameof(LegacyResourcesAPI.Load))
				))
			{
				c.Emit(OpCodes.Pop);
				c.Emit<ItemStatisticsPlugin>(OpCodes.Ldsfld, nameof(ItemStatisticsPlugin.missileLauncher));
				var uhh = c.Prev;
				if(c.TryGotoPrev(a => a.MatchLdstr(out _)))
				{
					c.Emit(OpCodes.Br, uhh);
				} else
				{
					Lanrania.log.error($"Failed IL hook Missile Launcher\n{c}");
				}
			} else
			{
				Lanrania.log.error($"Failed IL hook Missile Launcher\n{c}");
			}

		}

		[Lanrania.Hook(typeof(EquipmentSlot), nameof(EquipmentSlot.FireFruit))]
		private static void ForeignFruit_IL_EquipmentSlot_FireFruit(ILContext il)
		{
			HCHeal.IL_FindHealFractionAndTrack(il, ILExtensions.RoR2Equip, "Fruit");
		}

		[Lanrania.Hook(typeof(EquipmentSlot), nameof(EquipmentSlot.FireLightning))]
		private static void RoyalCapacitor_IL_EquipmentSlot_FireLightning(ILContext il)
		{
			il.IL_AddSourceToAttack<LightningStrikeOrb>(ILExtensions.RoR2Equip, "Lightning");
		}

		[Lanrania.Hook(typeof(EquipmentSlot), nameof(EquipmentSlot.FirePassiveHealing))]
		[Lanrania.Hook(typeof(HealingFollowerController), nameof(HealingFollowerController.DoHeal))]
		private static void Woodsprite_IL(ILContext il)
		{
			HCHeal.IL_FindHealFractionAndTrack(il, ILExtensions.RoR2Equip, "PassiveHealing");
		}

		[Lanrania.Hook(typeof(VendingMachineOrb), nameof(VendingMachineOrb.OnArrival))]
		private static void RemoteCaffeinator_IL_VendingMachineOrb_OnArrival(ILContext il)
		{
			HCHeal.IL_FindHealFractionAndTrack(il, ILExtensions.DLC1Equip, "VendingMachine");
		}

		[Lanrania.Hook(typeof(EquipmentSlot), nameof(EquipmentSlot.FireRecycle))]
		private static bool Recycler_On_EquipmentSlot_FireRecycle(Func<EquipmentSlot, bool> orig, EquipmentSlot self)
		{
			var rtn = orig(self);
			if(rtn && self.characterBody.master.TryGetTrackedInventory(true, out var inventory))inventory.AddSuccess(RoR2Content.Equipment.Recycle);
			return rtn;
		}

		[Lanrania.Hook(typeof(EntityStates.GummyClone.GummyCloneSpawnState), nameof(EntityStates.GummyClone.GummyCloneSpawnState.OnEnter))]
		private static void GooboJr_On_GummyCloneSpawnState_OnEnter(Action<EntityStates.GummyClone.GummyCloneSpawnState> orig, EntityStates.GummyClone.GummyCloneSpawnState self)
		{
			orig(self);
			if(!self.GetComponent<ProcComponent>())
			{
				self.gameObject.AddComponent<MinionComponent>().index = DLC1Content.Equipment.GummyClone;
			}
		}

		[Lanrania.Hook(typeof(RoR2.Items.MultiShopCardUtils), nameof(RoR2.Items.MultiShopCardUtils.OnPurchase))]
		private static void ExecutiveCard_IL_MultiShopCardUtils_OnPurchase(ILContext il)
		{
			ILCursor c = new ILCursor(il);
			VariableDefinition master = il.Body.Variables.First(a => a.VariableType.Name == nameof(CharacterMaster));

			if(c.TryGotoNext(a => a.MatchStfld<GoldOrb>(nameof(GoldOrb.goldAmount))))
			{
				c.Emit(OpCodes.Dup);
				c.Emit(OpCodes.Ldloc, master);
				c.EmitDelegate<Action<uint, CharacterMaster>>(func);
			} else
			{
				Lanrania.log.error($"IL error for Executive Card\n{c}");
			}

			void func(uint incomingGold, CharacterMaster master)
			{
				if(master.TryGetTrackedInventory(false, out var inventory))
				{
					inventory.AddGold(DLC1Content.Equipment.MultiShopCard, incomingGold);
				}
			}
		}

		[Lanrania.Hook(typeof(HelfireController), nameof(HelfireController.ServerFixedUpdate))]
		private static void Helfire_On_HelfireController_ServerFixedUpdate(Action<HelfireController> orig, HelfireController self)
		{
			using(new ChainContext(new ProcChain(RoR2Content.Equipment.BurnNearby)))
			{
				orig(self);
			}
		}

		[Lanrania.Hook(typeof(EquipmentSlot), nameof(EquipmentSlot.FireParry))]
		private static bool DeusExMachina_On_EquipmentSlot_FireParry(Func<EquipmentSlot, bool> orig, EquipmentSlot self)
		{
			var rtn = orig(self);
			if(rtn && self.characterBody.master.TryGetTrackedInventory(true, out var inventory))inventory.AddAttempt(DLC3Content.Equipment.Parry);
			return rtn;
		}

		[Lanrania.Hook(typeof(HealthComponent), nameof(HealthComponent.ProcParry))]
		private static void DeusExMachina_On_HealthComponent_ProcParry(Action<HealthComponent, DamageInfo> orig, HealthComponent self, DamageInfo info)
		{
			orig(self, info);
			if(self.body.master.TryGetTrackedInventory(true, out var inventory))inventory.AddSuccess(DLC3Content.Equipment.Parry);
		}

		[Lanrania.Hook(typeof(CharacterBody), nameof(CharacterBody.UpdateFireTrail))]
		private static void FireTrail_IL_CharacterBody_UpdateFireTrail(ILContext il)
		{
			ILCursor c = new ILCursor(il);
			if(c.TryGotoNext(MoveType.After,
				a => a.MatchLdstr("Prefabs/FireTrail"),
				a => a.MatchCallOrCallvirt(typeof(LegacyResourcesAPI), nameof(LegacyResourcesAPI.Load))))
			{
				Instruction end = c.Next;
				c.Index -= 2;
				c.Emit(OpCodes.Ldarg_0);
				c.Emit<CharacterBody>(OpCodes.Call, "get_inventory");
				c.EmitDelegate<Func<Inventory, bool>>(func);
				c.Emit(OpCodes.Brtrue, c.Next);
				c.Emit<ItemStatisticsPlugin>(OpCodes.Ldsfld, nameof(ItemStatisticsPlugin.hhFireTrail));
				c.Emit(OpCodes.Br, end);
			} else
			{
				Lanrania.log.LogErrorCaller(c, "FireTrail prefab");
			}

			static bool func(Inventory inventory)
			{
				return !inventory || inventory.currentEquipmentIndex == RoR2Content.Equipment.AffixRed.equipmentIndex;
			}
		}

		[Lanrania.Hook(typeof(AffixAurelioniteBehavior), nameof(AffixAurelioniteBehavior.FireAurelioniteAttack))]
		private static void GoldEliteAttack_IL_AffixAurelioniteBehavior_FireAurelioniteAttack(ILContext il)
		{
			ILCursor c = new ILCursor(il);
			if(c.TryGotoNext(MoveType.After, a => a.MatchLdsfld<AffixAurelioniteBehavior>(nameof(AffixAurelioniteBehavior.staticAffixAurelioniteProjectilePrefabOuter))))
			{
				c.Emit(OpCodes.Ldarg_2);
				c.EmitDelegate<Func<GameObject, CharacterBody, GameObject>>(gb);
			} else
			{
				Lanrania.log.LogErrorCaller(c, "outer");
			}
			if(c.TryGotoNext(MoveType.After, a => a.MatchLdsfld<AffixAurelioniteBehavior>(nameof(AffixAurelioniteBehavior.staticAffixAurelioniteProjectilePrefabInner))))
			{
				c.Emit(OpCodes.Ldarg_2);
				c.EmitDelegate<Func<GameObject, CharacterBody, GameObject>>(gc);
			} else
			{
				Lanrania.log.LogErrorCaller(c, "inner");
			}
		}

		[Lanrania.Hook(typeof(AffixBeadAttachment), nameof(AffixBeadAttachment.FireProjectile))]
		private static void BeadEliteAttack_IL_AffixBeadAttachment_FireProjectile(ILContext il)
		{
			ILCursor c = new ILCursor(il);
			if(c.TryGotoNext(MoveType.After, a => a.MatchLdfld<AffixBeadAttachment>(nameof(AffixBeadAttachment.projectilePrefab))))
			{
				c.Emit(OpCodes.Ldarg_0);
				c.EmitDelegate<Func<GameObject, AffixBeadAttachment, GameObject>>(func);
			} else
			{
				Lanrania.log.LogErrorCaller(c, "proj");
			}
			
			static GameObject func(GameObject prefab, AffixBeadAttachment self)
			{
				if(!self.networkedBodyAttachment.attachedBody.inventory || self.networkedBodyAttachment.attachedBody.inventory.currentEquipmentIndex == DLC2Content.Equipment.EliteBeadEquipment.equipmentIndex)
				{
					return prefab;
				} else
				{
					return ItemStatisticsPlugin.hhBead;
				}
			}
		}

		internal static GameObject gb(GameObject prefab, CharacterBody attackBody)
		{
			if(!attackBody.inventory || attackBody.inventory.currentEquipmentIndex == DLC2Content.Equipment.EliteAurelioniteEquipment.equipmentIndex)
			{
				return prefab;
			} else
			{
				return ItemStatisticsPlugin.hhGoldOuter;
			}
		}
		internal static GameObject gc(GameObject prefab, CharacterBody attackBody)
		{
			if(!attackBody.inventory || attackBody.inventory.currentEquipmentIndex == DLC2Content.Equipment.EliteAurelioniteEquipment.equipmentIndex)
			{
				return prefab;
			} else
			{
				return ItemStatisticsPlugin.hhGoldInner;
			}
		}
	}

	[Lanrania.Hook]
	internal static class FreezeHooks
	{
		internal static readonly List<FrozenState> freezeList = new List<FrozenState>();

		public static void SetFreezeParams(SetStateOnHurt self, CharacterMaster inflictorMaster)
		{
			if(CurrentContext.proc_chain.isNotEmpty && self.targetStateMachine.nextState is FrozenState state)
			{
				state.freeze_source = CurrentContext.proc_chain.source_index;
				state.freeze_master = inflictorMaster;
			} else Lanrania.log.warning("next state is not frozenstate");
		}

		[Lanrania.Hook(typeof(SetStateOnHurt), nameof(SetStateOnHurt.OnTakeDamageServer))]
		private static void AddSource_IL_SetStateOnHurt_OnTakeDamageServer(ILContext il)
		{
			ILCursor c = new ILCursor(il);
			if(c.TryGotoNext(MoveType.After, a => a.MatchCallOrCallvirt(typeof(SetStateOnHurt).FullName, nameof(SetStateOnHurt.SetFrozen))))
			{
				c.Emit(OpCodes.Ldarg_0);
				c.Emit(OpCodes.Ldarg_1);
				c.Emit<DamageReport>(OpCodes.Ldfld, nameof(DamageReport.attackerMaster));
				c.EmitDelegate<Action<SetStateOnHurt, CharacterMaster>>(SetFreezeParams);
			} else {
				Lanrania.log.LogErrorCaller(c, "find");
			}
		}

		[Lanrania.Hook(typeof(FrozenState), nameof(FrozenState.OnEnter))]
		private static void Add_On_FrozenState_OnEnter(Action<FrozenState> orig, FrozenState self)
		{
			orig(self);
			freezeList.Add(self);
		}

		[Lanrania.Hook(typeof(FrozenState), nameof(FrozenState.OnExit))]
		private static void Remove_On_FrozenState_OnExit(Action<FrozenState> orig, FrozenState self)
		{
			orig(self);
			if(!freezeList.Remove(self))
			{
				Lanrania.log.warning("Failed to remove object from freezeList");
			}
		}

		[Lanrania.Hook(typeof(CharacterBody), nameof(CharacterBody.HandleCascadingBuffs))]
		[Lanrania.Hook(typeof(Sear), nameof(Sear.AddIceDebuffs))]
		private static void DoChefFreeze_IL__(ILContext il)
		{
			ILCursor c = new ILCursor(il);
			if(c.TryGotoNext(MoveType.Before, 
				a => a.MatchLdcR4(out _),
				a => a.MatchCallOrCallvirt<SetStateOnHurt>(nameof(SetStateOnHurt.SetFrozen))
				))
			{
				c.Emit(OpCodes.Dup);
				c.Index += 2;
				c.EmitDelegate<Action<SetStateOnHurt>>(func);
			} else
			{
				Lanrania.log.LogErrorCaller(c, "Chef freeze");
			}

			void func(SetStateOnHurt state)
			{
				SetFreezeParams(state, CurrentContext.attacker.tracked_inventory?.master);
			}
		}

		[Lanrania.Hook(typeof(FireLaserDisc), nameof(FireLaserDisc.Fire))]
		private static void FreezeDrone_IL_FireLaserDisc_Fire(ILContext il)
		{
			il.IL_AddSourceToAttack<EntityStates.Drone.DroneCopycat.LaserDiscOrb>(typeof(MiscIndex), nameof(MiscIndex.FreezeCreditMinionBody));
		}
	}
}

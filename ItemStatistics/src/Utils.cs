/*
 * Extension helpers that connect game objects to the tracking data. They find the tracked
 * inventory for a master, with minions mapped to their owner, and answer whether an inventory
 * holds an Index and how many, per index type. They also estimate damage after armor, cap reported
 * damage at the health that was available, and give readable names with fallbacks for missing
 * definitions.
 */
using HG;
using RoR2;
using System.Runtime.CompilerServices;
using ItemStatistics.Components;
using UnityEngine;
using ItemStatistics.Storage;

namespace ItemStatistics
{
	public static class Utils
	{
		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static TrackedInventory GetTrackedInventory(this CharacterMaster master, bool includeFromMinion) {
			return master == null ? null :
				includeFromMinion ? (master.minionOwnership?.ownerMaster ?? master).trackedInventory :
				master.trackedInventory;
		}

		/// <summary>
		/// Returns whether a tracked inventory was found.
		/// </summary>
		public static bool TryGetTrackedInventory(this CharacterMaster master, bool includeFromMinion, out TrackedInventory trackedInventory) {
			trackedInventory = master.GetTrackedInventory(includeFromMinion);
			return trackedInventory;
		}

		/// <summary>
		/// Items need an effective count above zero, and Misc needs an index above zero. Skills and
		/// bodies always count as held.
		/// </summary>
		public static bool HasIndex(this Inventory inventory, Index index) {
			switch (index.type) {
				case IndexType.Item:
					return inventory.GetItemCountEffective((ItemIndex)index.index) > 0;
				case IndexType.Equip:
					return inventory.HasEquipment((EquipmentIndex)index.index);
				case IndexType.SkillSlot:
					return true; // if it exists, you have it (you literally cannot lose skills)
				case IndexType.Misc:
					return index.index > 0; // -2..=0 are not misc idk what's equivalent
				case IndexType.Body:
					return true; // if it exists, you have it
				default:
					Lanrania.log.warning($"Unknown index type {index.type} for HasIndex");
					return false;
			}
		}

		/// <summary>
		/// Equipment counts every slot and set pair that holds it; for example, the same equipment
		/// in two sets counts as 2. Other non-item types give 0 or 1.
		/// </summary>
		public static int GetIndexItemCount(this Inventory inventory, Index index) {
			switch (index.type) {
				case IndexType.Item:
					return inventory.GetItemCountEffective((ItemIndex)index.index);
				case IndexType.Equip:
					int count = 0;
					for (uint slot = 0; slot < inventory.equipmentSlotCount; slot++) {
						for (uint set = 0; set < inventory.equipmentSetCount; set++) {
							var location = new EquipmentLocation() { slot = slot, set = set };
							if (inventory.GetEquipment(ref location).equipmentIndex == (EquipmentIndex)index.index) {
								count++;
							}
						}
					}
					return count;
				case IndexType.SkillSlot:
					return inventory.HasIndex(index) ? 1 : 0;
				case IndexType.Misc:
					return inventory.HasIndex(index) ? 1 : 0;
				case IndexType.Body:
					return inventory.HasIndex(index) ? 1 : 0;
				default:
					Lanrania.log.warning($"Unknown index type {index.type} for GetIndexItemCount");
					return 0;
			}
		}

		[MethodImpl(MethodImplOptions.AggressiveInlining)] internal static bool HasItem(this Inventory inventory, ItemIndex item) => inventory.GetItemCountEffective(item) > 0;
		[MethodImpl(MethodImplOptions.AggressiveInlining)] internal static bool HasItem(this Inventory inventory, ItemDef item) => inventory.GetItemCountEffective(item._itemIndex) > 0;



		// I don't know how to calculate armor adjacent mitigation
		public static float ArmorToDamage(CharacterBody body, float damage, float subtractArmor = 0f) {
			if (!body) return 0;
			float armor = body.armor + body.healthComponent.adaptiveArmorValue - subtractArmor;
			float normal = armor >= 0 ? 1 - armor / (armor + 100) : 2 - 100 / (100 - armor);
			return Mathf.Max(1, damage * normal - 5 * body.healthComponent.itemCounts.armorPlate);
		}

		internal static float GetDamageNoOverkill(this DamageReport damageReport) {
			// Caps at the health present before the hit, so 500 damage dealt against 120 health
			// reports 120.
			return Mathf.Min(damageReport.damageDealt, damageReport.combinedHealthBeforeDamage);
		}



		// returns the name of the ItemDef, or a diagnosis of it if it can't 
		internal static string Name(this ItemIndex index) {
			var def = ItemCatalog.GetItemDef(index);
			return def is not null ? Language.GetString(def.nameToken) : $"Item.null[{index}]";
		}

		internal static string Name(this EquipmentIndex index) {
			var def = EquipmentCatalog.GetEquipmentDef(index);
			return def is not null ? Language.GetString(def.nameToken) : $"Equip.null[{index}]";
		}

		/// <summary>
		/// BodyIndex.None gets its own label, separate from other unresolved bodies.
		/// </summary>
		internal static string Name(this BodyIndex index) {
			var def = BodyCatalog.GetBodyPrefabBodyComponent(index);
			return def is not null ? Language.GetString(def.baseNameToken) :
				index == BodyIndex.None ? "Body.None" :
				$"Body.null[{index}]";
		}



		[MethodImpl(MethodImplOptions.AggressiveInlining)]
		public static bool IsNotNullRef(this ref Tracker tracker) => !UnsafeUtils.IsNullRef(ref tracker);
	}
}

/*
 * Maps a hovered UI icon's GameObject to the TrackedInventory it belongs to and the Index it
 * stands for, covering item, equipment and skill icons as well as player tooltips. Each method
 * returns false, with null and default outputs, when the icon component, its source or the
 * TrackedInventory is missing.
 */
using RoR2;
using System;
using UnityEngine;

namespace ItemStatistics.Components
{
	public partial class IconBehaviour
	{
		internal static bool FromItemIcon(GameObject gameObject, out TrackedInventory trackedInventory, out Index index)
		{
			var itemIcon = gameObject.GetComponent<RoR2.UI.ItemIcon>();
			// The inventory is taken from the enclosing ItemInventoryDisplay, found by searching
			// upward from the icon.
			var itemDisplay = gameObject.GetComponentInParent<RoR2.UI.ItemInventoryDisplay>();
			if (itemIcon && itemDisplay && itemDisplay.inventory)
			{
				trackedInventory = itemDisplay.inventory.GetComponent<TrackedInventory>();
				if (trackedInventory)
				{
					index = (Index)itemIcon.itemIndex;
					return true;
				}
			}
			trackedInventory = null;
			index = default;
			return false;
		}
		internal static bool FromEquipmentIcon(GameObject gameObject, out TrackedInventory trackedInventory, out Index index)
		{
			// Icons without an equipment def are rejected, because the index is read from that
			// def.
			if (gameObject.TryGetComponent(out RoR2.UI.EquipmentIcon equipIcon) && equipIcon.targetInventory && equipIcon.currentDisplayData.equipmentDef != null)
			{
				trackedInventory = equipIcon.targetInventory.GetComponent<TrackedInventory>();
				if (trackedInventory)
				{
					index = (Index)equipIcon.currentDisplayData.equipmentDef.equipmentIndex;
					return true;
				}
			}
			trackedInventory = null;
			index = default;
			return false;
		}
		// internally uses ItemIndex slot
		internal static bool FromSkillIcon(GameObject gameObject, out TrackedInventory trackedInventory, out Index index)
		{
			if (gameObject.TryGetComponent(out RoR2.UI.SkillIcon skillIcon) && skillIcon.playerCharacterMasterController)
			{
				trackedInventory = skillIcon.playerCharacterMasterController.GetComponent<TrackedInventory>();
				if (trackedInventory)
				{
					index = (Index)skillIcon.targetSkillSlot;
					return true;
				}
			}
			trackedInventory = null;
			index = default;
			return false;
		}
		internal static bool FromPlayerTooltip(GameObject gameObject, out TrackedInventory trackedInventory)
		{
			if (gameObject.TryGetComponent(out PlayerTooltip playerTooltip))
			{
				// A scoreboard strip's master takes precedence. Tooltips without a strip fall back
				// to the stored tracked_inventory, and its Unity truth test becomes the result.
				if (playerTooltip.strip)
				{
					return Utils.TryGetTrackedInventory(playerTooltip.strip.master, false, out trackedInventory);
				}
				return (trackedInventory = playerTooltip.tracked_inventory);
			}
			trackedInventory = null;
			return false;
		}
	}
}

using ItemStatistics.Components;
using RoR2;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.CompilerServices;
using UnityEngine;
using static RoR2.Inventory;
using Object = UnityEngine.Object;

namespace ItemStatistics;

public static class Utils {
  [MethodImpl(MethodImplOptions.AggressiveInlining)] // called a lot
  [return: MaybeNull]
  public static TrackedInventory GetTrackedInventory(this CharacterMaster master, bool includeFromMinion) {
    if (master is null) {
      return default;
    }
    if (includeFromMinion && master.minionOwnership?.ownerMaster is not null) {
      return master.minionOwnership.ownerMaster.trackedInventory;
    }
    return master.trackedInventory;
  }
  [return: NotNullIfNotNull("master")]
  public static bool TryGetTrackedInventory(this CharacterMaster master, bool includeFromMinion, [MaybeNullWhen(false)] out TrackedInventory trackedInventory) {
    trackedInventory = GetTrackedInventory(master, includeFromMinion);
    return trackedInventory;
  }
  [SuppressMessage("Style", "IDE0066:Convert switch statement to expression", Justification = "<Pending>")]
  public static bool HasIndex(this Inventory inventory, Index index) {
    switch (index.type) {
      case IndexType.Item:
        return inventory.GetItemCountEffective((ItemIndex)index.index) > 0;
      case IndexType.Equip:
        return inventory.HasEquipment((EquipmentIndex)index.index);
      case IndexType.SkillSlot:
      case IndexType.Body:
        return true;
      case IndexType.Misc:
        return index.index > 0;
      default:
        Lanrania.log.warning($"Unknown index type {index.type} for HasIndex");
        return false;
    }
  }
  [SuppressMessage("Style", "IDE0066:Convert switch statement to expression", Justification = "<Pending>")]
  public static int GetIndexItemCount(this Inventory inventory, Index index) {
    switch (index.type) {
      case IndexType.Item:
        return inventory.GetItemCountEffective((ItemIndex)index.index);
      case IndexType.Equip:
        int result = 0;
        for (uint slot = 0; slot < inventory.equipmentSlotCount; slot++) {
          for (uint set = 0; set < inventory.equipmentSetCount; set++) {
            if ((int)inventory.GetEquipment(new EquipmentLocation { slot = slot, set = set }).equipmentIndex == index.index) {
              ++result;
            }
          }
        }
        return result;
      case IndexType.SkillSlot:
      case IndexType.Body:
        return 1;
      case IndexType.Misc:
        return index.index > 0 ? 1 : 0;
      default:
        Lanrania.log.warning($"Unknown index type {index.type} for GetIndexItemCount");
        return 0;
    }
  }
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  internal static bool HasItem(this Inventory inventory, ItemIndex item) => inventory.GetItemCountEffective(item) > 0;
  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  internal static bool HasItem(this Inventory inventory, ItemDef item) => inventory.GetItemCountEffective(item._itemIndex) > 0;
  public static float ArmorToDamage(CharacterBody body, float damage, float subtractArmor = 0f) {
    if (!body) {
      return 0;
    }
    var totalArmor = body.armor + body.healthComponent.adaptiveArmorValue - subtractArmor;
    var factor = totalArmor >= 0
      ? 1 - totalArmor / (totalArmor + 100)
      : 2 - 100 / (100 - totalArmor);
    return Mathf.Max(1, damage * factor - 5 * body.healthComponent.itemCounts.armorPlate);
  }
  internal static float GetDamageNoOverkill(this DamageReport damageReport) => Mathf.Min(damageReport.damageDealt, damageReport.combinedHealthBeforeDamage);
  internal static string Name(this ItemIndex index) {
    if (ItemCatalog.GetItemDef(index) is { } def) {
      return Language.GetString(def.nameToken);
    } else {
      return "Item.null[" + index.ToString() + "]";
    }
  }
  internal static string Name(this EquipmentIndex index) {
    if (EquipmentCatalog.GetEquipmentDef(index) is { } def) {
      return Language.GetString(def.nameToken);
    } else {
      return "Equip.null[" + index.ToString() + "]";
    }
  }
  internal static string Name(this BodyIndex index) {
    if (BodyCatalog.GetBodyPrefabBodyComponent(index) is { } body) {
      return Language.GetString(body.baseNameToken);
    } else if (index == BodyIndex.None) {
      return "Body.None";
    } else {
      return "Body.null[" + index.ToString() + "]";
    }
  }

  [MethodImpl(MethodImplOptions.AggressiveInlining)]
  public static bool IsNotNullRef(this ref Tracker tracker) => !tracker.IsNullRef();
}

/*
 * Right-clicking an icon clears the statistics it shows and then refreshes its open tooltip.
 * ResetItem uses `type` to choose a lookup. Item, equipment and skill icons each resolve to one
 * tracker index through the IconBehaviour lookups. A player tooltip clears regen, barrier, minion
 * damage, shield and every minion body index, then calls CallCmdTrimMinions. After a reset, an
 * open tooltip that comes from this icon's TooltipProvider has its body text rewritten in place.
 */
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace ItemStatistics.Components
{
    public partial class IconBehaviour : MonoBehaviour, IPointerDownHandler
    {
        /// <summary>
        /// PlayerTooltip sets this to Misc. Any value not handled in ResetItem only logs a warning.
        /// </summary>
        public IndexType type;
        
        public void OnPointerDown(PointerEventData eventData)
        {
            // Only the right button resets; other buttons do nothing.
            if (eventData.button == PointerEventData.InputButton.Right)
                ResetItem();
        }

        public void ResetItem()
        {
            switch (type)
            {
                case IndexType.Item:
                    // When the lookup fails, nothing is reset and the tooltip is left as it is.
                    if (FromItemIcon(gameObject, out var trackedInventory, out var index))
                        FoundInventory(trackedInventory, index);
                    return;
                case IndexType.Equip:
                    if (FromEquipmentIcon(gameObject, out trackedInventory, out index))
                        FoundInventory(trackedInventory, index);
                    return;
                case IndexType.SkillSlot:
                    if (FromSkillIcon(gameObject, out trackedInventory, out index))
                        FoundInventory(trackedInventory, index);
                    return;
                case IndexType.Misc:
                    if (FromPlayerTooltip(gameObject, out trackedInventory))
                    {
                        trackedInventory.ResetIndex((Index)MiscIndex.Regen);
                        trackedInventory.ResetIndex((Index)MiscIndex.Barrier);
                        trackedInventory.ResetIndex((Index)MiscIndex.MinionDamage);
                        trackedInventory.ResetIndex((Index)MiscIndex.Shield);
                        // Each minion body in the list has its own tracker, so each one is cleared
                        // separately.
                        foreach (var body in trackedInventory.minions)
                            trackedInventory.ResetIndex((Index)body);
                        trackedInventory.CallCmdTrimMinions();
                        RefreshTooltip();
                    }
                    return;
                default:
                    Lanrania.log.warning("Icon has unknown IndexType " + type);
                    return;
            }
        }
        
        void FoundInventory(TrackedInventory trackedInventory, Index index)
        {
            trackedInventory.ResetIndex(index);
            RefreshTooltip();
        }

        void RefreshTooltip()
        {
            // An icon without a TooltipProvider has no tooltip to update.
            if (!TryGetComponent(out TooltipProvider tooltipProvider))
                return;
            foreach (var eventSystem in MPEventSystem.readOnlyInstancesList)
            {
                // Only the first event system showing this provider's tooltip is updated, because
                // of the return below.
                if (eventSystem && eventSystem.currentTooltip && eventSystem.currentTooltipProvider == tooltipProvider)
                {
                    eventSystem.currentTooltip.bodyLabel.text = tooltipProvider.bodyText;
                    return;
                }
            }
        }
    }
}

// Stand-in for the LookingGlass mod: its plugin (so the chainloader can load it) and the command picker's
// tooltip methods that ItemStatistics copies and IL-edits (found by name).
using BepInEx;
using RoR2;
using RoR2.UI;
using UnityEngine;

namespace LookingGlass
{
    [BepInPlugin("droppod.lookingglass", "LookingGlass", "1.0.0")]
    public class LookingGlassPlugin : BaseUnityPlugin
    {
    }
}

namespace LookingGlass.CommandItemCount
{
    public class CommandItemCountClass
    {
        // Gives each choice of a command picker a tooltip for the pickup, with the opener's inventory at hand.
        private static void PickupPickerPanel(TooltipProvider[] tooltips, PickupDef[] pickups, GameObject opener)
        {
            Inventory inventory = opener.GetComponent<Inventory>();
            for (int i = 0; i < tooltips.Length && i < pickups.Length; i++)
            {
                CreateToolTip(tooltips[i], pickups[i], inventory);
            }
        }

        // The tooltip's text for the pickup and its count in the inventory (left empty by the stand-in).
        private static void CreateToolTip(TooltipProvider tooltip, PickupDef pickupDef, Inventory inventory)
        {
        }
    }
}

// The resets a player can ask for: right click on an icon, hovering with the reset spam key held, the reset-all key,
// and, with "Reset on Stack Changed" set, an item leaving the inventory. Each prints the tooltips before and after.
using System.Reflection;
using BepInEx.Bootstrap;
using ItemStatistics;
using ItemStatistics.Components;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Console = System.Console;

static partial class Program
{
    /// <summary>
    /// Depends on StartRun, Play and Hover having run, since it reads the shared hud and player and
    /// relies on the trackers they filled.
    /// </summary>
    static void Reset()
    {
        var icons = hud.GetComponentInChildren<ItemInventoryDisplay>();
        // Finds the ItemIcon for the item; Array.Find returns null when no icon matches, and
        // .gameObject then throws.
        GameObject Icon(ItemDef item) => System.Array.Find(icons.GetComponentsInChildren<ItemIcon>(), a => a.itemIndex == item.itemIndex).gameObject;
        var body = player.GetBody().gameObject;

        Section("Right-click reset");
        var dagger = Icon(RoR2Content.Items.Dagger);
        Console.WriteLine($"dagger before: {Tooltip(dagger).Trim()}");
        // A pointer-down with the right button on the icon's IconBehaviour is the reset; the
        // tooltip is read again right after.
        dagger.GetComponent<IconBehaviour>().OnPointerDown(new PointerEventData { button = PointerEventData.InputButton.Right });
        Console.WriteLine($"dagger after: {Tooltip(dagger).Trim()}");
        // A fresh 30 hit after the reset shows counting starts again from zero.
        Hit(body, 30, Object.Instantiate(Load("RoR2/Base/Dagger/DaggerProjectile.prefab")));
        Console.WriteLine($"dagger after a 30 hit: {Tooltip(dagger).Trim()}");
        // The regen heal gives the player row a value to reset.
        ItemStatisticsAPI.CreditNextHeal(MiscIndex.Regen);
        player.GetBody().healthComponent.Heal(10, default);
        hud.scoreboardPanel.SetActive(true);
        var playerRow = hud.scoreboardPanel.GetComponentInChildren<PlayerTooltip>().gameObject;
        // Only the second line of the player tooltip is printed.
        Console.WriteLine($"player before: {Tooltip(playerRow).Split('\n')[1]}");
        playerRow.GetComponent<IconBehaviour>().OnPointerDown(new PointerEventData { button = PointerEventData.InputButton.Right });
        Console.WriteLine($"player after: {Tooltip(playerRow).Split('\n')[1]}");
        hud.scoreboardPanel.SetActive(false);

        Section("Reset spam key");
        var missile = Icon(RoR2Content.Items.Missile);
        var input = new GameObject("EventSystem").AddComponent<MPInputModule>();
        // Puts the missile icon under the module's left-button pointer, so the next
        // GetMousePointerEventData sees it as hovered.
        input.GetMousePointerEventData(0, 0).GetButtonState(PointerEventData.InputButton.Left).eventData.buttonData.pointerCurrentRaycast = new RaycastResult { gameObject = missile };
        Console.WriteLine($"missile, hovered: {Tooltip(missile).Trim()}");
        // LeftControl is held only around that second GetMousePointerEventData call, so the key
        // and the hovered icon are seen together once.
        Input.SetKey(KeyCode.LeftControl, true);
        input.GetMousePointerEventData(0, 0);
        Input.SetKey(KeyCode.LeftControl, false);
        Console.WriteLine($"missile, hovered with the key held: {Tooltip(missile).Trim()}");

        Section("Reset all key");
        Console.WriteLine($"equipment before: {Tooltip(hud.GetComponentInChildren<EquipmentIcon>().gameObject).Trim()}");
        PressResetAllKey();
        Console.WriteLine($"equipment after: {Tooltip(hud.GetComponentInChildren<EquipmentIcon>().gameObject).Trim()}");
        Console.WriteLine($"dagger after: {Tooltip(dagger).Trim()}");
        Hit(body, 45, source: DamageSource.Primary);
        Console.WriteLine($"primary skill after a 45 hit: {Tooltip(hud.GetComponentInChildren<SkillIcon>().gameObject).Trim()}");

        Section("Reset on stack change");
        // WhenNotInInventory only lasts for this section; the last line sets Never again so
        // OtherMod and GameEnd run without it.
        ItemStatistics.Config.resetOnStackChanged.Value = ItemStatistics.Config.ResetMode.WhenNotInInventory;
        ItemStatisticsAPI.CreditNextHeal(RoR2Content.Items.Medkit);
        player.GetBody().healthComponent.Heal(10, default);
        Console.WriteLine($"medkit before: {player.trackedInventory.GetTrackerTooltip(RoR2Content.Items.Medkit)}");
        player.inventory.RemoveItem(RoR2Content.Items.Medkit);
        // ?? prints "no tracker" when GetTrackerTooltip returns null after the item leaves.
        Console.WriteLine($"medkit removed: {player.trackedInventory.GetTrackerTooltip(RoR2Content.Items.Medkit) ?? "no tracker"}");
        player.inventory.GiveItem(RoR2Content.Items.Medkit);
        Console.WriteLine($"medkit given again: {player.trackedInventory.GetTrackerTooltip(RoR2Content.Items.Medkit)}");
        ItemStatistics.Config.resetOnStackChanged.Value = ItemStatistics.Config.ResetMode.Never;
    }

    /// <summary>
    /// Ctrl+F5 held for one frame of the plugin.
    /// </summary>
    static void PressResetAllKey()
    {
        // Both keys go down, the plugin gets exactly one Update, and then the keys are released so
        // no later Update sees them.
        Input.SetKey(KeyCode.LeftControl, true);
        Input.SetKey(KeyCode.F5, true);
        Message(Chainloader.PluginInfos[ItemStatisticsPlugin.ModGuid].Instance, "Update");
        Input.SetKey(KeyCode.F5, false);
        Input.SetKey(KeyCode.LeftControl, false);
    }

    /// <summary>
    /// A Unity message, as the engine sends it: only to a component that has the method.
    /// </summary>
    static void Message(Component component, string name) => component.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(component, null);
}

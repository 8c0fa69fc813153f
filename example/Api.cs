// Another mod using the plugin's public API, the game-end report, and the summary the plugin logs when a master goes away.
using System;
using ItemStatistics;
using RoR2;
using RoR2.UI;
using TMPro;
using UnityEngine;
using Console = System.Console;
using Object = UnityEngine.Object;

static partial class Program
{
    /// <summary>
    /// Uses only the public API, the way a second plugin would: it registers a tracked item,
    /// credits that item's damage, procs and gold by hand, adds a combat buff tracker and then
    /// reads the tooltips.
    /// </summary>
    static void OtherMod()
    {
        Section("Public API");
        try
        {
            // The try expects an ArgumentException for a def with no flag set; the catch prints
            // its message so the example goes on to the valid registration below.
            ItemStatisticsAPI.AddTrackedIndex(DLC1Content.Items.ConvertCritChanceToCritDamage, new TrackedDef(TrackerFlags.Undefined));
        }
        catch (ArgumentException e)
        {
            Console.WriteLine($"undefined tracker def refused: {e.Message}");
        }
        ItemStatisticsAPI.AddTrackedIndex(DLC1Content.Items.ConvertCritChanceToCritDamage, TrackedDef.DamageChance);
        player.inventory.GiveItem(DLC1Content.Items.ConvertCritChanceToCritDamage);
        player.inventory.GiveItem(DLC1Content.Items.GoldOnHurt);
        // This one tracker instance takes every Credit call below, and the TryGet check later
        // compares against it.
        var tracked = ItemStatisticsAPI.GetTrackedInventory(player, false);
        var projectile = new GameObject("OtherModProjectile");
        // The tracker is put on the prefab, and the Instantiate copy of it is the inflictor of the
        // 20 hit.
        ItemStatisticsAPI.AddTrackerToPrefab(projectile, DLC1Content.Items.ConvertCritChanceToCritDamage);
        Hit(player.GetBody().gameObject, 20, Object.Instantiate(projectile));
        ItemStatisticsAPI.CreditDamage(tracked, DLC1Content.Items.ConvertCritChanceToCritDamage, 5);
        // Two attempts and one success are credited, so the proc line has one success out of two
        // attempts.
        ItemStatisticsAPI.CreditProcAttempt(tracked, DLC1Content.Items.ConvertCritChanceToCritDamage);
        ItemStatisticsAPI.CreditProcAttempt(tracked, DLC1Content.Items.ConvertCritChanceToCritDamage);
        ItemStatisticsAPI.CreditProcSuccess(tracked, DLC1Content.Items.ConvertCritChanceToCritDamage);
        ItemStatisticsAPI.CreditGold(tracked, DLC1Content.Items.GoldOnHurt, 12);
        // Gold is also credited to the Dagger, an item this method never registers through the
        // API.
        ItemStatisticsAPI.CreditGold(tracked, RoR2Content.Items.Dagger, 5);
        ItemStatisticsAPI.AddCombatStackTracker(DLC1Content.Items.ConvertCritChanceToCritDamage, RoR2Content.Buffs.Warbanner.buffIndex);
        Console.WriteLine($"combat buff trackers: {ItemStatisticsPlugin.combatBuffsTrackers.Count}");
        // && means found is only compared when TryGetTrackedInventory returned true.
        Console.WriteLine($"found the player's tracker: {ItemStatisticsAPI.TryGetTrackedInventory(player, false, out var found) && found == tracked}");
        Console.WriteLine($"other mod's item: {tracked.GetTrackerTooltip(DLC1Content.Items.ConvertCritChanceToCritDamage)}");
        Console.WriteLine($"gold item: {tracked.GetTrackerTooltip(DLC1Content.Items.GoldOnHurt)}");
    }

    /// <summary>
    /// Builds only the parts of the end-of-run panel that SetPlayerInfo touches, then prints the
    /// player label's tooltip and each item icon's tooltip.
    /// </summary>
    static void GameEnd()
    {
        Section("Game end report");
        var panel = new GameObject("GameEndReportPanel").AddComponent<GameEndReportPanelController>();
        panel.itemInventoryDisplay = new GameObject("Items").AddComponent<ItemInventoryDisplay>();
        panel.itemInventoryDisplay.itemIconPrefab = Load("RoR2/Base/UI/ItemIcon.prefab");
        panel.itemInventoryDisplay.transform.SetParent(panel.transform);
        var label = new GameObject("BodyLabel").AddComponent<TextMeshProUGUI>();
        // The label sits under its own Body object, and the player tooltip is read from that
        // parent, not from the label.
        label.transform.SetParent(new GameObject("Body").transform);
        panel.playerBodyLabel = label;
        panel.SetPlayerInfo(new RunReport.PlayerInfo { master = player, bodyIndex = player.GetBody().bodyIndex }, 0);
        Console.WriteLine($"player: {Tooltip(label.transform.parent.gameObject)}");
        foreach (var icon in panel.itemInventoryDisplay.GetComponentsInChildren<TooltipProvider>())
        {
            Console.WriteLine($"{icon.titleText}: {icon.bodyText.Trim()}");
        }

        Section("Log summary");
        // Deactivating the player's object prints nothing here; any output after this line comes
        // from the plugin's own logging.
        player.gameObject.SetActive(false);
    }
}

// The start: the preloader step, the mod loader loading the plugins, the game's startup phases.
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using ItemStatistics;
using Mono.Cecil;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Console = System.Console;

static partial class Program
{
    /// <summary>
    /// Runs the preloader when the build left the game unpatched; touches no game type, as the game is not loaded yet.
    /// </summary>
    static void Preload()
    {
        var ror2 = Path.Combine(game, "Managed", "RoR2.dll");
        bool patched;
        // The using block disposes the Cecil assembly, which closes RoR2.dll before PatchGame may
        // write a patched copy over the same file.
        using (var assembly = AssemblyDefinition.ReadAssembly(ror2))
        {
            // A field named source_inflictor on RoR2.DamageInfo marks the patch as already
            // applied, and then patching is skipped.
            patched = assembly.MainModule.GetType("RoR2.DamageInfo").Fields.Any(a => a.Name == "source_inflictor");
        }
        Section("Preloader");
        Console.WriteLine(patched ? "RoR2.dll was patched by the build" : "patching RoR2.dll");
        if (!patched)
        {
            BepInEx.Preloader.Preloader.PatchGame(game);
        }
    }

    static void Start(bool riskOfOptions, bool lookingGlass)
    {
        Paths.SetGameRoot(game);
        if (Directory.Exists(Paths.ConfigPath))
        {
            // Old .cfg files are removed so every run starts from default values, because a
            // ConfigFile reloads any file that already exists when it is created.
            Directory.Delete(Paths.ConfigPath, true);
        }
        GameStartup.LoadAssets();
        LocalUserManager.localUsers.Add(new LocalUser());
        Section("Mod loader");
        // The optional mods load first, so they are already in Chainloader.PluginInfos when the
        // ItemStatistics plugin is constructed and its Awake runs.
        if (riskOfOptions)
        {
            Chainloader.LoadPlugin("RiskOfOptions/RiskOfOptions.dll");
        }
        if (lookingGlass)
        {
            Chainloader.LoadPlugin("LookingGlass/LookingGlass.dll");
        }
        // Single throws unless the dll holds exactly one [BepInPlugin] class; that plugin's config
        // file is read below.
        var plugin = Chainloader.LoadPlugin("ItemStatistics/ItemStatistics.dll").Single();
        GameStartup.Run();

        Section("Config file");
        // Keeps only "Key = value" lines, which drops section headers and the "# Setting type" and
        // "# Default value" comments.
        foreach (var line in File.ReadAllLines(plugin.Instance.Config.ConfigFilePath).Where(a => a.Contains(" = ")))
        {
            Console.WriteLine(line);
        }

        Section("Risk Of Options");
        foreach (var option in ModSettingsManager.Options)
        {
            Console.WriteLine($"{option.GetType().Name}: {option.Entry.Definition.Key} = {option.Entry.BoxedValue}");
        }
        Console.WriteLine($"icon: {(ModSettingsManager.ModIcon ? "set" : "none")}");

        Section("Prefabs the plugin edited");
        foreach (var key in new[] { "RoR2/Base/Core/PlayerMaster.prefab", "RoR2/Base/UI/ItemIcon.prefab", "RoR2/Base/UI/ItemIconScoreboard_InGame.prefab",
            "RoR2/Base/UI/HUDSimple.prefab", "RoR2/Base/UI/ScoreboardStrip.prefab", "RoR2/Base/Toolbot/ToolbotBody.prefab",
            "RoR2/DLC3/DLC3RunBehavior.prefab", "RoR2/Base/Dagger/DaggerProjectile.prefab", "RoR2/Base/Engi/EngiTurretBody.prefab" })
        {
            var prefab = Addressables.LoadAssetAsync<GameObject>(key).WaitForCompletion();
            // The true argument includes inactive children. The ?. handles types in the global
            // namespace, whose Namespace is null.
            var added = prefab.GetComponentsInChildren<Component>(true).Where(a => a.GetType().Namespace?.StartsWith(nameof(ItemStatistics)) == true);
            Console.WriteLine($"{key}: {string.Join(", ", added.Select(Describe))}");
        }

        Section("Startup phases");
        Console.WriteLine($"tracked definitions: {ItemStatisticsPlugin.indexToDef.Count}");
        Console.WriteLine($"combat buff trackers: {ItemStatisticsPlugin.combatBuffsTrackers.Count}");
        // Each field is converted to bool and the true ones are counted, so three of the five set
        // prints 3.
        Console.WriteLine($"headhunter copies: {new[] { ItemStatisticsPlugin.hhOverloading, ItemStatisticsPlugin.hhFireTrail, ItemStatisticsPlugin.hhGoldOuter, ItemStatisticsPlugin.hhGoldInner, ItemStatisticsPlugin.hhBead }.Count(a => a)}");
        Console.WriteLine($"language: {Language.GetString("ITEMSTATISTICS_TOOLTIPS_DAMAGE")}");

        Section("Console");
        // Edits the saved file on disk, then has the game console reload it, so the printed value
        // shows whether the command re-read the file. Without the exact text "Reset on Stack
        // Changed = Never" the file stays as it was.
        File.WriteAllText(plugin.Instance.Config.ConfigFilePath, File.ReadAllText(plugin.Instance.Config.ConfigFilePath).Replace("Reset on Stack Changed = Never", "Reset on Stack Changed = WhenNotInInventory"));
        RoR2.Console.SubmitCmd("itemstatistics_reloadconfig");
        Console.WriteLine($"Reset on Stack Changed after reload: {ItemStatistics.Config.resetOnStackChanged.Value}");
    }

    /// <summary>
    /// For the three ItemStatistics component types this shows the field that tells instances
    /// apart, such as "ProcComponent(3)"; any other component shows only its type name.
    /// </summary>
    static string Describe(Component component) => component switch
    {
        ItemStatistics.Components.IconBehaviour icon => $"IconBehaviour({icon.type})",
        ItemStatistics.Components.ProcComponent proc => $"ProcComponent({proc.index})",
        ItemStatistics.Components.MinionComponent minion => $"MinionComponent({minion.index})",
        _ => component.GetType().Name,
    };
}

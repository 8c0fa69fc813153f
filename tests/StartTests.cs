/*
 * Checks the plugin's start-up through the example's output: the config entries and their
 * defaults, the components added to game prefabs, the language template, the hook count, the
 * startup registry counts, the console reload, and the Risk Of Options entries. Each fact starts
 * its own run. It then reads a labelled section or matches the whole text with regular
 * expressions.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Xunit;

public class StartTests
{
    [Fact]
    public void PluginBootBindsConfigEditsPrefabsAndRegistersLanguage()
    {
        var output = Example.Run();
        var config = Example.Section(output, "Config file");
        // These three lines are the config defaults before any reload.
        Assert.Contains("Reset on Stack Changed = Never", config);
        Assert.Contains("Reset Spam Key = LeftControl", config);
        Assert.Contains("Reset All Key = F5 + LeftControl", config);
        var prefabs = Example.Section(output, "Prefabs the plugin edited");
        Assert.Contains("RoR2/Base/Core/PlayerMaster.prefab: TrackedInventory", prefabs);
        Assert.Contains("RoR2/Base/UI/ItemIcon.prefab: IconBehaviour(Item)", prefabs);
        // The simple HUD gets one equipment icon behaviour and four skill-slot behaviours, one for
        // each of the four skill slots.
        Assert.Contains("RoR2/Base/UI/HUDSimple.prefab: IconBehaviour(Equip), IconBehaviour(SkillSlot), IconBehaviour(SkillSlot), IconBehaviour(SkillSlot), IconBehaviour(SkillSlot)", prefabs);
        Assert.Contains("RoR2/Base/UI/ScoreboardStrip.prefab: IconBehaviour(Equip), PlayerTooltip, IconBehaviour(Misc)", prefabs);
        Assert.Contains("RoR2/Base/Toolbot/ToolbotBody.prefab: ToolbotStance", prefabs);
        Assert.Contains("RoR2/DLC3/DLC3RunBehavior.prefab: SharedSufferingAddOn", prefabs);
        // The registered language string still holds the raw {VALUE(DAMAGE)} placeholder, which is
        // filled in when a tooltip is built.
        Assert.Contains("language: Damage dealt: <style=cIsDamage>{VALUE(DAMAGE)}</style>", Example.Section(output, "Startup phases"));
    }

    [Fact]
    public void EveryHookIsAppliedButTheGameILCopies()
    {
        var output = Example.Run();
        // Group 1 captures the number of hooks applied and group 2 the number that failed.
        var summary = Regex.Match(output, @"(\d+) hooks applied, (\d+) failed");
        // Counts attributes named HookAttribute that have at least one constructor argument, on
        // the static methods declared by every type in the plugin's assembly.
        var targeted = typeof(ItemStatistics.ItemStatisticsPlugin).Assembly.GetTypes()
            .SelectMany(a => a.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            .SelectMany(a => a.CustomAttributes)
            .Count(a => a.AttributeType.Name == "HookAttribute" && a.ConstructorArguments.Count > 0);
        // Generators (SourceHooks.Apply, the priority brackets, ...) add the rest; copying the game's IL can't work on the stand-in.
        Assert.True(int.Parse(summary.Groups[1].Value) > targeted);
        Assert.Equal("2", summary.Groups[2].Value);
        // Both lists are sorted, so the order in which failures are logged does not matter. The
        // pattern keeps the method name that follows "Type.".
        Assert.Equal(new[] { "LookingGlass_CreateModified", "GenerateBulletDealDamage" }.OrderBy(a => a),
            Regex.Matches(output, @"Failed to apply hook \w+\.(\w+)").Cast<Match>().Select(a => a.Groups[1].Value).OrderBy(a => a));
    }

    [Fact]
    public void StartupPhaseFillsRegistryAndPrefabs()
    {
        var output = Example.Run();
        var startup = Example.Section(output, "Startup phases");
        Assert.Contains("tracked definitions: 146", startup);
        Assert.Contains("combat buff trackers: 9", startup);
        Assert.Contains("headhunter copies: 5", startup);
        var prefabs = Example.Section(output, "Prefabs the plugin edited");
        Assert.Contains("RoR2/Base/Dagger/DaggerProjectile.prefab: ProcComponent(ITEM_DAGGER_NAME)", prefabs);
        Assert.Contains("RoR2/Base/Engi/EngiTurretBody.prefab: MinionComponent(Skill.Special)", prefabs);
    }

    [Fact]
    public void ReloadCommandRereadsTheConfigFile()
    {
        var console = Example.Section(Example.Run(), "Console");
        // The Console section holds exactly the confirmation and the re-read value, which changes
        // from the default Never to WhenNotInInventory.
        Assert.Equal(new[] { "ItemStatistics config reloaded", "Reset on Stack Changed after reload: WhenNotInInventory" }, console);
    }

    [Fact]
    public void RiskOfOptionsGetsTheEntriesOnlyWhenLoaded()
    {
        Assert.Equal(new[] { "ChoiceOption: Reset on Stack Changed = Never", "KeyBindOption: Reset Spam Key = LeftControl", "KeyBindOption: Reset All Key = F5 + LeftControl", "icon: set" },
            Example.Section(Example.Run(), "Risk Of Options"));
        // Without Risk Of Options only "icon: none" is printed, yet the config file still has its
        // entries, so binding the config does not depend on that mod.
        var without = Example.Run("--no-riskofoptions");
        Assert.Equal(new[] { "icon: none" }, Example.Section(without, "Risk Of Options"));
        Assert.Contains("Reset All Key = F5 + LeftControl", Example.Section(without, "Config file"));
    }
}

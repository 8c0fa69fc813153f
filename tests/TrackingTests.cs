using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

/// <summary>
/// What the player reads after the example's hits (dagger 100 + 50, primary skill 80, saw 60, missile 40, turret 70,
/// medkit heal 30). Player totals are fed only by IL hooks into the game's bodies, which the stand-in game lacks, so
/// portions print NaN.
/// </summary>
public class TrackingTests
{
    static readonly string output = Example.Run();

    [Fact]
    public void IconTooltipsShowWhatTheHitsCredited()
    {
        var items = string.Join("\n", Example.Section(output, "Item icons"));
        Assert.Contains("ITEM_DAGGER_NAME:\nDamage dealt: <style=cIsDamage>150</style> (NaN)", items);
        Assert.Contains("ITEM_MEDKIT_NAME:\nHealing: <style=cIsHealing>30</style>", items);
        Assert.Contains("ITEM_MISSILE_NAME:\nProc chance: <style=cIsUtility>NaN</style>\nDamage dealt: <style=cIsDamage>40</style>", items);
        Assert.Equal(new[] { "Damage dealt: <style=cIsDamage>60</style> (NaN)" }, Example.Section(output, "Equipment icon"));
        Assert.Equal(new[] { "Primary: ", "Damage dealt: <style=cIsDamage>80</style> (NaN)", "Secondary: ", "Utility: ", "Special: ", "Damage dealt: <style=cIsDamage>70</style> (NaN)" },
            Example.Section(output, "Skill icons"));
    }

    [Fact]
    public void ScoreboardAndGameEndPlayerTooltipsListMiscAndSkills()
    {
        var expected = new[]
        {
            "Minion damage: <style=cIsDamage>0</style> (NaN)", "Regeneration: <style=cIsHealing>0</style> (0.0%)",
            "Barrier blocked: <style=cIsUtility>0</style>", "Shield blocked: <style=cIsUtility>0</style>",
            "<color=#eba36c>LOADOUT_SKILL_PRIMARY </color>Damage dealt: <style=cIsDamage>80</style> (NaN)",
            "<color=#eba36c>LOADOUT_SKILL_SPECIAL </color>Damage dealt: <style=cIsDamage>70</style> (NaN)",
        };
        Assert.Equal(expected, Example.Section(output, "Scoreboard player"));
        // The game ends after the resets and the other mod's credits.
        var gameEnd = Example.Section(output, "Game end report");
        Assert.Equal("player: " + expected[0], gameEnd[0]);
        Assert.Contains("<color=#eba36c>LOADOUT_SKILL_PRIMARY </color>Damage dealt: <style=cIsDamage>45</style> (NaN)", gameEnd);
        Assert.Contains("ITEM_GOLDONHURT_NAME: Gold earned: <style=cIsUtility>12</style>", gameEnd);
    }

    [Fact]
    public void DisabledMasterLogsItsTrackers()
    {
        var summary = Example.Section(output, "Log summary");
        Assert.Equal("[Message:ItemStatistics] ------------- Printing Host's 15 trackers --------------------------", summary[0]);
        Assert.Contains("- ITEM_DAGGER_NAME: 2\nDamage dealt: 0 (NaN)", string.Join("\n", summary));
        Assert.Contains("- ITEM_GOLDONHURT_NAME: 1\nGold earned: 12", string.Join("\n", summary));
    }

    [Fact]
    public void PublicApiCreditsAnotherModsItem()
    {
        var api = Example.Section(output, "Public API");
        Assert.Equal("undefined tracker def refused: flags must be non-zero", api[0]);
        Assert.Contains("[Error  :ItemStatistics] Invalid call 'AddGold' on ITEM_DAGGER_NAME. Requires flag Gold, but tracker is Damage", api);
        Assert.Contains("combat buff trackers: 10", api);
        Assert.Contains("found the player's tracker: True", api);
        // A 20 hit through the API's prefab tracker and 5 credited directly; the hit's success and one credited,
        // against two credited attempts.
        Assert.Contains("other mod's item: Proc chance: <style=cIsUtility>100%</style>\nDamage dealt: <style=cIsDamage>25</style>", string.Join("\n", api));
        Assert.Contains("gold item: Gold earned: <style=cIsUtility>12</style>", api);
    }

    [Fact]
    public void LookingGlassHooksAreTriedOnlyWhenItIsLoaded()
    {
        // The tooltip copy is made from LookingGlass's own method; the stand-in has none of its IL to edit.
        Assert.Contains("DMD<CreateToolTip>::CreateToolTip(RoR2.UI.TooltipProvider,RoR2.PickupDef,RoR2.Inventory,ItemStatistics.Components.TrackedInventory)", output);
        var without = Example.Run("--no-lookingglass");
        Assert.DoesNotContain("LookingGlass_CreateModified", without);
        Assert.Matches(@"\d+ hooks applied, 1 failed", without);
    }
}

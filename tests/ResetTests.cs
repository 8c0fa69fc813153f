/*
 * Checks each reset path by reading labelled sections of the example's printed output, and covers
 * a reset sent from a client in a separate run started with "--client".
 */
using Xunit;

/// <summary>
/// The resets of the example's run: each tooltip drops to zero and counts again after the next hit or heal.
/// </summary>
public class ResetTests
{
    /// <summary>
    /// One run is shared by every fact here, so the sections hold the values after that run's whole
    /// sequence of hits, heals and resets.
    /// </summary>
    static readonly string output = Example.Run();

    [Fact]
    public void RightClickResetsTheIconsTracker()
    {
        // The dagger drops from 150 to 0 and then counts a later 30 hit from zero. The player's
        // regeneration percentage becomes 0.0% rather than NaN.
        Assert.Equal(new[]
        {
            "dagger before: Damage dealt: <style=cIsDamage>150</style> (NaN)",
            "dagger after: Damage dealt: <style=cIsDamage>0</style> (NaN)",
            "dagger after a 30 hit: Damage dealt: <style=cIsDamage>30</style> (NaN)",
            "player before: Regeneration: <style=cIsHealing>10</style> (25%)",
            "player after: Regeneration: <style=cIsHealing>0</style> (0.0%)",
        }, Example.Section(output, "Right-click reset"));
    }

    [Fact]
    public void SpamKeyResetsTheHoveredIconOnlyWhileHeld()
    {
        // The section is joined with newlines so that a tooltip spanning several lines can be
        // matched as one string.
        var spam = string.Join("\n", Example.Section(output, "Reset spam key"));
        Assert.Contains("missile, hovered: Proc chance: <style=cIsUtility>NaN</style>\nDamage dealt: <style=cIsDamage>40</style>", spam);
        // The same missile tooltip reads 40 while only hovered and 0 while the key is held.
        Assert.Contains("missile, hovered with the key held: Proc chance: <style=cIsUtility>NaN</style>\nDamage dealt: <style=cIsDamage>0</style>", spam);
    }

    [Fact]
    public void ResetAllKeyRestartsEveryTracker()
    {
        // Reset-all clears the dagger as well as the equipment, and the primary skill counts its
        // 45 hit from zero.
        Assert.Equal(new[]
        {
            "equipment before: Damage dealt: <style=cIsDamage>60</style> (NaN)",
            "equipment after: Damage dealt: <style=cIsDamage>0</style> (NaN)",
            "dagger after: Damage dealt: <style=cIsDamage>0</style> (NaN)",
            "primary skill after a 45 hit: Damage dealt: <style=cIsDamage>45</style> (NaN)",
        }, Example.Section(output, "Reset all key"));
    }

    [Fact]
    public void StackChangeDropsTheTrackerOfAnItemNoLongerHeld()
    {
        // Once the medkit leaves the inventory, its tracker is gone. Giving the item again starts
        // a new tracker at 0 instead of restoring the old 10.
        Assert.Equal(new[]
        {
            "medkit before: Healing: <style=cIsHealing>10</style>",
            "medkit removed: no tracker",
            "medkit given again: Healing: <style=cIsHealing>0</style>",
        }, Example.Section(output, "Reset on stack change"));
    }

    [Fact]
    public void ResetAskedByAClientReachesTheHostAndComesBack()
    {
        // Both sides show 20 before and 0 after, so a reset started by the client is applied on
        // the host and reaches the client again.
        Assert.Equal(new[]
        {
            "before: host Damage dealt: <style=cIsDamage>20</style> (NaN), client Damage dealt: <style=cIsDamage>20</style> (NaN)",
            "after: host Damage dealt: <style=cIsDamage>0</style> (NaN), client Damage dealt: <style=cIsDamage>0</style> (NaN)",
        }, Example.Section(Example.Run("--client"), "Reset asked by the client"));
    }
}

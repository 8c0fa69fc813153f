/*
 * Checks the panel through the lines that the example's default run prints under each heading,
 * read with Example.Section. Example.Run caches output per argument string, so all these tests
 * share one process run and only read its text. The checks cover the panel count and its
 * visibility around the scoreboard and game over, the row list, legend and graph summary, a row
 * click, the target dropdown, the time sliders, and the toggles, drag and config reload.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

public class PanelTests
{
    static string[] Section(string title) => Example.Section(Example.Run(), title);

    [Fact]
    public void OnePanelPerHudShownWithTheScoreboardOrAtGameOver()
    {
        Assert.Equal("panels: 1 for 1 HUD, shown with the scoreboard open: True", Section("Panel")[0]);
        var closed = Section("Panel closed");
        Assert.Contains("shown after the scoreboard closed: False", closed);
        Assert.Contains("panels: 2 for 2 HUDs, shown: False, False", closed);
        Assert.Contains("player tooltips on the scoreboard row prefab: 1", closed);
        Assert.Contains("game over, scoreboard opened and closed again, shown: True, True", closed);
    }

    [Fact]
    public void ListAndGraphDrawOneLinePerSelectedEntry()
    {
        var panel = Section("Panel");
        // Skip(2) passes the panel count line and one more line. The next six lines are the five
        // rows and then the legend, in that order.
        Assert.Equal(new[] { "row [x] Infinity%  Skill.Primary", "row [x] Infinity%  Skill.Special", "row [ ] Infinity%  ITEM_DAGGER_NAME",
            "row [ ] Infinity%  ITEM_MISSILE_NAME", "row [ ] Infinity%  EQUIPMENT_SAW_NAME", "legend: Skill.Primary ff0000, Skill.Special 00ff00" }, panel.Skip(2).Take(6));
        // Pixel counts are matched loosely; the third graph entry appears only as the colour
        // ffff00.
        Assert.Matches(@"^graph 512x256: Skill\.Special \d+px, Skill\.Primary \d+px, ffff00 \d+px$", panel[8]);
    }

    [Fact]
    public void ClickedRowJoinsTheGraphAndItsIdIsSaved()
    {
        var click = Section("Panel row click");
        Assert.Equal("right after the click: row [x] Infinity%  ITEM_DAGGER_NAME", click[0]);
        Assert.Contains("row [x] Infinity%  ITEM_DAGGER_NAME", click);
        Assert.Contains("legend: Skill.Primary ff0000, Skill.Special 00ff00, ITEM_DAGGER_NAME 0000ff", click);
        Assert.Matches(@"ITEM_DAGGER_NAME \d+px", click.Last());
        // The saved ids are split on ", " and must include the dagger's id; the 0 is
        // StringSplitOptions.None.
        var saved = Regex.Match(string.Join("\n", Section("Panel closed")), @"saved ids: (.*); the dagger's: (\d+)");
        Assert.Contains(saved.Groups[2].Value, saved.Groups[1].Value.Split(new[] { ", " }, 0));
    }

    [Fact]
    public void TargetDropdownShowsEachPlayerAndGlobal()
    {
        var target = string.Join("\n", Section("Panel target"));
        Assert.StartsWith("targets: Global, Host, Guest; shown: Global", target);
        // Joining with newlines lets Contains check that each chosen line is immediately followed
        // by the expected row or legend.
        Assert.Contains("-- Host chosen: Period: Full, Timestamp: Now\nrow [x] Infinity%  Skill.Primary", target);
        Assert.Contains("-- Guest chosen: Period: Full, Timestamp: Now\nlegend: none\ngraph 512x256: nothing drawn", target);
        Assert.Contains("-- Global chosen: Period: Full, Timestamp: Now\nrow [x] 0% Host\nrow [x] 0% Guest\n", target);
    }

    [Fact]
    public void SlidersSetTheTimeWindowOfPanelAndTooltips()
    {
        var sliders = string.Join("\n", Section("Panel sliders"));
        // A one-minute window ending now holds no dagger damage. Moving the timestamp back to 0.25
        // brings the 150 damage and its graph line into view.
        Assert.Matches(@"-- period slider at 5: Period: 01:00, Timestamp: Now\n(row .*\n)+legend: .*\ngraph 512x256: nothing drawn\ndagger tooltip: Damage dealt: <style=cIsDamage>0</style>", sliders);
        Assert.Matches(@"-- timestamp slider at 0.25: Period: 01:00, Timestamp: 00:\d\d\n(.*\n)+graph 512x256: ITEM_DAGGER_NAME \d+px.*\ndagger tooltip: Damage dealt: <style=cIsDamage>150</style>", sliders);
        Assert.Contains("-- sliders back: Period: Full, Timestamp: Now", sliders);
    }

    [Fact]
    public void TogglesAndDragAreSavedAndAConfigReloadReachesTheOpenPanel()
    {
        var toggles = Section("Panel toggles");
        // Skip(6).Take(2) picks the seventh and eighth printed lines: the graph hiding and the
        // saved visibility.
        Assert.Equal(new[] { "graph hidden", "Visible = false" }, toggles.Skip(6).Take(2));
        Assert.Equal("Visible = true; Include total = false", toggles.Last());
        Assert.Equal(new[] { "panel at (150.00, 370.00, 0.00), graph at (150.00, 370.00, 0.00)", "Position x = 150; Position y = 370" }, Section("Panel drag"));
        Assert.Contains("panel at (400.00, 370.00, 0.00), graph at (400.00, 370.00, 0.00)", Section("Panel config reload"));
    }
}

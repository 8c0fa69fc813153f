// Tests the tooltip rules of Storage.Tracker: each placeholder SOURCE picks its tracker sum and
// totals sum, each FORMAT renders the pair, "?" drops a line whose sum is zero, TrackerStatics'
// edge cases, and Reset emptying the sums.
using System.Globalization;
using ItemStatistics;
using ItemStatistics.Storage;
using UnityEngine;
using Xunit;

/// <summary>
/// The named collection stops these facts from running in parallel with other classes in that
/// collection, since they change the static TimeState.
/// </summary>
[Collection("TimeState")]
public class TooltipRulesTests
{
    /// <summary>
    /// xUnit builds a new instance for each fact, so this setup runs before every test.
    /// </summary>
    public TooltipRulesTests()
    {
        // The invariant culture makes numbers use "." as the decimal separator that the expected
        // strings contain.
        CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
        TimeState.ResetStaticTime(0.5f);
        // The time range is widened to both infinities before each test.
        TimeState.time_range = new Vector2(float.NegativeInfinity, float.PositiveInfinity);
    }

    [Fact]
    public void DamageFormatsMeasureTheTrackerAgainstTotalDamage()
    {
        var tracker = new Tracker(TrackerFlags.Damage);
        var totals = new Totals();
        // The tracker sums 100 plus 150 = 250, added at two different current times, against a
        // damage total of 1000.
        tracker.AddDamage(100f);
        totals.add_damage(1000f);
        TimeState.current_time = 1f;
        tracker.AddDamage(150f);

        var tooltip = tracker.GetTooltip(in totals, new[]
        {
            "{PORTION(DAMAGE)}",
            "{INCREASE(DAMAGE)}",
            "{REDUCTION(DAMAGE)}",
            "Dealt {VALUE(DAMAGE)} dmg",
            "{FOO(DAMAGE)}",
        });

        // Worked numbers: the portion is 250/1000 = 25%, the increase is 250/(1000-250) = 33%, and
        // the reduction is 250/(1000+250) = 20%. The unknown format FOO prints "UNDEFINED:"
        // followed by its placeholder.
        Assert.Equal("25%\n33%\n20%\nDealt 250 dmg\nUNDEFINED:{FOO(DAMAGE)}", tooltip);
    }

    [Fact]
    public void SourcesPickTheirTotalsAndQuestionMarkDropsZeroLines()
    {
        var shared = new Tracker(TrackerFlags.Block);
        var totals = new Totals();
        shared.AddBlocked(30f);
        totals.add_blocked(120f);
        totals.add_healing(60f);
        totals.add_gold(300u);
        // The same tracker sum of 30 is divided by each source's own total: 30/120 blocked, 30/60
        // healing and 30/300 gold.
        Assert.Equal("25%\n50%\n10%", shared.GetTooltip(in totals, new[] { "{PORTION(BLOCK)}", "{PORTION(HEAL)}", "{PORTION(GOLD)}" }));

        var procs = new Tracker(TrackerFlags.Attempt);
        for (int i = 0; i < 4; i++)
        {
            procs.AddAttempt();
        }
        // With four attempts and no success, CHANCE(?) drops its line, while RATE() prints 0.00.
        Assert.Equal("0.00", procs.GetTooltip(in totals, new[] { "{CHANCE(?)}", "{RATE()}" }));
        procs.AddSuccess();
        // After one success in four attempts: chance 25%, rate 0.25, count 1.
        Assert.Equal("25%\n0.25\n1 of 4", procs.GetTooltip(in totals, new[] { "{CHANCE(?)}", "{RATE()}", "{COUNT()} of 4" }));

        var none = new Tracker(TrackerFlags.Damage | TrackerFlags.Attempt);
        none.AddAttempt();
        // Both ? placeholders are zero (no damage, no success), so both lines drop and only the
        // plain text line remains.
        Assert.Equal("kept", none.GetTooltip(in totals, new[] { "{VALUE(DAMAGE?)} dmg", "{COUNT(?)} procs", "kept" }));
    }

    [Fact]
    public void StatisticsEdgeCases()
    {
        Assert.Equal("NaN", TrackerStatics.IncreaseToString(1f, 0f));
        Assert.Equal("Max", TrackerStatics.IncreaseToString(1f, 1f));
        Assert.Equal("1.0%", TrackerStatics.IncreaseToString(0.01f, 1f));
        Assert.Equal("-50.0%", TrackerStatics.IncreaseToString(-0.5f, 1f));

        Assert.Equal("100%", TrackerStatics.ReductionToString(1f, 0f));
        Assert.Equal("NaN", TrackerStatics.ReductionToString(0f, 0f));
        // A reduction of -1 against a total of 1 gives -1/(1-1), which prints "Min". Likewise, an
        // increase with a portion of 1 prints "Max".
        Assert.Equal("Min", TrackerStatics.ReductionToString(-1f, 1f));

        Assert.Equal("NaN", TrackerStatics.PortionToString(1f, 0f));
        Assert.Equal("1.0%", TrackerStatics.PortionToString(1f, 100f));

        Assert.Equal("NaN", TrackerStatics.ChanceToString(1u, 0u));
        Assert.Equal("5.0%", TrackerStatics.ChanceToString(1u, 20u));

        Assert.Equal("NaN", TrackerStatics.RateToString(1u, 0u));
        Assert.Equal("2.5", TrackerStatics.RateToString(5u, 2u));
        // The rate is shown with fewer decimals as it grows: 5/2 prints 2.5 and 50/2 prints 25.
        Assert.Equal("25", TrackerStatics.RateToString(50u, 2u));
    }

    [Fact]
    public void ResetEmptiesTheSums()
    {
        var tracker = new Tracker(TrackerFlags.Damage);
        var totals = new Totals();
        tracker.AddDamage(250f);
        // Reset clears the 250, and the 5 added after it starts from zero instead of stacking on
        // the old sum.
        tracker.Reset();
        Assert.Equal("0", tracker.GetTooltip(in totals, new[] { "{VALUE(DAMAGE)}" }));
        TimeState.current_time = 1f;
        tracker.AddDamage(5f);
        Assert.Equal("5", tracker.GetTooltip(in totals, new[] { "{VALUE(DAMAGE)}" }));
    }
}

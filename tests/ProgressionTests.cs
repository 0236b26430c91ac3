/*
 * Checks the pure progression arithmetic: the XP curve and how grants carry over levels and award
 * points. It also covers the bounds on saved XP, measuring a grant from the game's level and XP
 * before and after, and how an investment spends a point only when the stat change succeeds.
 */
namespace CaveCrawlersTweaks.Tests;

/// <summary>The XP curve, progression, the original-credit measure and the investment.</summary>
public class ProgressionTests
{
    [Fact]
    public void XpCarriesOverLevelByLevelAndInBulkAtThePlateau()
    {
        var progression = new SoloLevelingProgression();
        // Level 1 needs 100, so 150 XP gives level 2 with 50 carried over and 5 points.
        Assert.Equal(new ProgressionSnapshot(2, 50d, SoloLevelingXpCurve.Required(2), 5), progression.AddXp(150));
        Assert.Equal(120.05, SoloLevelingXpCurve.Required(2), 2);
        progression.Restore(new ProgressionSnapshot(30, 0d, 0d, 0));
        // From level 30, 50000 XP buys two plateau levels and leaves 10000, which puts the plateau
        // cost at 20000. Two levels give 10 points.
        Assert.Equal(new ProgressionSnapshot(32, 10000d, SoloLevelingXpCurve.Plateau, 10), progression.AddXp(50000));
    }

    [Fact]
    public void AnOverflowingGrantLeavesTheStateUnchanged()
    {
        var progression = new SoloLevelingProgression();
        progression.Restore(new ProgressionSnapshot(30, 0d, 0d, 0));
        var before = progression.Snapshot;
        // The failed grant must not leave a partial level or point change.
        Assert.Throws<OverflowException>(() => progression.AddXp(1e300));
        Assert.Equal(before, progression.Snapshot);
        // A zero grant is refused as out of range.
        Assert.Throws<ArgumentOutOfRangeException>(() => progression.AddXp(0));
    }

    [Fact]
    public void SavedXpMustStayBelowTheLevelsBound()
    {
        // Saved XP must be strictly below what its level needs. The plateau amount is too much at
        // level 30 but fits at level 31.
        Assert.False(SoloLevelingXpCurve.ValidSavedXp(30, SoloLevelingXpCurve.Plateau));
        Assert.True(SoloLevelingXpCurve.ValidSavedXp(31, SoloLevelingXpCurve.Plateau));
        Assert.False(SoloLevelingXpCurve.ValidSavedXp(31, 100d * Math.Pow(1.2, 30) * 1.0001));
        // Level 1 XP of 100 equals level 1's requirement, so the restore throws.
        Assert.Throws<InvalidOperationException>(() => new SoloLevelingProgression().Restore(new ProgressionSnapshot(1, 100d, 0d, 0)));
    }

    [Fact]
    public void TheOriginalCreditAddsBackWhatLevelUpsConsumed()
    {
        // Going from level 1 with 40 to level 2 with 90 used up the 100 that level 1 needed, so 90
        // + 100 - 40 = 150.
        Assert.Equal(150d, OriginalXpCredit.Measure(1, 40f, 2, 90f, level => 100f * level));
        // A falling level, or a level that needs no XP, cannot be measured.
        Assert.Throws<InvalidOperationException>(() => OriginalXpCredit.Measure(2, 0f, 1, 0f, level => 100f));
        Assert.Throws<InvalidOperationException>(() => OriginalXpCredit.Measure(1, 0f, 2, 0f, level => 0f));
    }

    [Fact]
    public void AnInvestmentKeepsThePointOnlyWhenTheStatIsApplied()
    {
        var progression = new SoloLevelingProgression();
        progression.AddXp(150);
        var investment = new AttributeInvestment<StatType>();
        // When applying the stat reports failure, the point is kept. An exception from it
        // propagates.
        Assert.False(investment.TryInvest(progression, StatType.Damage, () => false));
        Assert.Throws<InvalidOperationException>(() => investment.TryInvest(progression, StatType.Damage, () => throw new InvalidOperationException()));
        // A purchase from inside a purchase is refused.
        Assert.False(investment.TryInvest(progression, StatType.Damage, () => investment.TryInvest(progression, StatType.Crit, () => true)));
        Assert.Equal((5L, 0L), (progression.Snapshot.FreePoints, investment.Points(StatType.Damage)));
        Assert.True(investment.TryInvest(progression, StatType.Damage, () => true));
        // Only the successful apply moves one point from free to Damage.
        Assert.Equal((4L, 1L), (progression.Snapshot.FreePoints, investment.Points(StatType.Damage)));
    }

    [Fact]
    public void TheLimitCheckHoldsTheBoundsAndRefusesALostStep()
    {
        // 99 + 1 reaches the maximum of 100 and passes; from 100 the step would exceed it.
        Assert.True(AttributeInvestment<StatType>.WithinLimits(99f, 1f, false, 0f, true, 100f));
        Assert.False(AttributeInvestment<StatType>.WithinLimits(100f, 1f, false, 0f, true, 100f));
        Assert.False(AttributeInvestment<StatType>.WithinLimits(-5f, 1f, true, 0f, false, 0f));
        // At 1e8 a float cannot hold a step of 1, so the step would be lost and is refused.
        Assert.False(AttributeInvestment<StatType>.WithinLimits(1e8f, 1f, false, 0f, false, 0f));
    }
}

/*
 * Checks AttributeBonusLedger, which records stat bonuses for each player identity and applies or
 * removes them through the read and add delegates it is given. An addition counts as confirmed
 * only when the stat is read back changed. Unconfirmed or half-undone changes block later retries
 * and removals. Also checks LocalPlayerReadiness, which decides from frame numbers or a spawn end
 * when a player is ready.
 */
namespace CaveCrawlersTweaks.Tests;

/// <summary>The bonus ledger and the local player's readiness.</summary>
public class LedgerTests
{
    private static readonly PlayerIdentity First = new(1, 1), Second = new(2, 2);

    /// <summary>
    /// An in-memory stat table: unset stats read as 0, and Refuse lets a test make chosen additions
    /// throw.
    /// </summary>
    private sealed class Store
    {
        internal readonly Dictionary<StatType, float> Values = new();
        internal Func<StatType, float, bool> Refuse = (_, _) => false;
        internal float Read(StatType stat) => Values.GetValueOrDefault(stat);
        internal void Add(StatType stat, float amount)
        {
            if (Refuse(stat, amount)) throw new InvalidOperationException("refused");
            Values[stat] = Read(stat) + amount;
        }
    }

    [Fact]
    public void AConfirmedBonusIsReappliedOnlyToAnInstanceThatLacksIt()
    {
        var ledger = new AttributeBonusLedger<StatType>();
        var first = new Store();
        // The read goes from 0 to 0.2, so the addition is confirmed.
        Assert.True(ledger.AddBonus(First, StatType.Damage, 0.2f, first.Read, first.Add).Confirmed);
        // First's store already holds the bonus, so nothing is reapplied. Second's store lacks it
        // and gets the 0.2 added and confirmed.
        Assert.Empty(ledger.Reapply(First, first.Read, first.Add));
        var second = new Store();
        Assert.True(Assert.Single(ledger.Reapply(Second, second.Read, second.Add)).Confirmed);
        Assert.Equal(0.2f, second.Values[StatType.Damage]);
        // Removal adds the negative amount back to 0, and afterwards only Second still holds the
        // bonus.
        Assert.True(ledger.TryRemoveAll(First, first.Read, first.Add, out _));
        Assert.Equal(0f, first.Values[StatType.Damage]);
        Assert.Equal([Second], ledger.OutstandingIdentities);
    }

    [Fact]
    public void AnUnconfirmedAdditionBlocksRetryAndRemoval()
    {
        var ledger = new AttributeBonusLedger<StatType>();
        var store = new Store();
        // The stat stays where it was, so the addition cannot be confirmed.
        Assert.False(ledger.AddBonus(First, StatType.Crit, 1f, store.Read, (_, _) => { }).Confirmed);
        // The earlier unconfirmed addition blocks a retry, even with a working add.
        Assert.Contains("retry blocked", ledger.AddBonus(First, StatType.Crit, 1f, store.Read, store.Add).Warning);
        Assert.False(ledger.TryRemoveAll(First, store.Read, store.Add, out var reason));
        Assert.Contains("uncertain", reason);
        // An unconfirmed addition does not count toward the total.
        Assert.Equal(0f, ledger.Total(StatType.Crit));
    }

    [Fact]
    public void AFailedRemovalPutsBackWhatWasRemoved()
    {
        var ledger = new AttributeBonusLedger<StatType>();
        var store = new Store();
        ledger.AddBonus(First, StatType.Damage, 1f, store.Read, store.Add);
        ledger.AddBonus(First, StatType.Crit, 1f, store.Read, store.Add);
        // Only taking Crit away throws, so the Damage removal that succeeded must be undone,
        // leaving both stats at 1.
        store.Refuse = (stat, amount) => stat == StatType.Crit && amount < 0;
        Assert.False(ledger.TryRemoveAll(First, store.Read, store.Add, out var reason));
        Assert.StartsWith("Removal failed; previously removed values were restored", reason);
        Assert.Equal((1f, 1f), (store.Values[StatType.Damage], store.Values[StatType.Crit]));

        // When putting back fails too, the instance is held as uncertain.
        store.Refuse = (stat, amount) => stat == StatType.Crit || amount > 0;
        Assert.False(ledger.TryRemoveAll(First, store.Read, store.Add, out reason));
        Assert.Contains("could not be fully confirmed", reason);
        Assert.False(ledger.TryRemoveAll(First, store.Read, store.Add, out reason));
        Assert.Contains("uncertain", reason);
    }

    [Fact]
    public void SavedTotalsAreRestoredOnlyIntoAnUntouchedLedger()
    {
        var ledger = new AttributeBonusLedger<StatType>();
        // Negative totals are refused, and a second restore is refused once totals are in.
        Assert.Throws<InvalidOperationException>(() => ledger.RestoreTotals(new Dictionary<StatType, float> { [StatType.Damage] = -1f }));
        ledger.RestoreTotals(new Dictionary<StatType, float> { [StatType.Damage] = 0.4f });
        Assert.Throws<InvalidOperationException>(() => ledger.RestoreTotals(new Dictionary<StatType, float>()));
    }

    [Fact]
    public void APlayerIsReadyOnTwoConsecutiveFramesOrOnceItsSpawnEnded()
    {
        var readiness = new LocalPlayerReadiness();
        // Frame 10 seen twice is one frame, not two.
        Assert.False(readiness.Observe(First, 10));
        Assert.False(readiness.Observe(First, 10));
        // Frames 10 and 11 are consecutive, so First is ready.
        Assert.True(readiness.Observe(First, 11));
        // Frame 13 skips 12, so readiness starts over.
        Assert.False(readiness.Observe(First, 13));
        Assert.False(readiness.Observe(Second, 14));
        Assert.False(readiness.Observe(null, 15));
        readiness.MarkSpawnEnd(Second);
        // After MarkSpawnEnd, Second is ready at frame 16 without a consecutive earlier frame.
        Assert.True(readiness.Observe(Second, 16));
    }
}

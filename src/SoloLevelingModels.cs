/*
 * Two pieces of player bookkeeping share the PlayerIdentity key, which pairs a native pointer with
 * an instance id. LocalPlayerReadiness takes one observation per frame and says when a local
 * player instance may be acted on. AttributeBonusLedger keeps a bonus total per stat and, for each
 * instance, how much of each total was written and which stats are in doubt. RestoreTotals must
 * run first; Reapply and AddBonus then push totals into the game through the caller's readStored
 * and add callbacks, and TryRemoveAll reverses them. Every write is checked by reading the value
 * back, and a busy flag rejects reentrant calls made from inside those callbacks.
 */
using System.Linq;

namespace CaveCrawlersTweaks;

internal readonly record struct PlayerIdentity(System.IntPtr Pointer, int InstanceId);

/// <summary>
/// Reports a local player instance as ready once its spawn has ended or it has been
/// observed on two consecutive frames.
/// </summary>
internal sealed class LocalPlayerReadiness
{
    /// <summary>
    /// Identities whose spawn end was reported; entries are never removed, so such an identity
    /// counts as ready on every later observation.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<PlayerIdentity> spawnEnded = new();
    private PlayerIdentity? candidate;
    private int stableFrames;
    /// <summary>
    /// Starts at -1, but the first observation still restarts the count because candidate is null.
    /// </summary>
    private int lastFrame = -1;

    internal void MarkSpawnEnd(PlayerIdentity identity) => spawnEnded.Add(identity);

    /// <summary>
    /// Returns true when the identity had its spawn end marked or was seen on two consecutive
    /// frames. Seeing X at frame 10 gives 1 (false) and at frame 11 gives 2 (true), but seeing it
    /// next at frame 13 restarts at 1. Repeats within one frame leave the count unchanged, and a
    /// null observation clears the candidate.
    /// </summary>
    internal bool Observe(PlayerIdentity? validLocalIdentity, int frame)
    {
        if (validLocalIdentity is null)
        {
            candidate = null;
            stableFrames = 0;
            lastFrame = frame;
            return false;
        }
        // A different identity, a frame that goes backwards or a skipped frame all restart
        // counting from this observation.
        if (candidate != validLocalIdentity || frame < lastFrame || frame - lastFrame > 1)
        {
            candidate = validLocalIdentity;
            stableFrames = 1;
        }
        else if (frame != lastFrame)
        {
            // Capped at 2 because only reaching 2 matters, and the count cannot grow without
            // bound.
            stableFrames = System.Math.Min(2, stableFrames + 1);
        }
        lastFrame = frame;
        return spawnEnded.Contains(validLocalIdentity.Value) || stableFrames >= 2;
    }
}

/// <summary>
/// Outcome of one stat write: Amount is the change confirmed in storage, 0 when not confirmed, and
/// Warning explains a failure or a confirmed write whose add call threw.
/// </summary>
internal readonly record struct BonusOperation<TStat>(
    TStat Stat,
    float Amount,
    bool Confirmed,
    string Warning);

/// <summary>
/// Tracks persistent stat bonuses and which of them were applied to each player instance.
/// Saved totals must be restored before any player operation.
/// </summary>
internal sealed class AttributeBonusLedger<TStat>
{
    /// <summary>
    /// Per-instance record: Applied is how much of each stat's total is confirmed on that instance,
    /// and Uncertain holds stats whose last write could not be verified; those are skipped by
    /// Reapply and block AddBonus and TryRemoveAll.
    /// </summary>
    private sealed class InstanceReceipt
    {
        internal readonly System.Collections.Generic.Dictionary<TStat, float> Applied = new();
        internal readonly System.Collections.Generic.HashSet<TStat> Uncertain = new();
    }

    private readonly System.Collections.Generic.Dictionary<TStat, float> totals = new();
    private readonly System.Collections.Generic.Dictionary<PlayerIdentity, InstanceReceipt> receipts = new();
    /// <summary>
    /// Set while callbacks run, so a callback that re-enters the ledger gets an empty or rejected
    /// result instead of changing totals or receipts in the middle of an iteration.
    /// </summary>
    private bool busy;

    /// <summary>
    /// Instances that still carry bonuses or unresolved doubt; instances whose receipt is empty are
    /// not listed.
    /// </summary>
    internal System.Collections.Generic.IEnumerable<PlayerIdentity> OutstandingIdentities =>
        receipts
            .Where(p => p.Value.Applied.Count > 0 || p.Value.Uncertain.Count > 0)
            .Select(p => p.Key);

    internal void RestoreTotals(System.Collections.Generic.IReadOnlyDictionary<TStat, float> saved)
    {
        // Allowed only on an untouched ledger; one negative or non-finite saved value rejects the
        // whole restore, while zero entries are dropped.
        if (busy || totals.Count != 0 || receipts.Count != 0 || saved.Any(p => !float.IsFinite(p.Value) || p.Value < 0f))
            throw new System.InvalidOperationException("Bonus restore must precede all player operations.");
        foreach (var pair in saved)
            if (pair.Value > 0f) totals.Add(pair.Key, pair.Value);
    }

    internal float Total(TStat stat) => totals.TryGetValue(stat, out var value) ? value : 0f;

    internal System.Collections.Generic.IReadOnlyList<BonusOperation<TStat>> Reapply(
        PlayerIdentity identity, System.Func<TStat, float> readStored, System.Action<TStat, float> add)
    {
        if (busy || totals.Count == 0) return System.Array.Empty<BonusOperation<TStat>>();
        busy = true;
        try
        {
            var receipt = Receipt(identity);
            System.Collections.Generic.List<BonusOperation<TStat>>? operations = null;
            foreach (var pair in totals)
            {
                // Writes only the missing part: with a total of 5 and 3 already applied, 2 is
                // written, and on confirmation Applied becomes 5, so repeated calls do not
                // duplicate the bonus.
                var delta = pair.Value - receipt.Applied.GetValueOrDefault(pair.Key);
                if (delta <= 0f || receipt.Uncertain.Contains(pair.Key)) continue;
                var result = Attempt(receipt, pair.Key, delta, readStored, add);
                if (result.Confirmed) receipt.Applied[pair.Key] = pair.Value;
                (operations ??= new()).Add(result);
            }
            // Returns a shared empty array when nothing was attempted.
            return operations ?? (System.Collections.Generic.IReadOnlyList<BonusOperation<TStat>>)System.Array.Empty<BonusOperation<TStat>>();
        }
        finally { busy = false; }
    }

    internal BonusOperation<TStat> AddBonus(PlayerIdentity identity, TStat stat, float amount,
        System.Func<TStat, float> readStored, System.Action<TStat, float> add)
    {
        // The last check rejects additions lost to float rounding; for example, adding 1 to a
        // total of 16777216 leaves the total unchanged.
        if (busy || !float.IsFinite(amount) || amount <= 0f || !float.IsFinite(Total(stat) + amount) || Total(stat) + amount <= Total(stat))
            return new(stat, 0f, false, "Invalid or reentrant addition; no bonus was applied.");
        busy = true;
        try
        {
            var receipt = Receipt(identity);
            if (receipt.Uncertain.Contains(stat))
                return new(stat, 0f, false, "A previous application is uncertain on this instance; retry blocked to prevent duplication.");
            var result = Attempt(receipt, stat, amount, readStored, add);
            if (result.Confirmed)
            {
                // Both grow by the amount measured in storage, which keeps the total and this
                // instance's Applied in step so that Reapply finds no delta here.
                totals[stat] = Total(stat) + result.Amount;
                receipt.Applied[stat] = receipt.Applied.GetValueOrDefault(stat) + result.Amount;
            }
            return result;
        }
        finally { busy = false; }
    }

    internal bool TryRemoveAll(PlayerIdentity identity, System.Func<TStat, float> readStored,
        System.Action<TStat, float> add, out string reason)
    {
        reason = "No recorded persistent bonuses on this player instance.";
        if (busy) { reason = "Bonus ledger is already applying a change."; return false; }
        // An instance with nothing recorded counts as success and keeps the default reason.
        if (!receipts.TryGetValue(identity, out var receipt)) return true;
        if (receipt.Uncertain.Count != 0)
        {
            reason = "At least one prior stat application is uncertain; refusing profile switch.";
            return false;
        }
        if (receipt.Applied.Count == 0)
        {
            receipts.Remove(identity);
            return true;
        }

        // Preflight before mutating any stat.
        var plan = new System.Collections.Generic.List<(TStat Stat, float Removed, float Current)>();
        try
        {
            foreach (var pair in receipt.Applied)
            {
                var current = readStored(pair.Key);
                var target = current - pair.Value;
                // target >= current catches removals too small to change the float value.
                if (!float.IsFinite(current) || !float.IsFinite(pair.Value) || pair.Value <= 0f || !float.IsFinite(target) || target >= current)
                    throw new System.InvalidOperationException($"Persistent bonus cannot be safely reversed for {pair.Key}.");
                plan.Add((pair.Key, pair.Value, current));
            }
        }
        catch (System.Exception error)
        {
            reason = "Preflight failed; no stats were changed: " + error.Message;
            return false;
        }

        busy = true;
        var performed = new System.Collections.Generic.List<(TStat Stat, float Removed, float Current)>();
        try
        {
            foreach (var item in plan)
            {
                // Recorded before add is called, so that a throwing add is still examined by the
                // rollback.
                performed.Add(item);
                add(item.Stat, -item.Removed);
                // Exact float comparison: the stored value must equal the reduced value computed
                // from the preflight reading.
                if (readStored(item.Stat) != item.Current - item.Removed)
                    throw new System.InvalidOperationException($"Removal was not confirmed for {item.Stat}.");
            }
            receipts.Remove(identity);
            reason = "Removed only the confirmed persistent bonuses owned by the old profile.";
            return true;
        }
        catch (System.Exception error)
        {
            bool compensated = true;
            // Rolls back newest first. A stat still at its original value needs nothing, and one
            // at exactly the reduced value gets the bonus added back. Any other value cannot be
            // explained, so it counts as uncompensated.
            for (int index = performed.Count - 1; index >= 0; index--)
            {
                var item = performed[index];
                try
                {
                    var now = readStored(item.Stat);
                    var reduced = item.Current - item.Removed;
                    if (now == item.Current) continue;
                    if (now != reduced) { compensated = false; continue; }
                    add(item.Stat, item.Removed);
                    if (readStored(item.Stat) != item.Current) compensated = false;
                }
                catch { compensated = false; }
            }
            // Marks every stat of this receipt uncertain, which blocks further additions,
            // reapplication and removal on this instance; the receipt itself is kept in every
            // failure case.
            if (!compensated) receipt.Uncertain.UnionWith(receipt.Applied.Keys);
            reason = compensated
                ? "Removal failed; previously removed values were restored: " + error.Message
                : "Removal and compensation could not be fully confirmed; profile switch is blocked and stats need review.";
            return false;
        }
        finally { busy = false; }
    }

    private InstanceReceipt Receipt(PlayerIdentity identity)
    {
        if (!receipts.TryGetValue(identity, out var receipt)) receipts[identity] = receipt = new();
        return receipt;
    }

    /// <summary>
    /// Reads, adds and reads again, confirming only when the new value equals before + amount
    /// exactly. Every failed path marks the stat uncertain, because the write may or may not have
    /// happened.
    /// </summary>
    private static BonusOperation<TStat> Attempt(InstanceReceipt receipt, TStat stat, float amount,
        System.Func<TStat, float> readStored, System.Action<TStat, float> add)
    {
        float before;
        try { before = readStored(stat); }
        catch (System.Exception error)
        {
            receipt.Uncertain.Add(stat);
            return new(stat, 0f, false, "Could not read the value before application: " + error.Message);
        }
        var expected = before + amount;
        if (!float.IsFinite(before) || !float.IsFinite(expected) || expected <= before)
        {
            receipt.Uncertain.Add(stat);
            return new(stat, 0f, false, "Non-finite value or unrepresentable bonus; application blocked.");
        }
        System.Exception? mutationError = null;
        try { add(stat, amount); }
        catch (System.Exception error) { mutationError = error; }

        try
        {
            var after = readStored(stat);
            // A throwing add still counts as confirmed when storage shows the exact expected
            // value.
            if (after == expected) return new(stat, after - before, true,
                mutationError is null ? null : "Bonus confirmed in storage, but AddStat threw: " + mutationError.Message);
            receipt.Uncertain.Add(stat);
            return new(stat, 0f, false, "Result does not match the requested addition; retry blocked on this instance.");
        }
        catch (System.Exception error)
        {
            receipt.Uncertain.Add(stat);
            return new(stat, 0f, false, "Could not confirm application; retry blocked: " + error.Message);
        }
    }
}

/*
 * Ties the local player instance to a ledger of stat bonuses and reapplies them to each new
 * instance. Tick, run once per frame number, asks the readiness tracker whether the local player
 * is ready, reports the outcome to the persistence side, and when progression is ready reapplies
 * the ledger to that instance, logging each stat it could not confirm. TryReadyPlayer accepts only
 * the instance Tick last marked ready, and Invest refuses when the local player no longer matches
 * the identity its caller holds. A reset swaps in a new ledger and quarantines the instances the
 * old one had bonuses on.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;

namespace CaveCrawlersTweaks;

/// <summary>
/// Joins the local player, the persistent bonus ledger and the menus. Only the primary controller
/// handles input, cursor and drawing; Tick does its work once a frame whichever controller calls it.
/// </summary>
internal static class AttributeBonusSession
{
    private static ManualLogSource log;
    private static readonly List<int> controllers = new();
    private static readonly LocalPlayerReadiness readiness = new();
    /// <summary>
    /// Instances left with bonuses of a profile that was reset; they get no further operations.
    /// </summary>
    private static readonly HashSet<PlayerIdentity> quarantined = new();
    private static AttributeBonusLedger<StatType> ledger = new();
    private static PlayerIdentity? readyIdentity;
    private static int lastFrame = -1;

    /// <summary>
    /// Until Initialize runs, log is null and every log call below does nothing.
    /// </summary>
    internal static void Initialize(ManualLogSource logger) => log = logger;

    internal static void Attach(int controllerId)
    {
        // Attaching an id again keeps its first place: with [3, 7], attaching 3 again leaves 3
        // primary, and detaching 3 makes 7 primary.
        if (!controllers.Contains(controllerId)) controllers.Add(controllerId);
    }

    internal static void Detach(int controllerId) => controllers.Remove(controllerId);

    /// <summary>
    /// The first attached controller still attached is primary, so the next one takes over when it
    /// detaches.
    /// </summary>
    internal static bool IsPrimaryController(int controllerId) => controllers.Count > 0 && controllers[0] == controllerId;

    internal static void Tick(int frame)
    {
        // Several controllers may call Tick in one frame; this check makes the work run once, and
        // lastFrame starts at -1 so frame 0 still runs.
        if (frame == lastFrame) return;
        lastFrame = frame;
        var player = SoloLevelingMenuInput.Local();
        PlayerIdentity? identity = player is null ? null : Identity(player);
        if (!readiness.Observe(identity, frame))
        {
            // Clearing readyIdentity makes TryReadyPlayer fail until a later Tick finds a ready
            // player again.
            readyIdentity = null;
            SoloLevelingPersistence.MarkLocalPlayerPending();
            return;
        }
        readyIdentity = identity;
        // The save record's pointer, or zero when the player has none, goes along with the
        // identity.
        SoloLevelingPersistence.ObserveLocalPlayer(identity.Value, player.savedData?.Pointer ?? nint.Zero);
        // A new instance after a respawn gets the profile's bonuses here; one that has them gets
        // nothing more.
        if (!SoloLevelingPersistence.ProgressionReady || quarantined.Contains(identity.Value)) return;
        foreach (var operation in ledger.Reapply(identity.Value, stat => Stored(player, stat), player.AddStat))
            if (!operation.Confirmed)
                log?.LogWarning($"[Cave Crawlers Leveling] Persistent bonus for {operation.Stat} not confirmed: {operation.Warning}");
    }

    internal static bool TryReadyPlayer(out Player player, out PlayerIdentity identity, out string reason)
    {
        player = SoloLevelingMenuInput.Local();
        identity = player is null ? default : Identity(player);
        // The checks run in this order, so the reason names the first that fails; the identity
        // must equal the one Tick last marked ready, so a player that appeared or changed since
        // then fails until the next Tick.
        if (player is null || readyIdentity != identity) reason = "No ready local player.";
        else if (!SoloLevelingPersistence.ProgressionReady) reason = "Progression is not ready.";
        else if (quarantined.Contains(identity)) reason = "This player instance still carries bonuses of a previous profile; restart required.";
        else { reason = "local player ready"; return true; }
        player = null;
        return false;
    }

    internal static bool HasReadyLocalPlayer() => TryReadyPlayer(out _, out _, out _);

    /// <summary>
    /// Saved point counts become ledger totals at the stat's step: 3 points at a step of 2 give a
    /// total of 6.
    /// </summary>
    internal static void RestoreInvestments(IReadOnlyDictionary<StatType, long> investments) =>
        ledger.RestoreTotals(investments.ToDictionary(p => p.Key,
            p => p.Value * SoloLevelingStatRules.Steps[SoloLevelingStatusMenu.StatId(p.Key)]));

    internal static void ResetPersistentLedger()
    {
        // Instances with bonuses still outstanding in the old ledger are quarantined first, since
        // dropping the old ledger drops its record of them; Tick then skips them and
        // TryReadyPlayer refuses them.
        quarantined.UnionWith(ledger.OutstandingIdentities);
        ledger = new();
    }

    internal static bool Invest(StatType stat, float step, PlayerIdentity identity, out string reason)
    {
        var player = SoloLevelingMenuInput.Local();
        // Compared with the identity the caller got earlier, so a respawn between its check and
        // the purchase aborts the purchase instead of crediting the new instance.
        if (player is null || Identity(player) != identity) { reason = "The local player changed before the purchase."; return false; }
        var result = ledger.AddBonus(identity, stat, step, s => Stored(player, s), player.AddStat);
        reason = result.Warning;
        return result.Confirmed;
    }

    internal static bool RemoveActivePersistentBonuses(out string reason)
    {
        // Unlike Tick, removal and restore act on whatever local player exists now, with no
        // readiness or quarantine check.
        var player = SoloLevelingMenuInput.Local();
        if (player is null) { reason = "No live local player to remove the bonuses from."; return false; }
        return ledger.TryRemoveAll(Identity(player), stat => Stored(player, stat), player.AddStat, out reason);
    }

    internal static bool RestoreActivePersistentBonuses(out string reason)
    {
        var player = SoloLevelingMenuInput.Local();
        if (player is null) { reason = "No live local player to restore the bonuses to."; return false; }
        var failed = ledger.Reapply(Identity(player), stat => Stored(player, stat), player.AddStat).Where(o => !o.Confirmed).ToList();
        reason = failed.Count == 0 ? "Persistent bonuses restored." : failed[0].Warning;
        return failed.Count == 0;
    }

    internal static void LogMenuException(string where, string text) =>
        log?.LogError($"[Cave Crawlers Leveling][Menu] {where}\n{text}");

    internal static void LogHudException(string where, string text) =>
        log?.LogError($"[Cave Crawlers Leveling][HUD] {where}\n{text}");

    internal static void LogInvestment(StatType stat, long points) =>
        log?.LogInfo($"[Cave Crawlers Leveling] Invested in {SoloLevelingUiText.Stat(SoloLevelingStatusMenu.StatId(stat))}; {points} point(s) in this stat.");

    internal static PlayerIdentity Identity(Player player) => new(player.Pointer, player.GetInstanceID());

    /// <summary>
    /// The raw stored amount, without the base or any clamp.
    /// </summary>
    private static float Stored(Player player, StatType stat) =>
        player.entityStats.stats.TryGetValue(stat, out var value) ? value : 0f;
}

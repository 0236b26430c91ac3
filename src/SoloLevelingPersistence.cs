/*
 * Keeps named progression profiles per account (level, XP, free points and stat investments) in a
 * JSON file under the BepInEx config folder. At most one profile is tied to the local character
 * session, and only after an explicit choice. Initialize opens the repository once. Tick or
 * EnsureForData then keys storage to the account, ObserveLocalPlayer marks the character ready,
 * and SelectProfile or CreateAndSelectProfile loads a profile into the XP observer, status menu
 * and bonus session. Tick and InvestmentConfirmed compare snapshots and let the save schedule
 * write copies back. Character selection, record deletion, switching and Shutdown flush before
 * detaching. Operations that load, save or switch run inside Progression.Read before taking Gate.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;

namespace CaveCrawlersTweaks;

internal static partial class SoloLevelingPersistence
{
    /// <summary>
    /// Guards the profile, session and readiness fields below. Operations hold it across their
    /// whole check, save and rollback sequence, so no other Gate holder sees a half-applied change.
    /// </summary>
    private static readonly object Gate = new();
    /// <summary>
    /// Decides when changes marked by Observe are written. Code here treats Dirty still being set
    /// after a forced flush as a failed save and cancels the operation.
    /// </summary>
    private static readonly SoloLevelingSaveSchedule Schedule = new();

    /// <summary>
    /// Null when the save file could not be opened. Document then falls back to readOnlyDocument,
    /// and CommitMutation and FlushLocked refuse to write.
    /// </summary>
    private static SoloLevelingSaveRepository repository;
    private static BepInEx.Logging.ManualLogSource log;
    /// <summary>
    /// Built from the game's account id. Profiles are filtered and keyed by it, so no profile
    /// lookup succeeds until EnsureStorageForData has set it.
    /// </summary>
    private static string accountKey;
    /// <summary>
    /// Document key of the selected profile, or null when none is selected. Only LoadProfile sets
    /// it.
    /// </summary>
    private static string activeProfileKey;
    /// <summary>
    /// Warning texts already logged, so that Warn emits each distinct text once.
    /// </summary>
    private static readonly HashSet<string> Warnings = new();
    /// <summary>
    /// Last progression snapshot seen by Observe. A snapshot that differs from it marks the
    /// schedule dirty.
    /// </summary>
    private static ProgressionSnapshot lastObserved;
    /// <summary>
    /// Native pointer of the local character's saved record. BeforeCharacterRecordDeleted compares
    /// against it to recognise removal of the active character.
    /// </summary>
    private static nint savedRecordPointer;
    private static bool initialized;
    private static bool stopped;
    private static bool localPlayerReady;
    /// <summary>
    /// Set after a bonus rollback or a deletion recovery could not be confirmed. Nothing here sets
    /// it back to false, so selection and progression stay blocked for the rest of the process.
    /// </summary>
    private static bool profileSafetyBlocked;
    private static bool lifecycleHooksReady;
    /// <summary>
    /// Fallback document used when the repository cannot be created. Initialize fills it from a
    /// read-only snapshot of the same file.
    /// </summary>
    private static SoloLevelingSaveDocument readOnlyDocument = new SoloLevelingSaveDocument();

    /// <summary>
    /// True once an account key is known. It does not mean the file is writable; that depends on
    /// repository being non-null.
    /// </summary>
    internal static bool StorageReady { get; private set; }

    internal static bool ProfileSelected => activeProfileKey is not null;
    internal static bool ProgressionReady => StorageReady && lifecycleHooksReady && ProfileSelected && localPlayerReady && !stopped && !profileSafetyBlocked;

    internal static bool Ready => ProgressionReady;
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true when the local player is ready but
    /// progression is not, or whenever safety-blocked, unless stopped. For example, a ready player
    /// with no profile gives true, and safety-blocked with no player also gives true.
    /// </summary>
    internal static bool NeedsProfileSelection => (localPlayerReady && !ProgressionReady || profileSafetyBlocked) && !stopped;
    internal static bool SafetyBlocked => profileSafetyBlocked;
    internal static bool CanSelectProfile => StorageReady && lifecycleHooksReady && !profileSafetyBlocked;
    /// <summary>
    /// Monotonic seconds: raw ticks divided by ticks per second. For example, timestamp 25,000,000
    /// at frequency 10,000,000 gives 2.5.
    /// </summary>
    private static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
    /// <summary>
    /// Reads use the repository's live document when present and the fallback copy otherwise.
    /// </summary>
    private static SoloLevelingSaveDocument Document => repository?.Document ?? readOnlyDocument;

    /// <summary>
    /// Runs once; later calls return immediately. If the repository cannot be created, the class
    /// stays usable with a read-only copy instead of throwing.
    /// </summary>
    internal static void Initialize(BepInEx.Logging.ManualLogSource logger)
    {
        lock (Gate)
        {
            if (initialized) return;
            initialized = true;
            log = logger;
            var path = Path.Combine(Paths.ConfigPath, "CaveCrawlersTweaks", "SoloLeveling.json");
            try
            {
                repository = new SoloLevelingSaveRepository(path, Warn);
                if (repository.Document.SourceSchemaVersion < SoloLevelingSaveCodec.SchemaVersion)
                    log.LogInfo("[Cave Crawlers Leveling][Profiles] Legacy account progress is preserved as an unselected Legacy Profile. Migration commits only after an explicit profile action; no character ownership is inferred.");
                log.LogInfo("[Cave Crawlers Leveling][Profiles] Storage initialized; an explicit profile choice is required for each character session.");
            }
            catch (System.Exception error)
            {
                // The read-only copy serves Document while repository stays null. Selecting or
                // creating a profile then fails at CommitMutation, and flushes return without
                // writing.
                readOnlyDocument = SoloLevelingSaveRepository.ReadOnlySnapshot(path);
                Warn("Storage unavailable; a validated copy may be used in memory, but changes cannot be guaranteed on disk. Type=" + error.GetType().Name);
            }
        }
    }

    /// <summary>
    /// False keeps CanSelectProfile and ProgressionReady false, so no profile can be chosen or
    /// saved until the hooks report ready.
    /// </summary>
    internal static void SetLifecycleHooksReady(bool ready)
    {
        lifecycleHooksReady = ready;
        if (!ready)
            Warn("Automatic character-session hooks are incomplete; profile selection and progression remain locked to prevent profile reuse.");
        else
            log?.LogInfo("[Cave Crawlers Leveling][Profiles] Character selection and removal hooks are active; profiles will not be reused across observed character entries.");
    }

    /// <summary>
    /// Keys storage to the local account of the game's data; throws while that account is missing.
    /// </summary>
    private static void EnsureStorageForData(MainPlayerData data)
    {
        // Does nothing before Initialize or after Shutdown. It throws for a null data object, a
        // zero pointer or a zero account id; TickCore turns that into a warning, and EnsureForData
        // passes it to its caller.
        lock (Gate)
        {
            if (!initialized || stopped) return;
            if (data is null || data.Pointer == nint.Zero || data.accountId == 0)
                throw new System.InvalidOperationException("The local account is not available.");
            // Recomputed on each call, so later profile lookups follow the current account id. The
            // active profile key is not touched here.
            accountKey = SoloLevelingSaveCodec.ProfileKey(data.accountId);
            StorageReady = true;
        }
    }

    /// <summary>
    /// Returns true only when progression is ready and the bonus session also reports a ready local
    /// player. An exception from the storage step reaches the caller.
    /// </summary>
    internal static bool EnsureForData(MainPlayerData data)
        => SoloLevelingXpObserver.Progression.Read(_ =>
        {
            EnsureStorageForData(data);
            return ProgressionReady && AttributeBonusSession.HasReadyLocalPlayer();
        });

    internal static void ObserveLocalPlayer(PlayerIdentity identity, nint currentSavedRecord)
        => WithStateLock(() =>
        {
            lock (Gate)
            {
                // A zero record pointer is ignored and leaves the previous pointer and readiness
                // unchanged.
                if (currentSavedRecord == nint.Zero) return;
                savedRecordPointer = currentSavedRecord;
                localPlayerReady = true;
            }
        });

    internal static void MarkLocalPlayerPending()
    {
        // Clears readiness, so ProgressionReady stays false until ObserveLocalPlayer reports a
        // record again.
        lock (Gate) localPlayerReady = false;
    }

    internal static void EndCharacterSession(string reason)
        => WithStateLock(() =>
        {
            lock (Gate)
            {
                if (!StorageReady) return;
                // Nothing is attached: no profile, no ready player and no tracked record. A second
                // end event after a completed one therefore returns here without effect.
                if (activeProfileKey is null && !localPlayerReady && savedRecordPointer == nint.Zero) return;
                // Character death/deletion is an observed edge; final progress is flushed before the profile is detached.
                // No profile is reused and no default substitute is created.
                EndProfileLocked(reason, removeBonuses: true);
                savedRecordPointer = nint.Zero;
                localPlayerReady = false;
                // The profile menu is reset only after the outgoing profile has been flushed and
                // detached.
                SoloLevelingProfileMenu.ResetForNewCharacter();
            }
        });

    internal static void BeforeLocalCharacterSelected(Player player)
    {
        try
        {
            // Only the locally owned player (view.IsMine) ends the session; selections by other
            // players are ignored. Any exception becomes a warning, so this hook does not throw.
            if (player == null || player.Pointer == nint.Zero) return;
            if (player.view == null || !player.view.IsMine) return;
            EndCharacterSession("local character selection");
        }
        catch (System.Exception error)
        {
            Warn("Character-selection lifecycle could not be inspected; profile remains gated on the next local record. Type=" + error.GetType().Name);
        }
    }

    internal static void BeforeCharacterRecordDeleted(PlayerSaved record)
    {
        try
        {
            if (record is null || record.Pointer == nint.Zero) return;
            bool active;
            // The pointer is read under Gate and the lock is released before EndCharacterSession
            // takes it again. A record other than the tracked one is ignored.
            lock (Gate) active = savedRecordPointer == record.Pointer;
            // PlayerSaved deletion is the owned character-removal boundary; ended races are handled by EndCharacterSession's state gate.
            if (active) EndCharacterSession("active character death/deletion");
        }
        catch (System.Exception error)
        {
            Warn("Character-removal lifecycle could not be inspected. Type=" + error.GetType().Name);
        }
    }

    /// <summary>
    /// Caller holds Gate. With no active profile, only readiness is cleared. Otherwise progress is
    /// observed and force-flushed, bonuses are optionally removed, and then the key and memory
    /// state are cleared even if bonus removal reported failure.
    /// </summary>
    private static void EndProfileLocked(string reason, bool removeBonuses)
    {
        if (activeProfileKey is null) { localPlayerReady = false; return; }
        Observe();
        FlushLocked(immediate: true, shutdown: true);
        string bonusReason = "No removal requested.";
        if (removeBonuses && !AttributeBonusSession.RemoveActivePersistentBonuses(out bonusReason))
            Warn("Could not remove the outgoing profile's persistent bonuses before " + reason + "; outstanding receipts are retained and those native identities are quarantined. " + bonusReason);
        else if (removeBonuses)
            log?.LogInfo("[Cave Crawlers Leveling][Profiles] Outgoing profile detached; " + bonusReason);
        activeProfileKey = null;
        localPlayerReady = false;
        // Clear memory only after persistence; never keep the previous character readable for future writes.
        SoloLevelingXpObserver.Progression.Restore(new ProgressionSnapshot(1, 0d, 100d, 0L));
        SoloLevelingStatusMenu.RestoreInvestments(new Dictionary<StatType, long>());
        AttributeBonusSession.ResetPersistentLedger();
        Schedule.Reset();
        // lastObserved now equals the blank snapshot, so a later Observe does not count the reset
        // itself as a change.
        lastObserved = SoloLevelingXpObserver.Progression.Snapshot;
        log?.LogInfo("[Cave Crawlers Leveling][Profiles] Profile association ended: " + reason + ". No profile was selected automatically.");
    }

    internal static System.Collections.Generic.IReadOnlyList<SoloLevelingProfileInfo> GetProfiles()
    {
        lock (Gate)
        {
            // Returns empty without an account. Otherwise it returns the account's profiles with
            // Legacy first, then sorted by name ignoring case: legacy "Zed", "beta" and "Alpha"
            // come out as Zed, Alpha, beta. A new array is returned, so callers never hold the
            // document's dictionary.
            if (!StorageReady || accountKey is null) return System.Array.Empty<SoloLevelingProfileInfo>();
            return Document.Profiles.Values
                .Where(p => p.AccountKey == accountKey)
                .OrderBy(p => p.IsLegacy ? 0 : 1)
                .ThenBy(p => p.Name, System.StringComparer.OrdinalIgnoreCase)
                .Select(p => new SoloLevelingProfileInfo(p.ProfileId, p.Name, p.IsLegacy, p.Level))
                .ToArray();
        }
    }

    internal static string ActiveProfileName
    {
        get
        {
            // Null when no profile is selected or its key is no longer in the document.
            lock (Gate) return activeProfileKey is not null && Document.Profiles.TryGetValue(activeProfileKey, out var profile) ? profile.Name : null;
        }
    }

    internal static string ActiveProfileId
    {
        get
        {
            lock (Gate) return activeProfileKey is not null && Document.Profiles.TryGetValue(activeProfileKey, out var profile) ? profile.ProfileId : null;
        }
    }

    internal static bool SelectProfile(string id, out string reason)
    {
        // Results leave the lambda through captured locals, because a lambda cannot assign the
        // method's out parameters.
        var result = "";
        var ok = WithStateLock(() =>
        {
            lock (Gate)
            {
                // Requires storage, hooks, a ready local player, an account and no active profile;
                // a second selection must go through the switch path.
                if (!CanSelectProfile || !localPlayerReady || accountKey is null || activeProfileKey is not null)
                { result = "A valid local character session is required, and no profile may already be active."; return false; }
                if (!TryGetProfile(id, out var profile, out var key)) { result = "Profile was not found for this account."; return false; }
                // The profile is loaded into memory first and the document is saved after. If that
                // save fails, the key is cleared and progression reset, so the selection is
                // undone.
                if (!LoadProfile(profile, key, out result)) return false;
                if (CommitMutation(out result)) return true;
                activeProfileKey = null;
                ResetProgressionState();
                return false;
            }
        });
        reason = result;
        return ok;
    }

    internal static bool CreateAndSelectProfile(string name, out string reason)
    {
        var result = "";
        var ok = WithStateLock(() =>
        {
            lock (Gate)
            {
                if (!CanSelectProfile || !localPlayerReady || accountKey is null || activeProfileKey is not null)
                { result = "A valid local character session is required before creating a profile."; return false; }
                if (!ValidName(name)) { result = "Profile name must be 1–32 printable characters."; return false; }
                // Gets a fresh GUID id in "D" form and the trimmed name. It is added to the
                // document before loading and removed again if loading or saving fails.
                var profile = new SoloLevelingSaveProfile { AccountKey = accountKey, ProfileId = System.Guid.NewGuid().ToString("D"), Name = name.Trim() };
                var key = SoloLevelingSaveCodec.ProfileKey(accountKey, profile.ProfileId);
                Document.Profiles.Add(key, profile);
                if (!LoadProfile(profile, key, out result)) { Document.Profiles.Remove(key); return false; }
                if (!CommitMutation(out result)) { Document.Profiles.Remove(key); activeProfileKey = null; ResetProgressionState(); return false; }
                return true;
            }
        });
        reason = result;
        return ok;
    }

    internal static bool CreateProfileForSwitch(string name, out string id, out string reason)
    {
        var result = ""; var createdId = "";
        var ok = WithStateLock(() =>
        {
            lock (Gate)
            {
                // Needs a live session with an active profile, unlike CreateAndSelectProfile.
                if (profileSafetyBlocked || !ProgressionReady || accountKey is null || !ValidName(name)) { result = "A valid active session and profile name are required."; return false; }
                Observe(); FlushLocked(immediate: true, shutdown: true);
                // The current profile is saved before the new one is added, and creation is
                // cancelled if that save did not complete.
                if (Schedule.Dirty) { result = "Current profile could not be saved; profile creation cancelled."; return false; }
                var profile = new SoloLevelingSaveProfile { AccountKey = accountKey, ProfileId = System.Guid.NewGuid().ToString("D"), Name = name.Trim() };
                var key = SoloLevelingSaveCodec.ProfileKey(accountKey, profile.ProfileId);
                Document.Profiles.Add(key, profile);
                // The new profile is committed but not loaded; its id is returned so the switch
                // methods can find it with TryGetProfile.
                if (!CommitMutation(out result)) { Document.Profiles.Remove(key); return false; }
                createdId = profile.ProfileId;
                return true;
            }
        });
        id = createdId; reason = result;
        return ok;
    }

    internal static bool PrepareProfileSwitch(string id, out string profileName, out string reason)
    {
        var result = ""; var selectedName = "";
        var ok = WithStateLock(() =>
        {
            lock (Gate)
            {
                if (!ProgressionReady || profileSafetyBlocked || activeProfileKey is null || !TryGetProfile(id, out var selected, out var key)) { result = "Profile switch is not available for the current session."; return false; }
                // Choosing the active profile is reported as a failure here, but
                // ConfirmSwitchProfile treats the same case as success.
                if (key == activeProfileKey) { result = "That profile is already active."; return false; }
                // Only the current profile is saved and the target checked. Nothing is switched
                // yet, so cancelling afterwards needs no rollback.
                Observe(); FlushLocked(immediate: true, shutdown: true);
                if (Schedule.Dirty) { result = "Current profile could not be saved; switch confirmation was not opened."; return false; }
                selectedName = selected.Name;
                result = "Current profile saved. Confirm or cancel the switch.";
                return true;
            }
        });
        profileName = selectedName; reason = result;
        return ok;
    }

    internal static bool RenameProfile(string id, string name, out string reason)
    {
        var result = "";
        var ok = WithStateLock(() =>
        {
            lock (Gate)
            {
                // Needs only storage, not an active session, so inactive profiles can be renamed
                // from the profile menu.
                if (!StorageReady || !ValidName(name) || !TryGetProfile(id, out var profile, out var key))
                { result = "Profile could not be renamed; check selection and name."; return false; }
                // When progression is live, pending progress is written first and the rename is
                // cancelled if that write fails.
                if (ProgressionReady)
                {
                    Observe();
                    FlushLocked(immediate: true, shutdown: true);
                    if (Schedule.Dirty) { result = "Current profile could not be saved; rename cancelled."; return false; }
                }
                // The flush may have replaced the profile object, so it is fetched again by key.
                profile = Document.Profiles[key];
                // The profile id remains the immutable association key throughout the edit.
                var previous = profile.Name;
                profile.Name = name.Trim();
                // The old name is restored when the save fails, leaving the in-memory document as
                // before.
                if (!CommitMutation(out result)) { profile.Name = previous; return false; }
                return true;
            }
        });
        reason = result;
        return ok;
    }

    internal static bool DeleteProfile(string id, out string reason)
    {
        var result = "";
        var ok = WithStateLock(() =>
        {
            lock (Gate)
            {
                if (!StorageReady || repository is null || !TryGetProfile(id, out var profile, out var key))
                { result = "Profile could not be deleted; storage or profile is unavailable."; return false; }
                // Deleting the active profile also strips its persistent bonuses and detaches it.
                // Deleting any other profile leaves the session untouched.
                var removingActive = key == activeProfileKey;
                if (removingActive)
                {
                    // The active identity must be exclusively proven before any profile data, receipt or native effect is removed.
                    if (!ProgressionReady || !AttributeBonusSession.TryReadyPlayer(out _, out _, out result))
                    { result = "Active profile deletion cancelled because the local player is not in a safe ready state. " + result; return false; }
                }
                if (ProfileSelected)
                {
                    Observe();
                    FlushLocked(immediate: true, shutdown: true);
                    if (Schedule.Dirty) { result = "Profile deletion cancelled because the current progression could not be saved."; return false; }
                }
                // Read again because the flush may have replaced the entry with a copy. This
                // object is the one put back on any rollback.
                if (!Document.Profiles.TryGetValue(key, out profile)) { result = "Profile disappeared before deletion could be committed."; return false; }
                // The backup comes before bonus removal and document edits, so a failure here
                // changes nothing.
                try { repository.CreateVerifiedProfileDeletionBackup(); }
                catch (System.Exception error)
                {
                    result = "Profile deletion cancelled because a verified recovery backup could not be created. Type=" + error.GetType().Name;
                    Warn(result);
                    return false;
                }
                if (removingActive && !AttributeBonusSession.RemoveActivePersistentBonuses(out result))
                {
                    // Only this message text triggers the safety lock; other removal failures just
                    // cancel the deletion.
                    if (result.Contains("could not be fully confirmed", System.StringComparison.OrdinalIgnoreCase))
                    {
                        profileSafetyBlocked = true;
                        localPlayerReady = false;
                        Warn("Profile deletion safety-locked after an unconfirmed persistent-bonus rollback; restart required.");
                    }
                    result = "Profile deletion cancelled: " + result;
                    return false;
                }
                Document.Profiles.Remove(key);
                try { repository.Save(); }
                catch (System.Exception error)
                {
                    // Putting the same object back under the same key restores the in-memory
                    // document. Bonuses taken off for an active deletion are then restored, and if
                    // that cannot be confirmed progression is locked.
                    Document.Profiles[key] = profile;
                    result = "Profile deletion was not committed; the profile was retained. Type=" + error.GetType().Name;
                    if (removingActive && !AttributeBonusSession.RestoreActivePersistentBonuses(out var restoreReason)) { profileSafetyBlocked = true; localPlayerReady = false; result += "; persistent bonus recovery could not be confirmed, progression locked. " + restoreReason; }
                    Warn(result);
                    return false;
                }
                // The deletion is saved. If the recovery backup then cannot be refreshed, the
                // deletion is undone by reinserting and saving, and the refresh is tried again.
                try { repository.RefreshRecoveryBackupFromCommittedState(); }
                catch (System.Exception error)
                {
                    Document.Profiles[key] = profile;
                    try
                    {
                        repository.Save();
                        repository.RefreshRecoveryBackupFromCommittedState();
                        result = "Profile deletion cancelled; the profile and verified recovery state were restored. Type=" + error.GetType().Name;
                        if (removingActive && !AttributeBonusSession.RestoreActivePersistentBonuses(out var restoreReason)) { profileSafetyBlocked = true; localPlayerReady = false; result += "; persistent bonus recovery could not be confirmed, progression locked. " + restoreReason; }
                        Warn(result);
                    }
                    catch (System.Exception rollbackError)
                    {
                        // Neither the deletion's backup refresh nor its undo could be confirmed,
                        // so progression is locked and only the earlier verified archive is relied
                        // on.
                        profileSafetyBlocked = true;
                        localPlayerReady = false;
                        result = "Profile deletion recovery could not be fully committed. Progression is locked; the verified pre-deletion archive was retained. SaveError="
                            + error.GetType().Name + "; RecoveryError=" + rollbackError.GetType().Name;
                        Warn(result);
                    }
                    return false;
                }
                // The deleted active profile is detached and memory reset only after every save
                // and backup step has committed.
                if (removingActive)
                {
                    activeProfileKey = null;
                    ResetProgressionState();
                    SoloLevelingProfileMenu.ResetForNewCharacter();
                }
                result = removingActive
                    ? "Profile permanently deleted from the Cave Crawlers Leveling profile list. Persistent profile bonuses were removed; choose a profile to continue."
                    : "Profile permanently deleted from the Cave Crawlers Leveling profile list.";
                log?.LogInfo("[Cave Crawlers Leveling][Profiles] Explicit profile deletion committed after a verified recovery backup.");
                return true;
            }
        });
        reason = result;
        return ok;
    }

    internal static bool ConfirmSwitchProfile(string id, out string reason)
    {
        var result = "";
        var ok = WithStateLock(() =>
        {
            lock (Gate)
            {
                // Saves the current profile, strips its bonuses, resets memory, then loads the
                // target.
                if (profileSafetyBlocked || !ProgressionReady || activeProfileKey is null || !TryGetProfile(id, out var profile, out var key)) { result = "Profile switch is not available for the current session."; return false; }
                // Selecting the already active profile counts as success with no change.
                if (key == activeProfileKey) { result = "That profile is already active."; return true; }
                Observe(); FlushLocked(immediate: true, shutdown: true);
                if (Schedule.Dirty) { result = "Current profile could not be saved; switch cancelled."; return false; }
                // A failed removal leaves the current profile active. An unconfirmed rollback
                // additionally locks progression for the session.
                if (!AttributeBonusSession.RemoveActivePersistentBonuses(out result))
                {
                    if (result.Contains("could not be fully confirmed", System.StringComparison.OrdinalIgnoreCase))
                    {
                        profileSafetyBlocked = true;
                        localPlayerReady = false;
                        Warn("Profile progression locked for safety after an unconfirmed bonus rollback; restart required.");
                    }
                    result = "Profile switch blocked: " + result;
                    return false;
                }
                activeProfileKey = null;
                ResetProgressionState();
                // Nothing is saved after loading. Because lastObserved equals the loaded snapshot,
                // the next write follows the next progression change. If loading fails, no profile
                // remains active and the player must choose again.
                if (!LoadProfile(profile, key, out result)) return false;
                log?.LogInfo("[Cave Crawlers Leveling][Profiles] Explicit profile switch confirmed; prior profile saved and its persistent bonuses removed.");
                return true;
            }
        });
        reason = result;
        return ok;
    }

    private static bool LoadProfile(SoloLevelingSaveProfile profile, string key, out string reason)
    {
        try
        {
            // Validate and the investment conversion below throw on bad data. ToDictionary also
            // throws when two saved keys map to one stat, so such a profile fails to load instead
            // of merging values.
            SoloLevelingSaveCodec.Validate(profile);
            // Only positive investments are restored. StatOf throws on an unknown stat id, which
            // the catch turns into a failed load.
            var investments = profile.Investments.Where(p => p.Value > 0).ToDictionary(p => SoloLevelingStatusMenu.StatOf(p.Key), p => p.Value);
            SoloLevelingStatusMenu.RestoreInvestments(investments);
            AttributeBonusSession.RestoreInvestments(investments);
            SoloLevelingXpObserver.Progression.Restore(profile.Snapshot);
            // The key is assigned only after the three restores have returned, so a throw in any
            // of them leaves no profile selected.
            activeProfileKey = key;
            lastObserved = profile.Snapshot;
            // Aligning lastObserved and clearing the schedule keeps the freshly loaded state from
            // counting as an unsaved change.
            Schedule.Reset();
            // A schema 1 save's Dexterity was refunded at migration and kept as retired.
            if (profile.RetiredInvestments.TryGetValue("Dexterity", out var refunded) && refunded > 0)
                SoloLevelingStatusMenu.NotifyLegacyRefund(refunded);
            reason = "Profile selected; XP, level, points and investments restored.";
            log?.LogInfo($"[Cave Crawlers Leveling][Profiles] Explicitly selected profile '{profile.Name}'; level {profile.Level}; XP {profile.Xp:0.##}; points {profile.FreePoints}.");
            return true;
        }
        catch (System.Exception error)
        {
            reason = "Profile could not be loaded safely: " + error.GetType().Name;
            return false;
        }
    }

    private static void ResetProgressionState()
    {
        // Blank progression, no investments and an empty bonus ledger, used whenever a profile is
        // detached or a selection is rolled back.
        SoloLevelingXpObserver.Progression.Restore(new ProgressionSnapshot(1, 0d, 100d, 0L));
        SoloLevelingStatusMenu.RestoreInvestments(new Dictionary<StatType, long>());
        AttributeBonusSession.ResetPersistentLedger();
        Schedule.Reset();
        lastObserved = SoloLevelingXpObserver.Progression.Snapshot;
    }

    private static bool TryGetProfile(string id, out SoloLevelingSaveProfile profile, out string key)
    {
        // key is "" without an account. The id must parse as a GUID in "D" form (hyphenated groups
        // of 8-4-4-4-12 hex digits), so any other id fails before lookup.
        key = accountKey is null ? "" : SoloLevelingSaveCodec.ProfileKey(accountKey, id);
        if (accountKey is not null && System.Guid.TryParseExact(id, "D", out _) && Document.Profiles.TryGetValue(key, out profile)) return true;
        profile = null;
        return false;
    }

    internal static void Tick()
    {
        WithStateLock(TickCore);
    }

    private static void TickCore()
    {

        if (!initialized || stopped) return;
        // The account step is retried on every call; its warning is deduplicated by text, so a
        // missing account is logged once per exception type.
        try { EnsureStorageForData(MainPlayerData.Instance); }
        catch (System.Exception error) { Warn("Local account unavailable. Type=" + error.GetType().Name); }
        lock (Gate)
        {
            if (!ProgressionReady) return;
            Observe();
            // A non-immediate flush lets the schedule decide whether this call writes or waits.
            FlushLocked();
        }
    }

    private static void Observe()
    {
        // Only a snapshot that differs from the last one seen marks the schedule, with the current
        // time. An unchanged snapshot leaves the timing alone.
        var snapshot = SoloLevelingXpObserver.Progression.Snapshot;
        if (snapshot == lastObserved) return;
        lastObserved = snapshot;
        Schedule.Mark(Now);
    }

    internal static void InvestmentConfirmed()
        => WithStateLock(() =>
        {
            lock (Gate)
            {
                if (!ProgressionReady || stopped) return;
                Observe();
                // Written at once after a confirmed investment, but without the shutdown flag used
                // when a profile is detached.
                FlushLocked(immediate: true);
            }
        });

    internal static void Flush()
        => WithStateLock(() =>
        {
            // Needs only a selected profile, not a ready local player.
            lock (Gate) if (ProfileSelected) { Observe(); FlushLocked(immediate: true, shutdown: true); }
        });

    internal static void Shutdown()
    {
        WithStateLock(() =>
        {
            lock (Gate)
            {
                // Later calls return here. The final flush runs before stopped is set, and the
                // repository is disposed so nothing is written afterwards.
                if (stopped) return;
                if (ProfileSelected) { Observe(); FlushLocked(immediate: true, shutdown: true); }
                stopped = true;
                repository?.Dispose();
            }
        });
    }

    private static bool CommitMutation(out string reason)
    {
        // Saves the whole document and reports success or failure; undoing the caller's in-memory
        // change on failure is the caller's job.
        if (repository is null) { reason = "Profile exists in memory only because storage is unavailable."; Warn(reason); return false; }
        try { repository.Save(); reason = "Saved."; return true; }
        catch (System.Exception error) { reason = "Save failed; original/backup retained: " + error.GetType().Name; Warn(reason); return false; }
    }

    private static void FlushLocked(bool immediate = false, bool shutdown = false)
    {
        // Returns silently without a repository, an active profile or that profile's document
        // entry.
        if (repository is null || activeProfileKey is null || !Document.Profiles.TryGetValue(activeProfileKey, out var target)) return;
        try
        {
            Schedule.Flush(Now, () =>
            {
                // Level, XP and points come from one snapshot read together. The copy is validated
                // before it replaces the entry, so an invalid copy never enters the document, and
                // then the whole document is saved. Errors become a warning.
                var profile = SoloLevelingXpObserver.Progression.Read(snapshot =>
                {
                    var copy = target.Copy();
                    copy.Level = snapshot.Level;
                    copy.Xp = snapshot.Xp;
                    copy.FreePoints = snapshot.FreePoints;
                    copy.Investments = SoloLevelingStatusMenu.ExportInvestments();
                    return copy;
                });
                SoloLevelingSaveCodec.Validate(profile);
                Document.Profiles[activeProfileKey] = profile;
                repository.Save();
            }, immediate, shutdown);
        }
        catch (System.Exception error) { Warn("Save not completed; progress remains in memory for retry. Type=" + error.GetType().Name); }
    }

    private static bool ValidName(string value)
        => !string.IsNullOrWhiteSpace(value) && value.Trim().Length <= 32 && !value.Any(char.IsControl);

    /// <summary>
    /// Runs the action inside Progression.Read and ignores the snapshot it supplies, so callers are
    /// inside Read before they take Gate.
    /// </summary>
    private static T WithStateLock<T>(System.Func<T> action) => SoloLevelingXpObserver.Progression.Read(_ => action());
    private static void WithStateLock(System.Action action) => SoloLevelingXpObserver.Progression.Read(_ => { action(); return 0; });

    private static void Warn(string text)
    {
        lock (Warnings)
        {
            // Each distinct text is logged once per process, and logging exceptions are swallowed
            // so Warn never throws.
            if (!Warnings.Add(text)) return;
            try { log?.LogWarning("[Cave Crawlers Leveling][Profiles] " + text); }
            catch { }
        }
    }
}

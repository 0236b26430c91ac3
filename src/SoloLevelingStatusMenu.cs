/*
 * Runs an F9-toggled status menu where the local player spends account-wide attribute points, one
 * fixed step per purchase, on a table of thirteen stats. Tick handles the toggle once per frame
 * for the primary controller. Draw renders the panel, pages the stat rows and calls CanInvest per
 * row to enable or explain its purchase button. A purchase re-runs CanInvest, hands the point
 * reservation and stat change to Investments.TryInvest, confirms persistence on success and
 * reports the outcome in the shared message field. Exceptions in Draw are shown in that message
 * and logged once per distinct stage and error, up to 32 per opening.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CaveCrawlersTweaks;

internal static class SoloLevelingStatusMenu
{
    private static bool open;
    /// <summary>
    /// lastFrame keeps Tick to one pass per frame; lastPurchaseFrame disables every purchase button
    /// for the rest of the frame in which one was clicked; -1 means neither has happened yet.
    /// </summary>
    private static int page, lastFrame = -1, lastPurchaseFrame = -1;
    /// <summary>
    /// Shared status line, overwritten by purchase results, legacy refunds and caught exceptions,
    /// and shown only in the non-compact layout.
    /// </summary>
    private static string message = "Account-wide progression. All XP sources; investments autosave.";
    /// <summary>
    /// The open flag can stay true while IsOpen is false, for example before progression loads or
    /// while the profile menu blocks, so the menu reappears afterwards without another F9 press.
    /// </summary>
    internal static bool IsOpen => open && SoloLevelingPersistence.ProgressionReady && !SoloLevelingProfileMenu.IsBlocking;
    /// <summary>
    /// Rows come from the current screen size, so PageSize and PageCount can change between frames
    /// when the resolution changes.
    /// </summary>
    private static int PageSize => SoloLevelingMenuLayout.Status(Screen.width, Screen.height).Rows;
    /// <summary>
    /// Ceiling division: with 13 options and 5 rows per page, (13 + 4) / 5 gives 3 pages.
    /// </summary>
    private static int PageCount => (Options.Length + PageSize - 1) / PageSize;

    /// <summary>
    /// Id is the stat's name in the save file and the text tables; the step follows from it.
    /// </summary>
    private readonly record struct StatOption(StatType Stat, string Id, string Unit)
    {
        internal float Step => SoloLevelingStatRules.Steps[Id];
    }

    /// <summary>
    /// The array order sets the row order on screen and which stats share a page; each unit string
    /// opens that row's detail text.
    /// </summary>
    private static readonly StatOption[] Options =
    [
        new(StatType.Damage, "ExtraDamage", "flat damage (fractional storage)"),
        new(StatType.DamagePerc, "DamageMultiplier", "pp; value/100"),
        new(StatType.Crit, "CriticalChance", "chance percentage points"),
        new(StatType.Crit_Dmg_Multi, "CriticalDamage", "pp; value/100"),
        new(StatType.AtkSpeed, "AttackSpeed", "rating; +1.5% to speed factor"),
        new(StatType.AtkRange, "WeaponRange", "absolute distance"),
        new(StatType.Knockback, "Knockback", "knockback magnitude; consumer x0.65"),
        new(StatType.Dodge_Chance, "DodgeChance", "dodge percentage points"),
        new(StatType.Block_Chance, "BlockChance", "block percentage points"),
        new(StatType.MovementSpeed, "MoveSpeed", "pp; 1+value/100"),
        new(StatType.SpellCD, "SpellHaste", "cooldown reduction percentage points"),
        new(StatType.TorchMaxTime, "MaxTorchDuration", "absolute duration units"),
        new(StatType.Dexterity, "Dexterity", SoloLevelingUiText.DexterityUnit)
    ];

    /// <summary>
    /// The Options table is the one pairing of each StatType with its id; an unknown id throws.
    /// </summary>
    internal static string StatId(StatType stat) => Options.First(o => o.Stat == stat).Id;
    /// <summary>
    /// Inverse of StatId over the same table.
    /// </summary>
    internal static StatType StatOf(string id) => Options.First(o => o.Id == id).Stat;

    internal static void NotifyLegacyRefund(long points)
        => message = $"Legacy Dexterity removed. Refunded points: {points}. Other investment counts are unchanged.";

    /// <summary>
    /// Keys are converted from StatType to the string ids with ordinal comparison, so the saved
    /// names match the Id column exactly.
    /// </summary>
    internal static Dictionary<string, long> ExportInvestments()
        => Investments.Export().ToDictionary(
            p => StatId(p.Key), p => p.Value, StringComparer.Ordinal);

    internal static void RestoreInvestments(IReadOnlyDictionary<StatType, long> saved)
    {
        // A fresh store is created first so that no points from a previously loaded profile remain
        // after the restore.
        Investments = new();
        Investments.Restore(saved);
    }

    internal static void Tick(int id)
    {
        // Only the primary controller drives the toggle, and the frame check makes repeated calls
        // within one frame do nothing.
        if (!AttributeBonusSession.IsPrimaryController(id) || lastFrame == Time.frameCount) return;
        lastFrame = Time.frameCount;
        if (Input.GetKeyDown(KeyCode.F9) && SoloLevelingPersistence.ProgressionReady &&
            !SoloLevelingProfileMenu.IsBlocking)
            SetOpen(!open);
        SoloLevelingMenuInput.Refresh(id);
    }

    private static void SetOpen(bool value)
    {
        // Returning early on no change keeps a repeated open from clearing the failure log.
        if (open == value) return;
        open = value;
        // Clearing on open lets errors that were already logged be logged again after the menu is
        // reopened.
        if (open) loggedFailures.Clear();
    }
    /// <summary>
    /// Other controllers detaching leave the menu untouched.
    /// </summary>
    internal static void Detach(int id) { if (AttributeBonusSession.IsPrimaryController(id)) SetOpen(false); }

    /// <summary>
    /// Not readonly because RestoreInvestments replaces the whole store.
    /// </summary>
    private static AttributeInvestment<StatType> Investments = new();
    private static readonly HashSet<string> loggedFailures = [];

    private static bool CanInvest(StatOption option, out float current, out string detail, out string reason)
    {
        // current stays NaN until a player is ready, which Draw shows as a dash.
        current = float.NaN; detail = option.Unit;
        if (!AttributeBonusSession.TryReadyPlayer(out var player, out var identity, out reason))
        { detail = "waiting for a ready local player"; return false; }
        // The value read with true is the one displayed; the limit checks below use the value read
        // with false.
        current = player.GetStat(option.Stat, true);
        if (!StatInfo.TryGetStatInfo(option.Stat, out var info) || info is null)
        { reason = detail = "Stat configuration is unavailable."; return false; }
        detail = option.Unit + "; base " + SoloLevelingUiText.Number(info.BaseAmount) +
            (info.UseMax ? "; max. " + SoloLevelingUiText.Number(info.maxValue) : "") +
            (info.UseMin ? "; min. " + SoloLevelingUiText.Number(info.minValue) : "");
        // The checks run in a fixed order and the first failure sets the reason, so a
        // stat-specific block is reported before a lack of free points.
        if (option.Step <= 0)
        { reason = "Investment disabled: scale not confirmed."; return false; }
        if (option.Stat == StatType.Dexterity && Investments.Points(option.Stat) >= 100)
        { reason = "Permanent Dexterity is limited to +100."; return false; }
        if (option.Stat == StatType.AtkRange && info.isInteger)
        { reason = "The 0.1 step is incompatible with integer rounding; purchase blocked."; return false; }
        var unclamped = player.GetStat(option.Stat, false);
        if (option.Stat == StatType.Damage)
        {
            // Extra Damage is checked against its raw stored value plus the base amount rather
            // than the value GetStat returns.
            if (!player.entityStats.stats.TryGetValue(option.Stat, out var raw))
            { reason = "Extra Damage is unavailable in raw storage."; return false; }
            unclamped = raw + info.BaseAmount;
        }
        // The minimum and maximum check is delegated, passing the step together with both flags
        // and bounds from the stat configuration.
        if (!AttributeInvestment<StatType>.WithinLimits(unclamped, option.Step,
            info.UseMin, info.minValue, info.UseMax, info.maxValue))
        {
            reason = $"Stat limit or invalid value: unclamped={unclamped}; step={option.Step}; " +
                $"UseMin={info.UseMin}; min={info.minValue}; UseMax={info.UseMax}; max={info.maxValue}.";
            return false;
        }
        // With a step of 1, a chance of 99 passes and 99.5 is blocked, because the next step must
        // not pass 100.
        if (option.Stat == StatType.Crit && unclamped + option.Step > 100f)
        { reason = "Critical Chance would exceed 100%."; return false; }
        if (option.Stat is StatType.Dodge_Chance or StatType.Block_Chance or
            StatType.SpellCD or StatType.Dexterity)
            if (unclamped + option.Step > 100f)
            { reason = "The next step would exceed 100 percentage points; purchase blocked."; return false; }
        // Checked last, so it only decides when every stat rule has passed.
        if (SoloLevelingXpObserver.Progression.Snapshot.FreePoints <= 0)
        { reason = "No attribute points available (requires 1)."; return false; }
        // The "Available;" prefix is what Draw checks to tell a refused reservation from a refusal
        // that Invest itself reported.
        reason = $"Available; {reason}; unclamped={unclamped}; step={option.Step}.";
        return true;
    }

    private static void LogFailure(string stage, string eventType, int controllerId, Exception error)
    {
        string text = error.ToString();
        // The key joins stage, event type and the full exception text, so the same exception at
        // another stage is logged separately.
        string key = stage + "\n" + eventType + "\n" + text;
        if (loggedFailures.Contains(key)) return;
        // After 32 distinct failures further ones are dropped silently until the menu is reopened.
        if (loggedFailures.Count >= 32) return;
        loggedFailures.Add(key);
        AttributeBonusSession.LogMenuException(
            $"Chamada={stage}; evento={eventType}; controlador={controllerId}. " +
            "Exceção completa (repetições iguais omitidas até reabrir F9):", text);
    }

    internal static void Draw(int id)
    {
        // Refresh runs before the open check and again in finally, so input state is updated even
        // while the menu is closed or drawing fails.
        SoloLevelingMenuInput.Refresh(id);
        if (!IsOpen || !AttributeBonusSession.IsPrimaryController(id)) return;
        bool enabled = true;
        bool restore = false;
        // stage is updated before each risky step so a caught exception is logged with the call
        // that raised it.
        string stage = "Event.current / Event.type";
        string eventType = "not obtained";
        try
        {
            eventType = Event.current is null ? "null" : Event.current.type.ToString();
            // restore becomes true only after GUI.enabled was read, so finally never writes back a
            // value it never obtained.
            stage = "GUI.enabled.get"; enabled = GUI.enabled; restore = true;
            // The using declaration disposes the paint scope when the try block exits, including
            // when it exits through an exception.
            using var paint = SoloLevelingTheme.Paint();
            var layout = SoloLevelingMenuLayout.Status(Screen.width, Screen.height);
            var panel = layout.Panel;
            float width = panel.width, height = panel.height;
            stage = "Theme.Panel status";
            SoloLevelingTheme.Panel(panel);
            var xp = SoloLevelingXpObserver.Progression.Snapshot;
            string profile = SoloLevelingPersistence.ActiveProfileName ?? "No profile";
            SoloLevelingTheme.Title(new Rect(26, panel.y + 10, width - 32, 26),
                layout.Compact ? "SYSTEM / STATUS" : SoloLevelingUiText.PlayerStatusTitle);
            SoloLevelingTheme.Label(new Rect(26, panel.y + (layout.Compact ? 32 : 44),
                width - (layout.Compact ? 110 : 170), 22), SoloLevelingTheme.Fit(profile, width - (layout.Compact ? 110 : 170), 7.6f));
            var level = new Rect(panel.x + width - 100, panel.y + (layout.Compact ? 32 : 10), 86, 24);
            SoloLevelingTheme.Points(level, $"Lv. {xp.Level}");
            var profileButton = layout.Compact ? new Rect(26, panel.y + height - 58, width - 28, 22) :
                new Rect(panel.x + width - 146, panel.y + 44, 130, 26);
            // This menu closes before the profile switch opens, because IsOpen would stay false
            // while the profile menu is blocking anyway.
            if (SoloLevelingTheme.Button(profileButton, "Change Profile"))
            { SetOpen(false); SoloLevelingProfileMenu.OpenManualSwitch(); }
            float metricsY = panel.y + (layout.Compact ? 54 : 84);
            SoloLevelingTheme.Small(new Rect(26, metricsY, width - 28, 20),
                $"XP {SoloLevelingUiText.Number(xp.Xp)} / {SoloLevelingUiText.Number(xp.RequiredXp)}");
            var points = new Rect(layout.Compact ? 26 : panel.x + width - 210, layout.Compact ? metricsY + 18 : metricsY, layout.Compact ? width - 28 : 194, 20);
            SoloLevelingTheme.Points(points, $"Points: {xp.FreePoints}");
            SoloLevelingTheme.Progress(new Rect(26, panel.y + (layout.Compact ? 94 : 112), width - 28, 6), xp.Xp, xp.RequiredXp);
            if (!layout.Compact) SoloLevelingTheme.Small(new Rect(26, panel.y + 132, width - 28, 32), message);
            // Clamped every draw because PageCount can shrink after a resize.
            page = Math.Clamp(page, 0, PageCount - 1);
            int index = page * PageSize;
            int last = Math.Min(index + PageSize, Options.Length);
            // Hovering the header shows the profile name and message; a hovered row later replaces
            // this text.
            string help = new Rect(26, panel.y + 32, width - 28, 44).Contains(Event.current.mousePosition)
                ? $"{profile}\n{message}" : "";
            for (int listed = index; listed < last; listed++)
            {
                var option = Options[listed];
                stage = $"CanInvest: {option.Stat}";
                // CanInvest runs for every visible row on every GUI event, so the enabled state
                // and reason always reflect the current player.
                bool valid = CanInvest(option, out float current, out string detail, out string reason);
                float y = layout.RowY + (listed - index) * layout.RowHeight;
                var row = new Rect(26, y, width - 28, layout.RowHeight - (layout.Compact ? 2 : 5));
                SoloLevelingTheme.Card(row);
                // Reset per row, because the previous row's button may have left GUI.enabled
                // false.
                GUI.enabled = enabled;
                SoloLevelingTheme.Label(new Rect(36, y + 2, width - 116, 22),
                    SoloLevelingUiText.Stat(option.Id) + ": " +
                    (float.IsFinite(current) ? SoloLevelingUiText.Number(current) : "—"));
                var details = new Rect(36, y + 22, width - 116, Math.Max(16, layout.RowHeight - 28));
                SoloLevelingTheme.Small(details, $"Invested: {Investments.Points(option.Stat)} | " +
                    (valid ? SoloLevelingUiText.Description(option.Id) : reason));
                // A button is live only when its stat is valid and no purchase has happened yet
                // this frame.
                GUI.enabled = enabled & valid && lastPurchaseFrame != Time.frameCount;
                bool purchase = SoloLevelingTheme.Button(
                    new Rect(panel.x + width - 90, y + 5, 64, Math.Min(32, layout.RowHeight - 10)),
                    "+" + SoloLevelingUiText.Number(option.Step));
                if (row.Contains(Event.current.mousePosition))
                    help = SoloLevelingUiText.Stat(option.Id) + ": " + SoloLevelingUiText.Description(option.Id) + "\n" + detail + (valid ? "" : "\n" + reason);
                if (purchase)
                {
                    // Marked before anything else so every later row in the same frame draws its
                    // button disabled.
                    lastPurchaseFrame = Time.frameCount;
                    stage = $"Investimento: {option.Stat}, revalidação/aplicação/registro";
                    // Validation runs again because player state or points may have changed since
                    // the row was drawn.
                    bool allowed = CanInvest(option, out _, out _, out var attemptReason);
                    bool identityReady = AttributeBonusSession.TryReadyPlayer(out _, out var identity, out var identityReason);
                    if (!identityReady) attemptReason = identityReason;
                    // Short-circuiting skips the reservation when validation or identity fails;
                    // when the callback runs, Invest overwrites attemptReason with its own result.
                    bool success = allowed && identityReady && Investments.TryInvest(SoloLevelingXpObserver.Progression, option.Stat, () =>
                        AttributeBonusSession.Invest(option.Stat, option.Step, identity, out attemptReason));
                    // A reason still starting with "Available;" means the callback never ran, so
                    // the refusal came from the point reservation.
                    if (allowed && !success && attemptReason.StartsWith("Available;"))
                        attemptReason = "Point reservation refused: no points or reentrant purchase.";
                    if (success)
                    {
                        // Persistence and the log entry happen only after a confirmed investment.
                        SoloLevelingPersistence.InvestmentConfirmed();
                        AttributeBonusSession.LogInvestment(option.Stat, Investments.Points(option.Stat));
                    }
                    // Read after the purchase so the message shows the balance that is left.
                    long remaining = SoloLevelingXpObserver.Progression.Snapshot.FreePoints;
                    message = success
                        ? $"{SoloLevelingUiText.Stat(option.Id)} +{SoloLevelingUiText.Number(option.Step)}: 1 point invested; available {remaining}."
                        : $"{SoloLevelingUiText.Stat(option.Id)}: refused; {attemptReason}";
                }
            }
            float footer = panel.y + height - 34;
            // Previous is disabled on the first page and Next on the last.
            GUI.enabled = enabled && page > 0;
            if (SoloLevelingTheme.Button(new Rect(26, footer, 78, 24), "Previous"))
                page = Math.Max(0, page - 1);
            GUI.enabled = enabled && page < PageCount - 1;
            if (SoloLevelingTheme.Button(new Rect(panel.x + width - 94, footer, 78, 24), "Next"))
                page = Math.Min(PageCount - 1, page + 1);
            GUI.enabled = enabled;
            var pageLabel = new Rect(112, footer + 3, width - 208, 22);
            SoloLevelingTheme.Small(pageLabel, $"Page {page + 1} / {PageCount}");
            if (!layout.Compact)
                SoloLevelingTheme.Small(new Rect(26, panel.y + height - 72, width - 28, 28), "F9 / CLOSE    •    Hover an attribute for details");
            // Drawn after the rows so the last hovered row's help is what shows.
            SoloLevelingTheme.Tooltip(help);
            stage = "Event.current / Rect.Contains / Event.mousePosition / Event.type";
            var currentEvent = Event.current;
            // Mouse and scroll events inside the panel are consumed, so GUI code handling them
            // later treats them as used.
            if (currentEvent is not null && panel.Contains(currentEvent.mousePosition) &&
                (currentEvent.type == EventType.MouseDown || currentEvent.type == EventType.MouseUp ||
                 currentEvent.type == EventType.MouseDrag || currentEvent.type == EventType.ScrollWheel))
            { stage = "Event.Use()"; currentEvent.Use(); }
        }
        catch (Exception error)
        { message = "Menu unavailable: " + error.Message; LogFailure(stage, eventType, id, error); }
        finally
        {
            SoloLevelingMenuInput.Refresh(id);
            // The guarded restore keeps a failure here from escaping Draw; it is logged instead.
            if (restore) { try { GUI.enabled = enabled; } catch (Exception error) { LogFailure("finally: GUI.enabled.set", eventType, id, error); } }
        }
    }
}

/*
 * Draws a small level and XP panel for the primary controller while profile progression is live.
 * After a drawing failure it stops trying until the local player or the screen size changes, and
 * it logs distinct failures through the bonus session, at most 16 of them.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace CaveCrawlersTweaks;

internal static class SoloLevelingXpHud
{
    private static readonly HashSet<string> loggedFailures = new();
    private static PlayerIdentity? suspendedPlayer;
    private static int suspendedWidth;
    private static int suspendedHeight;

    internal static void Draw(int controllerId)
    {
        if (!AttributeBonusSession.IsPrimaryController(controllerId) || !SoloLevelingPersistence.ProgressionReady) return;
        var player = SoloLevelingMenuInput.Local();
        PlayerIdentity? identity = player is null ? null : AttributeBonusSession.Identity(player);
        // A failed HUD stays off until the player or the screen size changes.
        if (suspendedPlayer is not null && suspendedPlayer == identity &&
            suspendedWidth == Screen.width && suspendedHeight == Screen.height) return;
        // Names the step that was running, so a logged failure tells layout problems apart from
        // painting problems.
        string stage = "HUD layout";
        try
        {
            var xp = SoloLevelingXpObserver.Progression.Snapshot;
            // When TryCreate returns false, nothing is drawn and no suspension is recorded, so the
            // next frame tries again.
            if (!SoloLevelingHudLayout.TryCreate(Screen.width, Screen.height, xp, out var layout,
                SoloLevelingHudObstacles.HealthBar(Singleton<GUIManager>.Instance, Screen.height))) return;
            stage = "HUD paint";
            using var paint = SoloLevelingTheme.Paint();
            SoloLevelingTheme.Panel(new Rect(layout.X, layout.Y, layout.Width, layout.Height));
            SoloLevelingTheme.Points(new Rect(layout.X + 10, layout.Y + 8, 90, 22), $"Lv. {xp.Level}");
            SoloLevelingTheme.Small(new Rect(layout.X + 100, layout.Y + 10, layout.Width - 110, 20),
                $"XP {SoloLevelingUiText.Number(xp.Xp)} / {SoloLevelingUiText.Number(xp.RequiredXp)}");
            // The bar's full width stands for the requirement, so the layout's fill is drawn as is.
            SoloLevelingTheme.Progress(new Rect(layout.X + 8, layout.Y + 40, layout.Width - 16, 8),
                layout.FillWidth, layout.Width - 16);
        }
        catch (Exception error)
        {
            LogFailure(stage, error);
            // Suspension is only checked against a non-null stored identity, so a failure with no
            // local player found is retried on every frame.
            suspendedPlayer = identity; suspendedWidth = Screen.width; suspendedHeight = Screen.height;
        }
    }

    private static void LogFailure(string stage, Exception error)
    {
        var text = error.ToString();
        // Keys combine the stage and the full exception text. Repeats, and any new failure once 16
        // are stored, are dropped.
        if (loggedFailures.Count >= 16 || !loggedFailures.Add(stage + "\n" + text))
            return;
        AttributeBonusSession.LogHudException(stage, text);
    }
}

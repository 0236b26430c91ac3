/*
 * Draws a modal IMGUI profile panel that blocks play while a profile must be chosen or a manual
 * switch is open, and sends every choice through SoloLevelingPersistence. Its static fields carry
 * view state across frames: OpenManualSwitch and ResetForNewCharacter set them, and Draw reads and
 * changes them on each pass. Draw shows the first matching view (delete confirmation, switch
 * confirmation, rename editor, or the paged list with its create row) and then returns. Exceptions
 * are logged per call phase and shown as a message, and the finally block restores GUI.enabled,
 * draws the footer once painting has begun and disposes the theme scope.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace CaveCrawlersTweaks
{
    internal static class SoloLevelingProfileMenu
    {
        /// <summary>
        /// Set by OpenManualSwitch. It keeps the menu blocking after a profile is already chosen
        /// and turns row selection into a prepare-then-confirm switch instead of an immediate
        /// select.
        /// </summary>
        private static bool manualOpen;
        /// <summary>
        /// Switch confirmation view. pendingId holds the target id, or the "__CREATE__" sentinel,
        /// which means the profile named in pendingName is created when Confirm Switch is pressed.
        /// </summary>
        private static bool confirming;
        private static bool confirmingDelete;
        private static bool pendingLegacy;
        private static string pendingId = "";
        private static string pendingName = "";
        private static string createName = "Hunter Profile";
        private static string renameName = "";
        private static string message = "Select a profile to continue. Create New Profile is the default choice.";
        /// <summary>
        /// Frame on which the delete prompt opened. Confirm Delete stays disabled until
        /// Time.frameCount moves past it, so it cannot be pressed on that same frame.
        /// </summary>
        private static int confirmationFrame = -1;
        /// <summary>
        /// Clamped against the current page count on every draw, so a shrinking profile list cannot
        /// leave it past the last page.
        /// </summary>
        private static int profilePage;
        private const int ProfilesPerPage = 4;
        /// <summary>
        /// Exception signatures already written to the log. Draw stops adding after 16, though
        /// SafeTextField adds without that check.
        /// </summary>
        private readonly static HashSet<string> logged = new HashSet<string>();

        internal static bool IsBlocking => SoloLevelingPersistence.NeedsProfileSelection || manualOpen;
        /// <summary>
        /// Clears pending actions and manual mode but keeps createName, renameName, profilePage and
        /// confirmationFrame.
        /// </summary>
        internal static void ResetForNewCharacter()
        {
            manualOpen = false; confirming = false; confirmingDelete = false; pendingLegacy = false;
            pendingId = pendingName = ""; editingName = false;
            message = "Select a profile to continue. Create New Profile is the default choice.";
        }
        /// <summary>
        /// Does nothing until progression is ready. Otherwise it pre-fills the rename box with the
        /// active profile's name.
        /// </summary>
        internal static void OpenManualSwitch()
        {
            if (!SoloLevelingPersistence.ProgressionReady) return;
            manualOpen = true; confirming = false; confirmingDelete = false; pendingLegacy = false; pendingId = pendingName = ""; editingName = false;
            renameName = SoloLevelingPersistence.ActiveProfileName ?? "";
            message = "Choose a profile. The current profile stays active until you confirm.";
        }
        /// <summary>
        /// Runs on each IMGUI pass. Only the primary controller draws, and menu input is refreshed
        /// both before drawing and again in the outer finally.
        /// </summary>
        internal static void Draw(int controllerId)
        {
            SoloLevelingMenuInput.Refresh(controllerId);
            if (!AttributeBonusSession.IsPrimaryController(controllerId) || !IsBlocking) return;
            string phase = "Profile menu layout";
            // Declared outside the try so catch and finally can use them. painting records that
            // the Paint scope was obtained, so only an acquired scope is disposed.
            bool previousEnabled = true; Rect panel = default; string hoverText = ""; SoloLevelingTheme.PaintScope paint = default; bool painting = false;
            try
            {
                // Each phase string names the call about to run, so a caught exception is logged
                // against it.
                phase = "GUI.enabled.get"; previousEnabled = GUI.enabled; paint = SoloLevelingTheme.Paint(); painting = true;
                panel = SoloLevelingMenuLayout.Profiles(Screen.width, Screen.height);
                SoloLevelingTheme.Panel(panel);
                SoloLevelingTheme.Title(new Rect(panel.x + 16f, panel.y + 10f, panel.width - 32f, 26f), panel.width < 440f ? SoloLevelingUiText.CompactProfileTitle : SoloLevelingUiText.ProfileTitle);
                SoloLevelingTheme.Divider(panel.x + 16f, panel.y + 40f, panel.width - 32f);

                // Panels under 400 high drop the two heading lines and use shorter rows and
                // shorter prompt texts.
                bool compact = panel.height < 400f;
                float width = panel.width - 16f;
                float contentHeight = panel.height - 88f;
                float x = panel.x + 8f;
                float y = panel.y + 48f;
                phase = "Profile content";
                if (!compact)
                {
                    SoloLevelingTheme.Small(new Rect(x + 16f, y, width - 32f, 26f), manualOpen ? "Change Profile — confirm before switching" : "Choose a profile for this character session");
                    SoloLevelingTheme.Small(new Rect(x + 16f, y + 30f, width - 32f, 50f), SoloLevelingPersistence.SafetyBlocked ? "Profile switch is safety-locked after an unconfirmed stat rollback. Review logs and restart before selecting profiles." : SoloLevelingPersistence.CanSelectProfile ? message : "Storage or character lifecycle hooks are not ready. Profile selection, XP, investments and persistent bonuses are locked.");
                }
                if (panel.Contains(Event.current.mousePosition)) hoverText = message;
                float contentTop = compact ? 0 : 100;
                // For a 500-high panel, contentHeight is 412 and contentTop is 100, so the prompt
                // area is 272 high. It is never below 30.
                float bodyHeight = Math.Max(30f, contentHeight - contentTop - 40f);

                if (confirmingDelete)
                {
                    phase = "GUI.Label delete confirmation";
                    SoloLevelingTheme.Small(new Rect(x + 20f, y + contentTop, width - 40f, bodyHeight), compact ? $"Delete '{pendingName}'? Progress will be removed; a recovery backup is saved. The game character is unaffected." : pendingLegacy ? $"Permanently remove '{pendingName}'? Its old progress will be removed from the profile list. A verified recovery backup will be created before saving. The backup is not loaded automatically; the game character is not affected." : $"Permanently remove '{pendingName}' from the profile list? A verified recovery backup will be created before saving. The game character is not affected.");
                    phase = "GUI.Button confirm delete";
                    // Confirming needs a usable profile store and a frame later than the one that
                    // opened the prompt.
                    GUI.enabled = previousEnabled && SoloLevelingPersistence.CanSelectProfile && Time.frameCount > confirmationFrame;
                    if (SoloLevelingTheme.Button(new Rect(x + 18f, y + contentHeight - 32f, (width - 44f) / 2f, 30f), "Confirm Delete", true))
                    {
                        // On failure the prompt stays open and shows the reason; success clears
                        // all pending state.
                        if (SoloLevelingPersistence.DeleteProfile(pendingId, out var deleted)) { confirmingDelete = false; pendingLegacy = false; pendingId = pendingName = ""; message = deleted; }
                        else message = deleted;
                    }
                    phase = "GUI.Button cancel delete";
                    GUI.enabled = previousEnabled;
                    if (SoloLevelingTheme.Button(new Rect(x + width / 2f + 4f, y + contentHeight - 32f, (width - 44f) / 2f, 30f), "Cancel"))
                    { confirmingDelete = false; pendingLegacy = false; pendingId = pendingName = ""; message = "Deletion cancelled; the profile was kept."; }
                    // Returning here skips the list, but the finally block still draws the footer
                    // and restores GUI state.
                    return;
                }
                if (confirming)
                {
                    phase = "GUI.Label switch confirmation";
                    SoloLevelingTheme.Small(new Rect(x + 20f, y + contentTop, width - 40f, bodyHeight), compact ? $"Switch to '{pendingName}'? Current progress will be saved and its recorded bonuses removed." : $"Switch from '{SoloLevelingPersistence.ActiveProfileName}' to '{pendingName}'? The current profile will be saved and only its recorded persistent bonuses will be removed.");
                    phase = "GUI.Button confirm switch";
                    // Only the safety lock disables confirming a switch; CanSelectProfile is not
                    // checked here.
                    GUI.enabled = previousEnabled && !SoloLevelingPersistence.SafetyBlocked;
                    if (SoloLevelingTheme.Button(new Rect(x + 18f, y + contentHeight - 32f, (width - 44f) / 2f, 30f), "Confirm Switch"))
                    {
                        string result = "";
                        // Create-then-switch: the sentinel is replaced by the new id and the
                        // switch is prepared. A failure in either step ends the confirmation with
                        // its reason, and the check below then skips confirming.
                        if (pendingId == "__CREATE__")
                        {
                            if (SoloLevelingPersistence.CreateProfileForSwitch(pendingName, out string created, out string detail))
                            {
                                pendingId = created;
                                if (!SoloLevelingPersistence.PrepareProfileSwitch(created, out _, out result)) { message = result; confirming = false; }
                            }
                            else { message = detail; confirming = false; }
                        }
                        // Confirms only while still confirming with a real id. Success closes the
                        // menu; failure keeps the confirmation open with the returned message.
                        if (confirming && pendingId != "__CREATE__" && SoloLevelingPersistence.ConfirmSwitchProfile(pendingId, out result)) { manualOpen = false; confirming = false; message = result; }
                        else if (manualOpen && confirming) message = result;
                    }
                    phase = "GUI.Button cancel switch";
                    GUI.enabled = previousEnabled;
                    // Cancel leaves manual mode entirely, not just the confirmation.
                    if (SoloLevelingTheme.Button(new Rect(x + width / 2f + 4f, y + contentHeight - 32f, (width - 44f) / 2f, 30f), "Cancel"))
                    { confirming = false; manualOpen = false; pendingId = pendingName = ""; message = "Switch cancelled; current profile remains active."; }
                    return;
                }

                // Profiles are fetched on every draw, so the list, paging and rename lookup use
                // the current store.
                var profilesForRender = SoloLevelingPersistence.GetProfiles();
                // Rename view, opened by the footer's Edit Name button; it is only reachable in
                // manual mode.
                if (manualOpen && editingName)
                {
                    SoloLevelingTheme.Panel(new Rect(x + 4f, y, width - 8f, contentHeight));
                    SoloLevelingTheme.Small(new Rect(x + 18f, y + 2f, width - 36f, 24f), "Rename Current Profile");
                    renameName = SafeTextField(new Rect(x + 18f, y + 30f, width - 36f, 30f), renameName, "CCL.RenameProfile");
                    // Renames the profile whose id matches ActiveProfileId. If none is listed, the
                    // default reason is shown instead.
                    if (SoloLevelingTheme.Button(new Rect(x + 18f, y + 66f, 100f, 28f), "Rename")) { var active = profilesForRender.FirstOrDefault(p => p.Id == SoloLevelingPersistence.ActiveProfileId); var reason = "Active profile could not be found."; if (active != null && SoloLevelingPersistence.RenameProfile(active.Id, renameName, out reason)) { message = "Profile renamed."; editingName = false; } else message = reason; }
                    if (SoloLevelingTheme.Button(new Rect(x + width - 118f, y + 66f, 100f, 28f), "Back")) editingName = false;
                    return;
                }
                float rowsTop = y + (compact ? 38 : 150);
                // Compact rows are 56 high, narrow ones 100 so the buttons fit beneath two text
                // lines, and others 76.
                float rowH = compact ? 56 : width < 460f ? 100 : 76;
                float listBottom = y + contentHeight - 28f;
                // Example: a 600×500 panel gives rowsTop y+150, listBottom y+384 and rowH 76, so
                // (384−150−4)/76 = 3.02, which gives 3 rows. The result is held between 1 and
                // ProfilesPerPage.
                int rowsCapacity = Math.Clamp((int)((listBottom - rowsTop - 4f) / rowH), 1, ProfilesPerPage);
                // Ceiling division: 7 profiles at 3 per page give (7+2)/3 = 3 pages, and an empty
                // list still counts as one page.
                int pageCount = Math.Max(1, (profilesForRender.Count + rowsCapacity - 1) / rowsCapacity);
                profilePage = Math.Clamp(profilePage, 0, pageCount - 1);
                float createY = y + (compact ? 0 : 112);
                phase = "GUI.Label create profile";
                if (!compact) SoloLevelingTheme.Small(new Rect(x + 18f, createY - 26f, width - 36f, 24f), "Create New Profile");
                phase = "GUI.TextField create profile name";
                createName = SafeTextField(new Rect(x + 18f, createY, width - 188f, 30f), createName, "CCL.CreateProfile");
                phase = "GUI.Button create profile";
                GUI.enabled = previousEnabled && SoloLevelingPersistence.CanSelectProfile;
                if (SoloLevelingTheme.Button(new Rect(x + width - 160f, createY, 142f, 30f), "Create New Profile"))
                {
                    // In manual mode nothing is created yet: the trimmed name is queued under the
                    // sentinel and confirmed later. Otherwise the untrimmed name is created and
                    // selected at once.
                    if (manualOpen) { pendingId = "__CREATE__"; pendingName = createName.Trim(); confirming = true; editingName = false; }
                    else if (SoloLevelingPersistence.CreateAndSelectProfile(createName, out string selected)) { message = selected; manualOpen = false; }
                    else message = selected;
                }
                GUI.enabled = previousEnabled;
                int first = profilePage * rowsCapacity;
                // The last page may be partial. Max(0) keeps the count non-negative if first lies
                // past the end.
                int visible = Math.Min(rowsCapacity, Math.Max(0, profilesForRender.Count - first));
                for (int i = 0; i < visible; i++)
                {
                    var profile = profilesForRender[first + i];
                    bool narrow = width < 460f;
                    float switchW = narrow ? 66 : 112, deleteW = narrow ? 112 : 142;
                    float deleteX = x + width - 18f - deleteW, switchX = deleteX - 8f - switchW;
                    float rowY = rowsTop + (i * rowH);
                    var row = new Rect(x + 10f, rowY, width - 20f, rowH - 8f);
                    bool active = profile.Id == SoloLevelingPersistence.ActiveProfileId;
                    SoloLevelingTheme.Card(row, active);
                    float textWidth = narrow ? width - 44f : Math.Max(30f, switchX - x - 34f);
                    float profileNameWidth = compact ? textWidth - 85f : textWidth;
                    SoloLevelingTheme.Label(new Rect(x + 20f, rowY + (compact ? 1 : 6), profileNameWidth, 23f), SoloLevelingTheme.Fit(profile.Name, profileNameWidth, 7.6f));
                    SoloLevelingTheme.Small(new Rect(compact ? x + width - 100f : x + 20f, rowY + (compact ? 2 : 30), compact ? 88f : textWidth, 22f), $"Lv. {profile.Level}{(profile.IsLegacy ? " / LEGACY" : "")}{(active ? " / ACTIVE" : "")}");
                    if (row.Contains(Event.current.mousePosition)) hoverText = $"{profile.Name} — Lv. {profile.Level}";
                    // Narrow rows put the buttons at 62, below the name and level lines.
                    float buttonY = rowY + (compact ? 24 : narrow ? 62 : 19);
                    phase = "GUI.Button profile selection";
                    string action = manualOpen ? "Switch" : "Select";
                    GUI.enabled = previousEnabled && SoloLevelingPersistence.CanSelectProfile;
                    if (SoloLevelingTheme.Button(new Rect(switchX, buttonY, switchW, compact ? 24 : 30), action))
                    {
                        if (manualOpen)
                        {
                            // Confirmation starts only after PrepareProfileSwitch succeeds; its
                            // returned name feeds the prompt and its message feeds the status.
                            if (SoloLevelingPersistence.PrepareProfileSwitch(profile.Id, out string name, out string prepared)) { pendingId = profile.Id; pendingName = name; confirming = true; message = prepared; editingName = false; }
                            else message = prepared;
                        }
                        else if (SoloLevelingPersistence.SelectProfile(profile.Id, out string result)) { message = result; manualOpen = false; }
                        else message = result;
                    }
                    phase = "GUI.Button delete profile";
                    GUI.enabled = previousEnabled && SoloLevelingPersistence.CanSelectProfile;
                    if (SoloLevelingTheme.Button(new Rect(deleteX, buttonY, deleteW, compact ? 24 : 30), "Delete Profile", true))
                    { pendingId = profile.Id; pendingName = profile.Name; pendingLegacy = profile.IsLegacy; confirmingDelete = true; confirmationFrame = Time.frameCount; editingName = false; message = "Review the permanent deletion confirmation."; }
                    GUI.enabled = previousEnabled;
                }
                // Previous and Next are disabled at the first and last page, so profilePage stays
                // in range between clamps.
                GUI.enabled = previousEnabled && SoloLevelingPersistence.CanSelectProfile && profilePage > 0; phase = "GUI.Button previous profiles"; if (SoloLevelingTheme.Button(new Rect(x + 18f, listBottom, 78f, 28f), "Previous")) profilePage--;
                GUI.enabled = previousEnabled && SoloLevelingPersistence.CanSelectProfile && profilePage < pageCount - 1; phase = "GUI.Button next profiles"; if (SoloLevelingTheme.Button(new Rect(x + width - 96f, listBottom, 78f, 28f), "Next")) profilePage++;
                GUI.enabled = previousEnabled; SoloLevelingTheme.Small(new Rect(x + 110f, listBottom, Math.Max(50f, width - 220f), 28f), $"Page {profilePage + 1} / {pageCount}");
            }
            catch (Exception exception)
            {
                // The signature includes the full exception text, so the same call failing with a
                // different trace is logged separately.
                var signature = phase + "\n" + exception;
                if (logged.Count < 16 && logged.Add(signature)) AttributeBonusSession.LogMenuException("Profile menu call=" + phase, exception.ToString());
                message = "Profile menu unavailable: " + exception.Message;
            }
            finally
            {
                try
                {
                    GUI.enabled = previousEnabled;
                    if (painting)
                    {
                        // Footer buttons appear only in manual mode outside both confirmations.
                        // Because they are drawn in finally, they appear even after an early
                        // return or exception.
                        if (manualOpen && !confirming && !confirmingDelete)
                        {
                            if (SoloLevelingTheme.Button(new Rect(panel.x + 18f, panel.y + panel.height - 40f, 110f, 28f), "Edit Name")) editingName = true;
                            // Close only clears manualOpen; while NeedsProfileSelection holds, the
                            // menu keeps blocking.
                            if (SoloLevelingTheme.Button(new Rect(panel.x + panel.width - 126f, panel.y + panel.height - 40f, 108f, 28f), "Close")) manualOpen = false;
                        }
                        else SoloLevelingTheme.Small(new Rect(panel.x + 16f, panel.y + panel.height - 42f, panel.width - 32f, 32f), panel.height < 400f ? "Select a profile to continue." : "Profiles are selected explicitly. Character names and slots are not linked.");
                        SoloLevelingTheme.Tooltip(hoverText);
                        // Runs after every control, so mouse events inside the panel are marked
                        // used once the buttons have handled them.
                        ConsumePanelMouse(panel);
                    }
                }
                catch (Exception exception) { AttributeBonusSession.LogMenuException("Profile theme cleanup", exception.ToString()); }
                finally { if (painting) paint.Dispose(); GUI.enabled = previousEnabled; SoloLevelingMenuInput.Refresh(controllerId); }
            }
        }


        /// <summary>
        /// Only mouse down, up and drag inside the panel are used; repaint, keyboard events and
        /// clicks outside the panel pass on.
        /// </summary>
        private static void ConsumePanelMouse(Rect panel)
        {
            var current = Event.current;
            if (current is not null && panel.Contains(current.mousePosition) &&
                current.type is EventType.MouseDown or EventType.MouseUp or EventType.MouseDrag)
                current.Use();
        }

        /// <summary>
        /// Latches after the first TextField failure. From then on, both name fields keep their
        /// current value.
        /// </summary>
        private static bool textEntryUnavailable;
        private static bool editingName;

        /// <summary>
        /// Names the control before drawing it and passes 32 as the length argument. Any exception
        /// returns the value unchanged.
        /// </summary>
        private static string SafeTextField(Rect rect, string value, string controlName)
        {
            if (textEntryUnavailable)
                return value;
            try
            {
                GUI.SetNextControlName(controlName);
                return SoloLevelingTheme.TextField(rect, value, 32);
            }
            catch (Exception exception)
            {
                textEntryUnavailable = true;
                message = "Text entry is unavailable; profile names use the current/default value.";
                if (logged.Add("GUI.TextField\n" + exception)) AttributeBonusSession.LogMenuException("Profile menu call=GUI.TextField(Rect,string,int)", exception.ToString());
                return value;
            }
        }
    }
}

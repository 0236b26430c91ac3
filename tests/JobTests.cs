/*
 * Each test drives the example host with a script of commands and checks what it prints: drawn
 * labels, buttons and fields with their rectangles, stat lines and log messages, and sometimes the
 * save file. Every Host.Run or RunAndKill starts a new process over the same game folder. A later
 * run in a test therefore reads whatever the earlier runs saved, as a game restart would. Shows
 * cuts the output into one piece per show, and SavedProfile reads a profile back from the JSON
 * save.
 */
using System.Text.Json;

namespace CaveCrawlersTweaks.Tests;

/// <summary>One test a job of ../shared/JOBS.md, through the plugin as the example host runs it.</summary>
public class JobTests
{
    /// <summary>What each `show` printed, in order; a show ends with its cursor line.</summary>
    private static string[] Shows(string output) => output.Split("screen: cursor");

    /// <summary>
    /// Returns the value of the index-th entry under Profiles, in the order the file lists them; it
    /// throws if the save is missing or has fewer profiles.
    /// </summary>
    private static JsonElement SavedProfile(Host host, int index = 0) =>
        JsonDocument.Parse(File.ReadAllText(host.SavePath)).RootElement.GetProperty("Profiles").EnumerateObject().ElementAt(index).Value;

    [Fact]
    public void LoadOpensStorageAndInstallsTheHooks()
    {
        using var host = new Host();
        // Two frames after spawning are enough for the plugin to see the player as ready, since
        // readiness needs the same player on two consecutive frames.
        var output = host.Run("spawn", "frame 2", "show");
        Assert.Contains("XP observer active", output);
        Assert.Contains("Character selection and removal hooks are active", output);
        // The lock file beside the save is expected to still exist after the run has quit.
        Assert.True(File.Exists(host.SavePath + ".lock"));
        // The component's OnGUI draws the profile menu once the player is ready.
        Assert.Contains("button [1152 340 142 30] Create New Profile", output);
    }

    [Fact]
    public void ChooseProfileCreatesRefusesAnEmptyNameAndSelects()
    {
        using var host = new Host();
        // The first run leaves a saved profile at level 2 with 5 points: 150 XP against the 100
        // that level 1 needs. The second run is a fresh process and finds that profile in the
        // save.
        host.Run([.. Host.NewProfile, "xp 150", "frame"]);
        // The script erases the 14 characters of "Hunter Profile" and tries to create a profile
        // with the empty name. It then types 40 characters, selects the saved profile, and opens
        // and closes the status menu with F9.
        var shows = Shows(host.Run("spawn", "frame 2", "show", "click Hunter Profile", "key Backspace 14",
            "click Create New Profile", "type " + new string('x', 40), "show", "click Select", "key F9", "show", "key F9", "show"));
        Assert.Contains("field [626 340 516 30] Hunter Profile", shows[0]);
        // Splitting on the cursor line puts the rest of show 0's cursor line at the start of
        // shows[1]. It shows the cursor free and visible while the profile menu is open.
        Assert.StartsWith(" None visible=True; NonLookInt=1", shows[1]);
        Assert.Contains("Profile name must be 1–32 printable characters.", shows[1]);
        // The trailing newline proves the field holds exactly 32 of the 40 typed characters.
        Assert.Contains("field [626 340 516 30] " + new string('x', 32) + "\n", shows[1]);
        // The selected profile is the one saved by the first run, so its level and points come
        // from the save.
        Assert.Contains("Lv. 2", shows[2]);
        Assert.Contains("Points: 5", shows[2]);
        // shows[4] holds only the tail of the last show's cursor line: after F9 closes the menu,
        // the cursor is locked and hidden again.
        Assert.StartsWith(" Locked visible=False; NonLookInt=0", shows[4]);
    }

    [Fact]
    public void EarnXpCreditsEachGrantOnlyWithAProfile()
    {
        using var host = new Host();
        // The first grant comes before a profile; the second also raises the game's own level.
        var output = host.Run("spawn", "frame 2", "xp 40", "click Create New Profile", "xp 150", "key F9", "show");
        Assert.Contains("label [672 22 86 24] Lv. 2", output);
        Assert.Contains("XP 50 / 120.05", output);
        Assert.Contains("Points: 5", output);
    }

    [Fact]
    public void XpHudSitsAboveTheHealthBarFollowsXpAndHidesOnATinyScreen()
    {
        using var host = new Host();
        var shows = Shows(host.Run([.. Host.NewProfile, "show", "xp 60", "frame", "show", "screen 100 100", "frame", "show"]));
        // Without the health bar the HUD would start at y 1000; the bar's top is at 1020.
        Assert.Contains("label [22 960 90 22] Lv. 1", shows[0]);
        // A new profile is at level 1 with no XP, and level 1 needs 100.
        Assert.Contains("XP 0 / 100", shows[0]);
        Assert.Contains("XP 60 / 100", shows[1]);
        Assert.Contains("texture [20 992 242.4", shows[1]);
        // A 100 by 100 screen is too small for the HUD layout, which refuses heights below 120, so
        // no XP label is drawn.
        Assert.DoesNotContain("XP 60", shows[2]);
    }

    [Fact]
    public void StatusMenuOpensWithF9PagesAndShowsTooltips()
    {
        using var host = new Host();
        // After the coordinate click, the first show contains the Extra Damage tooltip. Two Next
        // clicks reach the last page, and the final F9 closes the menu.
        var shows = Shows(host.Run([.. Host.NewProfile, "key F9", "click 100 195", "show", "click Next", "click Next", "show", "key F9", "show"]));
        Assert.Contains("label [26 56 590 22] Hunter Profile", shows[0]);
        Assert.Contains("Extra Damage: 1\n", shows[0]);
        Assert.Contains("Critical Damage: 150", shows[0]);
        // A profile without XP has no free points, so every purchase is refused.
        Assert.Contains("Invested: 0 | No attribute points available (requires 1).", shows[0]);
        Assert.Contains("Extra Damage: Adds flat weapon damage.", shows[0]);
        Assert.Contains("Dexterity: 0", shows[1]);
        Assert.Contains("Page 3 / 3", shows[1]);
        Assert.DoesNotContain("SYSTEM / PLAYER STATUS", shows[2]);
    }

    [Fact]
    public void InvestSpendsAPointKeepsTheBonusOnRespawnAndHoldsTheCaps()
    {
        using var host = new Host();
        // 150 XP gives 5 points. The first +0.2 raises Damage from 1 to 1.2, the respawn must keep
        // it, and the four further clicks spend the rest.
        var output = host.Run([.. Host.NewProfile, "xp 150", "key F9", "click +0.2", "stats", "spawn", "frame 2", "stats",
            "click +0.2", "click +0.2", "click +0.2", "click +0.2", "show"]);
        // Splitting on the Damage stat line makes stats[1] the first `stats` value and stats[2]
        // the second.
        var stats = output.Split("stat: Damage ");
        Assert.StartsWith("1.2\n", stats[1]);
        Assert.StartsWith("1.2\n", stats[2]);
        Assert.Contains("Invested in Extra Damage; 1 point(s) in this stat.", output);
        Assert.Contains("Invested: 5 | No attribute points available (requires 1).", output);

        // Critical Chance starts at 5 and the game sets it no maximum: the 96th purchase meets the
        // plugin's 100% cap. Attack Speed's 101st meets the game's own limit of 100.
        output = host.Run([.. Host.NewProfile, "xp 1000000", "key F9", .. Enumerable.Repeat("click +1", 96),
            .. Enumerable.Repeat("click 714 461", 101), "stats", "show"]);
        // 5 + 95 purchases of +1 reaches exactly 100, so only the 96th purchase is refused.
        Assert.Contains("stat: Crit 100\n", output);
        Assert.Contains("Invested: 95 | Critical Chance would exceed 100%.", output);
        Assert.Contains("stat: AtkSpeed 100\n", output);
        Assert.Contains("Invested: 100 | Stat limit or invalid value", output);
    }

    [Fact]
    public void SwitchProfileSavesRemovesTheBonusesAndCancelKeepsTheCurrentOne()
    {
        using var host = new Host();
        // The second profile is created under the name Beta and confirmed, which removes Hunter
        // Profile's bonus.
        var output = host.Run([.. Host.NewProfile, "xp 150", "key F9", "click +0.2", "click Change Profile",
            "click Hunter Profile", "key Backspace 14", "type Beta", "click Create New Profile", "click Confirm Switch", "frame", "stats",
            // Profiles are listed by name, so the second row's Switch is Hunter Profile's.
            "key F9", "click Change Profile", "click 1088 488", "click Cancel", "frame", "stats",
            "key F9", "click Change Profile", "click 1088 488", "click Confirm Switch", "frame", "stats"]);
        // Damage is expected to read 1 after switching to Beta and 1 again after cancelling a
        // switch back. It should read 1.2 only once Hunter Profile is confirmed again.
        var stats = output.Split("stat: Damage ");
        Assert.StartsWith("1\n", stats[1]);
        Assert.StartsWith("1\n", stats[2]);
        Assert.StartsWith("1.2\n", stats[3]);
        Assert.Contains("Explicitly selected profile 'Beta'", output);
        // The cancelled switch must not log a confirmation, so exactly two are counted.
        Assert.Equal(2, output.Split("Explicit profile switch confirmed").Length - 1);
    }

    [Fact]
    public void RenameRenamesTheActiveProfileByTheNameRules()
    {
        using var host = new Host();
        // The grant leaves progress unsaved, so the rename's flush replaces the stored profile first.
        var output = host.Run([.. Host.NewProfile, "xp 60", "key F9", "click Change Profile", "click Edit Name",
            "click Hunter Profile", "key Backspace 14", "click Rename", "show", "type Renamed", "click Rename", "click Close", "key F9", "show"]);
        var shows = Shows(output);
        Assert.Contains("Profile could not be renamed; check selection and name.", shows[0]);
        Assert.Contains("label [26 56 590 22] Renamed", shows[1]);
        // The save holds a single profile, and it must carry the new name.
        Assert.Equal("Renamed", SavedProfile(host).GetProperty("Name").GetString());
    }

    [Fact]
    public void DeleteProfileBacksUpRemovesAndAsksAgain()
    {
        using var host = new Host();
        // The first delete is cancelled, so the bonus stays; the confirmed one removes it and
        // returns to the profile menu.
        var output = host.Run([.. Host.NewProfile, "xp 150", "key F9", "click +0.2", "click Change Profile",
            "click Delete Profile", "click Cancel", "stats", "click Delete Profile", "click Confirm Delete", "stats", "show"]);
        var stats = output.Split("stat: Damage ");
        Assert.StartsWith("1.2\n", stats[1]);
        Assert.StartsWith("1\n", stats[2]);
        Assert.Contains("Persistent profile bonuses were removed; choose a profile to continue.", output);
        // The only show comes after the deletion, so shows[0] is the profile menu again.
        Assert.Contains("button [1152 340 142 30] Create New Profile", Shows(output)[0]);
        Assert.Empty(JsonDocument.Parse(File.ReadAllText(host.SavePath)).RootElement.GetProperty("Profiles").EnumerateObject());
        var backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(host.SavePath), "*.pre-profile-delete-*.bak"));
        // The backup taken before deletion still holds the one point invested in Extra Damage.
        Assert.Contains("\"ExtraDamage\": 1", File.ReadAllText(backup));
    }

    [Fact]
    public void AutosaveWritesProgressAndARestartRestoresIt()
    {
        using var host = new Host();
        // The process is killed without quitting, so only the autosave can have written the
        // profile. The 1.2 s wait passes the schedule's one quiet second, and the next frame
        // writes.
        host.RunAndKill([.. Host.NewProfile, "xp 150", "frame", "wait 1.2", "frame"]);
        var saved = SavedProfile(host);
        // Level 2 with 50 XP and 5 points is the result of the 150 XP grant.
        Assert.Equal((2, 50d, 5L), (saved.GetProperty("Level").GetInt32(), saved.GetProperty("Xp").GetDouble(), saved.GetProperty("FreePoints").GetInt64()));

        // An investment is saved at once.
        host.RunAndKill("spawn", "frame 2", "click Select", "key F9", "click +0.2");
        // The stored count is in points, so one +0.2 purchase saves as 1.
        Assert.Equal(1, SavedProfile(host).GetProperty("Investments").GetProperty("ExtraDamage").GetInt64());

        // A normal run after both kills must restore the point, the remaining 4 points and the 1.2
        // Damage once the profile is selected.
        var output = host.Run("spawn", "frame 2", "click Select", "frame", "key F9", "show", "stats");
        Assert.Contains("Invested: 1 |", output);
        Assert.Contains("Points: 4", output);
        Assert.Contains("stat: Damage 1.2\n", output);
    }

    [Fact]
    public void SaveSafetyKeepsAnUnreadableSaveAndMigratesLegacySaves()
    {
        using var host = new Host();
        Directory.CreateDirectory(Path.GetDirectoryName(host.SavePath));
        File.WriteAllText(host.SavePath, "garbage");
        host.Run(Host.NewProfile);
        // The unreadable save is left as it was, and the new profile goes to the recovery file
        // instead.
        Assert.Equal("garbage", File.ReadAllText(host.SavePath));
        Assert.Contains("Hunter Profile", File.ReadAllText(host.SavePath + ".recovered.json"));

        using var legacy = new Host();
        Directory.CreateDirectory(Path.GetDirectoryName(legacy.SavePath));
        var account = SoloLevelingSaveCodec.ProfileKey(1UL);
        // A schema 1 save keyed by the account alone, with 2 free points, 3 in Dexterity and 5 in
        // Extra Damage.
        var schema1 = "{\"SchemaVersion\":1,\"Profiles\":{\"" + account + "\":{\"Level\":3,\"Xp\":10,\"FreePoints\":2,\"Investments\":{\"Dexterity\":3,\"ExtraDamage\":5}}}}";
        File.WriteAllText(legacy.SavePath, schema1);
        // The first row's Switch selects the legacy profile.
        var output = legacy.Run([.. Host.NewProfile, "key F9", "click Change Profile", "show", "click Switch", "click Confirm Switch", "frame", "key F9", "show", "stats"]);
        var shows = Shows(output);
        // Legacy is listed first although "Hunter Profile" sorts before it.
        Assert.Contains("label [628 384 390 23] Legacy Profile", shows[0]);
        // The 3 Dexterity points are refunded, giving 2 + 3 = 5 free points.
        Assert.Contains("Refunded points: 3.", shows[1]);
        Assert.Contains("Points: 5", shows[1]);
        // Five Extra Damage points at 0.2 each raise the base 1 to 2.
        Assert.Contains("stat: Damage 2\n", output);
        var backup = Assert.Single(Directory.GetFiles(Path.GetDirectoryName(legacy.SavePath), "*.schema-legacy-*.bak"));
        // The backup keeps the schema 1 text byte for byte.
        Assert.Equal(schema1, File.ReadAllText(backup));
    }

    [Fact]
    public void CharacterChangeDetachesTheProfileAndAsksAgain()
    {
        using var host = new Host();
        // `select` and `delete` each end the profile association, so Damage goes 1, then 1.2 after
        // Select, then 1.
        var output = host.Run([.. Host.NewProfile, "xp 150", "key F9", "click +0.2", "select", "frame 2", "stats", "show",
            "click Select", "frame", "stats", "delete", "frame", "stats", "show"]);
        var stats = output.Split("stat: Damage ");
        Assert.StartsWith("1\n", stats[1]);
        Assert.StartsWith("1.2\n", stats[2]);
        Assert.StartsWith("1\n", stats[3]);
        Assert.Contains("Profile association ended: local character selection.", output);
        Assert.Contains("Profile association ended: active character death/deletion.", output);
        // Both shows, after the selection and after the deletion, offer the profile menu again.
        Assert.All(Shows(output)[..2], show => Assert.Contains("button [1152 340 142 30] Create New Profile", show));
    }
}

using System.Reflection;
using HarmonyLib;

namespace CaveCrawlersTweaks.Tests;

/// <summary>
/// The XP observer inside this process: the only test here that loads the plugin, so its static
/// state is this test's alone.
/// </summary>
public class ObserverTests
{
    private static bool nesting;

    /// <summary>A game grant that grants more XP from inside itself.</summary>
    private static void GrantInside(MainPlayerData __1)
    {
        if (nesting) return;
        nesting = true;
        try { ExperienceManager.IncreaseXP(50f, __1); }
        finally { nesting = false; }
    }

    [Fact]
    public void ANestedGrantIsCountedOnce()
    {
        BepInEx.Paths.GameRootPath = Directory.CreateTempSubdirectory("ccl-").FullName;
        MainPlayerData.Instance = new MainPlayerData { accountId = 9 };
        Singleton<GUIManager>.Instance = new GUIManager();
        _ = new Player { view = new PhotonView { IsMine = true }, savedData = new PlayerSaved() };
        new Plugin().Load();
        for (int frame = 1; frame <= 2; frame++) { SoloLevelingPersistence.Tick(); AttributeBonusSession.Tick(frame); }
        Assert.True(SoloLevelingPersistence.CreateAndSelectProfile("Nested", out var reason), reason);

        var harmony = new Harmony("tests.nested");
        // The lowest priority runs after the observer's prefix, so the inner grant is nested in its observation.
        harmony.Patch(typeof(ExperienceManager).GetMethod(nameof(ExperienceManager.IncreaseXP)),
            prefix: new HarmonyMethod(typeof(ObserverTests).GetMethod(nameof(GrantInside), BindingFlags.NonPublic | BindingFlags.Static), Priority.Last));
        try { ExperienceManager.IncreaseXP(100f, MainPlayerData.Instance); }
        finally { harmony.UnpatchAll(harmony.Id); }
        Assert.Equal(new ProgressionSnapshot(2, 50d, SoloLevelingXpCurve.Required(2), 5), SoloLevelingXpObserver.Progression.Snapshot);
    }
}

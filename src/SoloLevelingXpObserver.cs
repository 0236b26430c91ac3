/*
 * Installs Harmony patches on the game's static XP-gain method and on two character lifecycle
 * methods, and turns observed XP gains into progression credit. Prefix records level and XP before
 * each call and pushes an Observation onto a per-thread stack. Postfix measures the gain and
 * credits only the part that calls nested inside it have not already credited, and Finalizer pops
 * the stack even if the game method threw. The lifecycle prefixes forward character selection and
 * deletion to SoloLevelingPersistence, which is told whether both hooks were installed.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;

namespace CaveCrawlersTweaks;

/// <summary>
/// Observes ExperienceManager.IncreaseXP without modifying the original game XP.
/// </summary>
internal static partial class SoloLevelingXpObserver
{
    private const string HarmonyId = "example.cavecrawlers.tweaks.sololeveling.stage1";
    private static readonly object InstallGate = new();
    private static ManualLogSource? log;
    /// <summary>
    /// Stays null until every required patch succeeds, so a failed Install can be retried; once it
    /// is set, later calls only replace the logger.
    /// </summary>
    private static Harmony? harmony;

    // Recursive hook calls stay on Unity's main thread; no locks on the IncreaseXP hot path.
    [ThreadStatic]
    private static Observation? active;

    internal static readonly SoloLevelingProgression Progression = new();

    internal static void Install(ManualLogSource logger)
    {
        lock (InstallGate)
        {
            log = logger;
            // The logger is replaced even when the patches are already installed.
            if (harmony is not null) return;
            try
            {
                var method = typeof(ExperienceManager).GetMethod(
                    nameof(ExperienceManager.IncreaseXP),
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    new[] { typeof(float), typeof(MainPlayerData) },
                    null);
                // A signature mismatch throws into the outer catch, so nothing is patched and only
                // a warning is logged.
                if (method is null || method.ReturnType != typeof(void))
                    throw new MissingMethodException("Expected static void ExperienceManager.IncreaseXP(float, MainPlayerData).");

                var candidate = new Harmony(HarmonyId);
                try
                {
                    candidate.Patch(method,
                        prefix: new HarmonyMethod(Hook(nameof(Prefix))),
                        postfix: new HarmonyMethod(Hook(nameof(Postfix))),
                        finalizer: new HarmonyMethod(Hook(nameof(Finalizer))));
                    // Lifecycle patches report failure by returning false rather than throwing, so
                    // XP observation stays installed while profile progression is marked not ready
                    // unless both patches succeed.
                    bool selectionLifecycleReady = TryInstallLifecyclePatch(candidate,
                        typeof(Characters),
                        nameof(Characters.OnPlayerSelected),
                        new[] { typeof(Player), typeof(PlayerSaved) },
                        nameof(OnPlayerSelectedPrefix));
                    bool deleteLifecycleReady = TryInstallLifecyclePatch(candidate,
                        typeof(DontDestroy),
                        nameof(DontDestroy.DeletePlayer),
                        new[] { typeof(PlayerSaved), typeof(bool) },
                        nameof(DeletePlayerPrefix));
                    SoloLevelingPersistence.SetLifecycleHooksReady(selectionLifecycleReady && deleteLifecycleReady);
                    harmony = candidate;
                }
                catch
                {
                    // Removes whatever this Harmony id had already patched before rethrowing to
                    // the outer catch.
                    candidate.UnpatchSelf();
                    throw;
                }
                logger.LogInfo("[Cave Crawlers Leveling] XP observer active; original game XP is not modified.");
                logger.LogInfo("[Cave Crawlers Leveling] Profile-based progression, F9 status menu, XP HUD and autosave are active.");
            }
            catch (Exception error)
            {
                Warn("Could not install the optional XP observer; the plugin will remain loaded without that XP source.", error);
            }
        }
    }

    private static MethodInfo Hook(string name) =>
        typeof(SoloLevelingXpObserver).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static)
        ?? throw new MissingMethodException(name);

    private static bool TryInstallLifecyclePatch(Harmony candidate, Type declaringType, string methodName,
        Type[] argumentTypes, string prefixName)
    {
        // Searches static and instance, public and non-public members, unlike the IncreaseXP
        // lookup, which accepts only public static methods.
        var method = declaringType.GetMethod(methodName,
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance,
            null,
            argumentTypes,
            null);
        if (method is null || method.ReturnType != typeof(void))
        {
            log?.LogWarning($"[Cave Crawlers Leveling][Profiles] Confirmed lifecycle hook unavailable: {declaringType.Name}.{methodName}; explicit profile progression will remain locked.");
            return false;
        }

        try
        {
            candidate.Patch(method, prefix: new HarmonyMethod(Hook(prefixName)));
            return true;
        }
        catch (Exception error)
        {
            log?.LogWarning($"[Cave Crawlers Leveling][Profiles] Lifecycle hook not installed for {declaringType.Name}.{methodName}: {error.GetType().Name}");
            return false;
        }
    }

    /// <summary>
    /// Harmony binds __0 to the patched method's first argument, here the selected Player.
    /// </summary>
    private static void OnPlayerSelectedPrefix(Player __0) => SoloLevelingPersistence.BeforeLocalCharacterSelected(__0);

    private static void DeletePlayerPrefix(PlayerSaved __0) => SoloLevelingPersistence.BeforeCharacterRecordDeleted(__0);

    /// <summary>
    /// __1 is the second argument of IncreaseXP, the MainPlayerData, and the Observation returned
    /// through __state reaches Postfix and Finalizer of the same call. A call whose data is null,
    /// has a zero pointer or for which EnsureForData returns false gets no Observation and is not
    /// credited.
    /// </summary>
    private static void Prefix(MainPlayerData __1, out Observation? __state)
    {
        __state = null;
        try
        {
            var pointer = __1?.Pointer ?? System.IntPtr.Zero;
            if (__1 is null || pointer == System.IntPtr.Zero || !SoloLevelingPersistence.EnsureForData(__1)) return;

            // The current active observation becomes the parent, which forms a stack for nested
            // IncreaseXP calls.
            var observation = new Observation(pointer, __1.level, __1.xp, active);
            active = observation;
            __state = observation;
        }
        catch (Exception error)
        {
            Warn("Não foi possível capturar o XP inicial", error);
        }
    }

    /// <summary>
    /// Credits what this call gave the game's data, including what its level-ups consumed, less
    /// what nested calls already credited; the whole credit is passed up to the enclosing call.
    /// </summary>
    private static void Postfix(MainPlayerData __1, Observation? __state)
    {
        if (__state is null || __state.Processed) return;
        // Set before any work so that the same observation is never credited twice.
        __state.Processed = true;
        try
        {
            // If the data object now wraps a different pointer, the before and after values would
            // not be comparable.
            if (__1 is null || __1.Pointer != __state.DataPointer) return;
            var credit = OriginalXpCredit.Measure(__state.LevelBefore, __state.XpBefore, __1.level, __1.xp,
                ExperienceManager.RequiredXP);
            // Example: an outer call gains 100, of which a nested call gained 30; the nested
            // Postfix credits 30 and adds 30 to the parent, so the outer call credits 70, which
            // makes 100 in total.
            if (__state.Parent is not null) __state.Parent.NestedCredit += credit;
            var own = credit - __state.NestedCredit;
            if (own > 0d) Progression.AddXp(own);
        }
        catch (Exception error)
        {
            Warn("Não foi possível creditar o XP observado", error);
        }
    }

    private static void Finalizer(Observation? __state)
    {
        // Runs whether or not the game method threw, and pops only when this observation is on
        // top, so an unexpected order cannot discard another call's entry.
        if (__state is not null && ReferenceEquals(active, __state)) active = __state.Parent;
    }

    private sealed class Observation
    {
        internal readonly System.IntPtr DataPointer;
        internal readonly int LevelBefore;
        internal readonly float XpBefore;
        internal readonly Observation? Parent;
        internal double NestedCredit;
        internal bool Processed;

        internal Observation(System.IntPtr pointer, int level, float xp, Observation? parent)
        {
            DataPointer = pointer;
            LevelBefore = level;
            XpBefore = xp;
            Parent = parent;
        }
    }

    private static void Warn(string message, Exception error)
    {
        // Logging failures are swallowed so that a warning can never throw out of a patch.
        try { log?.LogWarning($"[Cave Crawlers Leveling] {message}: {error.GetType().Name}: {error.Message}"); }
        catch { }
    }
}

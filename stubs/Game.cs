// Stand-in for the game's own classes, which no registry serves, with only the members the plugin
// calls. They behave plainly: IncreaseXP levels the game's data by the game's own requirement, and a
// stat is its base plus the stored amount, clamped to StatInfo's limits when asked. The methods
// Harmony patches are never inlined, so their calls reach the patch.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using UnityEngine;

public enum StatType
{
    Damage, DamagePerc, Crit, Crit_Dmg_Multi, AtkSpeed, AtkRange, Knockback, Dodge_Chance, Block_Chance,
    MovementSpeed, SpellCD, TorchMaxTime, Dexterity
}

public class StatInfo
{
    private static readonly Dictionary<StatType, StatInfo> infos = new()
    {
        [StatType.Damage] = new() { BaseAmount = 1f },
        [StatType.DamagePerc] = new() { BaseAmount = 100f, UseMin = true, minValue = 0f },
        [StatType.Crit] = new() { BaseAmount = 5f, UseMin = true, minValue = 0f },
        [StatType.Crit_Dmg_Multi] = new() { BaseAmount = 150f, UseMin = true, minValue = 100f },
        [StatType.AtkSpeed] = new() { BaseAmount = 0f, UseMax = true, maxValue = 100f },
        [StatType.AtkRange] = new() { BaseAmount = 1.5f },
        [StatType.Knockback] = new() { BaseAmount = 1f },
        [StatType.Dodge_Chance] = new() { BaseAmount = 0f, UseMin = true, minValue = 0f, UseMax = true, maxValue = 75f },
        [StatType.Block_Chance] = new() { BaseAmount = 0f, UseMin = true, minValue = 0f, UseMax = true, maxValue = 75f },
        [StatType.MovementSpeed] = new() { BaseAmount = 0f, UseMin = true, minValue = -90f },
        [StatType.SpellCD] = new() { BaseAmount = 0f, UseMax = true, maxValue = 80f },
        [StatType.TorchMaxTime] = new() { BaseAmount = 120f, UseMin = true, minValue = 0f },
        [StatType.Dexterity] = new() { BaseAmount = 0f, UseMin = true, minValue = -100f, UseMax = true, maxValue = 100f },
    };

    public float BaseAmount, minValue, maxValue;
    public bool UseMin, UseMax, isInteger;

    public static bool TryGetStatInfo(StatType type, out StatInfo info) => infos.TryGetValue(type, out info);
}

public class EntityStats
{
    /// <summary>The stored amount of each stat, on top of its base.</summary>
    public Dictionary<StatType, float> stats = Enum.GetValues<StatType>().ToDictionary(s => s, _ => 0f);
}

public class PhotonView : MonoBehaviour
{
    public bool IsMine;
}

/// <summary>A character's save record.</summary>
public class PlayerSaved : Il2CppObjectBase { }

public class Player : MonoBehaviour
{
    public int NonLookInt;
    public PhotonView view;
    public bool isCharacter;
    public bool IsDead;
    public EntityStats entityStats = new();
    /// <summary>The character record this player plays.</summary>
    public PlayerSaved savedData;

    public float GetStat(StatType type, bool clamp)
    {
        var value = entityStats.stats.GetValueOrDefault(type);
        if (!StatInfo.TryGetStatInfo(type, out var info)) return value;
        value += info.BaseAmount;
        if (clamp && info.UseMin) value = Math.Max(value, info.minValue);
        if (clamp && info.UseMax) value = Math.Min(value, info.maxValue);
        return value;
    }

    public void AddStat(StatType type, float amount) => entityStats.stats[type] = entityStats.stats.GetValueOrDefault(type) + amount;
}

/// <summary>The local account's data.</summary>
public class MainPlayerData : Il2CppObjectBase
{
    public static MainPlayerData Instance;
    public ulong accountId;
    public int level = 1;
    public float xp;
}

public static class ExperienceManager
{
    /// <summary>The game's own XP requirement to leave a level.</summary>
    public static float RequiredXP(int level) => 100f * level;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void IncreaseXP(float amount, MainPlayerData data)
    {
        data.xp += amount;
        while (data.xp >= RequiredXP(data.level)) { data.xp -= RequiredXP(data.level); data.level++; }
    }
}

public static class Characters
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnPlayerSelected(Player player, PlayerSaved saved) => player.savedData = saved;
}

public static class DontDestroy
{
    /// <summary>The stand-in keeps no save slots, so a deletion is only the event itself.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void DeletePlayer(PlayerSaved saved, bool save) { }
}

public static class Singleton<T>
{
    public static T Instance;
}

public class GameManagerCC : MonoBehaviour
{
    public bool GameOver, LeavingGame;
}

public static class InputManager
{
    public static bool CursorShown;
}

public class GUIManager : MonoBehaviour
{
    public bool IsInventoryOpen;
    public Canvas myCanvas = new() { renderMode = RenderMode.ScreenSpaceOverlay };
    /// <summary>A 300 x 40 bar 20 px from the bottom-left corner of the screen.</summary>
    public Behaviour HealthBar = new() { transform = new RectTransform { rect = new Rect(20, 20, 300, 40) } };

    /// <summary>The live player whose view this client owns.</summary>
    public Player GetClient(bool includeInactive) =>
        FindObjectsOfType<Player>().FirstOrDefault(p => p.view && p.view.IsMine && (includeInactive || p.isActiveAndEnabled));
}

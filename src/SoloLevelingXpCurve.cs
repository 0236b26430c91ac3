/*
 * Pure level math: levels 1–29 need 100·200^((level−1)/29) XP, from 100 at level 1 to about 16,660
 * at level 29, and every later level needs a flat 20,000.
 */
using System;

namespace CaveCrawlersTweaks
{
    /// <summary>Pure XP and level mathematics, independent of Unity.</summary>
    internal static class SoloLevelingXpCurve
    {
        internal const double Plateau = 20000d;

        internal static double Required(int level)
        {
            if (level < 1) throw new ArgumentOutOfRangeException(nameof(level));
            return level < 30 ? 100d * Math.Pow(200d, (level - 1) / 29d) : Plateau;
        }

        internal static bool ValidSavedXp(int level, double xp)
        {
            if (level < 1 || !double.IsFinite(xp) || xp < 0d) return false;
            // XP at or past the requirement is accepted only above level 30, under the bound
            // below.
            if (xp < Required(level)) return true;
            if (level <= 30) return false;
            var logExcess = (level - 1d) * Math.Log(1.2);
            return logExcess >= Math.Log(1.7976931348623156e306) ||
                xp < 100d * Math.Exp(logExcess) * (1d + 1e-12);
        }
    }
}

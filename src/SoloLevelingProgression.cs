/*
 * Keeps level, XP, requirement and free points for the independent progression behind one lock,
 * with read, snapshot, restore, spend and grant operations. TrySpendPoint deducts a point before
 * running the caller's apply callback and gives it back unless the callback returns true;
 * AttributeInvestment records its own count only inside that window. OriginalXpCredit turns the
 * game's own before and after level and XP readings into a credited amount.
 */
using System;

namespace CaveCrawlersTweaks
{
    internal readonly record struct ProgressionSnapshot(int Level, double Xp, double RequiredXp, long FreePoints);

    /// <summary>
    /// Atomic XP/level/free-point storage.  Unity hooks adapt their real XP
    /// units, but gameplay state changes are serialized here.
    /// </summary>
    internal sealed class SoloLevelingProgression
    {
        private readonly object gate = new();
        private int level = 1;
        private double xp;
        private double requiredXp = 100d;
        private long freePoints;
        /// <summary>
        /// Monitor locks are reentrant, so this flag is what stops apply from starting a nested
        /// purchase or calling Restore mid-purchase.
        /// </summary>
        private bool spending;

        internal bool TrySpendPoint(Func<bool> apply)
        {
            lock (gate)
            {
                // Fails without calling apply when a purchase is already running or no point is
                // free.
                if (spending || freePoints <= 0L) return false;
                spending = true;
                freePoints--;
                var applied = false;
                try
                {
                    applied = apply();
                    return applied;
                }
                finally
                {
                    // The point is returned when apply returns false or throws.
                    if (!applied) freePoints++;
                    spending = false;
                }
            }
        }

        internal T Read<T>(Func<ProgressionSnapshot, T> capture)
        {
            lock (gate) return capture(new(level, xp, requiredXp, freePoints));
        }

        internal void Restore(ProgressionSnapshot state)
        {
            if (!SoloLevelingXpCurve.ValidSavedXp(state.Level, state.Xp) || state.FreePoints < 0L)
                throw new InvalidOperationException("Invalid restored progression.");
            lock (gate)
            {
                if (spending) throw new InvalidOperationException("Cannot restore during a purchase.");
                level = state.Level;
                xp = state.Xp;
                // The requirement is recomputed from the level rather than restored.
                requiredXp = SoloLevelingXpCurve.Required(level);
                freePoints = state.FreePoints;
            }
        }

        internal ProgressionSnapshot Snapshot
        {
            get { lock (gate) return new(level, xp, requiredXp, freePoints); }
        }

        internal ProgressionSnapshot AddXp(double grantedXp)
        {
            if (!double.IsFinite(grantedXp) || grantedXp <= 0d) throw new ArgumentOutOfRangeException(nameof(grantedXp));
            lock (gate)
            {
                // Mutate only after complete overflow validation; no XP, point or level
                // subset can be committed if a later calculation throws.
                var nextLevel = level;
                var nextXp = xp + grantedXp;
                if (!double.IsFinite(nextXp)) throw new OverflowException("Independent XP exceeded the numeric range.");
                var nextRequired = requiredXp;
                var nextPoints = freePoints;
                // Example: level 1, xp 0 and a grant of 250 leave 150 at level 2 (requirement
                // about 120.05). That leaves about 29.95 at level 3 with 10 points; level 3 needs
                // about 144.1, so the loop stops.
                while (nextLevel < 30 && nextXp >= nextRequired)
                {
                    nextXp -= nextRequired; nextLevel = checked(nextLevel + 1); nextPoints = checked(nextPoints + 5L);
                    nextRequired = SoloLevelingXpCurve.Required(nextLevel);
                }
                // Past level 30, every 20,000 XP is one level and 5 points. For example, 45,000 at
                // level 30 gives 2 levels, 10 points and 5,000 left over.
                if (nextLevel >= 30 && nextXp >= SoloLevelingXpCurve.Plateau)
                {
                    var gained = Math.Floor(nextXp / SoloLevelingXpCurve.Plateau);
                    // Checked before any addition, so an overflowing grant throws with all fields
                    // untouched.
                    if (gained > int.MaxValue - nextLevel || gained > (long.MaxValue - nextPoints) / 5)
                        throw new OverflowException("XP grant exceeds the representable level/point range; state unchanged.");
                    nextLevel = checked(nextLevel + (int)gained);
                    nextPoints = checked(nextPoints + (long)gained * 5L);
                    nextXp %= SoloLevelingXpCurve.Plateau;
                    nextRequired = SoloLevelingXpCurve.Plateau;
                }
                level = nextLevel; xp = nextXp; requiredXp = nextRequired; freePoints = nextPoints;
                return new(level, xp, requiredXp, freePoints);
            }
        }
    }

    internal static class OriginalXpCredit
    {
        /// <summary>
        /// Exact original XP credited from a post-hook total minus a pre-grant total,
        /// plus internal XP consumed by any level-ups. Level drops/resets fail closed.
        /// </summary>
        internal static double Measure(int levelBefore, float xpBefore, int levelAfter, float xpAfter, Func<int, float> requiredXp)
        {
            // Level drops, jumps of more than 4096 levels and non-finite XP throw instead of
            // guessing.
            if (levelAfter < levelBefore || (long)levelAfter - levelBefore > 4096 ||
                !float.IsFinite(xpBefore) || !float.IsFinite(xpAfter))
                throw new InvalidOperationException("Original progression reset or invalid XP state; credit is uncertain.");
            var grant = (double)xpAfter - xpBefore;
            // Example: going from level 3 at 80 XP to level 4 at 10 XP, with a level-3 requirement
            // of 150, gives −70 + 150 = 80.
            for (var level = levelBefore; level < levelAfter; level++)
            {
                var consumed = requiredXp(level);
                if (!float.IsFinite(consumed) || consumed <= 0)
                    throw new InvalidOperationException("Invalid original XP requirement; credit is uncertain.");
                grant += consumed;
            }
            if (!double.IsFinite(grant) || grant < 0) throw new InvalidOperationException("Original XP credit could not be established.");
            return grant;
        }
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace CaveCrawlersTweaks
{
    /// <summary>
    /// All-or-nothing investment allocation.  Missing or failed applications restore
    /// each investment's point count.
    /// </summary>
    internal sealed class AttributeInvestment<TStat>
    {
        private readonly Dictionary<TStat, long> points = new();

        /// <summary>
        /// Stats never invested in read as zero.
        /// </summary>
        internal long Points(TStat stat) => points.GetValueOrDefault(stat);

        internal bool TryInvest(SoloLevelingProgression progression, TStat stat, Func<bool> apply) =>
            // The progression storage performs spend → apply → restore atomically.
            // Count increments run inside that transaction; only a successful stat
            // application is retained.
            progression.TrySpendPoint(() =>
            {
                // checked makes a count overflow throw before apply runs. The throw then rolls
                // back the point spent in TrySpendPoint.
                var next = checked(Points(stat) + 1L);
                var applied = apply();
                // The count is stored only when apply succeeds, so a failed application leaves
                // both the count and the free point unchanged.
                if (applied) points[stat] = next;
                return applied;
            });

        /// <summary>
        /// Returns a copy, so callers cannot change the live counts.
        /// </summary>
        internal Dictionary<TStat, long> Export() => new(points);
        internal void Restore(IReadOnlyDictionary<TStat, long> saved)
        {
            // Allowed only into an empty ledger and only with non-negative counts. Zero counts are
            // dropped rather than stored.
            if (points.Count != 0 || saved.Any(p => p.Value < 0))
                throw new InvalidOperationException("Investment restore must occur once before purchases.");
            foreach (var (stat, count) in saved)
                if (count > 0) points.Add(stat, count);
        }

        /// <summary>
        /// True only if adding step strictly increases a finite value and stays within the enabled
        /// bounds. A step too small to change a float fails the next &gt; value test.
        /// </summary>
        internal static bool WithinLimits(float value, float step, bool useMin, float min, bool useMax, float max)
        {
            var next = value + step;
            return float.IsFinite(value) && float.IsFinite(step) && step > 0f && float.IsFinite(next) && next > value &&
                   (!useMin || (float.IsFinite(min) && value >= min)) && (!useMax || (float.IsFinite(max) && next <= max));
        }
    }
}

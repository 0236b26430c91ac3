/*
 * Places an XP bar 12 units in from the left and 80 up from the bottom, at most 420 wide and 60
 * tall, with its fill sized by progress. It lifts the bar above an overlapping obstacle and gives
 * no layout for screens under 120 in either dimension.
 */
using System;

namespace CaveCrawlersTweaks;

internal readonly record struct SoloLevelingHudObstacle(float X, float Y, float Width, float Height);

internal readonly record struct SoloLevelingHudLayout(
    float X, float Y, float Width, float Height, float FillWidth)
{
    internal static bool TryCreate(
        int screenWidth, int screenHeight, ProgressionSnapshot xp, out SoloLevelingHudLayout layout,
        SoloLevelingHudObstacle? obstacle = null)
    {
        layout = default;
        if (screenWidth < 120 || screenHeight < 120) return false;
        float width = Math.Min(420f, screenWidth - 24f);
        double progress = double.IsFinite(xp.Xp) && double.IsFinite(xp.RequiredXp) && xp.RequiredXp > 0
            ? Math.Clamp(xp.Xp / xp.RequiredXp, 0d, 1d) : 0d;
        float y = screenHeight - 80f;
        if (obstacle is { } preferred && float.IsFinite(preferred.X) && float.IsFinite(preferred.Y) &&
            float.IsFinite(preferred.Width) && float.IsFinite(preferred.Height) &&
            preferred.Width > 0 && preferred.Height > 0 && preferred.X < 12f + width &&
            preferred.X + preferred.Width > 12f && preferred.Y < y + 60f && preferred.Y + preferred.Height > y)
        {
            // Example: on a 1080-high screen the bar spans y 1000 to 1060, so an obstacle at
            // Y=1000 moves it to 932.
            y = preferred.Y - 68f;
            if (y < 12f) return false;
        }
        layout = new SoloLevelingHudLayout(12f, y, width, 60f, (width - 16f) * (float)progress);
        return true;
    }
}

/*
 * Checks the layout calculations that place the XP HUD and size the status and profile menus from
 * the screen size alone, without running the host.
 */
namespace CaveCrawlersTweaks.Tests;

/// <summary>The HUD and menu layouts.</summary>
public class LayoutTests
{
    private static readonly ProgressionSnapshot Half = new(1, 50d, 100d, 0);

    [Fact]
    public void TheHudMovesAboveAnOverlappingObstacleOnly()
    {
        Assert.True(SoloLevelingHudLayout.TryCreate(1920, 1080, Half, out var layout));
        Assert.Equal(new SoloLevelingHudLayout(12f, 1000f, 420f, 60f, 202f), layout);
        // An obstacle whose top is at 1020 and that overlaps the HUD lifts it from 1000 to 952.
        // One at x 1000, clear of the HUD, leaves it where it was.
        SoloLevelingHudLayout.TryCreate(1920, 1080, Half, out layout, new SoloLevelingHudObstacle(20f, 1020f, 300f, 40f));
        Assert.Equal(952f, layout.Y);
        SoloLevelingHudLayout.TryCreate(1920, 1080, Half, out layout, new SoloLevelingHudObstacle(1000f, 1020f, 300f, 40f));
        Assert.Equal(1000f, layout.Y);
        // Rather than leave the screen at the top, the HUD is not drawn.
        Assert.False(SoloLevelingHudLayout.TryCreate(200, 120, Half, out _, new SoloLevelingHudObstacle(20f, 60f, 100f, 40f)));
        Assert.False(SoloLevelingHudLayout.TryCreate(1920, 119, Half, out _));
    }

    [Fact]
    public void TheMenusFitTheScreen()
    {
        var full = SoloLevelingMenuLayout.Status(1920, 1080);
        Assert.Equal((6, 64f, false), (full.Rows, full.RowHeight, full.Compact));
        var compact = SoloLevelingMenuLayout.Status(800, 400);
        // On an 800 by 400 screen, the status menu shrinks to 4 rows of 48 and turns compact.
        Assert.Equal((4, 48f, true), (compact.Rows, compact.RowHeight, compact.Compact));
        Assert.Equal(600f, SoloLevelingMenuLayout.Profiles(1920, 1080).x);
        // On a 600 wide screen, the profile menu falls back to a 12 margin.
        Assert.Equal(12f, SoloLevelingMenuLayout.Profiles(600, 400).x);
    }
}

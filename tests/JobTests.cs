namespace CaveCrawlersTweaks.Tests;

/// <summary>One test a job of ../shared/JOBS.md, through the plugin as the example host runs it.</summary>
public class JobTests
{
    [Fact]
    public void LoadOpensStorageAndInstallsTheHooks()
    {
        using var host = new Host();
        var output = host.Run("spawn", "frame 2", "show");
        Assert.Contains("XP observer active", output);
        Assert.Contains("Character selection and removal hooks are active", output);
        Assert.True(File.Exists(host.SavePath + ".lock"));
        // The component's OnGUI draws the profile menu once the player is ready.
        Assert.Contains("button [1152 340 142 30] Create New Profile", output);
    }
}

using System.Diagnostics;

namespace CaveCrawlersTweaks.Tests;

/// <summary>
/// Runs the example host as the loader and the game, in a child process over one game folder, so
/// each run starts the plugin afresh as a game start does.
/// </summary>
internal sealed class Host : IDisposable
{
    internal readonly string Folder = Directory.CreateTempSubdirectory("ccl-").FullName;

    internal string SavePath => Path.Combine(Folder, "BepInEx", "config", "CaveCrawlersTweaks", "SoloLeveling.json");

    internal string Run(params string[] commands)
    {
        using var process = Start();
        var output = process.StandardOutput.ReadToEndAsync();
        process.StandardInput.Write(string.Join("\n", commands) + "\nquit\n");
        process.StandardInput.Close();
        process.WaitForExit();
        return output.Result;
    }

    /// <summary>Runs the commands, then ends the game the hard way: no quit, pause or unload.</summary>
    internal void RunAndKill(params string[] commands)
    {
        using var process = Start();
        process.StandardInput.Write(string.Join("\n", commands) + "\nstats\n");
        process.StandardInput.Flush();
        while (process.StandardOutput.ReadLine() is string line && !line.StartsWith("stat: Dexterity")) { }
        process.Kill();
        process.WaitForExit();
    }

    private Process Start()
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "ExampleHost.dll"));
        start.ArgumentList.Add(Folder);
        return Process.Start(start)!;
    }

    /// <summary>The player appears, the plugin sees them ready, and the first profile is created.</summary>
    internal static readonly string[] NewProfile = { "spawn", "frame 2", "click Create New Profile" };

    public void Dispose() => Directory.Delete(Folder, true);
}

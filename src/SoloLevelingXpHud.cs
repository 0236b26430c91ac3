using System;
using System.Collections.Generic;

namespace CaveCrawlersTweaks;

internal static class SoloLevelingXpHud
{
    private static readonly HashSet<string> loggedFailures = new();
    private static PlayerIdentity? suspendedPlayer;
    private static int suspendedWidth;
    private static int suspendedHeight;

    private static void LogFailure(string stage, Exception error)
    {
        var text = error.ToString();
        // At most 16 distinct stage-and-text entries are kept; after that every new failure is
        // dropped without logging.
        if (loggedFailures.Count >= 16 || !loggedFailures.Add(stage + "\n" + text))
            return;
        AttributeBonusSession.LogHudException(stage, text);
    }
}

/*
 * Declares a record carrying a profile's identifier, display name, legacy flag and level.
 */
namespace CaveCrawlersTweaks;

internal sealed record SoloLevelingProfileInfo(string Id, string Name, bool IsLegacy, int Level);

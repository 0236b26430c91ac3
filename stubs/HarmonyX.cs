// Stand-in for the one HarmonyX member the plugin calls that Lib.Harmony lacks; Lib.Harmony does
// the real patching.
namespace HarmonyLib
{
    public static class HarmonyXExtensions
    {
        /// <summary>Removes every patch made under this instance's id.</summary>
        public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
    }
}

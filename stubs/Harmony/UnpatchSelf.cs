// Stand-in for HarmonyX's Harmony.UnpatchSelf(), which Lib.Harmony lacks; compiled into the plugin.
namespace HarmonyLib
{
    internal static class HarmonyUnpatchSelf
    {
        // Removes every patch this instance's Id made, and no other.
        public static void UnpatchSelf(this Harmony harmony)
        {
            harmony.UnpatchAll(harmony.Id);
        }
    }
}

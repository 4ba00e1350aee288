/*
 * After a SosigWearable is shown, it is hidden again at once when SoldierBody says that wearable's
 * sosig hides wearables.
 */
using FistVR;
using HarmonyLib;
using HumanoidSoldier.Soldier;

namespace HumanoidSoldier.Patches
{
    [HarmonyPatch]
    internal static class SosigWearablePatches
    {
        [HarmonyPatch(typeof(SosigWearable), "Show")]
        [HarmonyPostfix]
        private static void ShowPostfix(SosigWearable __instance)
        {
            if (SoldierBody.HidesWearables(__instance.S)) __instance.Hide();
        }
    }
}

/*
 * After SosigLink.Damage runs, each non-projectile hit is passed to SoldierBody.React with a null
 * third argument and false.
 */
using FistVR;
using HarmonyLib;
using HumanoidSoldier.Soldier;

namespace HumanoidSoldier.Patches
{
    [HarmonyPatch]
    internal static class SosigLinkPatches
    {
        [HarmonyPatch(typeof(SosigLink), "Damage")]
        [HarmonyPostfix]
        private static void DamagePostfix(SosigLink __instance, Damage d)
        {
            if (d.Class == Damage.DamageClass.Projectile) return;

            SoldierBody.React(__instance, d, null, false);
        }
    }
}

/*
 * Patches FVRProjectile.MoveBullet through the same BulletRays.Swap as BallisticProjectile, naming
 * this method in any count error.
 */
using FistVR;
using HarmonyLib;
using System.Collections.Generic;

namespace HumanoidSoldier.Patches
{
    [HarmonyPatch]
    internal static class FVRProjectilePatches
    {
        [HarmonyPatch(typeof(FVRProjectile), "MoveBullet")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> MoveBulletTranspiler(
            IEnumerable<CodeInstruction> instructions)
            => BulletRays.Swap(instructions, "FVRProjectile.MoveBullet");
    }
}

/*
 * Patches BallisticProjectile.MoveBullet so that its one bullet raycast goes through
 * BulletRays.Swap, which logs an error if the swap count differs.
 */
using FistVR;
using HarmonyLib;
using System.Collections.Generic;

namespace HumanoidSoldier.Patches
{
    [HarmonyPatch]
    internal static class BallisticProjectilePatches
    {
        [HarmonyPatch(typeof(BallisticProjectile), "MoveBullet")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> MoveBulletTranspiler(
            IEnumerable<CodeInstruction> instructions)
            => BulletRays.Swap(instructions, "BallisticProjectile.MoveBullet");
    }
}

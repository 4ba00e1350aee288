/*
 * Prefix on FXM.SpawnImpactEffect that spawns the soldier blood effect from the pool, aimed along
 * lookDir, whenever the material index equals SoldierGore.BloodImpact.
 */
using FistVR;
using HarmonyLib;
using HumanoidSoldier.Soldier;
using UnityEngine;

namespace HumanoidSoldier.Patches
{
    [HarmonyPatch]
    internal static class FXMPatches
    {
        // only BloodImpact is ours - any other falls through to the game's own effect
        [HarmonyPatch(typeof(FXM), nameof(FXM.SpawnImpactEffect))]
        [HarmonyPrefix]
        private static bool SpawnImpactEffectPrefix(Vector3 pos, Vector3 lookDir,
            int mat, ImpactEffectMagnitude mag)
        {
            if (mat != (int)SoldierGore.BloodImpact) return true;

            GameObject e = SoldierGore.Impact(mag);
            if (e != null)
                FastPoolExtensions.FastInstantiate(e, pos,
                    Quaternion.LookRotation(lookDir, Vector3.up), null);
            // Returning false skips the game's method even when Impact gave no prefab, so that
            // case spawns nothing.
            return false;
        }
    }
}

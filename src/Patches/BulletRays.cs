/*
 * Rewrites a method's IL in one pass, pointing each call to one Physics.Raycast overload at
 * SoldierRays.Cast instead.
 */
using HarmonyLib;
using HumanoidSoldier.Soldier;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace HumanoidSoldier.Patches
{
    // Bullets move by raycast. The Physics.Raycast call in
    // FVRProjectile.MoveBullet and BallisticProjectile.MoveBullet is swapped
    // for SoldierRays.Cast.
    internal static class BulletRays
    {
        /// <summary>
        /// Only the overload taking origin, direction, hit output, distance, layer mask and trigger
        /// mode matches, so other Raycast overloads are left alone.
        /// </summary>
        private static readonly MethodInfo Raycast =
            AccessTools.Method(typeof(Physics), nameof(Physics.Raycast),
                new[] { typeof(Vector3), typeof(Vector3), typeof(RaycastHit).MakeByRefType(),
                    typeof(float), typeof(int), typeof(QueryTriggerInteraction) });

        private static readonly MethodInfo Cast =
            AccessTools.Method(typeof(SoldierRays), nameof(SoldierRays.Cast));

        public static IEnumerable<CodeInstruction> Swap(IEnumerable<CodeInstruction> instructions,
            string method)
        {
            int n = 0;
            foreach (CodeInstruction i in instructions)
            {
                if (i.Calls(Raycast))
                {
                    // Only the operand changes, so the arguments already on the stack feed Cast,
                    // which must take these same six parameters.
                    i.operand = Cast;
                    n++;
                }
                yield return i;
            }
            // This check runs only after the last instruction is yielded, and a wrong count is
            // logged while the rewritten code is still used.
            if (n != 1)
                Plugin.Log.LogError($"{method}: expected one bullet raycast, swapped {n}");
        }
    }
}

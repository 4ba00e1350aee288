/*
 * Hooks Sosig in four places. Start attaches the soldier body when the Soldiers setting is on and
 * the sosig is eligible, and it runs the dumpers when dumps are enabled. Both RequestHitDecal
 * overloads are followed by SoldierBody.HoldDecals. Shudder's random direction is rewritten to
 * come from SoldierBody.ShudderDirection.
 */
using FistVR;
using HarmonyLib;
using HumanoidSoldier.Dev;
using HumanoidSoldier.Soldier;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace HumanoidSoldier.Patches
{
    [HarmonyPatch]
    internal static class SosigPatches
    {
        [HarmonyPatch(typeof(Sosig), "Start")]
        [HarmonyPostfix]
        private static void StartPostfix(Sosig __instance)
        {
            bool attach = DevSettings.Soldiers.Value
                && Eligibility.IsEligible(__instance);
            if (attach) SoldierBody.Attach(__instance);

            if (DevSettings.EnableDumps.Value)
            {
                HierarchyDumper.OnSosigStarted(__instance);
                // The effects dump runs only for sosigs that just got a body, while the hierarchy
                // dump runs for every started sosig.
                if (attach) EffectsDumper.OnSosigStarted(__instance);
            }
        }

        [HarmonyPatch(typeof(Sosig), nameof(Sosig.RequestHitDecal),
            new[] { typeof(Vector3), typeof(Vector3), typeof(float), typeof(SosigLink) })]
        [HarmonyPostfix]
        private static void RequestHitDecalPostfix(Sosig __instance)
        {
            SoldierBody.HoldDecals(__instance);
        }

        /// <summary>
        /// This overload has an extra Vector3, and both overloads run HoldDecals after the game has
        /// handled its decal request.
        /// </summary>
        [HarmonyPatch(typeof(Sosig), nameof(Sosig.RequestHitDecal),
            new[] { typeof(Vector3), typeof(Vector3), typeof(Vector3), typeof(float), typeof(SosigLink) })]
        [HarmonyPostfix]
        private static void RequestEdgeHitDecalPostfix(Sosig __instance)
        {
            SoldierBody.HoldDecals(__instance);
        }

        // Shudder's random direction is replaced by one the body picks for
        // this sosig
        private static readonly MethodInfo OnUnitSphere =
            AccessTools.PropertyGetter(typeof(Random), nameof(Random.onUnitSphere));

        private static readonly MethodInfo ShudderDirection =
            AccessTools.Method(typeof(SoldierBody), nameof(SoldierBody.ShudderDirection));

        [HarmonyPatch(typeof(Sosig), "Shudder")]
        [HarmonyTranspiler]
        private static IEnumerable<CodeInstruction> ShudderTranspiler(
            IEnumerable<CodeInstruction> instructions)
        {
            int n = 0;
            foreach (CodeInstruction i in instructions)
            {
                if (i.Calls(OnUnitSphere))
                {
                    // The getter took no arguments, so pushing this and calling ShudderDirection
                    // in its place leaves the same Vector3 on the stack, and the original call is
                    // dropped.
                    var arg = new CodeInstruction(OpCodes.Ldarg_0);
                    arg.labels.AddRange(i.labels); // a jump may land on the load
                    yield return arg;
                    yield return new CodeInstruction(OpCodes.Call, ShudderDirection);
                    n++;
                    continue;
                }
                yield return i;
            }
            // This is logged only after the whole method is enumerated, and with zero matches
            // Shudder keeps its own random direction.
            if (n != 1)
                Plugin.Log.LogError($"Sosig.Shudder: expected one random direction, swapped {n}");
        }
    }
}

/*
 * Raycasts against only the Default and Environment layers, skips trigger colliders, and reports
 * the first hit within the given distance.
 */
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    // Raycasts against the ground and the environment, ignoring triggers.
    internal static class Floor
    {
        private static readonly int Mask = LayerMask.GetMask("Default", "Environment");

        public static bool Cast(Vector3 origin, Vector3 direction, float distance, out RaycastHit hit)
        {
            return Physics.Raycast(origin, direction, out hit, distance, Mask, QueryTriggerInteraction.Ignore);
        }
    }
}

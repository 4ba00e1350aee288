/*
 * Wraps Physics.Raycast so that certain colliders are passed over: those registered through Hide,
 * and hitbox colliders when the ray starts inside another hitbox of the same layer and target. A
 * plain raycast runs first. Only when its hit must be skipped are all hits gathered and the
 * nearest unskipped one returned.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    internal static class SoldierRays
    {
        /// <summary>
        /// Radius of the probe sphere at the ray origin.
        /// </summary>
        private const float Inside = 0.001f;
        /// <summary>
        /// Static buffers shared by all calls: at most 64 hits and 16 overlaps are seen.
        /// </summary>
        private static readonly RaycastHit[] Hits = new RaycastHit[64];
        private static readonly Collider[] Around = new Collider[16];
        private static readonly int HitboxMask = LayerMask.GetMask("AgentBody");
        private static readonly HashSet<Collider> Hidden = new HashSet<Collider>();

        public static void Hide(Collider collider)
        {
            Hidden.Add(collider);
        }

        public static void Show(Collider collider)
        {
            Hidden.Remove(collider);
        }

        public static bool Cast(Vector3 origin, Vector3 direction, out RaycastHit hit,
                                float maxDistance, int layerMask, QueryTriggerInteraction query)
        {
            if (!Physics.Raycast(origin, direction, out hit, maxDistance, layerMask, query) || !Skips(hit.collider, origin))
            {
                return hit.collider != null;
            }
            // RaycastNonAlloc returns hits in no set order, so the search keeps the nearest
            // unskipped one.
            int count = Physics.RaycastNonAlloc(origin, direction, Hits, maxDistance, layerMask, query);
            int first = -1;
            for (int i = 0; i < count; i++)
            {
                if ((first < 0 || Hits[i].distance < Hits[first].distance) && !Skips(Hits[i].collider, origin))
                {
                    first = i;
                }
            }
            hit = first < 0 ? default(RaycastHit) : Hits[first];
            return first >= 0;
        }

        private static bool Skips(Collider collider, Vector3 origin)
        {
            if (Hidden.Contains(collider))
            {
                return true;
            }
            SoldierHitbox hitbox = collider.GetComponent<SoldierHitbox>();
            // Plate hitboxes and colliders without a hitbox are never skipped.
            if (hitbox == null || hitbox.Layer == SoldierHitbox.Kind.Plate)
            {
                return false;
            }
            int count = Physics.OverlapSphereNonAlloc(origin, Inside, Around, HitboxMask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                SoldierHitbox other = Around[i].GetComponent<SoldierHitbox>();
                // Skips when the origin touches a different hitbox of the same kind on the same
                // target.
                if (other != null && other != hitbox && other.Layer == hitbox.Layer && other.Target == hitbox.Target)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

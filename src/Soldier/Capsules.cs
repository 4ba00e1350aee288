using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    // World-space geometry for a CapsuleCollider: its core segment and radius.
    internal static class Capsules
    {
        // Whether a point lies within the capsule's radius plus margin, and if
        // so the nearest point just outside it. `clear` comes back unchanged
        // when nothing needs doing.
        public static bool Inside(CapsuleCollider capsule, Vector3 point, float margin, out Vector3 clear)
        {
            Core(capsule, out var start, out var end);
            var near = Nearest(start, end, point);
            var away = point - near;
            // Only lossyScale.x scales the radius, which matches Unity's capsule only under
            // uniform scale.
            var outer = capsule.radius * capsule.transform.lossyScale.x + margin;
            if (away.sqrMagnitude >= outer * outer)
            {
                clear = point;
                return false;
            }
            // A point within 1 mm of the core has no direction to push along, so it is pushed
            // along the transform's forward.
            clear = near + (away.sqrMagnitude > 1e-6f ? away.normalized : capsule.transform.forward) * outer;
            return true;
        }

        // Whether a line segment passes within the capsule's radius plus margin.
        public static bool Crosses(CapsuleCollider capsule, Vector3 from, Vector3 to, float margin)
        {
            Core(capsule, out var start, out var end);
            var outer = capsule.radius * capsule.transform.lossyScale.x + margin;
            // Alternating projections between the two segments, starting from the midpoint and run
            // five times, approach the closest pair. The result is approximate when the segments
            // are nearly parallel.
            var nearSeg = Nearest(from, to, Nearest(start, end, (from + to) * 0.5f));
            for (var step = 0; step < 4; step++)
                nearSeg = Nearest(from, to, Nearest(start, end, nearSeg));
            return (nearSeg - Nearest(start, end, nearSeg)).sqrMagnitude < outer * outer;
        }

        private static void Core(CapsuleCollider capsule, out Vector3 start, out Vector3 end)
        {
            var axis = (capsule.direction == 0 ? Vector3.right : capsule.direction == 1 ? Vector3.up : Vector3.forward)
                       * Mathf.Max(0f, capsule.height * 0.5f - capsule.radius);
            start = capsule.transform.TransformPoint(capsule.center - axis);
            end = capsule.transform.TransformPoint(capsule.center + axis);
        }

        private static Vector3 Nearest(Vector3 start, Vector3 end, Vector3 point)
        {
            var axis = end - start;
            // The floor on the length avoids dividing by zero for a zero-length segment. Such a
            // segment returns `start`.
            var t = Mathf.Clamp01(Vector3.Dot(point - start, axis) / Mathf.Max(axis.sqrMagnitude, 1e-6f));
            return start + axis * t;
        }
    }
}

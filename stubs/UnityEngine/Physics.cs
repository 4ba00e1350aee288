// Stand-in for Unity's UnityEngine: colliders, rigidbodies, joints, physic materials, layers and the physics queries.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum ConfigurableJointMotion { Locked, Limited, Free }
    public enum JointProjectionMode { None, PositionAndRotation, PositionOnly }
    public enum RotationDriveMode { XYAndZ, Slerp }

    // A collider's shape in world space: a round core segment A-B with radius R (a sphere when A == B), or a box, the
    // parallelepiped C + x0 U0 + x1 U1 + x2 U2 with every |xi| <= 1, whose local coordinates are xi = Vi . (p - C).
    internal struct Shape
    {
        public bool Box, Skew;
        public Vector3 A, B, C, U0, U1, U2, V0, V1, V2;
        public float R;

        public Vector3 U(int i) { return i == 0 ? U0 : i == 1 ? U1 : U2; }
        public Vector3 V(int i) { return i == 0 ? V0 : i == 1 ? V1 : V2; }
    }

    public class Collider : Component
    {
        internal static readonly List<Collider> All = new List<Collider>();

        public bool enabled = true;
        public bool isTrigger;
        public PhysicMaterial sharedMaterial;

        public Collider() { All.Add(this); }

        public Bounds bounds
        {
            get
            {
                if (!World(out Shape s)) return new Bounds(transform.position, Vector3.zero);
                if (!s.Box)
                {
                    var b = new Bounds();
                    b.SetMinMax(Vector3.Min(s.A, s.B) - Vector3.one * s.R, Vector3.Max(s.A, s.B) + Vector3.one * s.R);
                    return b;
                }
                Vector3 e = Abs(s.U0) + Abs(s.U1) + Abs(s.U2);
                return new Bounds(s.C, e * 2f);
            }
        }

        public Rigidbody attachedRigidbody { get { return GetComponentInParent<Rigidbody>(); } }

        private static Vector3 Abs(Vector3 v) { return new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z)); }

        // A cheap bound for queries to skip with: no part of the shape is further than reach from origin.
        internal void Reach(out Vector3 origin, out float reach)
        {
            Vector3 t = Vector3.zero;
            float k = 1f;
            for (Transform x = transform; !ReferenceEquals(x, null); x = x.parent)
            {
                Vector3 ls = x.localScale;
                t = x.localPosition + x.localRotation * Vector3.Scale(ls, t);
                k *= Math.Max(Math.Abs(ls.x), Math.Max(Math.Abs(ls.y), Math.Abs(ls.z)));
            }
            origin = t;
            reach = k * LocalReach() * 1.001f + 1e-5f;
        }

        // How far the local shape reaches from the local origin.
        internal virtual float LocalReach() { return 0f; }

        // The shape as the transform places it; false when there is none.
        internal bool World(out Shape s)
        {
            Vector3 t = Vector3.zero, l0 = Vector3.right, l1 = Vector3.up, l2 = Vector3.forward, scale = Vector3.one;
            Quaternion q = Quaternion.identity;
            for (Transform x = transform; !ReferenceEquals(x, null); x = x.parent)
            {
                t = x.localPosition + x.localRotation * Vector3.Scale(x.localScale, t);
                l0 = x.localRotation * Vector3.Scale(x.localScale, l0);
                l1 = x.localRotation * Vector3.Scale(x.localScale, l1);
                l2 = x.localRotation * Vector3.Scale(x.localScale, l2);
                q = x.localRotation * q;
                scale = Vector3.Scale(x.localScale, scale);
            }
            return Build(t, l0, l1, l2, q, scale, out s);
        }

        // The shape placed at a given pose, scaled by the transform's lossyScale.
        internal bool Posed(Vector3 position, Quaternion rotation, out Shape s)
        {
            Vector3 scale = transform.lossyScale;
            return Build(position, rotation * new Vector3(scale.x, 0f, 0f), rotation * new Vector3(0f, scale.y, 0f),
                rotation * new Vector3(0f, 0f, scale.z), rotation, scale, out s);
        }

        // t + l0 x + l1 y + l2 z maps local to world; q and scale are the rotation and lossy scale.
        internal virtual bool Build(Vector3 t, Vector3 l0, Vector3 l1, Vector3 l2, Quaternion q, Vector3 scale, out Shape s)
        {
            s = default(Shape);
            return false;
        }

        internal static Vector3 Map(Vector3 t, Vector3 l0, Vector3 l1, Vector3 l2, Vector3 p) { return t + l0 * p.x + l1 * p.y + l2 * p.z; }

        internal static bool Round(Vector3 a, Vector3 b, float r, out Shape s)
        {
            s = new Shape { A = a, B = b, R = r };
            return r > 0f;
        }

        internal static bool MakeBox(Vector3 c, Vector3 u0, Vector3 u1, Vector3 u2, out Shape s)
        {
            // A flat box (a plane's mesh bounds) gets a hair of thickness, so rays still hit it.
            Thicken(ref u0, u1, u2);
            Thicken(ref u1, u2, u0);
            Thicken(ref u2, u0, u1);
            Vector3 x12 = Vector3.Cross(u1, u2), x20 = Vector3.Cross(u2, u0), x01 = Vector3.Cross(u0, u1);
            float det = Vector3.Dot(u0, x12);
            s = new Shape { Box = true, C = c, U0 = u0, U1 = u1, U2 = u2, V0 = x12 / det, V1 = x20 / det, V2 = x01 / det };
            s.Skew = Oblique(u0, u1) || Oblique(u1, u2) || Oblique(u2, u0);
            Vector3 sum = s.V0 + s.V1 + s.V2;
            return det != 0f && float.IsFinite(Math.Abs(sum.x) + Math.Abs(sum.y) + Math.Abs(sum.z) + Math.Abs(s.V0.x) + Math.Abs(s.V1.y) + Math.Abs(s.V2.z));
        }

        private const float Hair = 1e-6f;

        private static void Thicken(ref Vector3 u, Vector3 v, Vector3 w)
        {
            if (u.sqrMagnitude > Hair * Hair) return;
            Vector3 n = Vector3.Cross(v, w);
            if (n.sqrMagnitude == 0f) n = Physics.Perp(v.sqrMagnitude > 0f ? v : w);
            u = Physics.Unit(n) * Hair;
        }

        private static bool Oblique(Vector3 a, Vector3 b)
        {
            return Math.Abs(Vector3.Dot(a, b)) > 1e-5f * Mathf.Sqrt(a.sqrMagnitude * b.sqrMagnitude);
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;
        public float height = 2f;
        public int direction = 1;

        internal override float LocalReach() { return center.magnitude + Math.Max(Math.Abs(height) * 0.5f, Math.Abs(radius)); }

        internal override bool Build(Vector3 t, Vector3 l0, Vector3 l1, Vector3 l2, Quaternion q, Vector3 scale, out Shape s)
        {
            int d = direction >= 0 && direction <= 2 ? direction : 1;
            float r = radius * Math.Max(Math.Abs(scale[(d + 1) % 3]), Math.Abs(scale[(d + 2) % 3]));
            float half = Math.Max(0f, height * Math.Abs(scale[d]) * 0.5f - r);
            Vector3 axis = Vector3.zero;
            axis[d] = 1f;
            axis = q * axis * half;
            Vector3 c = Map(t, l0, l1, l2, center);
            return Round(c - axis, c + axis, r, out s);
        }
    }

    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override float LocalReach() { return center.magnitude + Math.Abs(radius); }

        internal override bool Build(Vector3 t, Vector3 l0, Vector3 l1, Vector3 l2, Quaternion q, Vector3 scale, out Shape s)
        {
            Vector3 c = Map(t, l0, l1, l2, center);
            return Round(c, c, radius * Math.Max(Math.Abs(scale.x), Math.Max(Math.Abs(scale.y), Math.Abs(scale.z))), out s);
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override float LocalReach() { return center.magnitude + size.magnitude * 0.5f; }

        internal override bool Build(Vector3 t, Vector3 l0, Vector3 l1, Vector3 l2, Quaternion q, Vector3 scale, out Shape s)
        {
            return MakeBox(Map(t, l0, l1, l2, center), l0 * (Math.Abs(size.x) * 0.5f), l1 * (Math.Abs(size.y) * 0.5f),
                l2 * (Math.Abs(size.z) * 0.5f), out s);
        }
    }

    /// <summary>
    /// Every query treats the mesh as the box of its bounds, whether or not convex is set, whereas
    /// Unity tests the mesh's own triangles, or their convex hull when convex is set.
    /// </summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;

        internal override float LocalReach() { return sharedMesh == null ? 0f : sharedMesh.bounds.center.magnitude + sharedMesh.bounds.extents.magnitude; }

        internal override bool Build(Vector3 t, Vector3 l0, Vector3 l1, Vector3 l2, Quaternion q, Vector3 scale, out Shape s)
        {
            if (sharedMesh == null)
            {
                s = default(Shape);
                return false;
            }
            Bounds b = sharedMesh.bounds;
            Vector3 e = b.extents;
            return MakeBox(Map(t, l0, l1, l2, b.center), l0 * Math.Abs(e.x), l1 * Math.Abs(e.y), l2 * Math.Abs(e.z), out s);
        }
    }

    public class Rigidbody : Component
    {
        public float mass = 1f;
        public bool isKinematic;
        public bool useGravity = true;
        public Vector3 velocity;
        public Vector3 angularVelocity;
        public float angularDrag = 0.05f;
        public int solverIterations = 6;
        public RigidbodyInterpolation interpolation;

        public Vector3 position { get { return transform.position; } set { transform.position = value; } }
        public Quaternion rotation { get { return transform.rotation; } set { transform.rotation = value; } }
        /// <summary>
        /// Always the transform's position in this stub; Unity adds the body's centerOfMass offset,
        /// which it derives from the attached colliders unless it is set by hand.
        /// </summary>
        public Vector3 worldCenterOfMass { get { return transform.position; } }

        /// <summary>
        /// Velocity changes at once instead of the force being queued for the next physics step as
        /// in Unity; for example, Force (10, 0, 0) on mass 2 with fixedDeltaTime 0.02 adds 0.1 to
        /// velocity.x on this call.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force)
        {
            if (!isKinematic) velocity += Change(force, mode);
        }

        /// <summary>
        /// Torque here comes from one scalar inertia about the transform position, where Unity uses
        /// the body's inertia tensor and its centre of mass.
        /// </summary>
        public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force)
        {
            if (isKinematic) return;
            Vector3 dv = Change(force, mode);
            velocity += dv;
            angularVelocity += Vector3.Cross(position - worldCenterOfMass, dv * Mass) / Inertia();
        }

        private float Mass { get { return Math.Max(mass, 1e-7f); } }

        private Vector3 Change(Vector3 force, ForceMode mode)
        {
            switch (mode)
            {
                case ForceMode.Force: return force * Time.fixedDeltaTime / Mass;
                case ForceMode.Acceleration: return force * Time.fixedDeltaTime;
                case ForceMode.Impulse: return force / Mass;
                default: return force;
            }
        }

        // A scalar inertia, 0.4 m R^2, R the largest extent of the bounds of the body's own enabled solid colliders.
        private float Inertia()
        {
            bool any = false;
            var all = new Bounds();
            foreach (Collider c in GetComponentsInChildren<Collider>())
            {
                if (!c.enabled || c.isTrigger || c.attachedRigidbody != this) continue;
                Bounds b = c.bounds;
                if (!any) all = b;
                all.Encapsulate(b.min);
                all.Encapsulate(b.max);
                any = true;
            }
            Vector3 e = all.extents;
            float r = any ? Math.Max(e.x, Math.Max(e.y, e.z)) : 0f;
            if (r < 1e-4f) r = 0.1f;
            return 0.4f * Mass * r * r;
        }
    }

    public struct SoftJointLimit
    {
        public float limit;
    }

    public struct JointDrive
    {
        public float positionSpring, positionDamper, maximumForce;
    }

    /// <summary>
    /// These joint classes only hold settings and have no behaviour of their own, unlike Unity's
    /// joints, which constrain the connected bodies.
    /// </summary>
    public class Joint : Component
    {
        public Rigidbody connectedBody;
        public Vector3 anchor;
        public Vector3 connectedAnchor;
        public Vector3 axis = Vector3.right;
        public bool enableProjection;
        public float projectionDistance = 0.1f;
    }

    public class CharacterJoint : Joint
    {
        public Vector3 swingAxis = Vector3.up;
        public SoftJointLimit lowTwistLimit, highTwistLimit, swing1Limit, swing2Limit;
    }

    public class ConfigurableJoint : Joint
    {
        public Vector3 secondaryAxis = Vector3.up;
        public ConfigurableJointMotion xMotion = ConfigurableJointMotion.Free, yMotion = ConfigurableJointMotion.Free,
            zMotion = ConfigurableJointMotion.Free, angularXMotion = ConfigurableJointMotion.Free,
            angularYMotion = ConfigurableJointMotion.Free, angularZMotion = ConfigurableJointMotion.Free;
        public JointProjectionMode projectionMode;
        public float projectionAngle;
        public RotationDriveMode rotationDriveMode;
        public SoftJointLimit lowAngularXLimit, highAngularXLimit, angularYLimit, angularZLimit;
        public JointDrive slerpDrive;
    }

    public class PhysicMaterial : Object
    {
        public float dynamicFriction = 0.6f;
        public float staticFriction = 0.6f;
        public float bounciness;

        public PhysicMaterial() { }

        public PhysicMaterial(string name) { this.name = name; }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; set; }
        public Rigidbody rigidbody { get { return collider != null ? collider.attachedRigidbody : null; } }
        public Transform transform { get { return collider != null ? collider.transform : null; } }
    }

    /// <summary>
    /// Layer names come from the fixed table set in the static constructor, not from the project's
    /// layer settings as in Unity; any other name gives -1 from NameToLayer and adds no bit in
    /// GetMask.
    /// </summary>
    public struct LayerMask
    {
        private static readonly string[] Names = new string[32];

        static LayerMask()
        {
            Names[0] = "Default";
            Names[1] = "TransparentFX";
            Names[2] = "Ignore Raycast";
            Names[4] = "Water";
            Names[5] = "UI";
            Names[8] = "Environment";
            Names[9] = "AgentBody";
            Names[10] = "ReservedForLater";
        }

        private int m_Mask;

        public int value { get { return m_Mask; } set { m_Mask = value; } }

        public static implicit operator int(LayerMask mask) { return mask.m_Mask; }
        public static implicit operator LayerMask(int value) { return new LayerMask { m_Mask = value }; }

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string n in layerNames)
            {
                int layer = NameToLayer(n);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }

        public static int NameToLayer(string layerName)
        {
            return string.IsNullOrEmpty(layerName) ? -1 : Array.IndexOf(Names, layerName);
        }

        public static string LayerToName(int layer)
        {
            return layer >= 0 && layer < 32 ? Names[layer] ?? "" : "";
        }

        internal static IEnumerable<int> NamedLayers
        {
            get
            {
                for (int i = 0; i < 32; i++)
                    if (Names[i] != null) yield return i;
            }
        }
    }

    public static class Physics
    {
        // Bit j of IgnoredLayers[i]: layers i and j do not collide.
        private static readonly uint[] IgnoredLayers = new uint[32];
        internal static readonly HashSet<(Collider, Collider)> IgnoredPairs = new HashSet<(Collider, Collider)>();

        /// <summary>
        /// Every collider shape is a sphere, capsule or box (a mesh as its bounds box).
        /// QueryTriggerInteraction.UseGlobal behaves like Collide here, with no global setting to
        /// consult; Unity instead reads Physics.queriesHitTriggers, which is true by default.
        /// </summary>
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance, int layerMask,
                                   QueryTriggerInteraction queryTriggerInteraction)
        {
            hitInfo = default(RaycastHit);
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude == 0f || !(maxDistance >= 0f)) return false;
            List<Collider> all = Live();
            float best = maxDistance;
            bool found = false;
            for (int i = 0; i < all.Count; i++)
            {
                Collider c = all[i];
                if (!Usable(c, layerMask, queryTriggerInteraction, origin, d, best, 0f, out Shape s)) continue;
                if (Ray(ref s, origin, d, best, out float t, out Vector3 n))
                {
                    hitInfo = new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c };
                    best = t;
                    found = true;
                }
            }
            return found;
        }

        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance, int layerMask,
                                          QueryTriggerInteraction queryTriggerInteraction)
        {
            Vector3 d = direction.normalized;
            if (d.sqrMagnitude == 0f || !(maxDistance >= 0f)) return 0;
            List<Collider> all = Live();
            int count = 0;
            for (int i = 0; i < all.Count && count < results.Length; i++)
            {
                Collider c = all[i];
                if (!Usable(c, layerMask, queryTriggerInteraction, origin, d, maxDistance, 0f, out Shape s)) continue;
                if (Ray(ref s, origin, d, maxDistance, out float t, out Vector3 n))
                    results[count++] = new RaycastHit { point = origin + d * t, normal = n, distance = t, collider = c };
            }
            return count;
        }

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results, int layerMask,
                                                QueryTriggerInteraction queryTriggerInteraction)
        {
            List<Collider> all = Live();
            int count = 0;
            for (int i = 0; i < all.Count && count < results.Length; i++)
            {
                Collider c = all[i];
                if (!Usable(c, layerMask, queryTriggerInteraction, position, Vector3.zero, 0f, radius, out Shape s)) continue;
                float reach = radius + (s.Box ? 0f : s.R);
                if ((position - Closest(ref s, position)).sqrMagnitude < reach * reach) results[count++] = c;
            }
            return count;
        }

        /// <summary>
        /// The depth is the smallest separation found over a fixed set of candidate directions
        /// between those simplified shapes, rather than PhysX's own contact computation on the real
        /// collider geometry.
        /// </summary>
        public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB,
                                              Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
        {
            direction = Vector3.zero;
            distance = 0f;
            if (colliderA == null || colliderB == null || !colliderA.Posed(positionA, rotationA, out Shape a)
                || !colliderB.Posed(positionB, rotationB, out Shape b)) return false;

            // Moving A by depth along n clears B exactly when the shapes' extents along n come apart, so the smallest
            // such depth over a set of directions holding the true one is the penetration. The directions: the line
            // between the nearest core points, box face normals, crosses of edge directions, and some spares.
            Closest(ref a, ref b, out Vector3 p, out Vector3 q);
            float best = float.PositiveInfinity;
            Vector3 dir = Vector3.zero;
            if ((p - q).sqrMagnitude > 1e-14f) Try(Unit(p - q), ref a, ref b, ref best, ref dir);
            for (int i = 0; i < 3; i++)
            {
                if (a.Box) Try(Unit(a.V(i)), ref a, ref b, ref best, ref dir);
                if (b.Box) Try(Unit(b.V(i)), ref a, ref b, ref best, ref dir);
            }
            int ea = a.Box ? 3 : 1, eb = b.Box ? 3 : 1;
            for (int i = 0; i < ea; i++)
                for (int j = 0; j < eb; j++)
                    Try(Vector3.Cross(Edge(ref a, i), Edge(ref b, j)), ref a, ref b, ref best, ref dir);
            if (!a.Box) Spares(Edge(ref a, 0), ref a, ref b, ref best, ref dir);
            if (!b.Box) Spares(Edge(ref b, 0), ref a, ref b, ref best, ref dir);
            Try(Vector3.right, ref a, ref b, ref best, ref dir);
            Try(Vector3.up, ref a, ref b, ref best, ref dir);
            Try(Vector3.forward, ref a, ref b, ref best, ref dir);
            if (!(best > 0f) || float.IsInfinity(best)) return false;
            direction = dir;
            distance = best;
            return true;
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            if (collider1 == null || collider2 == null) return;
            var pair = collider1.GetInstanceID() < collider2.GetInstanceID() ? (collider1, collider2) : (collider2, collider1);
            if (ignore) IgnoredPairs.Add(pair);
            else IgnoredPairs.Remove(pair);
        }

        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true)
        {
            if (layer1 < 0 || layer1 > 31 || layer2 < 0 || layer2 > 31)
            {
                Console.Error.WriteLine("IgnoreLayerCollision: layer numbers must be between 0 and 31");
                return;
            }
            if (ignore)
            {
                IgnoredLayers[layer1] |= 1u << layer2;
                IgnoredLayers[layer2] |= 1u << layer1;
            }
            else
            {
                IgnoredLayers[layer1] &= ~(1u << layer2);
                IgnoredLayers[layer2] &= ~(1u << layer1);
            }
        }

        public static bool GetIgnoreLayerCollision(int layer1, int layer2)
        {
            return layer1 >= 0 && layer1 <= 31 && layer2 >= 0 && layer2 <= 31 && (IgnoredLayers[layer1] & (1u << layer2)) != 0;
        }

        private static List<Collider> Live()
        {
            Collider.All.RemoveAll(c => !Object.Alive(c));
            return Collider.All;
        }

        // Whether the collider takes part in a query along o + t d, 0 <= t <= max, widened by radius, and its shape
        // if it comes near enough to test.
        private static bool Usable(Collider c, int layerMask, QueryTriggerInteraction q, Vector3 o, Vector3 d, float max,
                                   float radius, out Shape s)
        {
            s = default(Shape);
            if (!c.enabled || (c.isTrigger && q == QueryTriggerInteraction.Ignore)) return false;
            GameObject go = c.gameObject;
            if ((layerMask & (1 << go.layer)) == 0) return false;
            c.Reach(out Vector3 p, out float reach);
            Vector3 m = p - o;
            reach += radius;
            if ((m - d * Mathf.Clamp(Vector3.Dot(m, d), 0f, max)).sqrMagnitude > reach * reach) return false;
            return go.InScene && go.activeInHierarchy && c.World(out s);
        }

        internal static Vector3 Unit(Vector3 v)
        {
            float m = v.sqrMagnitude;
            return m > 0f ? v / Mathf.Sqrt(m) : Vector3.zero;
        }

        internal static Vector3 Perp(Vector3 v)
        {
            Vector3 a = Math.Abs(v.x) <= Math.Abs(v.y) && Math.Abs(v.x) <= Math.Abs(v.z) ? Vector3.right
                : Math.Abs(v.y) <= Math.Abs(v.z) ? Vector3.up : Vector3.forward;
            return Unit(Vector3.Cross(v, a));
        }

        // The entry along the unit ray o + t d, 0 <= t <= max; none when o is inside the shape.
        private static bool Ray(ref Shape s, Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            return s.Box ? RayBox(ref s, o, d, max, out t, out n) : RayRound(ref s, o, d, max, out t, out n);
        }

        private static bool RayRound(ref Shape s, Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            float r2 = s.R * s.R;
            if ((o - OnSegment(s.A, s.B, o)).sqrMagnitude < r2) return false;
            float best = float.PositiveInfinity;
            EnterSphere(s.A, r2, o, d, ref best);
            EnterSphere(s.B, r2, o, d, ref best);
            Vector3 ab = s.B - s.A;
            float len = ab.magnitude;
            if (len > 1e-7f)
            {
                Vector3 u = ab / len, m = o - s.A;
                Vector3 mp = m - u * Vector3.Dot(m, u), dp = d - u * Vector3.Dot(d, u);
                float qa = dp.sqrMagnitude, qb = Vector3.Dot(mp, dp), qc = mp.sqrMagnitude - r2;
                float disc = qb * qb - qa * qc;
                if (qa > 1e-12f && disc >= 0f)
                {
                    float e = (-qb - Mathf.Sqrt(disc)) / qa;
                    float along = Vector3.Dot(m + d * e, u);
                    if (e >= 0f && e < best && along >= 0f && along <= len) best = e;
                }
            }
            if (!(best <= max)) return false;
            t = best;
            Vector3 p = o + d * t;
            n = Unit(p - OnSegment(s.A, s.B, p));
            if (n.sqrMagnitude == 0f) n = -d;
            return true;
        }

        private static void EnterSphere(Vector3 c, float r2, Vector3 o, Vector3 d, ref float best)
        {
            Vector3 m = o - c;
            float b = Vector3.Dot(m, d), disc = b * b - (m.sqrMagnitude - r2);
            if (b > 0f || disc < 0f) return;
            float e = Math.Max(0f, -b - Mathf.Sqrt(disc));
            if (e < best) best = e;
        }

        private static bool RayBox(ref Shape s, Vector3 o, Vector3 d, float max, out float t, out Vector3 n)
        {
            t = 0f;
            n = Vector3.zero;
            Vector3 rel = o - s.C;
            float enter = float.NegativeInfinity, exit = float.PositiveInfinity, side = 0f;
            int face = -1;
            bool inside = true;
            for (int i = 0; i < 3; i++)
            {
                Vector3 v = s.V(i);
                float x = Vector3.Dot(v, rel), dx = Vector3.Dot(v, d);
                if (Math.Abs(x) >= 1f) inside = false;
                if (Math.Abs(dx) < 1e-12f)
                {
                    if (Math.Abs(x) > 1f) return false;
                    continue;
                }
                float t1 = (-1f - x) / dx, t2 = (1f - x) / dx;
                float near = Math.Min(t1, t2), far = Math.Max(t1, t2);
                if (near > enter)
                {
                    enter = near;
                    face = i;
                    side = dx > 0f ? -1f : 1f;
                }
                if (far < exit) exit = far;
            }
            if (inside || face < 0 || enter > exit || enter < 0f || enter > max) return false;
            t = enter;
            n = Unit(s.V(face)) * side;
            return true;
        }

        private static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p)
        {
            Vector3 ab = b - a;
            float l2 = ab.sqrMagnitude;
            return l2 > 0f ? a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l2) : a;
        }

        // The nearest point of the shape's core (its segment, or the whole box) to p.
        private static Vector3 Closest(ref Shape s, Vector3 p)
        {
            if (!s.Box) return OnSegment(s.A, s.B, p);
            Vector3 rel = p - s.C;
            float x0 = Mathf.Clamp(Vector3.Dot(s.V0, rel), -1f, 1f);
            float x1 = Mathf.Clamp(Vector3.Dot(s.V1, rel), -1f, 1f);
            float x2 = Mathf.Clamp(Vector3.Dot(s.V2, rel), -1f, 1f);
            // Clamping local coordinates is exact for a right-angled box; a sheared one is refined coordinate by coordinate.
            for (int pass = 0; s.Skew && pass < 24; pass++)
            {
                float y0 = Mathf.Clamp(Vector3.Dot(rel - s.U1 * x1 - s.U2 * x2, s.U0) / s.U0.sqrMagnitude, -1f, 1f);
                float y1 = Mathf.Clamp(Vector3.Dot(rel - s.U0 * y0 - s.U2 * x2, s.U1) / s.U1.sqrMagnitude, -1f, 1f);
                float y2 = Mathf.Clamp(Vector3.Dot(rel - s.U0 * y0 - s.U1 * y1, s.U2) / s.U2.sqrMagnitude, -1f, 1f);
                bool still = Math.Abs(y0 - x0) + Math.Abs(y1 - x1) + Math.Abs(y2 - x2) < 1e-6f;
                x0 = y0;
                x1 = y1;
                x2 = y2;
                if (still) break;
            }
            return s.C + s.U0 * x0 + s.U1 * x1 + s.U2 * x2;
        }

        // Nearest points p of A's core and q of B's core: exact for two segments, alternating projections otherwise.
        private static void Closest(ref Shape a, ref Shape b, out Vector3 p, out Vector3 q)
        {
            if (!a.Box && !b.Box)
            {
                Segments(a.A, a.B, b.A, b.B, out p, out q);
                return;
            }
            p = a.Box ? a.C : (a.A + a.B) * 0.5f;
            q = Closest(ref b, p);
            for (int i = 0; i < 64; i++)
            {
                p = Closest(ref a, q);
                Vector3 next = Closest(ref b, p);
                bool still = (next - q).sqrMagnitude < 1e-14f;
                q = next;
                if (still) break;
            }
        }

        private static void Segments(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
        {
            // Minimises |p1 + s d1 - p2 - t d2| over s, t in [0, 1].
            Vector3 d1 = q1 - p1, d2 = q2 - p2, r = p1 - p2;
            float a = d1.sqrMagnitude, e = d2.sqrMagnitude, f = Vector3.Dot(d2, r);
            float s = 0f, t = 0f;
            const float eps = 1e-12f;
            if (a <= eps && e > eps)
            {
                t = Mathf.Clamp01(f / e);
            }
            else if (a > eps)
            {
                float c = Vector3.Dot(d1, r);
                if (e <= eps)
                {
                    s = Mathf.Clamp01(-c / a);
                }
                else
                {
                    float b = Vector3.Dot(d1, d2), denom = a * e - b * b;
                    s = denom > eps * a * e ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                    t = (b * s + f) / e;
                    if (t < 0f)
                    {
                        t = 0f;
                        s = Mathf.Clamp01(-c / a);
                    }
                    else if (t > 1f)
                    {
                        t = 1f;
                        s = Mathf.Clamp01((b - c) / a);
                    }
                }
            }
            c1 = p1 + d1 * s;
            c2 = p2 + d2 * t;
        }

        private static Vector3 Edge(ref Shape s, int i)
        {
            return Unit(s.Box ? s.U(i) : s.B - s.A);
        }

        private static void Spares(Vector3 axis, ref Shape a, ref Shape b, ref float best, ref Vector3 dir)
        {
            if (axis.sqrMagnitude == 0f) return;
            Vector3 side = Perp(axis);
            Try(side, ref a, ref b, ref best, ref dir);
            Try(Vector3.Cross(axis, side), ref a, ref b, ref best, ref dir);
        }

        // n is a unit vector or a cross of two; near-parallel crosses are dropped.
        private static void Try(Vector3 n, ref Shape a, ref Shape b, ref float best, ref Vector3 dir)
        {
            if (n.sqrMagnitude < 1e-8f) return;
            n = Unit(n);
            for (int k = 0; k < 2; k++, n = -n)
            {
                float depth = Support(ref b, n) + Support(ref a, -n);
                if (depth < best)
                {
                    best = depth;
                    dir = n;
                }
            }
        }

        // The furthest the shape reaches along the unit n.
        private static float Support(ref Shape s, Vector3 n)
        {
            if (!s.Box) return Math.Max(Vector3.Dot(n, s.A), Vector3.Dot(n, s.B)) + s.R;
            return Vector3.Dot(n, s.C) + Math.Abs(Vector3.Dot(n, s.U0)) + Math.Abs(Vector3.Dot(n, s.U1)) + Math.Abs(Vector3.Dot(n, s.U2));
        }
    }
}

/*
 * Builds a physics ragdoll over an existing bone hierarchy and couples it to a sosig's links. The
 * constructor adds kinematic rigidbodies, joints each child bone to its parent, adds capsule
 * colliders and records each link's pose relative to a body frame. SetLimp then hands the bodies
 * to physics. Each step, Follow either drives the bodies toward a held link or pulls the links
 * after the bodies, while Tone eases the joints' slerp spring. Carry detaches bodies the caller no
 * longer keeps, and those stay kinematic with their colliders off from then on.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using FistVR;
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    internal class SoldierRagdoll
    {
        /// <summary>
        /// One rigidbody bone. Parent is the body it is jointed to and is null only for the root.
        /// Tip is a child bone that gives the bone's direction, Toward is the bend direction in
        /// soldier space, and Fold, Extend, Side and Twist are joint limits in degrees.
        /// </summary>
        private struct Body { public string Bone, Parent; public float Mass; public string Tip; public Vector3 Toward; public float Fold; public float Extend, Side, Twist; }

        private const float JointSign = -1f;
        /// <summary>
        /// Minimum length of the normalized bone direction's part that lies off the parent's line,
        /// before a hinge takes its bend direction from the rest pose; 0.05 is a bend of about 2.9
        /// degrees.
        /// </summary>
        private const float RestBend = 0.05f;
        /// <summary>
        /// Radius in meters of the hand and foot capsules.
        /// </summary>
        private const float EndRadius = 0.045f;
        /// <summary>
        /// Caps on driven linear speed (m/s) and angular speed (rad/s).
        /// </summary>
        private const float MaxSpeed = 20f;
        private const float MaxSpin = 30f;
        private static PhysicMaterial Skin;

        private static readonly Body[] Bodies =
        {
            new Body { Bone = "pelvis", Mass = 15f, Tip = "spine_01" },
            new Body { Bone = "spine_02", Parent = "pelvis", Mass = 15f, Tip = "spine_03", Toward = Vector3.forward, Fold = 35f, Extend = 15f, Side = 20f, Twist = 20f },
            new Body { Bone = "head", Parent = "spine_02", Mass = 5f, Toward = Vector3.forward, Fold = 45f, Extend = 30f, Side = 30f, Twist = 50f },
            new Body { Bone = "upperarm_l", Parent = "spine_02", Mass = 2.5f, Tip = "lowerarm_l", Toward = Vector3.forward, Fold = 100f, Extend = 40f, Side = 80f, Twist = 60f },
            new Body { Bone = "upperarm_r", Parent = "spine_02", Mass = 2.5f, Tip = "lowerarm_r", Toward = Vector3.forward, Fold = 100f, Extend = 40f, Side = 80f, Twist = 60f },
            new Body { Bone = "lowerarm_l", Parent = "upperarm_l", Mass = 1.5f, Tip = "hand_l", Toward = Vector3.forward, Fold = 140f, Extend = 2f, Side = 3f, Twist = 3f },
            new Body { Bone = "lowerarm_r", Parent = "upperarm_r", Mass = 1.5f, Tip = "hand_r", Toward = Vector3.forward, Fold = 140f, Extend = 2f, Side = 3f, Twist = 3f },
            new Body { Bone = "thigh_l", Parent = "pelvis", Mass = 8f, Tip = "calf_l", Toward = Vector3.forward, Fold = 100f, Extend = 15f, Side = 35f, Twist = 30f },
            new Body { Bone = "thigh_r", Parent = "pelvis", Mass = 8f, Tip = "calf_r", Toward = Vector3.forward, Fold = 100f, Extend = 15f, Side = 35f, Twist = 30f },
            new Body { Bone = "calf_l", Parent = "thigh_l", Mass = 4f, Tip = "foot_l", Toward = Vector3.back, Fold = 140f, Extend = 2f, Side = 3f, Twist = 3f },
            new Body { Bone = "calf_r", Parent = "thigh_r", Mass = 4f, Tip = "foot_r", Toward = Vector3.back, Fold = 140f, Extend = 2f, Side = 3f, Twist = 3f },
        };

        /// <summary>
        /// Bones whose pose defines frame i; index i pairs with sosig.Links[i],
        /// SoldierRig.LinkHeights[i] and Movers[i]. A two-bone entry is read by Frame as a midpoint
        /// frame.
        /// </summary>
        private static readonly string[][] Frames =
        {
            new[] { "head" },
            new[] { "spine_03" },
            new[] { "pelvis" },
            new[] { "calf_l", "calf_r" },
        };
        /// <summary>
        /// Rigidbodies that get velocity when link i is held; spine_02 moves for the spine_03
        /// frame, since spine_03 has no body here.
        /// </summary>
        private static readonly string[][] Movers =
        {
            new[] { "head" },
            new[] { "spine_02" },
            new[] { "pelvis" },
            new[] { "calf_l", "calf_r" },
        };

        private static readonly int BodyLayer = LayerMask.NameToLayer("ReservedForLater");
        private static readonly int Default = LayerMask.NameToLayer("Default");
        /// <summary>
        /// Bone pairs for the end capsules: the first bone carries the capsule, which reaches to
        /// the second.
        /// </summary>
        private static readonly string[][] Ends =
        {
            new[] { "hand_l", "middle_01_l" },
            new[] { "hand_r", "middle_01_r" },
            new[] { "foot_l", "ball_l" },
            new[] { "foot_r", "ball_r" },
        };

        private readonly Dictionary<string, Transform> _bones;
        private readonly Dictionary<string, Rigidbody> _bodies = new Dictionary<string, Rigidbody>();
        /// <summary>
        /// Each joint maps to its body's mass, which scales the drive spring and damper in Tone.
        /// </summary>
        private readonly Dictionary<ConfigurableJoint, float> _joints = new Dictionary<ConfigurableJoint, float>();
        /// <summary>
        /// Fold direction of each hinge body in its parent's local space, read by Folds.
        /// </summary>
        private readonly Dictionary<string, Vector3> _folds = new Dictionary<string, Vector3>();
        private readonly List<Collider> _colliders = new List<Collider>();
        /// <summary>
        /// Collider pairs from different bodies that already overlap in the build pose; they are
        /// set to ignore each other when limp.
        /// </summary>
        private readonly List<KeyValuePair<Collider, Collider>> _overlaps = new List<KeyValuePair<Collider, Collider>>();
        /// <summary>
        /// Bodies left out by a Carry call; they stay kinematic and their colliders stay off.
        /// </summary>
        private readonly HashSet<Rigidbody> _dropped = new HashSet<Rigidbody>();
        /// <summary>
        /// Link pose in each frame's local space, taken at build time.
        /// </summary>
        private readonly Vector3[] _offsetPositions = new Vector3[Frames.Length];
        private readonly Quaternion[] _offsetRotations = new Quaternion[Frames.Length];
        /// <summary>
        /// Current drive spring per unit mass, eased by Tone.
        /// </summary>
        private float _tone;

        public bool Limp { get; private set; }

        public SoldierRagdoll(Transform soldier, Dictionary<string, Transform> bones)
        {
            _bones = bones;
            // The material is static, made once and shared by every ragdoll.
            if (Skin == null)
            {
                Skin = new PhysicMaterial("SoldierSkin") { dynamicFriction = 0.6f, staticFriction = 0.8f, bounciness = 0f };
            }

            foreach (Body b in Bodies)
            {
                // Every bone named in Bodies must exist in bones, or the lookup throws. Bodies
                // start kinematic, so the animated rig keeps control until SetLimp.
                Rigidbody body = bones[b.Bone].gameObject.AddComponent<Rigidbody>();
                body.mass = b.Mass;
                body.isKinematic = true;
                body.angularDrag = 0.5f;
                body.solverIterations = 12;
                _bodies[b.Bone] = body;
            }
            // A second pass, because Join needs the parent's rigidbody to exist already.
            foreach (Body b in Bodies)
            {
                if (b.Parent != null)
                {
                    Join(soldier, b);
                }
            }
            AddColliders(soldier);
            for (int i = 0; i < Frames.Length; i++)
            {
                Frame(i, out Vector3 position, out Quaternion rotation);
                Quaternion inverse = Quaternion.Inverse(rotation);
                // Stores the link point, a height above the soldier root along its up, as an
                // offset in the frame's rotation, so that frame position plus rotation times
                // offset recovers it later.
                _offsetPositions[i] = inverse * (soldier.position + soldier.up * SoldierRig.LinkHeights[i] - position);
                _offsetRotations[i] = inverse * soldier.rotation;
            }
        }

        /// <summary>
        /// carries says whether a bone's transform is still kept. A joint is destroyed if its own
        /// body or its connected body is not kept. An unkept body is made kinematic only the first
        /// time, because HashSet.Add returns false after that. SetLimp is then rerun with the
        /// current state so that its colliders switch off.
        /// </summary>
        public void Carry(Func<Transform, bool> carries)
        {
            foreach (Rigidbody body in _bodies.Values)
            {
                bool held = carries(body.transform);
                Joint joint = body.GetComponent<Joint>();
                if (joint != null && (!held || !carries(joint.connectedBody.transform)))
                {
                    UnityEngine.Object.Destroy(joint);
                }
                if (!held && _dropped.Add(body))
                {
                    body.isKinematic = true;
                }
            }
            SetLimp(Limp, null);
        }

        // Kinematic toggles only on transition.
        public void SetLimp(bool limp, Sosig sosig)
        {
            // _tone restarts at the living tone only on the stiff-to-limp transition, so repeated
            // calls don't undo Tone's fade.
            if (limp && !Limp)
            {
                _tone = SoldierSettings.RagdollTone.Value;
            }
            Limp = limp;

            foreach (Collider c in _colliders)
            {
                // A collider's body is found through its parent chain, since the capsules sit on
                // child objects.
                c.enabled = limp && !_dropped.Contains(c.GetComponentInParent<Rigidbody>());
            }
            foreach (KeyValuePair<Collider, Collider> pair in _overlaps)
            {
                // Reapplied on every call, and only for pairs whose colliders are both enabled.
                if (pair.Key.enabled && pair.Value.enabled)
                {
                    Physics.IgnoreCollision(pair.Key, pair.Value);
                }
            }
            foreach (Body b in Bodies)
            {
                Rigidbody body = _bodies[b.Bone];
                // isKinematic equal to limp means the body is still in the other state. Dropped
                // bodies are left kinematic.
                if (!_dropped.Contains(body) && body.isKinematic == limp)
                {
                    body.isKinematic = !limp;
                    body.interpolation = limp ? RigidbodyInterpolation.Interpolate : RigidbodyInterpolation.None;
                    if (limp && sosig != null)
                    {
                        // New limp bodies inherit the torso link's velocity so the fall continues the
                        // motion; zero if that link is gone.
                        SosigLink torso = sosig.Links[(int)SosigLink.SosigBodyPart.Torso];
                        body.velocity = torso != null && torso.R != null ? torso.R.velocity : Vector3.zero;
                        body.angularVelocity = Vector3.zero;
                    }
                }
            }
        }

        /// <summary>
        /// For each link the caller carries, compares the ragdoll frame with the link. If the
        /// link's object is held, the link wins: the frame's bodies get velocities that bring them
        /// to where the link puts the frame within one step. Otherwise the ragdoll wins and the
        /// link's rigidbody is sent toward the frame's pose. deltaTime must be above zero.
        /// </summary>
        public void Follow(Sosig sosig, Func<int, bool> carries, float deltaTime)
        {
            for (int i = 0; i < Frames.Length; i++)
            {
                SosigLink link = sosig.Links[i];
                if (link == null || link.R == null || !carries(i))
                {
                    continue;
                }
                Frame(i, out Vector3 position, out Quaternion rotation);
                if (link.O != null && link.O.IsHeld)
                {
                    // Frame rotation implied by the link, found by undoing the stored offset
                    // rotation.
                    Quaternion current = link.R.rotation * Quaternion.Inverse(_offsetRotations[i]);
                    Vector3 wanted = Spin(rotation, current, deltaTime);
                    // Velocity that carries the frame origin, within deltaTime, to the link
                    // position minus the offset rotated by current.
                    Vector3 speed = (link.R.position - current * _offsetPositions[i] - position) / deltaTime;
                    // The whole frame moves as one: its angular velocity also rotates the
                    // worldspace offset to every other bone.
                    foreach (string name in Movers[i])
                    {
                        Rigidbody driven = _bodies[name];
                        if (!_dropped.Contains(driven))
                        {
                            driven.velocity = Vector3.ClampMagnitude(speed + Vector3.Cross(wanted, driven.worldCenterOfMass - position), MaxSpeed);
                            driven.angularVelocity = wanted;
                        }
                    }
                }
                else
                {
                    // The target link rotation is the frame rotation times the stored offset, the
                    // reverse of how that offset was built.
                    Quaternion wanted = rotation * _offsetRotations[i];
                    // Example: a link 0.1 m off its target with deltaTime 0.02 gets 5 m/s; a link
                    // 1 m off would ask for 50 and is clamped to 20.
                    link.R.velocity = Vector3.ClampMagnitude((position + rotation * _offsetPositions[i] - link.R.position) / deltaTime, MaxSpeed);
                    link.R.angularVelocity = Spin(link.R.rotation, wanted, deltaTime);
                }
            }
        }

        // Spin between two orientations after deltaTime, in radians per second.
        private static Vector3 Spin(Quaternion from, Quaternion to, float deltaTime)
        {
            (to * Quaternion.Inverse(from)).ToAngleAxis(out float angle, out Vector3 axis);
            // ToAngleAxis gives 0 to 360 degrees, so values past 180 become the shorter turn the
            // other way; 350 becomes -10.
            if (angle > 180f)
            {
                angle -= 360f;
            }
            // A non-finite axis yields no spin. Example: 90 degrees over 0.02 s is 78.5 rad/s,
            // clamped to 30.
            return float.IsNaN(axis.x) || float.IsInfinity(axis.x)
                ? Vector3.zero
                : Vector3.ClampMagnitude(axis * angle * Mathf.Deg2Rad / deltaTime, MaxSpin);
        }

        // Where a part is and which way it faces.
        private void Frame(int part, out Vector3 position, out Quaternion rotation)
        {
            string[] bones = Frames[part];
            if (bones.Length == 1)
            {
                position = _bones[bones[0]].position;
                rotation = _bones[bones[0]].rotation;
                return;
            }
            // Two-bone frame: the origin is their midpoint, up is the sum of each calf-minus-foot
            // vector, and forward is perpendicular to both up and the a-to-b line. The foot bones
            // are named directly, so this case fits only the calf pair.
            Transform a = _bones[bones[0]];
            Transform b = _bones[bones[1]];
            position = (a.position + b.position) * 0.5f;
            Vector3 up = a.position - _bones["foot_l"].position + (b.position - _bones["foot_r"].position);
            Vector3 forward = b.position - a.position;
            rotation = Quaternion.LookRotation(Vector3.Cross(forward, up), up);
        }

        /// <summary>
        /// up is the bone's own direction. toward is the bend direction, taken from Body.Toward or,
        /// for hinge-like bodies (Extend under 5) already bent past RestBend, from the build-pose
        /// bend. The joint's X axis is the hinge axis perpendicular to both.
        /// </summary>
        private void Join(Transform soldier, Body body)
        {
            Transform bone = _bones[body.Bone];
            Vector3 up = body.Tip == null
                ? soldier.up
                : (_bones[body.Tip].position - bone.position).normalized;
            Vector3 toward = soldier.TransformDirection(body.Toward);
            // The part of the bone's direction at right angles to the parent bone, that is, how
            // far the rest pose is already bent.
            Vector3 rest = Vector3.ProjectOnPlane(up, (bone.position - _bones[body.Parent].position).normalized);
            if (body.Extend < 5f && rest.magnitude > RestBend)
            {
                toward = rest.normalized;
            }
            Vector3 axis = Vector3.Cross(up, toward);
            // When up and toward are nearly parallel the cross product is unusable, so
            // soldier.right is used.
            if (axis.sqrMagnitude < 0.0001f)
            {
                axis = soldier.right;
            }
            axis.Normalize();

            ConfigurableJoint j = bone.gameObject.AddComponent<ConfigurableJoint>();
            j.connectedBody = _bodies[body.Parent];
            j.anchor = Vector3.zero;
            j.axis = bone.InverseTransformDirection(axis);
            j.secondaryAxis = bone.InverseTransformDirection(up);
            j.xMotion = j.yMotion = j.zMotion = ConfigurableJointMotion.Locked;
            j.angularXMotion = j.angularYMotion = j.angularZMotion = ConfigurableJointMotion.Limited;
            j.projectionMode = JointProjectionMode.PositionAndRotation;
            j.projectionDistance = 0.02f;
            j.projectionAngle = 5f;
            j.rotationDriveMode = RotationDriveMode.Slerp;
            // Tests which way a small rotation about axis swings up: a joint's X angle runs against
            // that rotation (JointSign), so if it moves toward the bend direction, the low X limit
            // is the fold side, otherwise the extend side; the high limit takes the other value.
            float low = !(Vector3.Angle(Quaternion.AngleAxis(10f, axis) * up, toward)
                        < Vector3.Angle(up, toward)) ? -body.Extend : -body.Fold;
            j.lowAngularXLimit = new SoftJointLimit { limit = low };
            // Example: Fold 140 with Extend 2 gives X limits of -140 to 2 or -2 to 140, depending
            // on the test above.
            j.highAngularXLimit = new SoftJointLimit { limit = low == -body.Extend ? body.Fold : body.Extend };
            j.angularYLimit = new SoftJointLimit { limit = body.Twist };
            j.angularZLimit = new SoftJointLimit { limit = body.Side };
            _joints[j] = body.Mass;
            // Only hinges with Fold over 90 and Extend under 5, which in Bodies are the forearms
            // and calves, store a fold direction. It is kept in parent space so it follows the
            // parent later.
            if (body.Fold > 90f && body.Extend < 5f)
            {
                _folds[body.Bone] = _bones[body.Parent].InverseTransformDirection(toward);
            }
        }

        /// <summary>
        /// Moves _tone toward the living or the dead setting at a rate that covers the whole gap
        /// between them in RagdollToneFade seconds, with the fade floored at 0.01 s. Example: tones
        /// of 100 and 0 with a 2 s fade give 50 per second. Spring and damper are scaled by each
        /// joint's body mass.
        /// </summary>
        public void Tone(bool dead, float deltaTime)
        {
            float target = dead ? SoldierSettings.RagdollDeadTone.Value : SoldierSettings.RagdollTone.Value;
            float rate = Mathf.Abs(SoldierSettings.RagdollTone.Value - SoldierSettings.RagdollDeadTone.Value)
                       / Mathf.Max(SoldierSettings.RagdollToneFade.Value, 0.01f);
            _tone = Mathf.MoveTowards(_tone, target, rate * deltaTime);

            foreach (KeyValuePair<ConfigurableJoint, float> joint in _joints)
            {
                // Joints destroyed by Carry compare equal to null and are skipped.
                if (joint.Key != null)
                {
                    joint.Key.slerpDrive = new JointDrive
                    {
                        positionSpring = _tone * joint.Value,
                        positionDamper = SoldierSettings.RagdollDamping.Value * joint.Value,
                        maximumForce = float.MaxValue,
                    };
                }
            }
        }

        /// <summary>
        /// Reports each stored hinge as its bone name and angle. The angle lies between
        /// parent-to-bone and bone-to-tip and is positive when the bend leans toward the stored
        /// fold direction. Entries are joined with commas, and the string is empty when none are
        /// stored.
        /// </summary>
        public string Folds()
        {
            List<string> folds = new List<string>();
            foreach (Body b in Bodies)
            {
                if (_folds.TryGetValue(b.Bone, out Vector3 fold))
                {
                    Transform parent = _bones[b.Parent];
                    Transform bone = _bones[b.Bone];
                    Vector3 up = bone.position - parent.position;
                    Vector3 to = _bones[b.Tip].position - bone.position;
                    float sign = Vector3.Dot(Vector3.ProjectOnPlane(to, up), parent.TransformDirection(fold)) >= 0f ? 1f : -1f;
                    folds.Add(string.Format("{0} {1:F0}", b.Bone, sign * Vector3.Angle(up, to)));
                }
            }
            return string.Join(", ", folds.ToArray());
        }

        /// <summary>
        /// on lets the ragdoll capsule layer collide with Default and off ignores that pair. The
        /// setting is global, so it affects every ragdoll at once.
        /// </summary>
        public static void Layers(bool on)
        {
            Physics.IgnoreLayerCollision(BodyLayer, Default, !on);
        }

        /// <summary>
        /// Applies impulse as an instant velocity change at point to the rigidbody on or above
        /// bone. Kinematic bodies, which are those not yet limp or dropped, are left alone.
        /// </summary>
        public void Push(Transform bone, Vector3 point, Vector3 impulse)
        {
            Rigidbody body = bone != null ? bone.GetComponentInParent<Rigidbody>() : null;
            if (body != null && !body.isKinematic)
            {
                body.AddForceAtPosition(impulse, point, ForceMode.VelocityChange);
            }
        }

        private void AddColliders(Transform soldier)
        {
            foreach (SoldierHitbox box in soldier.GetComponentsInChildren<SoldierHitbox>(true))
            {
                if (box.Layer != SoldierHitbox.Kind.Flesh)
                {
                    continue;
                }
                CapsuleCollider capsule = (CapsuleCollider)box.Collider;
                Vector3 low = box.transform.position;
                // Each Flesh hitbox becomes a capsule running from the hitbox origin to twice its
                // capsule center, which is taken as the capsule's far end.
                Solid(box.transform.parent, low, box.transform.TransformPoint(capsule.center * 2f), capsule.radius);
            }
            foreach (string[] d in Ends)
            {
                Solid(_bones[d[0]], _bones[d[0]].position, _bones[d[1]].position, EndRadius);
            }
            Vector3 direction;
            float distance;
            // Pairs on the same rigidbody are skipped. Pairs from different bodies that penetrate
            // in the build pose go into _overlaps.
            for (int i = 0; i < _colliders.Count; i++)
            {
                for (int j = i + 1; j < _colliders.Count; j++)
                {
                    Collider a = _colliders[i];
                    Collider b = _colliders[j];
                    if (a.transform.GetComponentInParent<Rigidbody>() != b.transform.GetComponentInParent<Rigidbody>()
                        && Physics.ComputePenetration(a, a.transform.position, a.transform.rotation,
                                                      b, b.transform.position, b.transform.rotation, out direction, out distance))
                    {
                        _overlaps.Add(new KeyValuePair<Collider, Collider>(a, b));
                    }
                }
            }
            // Capsules start disabled; SetLimp enables them.
            foreach (Collider collider in _colliders)
            {
                collider.enabled = false;
            }
        }

        /// <summary>
        /// Makes a capsule on BodyLayer under parent, with its local z running from start to end.
        /// Height never falls below the diameter: a 0.05 m span with radius 0.045 gives height 0.09
        /// and center 0.025 along z.
        /// </summary>
        private void Solid(Transform parent, Vector3 start, Vector3 end, float radius)
        {
            GameObject go = new GameObject("Body") { layer = BodyLayer };
            go.transform.SetParent(parent, false);
            go.transform.position = start;
            go.transform.rotation = Quaternion.LookRotation(end - start, parent.up);
            float length = Vector3.Distance(start, end);
            CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
            capsule.direction = 2;
            capsule.radius = radius;
            capsule.height = Mathf.Max(length, radius * 2f);
            capsule.center = Vector3.forward * length * 0.5f;
            capsule.sharedMaterial = Skin;
            _colliders.Add(capsule);
        }
    }
}

/*
 * Builds a humanoid body from a prefab and poses it every frame over a sosig's links, for
 * whichever of the four body parts it is flagged as carrying. Create instantiates and initialises
 * the piece. Pose then pins the root to a carried link, poses the spine, arms and legs, and
 * switches the ragdoll limp or back. Once the ragdoll is limp, FixedUpdate makes it follow the
 * carried links. The _carried flags, indexed by SosigBodyPart, are shared by the posing code, the
 * cuts and the ragdoll, and Carry keeps all three in step. The piece also answers hit queries
 * through NearestBone, Flinch and Push, and mirrors the sosig's material and the dev overlays.
 */
using System;
using System.Collections.Generic;
using FistVR;
using HumanoidSoldier.Dev;
using UnityEngine;
using SosigBodyPart = FistVR.SosigLink.SosigBodyPart;

namespace HumanoidSoldier.Soldier
{
    // A humanoid body posed over a sosig's links, carrying whichever of its four body parts it was given.
    internal class SoldierPiece : MonoBehaviour
    {
        /// <summary>
        /// A fixed box, 2.4 on each side and centred on the root bone, is given to every skinned
        /// mesh so culling does not depend on the animated pose.
        /// </summary>
        private static readonly Bounds BodyBounds = new Bounds(Vector3.zero, Vector3.one * 2.4f);
        /// <summary>
        /// Rate per second for the velocity Lerp factor min(1, dt * 10). At dt 0.02 the factor is
        /// 0.2, so velocity moves a fifth of the way toward each new measurement; at dt 0.1 or more
        /// it jumps straight to it.
        /// </summary>
        private const float VelocitySmoothing = 10f;
        private const float FallenTilt = 60f;   // leaning further than this, the legs stop walking
        /// <summary>
        /// Largest twist, in degrees, that the upper link may keep against the torso, and the lower
        /// link against the upper, when passed to Untwisted.
        /// </summary>
        private const float HipTwist = 35f;
        private const float KneeTwist = 20f;
        /// <summary>
        /// Subtracted from the head distance in NearestBone, so the top spine bone wins a head hit
        /// unless some segment is more than 0.1 closer.
        /// </summary>
        private const float HeadRadius = 0.1f;
        // Knives held blade-down along the forearm.
        private static readonly HashSet<string> Backhanded = new HashSet<string>
        {
            "SosigMelee_BootKnife", "SosigMelee_Kabar", "SosigMelee_Tanto", "SosigmeleeMF2Balisong",
        };

        /// <summary>
        /// Indexed by (int)SosigBodyPart, so part values must stay within 0 to 3.
        /// </summary>
        private readonly bool[] _carried = new bool[4];
        private readonly Dictionary<string, Transform> _bones = new Dictionary<string, Transform>();
        /// <summary>
        /// Slot 0 is the left hand and slot 1 the right; both arrays are refilled in HoldItems.
        /// </summary>
        private readonly SosigWeapon[] _held = new SosigWeapon[2];
        private readonly bool[] _lowered = new bool[2];
        private Sosig _sosig;
        private SoldierRig _rig;
        private SoldierArm[] _arms;
        private SoldierLeg[] _legs;
        private SoldierCuts _cuts;
        /// <summary>
        /// Bone chains ordered root-outward. NearestBone treats each pair of neighbouring bones as
        /// a segment.
        /// </summary>
        private Transform[][] _chains;
        private Vector3 _lastRoot;
        private Vector3 _velocity;
        private Renderer[] _renderers;
        /// <summary>
        /// The shared materials each renderer had after Init, restored whenever the sosig's
        /// material returns to Physical.
        /// </summary>
        private Material[][] _materials;
        private Sosig.MaterialType _shownMaterial;
        /// <summary>
        /// Starts true, so ShowDev changes renderers only once the dev setting first differs.
        /// </summary>
        private bool _bodyShown = true;
        private SoldierHitbox _headHitbox;
        private SoldierRagdoll _ragdoll;
        private SoldierFlinch _flinch;
        private bool _hitboxesShown;
        /// <summary>
        /// Built lazily the first time the hitbox overlay is switched on.
        /// </summary>
        private List<GameObject> _hitboxShapes;
        public bool IsLimp { get { return _ragdoll.Limp; } }
        /// <summary>
        /// True only during the Pose call in which the ragdoll went limp; every Pose resets it
        /// first.
        /// </summary>
        public bool WentLimp { get; private set; }

        /// <summary>
        /// If Init throws, the new object is destroyed before the exception is rethrown, so no
        /// half-built body is left in the scene.
        /// </summary>
        public static SoldierPiece Create(Sosig sosig, SosigBodyPart root, bool[] carried, SoldierArmor armor, int seed)
        {
            GameObject go = Instantiate(SoldierAssets.Prefab);
            go.name = "HumanoidSoldier_" + root;
            SoldierPiece piece = go.AddComponent<SoldierPiece>();
            try { piece.Init(sosig, root, carried, armor, seed); }
            catch
            {
                Destroy(go);
                throw;
            }
            return piece;
        }

        /// <summary>
        /// No range check: part must be one of the four indexed parts.
        /// </summary>
        public bool Carries(SosigBodyPart part) { return _carried[(int)part]; }

        public SosigBodyPart? PartOf(Transform bone) { return _cuts.PartOf(bone); }
        /// <summary>
        /// Unknown names give null rather than an exception.
        /// </summary>
        public Transform Bone(string name) { Transform bone; return _bones.TryGetValue(name, out bone) ? bone : null; }

        /// <summary>
        /// The flags are copied into the piece's own array, so carried may hold at most four
        /// entries. The ragdoll counts a bone only when the cuts map it to a part and that part is
        /// carried.
        /// </summary>
        public void Carry(bool[] carried)
        {
            carried.CopyTo(_carried, 0);
            _cuts.Carry(_carried);
            _ragdoll.Carry(bone => { SosigBodyPart? part = _cuts.PartOf(bone); return part.HasValue && _carried[(int)part.Value]; });
        }

        /// <summary>
        /// Order matters here. The limbs and cuts must exist before _chains is gathered, and the
        /// hitboxes must be added before Trunk reads them. Carry and Pose(0f) run last, so the body
        /// is posed at once; a zero delta skips the velocity update.
        /// </summary>
        private void Init(Sosig sosig, SosigBodyPart root, bool[] carried, SoldierArmor armor, int seed)
        {
            _sosig = sosig;
            _rig = new SoldierRig(transform);
            _arms = new[] { new SoldierArm(transform, false), new SoldierArm(transform, true) };
            _legs = new[] { new SoldierLeg(transform, false), new SoldierLeg(transform, true) };
            _cuts = new SoldierCuts(transform, SoldierGore.Flesh(sosig));
            _chains = new[] { _rig.Core, _arms[0].Chain, _arms[1].Chain, _legs[0].Chain, _legs[1].Chain };

            // Inactive bones are included; if two bones share a name, the one met later overwrites
            // the earlier one.
            foreach (Transform bone in GetComponentsInChildren<Transform>(true)) _bones[bone.name] = bone;
            // Seeds the velocity measurement so the first walk frame does not see a jump from the
            // origin.
            _lastRoot = _sosig.transform.position;
            Transform rootBone = RootBone(root);
            foreach (SkinnedMeshRenderer skin in GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                skin.rootBone = rootBone;
                skin.localBounds = BodyBounds;
            }
            Dictionary<string, GearRules.Region> covered = SoldierLook.Apply(transform, SoldierAssets.Data, armor.Reading, seed);

            // Only active renderers are collected, and only after SoldierLook has applied the
            // look; their shared materials are saved as the originals.
            _renderers = GetComponentsInChildren<Renderer>();
            _materials = new Material[_renderers.Length][];
            for (int i = 0; i < _renderers.Length; i++) _materials[i] = _renderers[i].sharedMaterials;

            // A kinematic body without gravity is moved only by code. The child hitbox colliders
            // become part of it instead of being static colliders.
            Rigidbody body = gameObject.AddComponent<Rigidbody>();
            body.isKinematic = true;
            body.useGravity = false;

            foreach (SoldierLimb limb in new SoldierLimb[] { _arms[0], _arms[1], _legs[0], _legs[1] })
                limb.AddHitboxes(sosig, covered, armor);
            _headHitbox = BodyHitboxes.Add(transform, _bones, sosig, covered, armor);
            _ragdoll = new SoldierRagdoll(transform, _bones);
            // Flesh capsules of the spine and pelvis, handed to both arms.
            CapsuleCollider[] trunk = Trunk("spine_03", "spine_01", "pelvis");
            foreach (SoldierArm arm in _arms) arm.Trunk = trunk;
            _flinch = new SoldierFlinch(_bones);
            Carry(carried);
            Pose(0f);
        }

        /// <summary>
        /// Takes only Flesh hitboxes whose direct parent is the named bone, so hitboxes on deeper
        /// bones such as the arms are skipped. Each name must exist in _bones, and each collider
        /// must be a CapsuleCollider or the cast throws.
        /// </summary>
        private CapsuleCollider[] Trunk(params string[] names)
        {
            List<CapsuleCollider> trunk = new List<CapsuleCollider>();
            foreach (string name in names)
                foreach (SoldierHitbox hitbox in _bones[name].GetComponentsInChildren<SoldierHitbox>(true))
                    if (hitbox.Layer == SoldierHitbox.Kind.Flesh && hitbox.transform.parent == _bones[name])
                        trunk.Add((CapsuleCollider)hitbox.Collider);
            return trunk.ToArray();
        }

        // Where the whole soldier is carried from.
        private Transform RootBone(SosigBodyPart root)
        {
            // Head carries from the last core bone and the lower link from the second bone of the
            // left leg chain; torso, upper link and anything else carry from the pelvis.
            switch (root)
            {
                case SosigBodyPart.Head:
                    return _rig.Core[_rig.Core.Length - 1];
                case SosigBodyPart.LowerLink:
                    return _legs[0].Chain[1];
                default:
                    return _rig.Pelvis;
            }
        }

        public void Pose(float deltaTime)
        {
            WentLimp = false;
            ShowDev();
            if (_headHitbox != null) _headHitbox.Pad(SoldierSettings.HeadPadding.Value);
            Transform head = Carried(SosigBodyPart.Head), torso = Carried(SosigBodyPart.Torso), upper = Carried(SosigBodyPart.UpperLink), lower = Carried(SosigBodyPart.LowerLink);
            // The anchor is the sosig itself when the torso is carried, otherwise the first
            // carried link among upper, head and lower. With nothing carried, Pose stops after the
            // dev and padding updates.
            Transform anchor = torso != null ? _sosig.transform : upper != null ? upper : head != null ? head : lower;
            if (anchor == null) return;
            // The body goes limp when the sosig is incapacitated or dead, or when the torso is no
            // longer carried. For example, a living sosig that loses its torso anchors to the
            // upper link, is pinned once, then goes limp with WentLimp true.
            bool active = Ragdolled() || torso == null;
            // When the cause is gone, the ragdoll is stiffened first so the same frame is pinned
            // normally.
            if (_ragdoll.Limp && !active) _ragdoll.SetLimp(false, _sosig);
            if (!_ragdoll.Limp)
            {
                Pin(anchor, head, torso, upper, lower, deltaTime);
                // Pinning comes before going limp, so the ragdoll starts from the current pose.
                if (active) { _ragdoll.SetLimp(true, _sosig); WentLimp = true; }
            }
            if (_ragdoll.Limp) _ragdoll.Tone(_sosig.BodyState == Sosig.SosigBodyState.Dead, deltaTime);
            _cuts.Follow();
            MirrorMaterial();
        }

        // Positions and directions are world space.
        public void Flinch(Vector3 point, Vector3 direction, float strength, bool head) { _flinch.Kick(point, direction, strength, head); }

        // Shove one of this piece's bones where the bullet hit.
        public void Push(Transform bone, Vector3 point, Vector3 impulse) { _ragdoll.Push(bone, point, impulse); }

        public string Folds() { return _ragdoll.Folds(); }

        // Once limp, the ragdoll follows whichever of the sosig's parts are still carried.
        private void FixedUpdate()
        {
            // Nothing happens until Init has run, or while the body is posed rather than limp.
            if (_ragdoll == null || !_ragdoll.Limp || _sosig == null) return;
            _ragdoll.Follow(_sosig, part => Carried((SosigBodyPart)part) != null, Time.fixedDeltaTime);
        }

        private void Pin(Transform anchor, Transform head, Transform torso, Transform upper, Transform lower, float deltaTime)
        {
            transform.position = anchor.position;
            transform.rotation = anchor.rotation;
            // The hip limit is measured against the torso, and the knee limit against the already
            // limited hip rotation, so the limits build down the leg; with no torso the parent
            // rotation is identity.
            Quaternion hipRotation = Untwisted(upper, torso, torso != null ? torso.rotation : Quaternion.identity, HipTwist);
            Quaternion kneeRotation = Untwisted(lower, upper, hipRotation, KneeTwist);
            // The rig gets a focus point only while the sosig's priority reports a fresh target.
            Vector3? focus = _sosig.Priority != null && _sosig.Priority.HasFreshTarget() ? (Vector3?)_sosig.Priority.GetTargetPoint() : null;
            _rig.Pose(head, torso, upper, hipRotation, focus, deltaTime);
            // The flinch is applied after the rig pose, so it offsets the posed bones.
            _flinch.Apply(deltaTime);
            if (torso != null) PoseArms(torso, deltaTime);
            PoseLegs(torso, upper, lower, hipRotation, kneeRotation, deltaTime);
        }

        private void PoseLegs(Transform torso, Transform upper, Transform lower, Quaternion upperRotation, Quaternion lowerRotation, float deltaTime)
        {
            if (deltaTime > 0f)
            {
                // Horizontal speed relative to the body, per second. Moving 0.05 sideways in 0.02
                // s measures 2.5 units/s.
                Vector3 move = Vector3.ProjectOnPlane(transform.position - _lastRoot, transform.up) / deltaTime;
                _velocity = Vector3.Lerp(_velocity, move, Mathf.Min(1f, deltaTime * VelocitySmoothing));
            }
            _lastRoot = transform.position;
            bool standing = upper != null && lower != null;
            // Walking also needs the torso, a sosig that is not ragdolled, and an upper link
            // tilted under 60 degrees from world up.
            bool walking = standing && torso != null && !Ragdolled() && Vector3.Angle(upper.up, Vector3.up) < FallenTilt;
            foreach (SoldierLeg leg in _legs)
            {
                leg.Rest();
                // Mode order: walk, lie along the lower link when both leg links remain, ride the
                // lower link alone, or release.
                if (walking) leg.Aim(transform, _velocity);
                else if (standing) leg.Lie(lower, lowerRotation);
                else if (lower != null) leg.Carry(lower);
                else leg.Release();
            }
            // Walking legs step against each other; every leg then settles.
            for (int i = 0; i < _legs.Length; i++)
            {
                // Each walking leg is grounded against the other leg (index 1 - i).
                if (walking) _legs[i].Ground(upperRotation, _legs[1 - i], deltaTime);
                _legs[i].Settle(deltaTime);
            }
        }

        private void PoseArms(Transform torso, float deltaTime)
        {
            // Every arm is reset before weapons are assigned, so an arm that HoldItems does not
            // place this frame hangs.
            foreach (SoldierArm arm in _arms) arm.Rest();
            HoldItems(torso);
            foreach (SoldierArm arm in _arms)
            {
                if (!arm.IsPlaced) arm.Hang(deltaTime);
                arm.Settle(deltaTime);
            }
        }

        // Put each held weapon in its hand; a free off-hand supports a raised gun by its foregrip or cups it.
        private void HoldItems(Transform torso)
        {
            // Only _held is cleared; _lowered is read just where _held was set in the same call.
            for (int hand = 0; hand < _held.Length; hand++) _held[hand] = null;
            foreach (SosigHand hand in _sosig.Hands)
            {
                SosigWeapon weapon = Held(hand);
                if (weapon == null) continue;
                // If two hands both report right, the later one overwrites the earlier.
                int index = hand.IsRightHand ? 1 : 0;
                _held[index] = weapon;
                _lowered[index] = hand.Pose == SosigHand.SosigHandPose.AtRest;
                Reach(_arms[index], weapon.O.PoseOverride, weapon, GripFor(weapon), torso);
            }
            for (int hand = 0; hand < _held.Length; hand++)
            {
                SosigWeapon weapon = _held[hand];
                // Support is given only for a gun whose hand is raised and whose other hand is
                // empty.
                if (weapon == null || weapon.Type != SosigWeapon.SosigWeaponType.Gun || _held[1 - hand] != null || _lowered[hand]) continue;
                SosigWeaponPlayerInterface gun = weapon.O as SosigWeaponPlayerInterface;
                // An active foregrip is gripped at its pose override or its own transform;
                // otherwise the off-hand cups the gun at its pose point.
                if (gun != null && gun.Foregrip != null && gun.Foregrip.gameObject.activeInHierarchy)
                    Reach(_arms[1 - hand], gun.Foregrip.PoseOverride != null ? gun.Foregrip.PoseOverride : gun.Foregrip.transform, weapon, SoldierArm.Grip.Fore, torso);
                else Reach(_arms[1 - hand], weapon.O.PoseOverride, weapon, SoldierArm.Grip.Cup, torso);
            }
        }

        // Guns are held by the grip, the listed knives backhanded, everything else in the fist.
        private static SoldierArm.Grip GripFor(SosigWeapon weapon)
        {
            if (weapon.Type == SosigWeapon.SosigWeaponType.Gun) return SoldierArm.Grip.Gun;
            FVRObject source = weapon.O.ObjectWrapper;
            return source != null && Backhanded.Contains(source.ItemID) ? SoldierArm.Grip.Backhand : SoldierArm.Grip.Fist;
        }

        // Reach for the weapon's pose point, or the weapon itself when it has none.
        private static void Reach(SoldierArm arm, Transform pose, SosigWeapon weapon, SoldierArm.Grip grip, Transform torso)
        {
            // With no pose override, the weapon's own transform is the target.
            Transform target = pose != null ? pose : weapon.O.transform;
            arm.Reach(weapon, target.position, target.rotation, weapon.O.transform.rotation, grip, torso);
        }

        private static SosigWeapon Held(SosigHand hand)
        {
            // A hand counts as empty when it holds nothing or when its object reports IsHeld.
            if (!hand.IsHoldingObject || hand.HeldObject == null || hand.HeldObject.O == null || hand.HeldObject.O.IsHeld) return null;
            return hand.HeldObject;
        }

        private bool Ragdolled() { return _sosig.BodyState == Sosig.SosigBodyState.Incapacitated || _sosig.BodyState == Sosig.SosigBodyState.Dead; }

        // The link's rotation with its twist against the parent limited to maxDegrees.
        private static Quaternion Untwisted(Transform link, Transform parent, Quaternion parentRotation, float maxDegrees)
        {
            // No link gives identity. A missing parent, or the LooseJoints dev setting, leaves the
            // link's rotation unlimited.
            if (link == null) return Quaternion.identity;
            if (parent == null || Dev.DevSettings.LooseJoints.Value) return link.rotation;
            return SoldierRig.Untwist(link.rotation, parentRotation, maxDegrees);
        }

        private Transform Carried(SosigBodyPart part)
        {
            // An uncarried part or an empty link slot gives null.
            SosigLink link = _sosig.Links[(int)part];
            return _carried[(int)part] && link != null ? link.transform : null;
        }

        /// <summary>
        /// Each segment whose first bone belongs to the part is measured by projecting the point
        /// onto it and clamping t to 0..1. Example: a=(0,0,0), next=(0,0.4,0), point=(0.1,0.5,0)
        /// gives 0.2/0.16, so t=1.25 clamps to 1, distance about 0.141. The 0.0001 floor avoids
        /// dividing by zero for coincident bones. With no match, the root transform is returned.
        /// </summary>
        public Transform NearestBone(Vector3 point, SosigBodyPart part)
        {
            Transform top = _rig.Core[_rig.Core.Length - 1];
            Transform bestBone = null;
            float bestDistance = float.MaxValue;
            if (part == SosigBodyPart.Head)
            {
                bestBone = top;
                bestDistance = Vector3.Distance(point, top.position) - HeadRadius;
            }
            foreach (Transform[] chain in _chains)
                for (int i = 0; i + 1 < chain.Length; i++)
                {
                    if (_cuts.PartOf(chain[i]) != part) continue;
                    Vector3 a = chain[i].position, along = chain[i + 1].position - a;
                    float t = Mathf.Clamp01(Vector3.Dot(point - a, along) / Mathf.Max(along.sqrMagnitude, 0.0001f));
                    float distance = Vector3.Distance(point, a + along * t);
                    if (distance < bestDistance) { bestDistance = distance; bestBone = chain[i]; }
                }
            return bestBone != null ? bestBone : transform;
        }

        private void ShowDev()
        {
            bool show = DevSettings.ShowBody.Value;
            // Renderers and cuts are touched only when the setting changes, not every frame.
            if (show != _bodyShown)
            {
                _bodyShown = show;
                foreach (Renderer r in _renderers) r.enabled = show;
                _cuts.Show(show);
            }
            bool showHitboxes = DevSettings.ShowBodyHitboxes.Value;
            if (showHitboxes != _hitboxesShown)
            {
                _hitboxesShown = showHitboxes;
                if (_hitboxShapes == null) _hitboxShapes = Overlays.BodyHitboxes(transform);
                Overlays.Show(_hitboxShapes, showHitboxes);
            }
        }

        // Show the sosig's own material over the body whenever it is not the default one.
        private void MirrorMaterial()
        {
            // The swap runs only when the sosig's material type changes. Any non-Physical type
            // fills every slot of each renderer with the sosig's material. Physical, or a sosig
            // with no present renderer, restores the saved originals.
            Sosig.MaterialType wanted = _sosig.CurMat;
            if (wanted == _shownMaterial) return;
            _shownMaterial = wanted;
            Material look = wanted != Sosig.MaterialType.Physical ? SosigMaterial() : null;
            for (int i = 0; i < _renderers.Length; i++)
                _renderers[i].sharedMaterials = look != null ? SoldierBody.Fill(look, _materials[i].Length) : _materials[i];
            _cuts.Wear(look);
        }

        // The material of the sosig's first present renderer.
        private Material SosigMaterial()
        {
            // Null entries are skipped; the first present renderer's shared material is used.
            foreach (Renderer r in _sosig.Renderers) if (r != null) return r.sharedMaterial;
            return null;
        }
    }
}

/*
 * Replaces a sosig's look with a humanoid body built from SoldierPiece objects, one for each
 * connected group of the sosig's links, and undoes its changes to the sosig when it is destroyed.
 * Attach creates the body on its own GameObject. Init registers it in a static map keyed by sosig,
 * lowers the prone pose, moves the hand points, hides the link and wearable colliders from
 * SoldierRays, and runs a first LateUpdate. Each LateUpdate regroups the links by their intact
 * joints, then creates, re-carries or drops pieces, moves hit decals onto the right piece, sets
 * joint projection and poses the pieces. Static entry points such as React and ShudderDirection
 * find the body through that map. Hits then drive flinches, pushes on limp pieces, and timed
 * staggers that loosen every joint.
 */
using System.Collections.Generic;
using FistVR;
using HumanoidSoldier.Dev;
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    /// <summary>
    /// The humanoid's body, carried on a sosig. When a piece's neighbour joint
    /// is severed, or its link destroyed, the piece breaks off and is carried
    /// on its own. The split is recomputed every frame.
    /// </summary>
    class SoldierBody : MonoBehaviour
    {
        const float ProjectionDistance = 0.03f;

        Sosig _sosig;
        SoldierArmor _armor;
        /// <summary>
        /// Taken from the sosig's instance ID and handed to every piece that SoldierPiece.Create
        /// makes.
        /// </summary>
        int _seed;

        /// <summary>
        /// The prone pose is lowered to this height and leaned forward by
        /// this angle while the body is attached.
        /// </summary>
        const float LowCrouchHeight = 0.7f;
        const float LowCrouchLean = 15f;

        /// <summary>The prone pose as it was before Crouch changed it.</summary>
        Vector3 _pronePosition;
        Vector3 _proneEulers;

        /// <summary>
        /// Pieces are keyed by the index of the part that roots their group, the same keys Split
        /// builds in _groups.
        /// </summary>
        readonly Dictionary<int, SoldierPiece> _pieces = new Dictionary<int, SoldierPiece>();

        /// <summary>
        /// Which parts each group root holds. Refilled in Split every frame,
        /// and a field rather than a local so its capacity survives the call.
        /// </summary>
        readonly Dictionary<int, bool[]> _groups = new Dictionary<int, bool[]>();

        /// <summary>Where each hand point sat before Carry moved it.</summary>
        readonly Dictionary<Transform, Vector3> _carryPoints = new Dictionary<Transform, Vector3>();

        /// <summary>When the last reacted hit landed.</summary>
        float _hitTime = float.MinValue;

        /// <summary>
        /// The sosig's renderers hidden by the body, and its colliders hidden
        /// from SoldierRays.
        /// </summary>
        readonly List<Renderer> _hiddenRenderers = new List<Renderer>();
        readonly List<Collider> _hidden = new List<Collider>();

        /// <summary>The original materials of each renderer shown see-through.</summary>
        readonly Dictionary<Renderer, Material[]> _ghostedRenderers = new Dictionary<Renderer, Material[]>();

        /// <summary>Which part each part is joined to, or -1 for the root.</summary>
        static readonly int[] JoinedTo = { 1, -1, 1, 2 };

        /// <summary>Every body alive, keyed by its sosig.</summary>
        static readonly Dictionary<Sosig, SoldierBody> Bodies = new Dictionary<Sosig, SoldierBody>();

        /// <summary>Where the hands' rest and hip-fire points are moved to, mirrored per side.</summary>
        static readonly Vector3 RestCarry = new Vector3(0.21f, -0.05f, 0.24f);
        static readonly Vector3 HipCarry = new Vector3(0.24f, 0f, 0.12f);

        /// <summary>How long a hit still pushes a piece that goes limp.</summary>
        const float FreshHit = 0.3f;

        /// <summary>The last hit: where, which way, how hard, and the bone it struck.</summary>
        Vector3 _hitPoint;
        Vector3 _hitDirection;
        float _hitStrength;
        Transform _hitBone;

        /// <summary>Time left before a stagger's loosened joints are reset.</summary>
        float _staggerLeft;

        Material _ghost;
        /// <summary>
        /// Null until the first LateUpdate, so the first ShowDev always applies the ShowSosig
        /// setting and hides the sosig's renderers when that setting is off.
        /// </summary>
        bool? _ghosting;
        bool _hitboxesShown;
        /// <summary>
        /// Built on the first hitbox toggle, and after that only shown or hidden.
        /// </summary>
        List<GameObject> _hitboxShapes;

        /// <summary>Tint of the see-through sosig.</summary>
        static readonly Color GhostColor = new Color(1f, 0.45f, 0.2f, 0.25f);

        /// <summary>
        /// Does nothing until SoldierAssets has loaded.
        /// </summary>
        public static void Attach(Sosig sosig)
        {
            if (!SoldierAssets.Loaded) return;
            new GameObject("HumanoidSoldier").AddComponent<SoldierBody>().Init(sosig);
        }

        public static bool HasSoldier(Sosig sosig)
        {
            return sosig != null && Bodies.ContainsKey(sosig);
        }

        /// <summary>
        /// Returns null when the sosig has no body or no piece carries the torso; otherwise returns
        /// what that piece's Folds returns.
        /// </summary>
        public static string Folds(Sosig sosig)
        {
            SoldierBody body;
            var torso = sosig != null && Bodies.TryGetValue(sosig, out body)
                ? body.Carrier(SosigLink.SosigBodyPart.Torso)
                : null;
            return torso != null ? torso.Folds() : null;
        }

        /// <summary>
        /// True while a body is attached and the dev option to show the sosig is off, which is when
        /// ShowDev keeps the sosig's renderers hidden.
        /// </summary>
        public static bool HidesWearables(Sosig sosig)
        {
            return HasSoldier(sosig) && !DevSettings.ShowSosig.Value;
        }

        public static void HoldDecals(Sosig sosig)
        {
            SoldierBody body;
            if (sosig != null && Bodies.TryGetValue(sosig, out body))
                body.Hold(sosig.m_spawnedHitDecals);
        }

        /// <summary>
        /// Iterates a copy because DestroyImmediate runs OnDestroy at once, and OnDestroy removes
        /// the body from Bodies.
        /// </summary>
        public static void DestroyAll()
        {
            foreach (var body in new List<SoldierBody>(Bodies.Values))
                DestroyImmediate(body.gameObject);
        }

        /// <summary>
        /// Repeats one material count times; for example, a ghost material for a renderer with
        /// three slots gives three references to that same material.
        /// </summary>
        public static Material[] Fill(Material material, int count)
        {
            var materials = new Material[count];
            for (int i = 0; i < count; i++) materials[i] = material;
            return materials;
        }

        /// <summary>
        /// Registration in Bodies comes first so the static lookups find this body. Crouch and
        /// Carry save the originals that OnDestroy restores. The closing LateUpdate builds the
        /// pieces at once instead of waiting for the next frame.
        /// </summary>
        void Init(Sosig sosig)
        {
            _sosig = sosig;
            Bodies[sosig] = this;
            _armor = new SoldierArmor(sosig);
            _seed = sosig.GetInstanceID();
            SoldierGore.Apply(sosig);
            Crouch(true);
            Carry(true);

            // Kept so that OnDestroy can show these colliders to SoldierRays again.
            _hidden.AddRange(SosigColliders.Links(sosig));
            _hidden.AddRange(SosigColliders.Wearables(sosig));
            foreach (var collider in _hidden) SoldierRays.Hide(collider);
            LateUpdate();
        }

        /// <summary>
        /// Late, so it poses the pieces after the sosig has moved this frame.
        /// </summary>
        void LateUpdate()
        {
            // A destroyed sosig takes its body with it, and OnDestroy then skips the restore steps
            // that need the sosig.
            if (_sosig == null) { Destroy(gameObject); return; }

            ShowDev();
            // Split runs before posing so the pieces match this frame's joints. A piece that went
            // limp is pushed only while the last hit is younger than FreshHit; a hit at t=10.0
            // still pushes at t=10.2 but not at t=10.3.
            Split();
            Brace();
            foreach (var piece in _pieces.Values)
            {
                piece.Pose(Time.deltaTime);
                if (piece.WentLimp && Fresh())
                    piece.Push(_hitBone, _hitPoint, _hitDirection * _hitStrength * SoldierSettings.KnockPush.Value);
            }
            Unstagger(Time.deltaTime);
        }

        /// <summary>
        /// Delivered per link when it is hit.
        /// </summary>
        public static void React(SosigLink link, Damage d,
                                 Transform bone, bool armored)
        {
            SoldierBody body;
            // Hits on links of sosigs without a body are ignored.
            if (link == null || link.S == null || !Bodies.TryGetValue(link.S, out body)) return;
            body.Take(link, d, bone, armored);
        }

        public static Vector3 ShudderDirection(Sosig sosig)
        {
            SoldierBody body;
            if (sosig != null && Bodies.TryGetValue(sosig, out body) && body.Fresh())
                return body._hitDirection;
            // Falls back to a random unit direction when there is no body, or when its last hit is
            // FreshHit or more seconds old.
            return Random.onUnitSphere;
        }

        bool Fresh() { return Time.time - _hitTime < FreshHit; }
        void Take(SosigLink link, Damage d, Transform bone, bool armored)
        {
            var piece = Carrier(link.BodyPart);
            // Uses the line from the damage source to the hit point when the strike direction is
            // near zero. If that is also zero, it normalizes to zero and the 0.5 squared-length
            // check below rejects it.
            var direction = d.strikeDir.sqrMagnitude > 0.0001f
                ? d.strikeDir.normalized
                : (d.point - d.Source_Point).normalized;
            var strength = HitReactions.Strength(d.Dam_TotalKinetic,
                SoldierSettings.ReactionEnergy.Value);
            // A rejected hit records nothing, so the previous hit fields and their freshness stay
            // as they were.
            if (piece == null || direction.sqrMagnitude < 0.5f || strength <= 0f) return;

            _hitPoint = d.point;
            _hitDirection = direction;
            _hitStrength = strength;
            // A bone given by the caller wins; otherwise the piece picks the bone nearest the hit
            // point.
            _hitBone = bone != null ? bone : piece.NearestBone(d.point, link.BodyPart);
            _hitTime = Time.time;

            // A limp piece takes the hit only as a push, with no flinch or stagger.
            if (piece.IsLimp)
            {
                piece.Push(_hitBone, d.point, direction * strength * SoldierSettings.KnockPush.Value);
                return;
            }

            var reaction = HitReactions.Classify(strength, SoldierSettings.StaggerAt.Value);
            // A None ends here with no flinch.
            if (reaction == HitReactions.Reaction.None) return;

            piece.Flinch(d.point, direction,
                HitReactions.Flinch(strength, armored, SoldierSettings.ArmorFlinch.Value),
                link.BodyPart == SosigLink.SosigBodyPart.Head);

            // Only a sosig in control and not recovering staggers.
            if (reaction != HitReactions.Reaction.Stagger) return;
            if (_sosig.BodyState != Sosig.SosigBodyState.InControl ||
                _sosig.m_recoveringFromBallisticState) return;
            // A stagger scales the hit by StaggerPush rather than KnockPush.
            Stagger(link, d.point,
                direction * strength * SoldierSettings.StaggerPush.Value);
        }

        void Stagger(SosigLink link, Vector3 point, Vector3 impulse)
        {
            // The impulse is applied at the hit point, so an off-centre hit also turns the link.
            link.R.AddForceAtPosition(impulse, point, ForceMode.Impulse);

            var looseness = SoldierSettings.StaggerLoosen.Value;
            foreach (var other in _sosig.Links)
            {
                if (other == null || other.J == null) continue;
                // Every joint gets symmetric limits of the StaggerLoosen angle; for example, 40
                // gives a twist range of -40 to 40 and both swing limits 40.
                other.J.lowTwistLimit = new SoftJointLimit { limit = -looseness };
                other.J.highTwistLimit = new SoftJointLimit { limit = looseness };
                other.J.swing1Limit = new SoftJointLimit { limit = looseness };
                other.J.swing2Limit = new SoftJointLimit { limit = looseness };
            }
            // Starts the countdown that Unstagger uses to call the sosig's joint update.
            _staggerLeft = SoldierSettings.StaggerTime.Value;
        }

        void Unstagger(float deltaTime)
        {
            // Runs once per stagger: after the timer crosses zero, later calls return here.
            if (_staggerLeft <= 0f) return;
            _staggerLeft -= deltaTime;
            if (_staggerLeft > 0f) return;
            // If the sosig is out of control or recovering when the timer runs out, UpdateJoints
            // is not called here and the timer stays spent.
            if (_sosig.BodyState != Sosig.SosigBodyState.InControl ||
                _sosig.m_recoveringFromBallisticState) return;
            _sosig.UpdateJoints(1f);
        }

        /// <summary>
        /// Splits, merges, and keeps up with pieces that fell off of their own,
        /// leaving each connected group to its own piece.
        /// </summary>
        void Split()
        {
            // Each alive part walks JoinedTo while its joint holds, ending at the topmost part it
            // is still connected to. With every joint intact, parts 0, 2 and 3 all reach 1, giving
            // one group {0,1,2,3}. If part 2's joint is severed, part 3 stops at 2, giving a group
            // {0,1} rooted at 1 and a group {2,3} rooted at 2.
            _groups.Clear();
            for (int part = 0; part < JoinedTo.Length; part++)
            {
                if (!Alive(part)) continue;
                var root = part;
                while (Joined(root)) root = JoinedTo[root];
                bool[] group;
                if (!_groups.TryGetValue(root, out group))
                {
                    group = new bool[JoinedTo.Length];
                    _groups[root] = group;
                }
                group[part] = true;
            }

            // A piece whose root no longer roots a group is dropped, a piece whose group changed
            // is told to carry the new set, and each new root gets a new piece.
            var changed = false;
            var dropped = new List<SoldierPiece>();

            foreach (var root in new List<int>(_pieces.Keys))
            {
                bool[] group;
                if (!_groups.TryGetValue(root, out group))
                {
                    dropped.Add(_pieces[root]);
                    _pieces.Remove(root);
                    changed = true;
                }
                else if (!Same(group, root))
                {
                    _pieces[root].Carry(group);
                    changed = true;
                }
            }

            foreach (var root in _groups)
            {
                if (_pieces.ContainsKey(root.Key)) continue;
                // The root index is cast to the body part that the new piece is created for.
                _pieces[root.Key] = SoldierPiece.Create(_sosig, (SosigLink.SosigBodyPart)root.Key,
                    root.Value, _armor, _seed);
                changed = true;
            }

            // Rehome runs while dropped pieces still exist, because it finds each decal's piece
            // through the decal's parents. Decals must be moved off dropped pieces before those
            // pieces are destroyed.
            if (changed) Rehome(_sosig.m_spawnedHitDecals, dropped);
            foreach (var piece in dropped) Destroy(piece.gameObject);
        }

        /// <summary>
        /// Projects each joined part onto the part it is joined to, unless
        /// either is held or the dev option loosens the joints.
        /// </summary>
        void Brace()
        {
            // Touches only parts with an intact joint to a live anchor; Unbrace clears projection
            // on every link.
            for (int part = 0; part < JoinedTo.Length; part++)
            {
                if (!Joined(part)) continue;
                var link = _sosig.Links[part];
                var anchor = _sosig.Links[JoinedTo[part]];
                // Projection is off while either end is held, so the held link is not snapped back
                // onto its anchor.
                var held = (link.O != null && link.O.IsHeld) ||
                           (anchor.O != null && anchor.O.IsHeld);
                link.J.projectionDistance = ProjectionDistance;
                link.J.enableProjection = !held && !DevSettings.LooseJoints.Value;
            }
        }

        void ShowDev()
        {
            var showSosig = DevSettings.ShowSosig.Value;
            // ShowSosig restores first, so switching between ghosted and hidden never builds on
            // the other state's changes.
            if (_ghosting != showSosig)
            {
                _ghosting = showSosig;
                ShowSosig();
                if (showSosig) GhostSosig();
                else HideSosig();
            }

            var showHitboxes = DevSettings.ShowSosigHitboxes.Value;
            if (showHitboxes != _hitboxesShown)
            {
                _hitboxesShown = showHitboxes;
                if (_hitboxShapes == null) _hitboxShapes = Overlays.SosigHitboxes(_sosig);
                Overlays.Show(_hitboxShapes, showHitboxes);
            }
        }

        /// <summary>
        /// Carry(true) moves each point once and remembers where it was; Carry(false) puts every
        /// remembered point back and forgets them.
        /// </summary>
        void Carry(bool outward)
        {
            if (!outward)
            {
                foreach (var point in _carryPoints)
                    if (point.Key != null) point.Key.localPosition = point.Value;
                _carryPoints.Clear();
                return;
            }

            foreach (var hand in _sosig.Hands)
            {
                Move(hand.Point_AtRest, RestCarry);
                Move(hand.Point_HipFire, HipCarry);
            }
        }

        void Move(Transform point, Vector3 carry)
        {
            // A point already moved is skipped, so its saved position stays the real original.
            if (point == null || _carryPoints.ContainsKey(point)) return;
            _carryPoints[point] = point.localPosition;
            // The side comes from the sign of the original x; a rest point at x = -0.15 moves to
            // (-0.21, -0.05, 0.24). Mathf.Sign treats 0 as positive.
            point.localPosition = new Vector3(Mathf.Sign(point.localPosition.x) * carry.x, carry.y, carry.z);
        }

        /// <summary>
        /// Crouch(false) restores the values saved by the last Crouch(true), so it must follow one.
        /// </summary>
        void Crouch(bool low)
        {
            var prone = _sosig.Pose_Prone;
            if (low)
            {
                _pronePosition = prone.localPosition;
                _proneEulers = _sosig.m_poseLocalEulers_Prone;
                // Only the height and the x angle change; for example, eulers of (0, 30, 0) become
                // (15, 30, 0).
                prone.localPosition = new Vector3(_pronePosition.x, LowCrouchHeight, _pronePosition.z);
                _sosig.m_poseLocalEulers_Prone = new Vector3(LowCrouchLean, _proneEulers.y, _proneEulers.z);
            }
            else
            {
                prone.localPosition = _pronePosition;
                _sosig.m_poseLocalEulers_Prone = _proneEulers;
            }
            // Both branches copy the stored angles onto the transform so the pose matches them.
            prone.localEulerAngles = _sosig.m_poseLocalEulers_Prone;
        }

        void Unbrace()
        {
            for (int part = 0; part < JoinedTo.Length; part++)
            {
                var link = _sosig.Links[part];
                if (link != null && link.J != null) link.J.enableProjection = false;
            }
        }

        /// <summary>
        /// True when the piece at root carries exactly the parts flagged in the group.
        /// </summary>
        bool Same(bool[] carried, int root)
        {
            for (int part = 0; part < carried.Length; part++)
                if (carried[part] != _pieces[root].Carries((SosigLink.SosigBodyPart)part)) return false;
            return true;
        }

        bool Alive(int part)
        {
            return _sosig.Links[part] != null && !_sosig.m_linksDestroyed[part];
        }

        bool Joined(int part)
        {
            // The root part, whose entry is -1, is never joined. Any other part is joined only if
            // it and its anchor are both alive, its joint is not severed, and the joint component
            // exists.
            var anchor = JoinedTo[part];
            return anchor >= 0 && Alive(part) && Alive(anchor) &&
                   !_sosig.m_jointsSevered[part] && _sosig.Links[part].J != null;
        }

        void Hold(List<Transform> decals)
        {
            foreach (var decal in decals)
            {
                // A decal with no parent, a parent that is not a link, or a link that no piece
                // carries stays where it is. SetParent keeps the decal's world position.
                if (decal == null || decal.parent == null) continue;
                var link = decal.parent.GetComponent<SosigLink>();
                var piece = link != null ? Carrier(link.BodyPart) : null;
                if (piece != null)
                    decal.SetParent(piece.NearestBone(decal.position, link.BodyPart), true);
            }
        }

        void Rehome(List<Transform> decals, List<SoldierPiece> dropped)
        {
            foreach (var decal in decals)
            {
                // A decal's piece and part come from its parents; a decal not under a piece bone
                // is skipped.
                var piece = decal != null ? decal.GetComponentInParent<SoldierPiece>() : null;
                var part = piece != null ? piece.PartOf(decal.parent) : null;
                if (!part.HasValue) continue;
                // A decal whose piece still carries its part and is not being dropped is left
                // alone.
                if (piece.Carries(part.Value) && !dropped.Contains(piece)) continue;

                var carrier = Carrier(part.Value);
                // The new carrier's bone with the same name takes the decal at its current local
                // offset; if there is no such bone, the decal is destroyed.
                var bone = carrier != null ? carrier.Bone(decal.parent.name) : null;
                if (bone != null) decal.SetParent(bone, false);
                else Destroy(decal.gameObject);
            }
        }

        /// <summary>
        /// Returns the first piece carrying the part, or null when none does.
        /// </summary>
        SoldierPiece Carrier(SosigLink.SosigBodyPart part)
        {
            foreach (var piece in _pieces.Values)
                if (piece.Carries(part)) return piece;
            return null;
        }

        void OnDestroy()
        {
            // Pieces and collider hiding are undone even when the sosig is gone; the renderers,
            // gore, joints, pose and hand points are restored only while it exists.
            Bodies.Remove(_sosig);
            foreach (var piece in _pieces.Values)
                if (piece != null) Destroy(piece.gameObject);
            foreach (var collider in _hidden) SoldierRays.Show(collider);

            if (_sosig != null)
            {
                ShowSosig();
                SoldierGore.Restore(_sosig);
                Unbrace();
                Crouch(false);
                Carry(false);
            }
            if (_ghost != null) Destroy(_ghost);
            if (_hitboxShapes != null) Overlays.Clear(_hitboxShapes);
        }

        void HideSosig()
        {
            foreach (var renderer in SosigRenderers())
            {
                renderer.enabled = false;
                _hiddenRenderers.Add(renderer);
            }
        }

        void GhostSosig()
        {
            // The ghost material is made once and reused on later toggles; OnDestroy destroys it.
            if (_ghost == null) _ghost = Overlays.SeeThrough(GhostColor);
            foreach (var renderer in SosigRenderers())
            {
                // Original materials are saved per renderer so ShowSosig can put them back.
                _ghostedRenderers[renderer] = renderer.sharedMaterials;
                renderer.sharedMaterials = Fill(_ghost, renderer.sharedMaterials.Length);
            }
        }

        void ShowSosig()
        {
            foreach (var renderer in _hiddenRenderers)
                if (renderer != null) renderer.enabled = true;
            _hiddenRenderers.Clear();

            foreach (var ghosted in _ghostedRenderers)
                if (ghosted.Key != null) ghosted.Key.sharedMaterials = ghosted.Value;
            _ghostedRenderers.Clear();
        }

        List<Renderer> SosigRenderers()
        {
            // Collects the sosig's renderers plus every renderer under each link's wearables.
            // Disabled renderers and overlay shapes named Overlays.ShapeName are filtered out, so
            // hitbox overlays are never ghosted or hidden, and ShowSosig re-enables only what
            // HideSosig disabled.
            var renderers = new List<Renderer>(_sosig.Renderers);
            foreach (var link in _sosig.Links)
            {
                if (link == null) continue;
                foreach (var wearable in link.m_wearables)
                    renderers.AddRange(wearable.GetComponentsInChildren<Renderer>());
            }
            return renderers.FindAll(renderer =>
                renderer != null && renderer.enabled && renderer.name != Overlays.ShapeName);
        }
    }
}

using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    /**
     * The soldier's spine and neck. The pelvis pins to the upper link when
     * there is one and to the torso when there is not.
     */
    internal class SoldierRig
    {
        private const float ChestFollow = 12f;
        private const float HeadFollow = 8f;
        private const float LookYaw = 70f;
        private const float LookPitch = 45f;

        // With both links present the chest leans with the pelvis's measured
        // acceleration and the head turns toward the gaze.
        private const float LeanPerAcceleration = 0.02f;
        private const float MaxLean = 0.2f;
        private const float AccelerationSmoothing = 6f;

        // How high above a link's own origin the rest pose keeps that link.
        private const float HeadHeight = 1.5f;
        private const float TorsoHeight = 1.1f;
        private const float UpperHeight = 0.7f;

        public const float LowerHeight = 0.3f;

        // The height of each link: head, torso, upper, then lower.
        public static readonly float[] LinkHeights =
        {
            HeadHeight, TorsoHeight, UpperHeight, LowerHeight
        };

        public readonly Transform Pelvis;
        public readonly Transform[] Core;
        private readonly Transform[] _spine;
        private readonly Transform[] _neck;
        private readonly Transform[] _posed;

        // The rest pose. Each pose starts from it, or it would compound on
        // last frame's result.
        private readonly Vector3[] _restPositions;
        private readonly Quaternion[] _restRotations;

        // The rest transforms relative to the root, with the link's height
        // taken out of the position.
        private readonly Vector3 _pelvisPosition;
        private readonly Quaternion _pelvisRotation;
        private readonly Vector3 _chestPosition;
        private readonly Quaternion _chestRotation;
        private readonly Vector3 _headPosition;
        private readonly Quaternion _headRotation;

        // The pelvis in the chest's frame, for when the upper link is missing
        // and the pelvis follows the torso instead.
        private readonly Vector3 _pelvisInChestPosition;
        private readonly Quaternion _pelvisInChestRotation;

        private Quaternion _shownChest;
        private Quaternion _shownHead;
        private Vector3 _lastPelvis;
        private Vector3 _pelvisVelocity;
        private Vector3 _acceleration;
        private int _freeFrame = -2;

        public SoldierRig(Transform soldier)
        {
            Pelvis = Find(soldier, "pelvis");
            _spine = new[]
            {
                Find(soldier, "spine_01"),
                Find(soldier, "spine_02"),
                Find(soldier, "spine_03")
            };
            _neck = new[] { Find(soldier, "neck_01"), Find(soldier, "head") };

            _posed = new[] { _spine[0], _spine[1], _spine[2], _neck[0], _neck[1] };
            Core = new[] { Pelvis, _spine[0], _spine[1], _spine[2], _neck[0], _neck[1] };

            _restPositions = new Vector3[_posed.Length];
            _restRotations = new Quaternion[_posed.Length];
            for (var i = 0; i < _posed.Length; i++)
            {
                _restPositions[i] = _posed[i].localPosition;
                _restRotations[i] = _posed[i].localRotation;
            }

            var inverse = Quaternion.Inverse(soldier.rotation);
            var chest = _spine[2];
            // Each rest offset has its link's height taken out, so a link's origin plus the height
            // lands the bone where it sat at rest.
            _pelvisPosition = inverse * (Pelvis.position - soldier.position) - Vector3.up * UpperHeight;
            _pelvisRotation = inverse * Pelvis.rotation;
            _chestPosition = inverse * (chest.position - soldier.position) - Vector3.up * TorsoHeight;
            _chestRotation = inverse * chest.rotation;
            _headPosition = inverse * (_neck[1].position - soldier.position) - Vector3.up * HeadHeight;
            _headRotation = inverse * _neck[1].rotation;
            // Stored in the chest's own frame, so it can follow the torso whatever way it turns.
            _pelvisInChestPosition = Quaternion.Inverse(chest.rotation) * (Pelvis.position - chest.position);
            _pelvisInChestRotation = Quaternion.Inverse(chest.rotation) * Pelvis.rotation;
        }

        /**
         * Poses the core, the pelvis pinned to the upper link when there is
         * one or to the torso when there is not. With both links the spine
         * and neck bend freely; otherwise they bridge to the links present.
         */
        public void Pose(Transform head, Transform torso, Transform upper, Quaternion upperRotation, Vector3? look, float deltaTime)
        {
            // Every pose starts from the rest pose; Bend and Bridge rotate the bones relative to
            // what they hold, so without this reset each frame would stack on the last.
            for (var i = 0; i < _posed.Length; i++)
            {
                _posed[i].localPosition = _restPositions[i];
                _posed[i].localRotation = _restRotations[i];
            }

            if (upper != null)
            {
                // The pelvis offset is given in the upper link's frame, so the settings offset
                // turns with the upper rotation passed in, not with the transform's own rotation.
                Pelvis.position = upper.position + upperRotation * (_pelvisPosition + SoldierSettings.PelvisPosition.Value);
                Pelvis.rotation = upperRotation * _pelvisRotation * Quaternion.Euler(SoldierSettings.PelvisRotation.Value);
            }
            else if (torso != null)
            {
                // Without an upper link the pelvis hangs off where the chest would sit, using the
                // pelvis-in-chest offset captured at rest.
                var target = ChestTarget(torso);
                Pelvis.rotation = target * _pelvisInChestRotation;
                Pelvis.position = torso.TransformPoint(_chestPosition) + target * _pelvisInChestPosition;
            }

            // Free runs only when both links exist and returns early, so the Bridge paths below
            // never run in the same frame.
            if (upper != null && torso != null)
            {
                Free(head, torso, look, deltaTime);
                return;
            }

            if (torso != null)
            {
                // The spine bridges from the pelvis to the chest spot on the torso, so the pelvis
                // must already be placed above.
                Bridge(_spine, torso.TransformPoint(_chestPosition), ChestTarget(torso));
            }

            if (head != null)
            {
                var position = head.TransformPoint(_headPosition);
                var target = head.rotation * _headRotation * Quaternion.Euler(SoldierSettings.HeadRotation.Value);
                if (torso != null)
                {
                    Bridge(_neck, position, target);
                }
                else
                {
                    // With no torso there is nothing to bridge from, so the head bone is set
                    // directly and the neck is left at rest.
                    _neck[1].position = position;
                    _neck[1].rotation = target;
                }
            }
        }

        /**
         * Bends the spine and neck while the pelvis rides the upper link: the
         * pelvis's measured acceleration leans the chest, and the head turns
         * toward the gaze.
         */
        private void Free(Transform head, Transform torso, Vector3? look, float deltaTime)
        {
            // Only the acceleration across the torso's up axis leans it.
            var up = torso.up;
            // A gap of more than one frame since the last free pose means the rig came back from
            // another mode, so the motion history clears rather than measuring across the gap. The
            // initial -2 makes the first call count as such a gap.
            var gap = Time.frameCount - _freeFrame > 1;
            if (gap)
            {
                _lastPelvis = Pelvis.position;
                _acceleration = Vector3.zero;
                _pelvisVelocity = Vector3.zero;
            }

            // A zero step would divide by zero; the velocity and acceleration then keep last
            // frame's values.
            if (deltaTime > 0f)
            {
                var velocity = (Pelvis.position - _lastPelvis) / deltaTime;
                // Acceleration is the change in velocity over the step; for example 1 m/s gained
                // in 0.02 s gives 50 m/s², which leans by 50 × 0.02 = 1 before the clamp to 0.2.
                var acceleration = Vector3.ProjectOnPlane((velocity - _pelvisVelocity) / deltaTime, up);
                // The blend weight is capped at 1, so a long frame (deltaTime of 1/6 s or more)
                // snaps straight to the new value instead of overshooting.
                _acceleration = Vector3.Lerp(_acceleration, acceleration, Mathf.Min(1f, deltaTime * AccelerationSmoothing));
                _pelvisVelocity = velocity;
            }

            _lastPelvis = Pelvis.position;

            // The lean tips the up axis by at most 0.2 of its length, roughly 11 degrees.
            var lean = Quaternion.FromToRotation(up, up + Vector3.ClampMagnitude(_acceleration * LeanPerAcceleration, MaxLean));

            var forward = torso.forward;
            // Without a look point the gaze is the torso's forward, giving zero yaw and pitch.
            var gaze = look.HasValue ? look.Value - _neck[1].position : forward;

            // Yaw and pitch of the gaze in the torso's frame, each clamped on
            // its own.
            var frame = Quaternion.LookRotation(forward, up);
            var local = Quaternion.Inverse(frame) * gaze;
            var yaw = Mathf.Clamp(Mathf.Atan2(local.x, local.z) * Mathf.Rad2Deg, -LookYaw, LookYaw);
            // Pitch is measured against the horizontal distance, so it stays within ±90 degrees
            // before the ±45 clamp.
            var pitch = Mathf.Clamp(Mathf.Atan2(local.y, new Vector2(local.x, local.z).magnitude) * Mathf.Rad2Deg, -LookPitch, LookPitch);
            // Pitch is negated because a positive rotation about x tips forward down in Unity.
            var gazeRotation = frame * Quaternion.Euler(-pitch, yaw, 0f);

            var chestTarget = lean * ChestTarget(torso);
            var headTarget = gazeRotation * _headRotation * Quaternion.Euler(SoldierSettings.HeadRotation.Value);
            // After a gap the shown rotations snap to target rather than easing across it.
            if (gap)
            {
                _shownChest = chestTarget;
                _shownHead = headTarget;
            }

            _freeFrame = Time.frameCount;
            // 1 - exp(-rate × dt) makes the easing independent of frame rate; at 60 fps the chest
            // closes about 18% of the gap per frame.
            _shownChest = Quaternion.Slerp(_shownChest, chestTarget, 1f - Mathf.Exp(-ChestFollow * deltaTime));
            _shownHead = Quaternion.Slerp(_shownHead, headTarget, 1f - Mathf.Exp(-HeadFollow * deltaTime));

            Bend(_spine, _shownChest);
            if (head != null)
            {
                Bend(_neck, _shownHead);
            }
        }

        /**
         * Limits the twist of link about the parent's up axis to maxDegrees,
         * leaving the rest of its rotation as it is.
         */
        public static Quaternion Untwist(Quaternion link, Quaternion parent, float maxDegrees)
        {
            var local = Quaternion.Inverse(parent) * link;
            // The twist is the quaternion's vector part projected on the up axis with w kept
            // (swing-twist split).
            var onAxis = Vector3.Project(new Vector3(local.x, local.y, local.z), Vector3.up);
            var twist = new Quaternion(onAxis.x, onAxis.y, onAxis.z, local.w);
            var magnitude = Mathf.Sqrt(twist.y * twist.y + twist.w * twist.w);
            // Near zero the twist angle is undefined, which happens for a rotation of about 180
            // degrees of pure swing, so the link is returned as is.
            if (magnitude < 0.0001f)
            {
                return link;
            }

            // Twice the half-angle gives the twist angle, and DeltaAngle wraps it into -180 to 180
            // so the clamp acts on the short way round.
            var signed = Mathf.DeltaAngle(0f, 2f * Mathf.Atan2(twist.y / magnitude, twist.w / magnitude) * Mathf.Rad2Deg);
            var kept = Mathf.Clamp(signed, -maxDegrees, maxDegrees);
            // The correction is applied on the right, in the link's own frame, to remove only the
            // excess twist.
            return link * Quaternion.AngleAxis(kept - signed, Vector3.up);
        }

        private Quaternion ChestTarget(Transform torso)
        {
            return torso.rotation * _chestRotation * Quaternion.Euler(SoldierSettings.ChestRotation.Value);
        }

        /**
         * Bends the chain toward the rotation, swings its root so the tip
         * points at the position, then pins the tip there.
         */
        private static void Bridge(Transform[] chain, Vector3 position, Quaternion rotation)
        {
            Bend(chain, rotation);
            var root = chain[0];
            var tip = chain[chain.Length - 1];
            // After bending, the root turns so the chain's tip direction points from the root to
            // the target position; the tip is then pinned, which may stretch or shorten the last
            // segment.
            root.rotation = Quaternion.FromToRotation(tip.position - root.position, position - root.position) * root.rotation;
            tip.position = position;
            tip.rotation = rotation;
        }

        /** Splits the rotation up the chain and drives the tip to the target. */
        private static void Bend(Transform[] chain, Quaternion target)
        {
            var tip = chain[chain.Length - 1];
            for (var i = 0; i < chain.Length; i++)
            {
                // The remainder is measured from the tip each step, so later bones absorb whatever
                // the earlier ones did not.
                var remainder = target * Quaternion.Inverse(tip.rotation);
                // Bone i takes 1/(n - i) of what remains, so with three bones each takes about a
                // third and the last closes the rest exactly.
                chain[i].rotation = Quaternion.Slerp(Quaternion.identity, remainder, 1f / (chain.Length - i)) * chain[i].rotation;
            }
        }

        /** Finds a bone by name anywhere under parent, inactive ones included. */
        public static Transform Find(Transform parent, string name)
        {
            // Returns the first match in the order GetComponentsInChildren yields, which includes
            // parent itself.
            foreach (var transform in parent.GetComponentsInChildren<Transform>(true))
            {
                if (transform.name == name)
                {
                    return transform;
                }
            }

            // A missing bone throws at construction, so a rig never exists with a null bone.
            throw new MissingReferenceException("Soldier bone " + name + " not found");
        }
    }
}

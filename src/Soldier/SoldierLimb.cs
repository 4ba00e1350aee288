using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    // One arm or leg of a living soldier: upper bone, lower bone, end, with the
    // joint between the bones folded so the end can be put in place. Extra
    // bones past the end are posed along with it.
    internal abstract class SoldierLimb
    {
        // Share of the full length the limb may reach, so it never locks quite
        // straight.
        private const float MaxReach = 0.999f;

        // How long a limb takes to slide from where it was put down to where it
        // hangs, when control lets go of it.
        private const float BlendTime = 0.2f;

        // Placement values: -1 is resting and not placed, 0 and up are set by
        // the limb's own kind, -3 means nothing has been shown yet.
        private const int Resting = -1;
        /// <summary>
        /// -2 is unused by these values.
        /// </summary>
        private const int Unshown = -3;

        private readonly float _upperLength;
        private readonly float _lowerLength;
        private readonly Transform[] _posed;
        private readonly Quaternion[] _restRotations;
        private readonly Vector3 _restLowerPosition;
        private readonly Vector3 _bendNormal;
        private readonly Pendulum _upperSwing;
        private readonly Pendulum _lowerSwing;

        public readonly bool IsRight;
        protected readonly Transform Upper;
        protected readonly Transform Lower;
        protected readonly Transform End;
        protected readonly float Length;
        public readonly Transform[] Chain;
        protected readonly Transform[] Extra;

        // What the last frame showed, and where a running blend started from.
        private readonly Quaternion[] _shown;
        private readonly Quaternion[] _blendFrom;

        private Object _item;
        private Object _shownItem;
        private int _mode = Resting;
        private int _shownMode = Unshown;
        private float _blend = 1f;

        protected abstract float SwayStiffness { get; }

        protected abstract float UpperRadius { get; }

        protected abstract float LowerRadius { get; }

        protected abstract SosigLink.SosigBodyPart UpperPart { get; }

        protected abstract SosigLink.SosigBodyPart LowerPart { get; }

        // Whether a bone that no gear covers takes the shell armor of its body
        // part.
        protected abstract bool WearsLinkArmor { get; }

        public bool IsPlaced
        {
            // Resting and Unshown are negative, so only a mode set by Place counts as placed.
            get { return _mode >= 0; }
        }

        protected SoldierLimb(bool isRight, Transform upper, Transform lower, Transform end, Transform[] extra)
        {
            IsRight = isRight;
            Upper = upper;
            Lower = lower;
            End = end;
            Extra = extra;
            Chain = new[] { upper, lower, end };
            // Bone lengths come from the bind pose and stay fixed; the bones must not stretch
            // later.
            _upperLength = Vector3.Distance(upper.position, lower.position);
            _lowerLength = Vector3.Distance(lower.position, end.position);
            Length = _upperLength + _lowerLength;

            // The side the joint bends towards at rest, kept in the upper bone's
            // frame so Solve can keep it bending that way.
            Vector3 knee = Vector3.Cross(lower.position - upper.position, end.position - lower.position);
            // Stored relative to the upper bone, so it turns with that bone as Solve rotates it.
            _bendNormal = Quaternion.Inverse(upper.rotation) * knee.normalized;

            _upperSwing = new Pendulum();
            _lowerSwing = new Pendulum();
            _posed = new Transform[3 + extra.Length];
            _posed[0] = upper;
            _posed[1] = lower;
            _posed[2] = end;
            extra.CopyTo(_posed, 3);
            _restRotations = new Quaternion[_posed.Length];
            for (int i = 0; i < _posed.Length; i++)
            {
                _restRotations[i] = _posed[i].localRotation;
            }
            // The first frame's blend starts from the rest pose rather than from zeroed rotations.
            _shown = (Quaternion[])_restRotations.Clone();
            _restLowerPosition = lower.localPosition;
            _blendFrom = new Quaternion[_posed.Length];
        }

        public void AddHitboxes(
            Sosig sosig,
            Dictionary<string, GearRules.Region> covered,
            SoldierArmor armor)
        {
            AddHitbox(sosig, covered, armor, Upper, Lower.position, UpperRadius, UpperPart);
            AddHitbox(sosig, covered, armor, Lower, End.position, LowerRadius, LowerPart);
        }

        private void AddHitbox(
            Sosig sosig,
            Dictionary<string, GearRules.Region> covered,
            SoldierArmor armor,
            Transform bone,
            Vector3 tip,
            float radius,
            SosigLink.SosigBodyPart part)
        {
            SoldierArmor.Worn worn = default(SoldierArmor.Worn);
            GearRules.Region region;
            if (covered.TryGetValue(bone.name, out region))
            {
                worn = armor.Covering(region);
            }
            else if (WearsLinkArmor)
            {
                worn = armor.Shell(part);
            }

            SoldierHitbox.Wrap(bone, bone.position, tip, radius, sosig, part, worn, true);
        }

        // Puts every bone back in its rest rotation, the lower bone back on the
        // upper one, and marks the limb as not placed.
        public virtual void Rest()
        {
            for (int i = 0; i < _posed.Length; i++)
            {
                _posed[i].localRotation = _restRotations[i];
            }
            Lower.localPosition = _restLowerPosition;
            _item = null;
            _mode = Resting;
        }

        // Lets both bones swing the way their pendulums hang them.
        public void Hang(float deltaTime)
        {
            Upper.rotation = _upperSwing.Swing(Upper, Lower.position, deltaTime, SwayStiffness);
            Lower.rotation = _lowerSwing.Swing(Lower, End.position, deltaTime, SwayStiffness);
        }

        // Blends the limb from what was shown before towards its new pose
        // whenever what places it changes, then records what this frame shows.
        public void Settle(float deltaTime)
        {
            if (IsPlaced)
            {
                // Clearing the swing keeps a limb that is let go from carrying old momentum.
                _upperSwing.Reset();
                _lowerSwing.Reset();
            }

            // A change of placement blends from what was on screen last frame;
            // the very first one jumps straight there.
            if (_item != _shownItem || _mode != _shownMode)
            {
                _shown.CopyTo(_blendFrom, 0);
                // The first change jumps straight there, since nothing has been on screen to blend
                // from.
                _blend = _shownMode == Unshown ? 1f : 0f;
                _shownItem = _item;
                _shownMode = _mode;
            }

            if (_blend < 1f)
            {
                _blend = Mathf.Min(1f, _blend + (deltaTime / BlendTime));
                float t = Mathf.SmoothStep(0f, 1f, _blend);
                for (int i = 0; i < _posed.Length; i++)
                {
                    // The current pose, just set by this frame's control, is the blend target; the
                    // rotation stored last frame is the source.
                    _posed[i].localRotation = Quaternion.Slerp(_blendFrom[i], _posed[i].localRotation, t);
                }
            }

            for (int i = 0; i < _posed.Length; i++)
            {
                // Recorded after blending, so a further change mid-blend starts from what was
                // actually shown.
                _shown[i] = _posed[i].localRotation;
            }
        }

        // Records what placed the limb and how; a placed limb doesn't swing.
        protected void Place(Object item, int mode)
        {
            _item = item;
            _mode = mode;
        }

        // Where the joint between the bones goes for the end to reach the
        // target, bent towards the hint. Also hands back the direction to the
        // target and the reach, clamped to what the bones can span.
        protected Vector3 Middle(Vector3 target, Vector3 hint, out Vector3 direction, out float reach)
        {
            Vector3 root = Upper.position;
            direction = (target - root).normalized;
            // The reach is kept above the difference of the bone lengths, plus 0.01, and under
            // 99.9% of the full length, so the triangle below always exists.
            reach = Mathf.Clamp(Vector3.Distance(root, target), Mathf.Abs(_upperLength - _lowerLength) + 0.01f, Length * MaxReach);
            // Law of cosines: the joint's distance along the line of reach. With bones 0.4 and 0.4
            // and a reach of 0.6, along is 0.3 and side is sqrt(0.16-0.09), about 0.26.
            float along = (_upperLength * _upperLength - _lowerLength * _lowerLength + reach * reach) / (2f * reach);
            // Clamped at zero against rounding when the limb is near straight.
            float side = Mathf.Sqrt(Mathf.Max(0f, _upperLength * _upperLength - along * along));
            return root + direction * along + Vector3.ProjectOnPlane(hint, direction).normalized * side;
        }

        // Folds the limb so its end reaches the target, with the joint bent
        // towards the hint.
        protected void Solve(Vector3 target, Vector3 hint)
        {
            Vector3 direction;
            float reach;
            Vector3 bent = Middle(target, hint, out direction, out reach);

            // The hint flattened across the line of reach.
            hint = Vector3.ProjectOnPlane(hint, direction).normalized;

            Vector3 shoulder = Upper.position;
            // Swings the upper bone so the joint lands on the bent point, keeping it pointed there
            // before the twist below.
            Upper.rotation = Quaternion.FromToRotation(Lower.position - shoulder, bent - shoulder) * Upper.rotation;

            // Turns the upper bone about itself so the side it bends towards at
            // rest faces the way the hint asks, unless either is too short to
            // tell.
            Vector3 axis = bent - shoulder;
            Vector3 arrived = Vector3.ProjectOnPlane(Upper.rotation * _bendNormal, axis);
            Vector3 wanted = Vector3.ProjectOnPlane(Vector3.Cross(hint, direction), axis);
            // Below 0.1 in length the projected sides are too short to give a steady direction.
            if (arrived.sqrMagnitude > 0.01f && wanted.sqrMagnitude > 0.01f)
            {
                Upper.rotation = Quaternion.FromToRotation(arrived, wanted) * Upper.rotation;
            }

            // The lower bone points the end at the clamped reach along the line, which is not the
            // target itself when the target is out of range.
            Lower.rotation = Quaternion.FromToRotation(End.position - Lower.position, shoulder + direction * reach - Lower.position) * Lower.rotation;
        }
    }
}

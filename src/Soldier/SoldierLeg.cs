using FistVR;
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    // The legs of a living soldier: stepping from one planted spot to the next
    // while standing, laid out while lying, and hanging from the knee while
    // carried.
    internal class SoldierLeg : SoldierLimb
    {
        private const float RayRise = 0.5f;
        private const float RayDrop = 1.5f;

        private const int Standing = 0;
        private const int Lying = 1;
        private const int Carried = 2;

        // How far a step turns before it counts as needed.
        private const float StepTurn = 35f;

        // How slow a maximum-speed stride is, relative to a standing one.
        private const float MinStepShare = 0.6f;

        private const float RunSpeed = 4f;
        private const float MaxLead = 0.35f;
        private const float OverlapUrge = 2f;
        private const float SnapDistance = 1.5f;
        private const float LieDrop = 0.3f;
        private const float CarryDrop = 0.3f;

        private static readonly Vector3 KneeHint = new Vector3(0.15f, 0f, 1f);
        private readonly Vector3 _restFoot;
        private readonly Quaternion _restFootRotation;
        private readonly Vector3 _restKnee;
        private readonly Quaternion _restCalfRotation;

        // Where a standing foot ought to stand, and on what slope.
        private Vector3 _home;
        private Vector3 _homeNormal;
        private Quaternion _homeRotation;
        private float _urge;
        private float _stepTime;

        // Where the foot is actually planted - it only lets go to make a step.
        private bool _planted;
        private Vector3 _plant;
        private Vector3 _plantNormal;
        private Quaternion _plantRotation;
        private bool _stepping;
        private float _step;
        private Vector3 _from;
        private Quaternion _fromRotation;

        protected override float SwayStiffness
        {
            get { return 0f; }
        }

        protected override float UpperRadius
        {
            get { return 0.08f; }
        }

        protected override float LowerRadius
        {
            get { return 0.06f; }
        }

        protected override SosigLink.SosigBodyPart UpperPart
        {
            get { return SosigLink.SosigBodyPart.UpperLink; }
        }

        protected override SosigLink.SosigBodyPart LowerPart
        {
            get { return SosigLink.SosigBodyPart.LowerLink; }
        }

        protected override bool WearsLinkArmor
        {
            get { return true; }
        }

        public SoldierLeg(Transform soldier, bool isRight)
            : base(
                isRight,
                SoldierRig.Find(soldier, "thigh" + Side(isRight)),
                SoldierRig.Find(soldier, "calf" + Side(isRight)),
                SoldierRig.Find(soldier, "foot" + Side(isRight)),
                new[] { SoldierRig.Find(soldier, "ball" + Side(isRight)) })
        {
            // The rest pose is read in the soldier's own frame, so it holds however the soldier
            // was turned when built.
            _restFoot = soldier.InverseTransformPoint(End.position);
            _restFootRotation = Quaternion.Inverse(soldier.rotation) * End.rotation;
            _restKnee = soldier.InverseTransformPoint(Lower.position);
            _restCalfRotation = Quaternion.Inverse(soldier.rotation) * Lower.rotation;
        }

        private static string Side(bool isRight)
        {
            return isRight ? "_r" : "_l";
        }

        // Works out where this foot would like to come to rest, from how fast the
        // soldier is going, and how badly it needs to step there.
        public void Aim(Transform root, Vector3 velocity)
        {
            // A runner takes quicker steps.
            _stepTime = SoldierSettings.StepTime.Value * Mathf.Lerp(1f, MinStepShare, velocity.magnitude / RunSpeed);

            // The foot reaches ahead by the distance covered in a step, capped at MaxLead; at 2
            // m/s with a 0.4 s step and a lead share of 1 that is 0.8 m, cut to 0.35 m.
            Vector3 lead = Vector3.ClampMagnitude(velocity * (_stepTime * SoldierSettings.StepLead.Value), MaxLead);
            // The rest height is dropped here, so the home spot sits on the root's ground plane
            // before the probe finds the floor.
            Vector3 spot = root.TransformPoint(new Vector3(_restFoot.x, 0f, _restFoot.z)) + lead;
            _home = Probe(root, spot, out _homeNormal);
            // Tilts the rest foot rotation from the root's up onto the floor normal, so the sole
            // lies along the slope.
            _homeRotation = Quaternion.FromToRotation(root.up, _homeNormal) * root.rotation * _restFootRotation;

            // The foot holds where it was put down; only when it has no spot yet,
            // or has fallen too far behind, does it jump straight home.
            if (!_planted || Vector3.Distance(_plant, _home) > SnapDistance)
            {
                _planted = true;
                _stepping = false;
                _plant = _home;
                _plantNormal = _homeNormal;
                _plantRotation = _homeRotation;
            }

            // Urge reaches 1 when the foot has strayed a full step distance or turned StepTurn
            // degrees, whichever comes first; a foot already stepping has none.
            _urge = _stepping
                ? 0f
                : Mathf.Max(
                    Vector3.Distance(_plant, _home) / SoldierSettings.StepDistance.Value,
                    Quaternion.Angle(_plantRotation, _homeRotation) / StepTurn);
        }

        // Lifts the foot and sets it down at home once it has strayed far
        // enough. A foot only starts a step while the other one stands and wants
        // it no more, unless it has strayed twice as far.
        public void Ground(Quaternion upperRotation, SoldierLeg other, float deltaTime)
        {
            // Stepping while the other foot is in the air, or while this one wants it less, needs
            // twice the urge; at equal urge either foot may go.
            if (!_stepping && _urge >= (other._stepping || _urge < other._urge ? OverlapUrge : 1f))
            {
                _stepping = true;
                _step = 0f;
                _from = _plant;
                _fromRotation = _plantRotation;
            }

            float lift = 0f;
            if (_stepping)
            {
                // Progress is clamped at 1, so a long frame finishes the step rather than
                // overshooting home.
                _step = Mathf.Min(1f, _step + (deltaTime / _stepTime));
                float t = Mathf.SmoothStep(0f, 1f, _step);
                _plant = Vector3.Lerp(_from, _home, t);
                _plantNormal = _homeNormal;
                _plantRotation = Quaternion.Slerp(_fromRotation, _homeRotation, t);
                // The sine is zero at both ends, so the foot leaves and lands on the ground and is
                // highest halfway through.
                lift = Mathf.Sin(_step * Mathf.PI) * SoldierSettings.StepHeight.Value;
                _stepping = _step < 1f;
            }

            // The ankle stands off along the floor normal by its rest height, so on a slope it
            // rises square to the surface.
            Vector3 ankle = _plant + _plantNormal * (_restFoot.y + SoldierSettings.FootHeight.Value + lift);
            Vector3 knee = KneeHint;
            if (!IsRight)
            {
                // The knee hint is mirrored for the left leg so both knees splay outwards.
                knee.x = -knee.x;
            }

            Solve(ankle, upperRotation * knee);
            // Set after Solve, since turning the bones above moves the foot's rotation with them.
            End.rotation = _plantRotation;
            Place(null, Standing);
        }

        // Lying down: the foot is laid out from the given body, a little below
        // where it rests, with the knee bent forwards.
        public void Lie(Transform lower, Quaternion lowerRotation)
        {
            Vector3 ankle = lower.position + lowerRotation * new Vector3(_restFoot.x, _restFoot.y - LieDrop, _restFoot.z);
            Vector3 knee = KneeHint;
            if (!IsRight)
            {
                knee.x = -knee.x;
            }

            Solve(ankle, lowerRotation * knee);
            End.rotation = lowerRotation * _restFootRotation;
            Release();
            Place(null, Lying);
        }

        // While carried, the knee hangs a little below where it rests and the
        // shin keeps its rest rotation against the given body.
        public void Carry(Transform lower)
        {
            // Only the knee is placed; the thigh is not solved here.
            Lower.position = lower.TransformPoint(_restKnee - Vector3.up * CarryDrop);
            Lower.rotation = lower.rotation * _restCalfRotation;
            Release();
            Place(null, Carried);
        }

        // Forgets where the foot was planted, so standing again starts from a
        // fresh spot.
        public void Release()
        {
            _planted = false;
            _stepping = false;
        }

        private static Vector3 Probe(Transform root, Vector3 spot, out Vector3 normal)
        {
            RaycastHit hit;
            // The ray starts RayRise above the spot and runs RayDrop below it, so a foot finds
            // ground up to 0.5 above or 1.5 below.
            if (Floor.Cast(spot + root.up * RayRise, -root.up, RayRise + RayDrop, out hit))
            {
                normal = hit.normal;
                return hit.point;
            }

            // With no floor hit, the spot is used as is, level with the root.
            normal = root.up;
            return spot;
        }
    }
}

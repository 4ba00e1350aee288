using FistVR;
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    // One reaching arm: `Reach` solves the elbow toward a grip pose, and the fingers curl around the
    // item in a pose chosen per grip (`Shape`).
    internal class SoldierArm : SoldierLimb
    {
        public enum Grip { Gun, Fist, Fore, Cup, Backhand }

        // How a grip is dressed: `Tilt` aims the hand (Euler angles, degrees, right arm; mirrored for
        // the left), `Drop` moves the target in fist heights, `Shift` offsets it in the item's frame,
        // and the finger shapes are each finger's curl per joint, in order thumb, index, the other three.
        private struct Shape
        {
            public readonly Vector3 Tilt, Drop, Shift, Thumb, Index, Fingers;

            public Shape(Vector3 tilt, Vector3 drop, Vector3 shift, Vector3 thumb, Vector3 index, Vector3 fingers)
            {
                Tilt = tilt;
                Drop = drop;
                Shift = shift;
                Thumb = thumb;
                Index = index;
                Fingers = fingers;
            }
        }

        /// <summary>
        /// Curl angles per joint in degrees, first joint to tip; each is scaled by `FingerCurl` at
        /// reach time.
        /// </summary>
        private static readonly Vector3 GunIndex = new Vector3(25f, 30f, 15f), Wrap = new Vector3(75f, 85f, 55f), LightWrap = new Vector3(55f, 65f, 40f), ThumbWrap = new Vector3(20f, 30f, 20f);

        // One per `Grip`, in its order.
        private static readonly Shape[] Shapes =
        {
            new Shape(new Vector3(62.7f, 10.4f, 7.7f), new Vector3(0.0f, -0.7f, -1.2f), new Vector3(0.03f, 0.065f, -0.06f), ThumbWrap, GunIndex, Wrap),
            new Shape(new Vector3(90.0f, 0.0f, 0.0f), new Vector3(0.0f, 0.0f, -0.5f), Vector3.zero, ThumbWrap, Wrap, Wrap),
            new Shape(new Vector3(-5.6f, -68.6f, -79.2f), new Vector3(0.0f, -0.7f, -1.2f), new Vector3(0.01f, 0.005f, 0.09f), ThumbWrap, LightWrap, LightWrap),
            new Shape(new Vector3(62.7f, 10.4f, -32.3f), new Vector3(0.0f, -0.7f, -1.2f), new Vector3(0.03f, 0.045f, -0.06f), ThumbWrap, LightWrap, LightWrap),
            new Shape(new Vector3(90.0f, 0.0f, 180.0f), new Vector3(0.0f, 0.0f, -0.5f), Vector3.zero, ThumbWrap, Wrap, Wrap)
        };

        private static readonly string[] FingerNames = { "thumb", "index", "middle", "ring", "pinky" };
        /// <summary>
        /// Every finger has exactly three bones, so `Extra` holds fifteen: thumb at 0-2, index at
        /// 3-5, the other three fingers after.
        /// </summary>
        private const int FingerJoints = 3;
        /// <summary>
        /// Margin in metres kept between the arm and each trunk capsule, for both the wrist and the
        /// elbow path.
        /// </summary>
        private const float TrunkClearance = 0.05f;

        // Where the elbow points when nothing better has been measured: down and back.
        private static readonly Vector3 ElbowHint = new Vector3(0.6f, -1f, -0.4f);

        // Where the elbow points for the support grips (`Fore`, `Cup`).
        private static readonly Vector3 SupportHint = new Vector3(0.3f, -1f, 0.2f);

        // The clavicle turns a quarter of the way toward the wrist.
        private const float ShrugShare = 0.25f;

        // The capsules the arm keeps clear of.
        public CapsuleCollider[] Trunk { get; set; }

        protected override float SwayStiffness => SoldierSettings.ArmSway.Value;

        private readonly Transform _clavicle;
        private readonly Quaternion _clavicleRest;

        // The hand's grip point and frame, in the hand's own frame.
        private const float FistSpans = 1.5f;  // fist height, in index-to-pinky knuckle spans

        private readonly Vector3 _gripPosition;
        private readonly Quaternion _gripRotation;
        private readonly float _fistHeight;

        // One bend axis per finger joint, in the joint's own frame.
        private readonly Vector3[] _curlAxes;

        public SoldierArm(Transform soldier, bool isRight)
            : base(isRight, SoldierRig.Find(soldier, "upperarm" + Sided(isRight)),
                   SoldierRig.Find(soldier, "lowerarm" + Sided(isRight)),
                   SoldierRig.Find(soldier, "hand" + Sided(isRight)),
                   FingerBones(soldier, Sided(isRight)))
        {
            var sided = Sided(isRight);
            _clavicle = SoldierRig.Find(soldier, "clavicle" + sided);
            _clavicleRest = _clavicle.localRotation;

            var index = SoldierRig.Find(soldier, "index_01" + sided).position;
            var middle = SoldierRig.Find(soldier, "middle_01" + sided).position;
            var pinky = SoldierRig.Find(soldier, "pinky_01" + sided).position;
            // Despite the name this is the full wrist-to-middle-knuckle offset halved, so the grip
            // point sits midway along the palm.
            var halfway = (middle - End.position) * 0.5f;
            var spanIndex = index - pinky;

            // The grip frame looks from the wrist toward the middle knuckle, up along the
            // pinky-to-index span.
            var rotation = Quaternion.Inverse(End.rotation);
            // Stored in the hand's frame so the grip point follows the hand whatever the bind
            // pose.
            _gripPosition = rotation * halfway;
            _gripRotation = rotation * Quaternion.LookRotation(middle - End.position, spanIndex);
            // Example: a knuckle span of 0.06 gives a fist height of 0.09, so a `Drop` of -1.2
            // moves the target about 0.108 down that axis.
            _fistHeight = Vector3.Distance(index, pinky) * FistSpans;

            // The fingers bend about the knuckle span, turned to match the middle finger's bend.
            var back = (index - pinky).normalized;
            // The span's sign depends on side and rig; flip it so positive curl closes the fingers
            // rather than bending them backward.
            if (Vector3.Dot(Bend(soldier, "middle", sided), back) < 0f)
            {
                back = -back;
            }

            // The thumb bends about its own plane where its joints give one.
            var thumb = Bend(soldier, "thumb", sided);
            // Nearly collinear thumb joints give a near-zero cross product, whose normal would be
            // noise; the knuckle span is used then.
            var thumbBack = thumb.sqrMagnitude > 1e-8f ? thumb.normalized : back;

            _curlAxes = new Vector3[Extra.Length];
            for (int n = 0; n < Extra.Length; n++)
            {
                // The first three entries are thumb joints, matching the order built by
                // `FingerBones`.
                _curlAxes[n] = Quaternion.Inverse(Extra[n].rotation) * (n < FingerJoints ? thumbBack : back);
            }
        }

        // The normal of a finger's bend plane, from its three joints.
        private static Vector3 Bend(Transform soldier, string finger, string sided)
        {
            var first = SoldierRig.Find(soldier, finger + "_01" + sided).position;
            var second = SoldierRig.Find(soldier, finger + "_02" + sided).position;
            var third = SoldierRig.Find(soldier, finger + "_03" + sided).position;
            // Zero when the three joints lie on a line; callers must check the magnitude before
            // normalizing.
            return Vector3.Cross(second - first, third - second);
        }

        protected override float UpperRadius => 0.055f;
        protected override float LowerRadius => 0.045f;
        protected override SosigLink.SosigBodyPart UpperPart => SosigLink.SosigBodyPart.Torso;
        protected override SosigLink.SosigBodyPart LowerPart => SosigLink.SosigBodyPart.Torso;

        protected override bool WearsLinkArmor => false;

        private static string Sided(bool isRight) => isRight ? "_r" : "_l";

        private static Transform[] FingerBones(Transform soldier, string sided)
        {
            var bones = new Transform[FingerNames.Length * FingerJoints];
            for (int f = 0; f < FingerNames.Length; f++)
            {
                for (int j = 0; j < FingerJoints; j++)
                {
                    // Bone names run `_01` to `_03`; this order must match `_curlAxes` and `Curl`.
                    bones[f * FingerJoints + j] = SoldierRig.Find(soldier, FingerNames[f] + "_0" + (j + 1) + sided);
                }
            }
            return bones;
        }

        // Poses the arm so the hand holds the item at `position` and `rotation` with the given grip,
        // then curls the fingers (`SoldierSettings.FingerCurl`) and places the held object.
        public void Reach(UnityEngine.Object holding, Vector3 position, Quaternion rotation, Quaternion item,
                          Grip grip, Transform torso)
        {
            // Relies on `Grip` and `Shapes` sharing one order; reordering either misdresses every
            // grip.
            var shape = Shapes[(int)grip];
            var shift = shape.Shift + SoldierSettings.GripPosition[(int)grip].Value;
            var tilt = shape.Tilt;
            var twist = SoldierSettings.GripRotation[(int)grip].Value;
            var forward = grip == Grip.Fore || grip == Grip.Cup;
            var hint = forward ? SupportHint : ElbowHint;

            // Shapes are authored for the right arm; x offsets and the hint's x flip sides, and
            // Euler y and z flip sign.
            if (!IsRight)
            {
                shift.x = -shift.x;
                tilt = Mirror(tilt);
                twist = Mirror(twist);
                hint.x = -hint.x;
            }

            // Drop and shift the target first, then apply the grip's tilt and twist.
            position = position + rotation * shape.Drop * _fistHeight + item * shift;
            rotation = rotation * Quaternion.Euler(tilt) * Quaternion.Euler(twist);

            // The wrist sits where the hand's grip point lands on the target.
            var path = rotation * Quaternion.Inverse(_gripRotation);
            // Places the wrist so the grip point, not the wrist bone, lands on the target.
            var wrist = position - path * _gripPosition;

            // A support grip gives up when the wrist is beyond the arm's reach or behind the trunk.
            if (forward)
            {
                // Returning here leaves the arm in its previous pose; the caller decides what to
                // do with a refused support grip.
                if (Vector3.Distance(Upper.position, wrist) > Length * SoldierSettings.SupportReach.Value)
                {
                    return;
                }
                var shield = Trunk != null && Trunk.Length > 0 ? Trunk[0].transform : torso;
                // The first trunk capsule stands in for the body's centre when present; a wrist
                // behind it would need the arm through the torso.
                if (Vector3.Dot(wrist - shield.position, torso.forward) < 0f)
                {
                    return;
                }
            }

            // The wrist is pushed clear before the clavicle and elbow are solved, so both aim at
            // the corrected point.
            wrist = Clear(wrist);

            // The clavicle takes a share of the turn toward the wrist.
            _clavicle.rotation = Quaternion.Slerp(Quaternion.identity,
                Quaternion.FromToRotation(Upper.position - _clavicle.position, wrist - _clavicle.position), ShrugShare)
                * _clavicle.rotation;
            Solve(wrist, ClearElbow(wrist, torso.rotation * hint));
            // Set after `Solve` so the hand keeps the grip frame whatever the solve left on it.
            End.rotation = path;
            // Curl multiplies onto the current finger rotations, so `Rest` is expected to reset
            // them between reaches.
            Curl(shape);
            Place(holding, (int)grip);
        }

        // The rest pose, with the shoulder back too.
        public override void Rest()
        {
            base.Rest();
            _clavicle.localRotation = _clavicleRest;
        }

        // Pushes a point out of any trunk capsule it lies inside.
        private Vector3 Clear(Vector3 point)
        {
            if (Trunk != null)
            {
                foreach (var trunk in Trunk)
                {
                    if (trunk != null && Capsules.Inside(trunk, point, TrunkClearance, out var outside))
                    {
                        // Each capsule sees the point after earlier pushes, so overlapping
                        // capsules can push it back into an earlier one.
                        point = outside;
                    }
                }
            }
            return point;
        }

        // True when either half of the arm would pass through a trunk.
        private bool Crosses(Vector3 from, Vector3 to)
        {
            if (Trunk != null)
            {
                foreach (var trunk in Trunk)
                {
                    if (trunk != null && Capsules.Crosses(trunk, from, to, TrunkClearance))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        // Turns the elbow hint about the shoulder-to-wrist line, alternating sides in growing steps,
        // until neither half of the arm crosses the trunk; falls back to the hint itself.
        private Vector3 ClearElbow(Vector3 wrist, Vector3 hint)
        {
            var reach = wrist - Upper.position;
            for (int step = 0; step <= SwingTries; step++)
            {
                foreach (float sign in new[] { 1f, -1f })
                {
                    // Tries 0, +20, -20, +40, -40, up to ±160 degrees, seventeen candidates in
                    // all.
                    var turned = Quaternion.AngleAxis(sign * step * SwingStep, reach) * hint;
                    var elbow = Middle(wrist, turned, out var from, out var length);
                    // Both the shoulder-to-elbow and elbow-to-wrist segments must be clear for a
                    // candidate to win.
                    if (!Crosses(Upper.position, elbow) && !Crosses(elbow, wrist))
                    {
                        return turned;
                    }
                    if (step == 0)
                    {
                        break;  // at step zero both signs turn the same
                    }
                }
            }
            return hint;
        }

        /// <summary>
        /// With eight tries the turn stops short of a full half circle each way.
        /// </summary>
        private const float SwingStep = 20f;
        private const int SwingTries = 8;

        // Curls each finger joint by its shape's angle, scaled by `FingerCurl`.
        private void Curl(Shape shape)
        {
            var scale = SoldierSettings.FingerCurl.Value;
            for (int n = 0; n < Extra.Length; n++)
            {
                var angles = n / FingerJoints == 0 ? shape.Thumb : n / FingerJoints == 1 ? shape.Index : shape.Fingers;
                // Multiplied onto the current local rotation, so calling this twice without a rest
                // doubles the curl.
                Extra[n].localRotation *= Quaternion.AngleAxis(angles[n % FingerJoints] * scale, _curlAxes[n]);
            }
        }

        // Mirrors a grip's Euler angles for the left arm: x kept, y and z negated.
        private static Vector3 Mirror(Vector3 euler) => new Vector3(euler.x, -euler.y, -euler.z);
    }
}

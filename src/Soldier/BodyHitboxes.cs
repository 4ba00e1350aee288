using FistVR;
using System.Collections.Generic;
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    // Hitboxes on the soldier's bones, each riding a stock body part's normal
    // damage route, so headshots and head kills keep working.
    internal static class BodyHitboxes
    {
        // Capsules in soldier-local space, feet on the ground, each on one bone
        // and tagged with the stock body part it reports as.
        private struct Core
        {
            public string Bone;
            public Vector3 Start, End;
            public float Radius;
            public SosigLink.SosigBodyPart Part;
        }

        /// <summary>
        /// Soldier-local with feet at y = 0. The head capsule sits 5.5 cm forward of the spine
        /// line.
        /// </summary>
        private static readonly Core Head = new Core
        {
            Bone = "head", Part = SosigLink.SosigBodyPart.Head, Radius = 0.095f,
            Start = new Vector3(0f, 1.640f, 0.055f), End = new Vector3(0f, 1.720f, 0.055f)
        };

        private static readonly Core Neck = new Core
        {
            Bone = "neck_01", Part = SosigLink.SosigBodyPart.Torso, Radius = 0.055f,
            Start = new Vector3(0f, 1.50f, 0f), End = new Vector3(0f, 1.585f, 0f)
        };

        /// <summary>
        /// These capsules run sideways along x and carry no armor.
        /// </summary>
        private static readonly Core[] Trunk =
        {
            new Core
            {
                Bone = "spine_03", Part = SosigLink.SosigBodyPart.Torso, Radius = 0.13f,
                Start = new Vector3(-0.08f, 1.360f, 0f), End = new Vector3(0.08f, 1.360f, 0f)
            },
            new Core
            {
                Bone = "spine_01", Part = SosigLink.SosigBodyPart.Torso, Radius = 0.13f,
                Start = new Vector3(-0.06f, 1.130f, 0f), End = new Vector3(0.06f, 1.130f, 0f)
            },
            new Core
            {
                Bone = "pelvis", Part = SosigLink.SosigBodyPart.UpperLink, Radius = 0.125f,
                Start = new Vector3(-0.06f, 0.950f, 0f), End = new Vector3(0.06f, 0.950f, 0f)
            }
        };

        // Armor shells: wider capsules around the torso volumes, carrying the
        // armor worn on that part.
        private static readonly Core[] TrunkShells =
        {
            new Core
            {
                // Three upright capsules side by side at x of -0.07, 0 and 0.07, plus two on the
                // pelvis. All are wider than the cores beneath them.
                Bone = "spine_02", Part = SosigLink.SosigBodyPart.Torso, Radius = 0.155f,
                Start = new Vector3(-0.07f, 1.150f, 0f), End = new Vector3(-0.07f, 1.335f, 0f)
            },
            new Core
            {
                Bone = "spine_02", Part = SosigLink.SosigBodyPart.Torso, Radius = 0.155f,
                Start = new Vector3(0f, 1.150f, 0f), End = new Vector3(0f, 1.335f, 0f)
            },
            new Core
            {
                Bone = "spine_02", Part = SosigLink.SosigBodyPart.Torso, Radius = 0.155f,
                Start = new Vector3(0.07f, 1.150f, 0f), End = new Vector3(0.07f, 1.335f, 0f)
            },
            new Core
            {
                Bone = "pelvis", Part = SosigLink.SosigBodyPart.UpperLink, Radius = 0.14f,
                Start = new Vector3(-0.06f, 0.900f, 0f), End = new Vector3(-0.06f, 0.950f, 0f)
            },
            new Core
            {
                Bone = "pelvis", Part = SosigLink.SosigBodyPart.UpperLink, Radius = 0.14f,
                Start = new Vector3(0.06f, 0.900f, 0f), End = new Vector3(0.06f, 0.950f, 0f)
            }
        };

        // Where a part's armor plates land on the soldier: centre in soldier
        // space and scale relative to the stock link.
        private struct Fit
        {
            public SosigLink.SosigBodyPart Part;
            public Vector3 Center, Scale;
            public string[] Bones; // frame candidates; nearest to the plate wins
        }

        /// <summary>
        /// Map finds its fit here by part. A part without an entry gets a default Fit, with zero
        /// centre and zero scale.
        /// </summary>
        private static readonly Fit[] Fits =
        {
            new Fit
            {
                Part = SosigLink.SosigBodyPart.Head, Bones = new[] { "head" },
                Center = new Vector3(0f, 1.685f, 0.040f), Scale = new Vector3(0.85f, 0.55f, 0.85f)
            },
            new Fit
            {
                Part = SosigLink.SosigBodyPart.Torso, Bones = new[] { "spine_03", "spine_01" },
                Center = new Vector3(0f, 1.245f, 0f), Scale = new Vector3(1.40f, 0.83f, 1.0f)
            },
            new Fit
            {
                Part = SosigLink.SosigBodyPart.UpperLink, Bones = new[] { "pelvis", "thigh_l", "thigh_r" },
                Center = new Vector3(0f, 0.800f, 0f), Scale = new Vector3(1.27f, 0.88f, 0.90f)
            },
            new Fit
            {
                Part = SosigLink.SosigBodyPart.LowerLink, Bones = new[] { "calf_l", "calf_r" },
                Center = new Vector3(0f, 0.330f, 0f), Scale = new Vector3(1.40f, 0.65f, 0.6f)
            }
        };

        // Builds the full set, returning the head's.
        public static SoldierHitbox Add(Transform soldier, Dictionary<string, Transform> bones,
            Sosig sosig, Dictionary<string, GearRules.Region> covered, SoldierArmor armor)
        {
            // The head carries its part's shell armor. The neck carries armor only when "neck_01"
            // maps to a covered region, otherwise default.
            var head = Wrap(soldier, bones, Head, sosig, armor.Shell(Head.Part));
            Wrap(soldier, bones, Neck, sosig, covered.TryGetValue(Neck.Bone, out var region)
                ? armor.Covering(region) : default);
            foreach (var core in Trunk)
                Wrap(soldier, bones, core, sosig, default);
            foreach (var core in TrunkShells)
                SoldierHitbox.Shell(bones[core.Bone],
                    soldier.TransformPoint(core.Start), soldier.TransformPoint(core.End),
                    core.Radius, sosig, core.Part, armor.Shell(core.Part), false);
            // Each plate gets its own new ArmorFit object from FitFrame.
            foreach (var fit in Fits)
                foreach (var plate in armor.Plates(fit.Part))
                    SoldierHitbox.Plate(FitFrame(soldier, bones, fit, plate), plate, sosig, fit.Part);
            return head;
        }

        // Where a point in a part's stock link space sits on a link carrying
        // this part's fit: the fit's centre less the stock link height, plus the
        // point scaled by the fit.
        public static Vector3 Map(Transform link, SosigLink.SosigBodyPart part, Vector3 local)
        {
            // LinkHeights is indexed by the enum's integer value, so the enum order must match
            // that array.
            var fit = System.Array.Find(Fits, candidate => candidate.Part == part);
            // For example, on the torso a local x of 0.1 maps to 0.14, from fit scale 1.40.
            return link.TransformPoint(
                fit.Center - Vector3.up * SoldierRig.LinkHeights[(int)part]
                + Vector3.Scale(local, fit.Scale));
        }

        private static SoldierHitbox Wrap(Transform soldier, Dictionary<string, Transform> bones,
            Core core, Sosig sosig, SoldierArmor.Worn armor)
        {
            // The indexer throws KeyNotFoundException when the rig lacks the bone.
            return SoldierHitbox.Wrap(bones[core.Bone], soldier.TransformPoint(core.Start),
                soldier.TransformPoint(core.End), core.Radius, sosig, core.Part, armor, false);
        }

        // The frame a plate collides in: parented to the candidate bone nearest
        // the plate's mapped centre, placed at the fit's middle facing the
        // soldier, with the fit's scale.
        private static Transform FitFrame(Transform soldier, Dictionary<string, Transform> bones,
            Fit fit, SoldierArmor.Plate plate)
        {
            var middle = soldier.TransformPoint(fit.Center);
            // The plate's centre in its stock link's space, scaled and turned into soldier space
            // to choose the nearest bone.
            var worn = plate.Link.InverseTransformPoint(plate.Collider.bounds.center);
            var target = middle + soldier.rotation * Vector3.Scale(worn, fit.Scale);
            // The first candidate is the default. The strict comparison keeps the earlier bone on
            // a tie.
            var result = bones[fit.Bones[0]];
            foreach (var name in fit.Bones)
                if (Vector3.Distance(bones[name].position, target) < Vector3.Distance(result.position, target))
                    result = bones[name];

            var go = new GameObject("ArmorFit");
            // Local placement is discarded. Position and rotation are then set in world space.
            go.transform.SetParent(result, false);
            go.transform.position = middle;
            go.transform.rotation = soldier.rotation;
            // Divides out the bone's scale so the world scale equals fit.Scale. For example, a
            // lossy scale of 2 with a fit of 1.40 gives 0.70. Only x is read, so this holds for
            // uniform scale.
            go.transform.localScale = fit.Scale / result.lossyScale.x;
            return go.transform;
        }
    }
}

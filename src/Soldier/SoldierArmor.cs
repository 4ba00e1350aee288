using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    // The armor each body link wears: every worn collider with its material tier and its box in the
    // link's own frame.
    internal class SoldierArmor
    {
        // What `GearRules` reads off the collected pieces.
        public GearRules.Reading Reading { get; private set; }

        /// <summary>
        /// Indexed by link: 0 head, 1 torso, 2 and 3 the legs, matching `SosigBodyPart` casts
        /// below; all five lists stay parallel per link.
        /// </summary>
        private readonly List<ArmorLayers.Piece>[] _pieces = new List<ArmorLayers.Piece>[4];
        private readonly List<SosigWearable>[] _wearables = new List<SosigWearable>[4];
        private readonly List<PMat>[] _materials = new List<PMat>[4];
        private readonly List<Collider>[] _colliders = new List<Collider>[4];
        private readonly Transform[] _links = new Transform[4];

        public SoldierArmor(Sosig sosig)
        {
            for (int i = 0; i < _pieces.Length; i++)
            {
                _pieces[i] = new List<ArmorLayers.Piece>();
                _wearables[i] = new List<SosigWearable>();
                _materials[i] = new List<PMat>();
                _colliders[i] = new List<Collider>();
                if (sosig.Links[i] != null)
                {
                    _links[i] = sosig.Links[i].transform;
                    // A missing link leaves its lists empty and its transform null, so lookups on
                    // it return no armor.
                    Collect(sosig.Links[i], i);
                }
            }
            Reading = GearRules.Read(_pieces);
        }

        // A worn piece: its wearable, its material and its tier.
        public struct Worn
        {
            public SosigWearable Wearable;
            public PMat Material;
            public ArmorLayers.Tier Tier;
        }

        // The strongest piece at the link's shell tier.
        public Worn Shell(SosigLink.SosigBodyPart part)
        {
            var link = (int)part;
            var shell = ArmorLayers.Shell(_pieces[link]);
            return Strongest(link, shell, shell);
        }

        // The head, the torso or the stronger leg: its shell, or else its strongest piece from light
        // to heavy.
        public Worn Covering(GearRules.Region region)
        {
            var torso = region == GearRules.Region.Torso;
            // Legs fall back to whichever leg has the stronger shell.
            var link = region == GearRules.Region.Head ? GearRules.Head : torso ? GearRules.Torso : StrongerLeg();
            var shell = Shell((SosigLink.SosigBodyPart)link);
            // A head or torso with no shell still reports its strongest light-to-heavy piece
            // rather than nothing.
            return shell.Wearable != null ? shell
                : Strongest(link, ArmorLayers.Tier.Light, ArmorLayers.Tier.Heavy);
        }

        // A worn collider, the link it is measured against, and the armor it stands for.
        public struct Plate
        {
            public Collider Collider;
            public Transform Link;
            public Worn Armor;
        }

        public List<Plate> Plates(SosigLink.SosigBodyPart part)
        {
            var link = (int)part;
            var worn = Shell(part);
            var plates = new List<Plate>();
            for (int i = 0; i < _pieces[link].Count; i++)
            {
                if (_colliders[link][i] != null && _links[link] != null)
                {
                    // Only pieces stronger than the shell, or every piece when there is no shell.
                    if (worn.Wearable == null || _pieces[link][i].Tier > worn.Tier)
                    {
                        plates.Add(new Plate
                        {
                            Collider = _colliders[link][i],
                            Link = _links[link],
                            Armor = Layer(link, i)
                        });
                    }
                }
            }
            return plates;
        }

        private void Collect(SosigLink link, int index)
        {
            foreach (var pair in SosigColliders.Wearables(link))
            {
                // Colliders of unsupported shape are skipped entirely and never enter any list.
                if (!Box(pair.Value, _links[index], out var min, out var max))
                {
                    continue;
                }

                var material = Material(pair.Value);
                _pieces[index].Add(new ArmorLayers.Piece(min, max,
                    material != null && material.MatDef != null
                        ? MaterialTier(material.MatDef.BallisticType, pair.Key, index == GearRules.Head)
                        : ArmorLayers.Tier.None));
                _wearables[index].Add(pair.Key);
                _materials[index].Add(material);
                _colliders[index].Add(pair.Value);
            }
        }

        // The strongest piece within the given tiers, preferring a wrap on a tie; none below light.
        private Worn Strongest(int link, ArmorLayers.Tier lowest, ArmorLayers.Tier highest)
        {
            // Tiers below `Light` never count as worn, so a link whose shell is `None` or `Mask`
            // gets an empty `Worn`.
            if (lowest < ArmorLayers.Tier.Light)
            {
                return new Worn();
            }

            var best = -1;
            for (int i = 0; i < _pieces[link].Count; i++)
            {
                var piece = _pieces[link][i];
                if (piece.Tier >= lowest && piece.Tier <= highest &&
                    (best < 0 || piece.Tier > _pieces[link][best].Tier ||
                     piece.Tier == _pieces[link][best].Tier && ArmorLayers.Wraps(piece) &&
                     !ArmorLayers.Wraps(_pieces[link][best])))
                {
                    best = i;
                }
            }
            return best < 0 ? new Worn() : Layer(link, best);
        }

        private Worn Layer(int link, int piece) => new Worn
        {
            Wearable = _wearables[link][piece],
            Material = _materials[link][piece],
            Tier = _pieces[link][piece].Tier
        };

        // The leg link with the stronger shell; the upper one on a tie.
        private int StrongerLeg() => ArmorLayers.Shell(_pieces[GearRules.Upper]) < ArmorLayers.Shell(_pieces[GearRules.Lower]) ? GearRules.Lower : GearRules.Upper;

        // A collider's bounds in the link's own axes, from its eight corners carried through both
        // transforms.
        private static bool Box(Collider collider, Transform link, out Vector3 min, out Vector3 max)
        {
            min = Vector3.one * float.MaxValue;
            max = Vector3.one * float.MinValue;

            Vector3 center, half;
            if (collider is CapsuleCollider capsule)
            {
                center = capsule.center;
                half = Vector3.one * capsule.radius;
                // Along the capsule's axis the half-length is at least the radius, so a short
                // capsule still spans a sphere.
                half[capsule.direction] = Mathf.Max(capsule.height * 0.5f, capsule.radius);
            }
            else if (collider is SphereCollider sphere)
            {
                center = sphere.center;
                half = Vector3.one * sphere.radius;
            }
            else if (collider is BoxCollider box)
            {
                center = box.center;
                half = box.size * 0.5f;
            }
            else if (collider is MeshCollider mesh && mesh.sharedMesh != null)
            {
                var bounds = mesh.sharedMesh.bounds;
                center = bounds.center;
                half = bounds.extents;
            }
            else
            {
                return false;
            }

            for (int i = 0; i < 8; i++)
            {
                var corner = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
                // Carrying all eight corners keeps the box correct when the collider is rotated or
                // scaled relative to the link.
                var point = link.InverseTransformPoint(collider.transform.TransformPoint(center + Vector3.Scale(half, corner)));
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }
            return true;
        }

        // The tier a ballistic material stands for; a mask counts only at the head, and only when the
        // wearable transmits less than full blunt damage.
        private static ArmorLayers.Tier MaterialTier(MatBallisticType type, SosigWearable wearable, bool head)
        {
            switch (type)
            {
                case MatBallisticType.BallisticMask:
                    // A mask on any other link, or one passing full blunt damage, gives no
                    // protection.
                    return head && wearable.BluntDamageTransmission < 1f ? ArmorLayers.Tier.Mask : ArmorLayers.Tier.None;
                case MatBallisticType.BallisticVest:
                    return ArmorLayers.Tier.Medium;
                case MatBallisticType.BallisticPlate:
                    return ArmorLayers.Tier.Heavy;
                case MatBallisticType.BallisticWrap:
                    return ArmorLayers.Tier.Light;
                default:
                    return ArmorLayers.Tier.None;
            }
        }

        // The PMat on the collider, or else on its attached rigidbody.
        public static PMat Material(Collider collider)
        {
            var material = collider.GetComponent<PMat>();
            // Prefers the collider's own `PMat`; the rigidbody is only asked when that is missing.
            return material != null || collider.attachedRigidbody == null ? material
                : collider.attachedRigidbody.GetComponent<PMat>();
        }
    }
}

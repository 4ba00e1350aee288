/*
 * Loads the shipped soldier bundle, dresses clones of its prefab from the bundle's JSON data, and
 * poses their arms, legs and chest. Each test first calls Game.Start, and Soldier gives a fresh
 * clone of SoldierAssets.Prefab. Dress runs SoldierLook.Apply with a gear reading and a seed, then
 * returns the names of the skinned renderers left active, so the dressing test can check those
 * names against the JSON's base and gear tables. The posing tests build SoldierArm, SoldierLeg or
 * SoldierRig on a clone and measure the bones that SoldierRig.Find returns.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HumanoidSoldier.Soldier;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HumanoidSoldier.Tests
{
    // The shipped soldier bundle, through the code that dresses and poses it.
    public class BundleTests
    {
        /// <summary>
        /// A reading with every field left at its default, used to show that dressing picks none of
        /// the heavy torso gear's modules.
        /// </summary>
        private static readonly GearRules.Reading Bare = new GearRules.Reading();

        /// <summary>
        /// Heavy crown, light face, heavy torso shell, medium upper shell and a backpack;
        /// GearRules.Keys turns this into the gear keys whose rolls the dressing test looks for.
        /// </summary>
        private static readonly GearRules.Reading Heavy = new GearRules.Reading
        {
            Crown = new ArmorLayers.Coverage { Covered = true, Tier = ArmorLayers.Tier.Heavy },
            Face = new ArmorLayers.Coverage { Covered = true, Tier = ArmorLayers.Tier.Light },
            TorsoShell = ArmorLayers.Tier.Heavy,
            UpperShell = ArmorLayers.Tier.Medium,
            Backpack = true
        };

        /// <summary>
        /// Each call clones the prefab again, so modules switched on while dressing one soldier
        /// cannot show up on the next.
        /// </summary>
        private static Transform Soldier()
        {
            return Object.Instantiate(SoldierAssets.Prefab).transform;
        }

        private static string[] Dress(Transform soldier, GearRules.Reading reading, int seed)
        {
            SoldierLook.Apply(soldier, SoldierAssets.Data, reading, seed);
            // The search includes inactive children so that every module is found, but only those
            // whose own GameObject is activeSelf are named, in hierarchy order, which lets two
            // runs compare as equal arrays.
            return soldier.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.gameObject.activeSelf).Select(r => r.name).ToArray();
        }

        [Fact]
        public void Bundle_LoadsTheShippedDataPrefabAndMaterials()
        {
            Game.Start();
            // This climbs five folders up from the test assembly's folder to the Unity project's
            // soldier.json, so the loaded data is compared with the file on disk.
            string shipped = Path.Combine(Path.GetDirectoryName(typeof(BundleTests).Assembly.Location), "../../../../../unity/Assets/Soldier/soldier.json");
            Assert.True(SoldierAssets.Loaded);
            // DeepEquals compares the whole JSON trees, so any key or value that differs from the
            // shipped file fails the test.
            Assert.True(JToken.DeepEquals(JObject.Parse(File.ReadAllText(shipped)), SoldierAssets.Data));
            Assert.Equal("Glass", SoldierAssets.Material("Glass").name);
            // A material name that is not in the bundle gives null instead of throwing.
            Assert.Null(SoldierAssets.Material("Missing"));
        }

        [Fact]
        public void Look_DressesTheSameForTheSameSeedWithOnlyWhatItRolled()
        {
            Game.Start();
            JObject data = SoldierAssets.Data;
            // The first value after seeding 11 is read and the generator is seeded again, so the
            // check after dressing passes only if Apply left Unity's global random stream where it
            // stood.
            Random.InitState(11);
            float next = Random.value;
            Random.InitState(11);

            string[] first = Dress(Soldier(), Heavy, 42);

            Assert.Equal(next, Random.value);
            // The same reading and seed on a fresh clone must give the same module names in the
            // same order.
            Assert.Equal(first, Dress(Soldier(), Heavy, 42));
            // The head and the hands, one roll per gear key, and a base garment wherever no roll replaced it.
            var allowed = new HashSet<string>(first);
            // Exactly one active module is one of the base head modules.
            Assert.Single(first, m => data["base"]["heads"].Any(h => (string)h["module"] == m));
            Assert.Contains((string)data["base"]["hands"], first);
            var replaced = new List<string>();
            // For each key of the Heavy reading, exactly one roll must have all its modules among
            // those still allowed; its modules are then removed, so no module counts for two
            // rolls, and any garment it replaces is noted.
            foreach (GearRules.Region region in new[] { GearRules.Region.Head, GearRules.Region.Torso, GearRules.Region.Legs })
                foreach (string key in GearRules.Keys(region, Heavy))
                {
                    JToken roll = Assert.Single(data["gear"][region.ToString()][key], r => r["modules"].Values<string>().All(allowed.Contains));
                    allowed.ExceptWith(roll["modules"].Values<string>());
                    if (roll["replaces"] != null) replaced.Add((string)roll["replaces"]);
                }
            foreach (string garment in new[] { "shirts", "pants", "boots" })
                Assert.Equal(replaced.Contains(garment) ? 0 : 1, first.Count(m => data["base"][garment].Values<string>().Contains(m)));
            // What is left after the rolls is the head, the hands and one module per garment that
            // was not replaced; for example, if one roll replaced boots, 2 + 3 - 1 = 4 names
            // remain.
            Assert.Equal(2 + 3 - replaced.Count, allowed.Count);

            // A bare reading dresses none of the heavy gear's keys.
            string[] bare = Dress(Soldier(), Bare, 42);
            // None of the bare soldier's modules comes from the Torso "Hard" rolls, yet at least
            // one is a bare-head roll's module or a base head.
            Assert.DoesNotContain(bare, m => data["gear"]["Torso"]["Hard"].Any(r => r["modules"].Values<string>().Contains(m)));
            Assert.Contains(bare, m => data["gear"]["Head"]["Bare"].Any(r => r["modules"].Values<string>().Contains(m))
                || data["base"]["heads"].Any(h => (string)h["module"] == m));
        }

        [Fact]
        public void ArmAndLeg_PutTheHandAndFootWhereAskedWithinReach()
        {
            Game.Start();
            Transform soldier = Soldier();
            Transform shoulder = SoldierRig.Find(soldier, "upperarm_r");
            Transform hand = SoldierRig.Find(soldier, "hand_r");
            // The fist's width is taken as 1.5 times the distance between the index and pinky
            // knuckle bones.
            float fist = Vector3.Distance(SoldierRig.Find(soldier, "index_01_r").position, SoldierRig.Find(soldier, "pinky_01_r").position) * 1.5f;
            var arm = new SoldierArm(soldier, true);

            // The target lies 0.1 to the right, 0.25 down and 0.35 forward of the shoulder on
            // world axes, and the grip faces world +Z with +Y up.
            Vector3 target = shoulder.position + new Vector3(0.1f, -0.25f, 0.35f);
            Quaternion grip = Quaternion.LookRotation(Vector3.forward, Vector3.up);
            arm.Reach(null, target, grip, grip, SoldierArm.Grip.Fist, SoldierRig.Find(soldier, "spine_03"));
            Vector3 palm = (hand.position + SoldierRig.Find(soldier, "middle_01_r").position) * 0.5f;
            // The palm is the midpoint of the hand and middle knuckle bones, and it must sit half
            // a fist behind the target along the grip's -Z, within 0.005; with this grip that
            // means 0.5 times the fist width back on world z.
            Game.Near(target + grip * new Vector3(0f, 0f, -0.5f * fist), palm, 0.005f);

            // Out of reach, the arm stretches straight toward the target.
            arm.Reach(null, shoulder.position + Vector3.forward * 3f, grip, grip, SoldierArm.Grip.Fist, SoldierRig.Find(soldier, "spine_03"));
            // A target 3 forward of the shoulder is out of the arm's reach, so the
            // shoulder-to-hand direction must lie within 3 degrees of world forward.
            Assert.InRange(Vector3.Angle(hand.position - shoulder.position, Vector3.forward), 0f, 3f);

            // The feet stand on a raised floor under the soldier, their ankles at their rest height above it.
            var floor = new GameObject("Step") { layer = LayerMask.NameToLayer("Environment") }.AddComponent<BoxCollider>();
            // A box 0.2 tall centred 0.1 up spans y from 0 to 0.2, so its top is at 0.2.
            floor.size = new Vector3(4f, 0.2f, 4f);
            floor.center = new Vector3(0f, 0.1f, 0f);
            var legs = new[] { new SoldierLeg(soldier, false), new SoldierLeg(soldier, true) };
            foreach (SoldierLeg leg in legs) leg.Aim(soldier, Vector3.zero);
            // Each leg is grounded with the other leg passed along, the left one first (i = 0
            // passes legs[1]) and then the right.
            for (int i = 0; i < 2; i++) legs[i].Ground(soldier.rotation, legs[1 - i], Game.Frame);
            foreach (string foot in new[] { "foot_l", "foot_r" })
                Assert.Equal(0.2f + 0.08f, SoldierRig.Find(soldier, foot).position.y, 3);

            // Carried, the knee hangs from the lower link; at rest again the shin is back on the thigh.
            Transform thigh = SoldierRig.Find(soldier, "thigh_l"), calf = SoldierRig.Find(soldier, "calf_l");
            // This is the thigh-to-calf distance at rest, which Carry must change and Rest must
            // bring back.
            float length = Vector3.Distance(thigh.position, calf.position);
            // The nested initializer sets the position of the new GameObject's own transform to
            // (1, 0.3, 0) before the leg is carried by it.
            legs[0].Carry(new GameObject("Lower") { transform = { position = new Vector3(1f, 0.3f, 0f) } }.transform);
            Assert.NotEqual(length, Vector3.Distance(thigh.position, calf.position), 3);
            legs[0].Rest();
            Assert.Equal(length, Vector3.Distance(thigh.position, calf.position), 3);
        }

        [Fact]
        public void Rig_LeansTheChestOnlyForMotionSinceItsLastFreePose()
        {
            Game.Start();
            Transform soldier = Soldier();
            // The soldier is moved off the origin before the rig is built, so the first pose
            // starts away from where the prefab stood.
            soldier.position = new Vector3(3f, 0f, 5f);
            Transform chest = SoldierRig.Find(soldier, "spine_03");
            // This is the chest's world rotation before any pose; afterwards the angle must round
            // to 0.0 at one decimal, which means under 0.05 degrees.
            Quaternion rest = chest.rotation;
            var rig = new SoldierRig(soldier);
            Transform torso = new GameObject("Torso").transform, upper = new GameObject("Upper").transform;
            // The torso target is 1.1 above the soldier and the upper target is 0.7 above it.
            torso.position = soldier.position + Vector3.up * 1.1f;
            upper.position = soldier.position + Vector3.up * 0.7f;

            // The first free pose has no motion to lean on, wherever the pelvis stands.
            rig.Pose(null, torso, upper, upper.rotation, null, Game.Frame);
            Assert.Equal(0f, Quaternion.Angle(rest, chest.rotation), 1);
        }
    }
}

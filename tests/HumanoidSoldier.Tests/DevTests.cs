/*
 * Exercises the developer features: JSON dumps written to BepInEx/HumanoidSoldier/dumps under the
 * game folder, hitbox overlays switched by config, and an autopilot that loads a scene, spawns,
 * injures, shoots, logs and quits. Game.Start takes config lines such as "Dev.EnableDumps = true".
 * Dump parses one file from that folder, and IsPng checks a file's signature. The census is read
 * right after start, while the per-prefab hierarchy and effects dumps are read only after three
 * Sosigs have been spawned and 130 frames stepped. The autopilot test steps at 1/30 s until
 * Engine.Quit is set.
 */
using System.IO;
using System.Linq;
using FistVR;
using HumanoidSoldier.Dev;
using HumanoidSoldier.Soldier;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HumanoidSoldier.Tests
{
    // Jobs 12 to 14: dumps, overlays, autopilot.
    public class DevTests
    {
        private static readonly Vector3 Ahead = new Vector3(0f, 0f, 5f);

        private static string Dumps { get { return Path.Combine(Game.Folder, "BepInEx", "HumanoidSoldier", "dumps"); } }

        private static JObject Dump(string name)
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(Dumps, name)));
        }

        private static bool IsPng(string path)
        {
            byte[] bytes = File.ReadAllBytes(path);
            // Bytes 1 to 3 of the PNG signature spell "PNG", and a file of eight bytes or fewer is
            // rejected before these bytes are read.
            return bytes.Length > 8 && bytes[1] == 'P' && bytes[2] == 'N' && bytes[3] == 'G';
        }

        [Fact]
        public void Dumps_WriteTheCensusAndOneHierarchyAndEffectsDumpPerPrefab()
        {
            Game.Start("Dev.EnableDumps = true");

            JObject census = Dump("census.json");
            // The census holds four templates, and the soft vest lists its templates in order:
            // scout, then breacher.
            Assert.Equal(4, ((JArray)census["templates"]).Count);
            JToken scout = census["templates"].Single(t => (string)t["id"] == "M_Swat_Scout");
            Assert.Equal("SosigBody", (string)scout["prefabs"][0]);
            Assert.Equal("SosigConfig_Soldier", (string)scout["configs"][0]["name"]);
            Assert.Equal("Wearable_SoftVest", (string)scout["outfits"][0]["slots"]["torsowear"]["items"][0]);
            JToken vest = census["wearables"]["Wearable_SoftVest"];
            Assert.Equal(new[] { "M_Swat_Scout", "M_Swat_Breacher" }, vest["templates"].Values<string>());
            Assert.Equal("BoxCollider", (string)vest["colliders"][0]["type"]);
            Assert.Equal("BallisticWrap", (string)vest["wearable"]["materials"][0]["ballisticType"]);
            Assert.True((bool)census["weapons"]["SosigGun_Rifle"]["foregripActive"]);
            // The pistol's foregrip must be written as a JSON null; a missing key would give a C#
            // null, and reading its Type would throw.
            Assert.Equal(JTokenType.Null, census["weapons"]["SosigGun_Pistol"]["foregrip"].Type);

            Game.Spawn(SosigEnemyID.M_Swat_Scout, Ahead);
            Game.Spawn(SosigEnemyID.M_Swat_Breacher, Vector3.right * 3f);
            Game.Spawn(SosigEnemyID.Misc_Dummy, Vector3.left * 3f);
            // This steps 130 frames after spawning three Sosigs so that their dumps get written.
            Game.Step(130);

            JObject hierarchy = Dump("hierarchy_SosigBody.json");
            Assert.Equal("SosigBody(Clone)", (string)hierarchy["roots"][0]["name"]);
            Assert.Equal("SosigGun_Rifle(Clone)", (string)hierarchy["roots"][1]["name"]);
            Assert.Equal(4, ((JArray)hierarchy["sosig"]["links"]).Count);
            Assert.Equal("SosigGun_Rifle(Clone)", (string)hierarchy["sosig"]["hands"][0]["held"]);
            Assert.Contains("AgentBody", hierarchy["projectileLayers"].Values<string>());
            Assert.True(File.Exists(Path.Combine(Dumps, "hierarchy_SosigBody_Dummy.json")));
            // The Dummy gets its own hierarchy file, and across the whole run the log names the
            // SosigBody hierarchy file on exactly one line.
            Assert.Equal(1, Game.Log.Split('\n').Count(l => l.Contains("hierarchy_SosigBody.json")));

            JObject effects = Dump("effects_SosigBody.json");
            JToken burst = effects["damageFX"]["smallMustardBurst"];
            Assert.Equal("MustardBurst_Small", (string)burst["name"]);
            Assert.Equal("Mustard_Red", (string)burst["components"].First(c => (string)c["type"] == "MeshRenderer")["materials"][0]["name"]);
            // The Dummy gets no effects dump, and the red hit decal's texture is written as a PNG
            // in a folder named after the effects dump.
            Assert.False(File.Exists(Path.Combine(Dumps, "effects_SosigBody_Dummy.json")));
            Assert.True(IsPng(Path.Combine(Dumps, "effects_SosigBody", "HitDecal_Red.png")));
        }

        [Fact]
        public void Overlays_FollowTheLiveSwitches()
        {
            Game.Start();
            Sosig heavy = Game.Spawn(SosigEnemyID.M_Swat_Heavy, Ahead);
            SoldierPiece piece = Game.Piece(heavy);
            SoldierHitbox[] boxes = piece.GetComponentsInChildren<SoldierHitbox>(true);
            // There are no overlay shapes before any switch is turned on.
            Assert.Empty(Game.All<MeshRenderer>().Where(r => r.name == Overlays.ShapeName));

            Game.Save("Dev", "ShowBodyHitboxes", "true", () => piece.GetComponentsInChildren<MeshRenderer>().Any(r => r.name == Overlays.ShapeName));
            // The log reports the count of each hitbox kind, taken here from all of the piece's
            // hitboxes, including inactive ones.
            Assert.Contains(string.Format("Overlay: {0} flesh, {1} shell, and {2} plate hitboxes",
                boxes.Count(b => b.Layer == SoldierHitbox.Kind.Flesh), boxes.Count(b => b.Layer == SoldierHitbox.Kind.Shell),
                boxes.Count(b => b.Layer == SoldierHitbox.Kind.Plate)), Game.Log);
            // There is one overlay shape per hitbox, inactive ones included.
            Assert.Equal(boxes.Length, piece.GetComponentsInChildren<MeshRenderer>(true).Count(r => r.name == Overlays.ShapeName));
            Assert.Contains(boxes, b => b.Layer == SoldierHitbox.Kind.Plate);

            // Turning body overlays off removes the active shapes; the Sosig's own overlays and
            // renderers are then switched on in turn, and every Sosig renderer ends up drawn with
            // the Glass material.
            Game.Save("Dev", "ShowBodyHitboxes", "false", () => !piece.GetComponentsInChildren<MeshRenderer>().Any(r => r.name == Overlays.ShapeName));
            Game.Save("Dev", "ShowSosigHitboxes", "true", () => heavy.GetComponentsInChildren<MeshRenderer>().Any(r => r.name == Overlays.ShapeName));
            Game.Save("Dev", "ShowSosig", "true", () => heavy.Renderers.All(r => r.enabled));
            Assert.All(heavy.Renderers, r => Assert.Equal(SoldierAssets.Material("Glass").name, r.sharedMaterial.name));
        }

        [Fact]
        public void Autopilot_LoadsSpawnsInjuresShootsLogsAndQuits()
        {
            // Three enemies, three injuries, a run of 2 seconds and screenshots on.
            Game.Start("Autopilot.Scene = IndoorRange", "Autopilot.EnemyIds = Misc_Dummy, M_Swat_Scout, M_Swat_Heavy",
                "Autopilot.Injuries = ShootTorso, FireHead:Rifle, SeverUpperLink", "Autopilot.RunSeconds = 2",
                "Autopilot.Screenshots = true");
            // At most 400 steps of 1/30 s each, about 13.3 seconds of game time, stop early once
            // the autopilot quits.
            for (int i = 0; i < 400 && !Engine.Quit; i++) Game.Step(1, 1f / 30f);

            Assert.True(Engine.Quit);
            string log = Game.Log;
            Assert.Equal("IndoorRange", UnityEngine.SceneManagement.SceneManager.GetActiveScene().name);
            Assert.Contains("Autopilot: spawning M_Swat_Heavy at (4.00, 0.00, 5.00)", log);
            Assert.Contains("Autopilot: shot at Torso hit Sosig_Torso, material MatDef_Sosig", log);
            Assert.Contains("Autopilot: fired a762 at Head", log);
            Assert.Contains("Autopilot: injuring SosigBody_Operator(Clone) with SeverUpperLink", log);
            // The log must hold exactly three state lines: the first shows mustard 120 and
            // integrity 100/20/100/100 with no folds, the second shows folds, and the armor part
            // differs between the second and the third.
            string[] states = log.Split('\n').Where(l => l.Contains(" state ")).ToArray();
            Assert.Equal(3, states.Length);
            Assert.Contains("mustard 120, integrity 100/20/100/100", states[0]);
            Assert.DoesNotContain("folds", states[0]);
            Assert.Contains("folds", states[1]);
            Assert.NotEqual(states[1].Substring(states[1].IndexOf("armor")), states[2].Substring(states[2].IndexOf("armor")));
            Assert.Contains("Autopilot: 3 soldier pieces in the scene", log);
            Assert.Contains(" fps, quitting", log);
            // Exactly one folder of shots is written, and it holds the second Operator's side view
            // as a PNG.
            string shots = Directory.GetDirectories(Path.Combine(Dumps, "shots")).Single();
            Assert.True(IsPng(Path.Combine(shots, "2_SosigBody_Operator_side.png")));
        }
    }
}

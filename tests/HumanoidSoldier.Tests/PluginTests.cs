/*
 * Drives the plugin through Game.Start and checks what loading, a saved config change and
 * unloading leave behind. Loading is judged by log lines, SoldierAssets.Loaded and the config file
 * the plugin writes. A missing bundle, or one without its data, is made by moving and rebuilding
 * the bundle file beside the plugin assembly, and the original is put back in finally. The unload
 * test destroys Game.Host and compares the Sosig field by field with the prefab it was spawned
 * from, which SosigPrefabs finds.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using FistVR;
using HarmonyLib;
using HumanoidSoldier.Dev;
using HumanoidSoldier.Soldier;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HumanoidSoldier.Tests
{
    // Jobs 1 to 3: load, live settings, unload.
    public class PluginTests
    {
        private static readonly Vector3 Ahead = new Vector3(0f, 0f, 5f);

        [Fact]
        public void Load_BindsAndWritesEverySettingLoadsTheBundlePatchesAndLogs()
        {
            Game.Start();

            Assert.Contains("[Info   :Humanoid Soldier] Humanoid Soldier 1.0.0 loaded", Game.Log);
            Assert.Contains("[Info   :Humanoid Soldier] Sosig.Start postfixes: 1", Game.Log);
            Assert.True(SoldierAssets.Loaded);
            Assert.DoesNotContain("[Error", Game.Log);
            // Counts what the two settings classes bind: one per public static ConfigEntryBase
            // field and one per element of an array field, anything else counting zero.
            int bound = new[] { typeof(DevSettings), typeof(SoldierSettings) }
                .SelectMany(t => t.GetFields(BindingFlags.Public | BindingFlags.Static))
                .Sum(f => f.GetValue(null) is Array entries ? entries.Length : f.GetValue(null) is ConfigEntryBase ? 1 : 0);
            string[] written = File.ReadAllLines(Game.ConfigFile).Where(l => l.Contains(" = ") && !l.StartsWith("#")).ToArray();
            // The uncommented key = value lines in the file must match that count, so every
            // setting is written on load even when no config file existed.
            Assert.Equal(bound, written.Length);
            Assert.Contains("EnemyIds = M_Swat_Scout", written);
            Assert.Contains("BackhandGripRotation = {\"x\":0,\"y\":0,\"z\":0}", written);
            // The ragdoll's own layer collides with Default only while the plugin is loaded.
            Assert.False(Physics.GetIgnoreLayerCollision(LayerMask.NameToLayer("ReservedForLater"), 0));
        }

        [Fact]
        public void Load_WithoutTheBundle_LogsAnErrorAndLeavesSosigsVanilla()
        {
            // The bundle is looked for as a file named humanoidsoldier beside the plugin's
            // assembly.
            string bundle = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "humanoidsoldier");
            File.Move(bundle, bundle + ".away");
            try
            {
                Game.Start();
                Assert.Contains("[Error  :Humanoid Soldier] Soldier bundle not found at " + bundle, Game.Log);
                Sosig sosig = Game.Spawn(SosigEnemyID.M_Swat_Scout, Ahead);
                Assert.False(SoldierBody.HasSoldier(sosig));
                Assert.All(sosig.Renderers, r => Assert.True(r.enabled));
            }
            finally
            {
                File.Move(bundle + ".away", bundle);
            }

            // A bundle without its data is logged and leaves the soldier unloaded too.
            File.Move(bundle, bundle + ".away");
            try
            {
                // The bundle is read as a zip archive here: a copy is rebuilt holding every entry
                // except the one whose name ends in soldier.json.
                using (ZipArchive from = ZipFile.OpenRead(bundle + ".away"))
                using (ZipArchive to = ZipFile.Open(bundle, ZipArchiveMode.Create))
                    foreach (ZipArchiveEntry entry in from.Entries.Where(e => !e.FullName.EndsWith("soldier.json")))
                        using (Stream source = entry.Open(), target = to.CreateEntry(entry.FullName).Open())
                            source.CopyTo(target);
                Game.Start();
                Assert.Contains("[Error  :Humanoid Soldier] Soldier data not found in the bundle at " + bundle, Game.Log);
                Assert.Contains("[Info   :Humanoid Soldier] Humanoid Soldier 1.0.0 loaded", Game.Log);
                Assert.False(SoldierAssets.Loaded);
            }
            finally
            {
                // The trimmed copy is deleted first because File.Move will not overwrite an
                // existing file.
                File.Delete(bundle);
                File.Move(bundle + ".away", bundle);
            }
        }

        [Fact]
        public void LiveSettings_ASavedConfigReloadsAndTakesEffect()
        {
            Game.Start();
            Sosig sosig = Game.Spawn(SosigEnemyID.M_Swat_Scout, Ahead);
            Renderer[] body = Game.Piece(sosig).GetComponentsInChildren<Renderer>();
            Assert.All(body, r => Assert.True(r.enabled));
            Assert.True(sosig.Links[0].J.enableProjection);

            // Each Save steps frames until its predicate holds; the predicate checks the renderers
            // captured before, so the change must reach the soldier already spawned.
            Game.Save("Dev", "ShowBody", "false", () => body.All(r => !r.enabled));
            Game.Save("Dev", "LooseJoints", "true", () => !sosig.Links[0].J.enableProjection);
            Game.Save("Pinning", "PelvisPosition", "{\"x\":0,\"y\":0.1,\"z\":0}",
                () => SoldierSettings.PelvisPosition.Value == new Vector3(0f, 0.1f, 0f));
            Game.Step();
            // The default pelvis height of 0.25 over link 2 plus the saved 0.1 gives 0.35, checked
            // to three decimal places.
            Assert.Equal(sosig.Links[2].transform.position.y + 0.35f, Game.Piece(sosig).Bone("pelvis").position.y, 3);
        }

        [Fact]
        public void Unload_RemovesEverySoldierAndGivesTheSosigBack()
        {
            Game.Start();
            Sosig sosig = Game.Spawn(SosigEnemyID.M_Swat_Scout, Ahead);
            Sosig prefab = sosig.EnemyTemplatePrefab();
            Renderer vest = sosig.Links[1].m_wearables[0].GetComponentInChildren<Renderer>();
            // Before unloading, the Sosig differs from its prefab in pose and hand points, carries
            // its own damage effect and has its vest hidden; each of these is checked as given
            // back below.
            Assert.NotEqual(prefab.Pose_Prone.localPosition, sosig.Pose_Prone.localPosition);
            Assert.NotEqual(prefab.Hands[0].Point_AtRest.localPosition, sosig.Hands[0].Point_AtRest.localPosition);
            Assert.NotSame(prefab.DamageFX_SmallMustardBurst, sosig.DamageFX_SmallMustardBurst);
            Assert.False(vest.enabled);

            // Destroying the host unloads the plugin; Object.Destroy takes effect at the end of a
            // frame, so one Step runs before the checks.
            Object.Destroy(Game.Host);
            Game.Step();

            Assert.Empty(Game.Pieces());
            Assert.Empty(Game.All<SoldierBody>());
            Assert.All(sosig.Renderers, r => Assert.True(r.enabled));
            Assert.True(vest.enabled);
            Assert.Same(prefab.DamageFX_SmallMustardBurst, sosig.DamageFX_SmallMustardBurst);
            Assert.Same(prefab.Links[1].GetComponent<PMat>().MatDef, sosig.Links[1].GetComponent<PMat>().MatDef);
            Assert.Equal(prefab.Pose_Prone.localPosition, sosig.Pose_Prone.localPosition);
            Assert.Equal(prefab.m_poseLocalEulers_Prone, sosig.m_poseLocalEulers_Prone);
            Assert.Equal(prefab.Hands[0].Point_AtRest.localPosition, sosig.Hands[0].Point_AtRest.localPosition);
            Assert.Equal(prefab.Hands[1].Point_HipFire.localPosition, sosig.Hands[1].Point_HipFire.localPosition);
            // Joint projection, on while the plugin is loaded, ends off on every link that has a
            // joint.
            Assert.All(sosig.Links.Where(l => l.J != null), l => Assert.False(l.J.enableProjection));
            // The Sosig.Start postfix is gone, and the ReservedForLater layer ignores Default
            // again.
            Assert.Null(Harmony.GetPatchInfo(AccessTools.Method(typeof(Sosig), "Start")).Postfixes.FirstOrDefault());
            Assert.True(Physics.GetIgnoreLayerCollision(LayerMask.NameToLayer("ReservedForLater"), 0));
            Assert.False(SoldierAssets.Loaded);
        }
    }

    /// <summary>
    /// Finds the prefab whose object name matches Eligibility.PrefabName across every template's
    /// prefab list; First throws when none matches.
    /// </summary>
    internal static class SosigPrefabs
    {
        // The prefab the Sosig was spawned from.
        public static Sosig EnemyTemplatePrefab(this Sosig sosig)
        {
            string name = Eligibility.PrefabName(sosig);
            return IM.Instance.odicSosigObjsByID.Values.SelectMany(t => t.SosigPrefabs)
                .First(p => p.GetGameObject().name == name).GetGameObject().GetComponent<Sosig>();
        }
    }
}

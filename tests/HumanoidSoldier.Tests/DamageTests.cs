/*
 * Checks how rounds, the game's other projectile, and other damage reach a soldier's hitboxes and
 * Sosig links, and how the body reacts. Fire clones the ballistic projectile of a round type's
 * default class 2 units in front of a spot, fires it at that spot and steps five frames. Standing
 * spawns a scout, lets it settle for ten frames and returns the soldier's chest bone. The tests
 * compare link integrity, joint limits, chest rotation and the impact effects that Spawned finds
 * before and after a hit, and the last test feeds raycast calls to BulletRays.Swap and reads the
 * log.
 */
using System.Linq;
using FistVR;
using HumanoidSoldier.Patches;
using HumanoidSoldier.Soldier;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HumanoidSoldier.Tests
{
    // Jobs 8 and 9: bullets and other damage.
    public class DamageTests
    {
        /// <summary>
        /// Each Sosig in these tests spawns 5 along z.
        /// </summary>
        private static readonly Vector3 Ahead = new Vector3(0f, 0f, 5f);

        // A round of the type fired from in front of the Sosig through the spot, as Autopilot fires one.
        private static void Fire(Sosig sosig, Vector3 spot, FireArmRoundType type)
        {
            GameObject round = AM.GetRoundSelfPrefab(type, AM.GetDefaultRoundClass(type)).GetGameObject();
            // The start lies 2 along the Sosig's forward from the spot, so the shot travels back
            // along -forward, and its direction spot - start is 2 long.
            Vector3 start = spot + sosig.transform.forward * 2f;
            var bullet = Object.Instantiate(round.GetComponent<FVRFireArmRound>().BallisticProjectilePrefab, start, Quaternion.identity)
                .GetComponent<BallisticProjectile>();
            bullet.Fire(bullet.MuzzleVelocityBase, spot - start, null, true);
            // Five frames give the round time to cover those 2 units and strike.
            Game.Step(5);
        }

        // A scout standing still a few frames; its chest bone.
        private static Transform Standing(out Sosig scout)
        {
            Game.Start();
            scout = Game.Spawn(SosigEnemyID.M_Swat_Scout, Ahead);
            Game.Step(10);
            // The bone comes from the soldier piece laid over the Sosig, not from the Sosig's own
            // links.
            return Game.Piece(scout).Bone("spine_03");
        }

        private static GameObject[] Spawned(string effect)
        {
            // Instantiate appends "(Clone)" to names, so only spawned instances match, not the
            // effect prefabs themselves.
            return Game.All<ParticleSystem>().Select(p => p.gameObject).Where(g => g.name == effect + "(Clone)").ToArray();
        }

        [Fact]
        public void Bullets_StrikeTheSoldiersHitboxBehindTheHiddenSosigColliderAndPlayTheRedMeat()
        {
            Game.Start();
            Sosig scout = Game.Spawn(SosigEnemyID.M_Swat_Scout, Ahead);
            SosigLink upper = scout.Links[2];
            // The right thigh, where the Sosig's own collider stands in front of the soldier's.
            Vector3 thigh = BodyHitboxes.Map(upper.transform, upper.BodyPart, Vector3.right * 0.08f);
            // A 3-long ray cast back from 2 in front, with triggers included, first hits the Sosig
            // link's own collider, which shows that the link stands in front of the soldier's
            // hitbox.
            Assert.True(Physics.Raycast(thigh + scout.transform.forward * 2f, -scout.transform.forward, out RaycastHit first, 3f, AM.PLM, QueryTriggerInteraction.Collide));
            Assert.Same(upper, first.collider.GetComponent<SosigLink>());
            float integrity = upper.m_integrity, mustard = scout.Mustard;

            Fire(scout, thigh, FireArmRoundType.a9mm);

            // The thigh's hitbox passed the round's damage on, scaled as a limb's.
            float kinetic = 0.5f * 0.008f * 360f * 360f;
            // The link loses 518.4 × DamMult × 0.1 × LimbDamage, checked to two decimals; for
            // example, with both multipliers at 1 that is 51.84.
            Assert.Equal(integrity - kinetic * upper.DamMult * 0.1f * SoldierSettings.LimbDamage.Value, upper.m_integrity, 2);
            Assert.True(scout.Mustard < mustard);
            // Exactly one small bot-meat impact spawns, it is drawn with BotMeat_Red, and no
            // mustard splatter appears.
            GameObject meat = Assert.Single(Spawned("VFX_Impact_BotMeat_Small"));
            Assert.Equal("BotMeat_Red", meat.GetComponent<Renderer>().sharedMaterial.name);
            Assert.Empty(Spawned("Impact_MustardSplatter"));

            // The game's other projectile moves by the same swapped raycast.
            float left = upper.m_integrity;
            // A bare FVRProjectile moving at 300 toward the thigh from 2 in front must also cost
            // integrity within five frames.
            var shell = new GameObject("Projectile").AddComponent<FVRProjectile>();
            shell.transform.position = thigh + scout.transform.forward * 2f;
            shell.m_velocity = -scout.transform.forward * 300f;
            Game.Step(5);
            Assert.True(upper.m_integrity < left);
            Assert.Empty(Spawned("Impact_MustardSplatter"));
        }

        [Fact]
        public void Bullets_AHardHitStaggersWithLoosenedJointsUntilTheStaggerEnds()
        {
            Transform chest = Standing(out Sosig scout);
            SosigLink torso = scout.Links[1];
            Quaternion steady = chest.rotation;

            // A 7.62 round aimed at the torso link's mapped point with zero offset.
            Fire(scout, BodyHitboxes.Map(torso.transform, torso.BodyPart, Vector3.zero), FireArmRoundType.a762);

            // The chest turns more than 1 degree, and the torso rigidbody moves along -forward,
            // away from the side the shot came from.
            Assert.True(Quaternion.Angle(steady, chest.rotation) > 1f);
            Assert.True(Vector3.Dot(torso.R.velocity, -scout.transform.forward) > 0f);
            // During the stagger, the first link's low twist limit is opened to -StaggerLoosen; 40
            // frames later it is back at -20, and the fourth link's swing1 limit is back at 30.
            Assert.Equal(-SoldierSettings.StaggerLoosen.Value, scout.Links[0].J.lowTwistLimit.limit);
            Game.Step(40);
            Assert.Equal(-20f, scout.Links[0].J.lowTwistLimit.limit);
            Assert.Equal(30f, scout.Links[3].J.swing1Limit.limit);
        }

        [Fact]
        public void Hitboxes_IgnoreExplosionsAndHandArmorHitsToTheWearable()
        {
            Game.Start();
            Sosig heavy = Game.Spawn(SosigEnemyID.M_Swat_Heavy, Ahead);
            SoldierPiece piece = Game.Piece(heavy);
            // The first plate-layer hitbox whose target is a wearable; its link is the wearable's
            // L.
            SoldierHitbox plate = piece.GetComponentsInChildren<SoldierHitbox>().First(h => h.Layer == SoldierHitbox.Kind.Plate && h.Target is SosigWearable);
            var link = ((SosigWearable)plate.Target).L;
            float integrity = link.m_integrity;

            // Explosive-class damage, even 1000 blunt, leaves the link's integrity unchanged.
            plate.Damage(new Damage { Class = Damage.DamageClass.Explosive, Dam_Blunt = 1000f, Dam_TotalKinetic = 1000f, strikeDir = Vector3.forward });
            Assert.Equal(integrity, link.m_integrity);

            // The wearable stops what pierces; its link takes the blunt part.
            plate.Damage(new Damage { Class = Damage.DamageClass.Projectile, Dam_Piercing = 1000f, Dam_Blunt = 100f, Dam_TotalKinetic = 1100f, strikeDir = Vector3.forward });
            // Only the blunt part reaches the link: 100 × DamMult × 0.1, to three decimals, with
            // nothing taken from the 1000 piercing.
            Assert.Equal(integrity - 100f * link.DamMult * 0.1f, link.m_integrity, 3);
        }

        [Fact]
        public void OtherDamage_OnALinkMakesTheBodyFlinchButBulletsOnTheLinkDoNot()
        {
            Transform chest = Standing(out Sosig scout);
            SosigLink torso = scout.Links[1];
            Quaternion steady = chest.rotation;
            // A projectile-class blow of 200 blunt striking to the right, at a point 0.1 forward
            // of the torso link.
            var blow = new Damage
            {
                Class = Damage.DamageClass.Projectile, Dam_Blunt = 200f, Dam_TotalKinetic = 1000f, strikeDir = Vector3.right,
                point = torso.transform.position + Vector3.forward * 0.1f
            };

            torso.Damage(blow);
            Game.Step(2);
            // After two frames the chest stays within 0.05 degrees, while the same blow as melee
            // turns it more than 1 degree.
            Assert.Equal(0f, Quaternion.Angle(steady, chest.rotation), 1);

            blow.Class = Damage.DamageClass.Melee;
            torso.Damage(blow);
            Game.Step(2);
            Assert.True(Quaternion.Angle(steady, chest.rotation) > 1f);
        }

        [Fact]
        public void BulletRays_LogWhenAMoveBulletNoLongerHasExactlyOneRaycast()
        {
            Game.Start();
            // A call to the six-parameter Physics.Raycast, passed twice so Swap sees two raycasts.
            var raycast = new HarmonyLib.CodeInstruction(System.Reflection.Emit.OpCodes.Call,
                typeof(Physics).GetMethods().Single(m => m.Name == "Raycast" && m.GetParameters().Length == 6));
            var swapped = BulletRays.Swap(new[] { raycast, raycast.Clone() }, "Test.MoveBullet").ToList();

            // Both calls are still swapped for SoldierRays.Cast, and the error names the method
            // and the count 2.
            Assert.All(swapped, i => Assert.Equal(typeof(SoldierRays).GetMethod("Cast"), i.operand));
            Assert.Contains("[Error  :Humanoid Soldier] Test.MoveBullet: expected one bullet raycast, swapped 2", Game.Log);
        }
    }
}

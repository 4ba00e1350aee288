/*
 * Checks the engine-facing helpers against geometry whose answers can be worked out by hand: the
 * SoldierRays and Floor raycasts, the Capsules point and segment tests, SoldierRig.Untwist and the
 * Pendulum step. Each test that builds colliders calls Engine.Reset first, makes them through
 * Shape and compares hits by reference with the returned component.
 */
using HumanoidSoldier.Soldier;
using UnityEngine;
using Xunit;

namespace HumanoidSoldier.Tests
{
    // What the plugin's code reads back from the engine, computed from what it set.
    public class EngineTests
    {
        /// <summary>
        /// Returns the collider component rather than its object, so tests can compare it by
        /// reference with hit.collider.
        /// </summary>
        private static T Shape<T>(string name, int layer, Vector3 position) where T : Collider
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        [Fact]
        public void SoldierRays_SkipAHiddenColliderAndStrikeTheOneBehindIt()
        {
            Engine.Reset();
            int agent = LayerMask.NameToLayer("AgentBody");
            var front = Shape<SphereCollider>("Front", agent, new Vector3(0f, 1f, 1f));
            var back = Shape<BoxCollider>("Back", agent, new Vector3(0f, 1f, 3f));
            int mask = LayerMask.GetMask("AgentBody");

            Assert.True(SoldierRays.Cast(new Vector3(0f, 1f, -1f), Vector3.forward, out RaycastHit hit, 10f, mask, QueryTriggerInteraction.Collide));
            Assert.Same(front, hit.collider);
            // Showing the sphere again sits in finally, so it runs even when an assert inside
            // throws.
            SoldierRays.Hide(front);
            try
            {
                Assert.True(SoldierRays.Cast(new Vector3(0f, 1f, -1f), Vector3.forward, out hit, 10f, mask, QueryTriggerInteraction.Collide));
                Assert.Same(back, hit.collider);
                // The box centred at z 3 is met on its near face at z 2.5, so the point is (0, 1,
                // 2.5), the normal faces back toward the ray, and the distance from z -1 is 2.5 -
                // (-1) = 3.5.
                Game.Near(new Vector3(0f, 1f, 2.5f), hit.point);
                Game.Near(Vector3.back, hit.normal);
                Assert.Equal(3.5f, hit.distance, 4);
                // Shifted to x 5, the ray passes beside both colliders, and the miss leaves the
                // hit with no collider.
                Assert.False(SoldierRays.Cast(new Vector3(5f, 1f, -1f), Vector3.forward, out hit, 10f, mask, QueryTriggerInteraction.Collide));
                Assert.Null(hit.collider);
            }
            finally
            {
                SoldierRays.Show(front);
            }
        }

        [Fact]
        public void Floor_LandsOnAGroundBox()
        {
            Engine.Reset();
            var ground = Shape<BoxCollider>("Ground", LayerMask.NameToLayer("Environment"), new Vector3(0f, -0.5f, 0f));
            ground.size = new Vector3(10f, 1f, 10f);
            ground.transform.rotation = Quaternion.Euler(10f, 0f, 0f);

            Assert.True(Floor.Cast(new Vector3(0f, 5f, 0f), Vector3.down, 10f, out RaycastHit hit));
            Assert.Same(ground, hit.collider);
            // The normal follows the box's tilted up rather than world up.
            Game.Near(ground.transform.up, hit.normal);
            // Untilted, the 1-high box centred at y -0.5 has its top at y 0; tilted 10°, a
            // vertical ray through the centre meets the top 0.5 / cos 10° ≈ 0.5077 above the
            // centre, so at y ≈ 0.0077.
            Assert.Equal(0.5f / Mathf.Cos(10f * Mathf.Deg2Rad) - 0.5f, hit.point.y, 4);
            Assert.False(Floor.Cast(new Vector3(20f, 5f, 0f), Vector3.down, 10f, out hit));
        }

        [Fact]
        public void Capsules_InsideAndCrossesFollowATurnedScaledCapsule()
        {
            Engine.Reset();
            var capsule = Shape<CapsuleCollider>("Capsule", 0, new Vector3(1f, 0f, 0f));
            capsule.radius = 0.1f;
            capsule.height = 1f;
            // Direction 1 lays the core along local Y, and the 90° turn about Z swings it onto
            // world X; the scale of 2 makes the height 2 and the radius 0.2, leaving a core 2 - 2
            // × 0.2 = 1.6 long around x 1.
            capsule.direction = 1;
            capsule.transform.rotation = Quaternion.Euler(0f, 0f, 90f);
            capsule.transform.localScale = Vector3.one * 2f;
            // The core now runs along world X from 0.2 to 1.8, with a radius of 0.2.

            Assert.True(Capsules.Inside(capsule, new Vector3(1.5f, 0.1f, 0f), 0.05f, out Vector3 clear));
            // At 0.1 from the core the point is within 0.2 + 0.05, so it counts as inside and is
            // pushed straight out along +Y to 0.25.
            Game.Near(new Vector3(1.5f, 0.25f, 0f), clear);
            Assert.False(Capsules.Inside(capsule, new Vector3(1.5f, 0.3f, 0f), 0.05f, out clear));
            Game.Near(new Vector3(1.5f, 0.3f, 0f), clear);
            // Past the core's end at 1.8 the distance is to the end cap, 2.1 - 1.8 = 0.3, beyond
            // 0.25.
            Assert.False(Capsules.Inside(capsule, new Vector3(2.1f, 0f, 0f), 0.05f, out clear));

            Assert.True(Capsules.Crosses(capsule, new Vector3(1f, 1f, 0.15f), new Vector3(1f, -1f, 0.15f), 0f));
            // The segment's z offset of 0.25 misses the radius of 0.2, but the last argument
            // widens it to 0.3, so the next line crosses.
            Assert.False(Capsules.Crosses(capsule, new Vector3(1f, 1f, 0.25f), new Vector3(1f, -1f, 0.25f), 0f));
            Assert.True(Capsules.Crosses(capsule, new Vector3(1f, 1f, 0.25f), new Vector3(1f, -1f, 0.25f), 0.1f));
        }

        [Fact]
        public void Untwist_LimitsTheTwistAndKeepsTheSwing()
        {
            Quaternion parent = Quaternion.Euler(0f, 30f, 0f);
            Quaternion swing = Quaternion.AngleAxis(40f, Vector3.right);
            Quaternion link = parent * swing * Quaternion.AngleAxis(80f, Vector3.up);

            Quaternion limited = SoldierRig.Untwist(link, parent, 35f);

            // Only the twist is cut, to 35°, and the swing is kept; the angle must round to 0 at
            // one decimal place.
            Assert.Equal(0f, Quaternion.Angle(parent * swing * Quaternion.AngleAxis(35f, Vector3.up), limited), 1);
            Assert.Equal(0f, Quaternion.Angle(link, SoldierRig.Untwist(link, parent, 90f)), 1);
        }

        [Fact]
        public void Pendulum_SwingsABoneDownUnderGravity()
        {
            Engine.Reset();
            var bone = new GameObject("Bone").transform;
            var pendulum = new Pendulum();
            Vector3 arm = Vector3.forward;
            // 150 steps of 0.02 s cover 3 s; each step passes the arm's tip in world space and
            // writes the returned rotation back before the next.
            for (int i = 0; i < 150; i++)
            {
                bone.rotation = pendulum.Swing(bone, bone.position + bone.rotation * arm, 0.02f, 0f);
                // After 11 steps, about 0.22 s, the arm has left the horizontal but not yet
                // reached straight down.
                if (i == 10) Assert.InRange(Vector3.Angle(bone.rotation * arm, Vector3.down), 10f, 89f);
            }
            Assert.InRange(Vector3.Angle(bone.rotation * arm, Vector3.down), 0f, 5f);
        }
    }
}

/*
 * Spawns SWAT Sosigs in a fresh game and checks the soldier built over each from the outside:
 * which SkinnedMeshRenderer modules are shown, where bones end up after stepped frames, how
 * severing or exploding a link splits the body into SoldierPiece objects, how a killed body goes
 * limp, and what the Sosig's effects, decals and shudder become. Bones are reached by name through
 * SoldierPiece.Bone and a Sosig's piece through Game.Piece; the item id and clown mode a test
 * changes are set back in finally.
 */
using System.Linq;
using FistVR;
using HumanoidSoldier.Soldier;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace HumanoidSoldier.Tests
{
    // Jobs 4 to 7, 10 and 11: soldiers, posing, cuts, ragdoll, blood, decals and shudder.
    public class SoldierTests
    {
        private static readonly Vector3 Ahead = new Vector3(0f, 0f, 5f);

        /// <summary>
        /// A module counts as shown when its own object is active; inactive children are searched
        /// too, so shown and hidden modules can be compared.
        /// </summary>
        private static string[] Shown(SoldierPiece piece)
        {
            return piece.GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(s => s.gameObject.activeSelf).Select(s => s.name).ToArray();
        }

        [Fact]
        public void Soldiers_DressOnlyTheEligiblePrefabsAndHideTheirSosig()
        {
            Game.Start();
            Sosig scout = Game.Spawn(SosigEnemyID.M_Swat_Scout, new Vector3(-2f, 0f, 5f));
            Sosig dummy = Game.Spawn(SosigEnemyID.Misc_Dummy, new Vector3(2f, 0f, 5f));

            Assert.True(SoldierBody.HasSoldier(scout));
            Assert.False(SoldierBody.HasSoldier(dummy));
            SoldierPiece piece = Assert.Single(Game.Pieces());
            string[] shown = Shown(piece);
            Assert.Contains("Hands", shown);
            Assert.Contains(shown, s => s.StartsWith("Head_"));
            // The scout's soft vest reads as soft torso armor and is dressed from that gear list.
            Assert.Contains(shown, s => ((JArray)SoldierAssets.Data["gear"]["Torso"]["Soft"]).Any(roll => roll["modules"].Values<string>().Contains(s)));
            // Fewer modules are shown than the piece holds.
            Assert.True(shown.Length < piece.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length);
            Assert.All(scout.Renderers, r => Assert.False(r.enabled));
            Assert.All(dummy.Renderers, r => Assert.True(r.enabled));
            // The game showing the soldier's gear again finds it hidden once more.
            SosigWearable vest = scout.Links[1].m_wearables[0];
            // No frame is stepped, so the renderers are hidden again within the Show call itself.
            vest.Show();
            Assert.All(vest.GetComponentsInChildren<Renderer>(), r => Assert.False(r.enabled));

            // A ray through the Sosig's torso collider passes it by and strikes the soldier.
            Vector3 torso = scout.Links[1].transform.position;
            Assert.True(SoldierRays.Cast(torso + Vector3.back, Vector3.forward, out RaycastHit hit, 2f, AM.PLM, QueryTriggerInteraction.Collide));
            Assert.NotNull(hit.collider.GetComponent<SoldierHitbox>());
            // Ignoring triggers, a plain raycast along the same line still meets the vest's own
            // collider.
            Assert.True(Physics.Raycast(torso + Vector3.back, Vector3.forward, out hit, 2f, AM.PLM, QueryTriggerInteraction.Ignore));
            Assert.Same(scout.Links[1].m_wearables[0], hit.collider.GetComponentInParent<SosigWearable>());
        }

        [Fact]
        public void Soldiers_TurnedOff_LeaveEverySpawnVanilla()
        {
            // A setting is given as a Section.Key = value line, written before the plugin loads.
            Game.Start("Dev.Soldiers = false");
            Sosig scout = Game.Spawn(SosigEnemyID.M_Swat_Scout, Ahead);
            Assert.False(SoldierBody.HasSoldier(scout));
            Assert.Empty(Game.Pieces());
        }

        /// <summary>
        /// The midpoint of the hand and middle_01 bones on the given side.
        /// </summary>
        private static Vector3 Palm(SoldierPiece piece, string side)
        {
            return (piece.Bone("hand" + side).position + piece.Bone("middle_01" + side).position) * 0.5f;
        }

        private static float Thumb(SoldierPiece piece, Transform knife)
        {
            // Positive when the thumb points along the item's forward and negative when it points
            // back, as in a backhand grip.
            return Vector3.Dot(piece.Bone("thumb_01_r").position - piece.Bone("hand_r").position, knife.forward);
        }

        [Fact]
        public void Posing_PinsTheBodyOverTheLinksHoldsTheGunAndPlantsTheFeet()
        {
            Game.Start();
            Sosig scout = Game.Spawn(SosigEnemyID.M_Swat_Scout, Ahead);
            // Thirty frames of 1/60 s give the pose half a second to settle.
            Game.Step(30);
            SoldierPiece piece = Game.Piece(scout);
            var gun = (SosigWeaponPlayerInterface)scout.Hand_Primary.HeldObject.O;

            // The pelvis is pinned 0.25 above link 2, the head within 5 cm of 0.1 above link 0,
            // and each foot stands 6 to 10 cm above the ground.
            Game.Near(scout.Links[2].transform.position + Vector3.up * 0.25f, piece.Bone("pelvis").position);
            Assert.InRange(Vector3.Distance(piece.Bone("head").position, scout.Links[0].transform.position + Vector3.up * 0.1f), 0f, 0.05f);
            foreach (string foot in new[] { "foot_l", "foot_r" })
                Assert.InRange(piece.Bone(foot).position.y, 0.06f, 0.1f);
            // The off hand steadies the raised gun on its foregrip.
            Vector3 support = Palm(piece, "_l");
            // Nearer the foregrip than the grip pose means the left hand holds the front of the
            // gun.
            Assert.True(Vector3.Distance(support, gun.Foregrip.transform.position) < Vector3.Distance(support, gun.PoseOverride.position));

            // Lowered, the gun takes the gripping hand with it, and the off hand lets go.
            Vector3 gunAt = gun.transform.position, handAt = Palm(piece, "_r");
            scout.Hand_Primary.Pose = SosigHand.SosigHandPose.AtRest;
            Game.Step(30);
            // The right palm has moved by the gun's own offset, within 1 cm, while the left has
            // moved at least 20 cm away.
            Assert.InRange(Vector3.Distance(Palm(piece, "_r") - handAt, gun.transform.position - gunAt), 0f, 0.01f);
            Assert.InRange(Vector3.Distance(Palm(piece, "_l"), support), 0.2f, 2f);

            // Knocked over, the legs are laid out from the lower link instead of standing on the ground.
            foreach (SosigLink link in scout.Links.Skip(2))
                link.transform.rotation = Quaternion.AngleAxis(-90f, scout.transform.right) * link.transform.rotation;
            Game.Step(30);
            // With links 2 and on turned -90° about the Sosig's right, the left foot must lie
            // within 10 cm of a fixed point in the lower link's frame.
            Transform lower = scout.Links[3].transform;
            Vector3 laid = lower.position + lower.rotation * new Vector3(-0.1f, 0.08f - 0.3f, -0.02f);
            Assert.InRange(Vector3.Distance(piece.Bone("foot_l").position, laid), 0f, 0.1f);
        }

        [Fact]
        public void Posing_HoldsTheListedKnivesBackhandAndOtherItemsInAFist()
        {
            Game.Start();
            Sosig breacher = Game.Spawn(SosigEnemyID.M_Swat_Breacher, Ahead);
            Game.Step(30);
            SoldierPiece piece = Game.Piece(breacher);
            FVRPhysicalObject knife = breacher.Hand_Primary.HeldObject.O;

            // Backhand: the thumb side of the fist faces back along the blade.
            Assert.True(Thumb(piece, knife.PoseOverride) < 0f);
            // An id missing from the backhand list turns the grip into a fist after 30 frames, so
            // the thumb's sign flips.
            knife.ObjectWrapper.ItemID = "SosigMelee_Unlisted";
            try
            {
                Game.Step(30);
                Assert.True(Thumb(piece, knife.PoseOverride) > 0f);
            }
            finally
            {
                knife.ObjectWrapper.ItemID = "SosigMelee_Kabar";
            }
            // The left hand holds nothing and hangs below the shoulder.
            Assert.True(piece.Bone("hand_l").position.y < piece.Bone("upperarm_l").position.y - 0.4f);
        }

        [Fact]
        public void Cuts_SplitTheBodyAtASeveredJointAndMoveDecalsToThePieceCarryingThem()
        {
            Game.Start();
            Sosig scout = Game.Spawn(SosigEnemyID.M_Swat_Scout, Ahead);
            SoldierPiece whole = Game.Piece(scout);
            string[] dressed = Shown(whole);
            SosigLink upper = scout.Links[2];
            // A blunt hit just behind link 2 leaves a hit decal, which starts under the whole
            // piece.
            upper.Damage(new Damage { Class = Damage.DamageClass.Melee, Dam_Blunt = 100f, point = upper.transform.position + Vector3.back * 0.1f, hitNormal = Vector3.back });
            Transform decal = scout.m_spawnedHitDecals.Last();
            Assert.Same(whole, decal.GetComponentInParent<SoldierPiece>());

            upper.SeverJoint(Damage.DamageClass.Explosive, false);
            // Two frames let the cut take effect before the pieces are counted.
            Game.Step(2);

            SoldierPiece[] pieces = Game.Pieces();
            Assert.Equal(2, pieces.Length);
            SoldierPiece legs = pieces.Single(p => p != whole);
            Assert.True(whole.Carries(SosigLink.SosigBodyPart.Head) && !whole.Carries(SosigLink.SosigBodyPart.UpperLink));
            Assert.True(legs.Carries(SosigLink.SosigBodyPart.LowerLink) && !legs.Carries(SosigLink.SosigBodyPart.Torso));
            Assert.Same(legs, decal.GetComponentInParent<SoldierPiece>());
            // The same seed dresses the new piece as the first, and each hides what the other carries behind stumps.
            Assert.Equal(dressed, Shown(legs));
            // The whole piece switches off its thigh hitbox, as the legs now belong to the other
            // piece; it also gains a Stump, and the legs' skins are bound to a Cut_spine_01 bone.
            Assert.False(whole.Bone("thigh_l").GetComponentInChildren<SoldierHitbox>(true).gameObject.activeSelf);
            Assert.Contains(whole.GetComponentsInChildren<Transform>(), t => t.name == "Stump");
            Assert.Contains(legs.GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(s => s.bones), b => b.name == "Cut_spine_01");
        }

        [Fact]
        public void Cuts_ADestroyedLinkLeavesOnePieceWithoutItsPart()
        {
            Game.Start();
            Sosig scout = Game.Spawn(SosigEnemyID.M_Swat_Scout, Ahead);
            // Exploding link 3 removes the lower leg part without making a second piece.
            scout.Links[3].LinkExplodes(Damage.DamageClass.Projectile);
            Game.Step(2);

            SoldierPiece piece = Assert.Single(Game.Pieces());
            Assert.True(piece.Carries(SosigLink.SosigBodyPart.UpperLink));
            Assert.False(piece.Carries(SosigLink.SosigBodyPart.LowerLink));
            Assert.False(piece.Bone("calf_r").GetComponentInChildren<SoldierHitbox>(true).gameObject.activeSelf);
        }

        [Fact]
        public void Ragdoll_AKilledSosigsBodyGoesLimpAndFadesToTheDeadTone()
        {
            Game.Start();
            Sosig scout = Game.Spawn(SosigEnemyID.M_Swat_Scout, Ahead);
            SoldierPiece piece = Game.Piece(scout);
            Rigidbody chest = piece.Bone("spine_02").GetComponent<Rigidbody>();
            Assert.False(piece.IsLimp);
            // While the Sosig lives, the ragdoll bones are kinematic.
            Assert.True(chest.isKinematic);

            // A killing blow: the body goes limp on the next frame and takes the blow's push.
            scout.Links[1].Damage(new Damage { Class = Damage.DamageClass.Melee, Dam_Blunt = 100f, Dam_TotalKinetic = 1000f, point = chest.position, strikeDir = Vector3.right });
            scout.KillSosig();
            Game.Step();
            Assert.True(piece.IsLimp);
            Assert.False(chest.isKinematic);
            // The blow's kinetic 1000 along +X shows as at least one bone moving faster than 10
            // along X.
            Assert.Contains(piece.GetComponentsInChildren<Rigidbody>(), body => Vector3.Dot(body.velocity, Vector3.right) > 10f);
            Assert.Contains(piece.GetComponentsInChildren<CapsuleCollider>(), c => c.name == "Body" && c.enabled);
            var joint = chest.GetComponent<ConfigurableJoint>();
            // Right after death the spring is above the dead tone scaled by mass; after 120
            // frames, 2 s, it equals that value to three decimal places.
            Assert.True(joint.slerpDrive.positionSpring > SoldierSettings.RagdollDeadTone.Value * chest.mass);
            Game.Step(120);
            Assert.Equal(SoldierSettings.RagdollDeadTone.Value * chest.mass, joint.slerpDrive.positionSpring, 3);

            // A fresh hit pushes the limp bone it lands nearest, and the links follow the ragdoll.
            Transform pelvis = piece.Bone("pelvis");
            scout.Links[2].Damage(new Damage { Class = Damage.DamageClass.Melee, Dam_Blunt = 500f, Dam_TotalKinetic = 2000f, point = pelvis.position, strikeDir = Vector3.forward });
            // Checked before any step, so the push lands within the Damage call.
            Assert.True(Vector3.Dot(pelvis.GetComponent<Rigidbody>().velocity, Vector3.forward) > 0f);
            pelvis.position += Vector3.up;
            Game.Step(2);
            // Lifting the pelvis a metre makes link 2 move upward within two frames, so the links
            // follow the ragdoll.
            Assert.True(scout.Links[2].R.velocity.y > 0f);
        }

        [Fact]
        public void Blood_TheSosigsEffectsAreRedCopiesExceptInClownMode()
        {
            Game.Start();
            Sosig scout = Game.Spawn(SosigEnemyID.M_Swat_Scout, Ahead);
            Sosig prefab = scout.EnemyTemplatePrefab();
            Material red = scout.DamageFX_LargeMustardBurst.GetComponent<Renderer>().sharedMaterial;
            // The red copy keeps the prefab effect's name, and its material's red is over three
            // times its green.
            Assert.Equal(prefab.DamageFX_LargeMustardBurst.name, scout.DamageFX_LargeMustardBurst.name);
            Assert.Equal("Mustard_Red", red.name);
            Assert.True(red.color.r > 3f * red.color.g);
            // With HitDecal swapped for BotMeat, the decal material's name must read BotMeat_Red,
            // so the decal uses the red material.
            Assert.Equal("BotMeat_Red", scout.HitDecalPrefabs[0].GetComponent<Renderer>().sharedMaterial.name.Replace("HitDecal", "BotMeat"));
            Assert.Equal(SoldierGore.BloodImpact, scout.Links[0].GetComponent<PMat>().MatDef.ImpactEffectType);

            // Clown mode is a global option, turned off again in finally whatever the asserts do.
            GM.Options.SimulationOptions.SosigClownMode = true;
            try
            {
                Sosig clown = Game.Spawn(SosigEnemyID.M_Swat_Scout, Vector3.right * 3f);
                Assert.True(SoldierBody.HasSoldier(clown));
                // In clown mode the soldier is still built, but the Sosig keeps the prefab's own
                // effect.
                Assert.Same(prefab.DamageFX_LargeMustardBurst, clown.DamageFX_LargeMustardBurst);
            }
            finally
            {
                GM.Options.SimulationOptions.SosigClownMode = false;
            }
        }

        [Fact]
        public void DecalsAndShudder_StayOnTheBonesAndShudderTakesTheFreshHitsDirection()
        {
            Game.Start();
            Sosig scout = Game.Spawn(SosigEnemyID.M_Swat_Scout, Ahead);
            SosigLink torso = scout.Links[1];
            Vector3 strike = new Vector3(1f, 0f, 1f).normalized;
            torso.Damage(new Damage
            {
                Class = Damage.DamageClass.Melee, Dam_Blunt = 100f, Dam_TotalKinetic = 500f, strikeDir = strike,
                point = torso.transform.position + Vector3.back * 0.15f, hitNormal = Vector3.back
            });
            Transform decal = scout.m_spawnedHitDecals.Last();
            Assert.NotSame(torso.transform, decal.parent);
            // The decal hangs on a soldier bone that PartOf maps back to the torso, not on the
            // Sosig's link.
            Assert.Equal(SosigLink.SosigBodyPart.Torso, Game.Piece(scout).PartOf(decal.parent));

            scout.CoreRB.velocity = Vector3.zero;
            scout.Shudder(1f);
            // With the core at rest, Shudder's push points along the last strike's direction, the
            // angle being 0 to two decimal places.
            Assert.Equal(0f, Vector3.Angle(scout.CoreRB.velocity, strike), 2);
        }
    }
}

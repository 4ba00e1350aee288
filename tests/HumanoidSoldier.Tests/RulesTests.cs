/*
 * Pins down the decision rules with hand-built inputs, then checks them on spawned soldiers.
 * HitReactions and GearRules are fed literal numbers and ArmorLayers.Piece boxes; GearRules.Read
 * takes four lists of pieces, the second feeding the torso readings and the third and fourth the
 * legs, and Keys turns a Reading into the gear-list keys for one region. The last two tests start
 * a game, spawn SWAT templates and read SoldierArmor and SoldierRays against their real hitboxes.
 */
using System.Collections.Generic;
using System.Linq;
using FistVR;
using HumanoidSoldier.Soldier;
using UnityEngine;
using Xunit;
using Tier = HumanoidSoldier.Soldier.ArmorLayers.Tier;

namespace HumanoidSoldier.Tests
{
    // The decisions the jobs rest on: hit reactions, armor readings, gear keys and which hitbox a ray keeps.
    public class RulesTests
    {
        private static ArmorLayers.Piece Box(Vector3 min, Vector3 max, Tier tier)
        {
            return new ArmorLayers.Piece(min, max, tier);
        }

        /// <summary>
        /// A box 0.34 wide, 0.46 tall and 0.34 deep centred on the link, so it surrounds it on
        /// every side.
        /// </summary>
        private static readonly ArmorLayers.Piece Wrap = Box(new Vector3(-0.17f, -0.23f, -0.17f), new Vector3(0.17f, 0.23f, 0.17f), Tier.Light);

        [Fact]
        public void HitReactions_ScaleCapAndClassifyAHitsStrength()
        {
            // Strength is the first value over the second, 1000 / 2000 = 0.5, capped at 3 (1e6 /
            // 2000 = 500 gives 3), and 0 when the second is 0 rather than a division by it.
            Assert.Equal(0.5f, HitReactions.Strength(1000f, 2000f));
            Assert.Equal(3f, HitReactions.Strength(1e6f, 2000f));
            Assert.Equal(0f, HitReactions.Strength(1000f, 0f));
            Assert.Equal(HitReactions.Reaction.None, HitReactions.Classify(0.01f, 0.8f));
            Assert.Equal(HitReactions.Reaction.Flinch, HitReactions.Classify(0.5f, 0.8f));
            // 0.8 against a threshold of 0.8 already staggers, so the bound is inclusive; 0.01 is
            // too weak for any reaction.
            Assert.Equal(HitReactions.Reaction.Stagger, HitReactions.Classify(0.8f, 0.8f));
            // With true the flinch is scaled, 0.5 × 0.6 = 0.3; with false it comes back as 0.5.
            Assert.Equal(0.3f, HitReactions.Flinch(0.5f, true, 0.6f), 5);
            Assert.Equal(0.5f, HitReactions.Flinch(0.5f, false, 0.6f));
        }

        [Fact]
        public void GearRules_ReadWrapsAsShellsAndPartialGearAsPlatesBackpacksAndShoulders()
        {
            // The plate covers only the front, z 0.1 to 0.2, and the pack only the back, z -0.3 to
            // -0.1, so neither surrounds the link as the wrap does.
            var plate = Box(new Vector3(-0.17f, -0.15f, 0.1f), new Vector3(0.17f, 0.2f, 0.2f), Tier.Heavy);
            var pack = Box(new Vector3(-0.15f, -0.1f, -0.3f), new Vector3(0.15f, 0.2f, -0.1f), Tier.None);
            var none = new List<ArmorLayers.Piece>();
            // The torso list holds the Light wrap, the Heavy front plate and the None-tier pack
            // behind, read as shell, plates and backpack.
            GearRules.Reading reading = GearRules.Read(new IList<ArmorLayers.Piece>[] { none, new[] { Wrap, plate, pack }, new[] { Wrap }, none });

            Assert.Equal(Tier.Light, reading.TorsoShell);
            Assert.Equal(Tier.Heavy, reading.TorsoPlates);
            Assert.True(reading.Backpack);
            Assert.False(reading.LeftShoulder);
            Assert.Equal(Tier.Light, reading.UpperShell);
            Assert.Equal(new[] { "Hard", "Bottom", "Backpack" }, GearRules.Keys(GearRules.Region.Torso, reading));
            // The legs have only a Light wrap on the third list, which yields no leg key; a Medium
            // one on the fourth gives Armored below.
            Assert.Empty(GearRules.Keys(GearRules.Region.Legs, reading));
            Assert.Equal(new[] { "Bare" }, GearRules.Keys(GearRules.Region.Head, reading));

            // Medium gear reaching the shoulder spot counts for it; the light wrap alone reads as soft.
            var pad = Box(new Vector3(-0.2f, 0.1f, -0.05f), new Vector3(-0.1f, 0.2f, 0.2f), Tier.Medium);
            // The pad sits at negative x and high up, y 0.1 to 0.2, where the left shoulder is
            // read.
            reading = GearRules.Read(new IList<ArmorLayers.Piece>[] { none, new[] { Wrap, pad }, none, none });
            Assert.True(reading.LeftShoulder);
            Assert.Equal(new[] { "Hard", "ShoulderLeft" }, GearRules.Keys(GearRules.Region.Torso, reading));
            reading = GearRules.Read(new IList<ArmorLayers.Piece>[] { none, new[] { Wrap }, none, new[] { Box(Wrap.Min, Wrap.Max, Tier.Medium) } });
            Assert.Equal(new[] { "Soft" }, GearRules.Keys(GearRules.Region.Torso, reading));
            Assert.Equal(new[] { "Armored" }, GearRules.Keys(GearRules.Region.Legs, reading));
        }

        [Fact]
        public void GearRules_HeadKeysFollowCrownFaceAndEyes()
        {
            ArmorLayers.Coverage Covered(Tier tier) => new ArmorLayers.Coverage { Covered = true, Tier = tier };
            var heavy = new GearRules.Reading { Crown = Covered(Tier.Heavy), Face = Covered(Tier.Light) };
            var goggles = new GearRules.Reading { Crown = Covered(Tier.Medium), Eyes = Covered(Tier.Mask) };
            var hat = new GearRules.Reading { Brim = Covered(Tier.None), Face = Covered(Tier.Mask) };

            Assert.Equal(new[] { "Heavy", "Visor" }, GearRules.Keys(GearRules.Region.Head, heavy));
            Assert.Equal(new[] { "MediumGoggles" }, GearRules.Keys(GearRules.Region.Head, goggles));
            Assert.Equal(new[] { "Hat", "Mask" }, GearRules.Keys(GearRules.Region.Head, hat));
        }

        [Fact]
        public void SoldierArmor_ReadsEachTemplatesWornGearByMaterial()
        {
            Game.Start();
            Sosig scout = Game.Spawn(SosigEnemyID.M_Swat_Scout, Vector3.left * 3f);
            Sosig heavy = Game.Spawn(SosigEnemyID.M_Swat_Heavy, Vector3.zero);
            Sosig breacher = Game.Spawn(SosigEnemyID.M_Swat_Breacher, Vector3.right * 3f);

            // ToString puts every reading on one line, so each expected string fixes a template's
            // head, torso and leg readings at once.
            Assert.Equal("head crown None face None eyes None, torso shell Light plates None, legs shells None/None plates None",
                new SoldierArmor(scout).Reading.ToString());
            Assert.Equal("head crown Medium hat face None eyes None, torso shell None plates Heavy, legs shells Medium/Medium plates None",
                new SoldierArmor(heavy).Reading.ToString());
            Assert.Equal(Tier.Mask, new SoldierArmor(breacher).Reading.Face.Tier);
            // A mask protects only while it passes less than full blunt damage.
            breacher.Links[0].m_wearables[0].BluntDamageTransmission = 1f;
            Assert.Equal(Tier.None, new SoldierArmor(breacher).Reading.Face.Tier);
            // The heavy's front plate is copied as a plate hitbox; the scout's vest becomes torso shells.
            Assert.Contains(Game.Piece(heavy).GetComponentsInChildren<SoldierHitbox>(), h => h.Layer == SoldierHitbox.Kind.Plate && h.Tier == Tier.Heavy);
            Assert.Contains(Game.Piece(scout).GetComponentsInChildren<SoldierHitbox>(), h => h.Layer == SoldierHitbox.Kind.Shell && h.Tier == Tier.Light);
        }

        [Fact]
        public void SoldierRays_FromInsideAHitboxPassItsTwinButNeverAPlate()
        {
            Game.Start();
            Sosig heavy = Game.Spawn(SosigEnemyID.M_Swat_Heavy, Vector3.zero);
            Vector3 inside = Game.Piece(heavy).Bone("spine_03").position;

            // Down from inside the chest, the overlapping flesh of the same link is passed by for the hips below.
            var hits = new RaycastHit[64];
            // A plain RaycastNonAlloc, kept to soldier hitboxes and sorted by distance, shows what
            // the ray meets first when nothing is passed by: the flesh hitbox around the origin.
            RaycastHit plain = hits.Take(Physics.RaycastNonAlloc(inside, Vector3.down, hits, 1f, AM.PLM, QueryTriggerInteraction.Collide))
                .Where(h => h.collider.GetComponent<SoldierHitbox>() != null).OrderBy(h => h.distance).First();
            SoldierHitbox twin = plain.collider.GetComponent<SoldierHitbox>();
            Assert.Equal(SoldierHitbox.Kind.Flesh, twin.Layer);
            // SoldierRays.Cast passes that hitbox's target by, so its hit belongs to another
            // target and lies further along.
            Assert.True(SoldierRays.Cast(inside, Vector3.down, out RaycastHit hit, 1f, AM.PLM, QueryTriggerInteraction.Collide));
            Assert.NotEqual(twin.Target, hit.collider.GetComponent<SoldierHitbox>().Target);
            Assert.True(hit.distance > plain.distance);
            // Forward, the front plate is struck from inside the chest.
            Assert.True(SoldierRays.Cast(inside, heavy.transform.forward, out hit, 1f, AM.PLM, QueryTriggerInteraction.Collide));
            Assert.Equal(SoldierHitbox.Kind.Plate, hit.collider.GetComponent<SoldierHitbox>().Layer);
        }
    }
}

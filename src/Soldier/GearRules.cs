/*
 * Read turns the armor pieces of four links into one Reading, and Keys then maps a region plus
 * that Reading to gear words. The links array is indexed by Head, Torso, Upper and Lower, so it
 * needs at least four entries.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    // How worn gear reads to the flinch sounds, from the armor pieces on each
    // link.
    internal static class GearRules
    {
        public enum Region { Head, Torso, Legs }

        public struct Reading
        {
            public ArmorLayers.Coverage Crown;
            public ArmorLayers.Coverage Brim;
            public ArmorLayers.Coverage Face;
            public ArmorLayers.Coverage Eyes;
            public ArmorLayers.Tier TorsoShell;
            public ArmorLayers.Tier TorsoPlates;
            public bool LeftShoulder, RightShoulder;
            public bool Backpack;
            public bool Pouches;
            public ArmorLayers.Tier UpperShell, LowerShell, LegPlates;

            /// <summary>
            /// The hat flag shows when either the crown or the brim probes are covered.
            /// </summary>
            public override string ToString()
            {
                return string.Format(
                    "head crown {0}{1} face {2} eyes {3}, torso shell {4} plates {5}, legs shells {6}/{7} plates {8}",
                    Crown.Tier, Crown.Covered || Brim.Covered ? " hat" : "", Face.Tier, Eyes.Tier,
                    TorsoShell, TorsoPlates, UpperShell, LowerShell, LegPlates);
            }
        }

        // Links: 0 head, 1 torso, 2 upper legs, 3 lower legs.
        public const int Head = 0, Torso = 1, Upper = 2, Lower = 3;

        public static Reading Read(IList<ArmorLayers.Piece>[] links)
        {
            // Wrapping pieces are removed before the split, so a vest that closes around the torso
            // never counts as front or back gear.
            ArmorLayers.SplitBack(
                ArmorLayers.Partial(links[Torso]), out var front, out var back);

            // Only medium gear and up counts for the shoulders.
            const ArmorLayers.Tier GearWeight = ArmorLayers.Tier.Medium;
            // Shoulders count only Medium and heavier front pieces, so a light rig that reaches a
            // shoulder probe does not count.
            var torsoGear = ArmorLayers.AtLeast(front, GearWeight);

            // Leg gear pools the non-wrapping pieces of both leg links.
            var legs = ArmorLayers.Partial(links[Upper]);
            legs.AddRange(ArmorLayers.Partial(links[Lower]));

            // This pool only feeds Pouches: any Light piece in front torso gear or leg gear.
            var plates = new List<ArmorLayers.Piece>(front);
            plates.AddRange(legs);

            // The shells read every piece on a link, wrapping ones included, while TorsoPlates and
            // LegPlates read only the partial pieces. Single-probe zones need 0.5 of one spot, so
            // one covered spot is enough.
            return new Reading
            {
                Crown = ArmorLayers.Zone(links[Head], ArmorLayers.Crown),
                Brim = ArmorLayers.Zone(links[Head], ArmorLayers.Brim),
                Face = ArmorLayers.Zone(links[Head], ArmorLayers.Face),
                Eyes = ArmorLayers.Zone(links[Head], ArmorLayers.Eyes),
                TorsoShell = ArmorLayers.Shell(links[Torso]),
                TorsoPlates = ArmorLayers.Strongest(front),
                LeftShoulder = ArmorLayers.Zone(torsoGear, ArmorLayers.LeftShoulder).Covered,
                RightShoulder = ArmorLayers.Zone(torsoGear, ArmorLayers.RightShoulder).Covered,
                Backpack = ArmorLayers.Zone(back, ArmorLayers.Back).Covered,
                Pouches = plates.Exists(piece => piece.Tier == ArmorLayers.Tier.Light),
                UpperShell = ArmorLayers.Shell(links[Upper]),
                LowerShell = ArmorLayers.Shell(links[Lower]),
                LegPlates = ArmorLayers.Strongest(legs)
            };
        }

        // Gear words per region, hats before faces and torsos before pouches.
        public static List<string> Keys(Region region, Reading reading)
        {
            // Any region other than Head or Torso falls through to Legs.
            switch (region)
            {
                case Region.Head: return HeadKeys(reading);
                case Region.Torso: return TorsoKeys(reading);
                default: return LegKeys(reading);
            }
        }

        private static List<string> HeadKeys(Reading reading)
        {
            var keys = new List<string>();
            // A Mask-tier crown counts as no crown, so it can still read as Hat through coverage
            // alone.
            var crown = reading.Crown.Covered && reading.Crown.Tier >= ArmorLayers.Tier.Light
                ? reading.Crown.Tier : ArmorLayers.Tier.None;
            var hat = reading.Crown.Covered || reading.Brim.Covered;
            var armoredFace = reading.Face.Covered && reading.Face.Tier >= ArmorLayers.Tier.Light;
            var maskedFace = reading.Face.Covered && reading.Face.Tier == ArmorLayers.Tier.Mask;
            // Goggles count only when the face is not already armored or masked.
            var gogglesOver = reading.Eyes.Covered && reading.Eyes.Tier >= ArmorLayers.Tier.Mask
                && !armoredFace && !maskedFace;

            // A heavy helmet returns early and never adds Hat, Goggles or FaceArmor. For example,
            // a Heavy crown with Light face coverage gives Heavy, Visor.
            if (crown == ArmorLayers.Tier.Heavy)
            {
                keys.Add("Heavy");
                if (armoredFace || gogglesOver) keys.Add("Visor");
                if (maskedFace) keys.Add("Mask");
                return keys;
            }

            // The tier's enum name gets a suffix, so a Medium crown with goggles becomes
            // MediumGoggles.
            if (crown != ArmorLayers.Tier.None)
                keys.Add(crown + (gogglesOver ? "Goggles" : ""));
            else
            {
                keys.Add(hat ? "Hat" : "Bare");
                if (gogglesOver) keys.Add("Goggles");
            }

            // Face armor wins over a mask when both could apply.
            if (armoredFace) keys.Add("FaceArmor");
            else if (maskedFace) keys.Add("Mask");
            return keys;
        }

        private static List<string> TorsoKeys(Reading reading)
        {
            var keys = new List<string>();
            // Hard when either the front plates or the shell reach Medium. A Heavy shell also adds
            // Collar and both shoulders, whatever the shoulder probes say.
            var plate = reading.TorsoPlates >= ArmorLayers.Tier.Medium
                || reading.TorsoShell >= ArmorLayers.Tier.Medium;
            var frame = reading.TorsoShell == ArmorLayers.Tier.Heavy;

            if (plate)
            {
                keys.Add("Hard");
                if (reading.UpperShell >= ArmorLayers.Tier.Light) keys.Add("Bottom");
                if (frame) keys.Add("Collar");
                if (frame || reading.LeftShoulder) keys.Add("ShoulderLeft");
                if (frame || reading.RightShoulder) keys.Add("ShoulderRight");
            }
            else if (reading.TorsoShell >= ArmorLayers.Tier.Light) keys.Add("Soft");
            else if (reading.Pouches) keys.Add("Pouches");

            // Backpack is added on its own, after whichever torso word was chosen.
            if (reading.Backpack) keys.Add("Backpack");
            return keys;
        }

        private static List<string> LegKeys(Reading reading)
        {
            var keys = new List<string>();
            // Any leg measure at Medium or above gives Armored; otherwise the list comes back
            // empty.
            if (reading.UpperShell >= ArmorLayers.Tier.Medium
                || reading.LowerShell >= ArmorLayers.Tier.Medium
                || reading.LegPlates >= ArmorLayers.Tier.Medium)
                keys.Add("Armored");
            return keys;
        }
    }
}

/*
 * Holds the rig's tunable numbers as BepInEx config entries, one static field each, grouped into
 * config sections for pinning, legs, arms, hitboxes, reactions and ragdoll. Bind must run with the
 * plugin's ConfigFile before anything reads them, because every field stays null until then.
 * Readers such as SoldierRig's Pose read Value on each call rather than keeping a copy, so the
 * current setting applies on the next pose. The per-hold grip entries are built in a loop whose
 * index doubles as a SoldierArm.Grip value, which ties GripHolds to that enum's order.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    internal static class SoldierSettings
    {
        /// <summary>
        /// All four pinning entries default to zero, which adds nothing. The position is added to
        /// the rest offset before upperRotation turns it, and each rotation passes through
        /// Quaternion.Euler, which gives identity at zero. For example, PelvisPosition (0, 0.05, 0)
        /// lifts the pelvis 5 cm along the upper link's up axis.
        /// </summary>
        public static ConfigEntry<Vector3> PelvisPosition;
        public static ConfigEntry<Vector3> PelvisRotation;
        public static ConfigEntry<Vector3> ChestRotation;
        public static ConfigEntry<Vector3> HeadRotation;

        /** Per hold, in the order of GripHolds, in the item's frame. */
        public static ConfigEntry<Vector3>[] GripPosition;
        /// <summary>
        /// Same length and order as GripPosition, and null until Bind fills it.
        /// </summary>
        public static ConfigEntry<Vector3>[] GripRotation;

        public static ConfigEntry<float> FingerCurl;
        public static ConfigEntry<float> ArmSway;
        public static ConfigEntry<float> SupportReach;

        public static ConfigEntry<float> FootHeight;
        public static ConfigEntry<float> StepDistance;
        public static ConfigEntry<float> StepHeight;
        public static ConfigEntry<float> StepTime;
        public static ConfigEntry<float> StepLead;

        public static ConfigEntry<float> LimbDamage;
        public static ConfigEntry<float> HeadPadding;

        public static ConfigEntry<float> ReactionEnergy;
        public static ConfigEntry<float> StaggerAt;
        public static ConfigEntry<float> ArmorFlinch;
        public static ConfigEntry<float> FlinchKick;
        public static ConfigEntry<float> FlinchStiffness;
        public static ConfigEntry<float> StaggerPush;
        public static ConfigEntry<float> StaggerLoosen;
        public static ConfigEntry<float> StaggerTime;
        public static ConfigEntry<float> KnockPush;

        public static ConfigEntry<float> RagdollTone;
        public static ConfigEntry<float> RagdollDeadTone;
        public static ConfigEntry<float> RagdollDamping;
        public static ConfigEntry<float> RagdollToneFade;

        /// <summary>
        /// Every call reassigns all fields with new entries. The section and key passed to
        /// config.Bind identify the entry in the config file, so renaming either one leaves a saved
        /// value behind and the default applies again.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            PelvisPosition = config.Bind("Pinning", "PelvisPosition", Vector3.zero,
                "Extra pelvis offset in meters, in the UpperLink's frame");
            PelvisRotation = config.Bind("Pinning", "PelvisRotation", Vector3.zero,
                "Extra pelvis rotation in degrees");
            ChestRotation = config.Bind("Pinning", "ChestRotation", Vector3.zero,
                "Extra chest rotation in degrees");
            HeadRotation = config.Bind("Pinning", "HeadRotation", Vector3.zero,
                "Extra head rotation in degrees");

            // StepTime is in seconds and StepLead counts step times, so at the defaults a foot at
            // a standstill aims 0.5 × 0.35 = 0.175 s of body motion ahead.
            FootHeight = config.Bind("Legs", "FootHeight", 0f,
                "Extra height in meters of each planted ankle above the ground");
            StepDistance = config.Bind("Legs", "StepDistance", 0.2f,
                "Meters a planted foot can fall behind its spot before it steps");
            StepHeight = config.Bind("Legs", "StepHeight", 0.1f,
                "Meters a stepping foot lifts at the top of its arc");
            StepTime = config.Bind("Legs", "StepTime", 0.35f,
                "Seconds a step takes at a standstill, shortening toward running speed");
            StepLead = config.Bind("Legs", "StepLead", 0.5f,
                "How many step times ahead of the body a foot aims, so it lands in front of where the body is headed");

            SupportReach = config.Bind("Arms", "SupportReach", 1.5f,
                "A steadying hand straightens toward a grip out of reach and lets go only past this many arm lengths");
            ArmSway = config.Bind("Arms", "ArmSway", 80f,
                "Spring pulling an empty arm back to its rest pose while the body stands; lower flops more, 0 hangs limp");
            FingerCurl = config.Bind("Arms", "FingerCurl", 1f,
                "Scale on how far a holding hand curls its fingers; 0 leaves them in the rest pose");

            LimbDamage = config.Bind("Hitboxes", "LimbDamage", 0.5f,
                "Scale on the damage a hit on an arm or leg passes to the Sosig link it rides on");

            ReactionEnergy = config.Bind("Reactions", "Energy", 2000f,
                "Kinetic damage of a hit that lands with a strength of one, about a full-power rifle round");
            StaggerAt = config.Bind("Reactions", "StaggerAt", 0.8f,
                "Strength from which a hit staggers a soldier in control instead of only making it flinch");
            ArmorFlinch = config.Bind("Reactions", "ArmorFlinch", 0.6f,
                "Scale on the flinch of a hit armor took; armor takes the sting out but not the shove");
            FlinchKick = config.Bind("Reactions", "FlinchKick", 6f,
                "Turning speed in radians per second a hit of strength one kicks the spine and head with");
            FlinchStiffness = config.Bind("Reactions", "FlinchStiffness", 150f,
                "Spring pulling a flinch back; higher recovers faster");
            StaggerPush = config.Bind("Reactions", "StaggerPush", 25f,
                "Push in kilogram meters per second a staggering hit of strength one gives the Sosig link it lands on");
            StaggerLoosen = config.Bind("Reactions", "StaggerLoosen", 25f,
                "Degrees a stagger lets the Sosig's joints bend while it lasts");
            StaggerTime = config.Bind("Reactions", "StaggerTime", 0.5f,
                "Seconds a stagger loosens the Sosig's joints");
            KnockPush = config.Bind("Reactions", "KnockPush", 60f,
                "Push in kilogram meters per second a hit of strength one gives a limp body, and a body it knocks down or kills");

            RagdollTone = config.Bind("Ragdoll", "Tone", 8f,
                "Spring per kilogram holding a knocked down body's joints toward the rest pose; higher holds the body together more");
            RagdollDeadTone = config.Bind("Ragdoll", "DeadTone", 1f,
                "Spring per kilogram a dead body's joints fade to, so it slumps");
            RagdollDamping = config.Bind("Ragdoll", "Damping", 1f,
                "Damping per kilogram on a limp body's joints, so limbs settle instead of flailing");
            RagdollToneFade = config.Bind("Ragdoll", "ToneFade", 1.5f,
                "Seconds a dying body takes to lose its tone");

            HeadPadding = config.Bind("Hitboxes", "HeadPadding", 0.03f,
                "Meters the head hitbox reaches past the skull; 0 matches the visible head, 0.055 matches the vanilla head's width");

            // GripHolds is set by a static field initializer, so it already holds its strings when
            // Bind runs, even though it is declared further down.
            var holds = GripHolds;
            GripPosition = new ConfigEntry<Vector3>[holds.Length];
            GripRotation = new ConfigEntry<Vector3>[holds.Length];
            for (var i = 0; i < holds.Length; i++)
            {
                // The key prefix is the enum name of index i, so hold 0 is named after
                // SoldierArm.Grip value 0. An index the enum does not define would give a numeric
                // name instead.
                var name = ((SoldierArm.Grip)i).ToString();
                // The hold text is spliced into the description, so for hold 2 it reads "Extra
                // offset in meters of a hand steadying a gun on its foregrip".
                GripPosition[i] = config.Bind("Arms", name + "GripPosition", Vector3.zero,
                    "Extra offset in meters of a hand " + holds[i] + ", in the item's frame (x right, y up, z forward), for the right hand and mirrored for the left");
                GripRotation[i] = config.Bind("Arms", name + "GripRotation", Vector3.zero,
                    "Extra rotation in degrees of a hand " + holds[i] + ", for the right hand and mirrored for the left");
            }
        }

        /// <summary>
        /// Entry i describes the hold whose SoldierArm.Grip value is i, and the array's length sets
        /// how many pairs of grip entries Bind creates.
        /// </summary>
        private static readonly string[] GripHolds =
        {
            "holding a gun",
            "holding anything else in a fist",
            "steadying a gun on its foregrip",
            "cupping a pistol grip",
            "holding a knife backhand"
        };
    }
}

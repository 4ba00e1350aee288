using UnityEngine;

namespace HumanoidSoldier.Soldier
{
    // What a hit asks of the body. These are the decisions only, kept free of
    // API calls so they can be checked without the game running.
    internal static class HitReactions
    {
        public enum Reaction { None, Flinch, Stagger }

        private const float MaxStrength = 3f;
        private const float Least = 0.02f;

        // Kinetic energy as a multiple of `energyScale`, capped at 3.
        public static float Strength(float kinetic, float energyScale)
        {
            // A zero or negative scale yields 0 rather than dividing.
            if (energyScale <= 0f || kinetic <= 0f) return 0f;
            // For example, kinetic 500 at scale 200 gives 2.5. Kinetic 1000 gives 5, capped to 3.
            return Mathf.Min(kinetic / energyScale, MaxStrength);
        }

        public static float Flinch(float strength, bool armored, float armorFlinch)
        {
            return armored ? strength * armorFlinch : strength;
        }

        public static Reaction Classify(float strength, float staggerAt)
        {
            // Below 0.02 nothing happens. The stagger threshold is inclusive, so a staggerAt at or
            // under 0.02 makes every reaction a stagger.
            if (strength < Least) return Reaction.None;
            return strength >= staggerAt ? Reaction.Stagger : Reaction.Flinch;
        }
    }
}

using FistVR;

namespace HumanoidSoldier.Soldier
{
    // Which sosigs the mod is for, by the name of their root prefab.
    internal static class Eligibility
    {
        private static readonly string[] AllowedPrefabs =
        {
            "SosigBody",
            "SosigBody_Operator"
        };

        public static string PrefabName(Sosig sosig)
        {
            // Unity appends "(Clone)" to instantiated copies. The match is exact and
            // case-sensitive.
            return sosig.transform.root.name.Replace("(Clone)", "").Trim();
        }

        public static bool IsEligible(Sosig sosig)
        {
            return System.Array.IndexOf(AllowedPrefabs, PrefabName(sosig)) >= 0;
        }
    }
}

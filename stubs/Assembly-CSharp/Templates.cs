// Stand-in for the game's Assembly-CSharp: item records, enemy templates, configs and outfits.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    public enum SosigEnemyID { M_Swat_Scout, M_Swat_Heavy, M_Swat_Breacher, Misc_Dummy }

    public enum SosigEnemyCategory { Soldier, Misc }

    // An item's record: its ID and the prefab it stands for.
    public class FVRObject : ScriptableObject
    {
        public string ItemID;
        public GameObject Asset;

        public GameObject GetGameObject() { return Asset; }
    }

    public class SosigEnemyTemplate : ScriptableObject
    {
        public SosigEnemyID SosigEnemyID;
        public SosigEnemyCategory SosigEnemyCategory;
        public string DisplayName;
        public List<FVRObject> SosigPrefabs = new List<FVRObject>();
        public List<SosigConfigTemplate> ConfigTemplates = new List<SosigConfigTemplate>();
        public List<SosigOutfitConfig> OutfitConfig = new List<SosigOutfitConfig>();
        public List<FVRObject> WeaponOptions = new List<FVRObject>();
        public List<FVRObject> WeaponOptions_Secondary = new List<FVRObject>();
        public List<FVRObject> WeaponOptions_Tertiary = new List<FVRObject>();
        public float SecondaryChance, TertiaryChance;
    }

    public class SosigConfigTemplate : ScriptableObject
    {
        public List<float> LinkDamageMultipliers = new List<float>();
        public List<float> LinkStaggerMultipliers = new List<float>();
        public List<Vector2> StartingLinkIntegrity = new List<Vector2>();
        public bool AppliesDamageResistToIntegrityLoss;
        public bool CanBeSevered = true;
        public float TotalMustard = 100f;
        public float DamMult_Projectile = 1f, DamMult_Explosive = 1f, DamMult_Melee = 1f, DamMult_Piercing = 1f, DamMult_Blunt = 1f,
            DamMult_Cutting = 1f, DamMult_Thermal = 1f, DamMult_Chilling = 1f, DamMult_EMP = 1f;
    }

    public class SosigOutfitConfig : ScriptableObject
    {
        public List<FVRObject> Headwear = new List<FVRObject>(), Facewear = new List<FVRObject>(), Eyewear = new List<FVRObject>(),
            Torsowear = new List<FVRObject>(), Pantswear = new List<FVRObject>(), Pantswear_Lower = new List<FVRObject>(),
            Backpacks = new List<FVRObject>(), TorosDecoration = new List<FVRObject>(), Belt = new List<FVRObject>();
        public float Chance_Headwear, Chance_Facewear, Chance_Eyewear, Chance_Torsowear, Chance_Pantswear, Chance_Pantswear_Lower,
            Chance_Backpacks, Chance_TorosDecoration, Chance_Belt;
        public bool HeadUsesTorsoIndex, PantsUsesTorsoIndex, PantsLowerUsesPantsIndex;
    }
}

/*
 * Spawns a Sosig from an enemy template at a given pose. It picks a random prefab, config and
 * outfit, configures and dresses the body, arms it when weapons are listed, then sets its IFF and
 * a guard-point order at the spawn point. Dress rolls each outfit slot against its chance, and
 * Wear parents a random piece to a body link. The index Wear returns lets headwear and pants reuse
 * the torso choice.
 */
using System.Collections.Generic;
using FistVR;
using UnityEngine;

namespace HumanoidSoldier.Dev
{
    internal static class SosigSpawning
    {
        public static Sosig Spawn(SosigEnemyTemplate template, Vector3 position, Quaternion rotation, int iff)
        {
            // Pick indexes directly, so the prefab, config and outfit lists must each be
            // non-empty.
            GameObject prefab = Pick(template.SosigPrefabs).GetGameObject();
            SosigConfigTemplate cfg = Pick(template.ConfigTemplates);
            SosigOutfitConfig outfit = Pick(template.OutfitConfig);

            var go = Object.Instantiate(prefab, position, rotation);
            Sosig sosig = go.GetComponentInChildren<Sosig>();
            sosig.Configure(cfg);
            Dress(sosig, outfit);

            if (template.WeaponOptions.Count > 0)
            {
                GameObject weapon = Pick(template.WeaponOptions).GetGameObject();
                // The weapon appears 0.1 units above the spawn point.
                SosigWeapon sw = Object.Instantiate(weapon, position + Vector3.up * 0.1f, rotation).GetComponent<SosigWeapon>();
                sw.SetAutoDestroy(true);
                if (sw.Type == SosigWeapon.SosigWeaponType.Gun) sosig.Inventory.FillAmmoWithType(sw.AmmoType);
                sosig.Inventory.Init();
                sosig.Inventory.FillAllAmmo();
                sosig.InitHands();
                sosig.ForceEquip(sw);
            }

            sosig.SetIFF(iff);
            sosig.CurrentOrder = Sosig.SosigOrder.GuardPoint;
            sosig.FallbackOrder = Sosig.SosigOrder.GuardPoint;
            sosig.UpdateGuardPoint(position);
            sosig.SetDominantGuardDirection(rotation * Vector3.forward);
            return sosig;
        }

        private static void Dress(Sosig sosig, SosigOutfitConfig outfit)
        {
            List<SosigLink> links = sosig.Links;
            // Links are used as head 0, torso 1, pants 2 and lower 3, so at least four are needed.
            // A failed torso roll leaves -1, which makes matched slots pick randomly.
            int torsoIndex = Roll(outfit.Chance_Torsowear) ? Wear(outfit.Torsowear, links[1], -1) : -1;
            if (Roll(outfit.Chance_Headwear)) Wear(outfit.Headwear, links[0], outfit.HeadUsesTorsoIndex ? torsoIndex : -1);

            int pantsIndex = outfit.PantsUsesTorsoIndex ? torsoIndex : -1;
            // If the pants roll fails, pantsIndex keeps the torso index or -1, and lower pants can
            // still match it.
            if (Roll(outfit.Chance_Pantswear)) pantsIndex = Wear(outfit.Pantswear, links[2], pantsIndex);
            if (Roll(outfit.Chance_Pantswear_Lower))
                Wear(outfit.Pantswear_Lower, links[3], outfit.PantsLowerUsesPantsIndex ? pantsIndex : -1);

            if (Roll(outfit.Chance_Facewear)) Wear(outfit.Facewear, links[0], -1);
            if (Roll(outfit.Chance_Eyewear)) Wear(outfit.Eyewear, links[0], -1);
            if (Roll(outfit.Chance_Backpacks)) Wear(outfit.Backpacks, links[1], -1);
            if (Roll(outfit.Chance_TorosDecoration)) Wear(outfit.TorosDecoration, links[1], -1);
            if (Roll(outfit.Chance_Belt)) Wear(outfit.Belt, links[2], -1);
        }

        private static int Wear(List<FVRObject> options, SosigLink link, int index)
        {
            if (options == null || options.Count < 1) return -1;
            // A passed index, such as torso choice 2, is reused as is, so the matched list needs
            // at least that many entries.
            int i = index > -1 ? index : Random.Range(0, options.Count);
            GameObject piece = Object.Instantiate(options[i].GetGameObject(), link.transform.position, link.transform.rotation);
            piece.transform.SetParent(link.transform);
            var wearable = piece.GetComponent<SosigWearable>();
            if (wearable != null) wearable.RegisterWearable(link);
            return i;
        }

        /// <summary>
        /// A chance of 0.3 succeeds about 30% of the time.
        /// </summary>
        private static bool Roll(float chance) => Random.Range(0f, 1f) < chance;
        /// <summary>
        /// The integer Range excludes its maximum, so the index is 0 to Count-1.
        /// </summary>
        private static T Pick<T>(List<T> options) => options[Random.Range(0, options.Count)];
    }
}

using System.Collections;
using System.Collections.Generic;
using FistVR;
using HumanoidSoldier.Soldier;
using UnityEngine;
using Valve.Newtonsoft.Json.Linq;

namespace HumanoidSoldier.Dev
{
    // Dumps the damage effects a soldier's sosig holds once its gore is swapped, so the red copies can be checked:
    // each effect's hierarchy, the gib material, and the main texture of each of their materials.
    internal static class EffectsDumper
    {
        /// <summary>
        /// Delay before dumping, as for the hierarchy dump, so the sosig holds its swapped effects.
        /// </summary>
        private const float SettleSeconds = 2f;

        private static readonly HashSet<string> DumpedPrefabs = new HashSet<string>();

        // Runs once per soldier prefab per session.
        public static void OnSosigStarted(Sosig sosig)
        {
            string prefab = Eligibility.PrefabName(sosig);
            if (!DumpedPrefabs.Add(prefab))
                return;
            Plugin.Instance.StartCoroutine(DumpWhenSettled(sosig, prefab));
        }

        private static IEnumerator DumpWhenSettled(Sosig sosig, string prefab)
        {
            yield return new WaitForSeconds(SettleSeconds);
            // A sosig destroyed during the wait leaves its prefab without a file this session.
            if (sosig == null)
                yield break;

            List<Material> materials = new List<Material>();
            JObject damageFX = new JObject
            {
                ["smallMustardBurst"] = Effect(sosig.DamageFX_SmallMustardBurst, materials),
                ["largeMustardBurst"] = Effect(sosig.DamageFX_LargeMustardBurst, materials),
                ["mustardSpoutSmall"] = Effect(sosig.DamageFX_MustardSpoutSmall, materials),
                ["mustardSpoutLarge"] = Effect(sosig.DamageFX_MustardSpoutLarge, materials),
                ["explosion"] = Effect(sosig.DamageFX_Explosion, materials)
            };
            JArray decals = new JArray();
            foreach (GameObject decal in sosig.HitDecalPrefabs)
                decals.Add(Effect(decal, materials));
            JArray gibs = new JArray();
            foreach (GameObject gib in sosig.GibPrefabs)
                gibs.Add(Effect(gib, materials));
            if (sosig.GibMaterial != null && !materials.Contains(sosig.GibMaterial))
                materials.Add(sosig.GibMaterial);

            DumpWriter.Write("effects_" + DumpWriter.FileSafe(prefab) + ".json", new JObject
            {
                ["prefab"] = prefab,
                ["damageFX"] = damageFX,
                ["hitDecals"] = decals,
                ["gibs"] = gibs,
                ["gibMaterial"] = DumpWriter.Material(sosig.GibMaterial)
            });

            // Each material's main texture, where it has one, into a folder named after the dump.
            foreach (Material material in materials)
            {
                Texture texture = material.HasProperty("_MainTex") ? material.GetTexture("_MainTex") : null;
                if (texture != null)
                    Screenshots.CaptureTexture(
                        "effects_" + DumpWriter.FileSafe(prefab) + "/" + DumpWriter.FileSafe(material.name) + ".png", texture);
            }
        }

        // The effect's hierarchy, collecting the materials its renderers draw with.
        private static JObject Effect(GameObject effect, List<Material> materials)
        {
            if (effect == null)
                return null;
            foreach (Renderer renderer in effect.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in renderer.sharedMaterials)
                    if (material != null && !materials.Contains(material))
                        materials.Add(material);
            return HierarchyDumper.Node(effect.transform);
        }
    }
}

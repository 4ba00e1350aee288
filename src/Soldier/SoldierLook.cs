/*
 * Dresses a soldier model from a JSON catalogue. Under a fixed seed it picks a head, base garments
 * and, for each gear region, one roll per kind the reading allows, gathering the names of meshes
 * to show. Gear rolls can drop base garments and tie their modules to the bones they cover. Every
 * skinned mesh under the soldier is then switched on only if its name was gathered, and the
 * returned bone-to-region map drives hitbox armor.
 */
using System.Collections.Generic;
using System.Linq;
using Valve.Newtonsoft.Json.Linq;
using UnityEngine;
using Random = UnityEngine.Random;

namespace HumanoidSoldier.Soldier
{
    internal static class SoldierLook
    {
        // Dresses the soldier from the catalogue with the given seed, leaving
        // the caller's random state as it was, and returns which region's gear
        // covers each bone.
        public static Dictionary<string, GearRules.Region> Apply(Transform soldier, JObject data, GearRules.Reading reading, int seed)
        {
            // Saving and restoring Random.state keeps the seeded picks from disturbing other
            // random users, and since every Pick runs in between, the same seed and catalogue
            // always give the same look.
            Random.State caller = Random.state;
            Random.InitState(seed);
            Dictionary<string, GearRules.Region> covered = Dress(soldier, data, reading);
            Random.state = caller;
            return covered;
        }

        private static Dictionary<string, GearRules.Region> Dress(Transform soldier, JObject data, GearRules.Reading reading)
        {
            JObject look = (JObject)data["base"];
            JToken head = Pick((JArray)look["heads"]);
            string skin = (string)look["hands"];

            // Keyed by slot name so a gear roll's "replaces" value can drop that slot; removing a
            // slot already dropped does nothing.
            Dictionary<string, string> worn = new Dictionary<string, string>
            {
                { "shirts", (string)Pick((JArray)look["shirts"]) },
                { "pants", (string)Pick((JArray)look["pants"]) },
                { "boots", (string)Pick((JArray)look["boots"]) }
            };
            List<string> shown = new List<string> { (string)head["module"], skin };

            JObject gearData = (JObject)data["gear"];
            JObject covers = (JObject)data["covers"];
            Dictionary<string, GearRules.Region> covered = new Dictionary<string, GearRules.Region>();
            // Regions run in this order, so when modules from two regions cover the same bone, the
            // later region wins, e.g. Legs over Torso.
            foreach (GearRules.Region region in new[] { GearRules.Region.Head, GearRules.Region.Torso, GearRules.Region.Legs })
            {
                JObject inRegion = (JObject)gearData[region.ToString()];
                if (inRegion == null)
                {
                    continue;
                }

                foreach (string kind in GearRules.Keys(region, reading))
                {
                    JArray rolls = (JArray)inRegion[kind];
                    if (rolls == null)
                    {
                        continue;
                    }

                    // The order of picks matters: adding or moving any Pick changes which look
                    // every seed produces.
                    JToken roll = Pick(rolls);
                    string replaced = (string)roll["replaces"];
                    if (replaced != null)
                    {
                        worn.Remove(replaced);
                    }

                    foreach (string module in roll["modules"].Values<string>())
                    {
                        shown.Add(module);
                        string covering = (string)covers[module];
                        if (covering != null)
                        {
                            covered[covering] = region;
                        }
                    }
                }
            }

            // Base garments that no gear replaced are worn as well.
            shown.AddRange(worn.Values);

            // Inactive renderers are included, so a mesh hidden by an earlier dressing can be
            // shown again.
            foreach (SkinnedMeshRenderer renderer in soldier.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                renderer.gameObject.SetActive(shown.Contains(renderer.name));
                if (renderer.name == skin)
                {
                    renderer.sharedMaterial = SoldierAssets.Material((string)Pick((JArray)head["hands"]));
                }
            }

            return covered;
        }

        private static JToken Pick(JArray options)
        {
            return options[Random.Range(0, options.Count)];
        }
    }
}

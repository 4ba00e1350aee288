/*
 * Waits until the item manager has its sosig enemy templates loaded, then walks each template and
 * writes one JSON census of templates, wearables and weapons. Template builds each template's
 * entry and, as a side effect, fills two dictionaries keyed by item ID that are shared across all
 * templates. Outfit records which slots, body links and templates use each wearable. Only after
 * every template has been visited does Run turn those records into wearable entries (prefab
 * colliders, meshes, wearable component) and weapon entries (grip poses). Null lists and null
 * items are skipped throughout, so partly filled templates still produce output.
 */
using System.Collections;
using System.Collections.Generic;
using FistVR;
using UnityEngine;
using Valve.Newtonsoft.Json.Linq;

namespace HumanoidSoldier.Dev
{
    internal static class ArmorCensus
    {
        /// <summary>
        /// Coroutine that polls once per frame until IM.Instance exists and its template dictionary
        /// is non-empty. If templates never load, it never finishes and nothing is written. All
        /// output goes out in the single write at the end.
        /// </summary>
        public static IEnumerator Run()
        {
            while (IM.Instance == null || IM.Instance.odicSosigObjsByID.Count == 0)
                yield return null;

            // Keyed by ItemID, so an item used by several templates or slots gets one entry whose
            // usage sets grow with each sighting.
            Dictionary<string, WearableUse> wearables = new Dictionary<string, WearableUse>();
            // Assigned by key, so a later template's object replaces an earlier one stored under
            // the same ItemID.
            Dictionary<string, FVRObject> weapons = new Dictionary<string, FVRObject>();
            JArray templates = new JArray();
            foreach (KeyValuePair<SosigEnemyID, SosigEnemyTemplate> pair in IM.Instance.odicSosigObjsByID)
                templates.Add(Template(pair.Key.ToString(), pair.Value, wearables, weapons));

            // Built only after the template loop, because a wearable's slot, link and template
            // sets are complete only once every outfit has been visited.
            JObject wearableEntries = new JObject();
            foreach (KeyValuePair<string, WearableUse> pair in wearables)
                wearableEntries[pair.Key] = Wearable(pair.Value);

            JObject weaponEntries = new JObject();
            foreach (KeyValuePair<string, FVRObject> pair in weapons)
                weaponEntries[pair.Key] = Weapon(pair.Value);

            DumpWriter.Write("census.json", new JObject
            {
                ["templates"] = templates,
                ["wearables"] = wearableEntries,
                ["weapons"] = weaponEntries,
            });
            Plugin.Log.LogInfo($"Census: {templates.Count} templates, {wearables.Count} wearables, {weapons.Count} weapons");
        }

        private static JObject Template(string id, SosigEnemyTemplate template, Dictionary<string, WearableUse> wearables, Dictionary<string, FVRObject> weapons)
        {
            // All three weapon tiers feed the same dictionary, so the weapons section does not
            // record the tier. Tier membership is kept per template in the ID arrays below.
            List<FVRObject>[] lists = { template.WeaponOptions, template.WeaponOptions_Secondary, template.WeaponOptions_Tertiary };
            foreach (List<FVRObject> list in lists)
                foreach (FVRObject item in NonNull(list))
                    weapons[item.ItemID] = item;
            JArray configs = new JArray();
            foreach (SosigConfigTemplate config in NonNull(template.ConfigTemplates))
                configs.Add(Config(config));
            JArray outfits = new JArray();
            foreach (SosigOutfitConfig oc in NonNull(template.OutfitConfig))
                outfits.Add(Outfit(id, oc, wearables));
            return new JObject
            {
                ["id"] = id,
                ["category"] = template.SosigEnemyCategory.ToString(),
                ["displayName"] = template.DisplayName,
                ["prefabs"] = ItemIds(template.SosigPrefabs),
                ["weapons"] = ItemIds(template.WeaponOptions),
                ["secondaryWeapons"] = ItemIds(template.WeaponOptions_Secondary),
                ["secondaryChance"] = template.SecondaryChance,
                ["tertiaryWeapons"] = ItemIds(template.WeaponOptions_Tertiary),
                ["tertiaryChance"] = template.TertiaryChance,
                ["configs"] = configs,
                ["outfits"] = outfits,
            };
        }

        private static JObject Config(SosigConfigTemplate c)
        {
            JArray integrity = new JArray();
            // StartingLinkIntegrity goes through the Vector2 overload of NonNull. Vector2 is a
            // struct, so the class-constrained overload cannot take it; a null list becomes an
            // empty array.
            foreach (Vector2 v in NonNull(c.StartingLinkIntegrity))
                integrity.Add(DumpWriter.Vec(v));
            return new JObject
            {
                ["name"] = c.name,
                ["linkDamageMultipliers"] = DumpWriter.Floats(c.LinkDamageMultipliers),
                ["linkStaggerMultipliers"] = DumpWriter.Floats(c.LinkStaggerMultipliers),
                ["startingLinkIntegrity"] = integrity,
                ["appliesDamageResistToIntegrityLoss"] = c.AppliesDamageResistToIntegrityLoss,
                ["canBeSevered"] = c.CanBeSevered,
                ["totalMustard"] = c.TotalMustard,
                ["damMult"] = new JObject
                {
                    ["projectile"] = c.DamMult_Projectile,
                    ["explosive"] = c.DamMult_Explosive,
                    ["melee"] = c.DamMult_Melee,
                    ["piercing"] = c.DamMult_Piercing,
                    ["blunt"] = c.DamMult_Blunt,
                    ["cutting"] = c.DamMult_Cutting,
                    ["thermal"] = c.DamMult_Thermal,
                    ["chilling"] = c.DamMult_Chilling,
                    ["emp"] = c.DamMult_EMP,
                },
            };
        }

        private static JObject Outfit(string templateId, SosigOutfitConfig outfit, Dictionary<string, WearableUse> wearables)
        {
            JObject slots = new JObject();
            foreach (Slot slot in Slots(outfit))
            {
                JArray items = new JArray();
                // An item listed twice in one slot appears twice in items. The HashSets in
                // WearableUse still record the slot, link and template only once.
                foreach (FVRObject item in NonNull(slot.Items))
                {
                    items.Add(item.ItemID);
                    // The first sighting creates the record and later ones add to it. Example: a
                    // helmet in the headwear lists of templates A and B ends with Slots
                    // {headwear}, Links {Head}, Templates {A, B}.
                    if (!wearables.TryGetValue(item.ItemID, out WearableUse use))
                    {
                        use = new WearableUse { Object = item };
                        wearables[item.ItemID] = use;
                    }
                    use.Slots.Add(slot.Name);
                    use.Links.Add(slot.Link.ToString());
                    use.Templates.Add(templateId);
                }
                // A slot with no non-null items is left out of the outfit's JSON entirely, chance
                // included.
                if (items.Count > 0)
                {
                    slots[slot.Name] = new JObject
                    {
                        ["chance"] = slot.Chance,
                        ["link"] = slot.Link.ToString(),
                        ["items"] = items,
                    };
                }
            }
            return new JObject { ["name"] = outfit.name, ["slots"] = slots };
        }

        private static JObject Wearable(WearableUse use)
        {
            // The sets are copied to arrays in HashSet enumeration order, which is not sorted.
            JObject entry = new JObject
            {
                ["slots"] = new JArray(new List<string>(use.Slots).ToArray()),
                ["links"] = new JArray(new List<string>(use.Links).ToArray()),
                ["templates"] = new JArray(new List<string>(use.Templates).ToArray()),
            };
            GameObject prefab = use.Object.GetGameObject();
            // Without a prefab, the entry keeps only the usage arrays plus an error. The prefab,
            // wearable, colliders and meshes keys are absent.
            if (prefab == null)
            {
                entry["error"] = "prefab missing";
                return entry;
            }
            Transform root = prefab.transform;
            SosigWearable wearable = prefab.GetComponent<SosigWearable>();
            JArray colliders = new JArray();
            // Passing true includes inactive children. Collider data is expressed relative to the
            // prefab root.
            foreach (Collider c in prefab.GetComponentsInChildren<Collider>(true))
                colliders.Add(DumpWriter.Collider(c, root));
            JArray meshes = new JArray();
            foreach (MeshFilter mf in prefab.GetComponentsInChildren<MeshFilter>(true))
            {
                // Mesh filters with no shared mesh are skipped, so meshes can be shorter than the
                // filter count.
                if (mf.sharedMesh == null) continue;
                meshes.Add(new JObject
                {
                    ["path"] = DumpWriter.PathFrom(mf.transform, root),
                    ["mesh"] = mf.sharedMesh.name,
                    ["pose"] = DumpWriter.Pose(mf.transform, root),
                    ["meshBounds"] = DumpWriter.Bounds(mf.sharedMesh.bounds),
                });
            }
            entry["prefab"] = prefab.name;
            // Set to null when the prefab root itself has no SosigWearable component.
            entry["wearable"] = wearable != null ? DumpWriter.Wearable(wearable, root) : null;
            entry["colliders"] = colliders;
            entry["meshes"] = meshes;
            return entry;
        }

        private static JObject Weapon(FVRObject item)
        {
            GameObject prefab = item.GetGameObject();
            SosigWeapon weapon = prefab != null ? prefab.GetComponent<SosigWeapon>() : null;
            // One early return covers both a missing prefab and a prefab without SosigWeapon; the
            // error text tells the two cases apart.
            if (weapon == null)
                return new JObject { ["error"] = prefab == null ? "prefab missing" : "no SosigWeapon" };
            Transform root = prefab.transform;
            // The foregrip is read only when weapon.O is a SosigWeaponPlayerInterface. Otherwise
            // foregrip is null and foregripActive comes out false.
            SosigWeaponPlayerInterface pi = weapon.O as SosigWeaponPlayerInterface;
            FVRAlternateGrip foregrip = pi != null ? pi.Foregrip : null;
            return new JObject
            {
                ["prefab"] = prefab.name,
                ["type"] = weapon.Type.ToString(),
                ["meleeType"] = weapon.Type == SosigWeapon.SosigWeaponType.Melee ? weapon.MeleeType.ToString() : null,
                ["poseOverride"] = weapon.O != null && weapon.O.PoseOverride != null ? DumpWriter.Pose(weapon.O.PoseOverride, root) : null,
                ["foregrip"] = foregrip != null ? DumpWriter.Pose(foregrip.PoseOverride != null ? foregrip.PoseOverride : foregrip.transform, root) : null,
                ["foregripActive"] = foregrip != null && foregrip.gameObject.activeSelf,
            };
        }

        /// <summary>
        /// Pairs one outfit item list with its JSON key, the body part it is reported under, and
        /// its spawn chance.
        /// </summary>
        private class Slot
        {
            public string Name;
            public SosigLink.SosigBodyPart Link;
            public List<FVRObject> Items;
            public float Chance;

            public Slot(string name, SosigLink.SosigBodyPart link, List<FVRObject> items, float chance)
            {
                Name = name;
                Link = link;
                Items = items;
                Chance = chance;
            }
        }

        /// <summary>
        /// Accumulates every slot name, body link and template ID under which one wearable item
        /// appears across all outfits.
        /// </summary>
        private class WearableUse
        {
            public FVRObject Object;
            public readonly HashSet<string> Slots = new HashSet<string>();
            public readonly HashSet<string> Links = new HashSet<string>();
            public readonly HashSet<string> Templates = new HashSet<string>();
        }

        /// <summary>
        /// Maps the nine outfit lists to fixed keys and body parts: headwear, facewear and eyewear
        /// to Head; torso, backpack and decoration to UpperBody; pants and belt to Lowerbody; lower
        /// pants to Legs. The lists themselves may be null, which Outfit handles through NonNull.
        /// </summary>
        private static Slot[] Slots(SosigOutfitConfig o)
        {
            return new[]
            {
                new Slot("headwear", SosigLink.SosigBodyPart.Head, o.Headwear, o.Chance_Headwear),
                new Slot("facewear", SosigLink.SosigBodyPart.Head, o.Facewear, o.Chance_Facewear),
                new Slot("eyewear", SosigLink.SosigBodyPart.Head, o.Eyewear, o.Chance_Eyewear),
                new Slot("torsowear", SosigLink.SosigBodyPart.UpperBody, o.Torsowear, o.Chance_Torsowear),
                new Slot("backpacks", SosigLink.SosigBodyPart.UpperBody, o.Backpacks, o.Chance_Backpacks),
                new Slot("torsoDecoration", SosigLink.SosigBodyPart.UpperBody, o.TorosDecoration, o.Chance_TorosDecoration),
                new Slot("pantswear", SosigLink.SosigBodyPart.Lowerbody, o.Pantswear, o.Chance_Pantswear),
                new Slot("belt", SosigLink.SosigBodyPart.Lowerbody, o.Belt, o.Chance_Belt),
                new Slot("pantswearLower", SosigLink.SosigBodyPart.Legs, o.Pantswear_Lower, o.Chance_Pantswear_Lower),
            };
        }

        /// <summary>
        /// Nulls are skipped, so the array can be shorter than the source list; duplicate IDs are
        /// kept.
        /// </summary>
        private static JArray ItemIds(List<FVRObject> objects)
        {
            JArray array = new JArray();
            foreach (FVRObject item in NonNull(objects))
                array.Add(item.ItemID);
            return array;
        }

        /// <summary>
        /// Lazy iterator: a null list yields nothing, and null elements are filtered out as
        /// enumeration proceeds.
        /// </summary>
        private static IEnumerable<T> NonNull<T>(List<T> list) where T : class
        {
            if (list == null)
                yield break;
            foreach (T item in list)
                if (item != null) yield return item;
        }

        /// <summary>
        /// Value-type counterpart of the overload above: it only replaces a null list with an empty
        /// one, since Vector2 elements cannot be null.
        /// </summary>
        private static IEnumerable<Vector2> NonNull(List<Vector2> list)
        {
            return list ?? new List<Vector2>();
        }
    }
}

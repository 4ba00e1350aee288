// Stand-in for the game's Assembly-CSharp: its content, built in code. How a prefab is built: as Unity holds one, a
// GameObject asset (GameObject.CreateAsset) that never wakes, updates or gets hit; each child is parented under it
// before its components are added, and only the prefab's instances (Object.Instantiate) run.
using System.Collections.Generic;
using UnityEngine;

namespace FistVR
{
    internal static class Content
    {
        // Link heights above the Sosig's root, in Sosig.Links order.
        private static readonly float[] LinkHeights = { 1.5f, 1.1f, 0.7f, 0.3f };
        private static readonly string[] LinkNames = { "Sosig_Head", "Sosig_Torso", "Sosig_UpperLink", "Sosig_LowerLink" };
        private static readonly float[] LinkMasses = { 4f, 12f, 8f, 6f };
        private static readonly Color Mustard = new Color(0.9f, 0.75f, 0.1f);

        // Each prefab and asset is made once a game; Game.Boot starts a new one.
        internal static readonly Dictionary<string, Object> Made = new Dictionary<string, Object>();

        private static T Once<T>(string key, System.Func<T> make) where T : Object
        {
            if (!Made.TryGetValue(key, out Object made) || made == null) Made[key] = made = make();
            return (T)made;
        }

        internal static List<SosigEnemyTemplate> Templates()
        {
            FVRObject rifle = Weapon("SosigGun_Rifle", SosigWeapon.SosigWeaponType.Gun, FireArmRoundType.a556, true);
            FVRObject pistol = Weapon("SosigGun_Pistol", SosigWeapon.SosigWeaponType.Gun, FireArmRoundType.a9mm, false);
            FVRObject knife = Weapon("SosigMelee_Kabar", SosigWeapon.SosigWeaponType.Melee, FireArmRoundType.a9mm, false);
            // Gear boxes in their link's frame, against the spots armor is read at: a soft vest wraps the torso,
            // a helmet covers the crown, a hard plate the front of the chest, a mask the face; armored legs wrap both leg links.
            FVRObject vest = Wearable("Wearable_SoftVest", MatBallisticType.BallisticWrap, 1f, Vector3.zero, new Vector3(0.34f, 0.46f, 0.34f));
            FVRObject helmet = Wearable("Wearable_Helmet", MatBallisticType.BallisticVest, 1f, new Vector3(0f, 0.26f, 0f), new Vector3(0.3f, 0.1f, 0.3f));
            FVRObject plate = Wearable("Wearable_FrontPlate", MatBallisticType.BallisticPlate, 1f, new Vector3(0f, 0f, 0.17f), new Vector3(0.26f, 0.36f, 0.04f));
            FVRObject mask = Wearable("Wearable_Mask", MatBallisticType.BallisticMask, 0.5f, new Vector3(0f, -0.08f, 0.13f), new Vector3(0.3f, 0.14f, 0.08f));
            FVRObject legs = Wearable("Wearable_LegArmor", MatBallisticType.BallisticVest, 1f, Vector3.zero, new Vector3(0.34f, 0.46f, 0.34f));

            SosigOutfitConfig scout = Outfit("Outfit_Scout");
            Add(scout.Torsowear, vest, ref scout.Chance_Torsowear);
            SosigOutfitConfig heavy = Outfit("Outfit_Heavy");
            Add(heavy.Headwear, helmet, ref heavy.Chance_Headwear);
            Add(heavy.Torsowear, plate, ref heavy.Chance_Torsowear);
            Add(heavy.Pantswear, legs, ref heavy.Chance_Pantswear);
            Add(heavy.Pantswear_Lower, legs, ref heavy.Chance_Pantswear_Lower);
            SosigOutfitConfig breacher = Outfit("Outfit_Breacher");
            Add(breacher.Facewear, mask, ref breacher.Chance_Facewear);
            Add(breacher.Torsowear, vest, ref breacher.Chance_Torsowear);

            SosigConfigTemplate config = Config();
            return new List<SosigEnemyTemplate>
            {
                Template(SosigEnemyID.M_Swat_Scout, SosigEnemyCategory.Soldier, "SWAT Scout", "SosigBody", config, scout, rifle),
                Template(SosigEnemyID.M_Swat_Heavy, SosigEnemyCategory.Soldier, "SWAT Heavy", "SosigBody_Operator", config, heavy, pistol),
                Template(SosigEnemyID.M_Swat_Breacher, SosigEnemyCategory.Soldier, "SWAT Breacher", "SosigBody", config, breacher, knife),
                Template(SosigEnemyID.Misc_Dummy, SosigEnemyCategory.Misc, "Dummy", "SosigBody_Dummy", config, Outfit("Outfit_None"), null),
            };
        }

        private static void Add(List<FVRObject> slot, FVRObject item, ref float chance)
        {
            slot.Add(item);
            chance = 1f;
        }

        private static SosigEnemyTemplate Template(SosigEnemyID id, SosigEnemyCategory category, string displayName, string prefab,
            SosigConfigTemplate config, SosigOutfitConfig outfit, FVRObject weapon)
        {
            var t = ScriptableObject.CreateInstance<SosigEnemyTemplate>();
            t.name = id.ToString();
            t.SosigEnemyID = id;
            t.SosigEnemyCategory = category;
            t.DisplayName = displayName;
            t.SosigPrefabs.Add(Once(prefab, () => Item(prefab, SosigPrefab(prefab))));
            t.ConfigTemplates.Add(config);
            t.OutfitConfig.Add(outfit);
            if (weapon != null) t.WeaponOptions.Add(weapon);
            return t;
        }

        private static SosigOutfitConfig Outfit(string name)
        {
            var outfit = ScriptableObject.CreateInstance<SosigOutfitConfig>();
            outfit.name = name;
            return outfit;
        }

        private static SosigConfigTemplate Config()
        {
            var c = ScriptableObject.CreateInstance<SosigConfigTemplate>();
            c.name = "SosigConfig_Soldier";
            c.TotalMustard = 200f;
            c.LinkDamageMultipliers.AddRange(new[] { 2f, 1f, 0.8f, 0.6f });
            c.LinkStaggerMultipliers.AddRange(new[] { 1f, 1f, 0.8f, 0.6f });
            for (int i = 0; i < 4; i++) c.StartingLinkIntegrity.Add(new Vector2(100f, 100f));
            return c;
        }

        private static FVRObject Item(string id, GameObject prefab)
        {
            var item = ScriptableObject.CreateInstance<FVRObject>();
            item.name = id;
            item.ItemID = id;
            item.Asset = prefab;
            return item;
        }

        private static GameObject Child(Transform parent, string name, Vector3 position)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = position;
            return go;
        }

        private static Material Paint(string name, Color color, bool textured)
        {
            return Once(name, () =>
            {
                var m = new Material(Shader.Find("Standard")) { name = name, color = color };
                if (textured) m.mainTexture = new Texture2D(64, 64) { name = name + "_Tex" };
                return m;
            });
        }

        private static MatDef Def(string name, MatBallisticType ballistic, BallisticImpactEffectType impact)
        {
            return Once(name, () =>
            {
                var def = ScriptableObject.CreateInstance<MatDef>();
                def.name = name;
                def.BallisticType = ballistic;
                def.ImpactEffectType = impact;
                return def;
            });
        }

        private static void Look(GameObject go, Vector3 size, Material material)
        {
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name, bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshRenderer>().sharedMaterial = material;
        }

        // A Sosig: four links on their joints, two hands, an inventory, and its gore.
        private static GameObject SosigPrefab(string name)
        {
            GameObject root = GameObject.CreateAsset(name);
            var links = new SosigLink[4];
            var meshes = new MeshFilter[4];
            var renderers = new Renderer[4];
            MatDef flesh = Def("MatDef_Sosig", MatBallisticType.Flesh, BallisticImpactEffectType.FleshySplatter);
            for (int i = 0; i < 4; i++)
            {
                GameObject go = Child(root.transform, LinkNames[i], Vector3.up * LinkHeights[i]);
                go.layer = LayerMask.NameToLayer("AgentBody");
                var body = go.AddComponent<Rigidbody>();
                body.mass = LinkMasses[i];
                if (i == 0) go.AddComponent<SphereCollider>().radius = 0.15f;
                else
                {
                    var capsule = go.AddComponent<CapsuleCollider>();
                    capsule.radius = 0.14f;
                    capsule.height = 0.42f;
                }
                Look(go, new Vector3(0.3f, 0.42f, 0.3f), Paint("Sosig_Skin", new Color(0.85f, 0.55f, 0.45f), true));
                meshes[i] = go.GetComponent<MeshFilter>();
                renderers[i] = go.GetComponent<MeshRenderer>();
                go.AddComponent<PMat>().MatDef = flesh;
                links[i] = go.AddComponent<SosigLink>();
                links[i].BodyPart = (SosigLink.SosigBodyPart)i;
                links[i].R = body;
                links[i].O = go.AddComponent<FVRPhysicalObject>();
            }
            // Head and upper link hang from the torso, the lower link from the upper one.
            int[] joinedTo = { 1, -1, 1, 2 };
            for (int i = 0; i < 4; i++)
            {
                if (joinedTo[i] < 0) continue;
                var joint = links[i].gameObject.AddComponent<CharacterJoint>();
                joint.connectedBody = links[joinedTo[i]].R;
                joint.anchor = Vector3.up * (i == 0 ? -0.2f : 0.2f);
                joint.lowTwistLimit = new SoftJointLimit { limit = -20f };
                joint.highTwistLimit = new SoftJointLimit { limit = 20f };
                joint.swing1Limit = new SoftJointLimit { limit = 30f };
                joint.swing2Limit = new SoftJointLimit { limit = 30f };
                links[i].J = joint;
            }

            Transform torso = links[1].transform;
            var hands = new List<SosigHand>();
            foreach (bool right in new[] { true, false })
            {
                float side = right ? 1f : -1f;
                var hand = new SosigHand { IsRightHand = right };
                hand.Root = Child(torso, right ? "Hand_Root_R" : "Hand_Root_L", new Vector3(side * 0.2f, 0.25f, 0f)).transform;
                hand.Target = Child(root.transform, right ? "Hand_Target_R" : "Hand_Target_L", Vector3.zero).transform;
                hand.Point_AtRest = Child(torso, right ? "Point_AtRest_R" : "Point_AtRest_L", new Vector3(side * 0.18f, -0.25f, 0.2f)).transform;
                hand.Point_HipFire = Child(torso, right ? "Point_HipFire_R" : "Point_HipFire_L", new Vector3(side * 0.15f, -0.05f, 0.35f)).transform;
                hands.Add(hand);
            }

            GameObject prone = Child(root.transform, "Pose_Prone", new Vector3(0f, 0.3f, 0f));
            var sosig = root.AddComponent<Sosig>();
            sosig.Links.AddRange(links);
            foreach (SosigLink link in links) link.S = sosig;
            sosig.Meshes = meshes;
            sosig.Renderers = renderers;
            sosig.Hands = hands;
            sosig.Inventory.Slots.Add(new SosigInventory.Slot());
            sosig.Inventory.Slots.Add(new SosigInventory.Slot());
            sosig.Agent = root.AddComponent<UnityEngine.AI.NavMeshAgent>();
            sosig.CoreRB = links[1].R;
            sosig.E = root.AddComponent<AIEntity>();
            sosig.E.LM_VisualOcclusionCheck = LayerMask.GetMask("Environment");
            sosig.Pose_Prone = prone.transform;
            sosig.m_poseLocalEulers_Prone = new Vector3(80f, 0f, 0f);

            Material mustard = Paint("Mustard", Mustard, false);
            sosig.DamageFX_SmallMustardBurst = Effect("MustardBurst_Small", mustard);
            sosig.DamageFX_LargeMustardBurst = Effect("MustardBurst_Large", mustard);
            sosig.DamageFX_MustardSpoutSmall = Effect("MustardSpout_Small", mustard);
            sosig.DamageFX_MustardSpoutLarge = Effect("MustardSpout_Large", mustard);
            sosig.DamageFX_Explosion = Effect("SosigExplosion", mustard);
            sosig.HitDecalPrefabs = new[] { Effect("HitDecal_A", Paint("HitDecal", Mustard, true)), Effect("HitDecal_B", Paint("HitDecal", Mustard, true)) };
            sosig.GibPrefabs.Add(Effect("Gib_A", Paint("SosigGib", Mustard, true)));
            sosig.GibMaterial = Paint("SosigGib", Mustard, true);
            return root;
        }

        // An effect, decal or gib: a particle system and what it draws with.
        private static GameObject Effect(string name, Material material)
        {
            return Once(name, () =>
            {
                GameObject go = GameObject.CreateAsset(name);
                go.AddComponent<ParticleSystem>().main.startColor = material.color;
                Look(go, Vector3.one * 0.1f, material);
                return go;
            });
        }

        internal static GameObject[] MeatImpacts()
        {
            Material meat = Paint("BotMeat", Mustard, true);
            return new[] { Effect("VFX_Impact_BotMeat_Small", meat), Effect("VFX_Impact_BotMeat_Medium", meat), Effect("VFX_Impact_BotMeat_Large", meat) };
        }

        // One impact per BallisticImpactEffectType, in its order.
        internal static GameObject[] ImpactEffects()
        {
            return new[]
            {
                Effect("Impact_Generic", Paint("Dust", Color.gray, false)),
                Effect("Impact_MustardSplatter", Paint("Mustard", Mustard, false)),
                Effect("Impact_Sparks", Paint("Sparks", new Color(1f, 0.8f, 0.4f), false)),
                Effect("Impact_Cloth", Paint("Lint", Color.gray, false)),
                Effect("Impact_Dirt", Paint("Dirt", new Color(0.4f, 0.3f, 0.2f), false)),
            };
        }

        private static FVRObject Wearable(string id, MatBallisticType ballistic, float bluntTransmission, Vector3 center, Vector3 size)
        {
            return Once(id, () =>
            {
                GameObject root = GameObject.CreateAsset(id);
                GameObject shell = Child(root.transform, "Collider", center);
                shell.layer = LayerMask.NameToLayer("AgentBody");
                shell.AddComponent<BoxCollider>().size = size;
                shell.AddComponent<PMat>().MatDef = Def("MatDef_" + ballistic, ballistic, BallisticImpactEffectType.Metal);
                Look(shell, size, Paint("Gear", new Color(0.2f, 0.25f, 0.2f), false));
                root.AddComponent<SosigWearable>().BluntDamageTransmission = bluntTransmission;
                return Item(id, root);
            });
        }

        // A gun holds by its grip and, with a foregrip, steadies there; a knife or pistol by its grip alone.
        private static FVRObject Weapon(string id, SosigWeapon.SosigWeaponType type, FireArmRoundType ammo, bool foregrip)
        {
            return Once(id, () =>
            {
                GameObject root = GameObject.CreateAsset(id);
                Transform grip = Child(root.transform, "PoseOverride", new Vector3(0f, -0.04f, -0.08f)).transform;
                Transform muzzle = Child(root.transform, "Muzzle", new Vector3(0f, 0f, type == SosigWeapon.SosigWeaponType.Gun ? 0.4f : 0.2f)).transform;
                GameObject fore = foregrip ? Child(root.transform, "Foregrip", new Vector3(0f, -0.03f, 0.2f)) : null;
                Look(root, new Vector3(0.05f, 0.12f, 0.6f), Paint("Gunmetal", new Color(0.15f, 0.15f, 0.17f), false));
                var weapon = root.AddComponent<SosigWeapon>();
                weapon.Type = type;
                weapon.MeleeType = SosigWeapon.SosigMeleeWeaponType.Bladed;
                weapon.AmmoType = ammo;
                weapon.Muzzle = muzzle;
                FVRPhysicalObject o = type == SosigWeapon.SosigWeaponType.Gun ? root.AddComponent<SosigWeaponPlayerInterface>() : root.AddComponent<FVRPhysicalObject>();
                o.PoseOverride = grip;
                if (fore != null) ((SosigWeaponPlayerInterface)o).Foregrip = fore.AddComponent<FVRAlternateGrip>();
                weapon.O = o;
                o.ObjectWrapper = Item(id, root);
                return o.ObjectWrapper;
            });
        }

        // A round of each type Autopilot fires, its bullet with its own mass (kg) and muzzle speed (m/s).
        internal static List<FVRObject> Rounds()
        {
            return new List<FVRObject>
            {
                Round(FireArmRoundType.a9mm, 0.008f, 360f),
                Round(FireArmRoundType.a556, 0.004f, 900f),
                Round(FireArmRoundType.a762, 0.0098f, 830f),
            };
        }

        private static FVRObject Round(FireArmRoundType type, float mass, float speed)
        {
            return Once("Round_" + type, () =>
            {
                GameObject bullet = GameObject.CreateAsset("BallisticProjectile_" + type);
                var projectile = bullet.AddComponent<BallisticProjectile>();
                projectile.Mass = mass;
                projectile.MuzzleVelocityBase = speed;
                GameObject round = GameObject.CreateAsset("Round_" + type);
                var r = round.AddComponent<FVRFireArmRound>();
                r.RoundType = type;
                r.RoundClass = FireArmRoundClass.FMJ;
                r.BallisticProjectilePrefab = bullet;
                return Item("Round_" + type, round);
            });
        }

        // Every level's ground: a wide slab on the Environment layer, its top at y = 0.
        internal static void Ground()
        {
            var ground = new GameObject("Ground") { layer = LayerMask.NameToLayer("Environment") };
            var box = ground.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.5f, 0f);
            box.size = new Vector3(200f, 1f, 200f);
            ground.AddComponent<PMat>().MatDef = Def("MatDef_Ground", MatBallisticType.None, BallisticImpactEffectType.Ground);
        }
    }
}

using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Valve.Newtonsoft.Json.Linq;

namespace HumanoidSoldier.Soldier
{
    // The soldier's mesh, skeleton and materials, shipped as one AssetBundle beside the mod.
    internal static class SoldierAssets
    {
        private const string BundleName = "humanoidsoldier";
        private const string PrefabPath = "Assets/Art/Soldier.prefab";

        // The rig's data, shipped in the bundle as `soldier.json`.
        private const string DataPath = "Assets/Soldier/soldier.json";

        private const string MaterialFolder = "Assets/Art/Materials/";

        private static AssetBundle Bundle;

        public static GameObject Prefab { get; private set; }
        public static JObject Data { get; private set; }
        public static bool Loaded => Prefab != null;

        // Loads the bundle from beside the plugin assembly, or from BepInEx's scripts folder; logs and
        // leaves the soldier unloaded when the file or its data is missing.
        public static void Load()
        {
            var assembly = Plugin.Instance.Info.Location;
            // An empty location falls back to BepInEx's scripts folder.
            var directory = string.IsNullOrEmpty(assembly)
                ? Path.Combine(BepInEx.Paths.BepInExRootPath, "scripts") : Path.GetDirectoryName(assembly);
            var path = Path.Combine(directory, BundleName);
            if (!File.Exists(path))
            {
                Plugin.Log.LogError($"Soldier bundle not found at {path}; Sosigs stay vanilla");
                return;
            }
            Bundle = AssetBundle.LoadFromFile(path);
            if (Bundle == null)
            {
                Plugin.Log.LogError($"Soldier bundle at {path} could not be loaded; Sosigs stay vanilla");
                return;
            }
            var data = Bundle.LoadAsset<TextAsset>(DataPath);
            if (data == null)
            {
                Plugin.Log.LogError($"Soldier data not found in the bundle at {path}; Sosigs stay vanilla");
                return;
            }
            Data = JObject.Parse(data.text);
            Prefab = Bundle.LoadAsset<GameObject>(PrefabPath);
        }

        /// <summary>
        /// Only valid after a successful `Load`; `Bundle` is null otherwise and this throws.
        /// </summary>
        public static Material Material(string name) => Bundle.LoadAsset<Material>(MaterialFolder + name + ".mat");

        // Built-in primitive meshes, created once per type and cached.
        private static readonly Dictionary<PrimitiveType, Mesh> Primitives = new Dictionary<PrimitiveType, Mesh>();

        public static Mesh Primitive(PrimitiveType type)
        {
            if (!Primitives.TryGetValue(type, out var mesh))
            {
                var source = GameObject.CreatePrimitive(type);
                mesh = source.GetComponent<MeshFilter>().sharedMesh;
                // The mesh is shared Unity built-in data, so it outlives the temporary object
                // destroyed here.
                Object.DestroyImmediate(source);
                Primitives[type] = mesh;
            }
            return mesh;
        }

        // Unloads the bundle and everything loaded from it.
        public static void Unload()
        {
            if (Bundle != null)
            {
                // Passing true also destroys objects already instantiated from the bundle's
                // assets.
                Bundle.Unload(true);
            }
            Bundle = null;
            Prefab = null;
            Data = null;
        }
    }
}

// Stand-in for Unity's UnityEngine: AssetBundle, in the stand-in's own bundle format. A bundle is a zip archive of
// asset files under their asset paths (Assets/...): a .prefab is a GameObject tree in plain JSON, each node
// {"name", "position": [x,y,z], "rotation": [Euler x,y,z], "scale": [x,y,z], "components": [...], "children": [...]},
// its only component {"type": "SkinnedMeshRenderer", "mesh", "materials": [names], "rootBone", "bones": [names]};
// a .mat is a material named after its file; any other file is a TextAsset.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly Dictionary<string, byte[]> _files = new Dictionary<string, byte[]>();
        private readonly Dictionary<string, Object> _loaded = new Dictionary<string, Object>();

        public static AssetBundle LoadFromFile(string path)
        {
            var bundle = new AssetBundle { name = Path.GetFileName(path) };
            // A file that is not a zip archive gives null, much as Unity gives null for a bad
            // bundle; a missing or unreadable file throws here, whereas Unity logs an error and
            // returns null.
            try
            {
                using (ZipArchive zip = ZipFile.OpenRead(path))
                    foreach (ZipArchiveEntry entry in zip.Entries)
                    {
                        var data = new MemoryStream();
                        using (Stream s = entry.Open()) s.CopyTo(data);
                        bundle._files[entry.FullName.Replace('\\', '/')] = data.ToArray();
                    }
            }
            catch (InvalidDataException)
            {
                return null;
            }
            return bundle;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            // Only the exact path stored in the archive finds an asset here, unlike Unity, which
            // also accepts the asset's bare name without folder or extension.
            if (!_loaded.TryGetValue(name, out Object asset) || !Alive(asset))
            {
                if (!_files.TryGetValue(name, out byte[] data)) return null;
                if (name.EndsWith(".prefab")) asset = Prefab(data);
                else if (name.EndsWith(".mat")) asset = new Material((Shader)null) { name = Path.GetFileNameWithoutExtension(name) };
                else asset = new TextAsset(Encoding.UTF8.GetString(data)) { name = Path.GetFileNameWithoutExtension(name) };
                _loaded[name] = asset;
            }
            return asset as T;
        }

        public void Unload(bool unloadAllLoadedObjects)
        {
            if (unloadAllLoadedObjects)
                foreach (Object asset in _loaded.Values)
                    if (Alive(asset)) DestroyImmediate(asset);
            _loaded.Clear();
            _files.Clear();
            Destroy(this);
        }

        private GameObject Prefab(byte[] data)
        {
            var bones = new Dictionary<string, Transform>();
            var skins = new List<KeyValuePair<SkinnedMeshRenderer, JsonElement>>();
            using (JsonDocument json = JsonDocument.Parse(data))
            {
                GameObject root = Node(json.RootElement, null, bones, skins);
                foreach (KeyValuePair<SkinnedMeshRenderer, JsonElement> skin in skins)
                {
                    if (skin.Value.TryGetProperty("rootBone", out JsonElement rootBone)) skin.Key.rootBone = bones[rootBone.GetString()];
                    var list = new List<Transform>();
                    if (skin.Value.TryGetProperty("bones", out JsonElement names))
                        foreach (JsonElement bone in names.EnumerateArray()) list.Add(bones[bone.GetString()]);
                    skin.Key.bones = list.ToArray();
                }
                return root;
            }
        }

        private GameObject Node(JsonElement node, Transform parent, Dictionary<string, Transform> bones,
            List<KeyValuePair<SkinnedMeshRenderer, JsonElement>> skins)
        {
            string name = node.GetProperty("name").GetString();
            GameObject go = parent == null ? GameObject.CreateAsset(name) : new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            bones[name] = go.transform;
            go.transform.localPosition = Vector(node, "position", Vector3.zero);
            go.transform.localRotation = Quaternion.Euler(Vector(node, "rotation", Vector3.zero));
            go.transform.localScale = Vector(node, "scale", Vector3.one);
            if (node.TryGetProperty("components", out JsonElement components))
                foreach (JsonElement component in components.EnumerateArray())
                {
                    if (component.GetProperty("type").GetString() != "SkinnedMeshRenderer") continue;
                    var skin = go.AddComponent<SkinnedMeshRenderer>();
                    // The mesh is empty and carries only its name, where a mesh in a Unity bundle
                    // holds geometry.
                    skin.sharedMesh = new Mesh { name = component.GetProperty("mesh").GetString() };
                    var materials = new List<Material>();
                    if (component.TryGetProperty("materials", out JsonElement names))
                        foreach (JsonElement material in names.EnumerateArray())
                            materials.Add(LoadAsset<Material>(MaterialPath(material.GetString())));
                    skin.sharedMaterials = materials.ToArray();
                    skins.Add(new KeyValuePair<SkinnedMeshRenderer, JsonElement>(skin, component.Clone()));
                }
            if (node.TryGetProperty("children", out JsonElement children))
                foreach (JsonElement child in children.EnumerateArray()) Node(child, go.transform, bones, skins);
            return go;
        }

        private string MaterialPath(string material)
        {
            foreach (string path in _files.Keys)
                if (Path.GetFileName(path) == material + ".mat") return path;
            return material + ".mat";
        }

        private static Vector3 Vector(JsonElement node, string property, Vector3 otherwise)
        {
            if (!node.TryGetProperty(property, out JsonElement v)) return otherwise;
            return new Vector3(v[0].GetSingle(), v[1].GetSingle(), v[2].GetSingle());
        }
    }
}

/*
 * Builds JSON fragments from Unity objects for dev dumps, and writes dump bytes to disk. Vectors,
 * colours and float lists go through Round, so the floats they hold become doubles rounded to four
 * decimals. Pose, Collider, Wearable, Material and Gradient nest these fragments, and PathFrom
 * names objects relative to an optional root. The JSON overload of Write turns a token into UTF-8
 * text and hands it to the byte overload, which works out the dump folder from DevSettings on
 * every call and logs the path it wrote. Layers and Collisions go over all 32 physics layers:
 * Layers names an unnamed layer by its number, and Collisions skips unnamed layers.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using FistVR;
using UnityEngine;
using Valve.Newtonsoft.Json.Linq;

namespace HumanoidSoldier.Dev
{
    // Writes dump files, and the JSON forms the dumps are built from.
    internal static class DumpWriter
    {
        // Rounding keeps the files readable; a tenth of a millimetre is plenty for poses.
        private const int Decimals = 4;

        public static void Write(string fileName, JToken json)
        {
            // JToken.ToString() gives indented JSON. Encoding.UTF8.GetBytes adds no byte-order
            // mark.
            Write(fileName, Encoding.UTF8.GetBytes(json.ToString()));
        }

        // The file goes under Dev.DumpDirectory, or BepInEx/HumanoidSoldier/dumps when that is empty; the
        // name may hold folders, which are made as needed.
        public static void Write(string fileName, byte[] bytes)
        {
            // The setting is read again on every call, so a change takes effect at the next dump.
            // A relative DumpDirectory resolves against the process's working directory.
            string directory = DevSettings.DumpDirectory.Value != ""
                ? DevSettings.DumpDirectory.Value
                : Path.Combine(Path.Combine(BepInEx.Paths.BepInExRootPath, "HumanoidSoldier"), "dumps");
            // A fileName such as "effects_X/tex.png" ends up in a subfolder. A rooted fileName
            // makes Path.Combine drop directory.
            string path = Path.Combine(directory, fileName);
            // This is needed because the name may carry folders. CreateDirectory does nothing when
            // the folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // WriteAllBytes replaces an existing file of the same name, so a repeated dump
            // overwrites the earlier one.
            File.WriteAllBytes(path, bytes);
            Plugin.Log.LogInfo("Dump: wrote " + path);
        }

        // Every character a file system may refuse becomes an underscore.
        public static string FileSafe(string name)
        {
            StringBuilder safe = new StringBuilder(name);
            // GetInvalidFileNameChars varies by platform, so the fixed list below also covers the
            // characters Windows reserves, and the space.
            foreach (char c in Path.GetInvalidFileNameChars())
                safe.Replace(c, '_');
            // Slashes are replaced too, so the result can never reach into a subfolder. For
            // example, "M_Swat Scout:1" becomes "M_Swat_Scout_1".
            foreach (char c in "<>:\"/\\|?* ")
                safe.Replace(c, '_');
            return safe.ToString();
        }

        public static JArray Vec(Vector2 v)
        {
            return new JArray(Round(v.x), Round(v.y));
        }

        public static JArray Vec(Vector3 v)
        {
            return new JArray(Round(v.x), Round(v.y), Round(v.z));
        }

        public static JArray Floats(List<float> values)
        {
            // A null list gives null, while an empty list gives an empty array, so the two stay
            // distinct in the output.
            if (values == null)
                return null;
            JArray array = new JArray();
            foreach (float value in values)
                array.Add(Round(value));
            return array;
        }

        // The names from below root down to t, joined by slashes; from the top of t's hierarchy when root is null.
        public static string PathFrom(Transform t, Transform root)
        {
            List<string> names = new List<string>();
            // The loop walks parent links up from t, putting each name in front, and stops before
            // root, so root's own name is left out. When t is root the result is "". When root is
            // not an ancestor of t, the walk runs to the top, as with a null root. Example: with
            // root "Sosig" and t at Sosig/Sosig_Torso/Hand_Root_R, the result is
            // "Sosig_Torso/Hand_Root_R".
            for (Transform at = t; at != null && at != root; at = at.parent)
                names.Insert(0, at.name);
            return string.Join("/", names.ToArray());
        }

        // Position, rotation (Euler degrees) and scale relative to root, or in the world when root is null.
        public static JObject Pose(Transform t, Transform root)
        {
            // Unity gives eulerAngles in the range 0 to 360. lossyScale is Unity's approximate
            // world scale.
            if (root == null)
                return new JObject
                {
                    ["position"] = Vec(t.position),
                    ["rotation"] = Vec(t.eulerAngles),
                    ["scale"] = Vec(t.lossyScale)
                };
            // Relative scale divides component by component by root's world scale. A root with a
            // zero in any axis gives infinity or NaN in that axis. Example: t at lossy (2, 2, 2)
            // under a root at (0.5, 1, 1) gives (4, 2, 2).
            Vector3 scale = root.lossyScale;
            // InverseTransformPoint applies root's scale, so positions are in root's local units.
            // Inverse(root.rotation) * t.rotation is t's rotation in root's frame.
            return new JObject
            {
                ["position"] = Vec(root.InverseTransformPoint(t.position)),
                ["rotation"] = Vec((Quaternion.Inverse(root.rotation) * t.rotation).eulerAngles),
                ["scale"] = Vec(new Vector3(t.lossyScale.x / scale.x, t.lossyScale.y / scale.y, t.lossyScale.z / scale.z))
            };
        }

        public static JObject Bounds(Bounds b)
        {
            return new JObject { ["center"] = Vec(b.center), ["size"] = Vec(b.size) };
        }

        // A collider's kind and shape in its own frame, its trigger flag, layer, path and pose.
        public static JObject Collider(Collider c, Transform root)
        {
            // The type is the runtime class name, such as "CapsuleCollider". Kinds other than the
            // four below get only the common fields.
            JObject json = new JObject { ["type"] = c.GetType().Name };
            if (c is CapsuleCollider capsule)
            {
                json["center"] = Vec(capsule.center);
                json["radius"] = Round(capsule.radius);
                json["height"] = Round(capsule.height);
                // direction is Unity's axis index: 0 for X, 1 for Y, 2 for Z.
                json["direction"] = capsule.direction;
            }
            else if (c is SphereCollider sphere)
            {
                json["center"] = Vec(sphere.center);
                json["radius"] = Round(sphere.radius);
            }
            else if (c is BoxCollider box)
            {
                json["center"] = Vec(box.center);
                json["size"] = Vec(box.size);
            }
            else if (c is MeshCollider mesh)
            {
                // A mesh collider without a mesh writes null for both of these fields rather than
                // leaving them out.
                json["mesh"] = mesh.sharedMesh != null ? mesh.sharedMesh.name : null;
                json["meshBounds"] = mesh.sharedMesh != null ? Bounds(mesh.sharedMesh.bounds) : null;
                json["convex"] = mesh.convex;
            }
            json["enabled"] = c.enabled;
            json["isTrigger"] = c.isTrigger;
            // LayerToName gives "" for an unnamed layer, and it is written as is here. Layers
            // writes the number instead.
            json["layer"] = LayerMask.LayerToName(c.gameObject.layer);
            json["path"] = PathFrom(c.transform, root);
            json["pose"] = Pose(c.transform, root);
            return json;
        }

        // A wearable's blunt transmission and the physical materials of its parts.
        public static JObject Wearable(SosigWearable wearable, Transform root)
        {
            JArray materials = new JArray();
            // Passing true also finds PMats on inactive children, and the search includes the
            // wearable's own object. A PMat without a MatDef writes null in all three MatDef
            // fields.
            foreach (PMat pmat in wearable.GetComponentsInChildren<PMat>(true))
                materials.Add(new JObject
                {
                    ["path"] = PathFrom(pmat.transform, root),
                    ["matDef"] = pmat.MatDef != null ? pmat.MatDef.name : null,
                    ["ballisticType"] = pmat.MatDef != null ? pmat.MatDef.BallisticType.ToString() : null,
                    ["impactEffectType"] = pmat.MatDef != null ? pmat.MatDef.ImpactEffectType.ToString() : null
                });
            return new JObject
            {
                ["type"] = "SosigWearable",
                ["path"] = PathFrom(wearable.transform, root),
                ["bluntDamageTransmission"] = Round(wearable.BluntDamageTransmission),
                ["materials"] = materials
            };
        }

        // The names of the mask's layers; a layer without a name is given by its number.
        public static JArray Layers(int mask)
        {
            JArray names = new JArray();
            // Bit n of the mask stands for layer n. For example, mask 9 (binary 1001) lists layer
            // 0 and layer 3, the latter as "3" when it has no name. 1 << 31 is the sign bit, so a
            // negative mask still reports layer 31.
            for (int layer = 0; layer < 32; layer++)
                if ((mask & (1 << layer)) != 0)
                    names.Add(LayerName(layer));
            return names;
        }

        // Which named layers collide with which.
        public static JObject Collisions()
        {
            JObject collisions = new JObject();
            // Both loops skip unnamed layers, so the output has one key per named layer. Each key
            // lists the named layers it does not ignore, including itself when it collides with
            // itself. Unity keeps this matrix symmetric, so each colliding pair appears under both
            // keys.
            for (int a = 0; a < 32; a++)
            {
                if (LayerMask.LayerToName(a) == "")
                    continue;
                JArray with = new JArray();
                for (int b = 0; b < 32; b++)
                    if (LayerMask.LayerToName(b) != "" && !Physics.GetIgnoreLayerCollision(a, b))
                        with.Add(LayerMask.LayerToName(b));
                collisions[LayerMask.LayerToName(a)] = with;
            }
            return collisions;
        }

        public static JObject Material(Material m)
        {
            // The colour is read only when the shader has _Color, because Material.color reads
            // that property.
            if (m == null)
                return null;
            return new JObject
            {
                ["name"] = m.name,
                ["color"] = m.HasProperty("_Color") ? Color(m.color) : null
            };
        }

        public static JArray Color(Color c)
        {
            // Channels are written in r, g, b, a order. HDR values above 1 pass through unrounded
            // beyond the four decimals.
            return new JArray(Round(c.r), Round(c.g), Round(c.b), Round(c.a));
        }

        public static JObject Gradient(Gradient g)
        {
            if (g == null)
                return null;
            // Unity stores colour and alpha keys separately, each with a time from 0 to 1, and
            // they are written the same way.
            JArray colors = new JArray();
            foreach (GradientColorKey key in g.colorKeys)
                colors.Add(new JObject { ["color"] = Color(key.color), ["time"] = Round(key.time) });
            JArray alphas = new JArray();
            foreach (GradientAlphaKey key in g.alphaKeys)
                alphas.Add(new JObject { ["alpha"] = Round(key.alpha), ["time"] = Round(key.time) });
            return new JObject { ["colorKeys"] = colors, ["alphaKeys"] = alphas };
        }

        private static string LayerName(int layer)
        {
            string name = LayerMask.LayerToName(layer);
            // Example: an unnamed layer 3 gives "3".
            return name != "" ? name : layer.ToString();
        }

        private static double Round(float value)
        {
            // The float is widened to double before rounding, and Math.Round rounds a midpoint to
            // even. Example: 0.1f widens to 0.100000001490116 and rounds to 0.1.
            return System.Math.Round(value, Decimals);
        }
    }
}

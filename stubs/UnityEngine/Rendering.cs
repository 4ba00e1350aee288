// Stand-in for Unity's UnityEngine: renderers, meshes, materials, textures and cameras. Nothing is drawn;
// each keeps what is set on it, and a renderer's bounds follow its transform.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class Mesh : Object
    {
        public Bounds bounds;
    }

    public class Shader : Object
    {
        /// <summary>
        /// Any name gives a new shader that carries that name here, while Unity's Shader.Find
        /// returns null when no shader of that name is found.
        /// </summary>
        public static Shader Find(string name) { return new Shader { name = name }; }
    }

    public class Material : Object
    {
        [NonSerialized] private Dictionary<string, object> _properties = new Dictionary<string, object>
        {
            { "_Color", Color.white }, { "_MainTex", null }
        };

        public Material(Shader shader) { name = shader != null ? shader.name : ""; }

        public Material(Material source)
        {
            name = source.name;
            _properties = new Dictionary<string, object>(source._properties);
        }

        public Color color { get { return (Color)_properties["_Color"]; } set { _properties["_Color"] = value; } }
        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }

        /// <summary>
        /// This is true only for _Color, _MainTex and names already set through the setters,
        /// whatever the shader, while Unity answers from the material's shader.
        /// </summary>
        public bool HasProperty(string property) { return _properties.ContainsKey(property); }
        public Texture GetTexture(string property) { return _properties.TryGetValue(property, out object t) ? t as Texture : null; }
        public void SetTexture(string property, Texture texture) { _properties[property] = texture; }
        public void SetFloat(string property, float value) { _properties[property] = value; }

        internal override Object CloneAsset()
        {
            var copy = (Material)base.CloneAsset();
            copy._properties = new Dictionary<string, object>(_properties);
            return copy;
        }
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }

    public class Texture2D : Texture
    {
        private readonly TextureFormat _format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            _format = textureFormat;
        }

        /// <summary>
        /// This copies nothing here, while Unity reads the rectangle from the active render target
        /// into the texture.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }

        // A valid PNG of the texture's size; nothing is rendered, so every pixel is blank.
        public byte[] EncodeToPNG()
        {
            bool alpha = _format == TextureFormat.RGBA32;
            int stride = width * (alpha ? 4 : 3) + 1;
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            {
                var row = new byte[stride];
                for (int y = 0; y < height; y++) z.Write(row, 0, row.Length);
            }
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var header = new byte[13];
            BigEndian(header, 0, (uint)width);
            BigEndian(header, 4, (uint)height);
            header[8] = 8;
            header[9] = (byte)(alpha ? 6 : 2);
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Chunk(Stream png, string type, byte[] data)
        {
            var bytes = new byte[data.Length + 12];
            BigEndian(bytes, 0, (uint)data.Length);
            for (int i = 0; i < 4; i++) bytes[4 + i] = (byte)type[i];
            Array.Copy(data, 0, bytes, 8, data.Length);
            uint crc = 0xFFFFFFFF;
            for (int i = 4; i < data.Length + 8; i++)
            {
                crc ^= bytes[i];
                for (int k = 0; k < 8; k++) crc = (crc >> 1) ^ (0xEDB88320 & (uint)-(int)(crc & 1));
            }
            BigEndian(bytes, data.Length + 8, ~crc);
            png.Write(bytes, 0, bytes.Length);
        }

        private static void BigEndian(byte[] bytes, int at, uint value)
        {
            for (int i = 0; i < 4; i++) bytes[at + i] = (byte)(value >> (24 - 8 * i));
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth)
        {
            this.width = width;
            this.height = height;
        }

        /// <summary>
        /// Each call makes a new texture here, while Unity hands out textures from a pool it
        /// reuses.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer) { return new RenderTexture(width, height, depthBuffer); }
        public static void ReleaseTemporary(RenderTexture temp) { Destroy(temp); }
    }

    public static class Graphics
    {
        /// <summary>
        /// This does nothing here, while Unity copies the source into the destination through a
        /// shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest) { }
    }

    public enum StereoTargetEyeMask { None, Left, Right, Both }

    public class Camera : Behaviour
    {
        public StereoTargetEyeMask stereoTargetEye = StereoTargetEyeMask.Both;
        public float fieldOfView = 60f;
        public float nearClipPlane = 0.3f;
        public RenderTexture targetTexture;

        /// <summary>
        /// This draws nothing here, while Unity renders the camera's view into its target texture
        /// or the screen.
        /// </summary>
        public void Render() { }
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        private Material[] _materials = new Material[0];

        public Material[] sharedMaterials
        {
            get { return (Material[])_materials.Clone(); }
            set { _materials = (Material[])value.Clone(); }
        }

        public Material sharedMaterial
        {
            get { return _materials.Length > 0 ? _materials[0] : null; }
            set
            {
                if (_materials.Length == 0) _materials = new Material[1];
                _materials[0] = value;
            }
        }

        public Bounds bounds { get { return World(LocalBounds(), BoundsFrame()); } }

        internal virtual Bounds LocalBounds()
        {
            MeshFilter filter = GetComponent<MeshFilter>();
            return filter != null && filter.sharedMesh != null ? filter.sharedMesh.bounds : new Bounds();
        }

        internal virtual Transform BoundsFrame() { return transform; }

        internal static Bounds World(Bounds local, Transform frame)
        {
            var world = new Bounds(frame.TransformPoint(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                world.Encapsulate(frame.TransformPoint(local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f))));
            return world;
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Transform[] bones = new Transform[0];
        public Transform rootBone;
        public Bounds localBounds;
        public Mesh sharedMesh;

        internal override Bounds LocalBounds() { return localBounds; }
        internal override Transform BoundsFrame() { return rootBone != null ? rootBone : transform; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

// Stand-in for the Unity engine's rendering, audio and localization holders (UnityEngine, .Rendering,
// .Localization): nothing renders or plays here, each keeps what is set.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum LightType { Spot, Directional, Point }
    public enum LightShadows { None, Hard, Soft }
    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4 }

    public class Mesh : Object
    {
        public Vector3[] vertices = new Vector3[0], normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Bounds bounds;
        readonly List<int[]> triangles = new();
        public int subMeshCount { get => triangles.Count; set { while (triangles.Count < value) triangles.Add(new int[0]); triangles.RemoveRange(value, triangles.Count - value); } }
        public void SetTriangles(int[] t, int submesh)
        {
            if (t.Any(i => i < 0 || i >= vertices.Length)) throw new ArgumentException("Mesh.SetTriangles: index out of bounds");
            triangles[submesh] = t;
        }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = new Bounds(); return; }
            bounds = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) bounds.Encapsulate(v);
        }
        /// <summary>
        /// The body is empty, while Unity computes tangents from the normals and UVs.
        /// </summary>
        public void RecalculateTangents() { }
    }

    public class Shader : Object
    {
        internal string[] properties = new string[0];
        static readonly Dictionary<string, Shader> shaders = new()
        {
            ["Standard"] = new Shader { name = "Standard", properties = new[] { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_EmissionColor", "_EmissionMap" } },
        };
        /// <summary>
        /// Only "Standard" is known here; any other name gives null, even one that Unity would
        /// find.
        /// </summary>
        public static Shader Find(string name) => shaders.TryGetValue(name, out var s) ? s : null;
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public class Material : Object
    {
        public Shader shader;
        public Texture mainTexture;
        public Color color = Color.white;
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;
        internal readonly Dictionary<string, object> values = new();
        internal readonly HashSet<string> keywords = new();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; mainTexture = source.mainTexture; color = source.color;
            values = new(source.values); keywords = new(source.keywords);
        }
        public bool HasProperty(string n) => shader && shader.properties.Contains(n);
        public void SetFloat(string n, float v) => values[n] = v;
        public void SetColor(string n, Color v) => values[n] = v;
        public void SetTexture(string n, Texture v) => values[n] = v;
        public void EnableKeyword(string k) => keywords.Add(k);
        public void DisableKeyword(string k) => keywords.Remove(k);
    }

    public class Texture : Object { public int width, height; public TextureWrapMode wrapMode; public FilterMode filterMode; public int anisoLevel; }
    public class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) { this.width = width; this.height = height; }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public static class ImageConversion
    {
        // reads the width and height from the PNG header
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable)
        {
            // Only the PNG width and height are read. No pixels are decoded and JPG data returns
            // false, while Unity decodes both formats into the texture.
            if (data.Length < 24 || data[1] != 'P' || data[2] != 'N' || data[3] != 'G') return false;
            tex.width = data[16] << 24 | data[17] << 16 | data[18] << 8 | data[19];
            tex.height = data[20] << 24 | data[21] << 16 | data[22] << 8 | data[23];
            return true;
        }
    }

    public class Light : Behaviour { public LightType type; public float range = 10f, intensity = 1f; public Color color = Color.white; public LightShadows shadows; }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<int, Color> colors = new();
        public void SetColor(int id, Color c) => colors[id] = c;
    }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
        internal readonly Dictionary<int, MaterialPropertyBlock> blocks = new();
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public void SetPropertyBlock(MaterialPropertyBlock b, int materialIndex) => blocks[materialIndex] = b;
    }
    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh; }
    public class Animator : Behaviour { }
    /// <summary>
    /// This is always null here, where Unity returns the first enabled camera tagged MainCamera.
    /// </summary>
    public class Camera : Behaviour { public static Camera main => null; }

    public class ParticleSystem : Component
    {
        public struct MinMaxGradient { public Color colorMin, colorMax; public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; } }
        public struct MainModule
        {
            internal ParticleSystem ps;
            public MinMaxGradient startColor { get => ps.startColor; set => ps.startColor = value; }
        }
        public MinMaxGradient startColor;
        public bool isPlaying;
        public MainModule main => new() { ps = this };
        public void Play(bool withChildren)
        {
            foreach (var p in withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this }) p.isPlaying = true;
            Console.WriteLine("[Particles] " + name + " play at " + transform.position);
        }
    }

    public class AudioClip : Object
    {
        public int samples, channels, frequency;
        internal float[] data = new float[0];
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new() { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offset) { Array.Copy(d, 0, data, offset, Math.Min(d.Length, data.Length - offset)); return true; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine.Localization
{
    public struct LocaleIdentifier { public string Code; public LocaleIdentifier(string code) { Code = code; } }
    public class Locale : ScriptableObject { public LocaleIdentifier Identifier; public static Locale CreateLocale(string code) { var l = CreateInstance<Locale>(); l.Identifier = new(code); return l; } }
    public class LocalizedString { }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings { public static Locale SelectedLocale { get; set; } }
}

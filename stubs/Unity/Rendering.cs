// Stand-in for UnityEngine's rendering, animation and audio components (UnityEngine.CoreModule and its
// siblings): no renderer is rebuilt, so cameras draw nothing and textures keep blank pixels; the values
// set on materials, shader globals, render settings, animators and audio sources are kept and read back.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public class Renderer : Component
    {
        [SerializeField] private bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public Material[] sharedMaterials = new Material[0];
        // the box around what it draws, in its own space
        public Bounds localBounds;
        public Bounds bounds => Physics.WorldBox(transform.localToWorldMatrix, localBounds);
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();
        private static readonly Dictionary<string, Shader> s_shaders = new Dictionary<string, Shader>();
        private static readonly Dictionary<int, float> s_floats = new Dictionary<int, float>();
        private static readonly Dictionary<int, Vector4> s_vectors = new Dictionary<int, Vector4>();

        public static Shader Find(string name)
        {
            // An unknown name yields a new Shader here, so Find never returns null. Unity returns
            // null when no shader of that name exists.
            if (!s_shaders.TryGetValue(name, out var s) || s == null) s_shaders[name] = s = new Shader { name = name };
            return s;
        }

        public static int PropertyToID(string name)
        {
            // IDs count up from 1 in first-asked order, and Animator.StringToHash reads this same
            // table, so both give the same number for a name. Unity does not tie its property IDs
            // to animator hashes.
            if (!s_ids.TryGetValue(name, out var id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        public static void SetGlobalFloat(string name, float value) => s_floats[PropertyToID(name)] = value;
        public static float GetGlobalFloat(string name) => s_floats.TryGetValue(PropertyToID(name), out var v) ? v : 0f;
        // colours and vectors share one store, as on the GPU
        public static void SetGlobalVector(string name, Vector4 value) => s_vectors[PropertyToID(name)] = value;
        public static Vector4 GetGlobalVector(string name) => s_vectors.TryGetValue(PropertyToID(name), out var v) ? v : default;
        public static Color GetGlobalColor(string name) => GetGlobalVector(name);
    }

    public class Material : Object
    {
        public Shader shader;
        [NonSerialized] private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        [NonSerialized] private readonly Dictionary<int, Color> _colors = new Dictionary<int, Color>();
        [NonSerialized] private readonly HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            name = source.name;
            shader = source.shader;
            foreach (var p in source._floats) _floats[p.Key] = p.Value;
            foreach (var p in source._colors) _colors[p.Key] = p.Value;
            _keywords.UnionWith(source._keywords);
        }

        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out var v) ? v : 0f;
        public void SetColor(int nameID, Color value) => _colors[nameID] = value;
        public void EnableKeyword(string keyword) => _keywords.Add(keyword);
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum RenderTextureFormat { ARGB32 = 0 }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.width = width; this.height = height; }
        public void Release() { }
    }

    public sealed class Texture3D : Texture
    {
        public int depth { get; }
        public TextureFormat format { get; }
        public Texture3D(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; this.depth = depth; format = textureFormat;
        }
    }

    public sealed class Texture2D : Texture
    {
        // rows bottom up, as Unity's
        private Color32[] _px;
        public TextureFormat format { get; }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height; format = textureFormat;
            _px = new Color32[width * height];
            var blank = new Color32(0, 0, 0, (byte)(textureFormat == TextureFormat.RGB24 ? 255 : 0));
            for (int i = 0; i < _px.Length; i++) _px[i] = blank;
        }

        public Color32[] GetPixels32() => (Color32[])_px.Clone();
        public void SetPixels32(Color32[] colors) => Array.Copy(colors, _px, Math.Min(colors.Length, _px.Length));
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var c = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++)
                    c[j * blockWidth + i] = _px[(y + j) * width + x + i];
            return c;
        }
        public void SetPixels(Color[] colors)
        {
            for (int i = 0; i < _px.Length && i < colors.Length; i++) _px[i] = colors[i];
        }
        /// <summary>
        /// This is a no-op because the pixels live only in this array, so later reads already see
        /// the changes. Unity uploads the CPU copy to the GPU here.
        /// </summary>
        public void Apply() { }

        // reads the active render target, which nothing ever draws into: the area turns blank
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var blank = new Color32(0, 0, 0, 255);
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int x = destX + i, y = destY + j;
                    if (x >= 0 && y >= 0 && x < width && y < height) _px[y * width + x] = blank;
                }
        }

        public byte[] EncodeToPNG()
        {
            bool alpha = format != TextureFormat.RGB24;
            int bpp = alpha ? 4 : 3;
            var raw = new byte[(width * bpp + 1) * height];
            int k = 0;
            for (int y = height - 1; y >= 0; y--)
            {
                raw[k++] = 0;   // filter: none
                for (int x = 0; x < width; x++)
                {
                    var c = _px[y * width + x];
                    raw[k++] = c.r; raw[k++] = c.g; raw[k++] = c.b;
                    if (alpha) raw[k++] = c.a;
                }
            }
            var z = new MemoryStream();
            z.WriteByte(0x78); z.WriteByte(0x9C);
            using (var d = new DeflateStream(z, CompressionLevel.Optimal, true)) d.Write(raw, 0, raw.Length);
            uint a1 = 1, a2 = 0;
            foreach (var b in raw) { a1 = (a1 + b) % 65521; a2 = (a2 + a1) % 65521; }
            Be(z, (a2 << 16) | a1);
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
            var ihdr = new MemoryStream();
            Be(ihdr, (uint)width); Be(ihdr, (uint)height);
            ihdr.Write(new byte[] { 8, (byte)(alpha ? 6 : 2), 0, 0, 0 }, 0, 5);
            Chunk(png, "IHDR", ihdr.ToArray());
            Chunk(png, "IDAT", z.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        private static void Be(Stream s, uint v) { s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v); }

        private static void Chunk(Stream s, string type, byte[] data)
        {
            Be(s, (uint)data.Length);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            data.CopyTo(body, 4);
            s.Write(body, 0, body.Length);
            uint crc = 0xFFFFFFFF;
            foreach (var b in body)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
            }
            Be(s, ~crc);
        }
    }

    public static class Screen
    {
        /// <summary>
        /// The size is fixed in this stub, whereas Unity reports the current window or display
        /// size.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class ScreenCapture
    {
        /// <summary>
        /// This gives a new blank texture, black with zero alpha as the RGBA32 constructor fills
        /// it, instead of the rendered frame that Unity captures.
        /// </summary>
        public static Texture2D CaptureScreenshotAsTexture() => new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
    }

    public sealed class Camera : Behaviour
    {
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        public RenderTexture targetTexture;

        // the enabled camera tagged MainCamera
        public static Camera main
        {
            get
            {
                foreach (var o in Object.Found<Camera>(false))
                    if (o.enabled && o.gameObject.tag == "MainCamera") return o;
                return null;
            }
        }

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            targetTexture = other.targetTexture;
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
        }

        // no renderer: nothing is drawn
        public void Render() { }
    }

    public sealed class Light : Behaviour
    {
        public Color color = Color.white;
        public float intensity = 1f;
    }

    public static class RenderSettings
    {
        public static Material skybox;
        public static Light sun;
        public static bool fog;
        public static Color ambientLight = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color fogColor = new Color(0.5f, 0.5f, 0.5f, 1f);
    }

    public sealed class LightmapData { }

    public static class LightmapSettings
    {
        public static LightmapData[] lightmaps = new LightmapData[0];
    }

    public sealed class Animator : Behaviour
    {
        [NonSerialized] private readonly Dictionary<int, float> _floats = new Dictionary<int, float>();
        [NonSerialized] private readonly Dictionary<int, bool> _bools = new Dictionary<int, bool>();
        public static int StringToHash(string name) => Shader.PropertyToID(name);
        public void SetFloat(string name, float value) => _floats[StringToHash(name)] = value;
        public void SetFloat(int id, float value) => _floats[id] = value;
        public float GetFloat(string name) => GetFloat(StringToHash(name));
        public float GetFloat(int id) => _floats.TryGetValue(id, out var v) ? v : 0f;
        public void SetBool(string name, bool value) => _bools[StringToHash(name)] = value;
        public void SetBool(int id, bool value) => _bools[id] = value;
        public bool GetBool(string name) => GetBool(StringToHash(name));
        public bool GetBool(int id) => _bools.TryGetValue(id, out var v) && v;
    }

    public sealed class AudioClip : Object { }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public float spatialBlend, maxDistance = 500f;
        [NonSerialized] private bool _playing;
        public bool isPlaying => _playing && clip != null && isActiveAndEnabled;
        /// <summary>
        /// This only sets a flag and no sound plays. With no Stop here, isPlaying stays true while
        /// a clip is set and the source is active and enabled, whereas in Unity it turns false when
        /// a non-looping clip ends.
        /// </summary>
        public void Play() => _playing = true;
    }

    public sealed class AudioReverbZone : Behaviour
    {
        public int room = -1000;
    }
}

namespace UnityEngine.Audio
{
    // the namespace src imports; the mixer asset sounds are routed through
    public sealed class AudioMixer : Object { }
}

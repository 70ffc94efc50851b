// A plain stand-in for Unity's drawing data, cameras, lights and audio, and for URP's camera data.
// Nothing is drawn and nothing is heard: textures, meshes and materials hold their data, cameras
// project points, and the render pipeline only raises its camera callbacks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace UnityEngine
{
    public enum TextureFormat { RGBA32 = 4 }
    public enum RenderTextureFormat { ARGB32 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum SpriteMeshType { FullRect, Tight }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class Texture : Object
    {
        public virtual int width { get; protected set; }
        public virtual int height { get; protected set; }
        public FilterMode filterMode = FilterMode.Bilinear;
        public TextureWrapMode wrapMode;
    }

    public class Texture2D : Texture
    {
        Color32[] px;
        public Texture2D(int w, int h, TextureFormat format = TextureFormat.RGBA32, bool mipChain = true) { width = w; height = h; px = new Color32[w * h]; }

        /// <summary>Decodes a PNG; row 0 is the bottom row, as in Unity.</summary>
        internal static Texture2D FromPng(byte[] data, string name)
        {
            var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
            var t = new Texture2D(img.Width, img.Height) { name = name };
            for (int y = 0; y < img.Height; y++)
                for (int x = 0; x < img.Width; x++)
                {
                    int i = ((img.Height - 1 - y) * img.Width + x) * 4;
                    t.px[y * img.Width + x] = new Color32(img.Data[i], img.Data[i + 1], img.Data[i + 2], img.Data[i + 3]);
                }
            return t;
        }

        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge, while Unity's GetPixel follows
        /// the texture's wrap mode and repeats them when wrapMode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => px[Mathf.Clamp(y, 0, height - 1) * width + Mathf.Clamp(x, 0, width - 1)];
        public Color32[] GetPixels32() => (Color32[])px.Clone();
        public void SetPixels32(Color32[] c) { px = (Color32[])c.Clone(); }
        /// <summary>
        /// Does nothing, since the pixels live only in this array; Unity uploads them to the GPU
        /// here.
        /// </summary>
        public void Apply(bool updateMipmaps = true) { }
    }

    public class RenderTexture : Texture
    {
        public int antiAliasing = 1;
        public bool useMipMap;
        public RenderTexture(int w, int h, int depth, RenderTextureFormat format) { width = w; height = h; }
        public bool Create() => true;
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        /// <summary>
        /// The rect, pivot and pixels-per-unit are dropped, unlike Unity, where they set the
        /// sprite's area, origin and size. Here a sprite keeps only its texture and name.
        /// </summary>
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu = 100) => new Sprite { texture = t, name = t.name };
        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot, float ppu, uint extrude, SpriteMeshType mesh, Vector4 border)
            => Create(t, r, pivot, ppu);
    }

    public class Shader : Object
    {
        static Dictionary<string, Shader> found;
        internal static readonly Dictionary<string, object> globals = new Dictionary<string, object>();

        /// <summary>The shader whose Shader "Name" line stands in a .shader file under Resources, else null.</summary>
        public static Shader Find(string name)
        {
            // The scan of .shader files runs once, on the first call; a file added afterwards, or
            // a name not found, still gives null. Unity, by contrast, looks among the shaders
            // built into the player.
            if (found == null)
            {
                found = new Dictionary<string, Shader>();
                if (Directory.Exists(Resources.Root))
                    foreach (var f in Directory.GetFiles(Resources.Root, "*.shader", SearchOption.AllDirectories))
                    {
                        var m = System.Text.RegularExpressions.Regex.Match(File.ReadAllText(f), "Shader\\s+\"([^\"]+)\"");
                        if (m.Success) found[m.Groups[1].Value] = new Shader { name = m.Groups[1].Value };
                    }
            }
            return found.TryGetValue(name, out var s) ? s : null;
        }
        public static void SetGlobalFloat(string n, float v) { globals[n] = v; }
        public static void SetGlobalColor(string n, Color v) { globals[n] = v; }
        public static float GetGlobalFloat(string n) => globals.TryGetValue(n, out var v) && v is float f ? f : 0;
    }

    public class Material : Object
    {
        readonly Dictionary<string, object> props;
        public Shader shader { get; }
        public Material(Shader s)
        {
            shader = s ?? throw new ArgumentNullException(nameof(s), "Shader is null");
            props = new Dictionary<string, object>();
            name = s.name;
        }
        public Material(Material m) { shader = m.shader; props = new Dictionary<string, object>(m.props); name = m.name; }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => props["_MainTex"] = value; }
        public void SetFloat(string n, float v) { props[n] = v; }
        public void SetColor(string n, Color v) { props[n] = v; }
        public void SetTexture(string n, Texture v) { props[n] = v; }
        Texture GetTexture(string n) => props.TryGetValue(n, out var v) ? v as Texture : null;
    }

    public class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public void SetFloat(string n, float v) { props[n] = v; }
        public void SetTexture(string n, Texture v) { props[n] = v; }
    }

    public class Mesh : Object
    {
        readonly List<int[]> subs = new List<int[]> { new int[0] };
        internal int version;
        public IndexFormat indexFormat;
        public Vector3[] vertices { get => verts; set { verts = value; version++; } }
        Vector3[] verts = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public int[] triangles { get => subs.SelectMany(s => s).ToArray(); set { subs.Clear(); subs.Add(value); version++; } }
        public int subMeshCount
        {
            get => subs.Count;
            set { while (subs.Count < value) subs.Add(new int[0]); if (subs.Count > value) subs.RemoveRange(value, subs.Count - value); version++; }
        }
        public void SetVertices(List<Vector3> v) { vertices = v.ToArray(); }
        /// <summary>
        /// The channel argument is ignored and the list always replaces uv, unlike Unity, which
        /// writes to the chosen UV channel.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> v) { uv = v.ToArray(); }
        public void SetTriangles(List<int> t, int submesh) { subs[submesh] = t.ToArray(); version++; }
        public void RecalculateBounds() { }
        public void RecalculateNormals() { }
    }

    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Renderer : Component
    {
        public bool enabled = true;
        public Material[] sharedMaterials = new Material[0];
        public Material sharedMaterial { get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null; set => sharedMaterials = new[] { value }; }
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public int sortingOrder;
        internal MaterialPropertyBlock block;
        public void SetPropertyBlock(MaterialPropertyBlock b) { block = b; }
    }

    public class MeshRenderer : Renderer { }
    public class SpriteRenderer : Renderer { public Sprite sprite; }

    public class Camera : Behaviour
    {
        public float depth, fieldOfView = 60, nearClipPlane = 0.3f, farClipPlane = 1000, orthographicSize = 5;
        public int cullingMask = -1;
        public bool allowMSAA, allowHDR, orthographic;
        public RenderTexture targetTexture;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor;
        internal readonly UniversalAdditionalCameraData data = new UniversalAdditionalCameraData();
        Matrix4x4? custom;

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => (float)pixelWidth / pixelHeight;
        /// <summary>
        /// The perspective matrix is used even when orthographic is set; orthographicSize is read
        /// nowhere here, unlike a Unity camera, which switches to an orthographic projection.
        /// </summary>
        public Matrix4x4 projectionMatrix { get => custom ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); set => custom = value; }
        public void ResetProjectionMatrix() { custom = null; }

        /// <summary>Viewport x and y from 0 to 1 through the projection; z is the distance in front of the camera.</summary>
        public Vector3 WorldToViewportPoint(Vector3 w)
        {
            var l = Quaternion.Inverse(transform.rotation) * (w - transform.position);
            var c = projectionMatrix.Mul(new Vector4(l.x, l.y, -l.z, 1));
            return new Vector3((c.x / c.w + 1) / 2, (c.y / c.w + 1) / 2, l.z);
        }
    }

    public class Light : Behaviour { }
    public class AudioListener : Behaviour { }
    public class AudioClip : Object { }

    /// <summary>Plays nothing aloud; a source with no clip never plays.</summary>
    public class AudioSource : Behaviour
    {
        bool playing;
        public AudioClip clip;
        public bool loop, playOnAwake = true;
        public float volume = 1, pitch = 1, spatialBlend, minDistance = 1, maxDistance = 500;
        public AudioRolloffMode rolloffMode;
        /// <summary>
        /// This stays true after a non-looping clip would have ended, until Stop is called, whereas
        /// Unity's isPlaying turns false once the clip finishes.
        /// </summary>
        public bool isPlaying => playing && clip != null;
        public void Play() { playing = true; }
        public void Stop() { playing = false; }
    }

    public class Font : Object
    {
#pragma warning disable CS0067 // no font atlas is ever rebuilt here
        public static event Action<Font> textureRebuilt;
#pragma warning restore CS0067
        public Material material { get; }
        public Font(string name) { this.name = name; }
    }
}

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }

    public struct ScriptableRenderContext
    {
        /// <summary>Draws nothing.</summary>
        public void ExecuteCommandBuffer(CommandBuffer cmd) { }
    }

    /// <summary>Records its commands; nothing executes them.</summary>
    public class CommandBuffer
    {
        public string name;
        public readonly List<string> commands = new List<string>();
        public void Blit(Texture src, RenderTexture dst, Material mat, int pass) { commands.Add($"Blit {mat?.shader.name} {pass}"); }
        public void SetGlobalTexture(string n, RenderTexture t) { commands.Add("SetGlobalTexture " + n); }
        public void Clear() { commands.Clear(); }
    }

    public static class CommandBufferPool
    {
        public static CommandBuffer Get(string name) => new CommandBuffer { name = name };
        public static void Release(CommandBuffer cmd) { cmd.Clear(); }
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
        internal static void Clear() { beginCameraRendering = null; }

        /// <summary>Raises beginCameraRendering for each enabled camera, in depth order.</summary>
        internal static void RenderCameras()
        {
            foreach (var c in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None).Where(c => c.enabled).OrderBy(c => c.depth))
                beginCameraRendering?.Invoke(new ScriptableRenderContext(), c);
        }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum CameraRenderType { Base, Overlay }
    public enum AntialiasingMode { None, FastApproximateAntialiasing, SubpixelMorphologicalAntiAliasing }

    public class UniversalAdditionalCameraData
    {
        public CameraRenderType renderType;
        public List<Camera> cameraStack { get; } = new List<Camera>();
        public bool renderPostProcessing, renderShadows = true;
        public AntialiasingMode antialiasing;
    }

    public static class CameraExtensions
    {
        public static UniversalAdditionalCameraData GetUniversalAdditionalCameraData(this Camera c) => c.data;
    }
}

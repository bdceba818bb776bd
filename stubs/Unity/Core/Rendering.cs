// Stand-in for the Unity engine: renderers, camera, canvas, textures, sprites, materials, shaders, meshes, fonts (data holders; nothing is drawn).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    // Unity's numbers; only the members the game names (plus the zero default).
    public enum FilterMode { Point = 0, Bilinear = 1 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum TextureFormat { RGBA32 = 4 }
    public enum SpriteDrawMode { Simple = 0 }
    public enum SpriteSortPoint { Center = 0, Pivot = 1 }
    public enum TextAlignment { Left = 0, Center = 1 }
    public enum TextAnchor { UpperLeft = 0, UpperCenter = 1, UpperRight = 2, MiddleLeft = 3, MiddleCenter = 4, MiddleRight = 5, LowerLeft = 6, LowerCenter = 7, LowerRight = 8 }
    public enum HorizontalWrapMode { Wrap = 0, Overflow = 1 }
    public enum VerticalWrapMode { Truncate = 0, Overflow = 1 }
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }
    public enum RenderMode { ScreenSpaceOverlay = 0 }
    public enum RenderTextureFormat { ARGB32 = 0 }
    public enum RenderTextureReadWrite { Default = 0, sRGB = 2 }

    // ---- renderers ----

    public class Renderer : Component
    {
        MaterialPropertyBlock block;

        public bool enabled { get; set; } = true;
        public int sortingOrder { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial { get; set; }

        public void SetPropertyBlock(MaterialPropertyBlock properties) { block = properties == null ? null : properties.Copy(); }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.CopyFrom(block); }

        /// <summary>World-space box of what this renderer shows: a sprite's rect, a TextMesh's text (estimated from its size), or a mesh.</summary>
        public Bounds bounds
        {
            get
            {
                Vector3 lo, hi;
                var tm = go.GetComponent<TextMesh>();
                var mf = go.GetComponent<MeshFilter>();
                if (this is SpriteRenderer sr && sr.sprite != null) { var b = sr.sprite.bounds; lo = b.min; hi = b.max; }
                else if (tm != null) tm.LocalBox(out lo, out hi);
                else if (mf != null && mf.sharedMesh != null) { var b = mf.sharedMesh.bounds; lo = b.min; hi = b.max; }
                else { var p = transform.position; return new Bounds(p, new Vector3(0, 0, 0)); }
                transform.WorldBox(lo, hi, out var wlo, out var whi);
                return new Bounds((wlo + whi) * 0.5f, whi - wlo);
            }
        }
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = new Color(1, 1, 1, 1);
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        public SpriteDrawMode drawMode { get; set; }
        public SpriteSortPoint spriteSortPoint { get; set; }
    }

    public sealed class MeshRenderer : Renderer { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; } = new Color(1, 1, 1, 1);
        public Color endColor { get; set; } = new Color(1, 1, 1, 1);
        public bool useWorldSpace { get; set; } = true;
        public int numCapVertices { get; set; }
    }

    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public float characterSize { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = new Color(1, 1, 1, 1);
        public bool richText { get; set; } = true;

        /// <summary>A TextMesh brings its MeshRenderer, as in Unity.</summary>
        internal override void Attached() { if (go.GetComponent<MeshRenderer>() == null) go.AddComponent<MeshRenderer>(); }

        /// <summary>Local box of the text: a line is fontSize x characterSize / 10 units high, a character about 0.55 of that wide.</summary>
        internal void LocalBox(out Vector3 lo, out Vector3 hi)
        {
            string[] lines = UI.Text.Plain(text ?? "", richText).Split('\n');
            int widest = 0;
            foreach (var l in lines) widest = Math.Max(widest, l.Length);
            // Unity sizes the box from the font's glyphs, while this estimate uses 13 when
            // fontSize is 0. For example, "abc" at fontSize 20, characterSize 1 and anchor
            // MiddleCenter (4) gives line height 2 and width 3 x 2 x 0.55 = 3.3. Then 4 % 3 = 1
            // gives x0 = -1.65 and 4 / 3 = 1 gives y1 = 1, so the box runs from (-1.65, -1) to
            // (1.65, 1).
            float lh = (fontSize > 0 ? fontSize : 13) * characterSize * 0.1f;
            float w = widest * lh * 0.55f, h = lines.Length * lh;
            int a = (int)anchor;
            float x0 = a % 3 == 0 ? 0 : a % 3 == 1 ? -w * 0.5f : -w;
            float y1 = a / 3 == 0 ? 0 : a / 3 == 1 ? h * 0.5f : h;
            lo = new Vector3(x0, y1 - h, 0); hi = new Vector3(x0 + w, y1, 0);
        }
    }

    // ---- camera ----

    /// <summary>Holds its settings; the screen/world conversions do the real orthographic projection from the transform, size and aspect.</summary>
    public sealed class Camera : Behaviour
    {
        internal static readonly List<Camera> all = new List<Camera>();
        /// <summary>The first enabled camera on an active GameObject tagged "MainCamera".</summary>
        public static Camera main
        {
            get
            {
                all.RemoveAll(c => c.destroyed);
                foreach (var c in all)
                    if (c.enabled && c.go.tag == "MainCamera" && c.go.activeInHierarchy) return c;
                return null;
            }
        }
        internal override void Attached() => all.Add(this);

        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public int cullingMask { get; set; } = -1;
        public float depth { get; set; }
        public RenderTexture targetTexture { get; set; }
        int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight == 0 ? 1f : (float)pixelWidth / pixelHeight;

        /// <summary>Viewport (0..1, z = distance in front) to camera-local space: the view is orthographicSize high each way from the centre.</summary>
        Vector3 ViewportToLocal(Vector3 v) => new Vector3((v.x * 2f - 1f) * orthographicSize * aspect, (v.y * 2f - 1f) * orthographicSize, v.z);
        Vector3 LocalToViewport(Vector3 l)
        {
            float hh = orthographicSize == 0 ? 1e-6f : orthographicSize;
            return new Vector3((l.x / (hh * aspect) + 1f) * 0.5f, (l.y / hh + 1f) * 0.5f, l.z);
        }
        Vector3 ToLocal(Vector3 world)
        {
            var t = transform;
            return QMath.Inverse(t.rotation) * (world - t.position);
        }
        Vector3 ToWorld(Vector3 local) => transform.position + transform.rotation * local;

        /// <summary>
        /// The mapping is orthographic whatever orthographic holds, whereas Unity projects through
        /// fieldOfView when it is false; viewport (0.5, 0.5) lands on the camera's position, and z
        /// passes through as distance along its local z axis.
        /// </summary>
        public Vector3 WorldToViewportPoint(Vector3 position) => LocalToViewport(ToLocal(position));
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 ScreenToWorldPoint(Vector3 position)
            => ToWorld(ViewportToLocal(new Vector3(position.x / Mathf.Max(1, pixelWidth), position.y / Mathf.Max(1, pixelHeight), position.z)));
    }

    // ---- canvas ----

    /// <summary>A root canvas sizes its RectTransform to the screen (divided by the CanvasScaler's factor).</summary>
    public sealed class Canvas : Behaviour, INeedsRectTransform
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
        internal bool isRootCanvas => transform.parent == null || transform.parent.GetComponentInParent<Canvas>(true) == null;
        internal Canvas rootCanvas { get { var c = this; for (var t = transform.parent; t != null; t = t.parent) { var p = t.GetComponent<Canvas>(); if (p != null) c = p; } return c; } }
        internal int rootSortingOrder => rootCanvas.sortingOrder;

        /// <summary>From the CanvasScaler on the root canvas, else 1.</summary>
        public float scaleFactor
        {
            get
            {
                // Unity's scaleFactor can be set and is stored on the canvas; here it has no
                // setter and is worked out on each read, a nested canvas asking its outermost
                // canvas.
                if (!isRootCanvas) return rootCanvas.scaleFactor;
                var s = gameObject.GetComponent<UI.CanvasScaler>();
                return s != null && s.enabled ? s.Factor() : 1f;
            }
        }

        internal override void Attached() { if (transform is RectTransform rt) rt.canvas = this; }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }

    // ---- textures, sprites ----

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    /// <summary>Keeps its pixels (row 0 at the bottom, as in Unity).</summary>
    public sealed class Texture2D : Texture
    {
        readonly Color32[] px;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear)
        {
            base.width = width; base.height = height;
            px = new Color32[Math.Max(0, width * height)];
            for (int i = 0; i < px.Length; i++) px[i] = new Color32(205, 205, 205, 255);
        }

        /// <summary>
        /// Unity's texture stops being readable after Apply(..., true); here every Apply overload
        /// does nothing, so GetPixels32 keeps returning the pixels.
        /// </summary>
        public bool isReadable => true;
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
        /// <summary>
        /// Unity rejects an array whose length is not width x height; here only the shorter of the
        /// two lengths is copied, leaving any remaining pixels unchanged.
        /// </summary>
        public void SetPixels32(Color32[] colors) { Array.Copy(colors, px, Math.Min(colors.Length, px.Length)); }
        public Color32[] GetPixels32() => (Color32[])px.Clone();

        /// <summary>Reads from the active RenderTexture; one a Texture2D was blitted into gives that texture's pixels.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active?.source;
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y;
                    Color32 c = src != null && sx < src.width && sy < src.height ? src.px[sy * src.width + sx] : new Color32(0, 0, 0, 0);
                    if (destX + x < width && destY + y < height) px[(destY + y) * width + destX + x] = c;
                }
        }
    }

    public sealed class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        internal Texture2D source;   // what Graphics.Blit last copied in
        /// <summary>
        /// The depth and format arguments are dropped, where Unity's texture keeps them.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { base.width = width; base.height = height; }
        public void Release() { }
        /// <summary>
        /// Unity pools textures between GetTemporary and ReleaseTemporary; here each call builds a
        /// new texture and ReleaseTemporary does nothing.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            => new RenderTexture(width, height, depthBuffer, format);
        public static void ReleaseTemporary(RenderTexture temp) { }
    }

    public static class Graphics
    {
        /// <summary>Nothing is drawn; a blit only remembers a Texture2D source so ReadPixels can copy it back.</summary>
        public static void Blit(Texture source, RenderTexture dest) { if (dest != null) dest.source = source as Texture2D; }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        /// <summary>In pixels from the rect's bottom-left corner, as in Unity.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Bounds bounds
        {
            get
            {
                var size = new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0.2f);
                var center = new Vector3((rect.width * 0.5f - pivot.x) / pixelsPerUnit, (rect.height * 0.5f - pivot.y) / pixelsPerUnit, 0);
                return new Bounds(center, size);
            }
        }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit };
    }

    // ---- materials, shaders ----

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly List<string> names = new List<string>();
        static readonly Dictionary<string, object> globals = new Dictionary<string, object>();

        /// <summary>Any name gives a shader (there is no shader source to miss).</summary>
        public static Shader Find(string name) => new Shader { name = name };
        /// <summary>No GPU runs here, so no shader can run.</summary>
        public bool isSupported => false;

        /// <summary>
        /// Ids count up from 0 in the order names are first seen, not Unity's numbers, so only
        /// equality between ids carries over; NameOf maps an id back to its name.
        /// </summary>
        public static int PropertyToID(string name)
        {
            if (!ids.TryGetValue(name, out int id)) { id = names.Count; names.Add(name); ids[name] = id; }
            return id;
        }
        internal static string NameOf(int id) => id >= 0 && id < names.Count ? names[id] : "#" + id;

        public static void SetGlobalFloat(string name, float value) => globals[name] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[name] = value;
        public static void SetGlobalTexture(string name, Texture value) => globals[name] = value;

        internal static void ResetState() => globals.Clear();
    }

    /// <summary>Keeps its shader and every property set on it.</summary>
    public sealed class Material : Object
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        readonly Shader shader;

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name;
            foreach (var kv in source.props) props[kv.Key] = kv.Value;
        }

        public void SetFloat(string n, float value) => props[n] = value;
        public void SetColor(string n, Color value) => props[n] = value;
        public void SetVector(string n, Vector4 value) => props[n] = value;
        public void SetTexture(string n, Texture value) => props[n] = value;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<string, object> props = new Dictionary<string, object>();
        public void SetFloat(string n, float value) => props[n] = value;
        public void SetFloat(int id, float value) => props[Shader.NameOf(id)] = value;
        public void SetColor(string n, Color value) => props[n] = value;
        internal MaterialPropertyBlock Copy() { var b = new MaterialPropertyBlock(); b.CopyFrom(this); return b; }
        internal void CopyFrom(MaterialPropertyBlock other) { props.Clear(); if (other != null) foreach (var kv in other.props) props[kv.Key] = kv.Value; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        int[] tris = new int[0];
        public IndexFormat indexFormat { get; set; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])value.Clone(); }
        /// <summary>
        /// Unlike Unity, assigning triangles does not recompute bounds; Renderer.bounds sees only
        /// the box from the last RecalculateBounds call.
        /// </summary>
        public int[] triangles { get => (int[])tris.Clone(); set => tris = (int[])value.Clone(); }
        internal Bounds bounds { get; private set; }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = new Bounds(new Vector3(0, 0, 0), new Vector3(0, 0, 0)); return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (var v in verts) { lo = QMath.Min(lo, v); hi = QMath.Max(hi, v); }
            bounds = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
    }

    public sealed class Font : Object
    {
        Material mat;
        public Font(string name) { this.name = name; }
        /// <summary>The font's atlas material (a plain material named after the font).</summary>
        public Material material => mat ?? (mat = new Material(Shader.Find("GUI/Text Shader")) { name = name + " Material" });
    }
}

// Stand-in for the Unity engine's rendering objects (renderers, materials, shaders, meshes, textures, sprites, lights, terrain, settings): plain state holders, no drawing.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public class Renderer : Component
    {
        Material[] shared = new Material[0]; Material[] instanced; MaterialPropertyBlock block;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public int sortingOrder { get; set; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; instanced = null; } }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set { shared = value != null ? (Material[])value.Clone() : new Material[0]; instanced = null; } }
        // material/materials give this renderer its own copies of the shared materials on first use, as Unity does.
        public Material material { get => materials.Length > 0 ? instanced[0] : null; set => materials = new[] { value }; }
        public Material[] materials
        {
            get { if (instanced == null) { instanced = new Material[shared.Length]; for (int i = 0; i < shared.Length; i++) instanced[i] = shared[i] != null ? new Material(shared[i]) { name = shared[i].name + " (Instance)" } : null; shared = (Material[])instanced.Clone(); } return (Material[])instanced.Clone(); }
            set { shared = value != null ? (Material[])value.Clone() : new Material[0]; instanced = (Material[])shared.Clone(); }
        }
        public void GetPropertyBlock(MaterialPropertyBlock properties) { properties.CopyFrom(block); }
        /// <summary>
        /// materialIndex is ignored in both overloads, so one block serves all of the renderer's
        /// materials; Unity keeps a separate block per material index beside the renderer-wide one.
        /// </summary>
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => GetPropertyBlock(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null || properties.isEmpty) block = null; else { block ??= new MaterialPropertyBlock(); block.CopyFrom(properties); } }
        public bool HasPropertyBlock() => block != null;
        protected virtual Bounds LocalMeshBounds() => new Bounds(Vector3.zero, Vector3.zero);
        /// <summary>
        /// An assigned localBounds is ignored here, so bounds always come from the mesh or sprite;
        /// Unity uses the assigned value in place of the mesh's.
        /// </summary>
        public virtual Bounds localBounds { get => LocalMeshBounds(); set { } }
        // World bounds: the local mesh bounds' corners through the transform.
        public Bounds bounds { get { var lb = localBounds; var m = transform.localToWorldMatrix; var b = new Bounds(m.MultiplyPoint3x4(lb.center), Vector3.zero); for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(lb.center + Vector3.Scale(lb.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)))); return b; } }
    }

    public class MeshRenderer : Renderer { protected override Bounds LocalMeshBounds() { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : base.LocalMeshBounds(); } }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
    public class SkinnedMeshRenderer : Renderer
    {
        Bounds? local;
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public SkinQuality quality { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public override Bounds localBounds { get => local ?? (sharedMesh != null ? sharedMesh.bounds : default); set => local = value; }
        // Without skinning math the baked mesh is the bind-pose mesh.
        public void BakeMesh(Mesh mesh) { if (mesh == null || sharedMesh == null) return; mesh.Clear(); mesh.vertices = sharedMesh.vertices; mesh.normals = sharedMesh.normals; mesh.uv = sharedMesh.uv; mesh.triangles = sharedMesh.triangles; }
    }
    /// <summary>
    /// mesh returns the shared mesh itself; Unity's MeshFilter.mesh makes an instance copy on first
    /// access, so edits through it here change every user of that mesh.
    /// </summary>
    public sealed class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }

    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributeePerSegment = 2, RepeatPerSegment = 3 }
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { positionCount = positions.Length; Array.Copy(positions, points, positions.Length); }
        public float startWidth { get; set; } = 1f; public float endWidth { get; set; } = 1f; public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Linear(0f, 1f, 1f, 1f);
        public Color startColor { get; set; } = Color.white; public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public bool useWorldSpace { get; set; } = true; public bool loop { get; set; }
        public int numCapVertices { get; set; } public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; } public LineTextureMode textureMode { get; set; }
    }
    public class TrailRenderer : Renderer
    {
        public float time { get; set; } = 5f; public float startWidth { get; set; } = 1f; public float endWidth { get; set; } = 1f; public float minVertexDistance { get; set; } = 0.1f;
        public Color startColor { get; set; } = Color.white; public Color endColor { get; set; } = Color.white;
        public bool emitting { get; set; } = true;
        public void Clear() { }
    }
    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        /// <summary>
        /// Bounds are centred on the object whatever the sprite's pivot: a 100x50 px sprite at 100
        /// pixels per unit with its pivot at the bottom-left gives centre (0,0), size (1,0.5);
        /// Unity uses sprite.bounds, centre (0.5,0.25) here.
        /// </summary>
        protected override Bounds LocalMeshBounds() => sprite != null ? new Bounds(Vector3.zero, sprite.rect.size / sprite.pixelsPerUnit) : base.LocalMeshBounds();
    }

    public sealed class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<string, Shader> found = new Dictionary<string, Shader>();
        // Properties the standard shaders declare (URP Lit/Unlit, Standard, Sprites, particles); custom shaders are assumed to follow URP names.
        internal static readonly HashSet<string> common = new HashSet<string> { "_BaseColor", "_BaseMap", "_Color", "_MainTex", "_Smoothness", "_Metallic", "_Glossiness", "_EmissionColor", "_EmissionMap", "_Cull", "_ZWrite", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_Cutoff", "_AlphaClip", "_BumpMap" };
        public static int PropertyToID(string name) { lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; } }
        internal static string NameOf(int id) { lock (ids) foreach (var kv in ids) if (kv.Value == id) return kv.Key; return null; }
        // Every shader name the game asks for is taken to be in the build (there are no shader files to check against).
        public static Shader Find(string name) { if (string.IsNullOrEmpty(name)) return null; if (!found.TryGetValue(name, out var s) || s == null) found[name] = s = new Shader { name = name }; return s; }
        public bool isSupported => true;
        /// <summary>
        /// The queue is guessed from the name: 3000 if it contains Unlit or Particles or starts
        /// with Sprites, else 2000, so Universal Render Pipeline/Unlit gives 3000; Unity reads the
        /// queue from the shader's own tags.
        /// </summary>
        public int renderQueue => name.Contains("Unlit") || name.StartsWith("Sprites") || name.Contains("Particles") ? 3000 : 2000;
        /// <summary>
        /// No properties are listed: the count is 0 and the three getters below throw for every
        /// index, while Unity enumerates the properties the shader declares.
        /// </summary>
        public int GetPropertyCount() => 0;
        public string GetPropertyName(int propertyIndex) => throw new ArgumentOutOfRangeException(nameof(propertyIndex));
        public ShaderPropertyType GetPropertyType(int propertyIndex) => throw new ArgumentOutOfRangeException(nameof(propertyIndex));
        public ShaderPropertyFlags GetPropertyFlags(int propertyIndex) => throw new ArgumentOutOfRangeException(nameof(propertyIndex));
    }

    public class Material : Object
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>(); readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        readonly Dictionary<int, Vector4> vectors = new Dictionary<int, Vector4>(); readonly Dictionary<int, Texture> textures = new Dictionary<int, Texture>();
        readonly Dictionary<int, Vector2> offsets = new Dictionary<int, Vector2>(), scales = new Dictionary<int, Vector2>(); readonly Dictionary<int, Matrix4x4> matrices = new Dictionary<int, Matrix4x4>();
        readonly HashSet<string> keywords = new HashSet<string>(); readonly Dictionary<string, string> tags = new Dictionary<string, string>();
        int queue = -1;
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; queue = source.queue; enableInstancing = source.enableInstancing;
            foreach (var kv in source.floats) floats[kv.Key] = kv.Value; foreach (var kv in source.colors) colors[kv.Key] = kv.Value; foreach (var kv in source.vectors) vectors[kv.Key] = kv.Value;
            foreach (var kv in source.textures) textures[kv.Key] = kv.Value; foreach (var kv in source.offsets) offsets[kv.Key] = kv.Value; foreach (var kv in source.scales) scales[kv.Key] = kv.Value;
            foreach (var kv in source.matrices) matrices[kv.Key] = kv.Value; keywords.UnionWith(source.keywords); foreach (var kv in source.tags) tags[kv.Key] = kv.Value;
        }
        public Shader shader { get; set; }
        public bool enableInstancing { get; set; }
        public int renderQueue { get => queue >= 0 ? queue : shader != null ? shader.renderQueue : 2000; set => queue = value; }
        /// <summary>
        /// color and mainTexture pick their property by shader name: _BaseColor unless the name
        /// starts with Standard, Sprites or Unlit/ (then _Color), and _BaseMap only for names
        /// starting with Universal Render Pipeline; Unity uses the shader's marked main color and
        /// texture properties.
        /// </summary>
        string MainColor => HasProperty("_BaseColor") && (shader == null || !shader.name.StartsWith("Standard") && !shader.name.StartsWith("Sprites") && !shader.name.StartsWith("Unlit/")) ? "_BaseColor" : "_Color";
        string MainTex => shader != null && shader.name.StartsWith("Universal Render Pipeline") ? "_BaseMap" : "_MainTex";
        public Color color { get => GetColor(MainColor); set => SetColor(MainColor, value); }
        public Texture mainTexture { get => GetTexture(MainTex); set => SetTexture(MainTex, value); }
        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        /// <summary>
        /// True for any id set on this material or any name in the common set, whatever the shader,
        /// so _BaseColor counts as present even on a Standard material; Unity answers from the
        /// shader's declared properties.
        /// </summary>
        public bool HasProperty(int nameID) => floats.ContainsKey(nameID) || colors.ContainsKey(nameID) || vectors.ContainsKey(nameID) || textures.ContainsKey(nameID) || Shader.common.Contains(Shader.NameOf(nameID) ?? "");
        public void SetFloat(string name, float value) => floats[Shader.PropertyToID(name)] = value;
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public float GetFloat(string name) => GetFloat(Shader.PropertyToID(name));
        /// <summary>
        /// An unset float reads 0 here and an unset color white, or a vector stored under that id;
        /// Unity returns the default the shader declares for the property.
        /// </summary>
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out var v) ? v : 0f;
        public void SetInt(string name, int value) => SetFloat(name, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => colors[Shader.PropertyToID(name)] = value;
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var v) ? v : vectors.TryGetValue(nameID, out var w) ? new Color(w.x, w.y, w.z, w.w) : Color.white;
        public void SetVector(string name, Vector4 value) => vectors[Shader.PropertyToID(name)] = value;
        public void SetVector(int nameID, Vector4 value) => vectors[nameID] = value;
        public void SetMatrix(int nameID, Matrix4x4 value) => matrices[nameID] = value;
        public void SetMatrix(string name, Matrix4x4 value) => matrices[Shader.PropertyToID(name)] = value;
        public void SetTexture(string name, Texture value) => textures[Shader.PropertyToID(name)] = value;
        public void SetTexture(int nameID, Texture value) => textures[nameID] = value;
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => textures.TryGetValue(nameID, out var v) ? v : null;
        public void SetTextureOffset(string name, Vector2 value) => offsets[Shader.PropertyToID(name)] = value;
        public Vector2 GetTextureOffset(string name) => offsets.TryGetValue(Shader.PropertyToID(name), out var v) ? v : Vector2.zero;
        public void SetTextureScale(string name, Vector2 value) => scales[Shader.PropertyToID(name)] = value;
        public Vector2 GetTextureScale(string name) => scales.TryGetValue(Shader.PropertyToID(name), out var v) ? v : Vector2.one;
        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string val) { if (string.IsNullOrEmpty(val)) tags.Remove(tag); else tags[tag] = val; }
        public string GetTag(string tag, bool searchFallbacks) => GetTag(tag, searchFallbacks, "");
        /// <summary>
        /// Only override tags set on this material are seen and searchFallbacks is ignored; Unity
        /// also reads the shader's own tags, such as RenderType.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue) => tags.TryGetValue(tag, out var v) ? v : defaultValue;
    }

    public sealed class MaterialPropertyBlock
    {
        readonly Dictionary<int, float> floats = new Dictionary<int, float>(); readonly Dictionary<int, Color> colors = new Dictionary<int, Color>();
        internal bool isEmpty => floats.Count == 0 && colors.Count == 0;
        public void Clear() { floats.Clear(); colors.Clear(); }
        internal void CopyFrom(MaterialPropertyBlock other) { Clear(); if (other == null) return; foreach (var kv in other.floats) floats[kv.Key] = kv.Value; foreach (var kv in other.colors) colors[kv.Key] = kv.Value; }
        public void SetFloat(int nameID, float value) => floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public float GetFloat(int nameID) => floats.TryGetValue(nameID, out var v) ? v : 0f;
        public void SetColor(int nameID, Color value) => colors[nameID] = value;
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public Color GetColor(int nameID) => colors.TryGetValue(nameID, out var v) ? v : default;
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
    }

    public struct BoneWeight
    {
        public float weight0 { get; set; } public float weight1 { get; set; }
        public int boneIndex0 { get; set; } public int boneIndex1 { get; set; }
    }

    public sealed class Mesh : Object
    {
        Vector3[] verts = new Vector3[0], norms = new Vector3[0]; Vector4[] tangs = new Vector4[0]; Vector2[] uv0 = new Vector2[0]; Color[] cols = new Color[0]; int[] tris = new int[0];
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = value != null ? (Vector3[])value.Clone() : new Vector3[0]; RecalculateBounds(); } }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = value != null ? (Vector3[])value.Clone() : new Vector3[0]; }
        public Vector4[] tangents { get => (Vector4[])tangs.Clone(); set => tangs = value != null ? (Vector4[])value.Clone() : new Vector4[0]; }
        public Vector2[] uv { get => (Vector2[])uv0.Clone(); set => uv0 = value != null ? (Vector2[])value.Clone() : new Vector2[0]; }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = value != null ? (Color[])value.Clone() : new Color[0]; }
        /// <summary>
        /// Out-of-range indices throw here; Unity logs an error and keeps the old triangles.
        /// </summary>
        public int[] triangles { get => (int[])tris.Clone(); set { if (value != null) foreach (int i in value) if (i < 0 || i >= verts.Length) throw new ArgumentException("Mesh.triangles: index out of bounds of the vertices"); tris = value != null ? (int[])value.Clone() : new int[0]; } }
        public int vertexCount => verts.Length;
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public void Clear(bool keepVertexLayout = true) { verts = new Vector3[0]; norms = new Vector3[0]; tangs = new Vector4[0]; uv0 = new Vector2[0]; cols = new Color[0]; tris = new int[0]; bounds = default; }
        public void MarkDynamic() { }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        /// <summary>
        /// Only channel 0 is stored and UVs for other channels are dropped, unlike Unity, which
        /// keeps up to eight UV channels.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }
        /// <summary>
        /// The submesh index is ignored in both overloads: the triangles replace the whole mesh's,
        /// whereas Unity sets them on that submesh.
        /// </summary>
        public void SetTriangles(List<int> triangles, int submesh) => this.triangles = triangles.ToArray();
        public void SetTriangles(int[] triangles, int submesh) => this.triangles = triangles;
        public bool HasVertexAttribute(VertexAttribute attr) => attr switch { VertexAttribute.Position => verts.Length > 0, VertexAttribute.Normal => norms.Length > 0, VertexAttribute.Tangent => tangs.Length > 0, VertexAttribute.Color => cols.Length > 0, VertexAttribute.TexCoord0 => uv0.Length > 0, _ => false };
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 mn = verts[0], mx = verts[0]; foreach (var v in verts) { mn = Vector3.Min(mn, v); mx = Vector3.Max(mx, v); }
            bounds = new Bounds((mn + mx) * 0.5f, mx - mn);
        }
        // Area-weighted face normals summed per vertex.
        public void RecalculateNormals()
        {
            var n = new Vector3[verts.Length];
            for (int i = 0; i + 2 < tris.Length; i += 3) { var f = Vector3.Cross(verts[tris[i + 1]] - verts[tris[i]], verts[tris[i + 2]] - verts[tris[i]]); n[tris[i]] += f; n[tris[i + 1]] += f; n[tris[i + 2]] += f; }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized; norms = n;
        }
        /// <summary>
        /// Tangents ignore UVs: each is the normal crossed with up, or with forward when the normal
        /// is within about 8 degrees of vertical, with w = -1, so normal (0,1,0) gives (1,0,0,-1);
        /// Unity derives tangents from the UV layout.
        /// </summary>
        public void RecalculateTangents()
        {
            var t = new Vector4[verts.Length];
            for (int i = 0; i < t.Length; i++) { var nrm = i < norms.Length ? norms[i] : Vector3.up; var tan = Vector3.Cross(nrm, Mathf.Abs(nrm.y) > 0.99f ? Vector3.forward : Vector3.up).normalized; t[i] = new Vector4(tan.x, tan.y, tan.z, -1f); }
            tangs = t;
        }
    }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        Color32[] pixels;
        public TextureFormat format { get; }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : this(width, height, textureFormat, mipChain) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; format = textureFormat; pixels = new Color32[Math.Max(0, width * height)]; }
        public Texture2D(int width, int height, TextureFormat textureFormat, int mipCount, bool linear) : this(width, height, textureFormat, mipCount != 1) { }
        /// <summary>
        /// The format and flags arguments of these two constructors are dropped, giving an RGBA32
        /// texture with mips; Unity creates the texture in the requested format.
        /// </summary>
        public Texture2D(int width, int height, Experimental.Rendering.DefaultFormat format, Experimental.Rendering.TextureCreationFlags flags) : this(width, height) { }
        public Texture2D(int width, int height, Experimental.Rendering.GraphicsFormat format, Experimental.Rendering.TextureCreationFlags flags) : this(width, height) { }
        static Texture2D white;
        public static Texture2D whiteTexture { get { if (white == null) { white = new Texture2D(4, 4) { name = "UnityWhite" }; white.SetPixels32(Array.ConvertAll(new int[16], _ => new Color32(255, 255, 255, 255))); } return white; } }
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = color; }
        public void SetPixels(Color[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels: array size does not match the texture"); for (int i = 0; i < colors.Length; i++) pixels[i] = colors[i]; }
        public void SetPixels32(Color32[] colors) { if (colors.Length != pixels.Length) throw new ArgumentException("Texture2D.SetPixels32: array size does not match the texture"); Array.Copy(colors, pixels, colors.Length); }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false) { }
    }

    public enum TextAlignment { Left = 0, Center = 1, Right = 2 }
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public float characterSize { get; set; } = 1f;
        public float lineSpacing { get; set; } = 1f;
        public TextAnchor anchor { get; set; }
        public TextAlignment alignment { get; set; }
        public Color color { get; set; } = Color.white;
        public bool richText { get; set; } = true;
    }

    public enum SpriteMeshType { FullRect = 0, Tight = 1 }
    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; } = 100f;
        public Bounds bounds => new Bounds(((rect.size * 0.5f) - pivot) / pixelsPerUnit, rect.size / pixelsPerUnit);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight);
        // pivot is normalised (0..1) as in Unity; Sprite.pivot reports it in pixels.
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType)
        {
            if (texture == null) throw new ArgumentNullException(nameof(texture));
            return new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit > 0 ? pixelsPerUnit : 100f, name = texture.name };
        }
    }

    public enum LightType { Spot = 0, Directional = 1, Point = 2, Rectangle = 3 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
    }

    public sealed class TerrainData : Object
    {
        int res = 33; float[,] heights = new float[33, 33];
        public Vector3 size { get; set; } = new Vector3(1000f, 600f, 1000f);
        public int heightmapResolution { get => res; set { res = Mathf.Clamp(value, 33, 4097); heights = new float[res, res]; } }
        public int alphamapWidth { get; private set; } = 16; public int alphamapHeight { get; private set; } = 16;
        public TerrainLayer[] terrainLayers { get; set; } = new TerrainLayer[0];
        public int alphamapLayers => terrainLayers.Length;
        public void SetHeights(int xBase, int yBase, float[,] h) { for (int y = 0; y < h.GetLength(0); y++) for (int x = 0; x < h.GetLength(1); x++) heights[yBase + y, xBase + x] = h[y, x]; }
        public float[,] GetHeights(int xBase, int yBase, int width, int height) { var r = new float[height, width]; for (int y = 0; y < height; y++) for (int x = 0; x < width; x++) r[y, x] = heights[yBase + y, xBase + x]; return r; }
        public float[,,] GetAlphamaps(int x, int y, int width, int height)
        {
            var r = new float[height, width, alphamapLayers]; if (alphamapLayers == 0) return r;
            // Layer 0 reports full weight at every point and the other layers zero; Unity returns
            // the stored splat weights.
            for (int j = 0; j < height; j++) for (int i = 0; i < width; i++) for (int l = 0; l < alphamapLayers; l++) r[j, i, l] = l == 0 ? 1f : 0f;
            return r;
        }
        // Bilinear height (world units) at normalised coordinates.
        internal float GetInterpolatedHeight(float x, float y)
        {
            float fx = Mathf.Clamp01(x) * (res - 1), fy = Mathf.Clamp01(y) * (res - 1); int x0 = Mathf.FloorToInt(fx), y0 = Mathf.FloorToInt(fy), x1 = Math.Min(x0 + 1, res - 1), y1 = Math.Min(y0 + 1, res - 1);
            float tx = fx - x0, ty = fy - y0;
            return Mathf.Lerp(Mathf.Lerp(heights[y0, x0], heights[y0, x1], tx), Mathf.Lerp(heights[y1, x0], heights[y1, x1], tx), ty) * size.y;
        }
    }
    public sealed class TerrainLayer : Object { }
    public sealed class Terrain : Behaviour
    {
        public TerrainData terrainData { get; set; }
        public float SampleHeight(Vector3 worldPosition)
        {
            if (terrainData == null) return 0f; var p = worldPosition - transform.position; var s = terrainData.size;
            return terrainData.GetInterpolatedHeight(p.x / s.x, p.z / s.z);
        }
    }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum ShadowResolution { Low = 0, Medium = 1, High = 2, VeryHigh = 3 }
    public enum AnisotropicFiltering { Disable = 0, Enable = 1, ForceEnable = 2 }
    public static class QualitySettings
    {
        public static string[] names { get; } = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        const int level = 3;
        public static int GetQualityLevel() => level;
        public static int antiAliasing { get; set; }
        public static float lodBias { get; set; } = 1f;
        public static int maximumLODLevel { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static int globalTextureMipmapLimit { get; set; }
        public static int particleRaycastBudget { get; set; } = 256;
        public static int pixelLightCount { get; set; } = 4;
        public static bool realtimeReflectionProbes { get; set; } = true;
        public static int shadowCascades { get; set; } = 2;
        public static float shadowDistance { get; set; } = 150f;
        public static ShadowResolution shadowResolution { get; set; } = ShadowResolution.Medium;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static bool softParticles { get; set; }
        public static int vSyncCount { get; set; } = 1;
    }

    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }
    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static AmbientMode ambientMode { get; set; }
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f);
        public static float ambientIntensity { get; set; } = 1f;
        public static Light sun { get; set; }
    }

    public sealed class LightProbeProxyVolume : Behaviour { }
    // Draw calls have nothing to draw into here.
    public static class Graphics
    {
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera = null) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties = null) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true, Transform probeAnchor = null, LightProbeUsage lightProbeUsage = LightProbeUsage.BlendProbes, LightProbeProxyVolume lightProbeProxyVolume = null) { }
    }

    public struct FrameTiming { public double cpuFrameTime; public double gpuFrameTime; public ulong cpuTimePresentCalled; }
    // Frame timings as Unity reports them when the platform has no GPU timer: CPU time from the host's frame clock, GPU time 0.
    public static class FrameTimingManager
    {
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew(); static double last; static FrameTiming latest; static bool has;
        public static void CaptureFrameTimings() { double now = clock.Elapsed.TotalMilliseconds; latest = new FrameTiming { cpuFrameTime = now - last, cpuTimePresentCalled = (ulong)clock.ElapsedTicks }; has = last > 0; last = now; }
        /// <summary>
        /// At most one timing is written, the latest capture, however large numFrames is; Unity
        /// fills up to numFrames entries from its history.
        /// </summary>
        public static uint GetLatestTimings(uint numFrames, FrameTiming[] timings) { if (!has || numFrames == 0 || timings == null || timings.Length == 0) return 0; timings[0] = latest; return 1; }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum DefaultFormat { LDR = 0, HDR = 1 }
    public enum GraphicsFormat { None = 0, R8G8B8A8_SRGB = 8, R8G8B8A8_UNorm = 4 }
    [System.Flags] public enum TextureCreationFlags { None = 0, MipChain = 1 }
}

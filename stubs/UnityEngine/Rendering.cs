// Stand-in for Unity's rendering: meshes, materials, shaders, textures, renderers, cameras and lights. Nothing is drawn;
// Graphics keeps the last frame's draw calls.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }

    public enum LightProbeUsage { Off, BlendProbes, UseProxyVolume, CustomProvided }

    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }

    public enum GraphicsDeviceType { Null = 4, Direct3D11 = 2, OpenGLCore = 17, Vulkan = 21, Metal = 16 }
}

namespace UnityEngine
{
    public enum CameraType { Game = 1, SceneView = 2, Preview = 4, VR = 8, Reflection = 16 }

    public enum LightType { Spot, Directional, Point, Rectangle, Disc }

    public enum LightShadows { None, Hard, Soft }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public sealed partial class Mesh : Object
    {
        private Vector3[] m_Vertices = new Vector3[0];
        private Vector3[] m_Normals = new Vector3[0];
        private Vector4[] m_Tangents = new Vector4[0];
        private Vector2[] m_Uv = new Vector2[0];
        private List<int[]> m_SubMeshes = new List<int[]> { new int[0] };
        private Bounds m_Bounds;
        private IndexFormat m_IndexFormat;

        public Vector3[] vertices
        {
            get => (Vector3[])m_Vertices.Clone();
            set
            {
                m_Vertices = (Vector3[])(value ?? new Vector3[0]).Clone();
                RecalculateBounds();
            }
        }

        public int[] triangles
        {
            get => m_SubMeshes.SelectMany(s => s).ToArray();
            set
            {
                m_SubMeshes = new List<int[]> { (int[])(value ?? new int[0]).Clone() };
                RecalculateBounds();
            }
        }

        public Vector3[] normals
        {
            get => (Vector3[])m_Normals.Clone();
            set => m_Normals = (Vector3[])(value ?? new Vector3[0]).Clone();
        }

        public Vector2[] uv
        {
            get => (Vector2[])m_Uv.Clone();
            set => m_Uv = (Vector2[])(value ?? new Vector2[0]).Clone();
        }

        public int vertexCount => m_Vertices.Length;

        public int subMeshCount
        {
            get => m_SubMeshes.Count;
            set
            {
                while (m_SubMeshes.Count < value) m_SubMeshes.Add(new int[0]);
                if (value < m_SubMeshes.Count) m_SubMeshes.RemoveRange(value, m_SubMeshes.Count - value);
            }
        }

        /// <summary>
        /// Always true in this stub, unlike Unity, where a mesh imported without read/write access
        /// reports false.
        /// </summary>
        public bool isReadable => true;

        public Bounds bounds
        {
            get => m_Bounds;
            set => m_Bounds = value;
        }

        public IndexFormat indexFormat
        {
            get => m_IndexFormat;
            set => m_IndexFormat = value;
        }

        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();

        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();

        /// <summary>
        /// Only channel 0 is kept and UVs for any other channel are dropped, whereas Unity stores
        /// each UV channel separately.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs)
        {
            if (channel == 0) uv = uvs.ToArray();
        }

        public void SetTriangles(List<int> triangles, int submesh)
        {
            if (submesh >= m_SubMeshes.Count) subMeshCount = submesh + 1;
            m_SubMeshes[submesh] = triangles.ToArray();
            RecalculateBounds();
        }

        public void RecalculateBounds()
        {
            if (m_Vertices.Length == 0)
            {
                m_Bounds = new Bounds(Vector3.zero, Vector3.zero);
                return;
            }
            var b = new Bounds(m_Vertices[0], Vector3.zero);
            foreach (var v in m_Vertices) b.Encapsulate(v);
            m_Bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[m_Vertices.Length];
            foreach (var sub in m_SubMeshes)
            {
                for (int i = 0; i + 2 < sub.Length; i += 3)
                {
                    var face = Vector3.Cross(m_Vertices[sub[i + 1]] - m_Vertices[sub[i]], m_Vertices[sub[i + 2]] - m_Vertices[sub[i]]);
                    n[sub[i]] += face;
                    n[sub[i + 1]] += face;
                    n[sub[i + 2]] += face;
                }
            }
            for (int i = 0; i < n.Length; i++) n[i] = n[i].normalized;
            m_Normals = n;
        }

        /// <summary>
        /// Tangents here come from the normal alone, as a unit vector across it with w set to 1,
        /// and the UVs play no part, unlike Unity, which derives tangents from the normals and the
        /// first UV channel.
        /// </summary>
        public void RecalculateTangents()
        {
            var t = new Vector4[m_Vertices.Length];
            for (int i = 0; i < t.Length; i++)
            {
                var normal = i < m_Normals.Length ? m_Normals[i] : Vector3.up;
                var side = Vector3.Cross(normal, Math.Abs(normal.y) > 0.9f ? Vector3.forward : Vector3.up).normalized;
                t[i] = new Vector4(side.x, side.y, side.z, 1f);
            }
            m_Tangents = t;
        }

        // Joins the given meshes (each submesh with its matrix) into this one.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
        {
            // Only positions, normals, the first UV channel and triangles are joined here; Unity
            // also carries tangents, colours and the other UV channels into the combined mesh.
            var verts = new List<Vector3>();
            var norms = new List<Vector3>();
            var uvs = new List<Vector2>();
            var subs = new List<int[]>();
            var all = new List<int>();
            foreach (var c in combine)
            {
                if (!c.mesh) continue;
                int start = verts.Count;
                var m = useMatrices ? c.transform : Matrix4x4.identity;
                foreach (var v in c.mesh.m_Vertices) verts.Add(m.MultiplyPoint3x4(v));
                for (int i = 0; i < c.mesh.m_Vertices.Length; i++)
                {
                    norms.Add(i < c.mesh.m_Normals.Length ? m.MultiplyVector(c.mesh.m_Normals[i]).normalized : Vector3.up);
                    uvs.Add(i < c.mesh.m_Uv.Length ? c.mesh.m_Uv[i] : Vector2.zero);
                }
                var tris = c.mesh.m_SubMeshes[Math.Min(c.subMeshIndex, c.mesh.m_SubMeshes.Count - 1)].Select(i => i + start).ToArray();
                if (mergeSubMeshes) all.AddRange(tris);
                else subs.Add(tris);
            }
            m_Vertices = verts.ToArray();
            m_Normals = norms.ToArray();
            m_Uv = uvs.ToArray();
            m_SubMeshes = mergeSubMeshes ? new List<int[]> { all.ToArray() } : subs;
            if (m_SubMeshes.Count == 0) m_SubMeshes.Add(new int[0]);
            RecalculateBounds();
        }

        internal override Object CloneObject()
        {
            var copy = (Mesh)base.CloneObject();
            copy.m_SubMeshes = m_SubMeshes.Select(s => (int[])s.Clone()).ToList();
            return copy;
        }

        // A unit primitive as CreatePrimitive makes it.
        internal static Mesh Primitive(PrimitiveType type)
        {
            // The primitives built here have no UVs, and a sphere, capsule or cylinder is 8 rings
            // of 16 segments, unlike Unity's built-in primitive meshes, which carry UVs.
            var verts = new List<Vector3>();
            var tris = new List<int>();
            switch (type)
            {
                case PrimitiveType.Cube:
                    for (int face = 0; face < 6; face++)
                    {
                        var n = Vector3.zero;
                        n[face / 2] = face % 2 == 0 ? 0.5f : -0.5f;
                        var u = Vector3.zero;
                        u[(face / 2 + 1) % 3] = 0.5f;
                        var w = Vector3.Cross(n, u) * 2f;
                        int s = verts.Count;
                        verts.Add(n - u - w);
                        verts.Add(n + u - w);
                        verts.Add(n + u + w);
                        verts.Add(n - u + w);
                        tris.AddRange(new[] { s, s + 2, s + 1, s, s + 3, s + 2 });
                    }
                    break;
                case PrimitiveType.Plane:
                case PrimitiveType.Quad:
                {
                    float h = type == PrimitiveType.Plane ? 5f : 0.5f;
                    if (type == PrimitiveType.Plane)
                    {
                        verts.AddRange(new[] { new Vector3(-h, 0f, -h), new Vector3(h, 0f, -h), new Vector3(h, 0f, h), new Vector3(-h, 0f, h) });
                        tris.AddRange(new[] { 0, 2, 1, 0, 3, 2 });
                    }
                    else
                    {
                        verts.AddRange(new[] { new Vector3(-h, -h, 0f), new Vector3(h, -h, 0f), new Vector3(h, h, 0f), new Vector3(-h, h, 0f) });
                        tris.AddRange(new[] { 0, 2, 1, 0, 3, 2 });
                    }
                    break;
                }
                default:
                {
                    // Sphere, capsule and cylinder as rings around the y axis.
                    const int around = 16, rings = 8;
                    for (int r = 0; r <= rings; r++)
                    {
                        float a = (float)Math.PI * r / rings;
                        float y = -(float)Math.Cos(a) * 0.5f, radius = (float)Math.Sin(a) * 0.5f;
                        if (type == PrimitiveType.Capsule) y += r < rings / 2 ? -0.5f : r > rings / 2 ? 0.5f : 0f;
                        if (type == PrimitiveType.Cylinder)
                        {
                            y = r < rings / 2 ? -1f : 1f;
                            radius = r == 0 || r == rings ? 0f : 0.5f;
                        }
                        for (int i = 0; i <= around; i++)
                        {
                            float b = 2f * (float)Math.PI * i / around;
                            verts.Add(new Vector3((float)Math.Cos(b) * radius, y, (float)Math.Sin(b) * radius));
                        }
                    }
                    for (int r = 0; r < rings; r++)
                    {
                        for (int i = 0; i < around; i++)
                        {
                            int p = r * (around + 1) + i, q = p + around + 1;
                            tris.AddRange(new[] { p, q, p + 1, p + 1, q, q + 1 });
                        }
                    }
                    break;
                }
            }
            var mesh = new Mesh { name = type.ToString() };
            mesh.SetVertices(verts);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            return mesh;
        }
    }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }

        public int subMeshIndex { get; set; }

        public Matrix4x4 transform { get; set; }
    }

    public sealed partial class Shader : Object
    {
        private static readonly Dictionary<string, int> s_ids = new Dictionary<string, int>();

        public static int PropertyToID(string name)
        {
            if (!s_ids.TryGetValue(name, out int id)) s_ids[name] = id = s_ids.Count + 1;
            return id;
        }

        internal static string NameOf(int id) => s_ids.FirstOrDefault(p => p.Value == id).Key ?? id.ToString();

        public static Shader Find(string name)
        {
            // Only shader objects already alive are searched by name, so a built-in shader name
            // gives null unless a Shader of that name exists, unlike Unity, which can load shaders
            // included in the build.
            foreach (var o in LiveObjects())
            {
                if (o is Shader s && s.name == name) return s;
            }
            return null;
        }
    }

    public partial class Texture : Object
    {
        private int m_Width;
        private int m_Height;

        public int width
        {
            get => m_Width;
            internal set => m_Width = value;
        }

        public int height
        {
            get => m_Height;
            internal set => m_Height = value;
        }
    }

    public sealed partial class Texture2D : Texture
    {
        private static Texture2D s_black;
        private Color[] m_Pixels;

        /// <summary>
        /// The texture format and mip chain flag are ignored, whereas Unity uses them for the
        /// texture's storage; the pixel array starts as width times height zeroed colours.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color[width * height];
        }

        public static Texture2D blackTexture
        {
            get
            {
                if (!s_black)
                {
                    s_black = new Texture2D(4, 4, TextureFormat.RGBA32, false) { name = "UnityBlack" };
                    s_black.SetPixels(Enumerable.Repeat(new Color(0f, 0f, 0f, 0f), 16).ToArray());
                }
                return s_black;
            }
        }

        public void SetPixels(Color[] colors) => m_Pixels = (Color[])colors.Clone();

        // Uploads the pixels to the graphics device, of which there is none.
        public void Apply()
        {
        }
    }

    public sealed partial class Sprite : Object
    {
        internal Vector2 m_Size = new Vector2(64f, 64f);
        internal float m_PixelsPerUnit = 100f;

        /// <summary>
        /// The bounds are always centred on the origin whatever the pivot, and with the default 64
        /// by 64 size at 100 pixels per unit come to 0.64 by 0.64; Unity takes the centre from the
        /// sprite's pivot.
        /// </summary>
        public Bounds bounds => new Bounds(Vector3.zero, new Vector3(m_Size.x / m_PixelsPerUnit, m_Size.y / m_PixelsPerUnit, 0f));
    }

    public sealed partial class Material : Object
    {
        private static Material s_default;
        private Shader m_Shader;
        private Dictionary<string, object> m_Values = new Dictionary<string, object>();
        private HashSet<string> m_Keywords = new HashSet<string>();
        private bool m_Instancing;

        public Material(Shader shader)
        {
            m_Shader = shader;
            name = shader ? shader.name : "";
        }

        public Material(Material source)
        {
            m_Shader = source.m_Shader;
            m_Values = new Dictionary<string, object>(source.m_Values);
            m_Keywords = new HashSet<string>(source.m_Keywords);
            m_Instancing = source.m_Instancing;
            name = source.name;
        }

        internal static Material Default => s_default ? s_default : s_default = new Material((Shader)null) { name = "Default-Material" };

        public Shader shader
        {
            get => m_Shader;
            set => m_Shader = value;
        }

        public bool enableInstancing
        {
            get => m_Instancing;
            set => m_Instancing = value;
        }

        public Color color
        {
            get => GetColor("_Color");
            set => SetColor("_Color", value);
        }

        public Texture mainTexture
        {
            get => GetTexture("_MainTex");
            set => SetTexture("_MainTex", value);
        }

        public Vector2 mainTextureScale
        {
            get => m_Values.TryGetValue("_MainTex_ST", out var v) ? (Vector2)v : Vector2.one;
            set => m_Values["_MainTex_ST"] = value;
        }

        /// <summary>
        /// This is also true for a name only ever set on this material, even if its shader lacks
        /// it, whereas Unity checks the shader's properties.
        /// </summary>
        public bool HasProperty(string name) => m_Values.ContainsKey(name) || m_Shader && m_Shader.HasProperty(name);

        public void SetColor(string name, Color value) => m_Values[name] = value;

        public Color GetColor(string name) => m_Values.TryGetValue(name, out var v) && v is Color c ? c : Color.white;

        public void SetFloat(string name, float value) => m_Values[name] = value;

        public float GetFloat(string name) => m_Values.TryGetValue(name, out var v) && v is float f ? f : 0f;

        public void SetTexture(string name, Texture value) => m_Values[name] = value;

        public Texture GetTexture(string name) => m_Values.TryGetValue(name, out var v) ? v as Texture : null;

        public void EnableKeyword(string keyword) => m_Keywords.Add(keyword);

        internal override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy.m_Values = new Dictionary<string, object>(m_Values);
            copy.m_Keywords = new HashSet<string>(m_Keywords);
            return copy;
        }
    }

    public sealed partial class Shader
    {
        /// <summary>
        /// Every shader in this stub has these same six properties whatever its name, unlike Unity,
        /// where a shader's properties come from its source.
        /// </summary>
        private HashSet<string> m_Properties = new HashSet<string> { "_Color", "_MainTex", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor" };

        internal Shader(string name)
        {
            this.name = name;
        }

        internal bool HasProperty(string name) => m_Properties.Contains(name);

        // No shader runs without a graphics device.
        public bool isSupported => SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null;
    }

    public sealed partial class MaterialPropertyBlock
    {
        private readonly Dictionary<int, object> m_Values = new Dictionary<int, object>();

        public bool isEmpty => m_Values.Count == 0;

        public void Clear() => m_Values.Clear();

        public void SetColor(int nameID, Color value) => m_Values[nameID] = value;

        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);

        public Color GetColor(int nameID) => m_Values.TryGetValue(nameID, out var v) && v is Color c ? c : new Color(0f, 0f, 0f, 0f);

        public void SetFloat(int nameID, float value) => m_Values[nameID] = value;

        public bool HasColor(int nameID) => m_Values.TryGetValue(nameID, out var v) && v is Color;

        public bool HasFloat(int nameID) => m_Values.TryGetValue(nameID, out var v) && v is float;

        public float GetFloat(int nameID) => m_Values.TryGetValue(nameID, out var v) && v is float f ? f : 0f;

        internal void CopyFrom(MaterialPropertyBlock other)
        {
            m_Values.Clear();
            if (other == null) return;
            foreach (var p in other.m_Values) m_Values[p.Key] = p.Value;
        }
    }

    public sealed partial class MeshFilter : Component
    {
        private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }

        public Mesh mesh
        {
            // This returns the shared mesh itself, unlike Unity, where reading mesh makes and
            // assigns a copy the first time, so edits do not reach other users of the shared mesh.
            get => m_Mesh;
            set => m_Mesh = value;
        }
    }

    public partial class Renderer : Component
    {
        internal static readonly List<Renderer> s_all = new List<Renderer>();

        private bool m_Enabled = true;
        private Material[] m_Materials = new Material[0];
        private ShadowCastingMode m_CastShadows = ShadowCastingMode.On;
        private bool m_ReceiveShadows = true;
        [NonSerialized] private MaterialPropertyBlock m_Block;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public Material sharedMaterial
        {
            get => m_Materials.Length > 0 ? m_Materials[0] : null;
            set
            {
                if (m_Materials.Length == 0) m_Materials = new Material[1];
                else m_Materials = (Material[])m_Materials.Clone();
                m_Materials[0] = value;
            }
        }

        public Material[] sharedMaterials
        {
            get => (Material[])m_Materials.Clone();
            set => m_Materials = (Material[])(value ?? new Material[0]).Clone();
        }

        public ShadowCastingMode shadowCastingMode
        {
            get => m_CastShadows;
            set => m_CastShadows = value;
        }

        public bool receiveShadows
        {
            get => m_ReceiveShadows;
            set => m_ReceiveShadows = value;
        }

        internal bool Live => m_Enabled && IsAlive && engineOwner != null && engineOwner.activeInHierarchy;

        public Bounds bounds
        {
            get
            {
                var local = LocalBounds();
                var t = transform;
                var b = new Bounds(t.TransformPoint(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                {
                    var corner = new Vector3((i & 1) == 0 ? -1f : 1f, (i & 2) == 0 ? -1f : 1f, (i & 4) == 0 ? -1f : 1f);
                    b.Encapsulate(t.TransformPoint(local.center + Vector3.Scale(corner, local.extents)));
                }
                return b;
            }
        }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;

        internal virtual Mesh DrawnMesh => engineOwner.TryGetComponent(out MeshFilter f) ? f.sharedMesh : null;

        internal virtual Bounds LocalBounds()
        {
            var mesh = DrawnMesh;
            return mesh ? mesh.bounds : new Bounds(Vector3.zero, Vector3.zero);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties)
        {
            if (properties == null)
            {
                m_Block = null;
                return;
            }
            m_Block ??= new MaterialPropertyBlock();
            m_Block.CopyFrom(properties);
        }

        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.CopyFrom(m_Block);

        internal override void OnAttached()
        {
            if (!s_all.Contains(this)) s_all.Add(this);
        }

        internal override void Teardown(bool wasActive) => s_all.Remove(this);
    }

    public sealed partial class MeshRenderer : Renderer
    {
    }

    public sealed partial class SkinnedMeshRenderer : Renderer
    {
        private Mesh m_Mesh;

        public Mesh sharedMesh
        {
            get => m_Mesh;
            set => m_Mesh = value;
        }

        internal override Mesh DrawnMesh => m_Mesh;
    }

    public sealed partial class SpriteRenderer : Renderer
    {
        private Sprite m_Sprite;
        private Color m_Color = Color.white;

        public Sprite sprite
        {
            get => m_Sprite;
            set => m_Sprite = value;
        }

        public Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        internal override Mesh DrawnMesh => null;

        internal override Bounds LocalBounds() => m_Sprite ? m_Sprite.bounds : new Bounds(Vector3.zero, Vector3.zero);
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public float fadeTransitionWidth;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            fadeTransitionWidth = 0f;
            this.renderers = renderers;
        }
    }

    public sealed partial class LODGroup : Component
    {
        private bool m_Enabled = true;
        private LOD[] m_Lods = new LOD[0];
        private Vector3 m_LocalReferencePoint;
        private float m_Size = 1f;

        public bool enabled
        {
            get => m_Enabled;
            set => m_Enabled = value;
        }

        public int lodCount => m_Lods.Length;

        public Vector3 localReferencePoint
        {
            get => m_LocalReferencePoint;
            set => m_LocalReferencePoint = value;
        }

        public float size
        {
            get => m_Size;
            set => m_Size = value;
        }

        public LOD[] GetLODs() => m_Lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();

        public void SetLODs(LOD[] lods) => m_Lods = lods.Select(l => new LOD(l.screenRelativeTransitionHeight, (Renderer[])l.renderers?.Clone()) { fadeTransitionWidth = l.fadeTransitionWidth }).ToArray();

        // The group's centre and size from the world bounds of its renderers, in its own space.
        public void RecalculateBounds()
        {
            bool any = false;
            var b = new Bounds(Vector3.zero, Vector3.zero);
            foreach (var lod in m_Lods)
            {
                foreach (var r in lod.renderers ?? new Renderer[0])
                {
                    if (!r) continue;
                    if (!any) b = r.bounds;
                    else b.Encapsulate(r.bounds);
                    any = true;
                }
            }
            if (!any) return;
            m_LocalReferencePoint = transform.InverseTransformPoint(b.center);
            var s = b.size;
            m_Size = Math.Max(s.x, Math.Max(s.y, s.z));
        }
    }

    public sealed partial class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);

        public static CameraCallback onPreCull;

        private static readonly List<Camera> s_live = new List<Camera>();

        private float m_FieldOfView = 60f;
        private float m_NearClipPlane = 0.3f;
        private float m_FarClipPlane = 1000f;
        private bool m_Orthographic;
        private float m_OrthographicSize = 5f;
        private int m_CullingMask = -1;
        private CameraType m_CameraType = CameraType.Game;
        /// <summary>
        /// The pixel size is fixed at 1920 by 1080, so aspect is always about 1.778, unlike Unity,
        /// where it follows the screen or the camera's target texture.
        /// </summary>
        private int m_PixelWidth = 1920;
        private int m_PixelHeight = 1080;

        public static Camera main => s_live.FirstOrDefault(c => c && c.CompareTag("MainCamera"));

        public static int allCamerasCount => s_live.Count;

        public static int GetAllCameras(Camera[] cameras)
        {
            int n = Math.Min(cameras.Length, s_live.Count);
            for (int i = 0; i < n; i++) cameras[i] = s_live[i];
            return n;
        }

        internal static Camera[] Live => s_live.ToArray();

        public float fieldOfView
        {
            get => m_FieldOfView;
            set => m_FieldOfView = value;
        }

        public float nearClipPlane
        {
            get => m_NearClipPlane;
            set => m_NearClipPlane = value;
        }

        public float farClipPlane
        {
            get => m_FarClipPlane;
            set => m_FarClipPlane = value;
        }

        public bool orthographic
        {
            get => m_Orthographic;
            set => m_Orthographic = value;
        }

        public float orthographicSize
        {
            get => m_OrthographicSize;
            set => m_OrthographicSize = value;
        }

        public int cullingMask
        {
            get => m_CullingMask;
            set => m_CullingMask = value;
        }

        public CameraType cameraType
        {
            get => m_CameraType;
            set => m_CameraType = value;
        }

        public int pixelWidth => m_PixelWidth;

        public int pixelHeight => m_PixelHeight;

        public float aspect => (float)m_PixelWidth / m_PixelHeight;

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var local = transform.InverseTransformPoint(position);
            var s = transform.lossyScale;
            local = Vector3.Scale(local, s);
            float x, y;
            if (m_Orthographic)
            {
                x = local.x / (m_OrthographicSize * aspect);
                y = local.y / m_OrthographicSize;
            }
            else
            {
                float cot = 1f / (float)Math.Tan(m_FieldOfView * Math.PI / 360.0);
                float depth = Math.Abs(local.z) < 1e-6f ? 1e-6f : local.z;
                x = local.x * cot / aspect / depth;
                y = local.y * cot / depth;
            }
            return new Vector3((x + 1f) * 0.5f * m_PixelWidth, (y + 1f) * 0.5f * m_PixelHeight, local.z);
        }

        internal override void BecameLive()
        {
            if (!s_live.Contains(this)) s_live.Add(this);
        }

        internal override void BecameDead() => s_live.Remove(this);
    }

    public sealed partial class Light : Behaviour
    {
        private LightType m_Type = LightType.Point;
        private Color m_Color = Color.white;
        private float m_Range = 10f;
        private float m_Intensity = 1f;
        private LightShadows m_Shadows = LightShadows.None;

        public LightType type
        {
            get => m_Type;
            set => m_Type = value;
        }

        public Color color
        {
            get => m_Color;
            set => m_Color = value;
        }

        public float range
        {
            get => m_Range;
            set => m_Range = value;
        }

        public float intensity
        {
            get => m_Intensity;
            set => m_Intensity = value;
        }

        public LightShadows shadows
        {
            get => m_Shadows;
            set => m_Shadows = value;
        }
    }

    public struct RenderParams
    {
        public RenderParams(Material mat)
        {
            material = mat;
            layer = 0;
            shadowCastingMode = ShadowCastingMode.On;
            receiveShadows = true;
            worldBounds = new Bounds(Vector3.zero, Vector3.zero);
            camera = null;
            lightProbeUsage = LightProbeUsage.BlendProbes;
            reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;
            matProps = null;
        }

        public Material material { get; set; }

        public int layer { get; set; }

        public ShadowCastingMode shadowCastingMode { get; set; }

        public bool receiveShadows { get; set; }

        public Bounds worldBounds { get; set; }

        public Camera camera { get; set; }

        public LightProbeUsage lightProbeUsage { get; set; }

        public ReflectionProbeUsage reflectionProbeUsage { get; set; }

        public MaterialPropertyBlock matProps { get; set; }
    }

    // One thing drawn in a frame: a mesh with its material and where it stood, or a renderer of a game object.
    public sealed class DrawCall
    {
        public string Name;
        public Mesh Mesh;
        public int SubMesh;
        public Material Material;
        public Matrix4x4 Matrix;
        public int Layer;
        public Camera Camera;
        public Renderer Renderer;

        public Vector3 Position => Matrix.MultiplyPoint3x4(Vector3.zero);
    }

    public static partial class Graphics
    {
        private static List<DrawCall> s_frame = new List<DrawCall>();

        // What the last finished frame drew: the renderers showing and the meshes drawn through Graphics.
        public static IReadOnlyList<DrawCall> LastFrame { get; private set; } = new List<DrawCall>();

        public static void RenderMesh(in RenderParams rparams, Mesh mesh, int submeshIndex, Matrix4x4 objectToWorld, Matrix4x4? prevObjectToWorld = null)
        {
            s_frame.Add(new DrawCall { Name = mesh ? mesh.name : "", Mesh = mesh, SubMesh = submeshIndex, Material = rparams.material, Matrix = objectToWorld, Layer = rparams.layer, Camera = rparams.camera });
        }

        public static void RenderMeshInstanced<T>(in RenderParams rparams, Mesh mesh, int submeshIndex, T[] instanceData, int instanceCount = -1, int startInstance = 0) where T : struct
        {
            if (instanceCount < 0) instanceCount = instanceData.Length - startInstance;
            for (int i = startInstance; i < startInstance + instanceCount && i < instanceData.Length; i++)
            {
                // Only instance data of type Matrix4x4 is recorded and any other struct type draws
                // nothing, whereas Unity reads the object-to-world matrix from a field of the
                // instance struct.
                if (instanceData[i] is Matrix4x4 m) RenderMesh(in rparams, mesh, submeshIndex, m);
            }
        }

        // The end of a frame's drawing: the cameras' pre-cull callbacks (which may draw meshes), then every showing renderer;
        // with the meshes drawn earlier in the frame they become LastFrame.
        internal static void RenderFrame()
        {
            foreach (var cam in Camera.Live)
            {
                if (cam && cam.isActiveAndEnabled) onPreCullFor(cam);
            }
            foreach (var r in Renderer.s_all.ToArray())
            {
                if (!r.Live) continue;
                var mats = r.sharedMaterials;
                s_frame.Add(new DrawCall
                {
                    Name = r.name,
                    Mesh = r.DrawnMesh,
                    Material = mats.Length > 0 ? mats[0] : null,
                    Matrix = r.transform.localToWorldMatrix,
                    Layer = r.gameObject.layer,
                    Renderer = r,
                });
            }
            LastFrame = s_frame;
            s_frame = new List<DrawCall>();
        }

        private static void onPreCullFor(Camera cam)
        {
            try
            {
                Camera.onPreCull?.Invoke(cam);
            }
            catch (Exception e)
            {
                Debug.LogException(e);
            }
        }
    }

    public static class SystemInfo
    {
        // A device that takes draw calls (Graphics keeps them for the console's screen), not the headless Null one.
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Direct3D11;
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
    }
}

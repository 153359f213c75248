using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace ConveyorBelts;

/// One mesh and material and its instances. Instancing runs only for shaders known to support it,
/// the rest fall back to the same RenderParams drawn once each, so any shader renders as it always did.
internal sealed class DrawGroup
{
    /// Instances per RenderMeshInstanced call.
    private const int Chunk = 511;

    /// <summary>
    /// Shader names matched exactly; any other shader is drawn one instance per call.
    /// </summary>
    private static readonly HashSet<string> Instancing = new HashSet<string>
    {
        "Custom/Creature", "Custom/Piece", "Custom/Grass", "Custom/StaticRock",
        "Custom/Vegetation", "Standard", "Standard (Specular setup)",
        "Standard TwoSided",
    };

    private static readonly Dictionary<Key, DrawGroup> Shared = new Dictionary<Key, DrawGroup>();
    /// <summary>
    /// One instancing copy per source material, shared by every group built from it and kept for
    /// the life of the process.
    /// </summary>
    private static readonly Dictionary<Material, Material> Copies = new Dictionary<Material, Material>();

    private readonly Material _source;
    private readonly Material _mat;
    private readonly bool _instanced;

    public readonly Mesh Mesh;
    public readonly int Sub, Layer;
    public readonly ShadowCastingMode Shadows;
    public readonly bool Receive;
    public readonly MaterialPropertyBlock Block;

    private Matrix4x4[] _matrices = new Matrix4x4[64];
    private int _count;
    private Vector3 _min, _max;
    private static readonly List<DrawGroup> Used = new List<DrawGroup>();
    /// <summary>
    /// Single-slot buffer reused by every DrawOne call, so its content is only valid during that
    /// call.
    /// </summary>
    private static readonly Matrix4x4[] One = new Matrix4x4[1];
    private static readonly bool NoGraphics =
        SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null;

    private DrawGroup(Mesh mesh, int sub, Material mat, int layer, ShadowCastingMode shadows,
                      bool receive, MaterialPropertyBlock block)
    {
        Mesh = mesh;
        Sub = sub;
        Layer = layer;
        Shadows = shadows;
        Receive = receive;
        Block = block;
        _source = mat;
        // Materials whose name starts with "ShadowPerson" always take the per-instance path, even
        // on a listed shader.
        _instanced = mat.shader
                  && Instancing.Contains(mat.shader.name)
                  && !mat.name.StartsWith("ShadowPerson");
        // A copy, not the shared material: enableInstancing is a flag on the instance, saying
        // its properties are per-instance arrays. Flipping it on the sharedMaterial would do
        // that to every object using it, the player included.
        _mat = _instanced ? WithInstancing(mat) : mat;
    }

    private static Material WithInstancing(Material m)
    {
        // A material already instancing is used as is, without a copy.
        if (m.enableInstancing) return m;
        if (!Copies.TryGetValue(m, out Material c))
        {
            c = new Material(m)
            {
                name = m.name + " (instanced)",
                enableInstancing = true,
            };
            Copies[m] = c;
        }
        return c;
    }

    /// Keyed on everything the whole lot must agree on; equal keys share one group.
    public static DrawGroup Of(Mesh mesh, int sub, Material mat, int layer,
                               ShadowCastingMode shadows, bool receive,
                               MaterialPropertyBlock block = null)
    {
        // Mesh, material and property block compare by reference here, so two blocks with equal
        // values still make separate groups.
        var key = new Key
        {
            Mesh = mesh, Sub = sub, Mat = mat, Layer = layer,
            Shadows = shadows, Receive = receive, Block = block,
        };
        if (!Shared.TryGetValue(key, out DrawGroup g))
            Shared[key] = g = new DrawGroup(mesh, sub, mat, layer, shadows, receive, block);
        return g;
    }

    /// A group of its own for one property block, never shared with others.
    public static DrawGroup Own(DrawGroup like, MaterialPropertyBlock block) =>
        new DrawGroup(like.Mesh, like.Sub, like._source, like.Layer, like.Shadows,
                      like.Receive, block);

    private struct Key
    {
        public Mesh Mesh;
        public int Sub, Layer;
        public Material Mat;
        public ShadowCastingMode Shadows;
        public bool Receive;
        public MaterialPropertyBlock Block;
    }

    public void Add(in Matrix4x4 m, Vector3 min, Vector3 max)
    {
        Take(1, min, max);
        _matrices[_count++] = m;
    }

    /// A run that knows its own span, handed over in one array copy.
    public void Add(Matrix4x4[] matrices, int count, Vector3 min, Vector3 max)
    {
        if (count <= 0) return;
        Take(count, min, max);
        Array.Copy(matrices, 0, _matrices, _count, count);
        _count += count;
    }

    private void Take(int count, Vector3 min, Vector3 max)
    {
        if (_count == 0)
        {
            // The first instance of a frame enlists the group for Submit and resets the bounds;
            // later ones only grow them.
            Used.Add(this);
            _min = min;
            _max = max;
        }
        else
        {
            _min = Vector3.Min(_min, min);
            _max = Vector3.Max(_max, max);
        }
        // Grows to at least double, so repeated single adds resize only about log n times; e.g. 64
        // slots holding 60 with 10 more become 128.
        if (_count + count > _matrices.Length)
            Array.Resize(ref _matrices, Mathf.Max(_count + count, _matrices.Length * 2));
    }

    public static int Submit(Camera cam, bool draw, out int copies)
    {
        int calls = 0;
        copies = 0;
        // Counts are cleared even when not drawing, so matrices never carry into the next frame.
        foreach (DrawGroup g in Used)
        {
            if (draw) calls += g.Draw(cam, g._matrices, g._count, g._min, g._max);
            copies += g._count;
            g._count = 0;
        }
        Used.Clear();
        return calls;
    }

    /// Draws a lone instance at once, bounded by reach around its position.
    public void DrawOne(in Matrix4x4 m, float reach)
    {
        // Skipped on a null graphics device, where there is nothing to render to.
        if (NoGraphics) return;
        One[0] = m;
        // Column 3 of a transform matrix is its translation, the world position.
        Vector3 at = m.GetColumn(3);
        Vector3 half = Vector3.one * reach;
        // A null camera draws into all cameras.
        Draw(null, One, 1, at - half, at + half);
    }

    public int Draw(Camera cam, Matrix4x4[] matrices, int count, Vector3 min, Vector3 max)
    {
        var p = new RenderParams(_mat)
        {
            layer = Layer,
            shadowCastingMode = Shadows,
            receiveShadows = Receive,
            worldBounds = new Bounds((min + max) * 0.5f, max - min),
            camera = cam,
            lightProbeUsage = LightProbeUsage.Off,
            reflectionProbeUsage = ReflectionProbeUsage.Off,
            matProps = Block,
        };
        if (!_instanced)
        {
            for (int i = 0; i < count; i++)
                Graphics.RenderMesh(in p, Mesh, Sub, matrices[i]);
            return count;
        }
        int calls = 0;
        // Submitted in slices of at most 511; e.g. 1200 instances make three calls of 511, 511 and
        // 178.
        for (int off = 0; off < count; off += Chunk)
        {
            Graphics.RenderMeshInstanced(in p, Mesh, Sub, matrices, Mathf.Min(Chunk, count - off),
                                         off);
            calls++;
        }
        return calls;
    }
}

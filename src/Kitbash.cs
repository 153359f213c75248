/*
 * Copies the meshes of game prefabs, found by name through Jotunn's PrefabManager, and rebuilds
 * them as child objects stretched to fill given boxes. A prefab is read once: its near-detail,
 * non-snow mesh parts and their placement relative to the prefab root are kept in a cache,
 * together with one box around them all. Placing, fitting, tiling and item drawing all scale that
 * box to the space asked for. Merging later folds everything under a holder into one mesh per
 * material. Plain material copies move onto the shader of the Iron prefab and are cached per
 * source material.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.Rendering;

namespace ConveyorBelts;

// Look like pieces that already ship with Valheim: the meshes of a game prefab are copied,
// scaled and placed where the belt needs them.

internal static class Kitbash
{
    // The renderers a prefab shows up close, with their meshes: the far levels of detail are left out.
    internal static IEnumerable<(Renderer renderer, Mesh mesh)> Near(GameObject go)
    {
        // Renderers in every LOD level after the first, taken from all LOD groups including
        // inactive ones; the Where drops empty or destroyed entries an LOD array can hold.
        var far = new HashSet<Renderer>(go.GetComponentsInChildren<LODGroup>(true)
            .SelectMany(l => l.GetLODs().Skip(1))
            .SelectMany(l => l.renderers)
            .Where(r => r));
        foreach (var renderer in go.GetComponentsInChildren<Renderer>(false))
        {
            if (!renderer.enabled || far.Contains(renderer))
                continue;
            // Skinned renderers carry their mesh directly, mesh renderers need a MeshFilter beside
            // them, and any other renderer gets null, so it is dropped below.
            Mesh mesh = renderer is SkinnedMeshRenderer skinned
                ? skinned.sharedMesh
                : renderer is MeshRenderer && renderer.TryGetComponent(out MeshFilter filter) ? filter.sharedMesh : null;
            if (mesh)
                yield return (renderer, mesh);
        }
    }

    /// <summary>
    /// Makes box contain the eight corners of mesh after transforming them by m, which gives an
    /// axis-aligned box in m's target space. While any is false the first corner replaces box, so a
    /// default box at the origin is never folded in.
    /// </summary>
    internal static void Grow(ref Bounds box, ref bool any, Bounds mesh, Matrix4x4 m)
    {
        for (int corner = 0; corner < 8; corner++)
        {
            // Bits 0, 1 and 2 of corner pick the sign on x, y and z. For example, corner 5 (binary
            // 101) gives (+1, -1, +1).
            Vector3 point = m.MultiplyPoint3x4(mesh.center + Vector3.Scale(mesh.extents,
                new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
            if (!any)
                box = new Bounds(point, Vector3.zero);
            else
                box.Encapsulate(point);
            any = true;
        }
    }

    private static Meshes Get(string prefab)
    {
        // A missing prefab is cached as an empty record too, so its warning is logged once and
        // later calls find no parts.
        if (Cache.TryGetValue(prefab, out var meshes))
            return meshes;
        meshes = new Meshes();
        GameObject go = PrefabManager.Instance.GetPrefab(prefab);
        if (!go)
        {
            Jotunn.Logger.LogWarning("Kitchen link look: no prefab " + prefab + ", that part is left out");
        }
        else
        {
            // Part matrices are made relative to the prefab root, so where the prefab itself sits
            // in the world does not matter.
            Matrix4x4 toPrefab = go.transform.worldToLocalMatrix;
            bool any = false;
            foreach (var (renderer, mesh) in Near(go))
            {
                // Only MeshRenderer parts are kept, because they are rebuilt below with a
                // MeshFilter and MeshRenderer.
                if (!(renderer is MeshRenderer))
                    continue;
                if (renderer.sharedMaterials.Any(x => x && x.shader.name.Contains("Snow")))
                    continue;
                // The same matrix places the part and grows the box, so Box is in prefab-root
                // space.
                Matrix4x4 at = toPrefab * renderer.transform.localToWorldMatrix;
                meshes.Parts.Add((mesh, renderer.sharedMaterials, at));
                Grow(ref meshes.Box, ref any, mesh.bounds, at);
            }
        }
        return Cache[prefab] = meshes;
    }

    // The texture region the upward-facing faces of a prefab's first mesh use.
    internal static Rect UvRect(string prefab)
    {
        Mesh mesh = Get(prefab).Parts.Select(p => p.mesh).FirstOrDefault();
        // UVs are read on the CPU and matched to normals index by index, so both arrays must exist
        // and be the same length.
        if (!mesh || !mesh.isReadable || mesh.uv.Length == 0 || mesh.normals.Length != mesh.uv.Length)
        {
            Jotunn.Logger.LogInfo("Kitchen link look: " + prefab + "'s mesh is not readable, the stone takes its whole texture");
            return new Rect(0f, 0f, 1f, 1f);
        }
        Vector3[] normals = mesh.normals;
        // A normal with y above 0.9 points within about 26 degrees of straight up. If no vertex
        // qualifies, a single zero UV stands in so Aggregate does not throw on an empty sequence,
        // giving a zero-size rect at the origin.
        Vector2[] top = mesh.uv.Where((_, i) => normals[i].y > 0.9f).DefaultIfEmpty(Vector2.zero).ToArray();
        Vector2 min = top.Aggregate(Vector2.Min);
        Vector2 max = top.Aggregate(Vector2.Max);
        Jotunn.Logger.LogInfo("Kitchen link look: " + prefab + "'s mesh uses its texture from " + min.ToString("F3") + " to " + max.ToString("F3"));
        return Rect.MinMaxRect(min.x, min.y, max.x, max.y);
    }

    internal static Material[] Materials(string prefab)
    {
        // Only the first part's materials; null when the prefab has no parts.
        return Get(prefab).Parts.Select(p => p.materials).FirstOrDefault();
    }

    /// <summary>
    /// The holder sits at middle with rotation turn, and its inner child scales the cached box to
    /// size with the box centre moved to the holder origin. For example, box size (2,1,4) with
    /// centre (0,0.5,0) and size (1,1,1) gives scale (0.5,1,0.25) and inner position (0,-0.5,0).
    /// </summary>
    internal static Transform Place(Transform parent, string prefab, Vector3 middle, Quaternion turn, Vector3 size, bool plain = false)
    {
        Meshes meshes = Get(prefab);
        if (meshes.Parts.Count == 0)
            return null;
        Transform holder = new GameObject(prefab).transform;
        holder.SetParent(parent, false);
        holder.localPosition = middle;
        holder.localRotation = turn;
        Bounds box = meshes.Box;
        // The 0.01 floor keeps a flat mesh from dividing by zero.
        var scale = new Vector3(size.x / Mathf.Max(0.01f, box.size.x), size.y / Mathf.Max(0.01f, box.size.y), size.z / Mathf.Max(0.01f, box.size.z));
        Transform inner = new GameObject("mesh").transform;
        inner.SetParent(holder, false);
        inner.localScale = scale;
        inner.localPosition = -Vector3.Scale(box.center, scale);
        foreach (var (mesh, materials, at) in meshes.Parts)
        {
            var part = new GameObject(mesh.name);
            part.transform.SetParent(inner, false);
            // The stored matrix is split into translation, rotation and scale, so any shear it
            // holds is lost.
            part.transform.localPosition = at.GetColumn(3);
            part.transform.localRotation = at.rotation;
            part.transform.localScale = at.lossyScale;
            part.AddComponent<MeshFilter>().sharedMesh = mesh;
            part.AddComponent<MeshRenderer>().sharedMaterials = plain ? materials.Select(Plain).ToArray() : materials;
        }
        return holder;
    }

    /// <summary>
    /// Odd numbers of quarter turns swap x and z of the size, because Place sizes the piece in its
    /// own turned axes. With quarters 1 and a box 2 wide in x and 1 deep in z, the piece is made 1
    /// by 2, then turned so it spans 2 in x.
    /// </summary>
    internal static Transform Fit(Transform parent, string prefab, Vector3 min, Vector3 max, int quarters = 0)
    {
        Vector3 size = max - min;
        if (quarters % 2 != 0)
            size = new Vector3(size.z, size.y, size.x);
        return Place(parent, prefab, (min + max) / 2f, Quaternion.Euler(0f, 90f * quarters, 0f), size);
    }

    internal static void Tile(Transform parent, string prefab, Vector3 min, Vector3 max, int quarters = 0)
    {
        Vector3 one = Get(prefab).Box.size;
        if (quarters % 2 != 0)
            one = new Vector3(one.z, one.y, one.x);
        Vector3 span = max - min;
        // Each count is rounded and kept at least one. For example, a span of 5 over a piece 1.5
        // wide gives 3.33, which rounds to 3 copies.
        int countX = Mathf.Max(1, Mathf.RoundToInt(span.x / Mathf.Max(0.01f, one.x)));
        int countY = Mathf.Max(1, Mathf.RoundToInt(span.y / Mathf.Max(0.01f, one.y)));
        int countZ = Mathf.Max(1, Mathf.RoundToInt(span.z / Mathf.Max(0.01f, one.z)));
        // The step divides the span exactly, so the copies fill it without gaps and are each
        // slightly stretched or squeezed.
        var step = new Vector3(span.x / countX, span.y / countY, span.z / countZ);
        for (int x = 0; x < countX; x++)
            for (int y = 0; y < countY; y++)
                for (int z = 0; z < countZ; z++)
                {
                    Vector3 from = min + Vector3.Scale(step, new Vector3(x, y, z));
                    Fit(parent, prefab, from, from + step, quarters);
                }
    }

    /// <summary>
    /// Scales evenly so the longest side of the box equals size, keeping proportions. A box of
    /// (0.4,0.2,0.8) with size 0.4 becomes (0.2,0.1,0.4). Yaw turns about y and tilt about x.
    /// </summary>
    internal static void Item(Transform parent, string name, Vector3 at, float size, float yaw = 0f, float tilt = 0f)
    {
        Meshes meshes = Get(name);
        if (meshes.Parts.Count == 0)
            return;
        Vector3 box = meshes.Box.size;
        float scale = size / Mathf.Max(0.01f, Mathf.Max(box.x, box.y, box.z));
        Place(parent, name, at, Quaternion.Euler(tilt, yaw, 0f), meshes.Box.size * scale);
    }

    // Joins the meshes under a holder into one per material.
    internal static void Merge(Transform holder)
    {
        // Each source is moved into holder space, because the merged objects sit under holder with
        // no offset of their own.
        Matrix4x4 toHolder = holder.worldToLocalMatrix;
        var byMaterial = new Dictionary<Material, List<CombineInstance>>();
        var merged = new List<GameObject>();
        foreach (var filter in holder.GetComponentsInChildren<MeshFilter>(true))
        {
            Mesh mesh = filter.sharedMesh;
            // Unreadable meshes cannot be combined and are left where they are.
            if (!mesh || !mesh.isReadable || !filter.TryGetComponent(out MeshRenderer renderer))
                continue;
            Material[] materials = renderer.sharedMaterials;
            // Submesh i is drawn with material i, so only as many submeshes as there are materials
            // are taken.
            for (int sub = 0; sub < mesh.subMeshCount && sub < materials.Length; sub++)
            {
                if (!byMaterial.TryGetValue(materials[sub], out var list))
                    byMaterial[materials[sub]] = list = new List<CombineInstance>();
                list.Add(new CombineInstance
                {
                    mesh = mesh,
                    subMeshIndex = sub,
                    transform = toHolder * filter.transform.localToWorldMatrix
                });
            }
            merged.Add(filter.gameObject);
        }
        // Only the objects go; their shared meshes stay, as the cache still holds them.
        foreach (var go in merged)
            UnityEngine.Object.DestroyImmediate(go);
        foreach (var pair in byMaterial)
        {
            var mesh = new Mesh { name = "ConveyorBelts_" + holder.name + "_" + pair.Key.name };
            // 16-bit indices reach at most 65535 vertices, so larger merged meshes switch to
            // 32-bit indices.
            if (pair.Value.Sum(c => c.mesh.vertexCount) > 65000)
                mesh.indexFormat = IndexFormat.UInt32;
            // Merges all pieces into a single submesh and applies each piece's matrix.
            mesh.CombineMeshes(pair.Value.ToArray(), true, true);
            var go = new GameObject(pair.Key.name);
            go.transform.SetParent(holder, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = pair.Key;
        }
    }

    // A copy of a material on the iron's shader, keeping its texture, colour and normal map.
    internal static Material Plain(Material mat)
    {
        if (!mat)
            return mat;
        if (Plains.TryGetValue(mat, out var plain))
            return plain;
        // Uses the shader of the Iron prefab's first material. Without it the source material is
        // used and cached as its own plain copy, so the lookup is not repeated.
        Shader shader = Materials("Iron")?.FirstOrDefault()?.shader;
        if (!shader)
            return Plains[mat] = mat;
        plain = new Material(shader) { name = mat.name + " plain" };
        if (mat.HasProperty("_MainTex"))
        {
            plain.mainTexture = mat.mainTexture;
            plain.mainTextureScale = mat.mainTextureScale;
        }
        if (mat.HasProperty("_Color"))
            plain.color = mat.color;
        if (mat.HasProperty("_BumpMap") && mat.GetTexture("_BumpMap"))
        {
            plain.SetTexture("_BumpMap", mat.GetTexture("_BumpMap"));
            // The keyword makes the shader sample the copied normal map.
            plain.EnableKeyword("_NORMALMAP");
        }
        // Falls back to a glossiness of 0.1 when the source material has none.
        plain.SetFloat("_Glossiness", mat.HasProperty("_Glossiness") ? mat.GetFloat("_Glossiness") : 0.1f);
        return Plains[mat] = plain;
    }

    /// <summary>
    /// Keyed by prefab name.
    /// </summary>
    private static readonly Dictionary<string, Meshes> Cache = new Dictionary<string, Meshes>();
    /// <summary>
    /// Keyed by source material.
    /// </summary>
    private static readonly Dictionary<Material, Material> Plains = new Dictionary<Material, Material>();

    private sealed class Meshes
    {
        /// <summary>
        /// Covers all parts in prefab-root space; it stays a zero box when there are no parts.
        /// </summary>
        public Bounds Box;
        public readonly List<(Mesh mesh, Material[] materials, Matrix4x4 at)> Parts = new List<(Mesh mesh, Material[] materials, Matrix4x4 at)>();
    }
}

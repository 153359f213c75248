using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ConveyorBelts
{
    // Building pieces out of vanilla parts: a foot, posts, braces and meshes
    // cloned from the game's prefabs.
    internal static class PieceBuilder
    {
        // Height of the foot block.
        internal const float FootHeight = 0.25f;

        // Every piece is cloned from the vanilla wood floor.
        internal static CustomPiece New(string name, string label, string description)
        {
            var cfg = new PieceConfig
            {
                Name = label,
                Description = description,
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                CraftingStation = "piece_workbench"
            };
            // Recipes adds the requirements to the config by the piece's name, before the piece is
            // built from it.
            Recipes.AddTo(cfg, name);
            // The clone carries the floor's WearNTear, Piece and collider, which the other methods
            // here reshape.
            return new CustomPiece(name, "wood_floor", cfg);
        }

        // fragments: the visuals that break apart when the piece is destroyed.
        // The icon is rendered from the piece's own model; if that fails the
        // floor tile's icon stays.
        internal static void Add(CustomPiece piece, Transform fragments)
        {
            GameObject prefab = piece.PiecePrefab;
            // Only the given fragments break apart on destruction; the floor's own fragment roots
            // are replaced.
            prefab.GetComponent<WearNTear>().m_fragmentRoots = new[] { fragments.gameObject };
            try
            {
                Sprite icon = RenderManager.Instance.Render(prefab, RenderManager.IsometricRotation);
                // A null or destroyed sprite leaves the floor's icon in place.
                if (icon)
                {
                    prefab.GetComponent<Piece>().m_icon = icon;
                }
            }
            catch (System.Exception e)
            {
                Jotunn.Logger.LogWarning(prefab.name + ": icon render failed, keeping the floor icon (" + e.Message + ")");
            }
            // The floor usage tag is set on every piece registered here.
            piece.Piece.m_usage = Piece.UsageTagFlags.Floor;
            // Nothing may be added to the prefab after this call, since the piece is registered as
            // it stands.
            PieceManager.Instance.AddPiece(piece);
            Jotunn.Logger.LogDebug("Registered " + prefab.name);
        }

        // Removes the cloned floor's visuals: the children of its New, Worn
        // and Broken states and its LOD group.
        internal static void StripLook(GameObject prefab)
        {
            var t = prefab.transform;
            foreach (var state in new[] { "New", "Worn", "Broken" })
            {
                Transform look = t.Find(state);
                if (look)
                {
                    // Counts down because destroying a child shifts the indexes of those after it.
                    for (int i = look.childCount - 1; i >= 0; i--)
                    {
                        // DestroyImmediate, not Destroy: this runs on a prefab, and the children
                        // must be gone before the icon is rendered.
                        Object.DestroyImmediate(look.GetChild(i).gameObject);
                    }
                }
            }
            LODGroup lod = prefab.GetComponent<LODGroup>();
            if (lod)
            {
                Object.DestroyImmediate(lod);
            }
        }

        /// <summary>
        /// Leaves the prefab with no visuals and no floor snap points, and returns its collider
        /// reset to a unit box for the caller to size.
        /// </summary>
        internal static Transform Strip(GameObject prefab)
        {
            StripLook(prefab);

            // the floor's own snap points go; each piece places its own
            Transform t = prefab.transform;
            // Counts down for the same reason as in StripLook.
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                Transform child = t.GetChild(i);
                if (child.name.StartsWith("$hud_snappoint"))
                {
                    Object.DestroyImmediate(child.gameObject);
                }
            }

            // the collider, sized for a foot
            Transform col = t.Find("collider");
            // Throws if the cloned floor has no "collider" child or it has no BoxCollider.
            BoxCollider box = col.GetComponent<BoxCollider>();
            box.center = Vector3.zero;
            box.size = Vector3.one;
            return col;
        }

        /// <summary>
        /// The box collider's own size stays one, so the transform's scale sets the collider's
        /// extent.
        /// </summary>
        internal static void SetBox(Transform col, Vector3 pos, Quaternion rot, Vector3 size)
        {
            col.localPosition = pos;
            col.localRotation = rot;
            col.localScale = size;
        }

        /// <summary>
        /// A child collider on the given layer, sized by its scale over a unit box, with no mesh.
        /// </summary>
        internal static GameObject Solid(Transform root, string name, int layer, Vector3 pos, Vector3 size)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(root, false);
            go.transform.localPosition = pos;
            go.transform.localScale = size;
            go.AddComponent<BoxCollider>();
            return go;
        }

        internal static void SnapPoint(Transform root, Vector3 pos)
        {
            // Created inactive; the tag and name mark it as a snap point for building.
            var sp = new GameObject("$hud_snappoint") { tag = "snappoint" };
            sp.SetActive(false);
            sp.transform.SetParent(root, false);
            sp.transform.localPosition = pos;
        }

        // A ring of eight snap points around the middle of the foot, half a
        // metre apart.
        internal static void FootSnapPoints(Transform root)
        {
            for (int x = -1; x <= 1; x++)
            {
                for (int z = -1; z <= 1; z++)
                {
                    // Skips the centre, leaving the eight points of a 3 by 3 grid.
                    if (x != 0 || z != 0)
                    {
                        // At x, z in {-0.5, 0, 0.5}, 0.1 below the piece's origin.
                        SnapPoint(root, new Vector3(x * 0.5f, -0.1f, z * 0.5f));
                    }
                }
            }
        }

        // The foot block the piece stands on.
        internal static void Foot(Transform look, Mesh box, Material[] wood)
        {
            // Centred at half the foot height, so its underside sits at y = 0.
            Box(look, "foot", box, wood,
                new Vector3(0, FootHeight / 2, 0), new Vector3(1, FootHeight, 1));
        }

        // A post up the middle with a collider of its own; the piece's collider
        // is fitted to the foot
        internal static void Post(Transform root, Transform look, Transform collider,
            Mesh log, Material[] mats, float height, float thickness)
        {
            Transform post = Mesh(look, "post", log, mats);
            post.localRotation = Quaternion.Euler(90, 0, 0);
            post.localPosition = new Vector3(0, height / 2, 0);
            // Divides by the log mesh's own thickness and half-length (0.53 and 2.2) so the post
            // ends up the given size; rotated 90 degrees about x so the log stands upright.
            post.localScale = new Vector3(thickness / 0.53f, thickness / 0.53f, height / 2.2f);
            // Fits the piece's collider to the foot; the post's own collider follows on the next
            // line.
            SetBox(collider, new Vector3(0, FootHeight / 2, 0), Quaternion.identity, new Vector3(1, FootHeight, 1));
            Solid(root, "collider_post", collider.gameObject.layer,
                new Vector3(0, height / 2, 0), new Vector3(thickness, height, thickness));
        }

        // A mesh, placed and scaled
        internal static Transform Box(Transform parent, string name, Mesh box, Material[] mats,
            Vector3 pos, Vector3 size)
        {
            Transform piece = Mesh(parent, name, box, mats);
            piece.localPosition = pos;
            piece.localScale = size;
            return piece;
        }

        // A part of a model. No collider: the holes must let things through.
        internal static Transform Mesh(Transform parent, string name, Mesh mesh, Material[] mats)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats;
            return go.transform;
        }

        // The parts everything is made of, from the vanilla prefabs: the wood
        // beam's mesh and the log wall's log.
        internal static bool Beam(out Mesh box, out Material[] wood)
        {
            return FindMesh("wood_beam", "new", out box, out wood);
        }

        internal static bool Log(out Mesh log, out Material[] mats)
        {
            return FindMesh("wood_wall_log", "New/log", out log, out mats);
        }

        static bool FindMesh(string prefabName, string path, out Mesh mesh, out Material[] mats)
        {
            GameObject part = Find(prefabName, path);
            // The mesh and material come from the found child itself, so its path must point at
            // the object holding the MeshFilter and MeshRenderer.
            mesh = part ? part.GetComponent<MeshFilter>().sharedMesh : null;
            // Only the first material of the renderer is kept.
            mats = part ? new[] { part.GetComponent<MeshRenderer>().sharedMaterial } : null;
            return part;
        }

        internal static GameObject Find(string prefabName, string path)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(prefabName);
            Transform t = prefab ? prefab.transform.Find(path) : null;
            // Logs both a missing prefab and a missing child under one warning.
            if (!t)
            {
                Jotunn.Logger.LogWarning("Vanilla part not found: " + prefabName + "/" + path);
            }
            return t ? t.gameObject : null;
        }
    }
}

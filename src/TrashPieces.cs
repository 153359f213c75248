using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace ConveyorBelts
{
    /// <summary>
    /// Two pieces, on a belt's 1 m grid:
    ///
    ///  a trash box, a crate for a link's side with one slot of what it keeps, and a trash bin,
    ///  an open shaft for a belt's end with a low wall where the belt comes in, high walls
    ///  round the rest and a dark floor.
    /// </summary>
    internal static class TrashPieces
    {
        /// <summary>
        /// One cell, the belt's 1 m grid; the bin is two cells wide and one deep.
        /// </summary>
        private const float BoxSize = 1f;   // its footprint: one cell
        private const float BoxHeight = 0.9f;
        private const float Wall = 0.06f;
        private const float CapWidth = 0.12f;   // the cap on top of each bin wall
        private const float CapHeight = 0.05f;
        private const float Lining = 0.01f;


        public static void Register()
        {
            // Both the mesh and the chest's background come from vanilla; if either is missing,
            // neither piece is registered.
            bool beam = PieceBuilder.Beam(out Mesh box, out Material[] wood);
            GameObject chest = PrefabManager.Instance.GetPrefab("piece_chest_wood");
            Container chestContainer = chest ? chest.GetComponent<Container>() : null;
            if (!beam || !chestContainer)
            {
                Jotunn.Logger.LogError("Trash pieces not registered: a vanilla part is missing (see warnings above)");
                return;
            }

            AddBox(box, wood, chestContainer.m_bkg);
            AddBin(box, wood, new[] { DarkMaterial(wood[0]) });
        }

        /// A black material for the shaft: unlit where the device supports it, else black wood.
        private static Material DarkMaterial(Material wood)
        {
            Shader unlit = null;
            // The last match wins when more than one shader has this name.
            foreach (Shader found in Resources.FindObjectsOfTypeAll<Shader>())
            {
                if (found.name == "Unlit/Color") unlit = found;
            }
            if (unlit && !unlit.isSupported)
            {
                Jotunn.Logger.LogWarning("Trash bin: Unlit/Color is loaded but not supported on this graphics device");
                // On the Null device, headless, the shader is kept even though it is unsupported.
                if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null) unlit = null;
            }
            Material dark = !unlit
                ? new Material(wood) { mainTexture = Texture2D.blackTexture }
                : new Material(unlit);
            dark.name = "conveyortrashbin_dark";
            // Both branches end black: the unlit shader by colour, the wood copy by a black
            // texture and colour.
            dark.color = Color.black;

            if (unlit) Jotunn.Logger.LogDebug("Trash bin: the shaft uses Unlit/Color black");
            else Jotunn.Logger.LogWarning("Trash bin: shader Unlit/Color not found, the shaft uses black wood");
            return dark;
        }

        /// <summary>
        /// The trash box: a crate with corner posts, a lid and a handle, holding one slot.
        /// </summary>
        private static void AddBox(Mesh box, Material[] wood, Sprite bkg)
        {
            CustomPiece piece = PieceBuilder.New("piece_conveyortrashbox", "Trash box",
                "A small crate for a link's side. What the link's machines and chests cannot take is deleted, except the kind in its one slot.");
            GameObject prefab = piece.PiecePrefab;
            Transform build = prefab.transform;

            // The box collider is centred at half its 0.9 m height, so it rests on the ground.
            PieceBuilder.SetBox(PieceBuilder.Strip(prefab), new Vector3(0f, 0.45f, 0f), Quaternion.identity,
                new Vector3(BoxSize, BoxHeight, BoxSize));

            Transform look = new GameObject("TrashBox").transform;
            look.SetParent(build, false);
            // Walls sit 0.03 m in from the edge and posts 0.04 m, so posts overlap the wall
            // corners.
            float interior = 0.5f * BoxSize - 0.03f;
            float side = 0.5f * BoxSize - 0.04f;
            float height = BoxHeight - Wall;

            foreach (float sign in new float[] { -1f, 1f })
            {
                PieceBuilder.Box(look, "wall", box, wood, new Vector3(sign * interior, height / 2f, 0f), new Vector3(Wall, height, BoxSize));
                // The z walls are 0.12 m shorter so they fit between the x walls, two 0.06 m
                // thicknesses.
                PieceBuilder.Box(look, "wall", box, wood, new Vector3(0, height / 2f, sign * interior), new Vector3(BoxSize - 0.12f, height, Wall));
                foreach (float zSign in new float[] { -1f, 1f })
                {
                    PieceBuilder.Box(look, "corner_post", box, wood, new Vector3(sign * side, height / 2f, zSign * side), new Vector3(0.1f, height, 0.1f));
                }
            }
            // The lid overhangs 0.02 m each side and sits on the walls, whose height stops one
            // Wall below BoxHeight.
            PieceBuilder.Box(look, "lid", box, wood, new Vector3(0f, BoxHeight - Wall / 2f, 0f), new Vector3(BoxSize + 0.04f, Wall, BoxSize + 0.04f));
            PieceBuilder.Box(look, "handle", box, wood, new Vector3(0f, BoxHeight + Wall / 2f, 0f), new Vector3(0.4f, Wall, 0.08f));

            PieceBuilder.FootSnapPoints(build);
            prefab.AddComponent<TrashBox>();
            Container container = prefab.AddComponent<Container>();
            container.m_name = "Trash box";
            // One slot only; TrashBox reads its kept kind from slot (0, 0).
            container.m_width = 1;
            container.m_height = 1;
            container.m_bkg = bkg;
            PowerNode.AddTo(prefab, PowerKind.TrashBox);

            PieceBuilder.Add(piece, look);
        }

        /// <summary>
        /// The trash bin: a floor with a dark lining, a low wall at the belt's end, high walls
        /// round the rest, and snap points along both long edges.
        /// </summary>
        private static void AddBin(Mesh box, Material[] wood, Material[] dark)
        {
            CustomPiece piece = PieceBuilder.New("piece_conveyortrashbin", "Trash bin",
                "A dark shaft for a belt's end. Every item that falls in is gone. Creatures stop at it.");
            GameObject prefab = piece.PiecePrefab;
            Transform build = prefab.transform;

            Transform strip = PieceBuilder.Strip(prefab);
            int layer = strip.gameObject.layer;

            // Half is a full BoxSize because the bin is two cells long: 2 m by 1 m.
            float half = BoxSize;
            float halfDepth = 0.5f * BoxSize;

            PieceBuilder.SetBox(strip, new Vector3(0f, Wall / 2f, 0f), Quaternion.identity,
                new Vector3(2f * half, Wall, 2f * halfDepth));

            Transform look = new GameObject("TrashBin").transform;
            look.SetParent(build, false);
            PieceBuilder.Box(look, "floor", box, wood, new Vector3(0, Wall / 2f, 0f), new Vector3(2f * half, Wall, 2f * halfDepth));
            // The lining floats 0.005 m above the floor to keep it from flickering against the
            // wood.
            PieceBuilder.Box(look, "floor_dark", box, dark, new Vector3(0f, Wall + 0.005f, 0f),
                new Vector3(2f * (half - Wall), Lining, 2f * (halfDepth - Wall)));
            // The low 0.3 m wall faces the belt's end; the other three stand 0.7 m.
            BinWall(build, look, layer, box, wood, dark, new Vector3(0f, 0, -halfDepth + 0.03f), Vector3.forward, 2f * half, 0.3f);
            BinWall(build, look, layer, box, wood, dark, new Vector3(0, 0, halfDepth - 0.03f), Vector3.back, 2f * half, 0.7f);
            foreach (float sign in new float[] { -1f, 1f })
            {
                BinWall(build, look, layer, box, wood, dark, new Vector3(sign * (half - 0.03f), 0, 0), new Vector3(-sign, 0, 0), 2f * halfDepth, 0.7f);
            }

            // snap points along both long edges
            for (int along = -1; along <= 1; along++)
            {
                foreach (float zSign in new float[] { -1f, 1f })
                {
                    // Three points per long edge, at -1, 0 and 1 m, lowered 0.1 m, match a belt's
                    // cell spacing.
                    PieceBuilder.SnapPoint(build, new Vector3(along * half, -0.1f, zSign * halfDepth));
                }
            }
            prefab.AddComponent<TrashBin>();
            PowerNode.AddTo(prefab, PowerKind.TrashBin);

            PieceBuilder.Add(piece, look);
        }

        /// A bin wall: its panel, a cap on top, a dark lining on its inner face and a solid
        /// collider.
        private static void BinWall(Transform root, Transform look, int layer, Mesh box, Material[] wood, Material[] dark,
            Vector3 at, Vector3 inward, float length, float height)
        {
            // An inward direction along z means the wall runs along x.
            bool alongX = Mathf.Abs(inward.z) > 0.5f;
            Vector3 Size(float len, float h, float thick) => alongX ? new Vector3(len, h, thick) : new Vector3(thick, h, len);

            float panel = height - CapHeight;
            // Setback is the lining's height: the panel less the floor's thickness it stands
            // above.
            float setback = panel - Wall;

            PieceBuilder.Box(look, "wall", box, wood, at + Vector3.up * (panel / 2f), Size(length, panel, Wall));
            PieceBuilder.Box(look, "wall_cap", box, wood, at + Vector3.up * (height - CapHeight / 2f),
                Size(length + CapWidth - Wall, CapHeight, CapWidth));
            PieceBuilder.Box(look, "wall_dark", box, dark, at + inward * 0.035f + Vector3.up * (Wall + setback / 2f),
                Size(length - CapWidth, setback, Lining));
            PieceBuilder.Solid(root, "collider_wall", layer, at + Vector3.up * (height / 2f), Size(length, height, Wall));
        }
    }
}

using Jotunn.Entities;
using UnityEngine;

namespace ConveyorBelts
{
    // A small wind mill: a foot, a braced log post and the vanilla windmill's
    // head and blades, scaled down, on a head that turns with the wind.
    internal static class PowerMillPiece
    {
        const float Scale = 0.5f; // half of the vanilla windmill's size
        const float PostHeight = 4f; // the post, up to the head's base
        const float PostThickness = 0.3f;
        // the cloned heads' (windmill/rotating/high) local y, at model scale
        const float VanillaAxleY = 5.71f;
        const float VanillaHeadBase = 4.6f;
        const float VanillaBladeOffset = -4.29f;

        public static void Register()
        {
            GameObject head = PieceBuilder.Find("windmill", "rotating/high");
            GameObject blades = PieceBuilder.Find("windmill", "rotating/propeller/high");
            bool found = PieceBuilder.Beam(out Mesh box, out Material[] wood);
            found &= PieceBuilder.Log(out Mesh log, out Material[] logMats);
            // Registration stops before any piece is created if any vanilla part is missing.
            if (!head || !blades || !found)
            {
                Jotunn.Logger.LogError("Power mill not registered: a vanilla part is missing (see warnings above)");
                return;
            }

            CustomPiece piece = PieceBuilder.New("piece_powermill", "Power mill",
                "A small wind mill that gives power to the belts and pieces it touches.");
            GameObject prefab = piece.PiecePrefab;
            Transform root = prefab.transform;
            Transform col = PieceBuilder.Strip(prefab);

            var look = new GameObject("PowerMill").transform;
            look.SetParent(root, false);

            PieceBuilder.Foot(look, box, wood);
            PieceBuilder.Post(root, look, col, log, logMats, PostHeight, PostThickness);
            // four braces from the foot up to the post
            for (int i = 0; i < 4; i++)
            {
                Transform brace = PieceBuilder.Mesh(look, "brace", box, wood);
                brace.localRotation = Quaternion.Euler(0, 90 * i, 0) * Quaternion.Euler(35, 0, 0);
                brace.localPosition = Quaternion.Euler(0, 90 * i, 0) * new Vector3(0, 0.55f, -0.30f);
                brace.localScale = new Vector3(0.08f, 0.08f, 0.9f);
            }

            // the head on the post, the blades on the head, both scaled down:
            // the head's base sits on top of the post, the axle above it
            float axleY = PostHeight + (VanillaAxleY - VanillaHeadBase) * Scale;
            var headRoot = new GameObject("head").transform;
            headRoot.SetParent(look, false);
            headRoot.localPosition = new Vector3(0, axleY, 0);

            Transform headMesh = PieceBuilder.Mesh(headRoot, "head",
                head.GetComponent<MeshFilter>().sharedMesh,
                head.GetComponent<MeshRenderer>().sharedMaterials);
            headMesh.localRotation = head.transform.localRotation;
            // Moves the head mesh down by its scaled axle height, so its axle sits at the head
            // root's origin and turns about it.
            headMesh.localPosition = new Vector3(0, -VanillaAxleY * Scale, 0);
            headMesh.localScale = Vector3.one * Scale;

            var propellerRoot = new GameObject("propeller").transform;
            propellerRoot.SetParent(headRoot, false);
            Transform blade = PieceBuilder.Mesh(propellerRoot, "blades",
                blades.GetComponent<MeshFilter>().sharedMesh,
                blades.GetComponent<MeshRenderer>().sharedMaterials);
            blade.localRotation = blades.transform.localRotation;
            // The blades' offset along z is scaled like the rest, so they stay on the shaft of the
            // scaled head.
            blade.localPosition = new Vector3(0, 0, VanillaBladeOffset * Scale);
            blade.localScale = Vector3.one * Scale;

            PieceBuilder.FootSnapPoints(root);
            PowerMill mill = prefab.AddComponent<PowerMill>();
            // The mill turns the head and propeller roots, not the meshes, so the meshes keep
            // their cloned rotations.
            mill.Head = headRoot;
            mill.Propeller = propellerRoot;
            PowerNode.AddTo(prefab, PowerKind.PowerMill);

            // Called last, after everything is on the prefab, so the icon render includes the
            // whole mill.
            PieceBuilder.Add(piece, look);
        }
    }
}

using Jotunn.Entities;
using UnityEngine;

namespace ConveyorBelts;

// the third model: a post with a top wheel and two lower wheels, which a rope
// ties to other rope-drive posts. it is built at runtime from vanilla parts.
internal static class RopeDrivePostPiece {
    private const float PostHeight = 2.2f;
    private const float PostThickness = 0.25f;

    // top of the drive mast.
    internal const float TopY = 2.55f;

    /// <summary>
    /// The shaft spans from the post's top at 2.2 to 2.7, so it is 0.5 long and centred at 2.45.
    /// </summary>
    private const float ShaftTop = TopY + 0.15f;    // the drive shaft, between the post and the top wheel
    private const float DownTopY = 2.3f;
    private const float DownBottomY = 0.5f;
    private const float DownX = 0.22f;
    /// <summary>
    /// Width of the unscaled wheel mesh; a wheel of radius 0.35 is scaled by 0.7 / 1.277, about
    /// 0.55.
    /// </summary>
    private const float WheelMeshDiameter = 1.277f;         // vanilla

    public static void Register()
    {
        var beamOk = PieceBuilder.Beam(out var beam, out var beamMats);
        var logOk = PieceBuilder.Log(out var log, out var logMats);
        var shaftPart = PieceBuilder.Find("piece_spinningwheel", "SpinningWheel_Destruction/SpinningWheel_Destruction.002_SpinningWheel_Broken.018");
        var treadlePart = PieceBuilder.Find("piece_spinningwheel", "New/High/SpinningWheel");
        // Any missing part stops registration before a prefab is made, so no half-built post is
        // ever added.
        if (!beamOk || !logOk || !shaftPart || !treadlePart)
        {
            Jotunn.Logger.LogError("Rope-drive post not registered: a vanilla part is missing (see warnings above)");
            return;
        }

        var custom = PieceBuilder.New("piece_ropedrivepost", "Rope-drive post",
            $"Carries power by rope to up to three other rope-drive posts, each up to {RopeDrive.Range.Value:0.#} m away. " +
            "Press E on two posts to tie a rope, and again to cut it.");

        var piece = custom.PiecePrefab;
        var prefab = piece.transform;
        var stripped = PieceBuilder.Strip(piece);

        var post = new GameObject("RopeDrivePost").transform;
        post.SetParent(prefab, false);
        // Ropes built later reuse this log mesh, so it must be set before any RopeLoop is made.
        RopeDrivePost.RopeMesh = log;
        RopeDrivePost.RopeMats = logMats;

        var wheelMesh = shaftPart.GetComponent<MeshFilter>().sharedMesh;
        var wheelMats = treadlePart.GetComponent<SkinnedMeshRenderer>().sharedMaterials;

        PieceBuilder.Foot(post, beam, beamMats);
        PieceBuilder.Post(prefab, post, stripped, log, logMats, PostHeight, PostThickness);

        // the drive shaft: a thin log standing from the post's top up to the top wheel.
        var shaft = PieceBuilder.Mesh(post, "shaft", log, logMats);
        shaft.localRotation = Quaternion.Euler(90f, 0f, 0f);
        shaft.localPosition = new Vector3(0f, (ShaftTop + PostHeight) / 2f, 0f);
        // The log mesh is 0.53 wide and 2.2 long: this gives a 0.1-thick shaft, and 0.5 / 2.2
        // stretches it to the gap between post and wheel.
        shaft.localScale = new Vector3(0.1f / 0.53f, 0.1f / 0.53f, (ShaftTop - PostHeight) / 2.2f);

        var top = Wheel(post, "top", new Vector3(0f, TopY, 0f), Quaternion.Euler(0f, 0f, 90f), 0.35f, wheelMesh, wheelMats);
        var downTop = Wheel(post, "downtop", new Vector3(DownX, DownTopY, 0f), Quaternion.identity, 0.16f, wheelMesh, wheelMats);
        var downBottom = Wheel(post, "downbottom", new Vector3(DownX, DownBottomY, 0f), Quaternion.identity, 0.16f, wheelMesh, wheelMats);

        // the axle holding each lower wheel out from the post.
        foreach (var y in new[] { DownTopY, DownBottomY })
        {
            var arm = PieceBuilder.Mesh(post, "axle", log, logMats);
            arm.localRotation = Quaternion.Euler(0f, 90f, 0f);
            // 0.1925 is halfway between the post at 0 and the wheel at 0.22 plus its hub, so the
            // 0.155-long axle bridges them.
            arm.localPosition = new Vector3(0.1925f, y, 0f);
            arm.localScale = new Vector3(0.05f / 0.53f, 0.05f / 0.53f, 0.155f / 2.2f);
        }

        PieceBuilder.FootSnapPoints(prefab);

        var component = piece.AddComponent<RopeDrivePost>();
        component.Top = top;
        component.DownTop = downTop;
        component.DownBottom = downBottom;
        PowerNode.AddTo(piece, PowerKind.RopeDrivePost);
        PieceBuilder.Add(custom, post);
    }

    // the vanilla wheel mesh is not centred on its origin, so it is scaled to
    // `radius`, turned by `tilt` and shifted back so its centre sits at `pos`.
    private static Transform Wheel(
        Transform parent, string name, Vector3 pos, Quaternion tilt, float radius,
        Mesh mesh, Material[] mats)
    {
        var root = new GameObject(name).transform;
        root.SetParent(parent, false);
        root.localPosition = pos;

        var scale = radius * 2f / WheelMeshDiameter;
        var wheel = PieceBuilder.Mesh(root, "wheel", mesh, mats);
        wheel.localRotation = tilt;
        wheel.localScale = Vector3.one * scale;
        // The offset is turned by the same tilt as the mesh, so the wheel's centre, not its
        // origin, lands at pos.
        wheel.localPosition = tilt * (-mesh.bounds.center * scale);
        return root;
    }
}

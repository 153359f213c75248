/*
 * Registers two drop floor pieces, one for adults and one for the young, which differ only in
 * their flag and in the number of marks on each flap. Register fetches the beam and log parts and
 * gives up on both pieces if either part is missing. Add then builds each piece: a rim of four
 * bars, two hinged flap boards, and the DropFloor and power components. It also wires each flap
 * and its hinge sign into DropFloor.
 */
using Jotunn.Configs;
using UnityEngine;
using Jotunn.Entities;
using Logger = Jotunn.Logger;

namespace ConveyorBelts;

/// Drop floor tiles, one kind for adults and one for the young.
internal static class DropFloorPiece
{
    private const float Top = 0.1f;
    private const float Rim = 0.1f;
    private const float FlapThickness = 0.05f;

    private class Spec
    {
        public string Name;
        public string Label;
        public string Description;
        public bool Young;
    }

    private static readonly Spec[] Specs =
    {
        new Spec
        {
            Name = "piece_dropfloor_adults",
            Label = "Drop floor: adults",
            Description = "A floor tile. Grown creatures fall through it; young, the player and items stand on it.",
        },
        new Spec
        {
            Name = "piece_dropfloor_young",
            Label = "Drop floor: young",
            Young = true,
            Description = "A floor tile. Young creatures and eggs fall through it; adults, the player and items stand on it.",
        },
    };

    public static void Register()
    {
        bool ok = PieceBuilder.Beam(out Mesh box, out Material[] wood);
        // Using &= lets both lookups run, so each missing part gets its own warning before the
        // single error.
        ok &= PieceBuilder.Log(out Mesh logMesh, out Material[] logMat);
        if (!ok)
        {
            Logger.LogError("Drop floor not registered: a vanilla part is missing (see warnings above)");
            return;
        }
        foreach (Spec spec in Specs) Add(spec, box, wood, logMesh, logMat);
    }

    private static void Add(Spec spec, Mesh box, Material[] wood, Mesh logMesh, Material[] logMat)
    {
        CustomPiece cp = PieceBuilder.New(spec.Name, spec.Label, spec.Description);
        GameObject p = cp.PiecePrefab;
        Transform root = p.transform;
        PieceBuilder.StripLook(p);

        Transform look = new GameObject("DropFloor").transform;
        look.SetParent(root, false);
        // Rim bars are 0.12 high with their tops at Top, which puts their centre at 0.1 - 0.06 =
        // 0.04.
        const float rimY = Top - 0.12f / 2f;
        foreach (float side in new[] { -1f, 1f })
        {
            PieceBuilder.Box(look, "rim", box, wood, new Vector3(side * (1f - Rim / 2f), rimY, 0f),
                             new Vector3(Rim, 0.12f, 2f));
            // Cross bars are shortened by both rim widths (2 - 0.2 = 1.8), so they fit between the
            // side bars at x = ±0.95.
            PieceBuilder.Box(look, "rim", box, wood, new Vector3(0f, rimY, side * (1f - Rim / 2f)),
                             new Vector3(2f - 2f * Rim, 0.12f, Rim));
        }

        // The flaps cover the square inside the rim, hinged at its edges and meeting over the
        // centre line.
        float half = 1f - Rim;
        var zone = p.AddComponent<DropFloor>();
        PowerNode.AddTo(p, PowerKind.DropFloor);
        zone.Young = spec.Young;
        zone.Flaps = new Transform[2];
        zone.FlapSign = new float[2];
        // Adult flaps get three marks and young flaps get one, so the two kinds can be told apart
        // on sight.
        int rings = spec.Young ? 1 : 3;
        for (int side = 0; side < 2; side++)
        {
            float sign = side == 0 ? -1f : 1f;
            Transform flap = new GameObject("flap").transform;
            flap.SetParent(look, false);
            // The pivot sits on the hinge at x = ±0.9, the inner edge of the rim, and 0.025 below
            // Top, so the top of the board is level with the top of the rim.
            flap.localPosition = new Vector3(sign * half, Top - FlapThickness / 2f, 0f);
            // The board is shifted toward the centre by half its span, 0.45. It is made 0.02
            // narrower than 0.9, so the two flaps leave a small gap where they meet.
            PieceBuilder.Box(flap, "board", box, wood, new Vector3(-sign * half / 2f, 0f, 0f),
                             new Vector3(half - 0.02f, FlapThickness, 2f * half));
            for (int r = 0; r < rings; r++)
            {
                // With three rings, r = 0, 1 and 2 give z = -0.55, 0 and 0.55.
                float z = rings == 1 ? 0f : (r - 1) * 0.55f;
                Transform mark = PieceBuilder.Mesh(flap, "mark", logMesh, logMat);
                mark.localRotation = Quaternion.Euler(90f, 0f, 0f);
                // Each mark sits 0.01 above the board's top face.
                mark.localPosition = new Vector3(-sign * half / 2f, FlapThickness / 2f + 0.01f, z);
                mark.localScale = new Vector3(0.47169814f, 0.47169814f, 0.009090909f);
            }
            zone.Flaps[side] = flap;
            // The sign matches the hinge side, and DropFloor.Update multiplies the flap angle by
            // it.
            zone.FlapSign[side] = sign;
        }

        PieceBuilder.Add(cp, look);
    }
}

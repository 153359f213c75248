/*
 * Defines the conveyor pieces as a table of specs and turns each one into a Jotunn prefab built
 * from scaled vanilla meshes. Register runs first. It looks up the beam, log, spinning wheel,
 * grindstone, stake and stone wall parts, and stops with an error if a required one is missing. It
 * then derives the dark and mark materials and the wall's bounds, and calls Add once per spec. Add
 * sets the collider, snap points and movement components for the spec's kind and calls that kind's
 * builder. Every kind goes through BuildBelt, which creates the child named "Belt" that later
 * steps look up by name.
 */
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ConveyorBelts
{
    // Builds and registers every conveyor belt piece.
    internal static class BeltPiece
    {
        // Vanilla meshes and materials shared by every piece.
        private class Parts
        {
            /// <summary>
            /// Filled once in Register and handed to every builder, so all pieces share the same
            /// mesh and material assets.
            /// </summary>
            public Mesh BoxMesh, LogMesh, WheelMesh, StoneMesh, StakeMesh, WallMesh;
            public Material Wood, LogMat, Dark, Mark;
            public Material[] WheelMats, StoneMats, StakeMats, WallMats;
            /// <summary>
            /// WheelCenter is the wheel mesh's bounds centre, used to put the wheel's middle on its
            /// transform's origin; WallScale and WallRot are the stone renderer's scale and
            /// rotation relative to its prefab's root.
            /// </summary>
            public Vector3 WheelCenter, WallScale;
            public Quaternion WallRot;
            /// <summary>
            /// The stone mesh's box after WallRot and WallScale, without translation; StoneBlock
            /// divides by its size and shifts by its centre.
            /// </summary>
            public Bounds WallBounds;
        }
        /// <summary>
        /// A belt's run between roller centres is its size less twice this inset, so a 2 m belt
        /// runs 1.8 m.
        /// </summary>
        public const float EndInset = 0.1f;   // the ends of the belt surface
        public const float RollerY = 0.25f;   // height of the roller centre line
        public const float RollerRadius = 0.15f;
        /// <summary>
        /// RollerY + RollerRadius + SlatThickness = 0.25 + 0.15 + 0.04 = 0.44, which is TopY: the
        /// slats' top face passes over the rollers at the belt surface height.
        /// </summary>
        public const float SlatThickness = 0.04f;
        /// <summary>
        /// Equals SlatsOf(2f), the slat width of a full-width belt.
        /// </summary>
        public const float SlatWidth = 1.6f;
        public const float SlatDepth = 0.24f;

        // The belt surface, in world units above the floor, and how fast it carries.
        public const float TopY = 0.44f;
        public const float Speed = 0.6f;

        /// <summary>
        /// Numerically equal to RollerRadius + SlatThickness / 2, the radius that LoopLength uses
        /// for the slats' centre line around a roller.
        /// </summary>
        public const float PathRadius = 0.17f;

        public const float WheelRadius = 0.25f;
        /// <summary>
        /// Equals RailOf(2f) = 0.8 + 0.06; the filter's pivot, its sign and the ramp legs sit at
        /// this x.
        /// </summary>
        private const float RailX = 0.86f;
        /// <summary>
        /// On a 2 m belt running forward, the run ends at z = 0.9, so that side's board stops at z
        /// = 0.6.
        /// </summary>
        private const float WheelNotch = 0.30f; // how far the drive side's board is set back from the drive roller
        /// <summary>
        /// Snap points are set this far below the piece's origin.
        /// </summary>
        public const float SnapDrop = 0.1f;

        /// <summary>
        /// Shared by the left and right filter specs.
        /// </summary>
        private const string FilterText = "A conveyor belt with a side exit. What it is set to turns to the side, the rest goes straight on. Set it with a hotbar key; a trophy sets a creature kind. Shift+E swaps: the set kind goes straight, the rest turns.";

        // One placeable piece: its prefab name, label and shape.
        private class Spec
        {
            /// <summary>
            /// Name is the prefab name and also ends up in PieceNames; Description has a default
            /// that most belt specs keep.
            /// </summary>
            public string Name, Label, Description = "A wooden conveyor belt. Moves dropped items and creatures.";
            public Kind Kind;
            /// <summary>
            /// Size is the length along the belt and Width the extent across it: 2 is full width,
            /// and anything under 2 marks the mover as narrow.
            /// </summary>
            public float Size = 2f, Width = 2f;
            /// <summary>
            /// Dir is 1 or -1 and sets which end items leave by and where the drive wheel sits;
            /// Turn is 1 for right and -1 for left (0 when the piece does not turn); Rise is the
            /// ramp's climb in metres.
            /// </summary>
            public int Dir = 1, Turn, Rise;
            /// <summary>
            /// Only BuildRamp reads this; the other kinds always get their own supports.
            /// </summary>
            public bool Pillars = true;
        }

        /// <summary>
        /// Drums and their bearings are centred at this height, above TopY, so the drums sit over
        /// the belt.
        /// </summary>
        private const float DrumY = 0.48f;              // height of a grinder drum's axle
        private const float SignStroke = 0.06f;         // the width of the thin direction marks on flat surfaces
        private const float SignHead = 0.16f;           // the wing length of those marks
        private const float MarkThickness = 0.01f;
        /// <summary>
        /// PowerKinds is indexed by the numeric value of these members, so adding or reordering
        /// members must be matched there.
        /// </summary>
        private enum Kind
        {
            Straight, Corner, Ramp, Grinder, Filter, Link, Kitchen
        }

        // Index order: Straight, Corner, Ramp, Grinder, Filter, Link, Kitchen.
        private static readonly PowerKind[] PowerKinds =
        {
            PowerKind.Belt, PowerKind.Corner, PowerKind.Ramp, PowerKind.Grinder,
            PowerKind.ItemFilter, PowerKind.Link, PowerKind.Link,
        };

        /// <summary>
        /// Registered in this order by Register, and PieceNames keeps the same order.
        /// </summary>
        private static readonly Spec[] Specs =
        {
            new Spec { Name = "piece_conveyorbelt_1m", Label = "Conveyor belt (1 m)", Size = 1f },
            new Spec { Name = "piece_conveyorbelt", Label = "Conveyor belt (2 m)" },
            new Spec { Name = "piece_conveyorbelt_4m", Label = "Conveyor belt (4 m)", Size = 4f },
            new Spec { Name = "piece_conveyorcorner_right", Label = "Conveyor corner (right)", Kind = Kind.Corner, Turn = 1 },
            new Spec { Name = "piece_conveyorcorner_left", Label = "Conveyor corner (left)", Kind = Kind.Corner, Turn = -1 },
            new Spec { Name = "piece_conveyorramp_up_1m", Label = "Conveyor ramp (up, 1 m rise)", Kind = Kind.Ramp, Rise = 1 },
            new Spec { Name = "piece_conveyorramp_down_1m", Label = "Conveyor ramp (down, 1 m rise)", Kind = Kind.Ramp, Rise = 1, Dir = -1 },
            new Spec { Name = "piece_conveyorramp_up_2m", Label = "Conveyor ramp (up, 2 m rise)", Kind = Kind.Ramp, Rise = 2 },
            new Spec { Name = "piece_conveyorramp_down_2m", Label = "Conveyor ramp (down, 2 m rise)", Kind = Kind.Ramp, Rise = 2, Dir = -1 },
            new Spec { Name = "piece_conveyorramp_up_1m_nopillars", Label = "Conveyor ramp (up, 1 m rise, no pillars)", Kind = Kind.Ramp, Rise = 1, Pillars = false },
            new Spec { Name = "piece_conveyorramp_down_1m_nopillars", Label = "Conveyor ramp (down, 1 m rise, no pillars)", Kind = Kind.Ramp, Rise = 1, Dir = -1, Pillars = false },
            new Spec { Name = "piece_conveyorramp_up_2m_nopillars", Label = "Conveyor ramp (up, 2 m rise, no pillars)", Kind = Kind.Ramp, Rise = 2, Pillars = false },
            new Spec { Name = "piece_conveyorramp_down_2m_nopillars", Label = "Conveyor ramp (down, 2 m rise, no pillars)", Kind = Kind.Ramp, Rise = 2, Dir = -1, Pillars = false },
            new Spec { Name = "piece_conveyorgrinder", Label = "Conveyor grinder", Kind = Kind.Grinder, Description = "Kills every creature that rides in. Its loot rides on to the next belt. Hurts players who stand in it." },
            new Spec { Name = "piece_conveyorfilter_right", Label = "Item filter (right)", Kind = Kind.Filter, Turn = 1, Description = FilterText },
            new Spec { Name = "piece_conveyorfilter_left", Label = "Item filter (left)", Kind = Kind.Filter, Turn = -1, Description = FilterText },
            new Spec { Name = "piece_conveyorlink", Label = "Conveyor link", Kind = Kind.Link, Description = "A conveyor belt in a stone box. Smelters, kilns and chests snap on top or beside it. It feeds them what they take and fills or empties chests." },
            // 0.5 m belts, and 1 m and 2 m belts in the narrow width.
            new Spec { Name = "piece_conveyorbelt_05m", Label = "Conveyor belt (0.5 m)", Size = 0.5f },
            new Spec { Name = "piece_conveyorbelt_narrow_05m", Label = "Conveyor belt (0.5 m, narrow)", Size = 0.5f, Width = 1f },
            new Spec { Name = "piece_conveyorbelt_narrow_1m", Label = "Conveyor belt (1 m, narrow)", Size = 1f, Width = 1f },
            new Spec { Name = "piece_conveyorbelt_narrow_2m", Label = "Conveyor belt (2 m, narrow)", Size = 2f, Width = 1f },
            new Spec { Name = "piece_conveyorcorner_narrow_right", Label = "Conveyor corner (right, narrow)", Kind = Kind.Corner, Turn = 1, Width = 1f },
            new Spec { Name = "piece_conveyorcorner_narrow_left", Label = "Conveyor corner (left, narrow)", Kind = Kind.Corner, Turn = -1, Width = 1f },
            new Spec { Name = "piece_conveyorlink_narrow", Label = "Conveyor link (narrow)", Kind = Kind.Link, Width = 1f, Description = "A narrow conveyor belt in a stone box. Chests snap on top or beside it. It fills or empties them." },
            new Spec { Name = "piece_conveyorkitchenlink", Label = "Kitchen link", Kind = Kind.Kitchen, Description = "A conveyor belt in a stone tunnel, with a greydwarf chef in a small kitchen behind it. Build a cooking station, an iron cooking station, an oven or a fermenter on the open side of the chef's room, behind the belt: it snaps into place. The chef puts raw food on, keeps the fire fed with wood, and takes the food off cooked before it burns." },
            new Spec { Name = "piece_conveyorkitchenlink_narrow", Label = "Kitchen link (narrow)", Kind = Kind.Kitchen, Width = 1f, Description = "A narrow conveyor belt in a stone tunnel, with a greydwarf chef in a small kitchen behind it. Build a cooking station, an iron cooking station, an oven or a fermenter on the open side of the chef's room, behind the belt: it snaps into place. The chef puts raw food on, keeps the fire fed with wood, and takes the food off cooked before it burns." },
        };

        /// <summary>
        /// The prefab names of all specs, in table order.
        /// </summary>
        public static readonly string[] PieceNames = System.Array.ConvertAll(Specs, s => s.Name);

        /// <summary>
        /// LoopLength(1.8) = 3.6 + 2π·0.17 ≈ 4.668, so the spacing is about 0.292 m and a 2 m belt
        /// gets exactly 16 slats; other lengths round to the nearest count at this spacing.
        /// </summary>
        public static readonly float SlatSpacing = LoopLength(1.8f) / 16;
        /// <summary>
        /// The two grinder drums' positions along the belt, one behind and one ahead of the centre;
        /// the bearings on both sides use the same values.
        /// </summary>
        private static readonly float[] DrumZ = { -0.5f, 0.4f };

        // The length of the slat loop around both rollers of a belt with the given run.
        public static float LoopLength(float span)
        {
            // Two straight runs plus one full circle at the slats' centre-line radius, since the
            // loop goes half round each roller. For a 2 m belt's 1.8 m run: 3.6 + 1.068 ≈ 4.668.
            return 2f * span + 2f * Mathf.PI * (RollerRadius + SlatThickness / 2f);
        }

        private static float SlatsOf(float width)
        {
            // The slats leave 0.2 m free on each side: 1.6 for a full-width belt, 0.6 for a narrow
            // one.
            return width - 0.4f;
        }

        private static float RailOf(float width)
        {
            // Rails sit 6 cm beyond each slat edge: 0.86 for full width, 0.36 for narrow.
            return SlatsOf(width) / 2f + 0.06f;
        }

        // A board on two posts above the belt, and a frame for direction marks on it,
        // both parented to the belt.
        private static Transform SignBoard(Transform root, Parts p, Vector3 center, Vector3 size, Vector3 outward)
        {
            // BuildBelt must already have run, since the board, posts and mark frame are moved
            // under this child.
            Transform belt = root.Find("Belt");

            // The board is centred at 0.565 and 3 cm thick, so it spans 0.55 to 0.58.
            Box(root, "sign_board", p, new Vector3(center.x, 0.565f, center.z),
                new Vector3(size.x, 0.03f, size.z)).SetParent(belt, true);

            // The board's half-extent along its long side: the outward axis is zeroed out. For a
            // corner sign 1.9 × 0.28 facing forward this is (0.95, 0, 0).
            Vector3 across = Vector3.Scale(size, Vector3.one - new Vector3(Mathf.Abs(outward.x), 0f, Mathf.Abs(outward.z))) / 2;
            // From the board's centre to 5 cm inside its outward edge: (0, 0, 0.09) for that
            // corner sign.
            Vector3 beyond = Vector3.Scale(size, outward) / 2 - outward * 0.05f;
            const float SupportHeight = 0.15f;

            // Two posts, one under each end of the board, drawn in from its ends.
            float inset = Mathf.Min(0.45f, across.magnitude * 0.6f);

            // Posts span 0.4 to 0.55, meeting the board's underside. With across = 0.95 the inset
            // is min(0.45, 0.57) = 0.45, so the posts stand at x = ±0.5.
            foreach (float s in new[] { -1f, 1f })
                Box(root, "sign_post", p, new Vector3(center.x, 0.4f + SupportHeight / 2, center.z) + beyond +
                    s * (across - across.normalized * inset),
                    new Vector3(0.05f, SupportHeight, 0.05f)).SetParent(belt, true);

            // The mark frame sits on the board's top face at 0.58; the marks added to it are drawn
            // in its local plane.
            Transform marks = new GameObject("sign_arrow").transform;

            // Placed in the root's frame first and then moved under the belt keeping its world
            // pose, so a rotated belt, as on a corner, does not turn the sign.
            marks.SetParent(root, false);
            marks.localPosition = new Vector3(center.x, 0.58f, center.z);
            marks.SetParent(belt, true);
            return marks;
        }

        // A mark across the belt: a straight arm with two short barbs from its tip.
        private static void Arrow(Transform parent, Parts p, Material mat,
            Vector3 from, Vector3 tip, float head, float width)
        {
            // Unit direction of the shaft; the barbs are built from it.
            Vector3 along = (tip - from).normalized;

            Bar(parent, "arrow", p, mat, from, tip, width);
            // Turning the shaft direction by ±145° about the vertical gives barbs that point back
            // from the tip at 35° to the shaft, each head long.
            foreach (float s in new[] { -1f, 1f })
                Bar(parent, "arrow", p, mat, tip, tip + Quaternion.Euler(0f, s * 145f, 0f) * along * head, width);
        }

        // A flat bar laid between two points, just above its parent's plane.
        private static Transform Bar(Transform parent, string name, Parts p, Material mat,
            Vector3 a, Vector3 b, float width)
        {
            // A box mesh in one material, stretched into the bar below.
            Transform bar = PieceBuilder.Mesh(parent, name, p.BoxMesh, new[] { mat });
            Vector3 d = b - a;

            // Centred between the two points and raised by half its thickness, so its underside
            // rests on the parent's plane.
            bar.localPosition = (a + b) / 2 + new Vector3(0f, MarkThickness / 2, 0f);
            bar.localRotation = Quaternion.LookRotation(d, Vector3.up);
            // Its length is the distance plus one width, so it runs half a width past each point
            // and bars that meet at a point overlap there.
            bar.localScale = new Vector3(width, MarkThickness, d.magnitude + width);
            return bar;
        }

        private static Transform Box(Transform parent, string name, Parts p, Vector3 pos, Vector3 size)
        {
            // Every Box here uses the shared wood material.
            return PieceBuilder.Box(parent, name, p.BoxMesh, new[] { p.Wood }, pos, size);
        }

        // The first mesh renderer in a vanilla prefab that is not snow covered.
        private static MeshRenderer FindRenderer(string prefabName, string use)
        {
            // Includes inactive children. Renderers whose material or object name contains "snow"
            // are skipped; a renderer with no material is also skipped.
            GameObject asset = PrefabManager.Instance.GetPrefab(prefabName);
            MeshRenderer mine = asset
                ? asset.GetComponentsInChildren<MeshRenderer>(true).FirstOrDefault(m => m.sharedMaterial && !m.sharedMaterial.name.Contains("snow") && !m.name.Contains("snow"))
                : null;

            // A null result is logged as a warning and returned; Register decides whether that
            // part is required.
            if (!mine)
                Jotunn.Logger.LogWarning("Vanilla part not found: a mesh renderer in " + prefabName);
            else
                Jotunn.Logger.LogDebug(use + ": " + prefabName + "/" + mine.name + ", material " + mine.sharedMaterial.name);
            return mine;
        }

        public static void Register()
        {
            // Both calls report success; their meshes and materials are used only when the check
            // below passes.
            bool box = PieceBuilder.Beam(out Mesh boxMesh, out Material[] woodMats);
            bool logs = PieceBuilder.Log(out Mesh logMesh, out Material[] logMats);

            // Find every vanilla part the build needs before any piece is built.
            GameObject wheelObj = PieceBuilder.Find("piece_spinningwheel", "SpinningWheel_Destruction/SpinningWheel_Destruction.002_SpinningWheel_Broken.018");
            // The same prefab supplies two parts: the broken wheel's mesh for the drive wheels,
            // and the intact wheel's materials.
            GameObject grinderObj = PieceBuilder.Find("piece_spinningwheel", "New/High/SpinningWheel");
            GameObject stoneObj = PieceBuilder.Find("windmill", "grindstone/high");
            GameObject stakeObj = PieceBuilder.Find("piece_sharpstakes", "New/high/Stake");
            MeshRenderer wallRenderer = FindRenderer("stone_wall_1x1", "Stone for the link");
            // Not part of the check below: when it is missing, Parts.Dark falls back to a darkened
            // copy of the wood.
            MeshRenderer woodRenderer = FindRenderer("darkwood_beam", "Dark wood for the direction marks");

            // Any missing required part aborts the whole registration, so either all pieces are
            // added or none are.
            if (!(box && logs && wheelObj && grinderObj &&
                stoneObj && stakeObj && wallRenderer))
            {
                Jotunn.Logger.LogError("Belt not registered: a vanilla part is missing (see warnings above)");
                return;
            }

            // Only index 0 of the beam and log material arrays is used; the wheel, stone, stake
            // and wall parts keep all their materials.
            Parts parts = new Parts
            {
                BoxMesh = boxMesh, Wood = woodMats[0],
                LogMesh = logMesh, LogMat = logMats[0],
                WheelMesh = wheelObj.GetComponent<MeshFilter>().sharedMesh,
                WheelCenter = wheelObj.GetComponent<MeshFilter>().sharedMesh.bounds.center,
                WheelMats = grinderObj.GetComponent<SkinnedMeshRenderer>().sharedMaterials,
                StoneMesh = stoneObj.GetComponent<MeshFilter>().sharedMesh,
                StoneMats = stoneObj.GetComponent<MeshRenderer>().sharedMaterials,
                StakeMesh = stakeObj.GetComponent<MeshFilter>().sharedMesh,
                StakeMats = stakeObj.GetComponent<MeshRenderer>().sharedMaterials,
                WallMesh = wallRenderer.GetComponent<MeshFilter>().sharedMesh,
                WallMats = wallRenderer.sharedMaterials
            };

            // Lerp from black by 0.3 keeps 30% of the wood's colour. The new Material copies the
            // wood material, so the shared wood stays unchanged.
            parts.Dark = woodRenderer ? woodRenderer.sharedMaterial
                : new Material(parts.Wood) { color = Color.Lerp(Color.black, parts.Wood.color, 0.3f) };
            // A further darkening to 35% of Dark's colour, as its own material, for the sign and
            // grinder marks.
            parts.Mark = new Material(parts.Dark) { name = "ConveyorBelts_mark", color = Color.Lerp(Color.black, parts.Dark.color, 0.35f) };

            // The wall's stone relative to its prefab's root.
            Matrix4x4 toMine = wallRenderer.transform.root.worldToLocalMatrix
                * wallRenderer.transform.localToWorldMatrix;

            // Rotation and scale of the stone relative to the wall prefab's root, taken from the
            // combined matrix; its translation is not kept.
            parts.WallRot = toMine.rotation;
            parts.WallScale = toMine.lossyScale;

            // The mesh's extents in the wall's frame.
            Bounds mesh = parts.WallMesh.bounds;
            // Start from infinite bounds so the first corner sets both limits.
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;

            for (int i = 0; i < 8; i++)
            {
                // Bits 0, 1 and 2 of i choose the x, y and z sign, and bit·2 − 1 maps 0/1 to
                // −1/+1. For i = 5 that is (+1, −1, +1), one corner of the mesh's box.
                Vector3 corner = Vector3.Scale(mesh.extents, new Vector3(i & 1, i >> 1 & 1, i >> 2 & 1) * 2 - Vector3.one) + mesh.center;
                // MultiplyVector applies only the matrix's rotation and scale, so the bounds are
                // in the root's orientation but measured from the stone's own pivot.
                Vector3 p = toMine.MultiplyVector(corner);
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }

            // The box that contains all eight turned corners; StoneBlock scales by its size and
            // shifts by its centre.
            parts.WallBounds = new Bounds((lo + hi) / 2, hi - lo);

            // Runs only after all shared parts are ready, since every builder reads them.
            foreach (Spec s in Specs)
                Add(s, parts);
        }

        private static void Add(Spec spec, Parts parts)
        {
            // The prefab created here is filled in below and registered at the end of Add.
            CustomPiece piece = PieceBuilder.New(spec.Name, spec.Label, spec.Description);
            GameObject prefab = piece.PiecePrefab;
            Transform root = prefab.transform;
            // The transform returned here is the collider that each kind sizes with SetBox.
            Transform collider = PieceBuilder.Strip(prefab);
            // Every kind gets a mover; the switch sets its HalfSize and, where needed, Turn, Frame
            // or Creatures.
            BeltMover mover = prefab.AddComponent<BeltMover>();

            mover.Direction = spec.Dir;
            // Narrow means any width under 2, so the 1 m specs.
            mover.Narrow = spec.Width < 2f;
            prefab.AddComponent<BeltPaths>();

            float width = spec.Width;

            // Each case follows the same pattern: collider box, snap points, visuals, then mover
            // and component settings.
            switch (spec.Kind)
            {
                case Kind.Straight:
                    // Centre 0.22 and height TopY make the collider span from the floor to the
                    // belt surface.
                    PieceBuilder.SetBox(collider, new Vector3(0f, 0.22f, 0f), Quaternion.identity,
                        new Vector3(width, TopY, spec.Size));
                    AddEdgeSnapPoints(root, spec.Size, width);
                    BuildBelt(root, parts, spec.Size, new[] { -1f, 1f }, 1f, spec.Dir, true, width);
                    // The mover's box covers the slat width and the piece's full length: 0.8 ×
                    // 0.35 × 1 half-extents for a 2 m full-width belt.
                    mover.HalfSize = new Vector3(SlatsOf(width) / 2f, 0.35f, spec.Size / 2f);
                    break;
                case Kind.Corner:
                    PieceBuilder.SetBox(collider, new Vector3(0f, 0.22f, 0f), Quaternion.identity,
                        new Vector3(width, TopY, width));
                    AddEdgeSnapPoints(root, width, width);
                    // The quarter turn is drawn by BuildCorner; the mover's Turn uses the same
                    // sign.
                    BuildCorner(root, parts, spec.Turn, width);
                    mover.Turn = spec.Turn;
                    mover.HalfSize = new Vector3(width / 2f, 0.35f, width / 2f);
                    break;
                case Kind.Grinder:
                    PieceBuilder.SetBox(collider, new Vector3(0f, 0.22f, 0f), Quaternion.identity,
                        new Vector3(2f, TopY, 2f));
                    AddEdgeSnapPoints(root, 2f, 2f);
                    // Same half-extents as a 2 m full-width belt; the mover skips creatures here,
                    // and the grinder component uses the same box.
                    mover.HalfSize = new Vector3(0.8f, 0.35f, 1f);
                    mover.Creatures = false;
                    Grinder grinder = prefab.AddComponent<Grinder>();
                    grinder.HalfSize = mover.HalfSize;
                    grinder.Wheels = BuildGrinder(root, parts);
                    break;
                case Kind.Filter:
                    PieceBuilder.SetBox(collider, new Vector3(0f, 0.22f, 0f), Quaternion.identity,
                        new Vector3(2f, TopY, 2f));
                    AddEdgeSnapPoints(root, 2f, 2f);

                    // BuildFilter returns the arm's pivot transform, which FilterArm swings.
                    FilterArm arm = prefab.AddComponent<FilterArm>();

                    // Each filter is 2 m square whatever its spec says.
                    arm.Arm = BuildFilter(root, parts, spec.Turn);
                    // 45° per unit of Turn: +45° for the right filter, −45° for the left.
                    arm.OutAngle = 45f * spec.Turn;
                    mover.Turn = spec.Turn;
                    mover.HalfSize = new Vector3(1f, 0.35f, 1f);
                    // The arm's box reaches 0.2 m further at each end along the belt than the
                    // mover's.
                    arm.HalfSize = mover.HalfSize + new Vector3(0f, 0f, 0.2f);
                    prefab.AddComponent<ItemFilter>().Label = spec.Label;
                    break;
                case Kind.Link:
                    PieceBuilder.SetBox(collider, new Vector3(0f, 0.22f, 0f), Quaternion.identity,
                        new Vector3(width, TopY, 2f));
                    AddEdgeSnapPoints(root, 2f, width);
                    // An extra snap point on the roof (its underside is at 1.05 and its top at
                    // 1.2), so buildings can be placed on top.
                    PieceBuilder.SnapPoint(root, new Vector3(0f, 1.1f, 0f));
                    // The collider's layer is passed on so the walls and roof colliders share it.
                    BuildLink(root, parts, collider.gameObject.layer, width);
                    mover.HalfSize = new Vector3(SlatsOf(width) / 2f, 0.35f, 1f);

                    Link link = prefab.AddComponent<Link>();

                    link.HalfSize = mover.HalfSize;
                    // Half the piece's full width, not the slat width.
                    link.Half = width / 2f;
                    prefab.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Iron;
                    break;
                case Kind.Kitchen:
                    PieceBuilder.SetBox(collider, new Vector3(0f, 0.22f, 0f), Quaternion.identity,
                        new Vector3(width, TopY, 2f));
                    AddEdgeSnapPoints(root, 2f, width);
                    // The galley is built inside BuildKitchen; KitchenLink is added with no fields
                    // set here.
                    BuildKitchen(root, parts, collider.gameObject.layer, width);
                    mover.HalfSize = new Vector3(SlatsOf(width) / 2f, 0.35f, 1f);
                    prefab.AddComponent<KitchenLink>();
                    prefab.GetComponent<WearNTear>().m_materialType = WearNTear.MaterialType.Iron;
                    break;
                case Kind.Ramp:
                    // BuildRamp sizes the collider itself and adds its own snap points, and
                    // returns the tilted belt and its length along the slope.
                    Transform frame = BuildRamp(root, parts, spec.Rise, spec.Dir, spec.Pillars, collider, out float length);

                    mover.Frame = frame;
                    // length is the slope length: about 2.236 for a 1 m rise and 2.828 for a 2 m
                    // rise.
                    mover.HalfSize = new Vector3(0.8f, 0.35f, length / 2f);
                    break;
            }

            // Kind's numeric value indexes the table, so Kitchen gets PowerKind.Link.
            PowerKind kind = PowerKinds[(int)spec.Kind];
            PowerNode node = PowerNode.AddTo(prefab, kind);

            // A 1 m belt scales by 0.5 and a 4 m belt by 2.
            if (spec.Kind == Kind.Straight)
                node.CostScale = spec.Size / 2f;

            // Handed the "Belt" child that every builder creates.
            PieceBuilder.Add(piece, root.Find("Belt"));
        }

        // Snap points along both sides, one every metre at most, and at the centre of each end.
        private static void AddEdgeSnapPoints(Transform root, float size, float width = 2f)
        {
            // size runs along the belt (z) and width across it (x): a 4 m belt gets five rows of
            // two side points plus two end points, 12 in all.
            float half = size / 2, o = width / 2;

            // The step is at most 1 m, and the extra 0.01 lets float drift still reach
            // the far end. Size 2 gives z = -1, 0, 1; size 0.5 gives -0.25, 0.25.
            for (float z = -half; z <= half + 0.01f; z += Mathf.Min(1f, size))
                foreach (float side in new[] { -o, o })
                    PieceBuilder.SnapPoint(root, new Vector3(side, -SnapDrop, z));
            // One on the centre of each end, so pieces line up down the middle of the belt.
            PieceBuilder.SnapPoint(root, new Vector3(0f, -SnapDrop, -half));
            PieceBuilder.SnapPoint(root, new Vector3(0f, -SnapDrop, half));
        }

        // Sets up one straight belt under root, with rails, rollers, slats, optional direction
        // marks, a drive wheel and a BeltAnimator. Returns the belt's root frame.
        private static Transform BuildBelt(Transform root, Parts p, float size,
            float[] railSides, float wheelSide, int dir, bool marks, float width = 2f)
        {
            // The counts used below come from this belt's own run, for example 9 slats on a 1 m
            // belt (run 0.8, loop ≈ 2.668) and 30 on a 4 m one.
            float slats = SlatsOf(width);
            float rail = RailOf(width);
            float half = width / 2;
            float run = size - EndInset * 2;
            int n = Mathf.RoundToInt(LoopLength(run) / SlatSpacing);

            // Named "Belt" because SignBoard, Add and the builders for the link, kitchen and
            // grinder look it up by that name.
            Transform belt = new GameObject("Belt").transform;

            belt.SetParent(root, false);

            // One rail per side, with posts along it.
            float halfLength = size / 2;

            foreach (float side in railSides)
            {
                // Rail length is the belt's size plus 0.1, so it reaches 5 cm past each end.
                Box(belt, "rail", p, new Vector3(side * rail, 0.26f, 0f), new Vector3(0.08f, 0.28f, size + 0.1f));
                // One post every 2 m from 5 cm inside the start, stopping short of the far end,
                // which always gets its own post. A 4 m belt gets posts at −1.95, 0.05 and 1.95.
                for (float z = -halfLength + 0.05f; z < halfLength - 0.1f; z += 2f)
                    Box(belt, "post", p, new Vector3(side * rail, 0.23f, z), new Vector3(0.12f, 0.46f, 0.12f));
                Box(belt, "post", p, new Vector3(side * rail, 0.23f, halfLength - 0.05f), new Vector3(0.12f, 0.46f, 0.12f));
            }

            // The side boards close the gap between each rail and the piece's edge. On the drive
            // side they are set back from the drive roller.
            float boardIn = rail + SlatThickness;
            // Below 1 m only the wheel's empty transform is made, and the drive-side board runs
            // the full length.
            bool wheeled = size >= 1f;       // no drive wheel on a 0.5 m belt

            foreach (float side in railSides)
            {
                float from = -halfLength;
                float to = halfLength;

                // The board is shortened on the exit end, which is +z when dir is positive and −z
                // otherwise.
                if (side == wheelSide && wheeled)
                {
                    if (dir > 0) to = run / 2 - WheelNotch;
                    else from = -run / 2 + WheelNotch;
                }

                // Boards shorter than 5 cm are left out.
                if (to - from < 0.05f) continue;

                // The board fills from 4 cm outside the rail to the edge: on a full-width belt it
                // is 0.1 wide and centred at x = ±0.95.
                Box(belt, "side_board", p, new Vector3(side * (boardIn + half) / 2, 0.26f, (from + to) / 2),
                    new Vector3(half - boardIn, 0.28f, to - from));
            }

            // One roller at each end of the run.
            Transform[] rollers = new Transform[2];

            for (int i = 0; i < 2; i++)
            {
                Transform roller = new GameObject("roller").transform;

                roller.SetParent(belt, false);
                // Roller 0 at the −z end of the run and roller 1 at the +z end, whatever the
                // direction.
                roller.localPosition = new Vector3(0f, RollerY, ((i == 0) ? -1 : 1) * run / 2);

                Transform drum = PieceBuilder.Mesh(roller, "log", p.LogMesh, new[] { p.LogMat });

                drum.localRotation = Quaternion.Euler(0f, 90f, 0f);
                drum.localScale = new Vector3(RollerRadius / 0.265f, RollerRadius / 0.265f, 2 * rail / 2.2f);
                rollers[i] = roller;
            }

            // Slats are placed in a container's own frame, laid out by the animator.
            Transform slatRoot = new GameObject("slats").transform;

            // All slats start at the origin; the animator moves them onto the loop when Layout
            // runs below.
            slatRoot.SetParent(belt, false);
            for (int i = 0; i < n; i++)
                Box(slatRoot, "slat", p, Vector3.zero, new Vector3(slats, SlatThickness, SlatDepth));

            // One chevron per slat, its arms angled backwards and out to the edges.
            Transform[] chevrons = System.Array.Empty<Transform>();

            // Chevrons are kept in their own array rather than under the slats, and the animator
            // receives an empty array when marks is false.
            if (marks)
            {
                chevrons = new Transform[n];

                for (int i = 0; i < n; i++)
                {
                    Transform chevron = new GameObject("chevron").transform;

                    chevron.SetParent(slatRoot, false);

                    float lift = 0.02f;

                    // The two arms meet at the middle on the exit side and reach back to x = ±0.3
                    // on a full-width belt, or ±0.15 on a narrow one, since 0.6 / 1.2 = 0.5.
                    foreach (float s in new[] { -1f, 1f })
                        Bar(chevron, "chevron_arm", p, p.Dark, new Vector3(0f, lift, dir * 0.07f), new Vector3(s * 0.3f * Mathf.Min(1f, slats / 1.2f), lift, -dir * 0.07f), 0.05f);

                    chevrons[i] = chevron;
                }
            }

            // The drive wheel, beside the roller at the exit end.
            Transform wheel = new GameObject("drive_wheel").transform;

            wheel.SetParent(belt, false);
            // Always created so the animator has a wheel transform, even on 0.5 m belts that get
            // no wheel mesh.
            wheel.localPosition = new Vector3(wheelSide * (rail + 0.1f), RollerY, dir * run / 2);

            if (wheeled)
            {
                float wheelScale = 0.3915427f;
                Transform wheelRenderer = PieceBuilder.Mesh(wheel, "wheel", p.WheelMesh, p.WheelMats);

                wheelRenderer.localScale = Vector3.one * wheelScale;
                // Moving the scaled mesh back by its scaled bounds centre puts the wheel's middle
                // on the wheel transform's origin.
                wheelRenderer.localPosition = -p.WheelCenter * wheelScale;

                Transform axle = PieceBuilder.Mesh(wheel, "axle", p.LogMesh, new[] { p.LogMat });

                axle.localRotation = Quaternion.Euler(0f, 90f, 0f);
                // The axle is shifted toward the belt, opposite the side the wheel is on.
                axle.localPosition = new Vector3(-wheelSide * 0.06f, 0f, 0f);
                axle.localScale = new Vector3(0.05f / 0.265f, 0.05f / 0.265f, 0.2f / 2.2f);
            }

            BeltAnimator animator = root.gameObject.AddComponent<BeltAnimator>();

            animator.Span = run;
            animator.Direction = dir;
            // Slats are taken by child index, in the order they were created above.
            animator.Slats = new Transform[n];
            for (int i = 0; i < n; i++)
                animator.Slats[i] = slatRoot.GetChild(i);

            animator.Marks = chevrons;
            animator.Rollers = rollers;
            animator.Wheel = wheel;
            // Lays the slats out once at build time so the prefab shows a closed loop before any
            // motion.
            animator.Layout(0f, 0f);
            animator.ShowMarks();
            return belt;
        }

        // A belt turned a quarter turn, with a rail on the outer side and a sign showing the turn.
        private static void BuildCorner(Transform root, Parts p, int turn, float width = 2f)
        {
            float half = width / 2;
            // The belt is as long as the piece is wide, with one rail and the drive wheel on the
            // −turn side, always running forward and without chevrons.
            Transform belt = BuildBelt(root, p, width, new float[] { -turn }, -turn, 1, false, width);

            // Turned toward the turn's side about the vertical, a quarter turn.
            belt.localRotation = Quaternion.Euler(0f, 90f * turn, 0f);

            // The sign stands across the piece at the +z side, 2 cm beyond the rail line, with its
            // posts toward the forward edge.
            Transform sign = SignBoard(root, p, new Vector3(0f, 0f, RailOf(width) + 0.02f), new Vector3(width - 0.1f, 0f, 0.28f), Vector3.forward);

            // A short stroke along z at the −turn side, then an arrow from its end across to the
            // turn side: for full width from x = −turn·0.72 to turn·0.85, an L-shaped bent arrow.
            Bar(sign, "arrow", p, p.Mark, new Vector3(-turn * (half - 0.28f), 0f, -0.1f), new Vector3(-turn * (half - 0.28f), 0f, 0.04f), SignStroke);
            Arrow(sign, p, p.Mark, new Vector3(-turn * (half - 0.28f), 0f, 0.04f), new Vector3(turn * (half - 0.15f), 0f, 0.04f), SignHead, SignStroke);
        }

        // A straight belt with a swinging arm pivoted at its side rail, and a fork sign.
        private static Transform BuildFilter(Transform root, Parts p, int turn)
        {
            // Always a full-width 2 m belt, railed only on the −turn side, where the arm pivots.
            Transform belt = BuildBelt(root, p, 2f, new float[] { -turn }, -turn, 1, false, 2f);
            Transform pivot = new GameObject("filter_arm").transform;

            pivot.SetParent(belt, false);
            // Near the entry end on the rail line; the arm runs 1.4 m forward from here at a
            // height of 0.47.
            pivot.localPosition = new Vector3(-turn * RailX, 0f, -0.82f);

            Box(pivot, "arm", p, new Vector3(0f, 0.47f, 0.7f), new Vector3(0.06f, 0.12f, 1.4f));

            // A pin at the pivot.
            Transform pin = PieceBuilder.Mesh(pivot, "pin", p.LogMesh, new[] { p.LogMat });

            pin.localRotation = Quaternion.Euler(90f, 0f, 0f);
            pin.localPosition = new Vector3(0f, 0.46f, 0f);
            pin.localScale = new Vector3(0.045f / 0.265f, 0.045f / 0.265f, 0.34f / 2.2f);

            AddForkArrow(root, p, turn);

            // The pivot, not the arm box, is returned, so FilterArm turns the arm about this
            // point.
            return pivot;
        }

        private static void AddForkArrow(Transform root, Parts p, int turn)
        {
            // A long, thin board over the arm's rail, with its outward side facing away from the
            // turn.
            Transform sign = SignBoard(root, p, new Vector3(-turn * RailX, 0f, 0.115f),
                new Vector3(0.32f, 0f, 1.67f), new Vector3(-turn, 0f, 0f));

            // One arrow straight along the belt and a shorter one branching toward the turn side,
            // forming a fork.
            Arrow(sign, p, p.Mark, new Vector3(-turn * 0.07f, 0f, -0.75f), new Vector3(-turn * 0.07f, 0f, 0.78f), SignHead, SignStroke);
            Arrow(sign, p, p.Mark, new Vector3(-turn * 0.07f, 0f, -0.5f), new Vector3(turn * 0.1f, 0f, -0.2f), 0.12f, SignStroke);
        }

        // A belt in a stone box: stone side walls with corner posts, a roof, their colliders,
        // and a direction mark on each wall.
        private static void BuildLink(Transform root, Parts p, int layer, float width = 2f)
        {
            float half = width / 2;
            // A 2 m belt with both rails, the drive wheel on +x, forward travel and chevrons.
            Transform belt = BuildBelt(root, p, 2f, new[] { -1f, 1f }, 1f, 1, true, width);
            Transform wheel = belt.Find("drive_wheel");

            // Moved out past the stone walls, 8 cm beyond the piece's edge.
            wheel.localPosition = new Vector3(half + 0.08f, wheel.localPosition.y, wheel.localPosition.z);

            foreach (float side in new[] { -1f, 1f })
            {
                // Two 1 m stone blocks per side cover the full 2 m length; each wall is 0.1 thick
                // and 1.05 tall, flush with the outer edge.
                foreach (float z in new[] { -0.5f, 0.5f })
                    StoneBlock(belt, p, new Vector3(side * (half - 0.05f), 0.525f, z), new Vector3(0.1f, 1.05f, 1f));

                // One 2 m collider per side stands in for both stone blocks.
                PieceBuilder.Solid(root, "collider_link", layer, new Vector3(side * (half - 0.05f), 0.525f, 0f),
                    new Vector3(0.1f, 1.05f, 2f)).AddComponent<BeltWall>();

                // Posts at z = ±0.92, 8 cm from each end, overlapping the stone.
                foreach (float z in new[] { -1f, 1f })
                    Box(belt, "corner_post", p, new Vector3(side * (half - 0.08f), 0.525f, z * 0.92f),
                        new Vector3(0.16f, 1.05f, 0.16f));
            }

            // 0.15 thick, sitting on top of the 1.05 m walls.
            Box(belt, "roof", p, new Vector3(0f, 1.125f, 0f), new Vector3(width, 1.2f - 1.05f, 2f));
            PieceBuilder.Solid(root, "collider_link", layer, new Vector3(0f, 1.125f, 0f),
                new Vector3(width, 1.2f - 1.05f, 2f)).AddComponent<BeltWall>();

            foreach (float side in new[] { -1f, 1f })
            {
                Transform arrow = new GameObject("wall_arrow").transform;

                arrow.SetParent(belt, false);
                arrow.localPosition = new Vector3(side * half, 0.525f, 0f);
                // Turning about z by −side·90° points the frame's up axis out from the wall, so
                // the arrow lies flat on the wall's outer face.
                arrow.localRotation = Quaternion.Euler(0f, 0f, -side * 90f);
                Arrow(arrow, p, p.Dark, new Vector3(0f, 0f, -0.6f), new Vector3(0f, 0f, 0.55f), 0.2f, 0.07f);
            }
        }

        // A belt without rails, side boards or drive wheel parts, inside the galley.
        private static void BuildKitchen(Transform root, Parts p, int layer, float width)
        {
            // Built like a link belt; the parts a galley does not use are stripped next.
            Transform belt = BuildBelt(root, p, 2f, new[] { -1f, 1f }, 1f, 1, true, width);

            // Copied to a list first, since destroying children while iterating the transform
            // would change what is iterated.
            foreach (Transform child in belt.Cast<Transform>().ToList())
                if (child.name == "rail" || child.name == "post" || child.name == "side_board")
                    Object.DestroyImmediate(child.gameObject);

            Transform wheel = belt.Find("drive_wheel");

            // Removed from the last index down, so each removal does not shift the ones still to
            // be removed. The wheel transform itself stays for the animator.
            for (int i = wheel.childCount - 1; i >= 0; i--)
                Object.DestroyImmediate(wheel.GetChild(i).gameObject);

            // Galley.Of is passed true for narrow widths.
            Galley.Of(width < 2f).Build(root, layer);
        }

        // A scaled copy of vanilla's stone wall 1x1, stretched to fill the given box.
        private static void StoneBlock(Transform parent, Parts p, Vector3 center, Vector3 size)
        {
            Vector3 mine = p.WallBounds.size;
            // When the stone is longer along x than z, the block is turned a quarter turn and x
            // and z swap in the scale, so the stone's long side lies along the box's z.
            bool turned = mine.x > mine.z;
            Transform block = new GameObject("wall").transform;

            block.SetParent(parent, false);
            block.localPosition = center;
            block.localRotation = turned ? Quaternion.Euler(0f, 90f, 0f) : Quaternion.identity;
            // Each axis is the box size over the stone's bounds, so the stone fills exactly the
            // given box.
            block.localScale = turned
                ? new Vector3(size.z / mine.x, size.y / mine.y, size.x / mine.z)
                : new Vector3(size.x / mine.x, size.y / mine.y, size.z / mine.z);

            Transform stone = PieceBuilder.Mesh(block, "stone", p.WallMesh, p.WallMats);

            // Rebuilds the stone's pose relative to the wall prefab's root, matching the frame
            // WallBounds was measured in.
            stone.localRotation = p.WallRot;
            stone.localScale = p.WallScale;

            // Centre the stone's bounds on the block.
            stone.localPosition = -p.WallBounds.center;
        }

        // A belt tilted to climb the given rise over a 2 m run, with its collider, a foot
        // collider at the low end, optional legs and snap points at both ends.
        private static Transform BuildRamp(Transform root, Parts p, int rise, int dir, bool pillars, Transform collider, out float length)
        {
            const float Gap = 2f;
            // A 1 m rise over the 2 m run gives about 26.57°; a 2 m rise gives 45°.
            float angle = Mathf.Atan2(rise, Gap);
            float sin = Mathf.Sin(angle), cos = Mathf.Cos(angle);

            // The slope length: 2 / cos 26.57° ≈ 2.236 and 2 / cos 45° ≈ 2.828.
            length = Gap / cos;

            Transform belt = BuildBelt(root, p, length, new[] { -1f, 1f }, 1f, dir, true);
            // A negative x rotation raises the +z end, so up ramps (dir 1) climb toward +z and
            // down ramps run back down to −z.
            Quaternion tilt = Quaternion.Euler(-angle * Mathf.Rad2Deg, 0f, 0f);

            belt.localRotation = tilt;

            // Rotating the belt's top point (0, TopY, 0) by the tilt gives (0, TopY·cos,
            // −TopY·sin); adding this offset puts it at (0, rise/2 + TopY, 0). The ends' tops then
            // land at TopY and rise + TopY at z = ∓1, e.g. 0.44 and 1.44 for a 1 m rise.
            belt.localPosition = new Vector3(0f, rise / 2f + TopY - TopY * cos, TopY * sin);
            // The collider is centred 0.22 above the belt's origin along the tilted up axis and
            // tilted with the belt, so it follows the slope.
            PieceBuilder.SetBox(collider, belt.localPosition + tilt * new Vector3(0f, 0.22f, 0f),
                tilt, new Vector3(2f, TopY, length));

            // A flat block at the low end, from z = −1 to −0.7, 0.22 high.
            PieceBuilder.Solid(root, "collider_foot", collider.gameObject.layer,
                new Vector3(0f, 0.11f, -0.85f), new Vector3(2f, 0.22f, 0.3f));

            if (pillars)
                foreach (float s in new[] { -1f, 1f })
                    Box(root, "leg", p, new Vector3(s * RailX, (rise + 0.3f) / 2, 0.9f),
                        new Vector3(0.12f, rise + 0.3f, 0.12f)).SetParent(belt, true);

            // Entry points at its anchor, exit points a rise up.
            foreach (float side in new[] { -1f, 0f, 1f })
            {
                // Three entry points at floor level and three exit points a rise higher, at x =
                // −1, 0 and 1. Ramps do not use AddEdgeSnapPoints.
                PieceBuilder.SnapPoint(root, new Vector3(side, -SnapDrop, -1f));
                PieceBuilder.SnapPoint(root, new Vector3(side, rise - SnapDrop, 1f));
            }

            return belt;
        }

        private static Transform[] BuildGrinder(Transform root, Parts p)
        {
            // No rail sides, so no rails, posts or side boards; the frame beams below take their
            // place.
            Transform belt = BuildBelt(root, p, 2f, System.Array.Empty<float>(), 1f, 1, true);

            // The drive wheel goes outside the frame.
            Transform wheel = belt.Find("drive_wheel");

            // Moved to x = 1.08, just outside the beams, whose outer faces are at x = 1.
            wheel.localPosition = new Vector3(1.08f, wheel.localPosition.y, wheel.localPosition.z);

            // On each side: a beam on stone corner posts, bearings for the drums, and two direction marks.
            foreach (float side in new[] { -1f, 1f })
            {
                // Beams 1.68 long, leaving room for the 16 cm stone posts at each corner; their
                // tops are at 0.4.
                Box(belt, "frame_beam", p, new Vector3(side * 0.92f, 0.22f, 0f),
                    new Vector3(0.16f, 0.36f, 2f - 0.32f));

                foreach (float z in new[] { -1f, 1f })
                    StoneBlock(belt, p, new Vector3(side * 0.92f, 0.25f, z * 0.92f), new Vector3(0.16f, 0.5f, 0.16f));

                foreach (float z in DrumZ)
                    Box(belt, "bearing", p, new Vector3(side * (1f - 0.1f), DrumY, z),
                        new Vector3(0.16f, 0.2f, 0.24f));

                Transform mark = new GameObject("beam_arrow").transform;

                mark.SetParent(belt, false);
                // On the beam's outer face, turned so the mark lies flat on that face.
                mark.localPosition = new Vector3(side * 1f, 0.22f, 0f);
                mark.localRotation = Quaternion.Euler(0f, 0f, -side * 90f);
                Arrow(mark, p, p.Mark, new Vector3(0f, 0f, -0.7f), new Vector3(0f, 0f, 0.6f), 0.2f, 0.07f);

                Transform arrow = new GameObject("beam_arrow").transform;

                arrow.SetParent(belt, false);
                // On top of the beam, whose upper face is at 0.4.
                arrow.localPosition = new Vector3(side * 0.92f, 0.4f, 0f);
                Arrow(arrow, p, p.Mark, new Vector3(0f, 0f, -0.3f), new Vector3(0f, 0f, 0.22f), 0.1f, 0.05f);
            }

            Transform[] drums = new Transform[DrumZ.Length];

            // One drum per entry in DrumZ; the array is returned to the Grinder component.
            for (int i = 0; i < drums.Length; i++)
                drums[i] = BuildGrinderDrum(belt, p, DrumZ[i]);

            // A grating at the exit end: bars along the travel, then two across.
            foreach (float x in new[] { -0.785f, -0.44f, -0.12f, 0.12f, 0.44f, 0.785f })
                Box(belt, "grate", p, new Vector3(x, 0.455f, 0.84f), new Vector3(0.03f, 0.03f, 0.32f));
            // The cross bars sit just under the drums' height, over the exit end of the lengthwise
            // bars, which reach from z = 0.68 to 1.0.
            foreach (float z in new[] { 0.91f, 0.985f })
                Box(belt, "grate", p, new Vector3(0f, 0.485f, z), new Vector3(1.6f, 0.03f, 0.03f));

            return drums;
        }

        // One grinder drum: an axle and a core log through five stone wheels, each with stakes
        // around its rim, and rivets on both faces of the wide wheels.
        private static Transform BuildGrinderDrum(Transform belt, Parts p, float z)
        {
            Transform drum = new GameObject("grinder_drum").transform;

            drum.SetParent(belt, false);
            // The drum's rotation axis is its local x, across the belt; the rings are laid out
            // along it.
            drum.localPosition = new Vector3(0f, DrumY, z);

            Transform axle = PieceBuilder.Mesh(drum, "axle", p.LogMesh, new[] { p.LogMat });

            axle.localRotation = Quaternion.Euler(0f, 90f, 0f);
            axle.localScale = new Vector3(0.06f / 0.265f, 0.06f / 0.265f, 1.8f / 2.2f);

            Transform core = PieceBuilder.Mesh(drum, "core", p.LogMesh, new[] { p.LogMat });

            core.localRotation = Quaternion.Euler(0f, 90f, 0f);
            core.localScale = new Vector3(0.26f / 0.265f, 0.26f / 0.265f, 1.5f / 2.2f);

            // Wheel widths, with 5 cm between wheels.
            float[] sizes = { 0.32f, 0.18f, 0.32f, 0.18f, 0.32f };
            // The widths total 1.32 and the four gaps 0.2, so the rings span −0.76 to 0.76 and are
            // centred on the axle.
            float leftEnd = -0.76f;

            foreach (float size in sizes)
            {
                // An exact float comparison, which holds because the widths come from the same
                // literal.
                bool wide = size == 0.32f;
                Transform wheel = new GameObject("ring").transform;

                wheel.SetParent(drum, false);
                wheel.localPosition = new Vector3(leftEnd + size / 2, 0f, 0f);
                // Moves past this ring and its 5 cm gap, to where the next ring starts.
                leftEnd += size + 0.05f;

                float height = size / 0.47f;
                Transform stone = PieceBuilder.Mesh(wheel, "stone", p.StoneMesh, p.StoneMats);

                stone.localRotation = Quaternion.Euler(0f, 0f, -90f);
                stone.localScale = new Vector3(0.32f / 0.65f, height, 0.32f / 0.65f);

                // The stone mesh's centre sits off its own axis, so it is moved back onto the axle.
                stone.localPosition = stone.localRotation * new Vector3(0f, -1.375f * height, 0f);

                float h = wide ? 0.16f : 0.10f;
                float w = wide ? 0.12f : 0.08f;

                for (int s = 0; s < 5; s++)
                {
                    // Five stakes per ring at 72° apart; the narrow rings are offset by half a
                    // step, 36°, so their stakes fall between those of the wide rings.
                    Vector3 radial = Radial((s + (wide ? 0f : 0.5f)) / 5);
                    Transform spike = PieceBuilder.Mesh(wheel, "spike", p.StakeMesh, p.StakeMats);

                    spike.localRotation = Quaternion.FromToRotation(Vector3.up, radial);
                    // Each stake starts 0.3 from the axle, pointing outward along its radial
                    // direction.
                    spike.localPosition = radial * 0.3f;
                    spike.localScale = new Vector3(w / 0.44f, h / 3.4f, w / 0.44f);
                }

                if (wide)
                {
                    foreach (float zs in new[] { -1f, 1f })
                        for (int s = 0; s < 10; s++)
                        {
                            // Ten rivets on each face of a wide ring, at half-step angles, 0.32
                            // from the axle and 5 cm inside the face.
                            Vector3 radial = Radial((s + 0.5f) / 10f);
                            Transform rivet = PieceBuilder.Mesh(wheel, "rivet", p.BoxMesh, new[] { p.Dark });

                            rivet.localRotation = Quaternion.FromToRotation(Vector3.up, radial);
                            rivet.localPosition = new Vector3(zs * (size / 2 - 0.05f), 0f, 0f) +
                                radial * 0.32f;
                            rivet.localScale = Vector3.one * 0.035f;
                        }
                }
            }

            return drum;
        }

        // A unit vector in the wheel's plane, at the given fraction of a turn.
        private static Vector3 Radial(float turn)
        {
            // A whole turn is 2π, so 0.25 gives (0, 0, 1) and 0 gives straight up.
            float a = turn * 2 * Mathf.PI;

            // The x component stays 0, so the vector lies in the plane at right angles to the
            // drum's axle along x.
            return new Vector3(0f, Mathf.Cos(a), Mathf.Sin(a));
        }
    }
}

/*
 * Builds the galley piece for a conveyor belt in Unity: a stone passage over the belt and a
 * furnished workroom beside it, plus colliders. Build makes a "Galley" node under root with "main"
 * and "details" children, fills them through the part builders, calls Kitbash.Merge on each, and
 * then puts only "details" under an LODGroup. Every coordinate comes from BeltEdge or the shared
 * constants, so the two scales differ only in that one value. The private SlabMesh gathers quads
 * and turns them into the passage mesh, with UVs taken from positions.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConveyorBelts
{
    // The galley: a stone passage through the belt's wall with an arched view window, and a
    // wood-panelled workroom behind it with a worktop, shelves and hanging herbs.
    // Two scales, one build: wide and narrow. Positions are relative to the piece centre.
    internal sealed class Galley
    {
        /// <summary>
        /// The constructor is private, so these two are the only instances; Of picks Narrow when
        /// the flag is true and Wide otherwise.
        /// </summary>
        public static readonly Galley Wide = new Galley(1f);
        public static readonly Galley Narrow = new Galley(0.5f);
        public static Galley Of(bool narrow) => narrow ? Narrow : Wide;

        /// <summary>
        /// The passage sits on the +x side of the piece and the workroom on the −x side, with
        /// BeltEdge as the distance out to each.
        /// </summary>
        public readonly float BeltEdge;
        public readonly float RailIn;
        public const float Half = 1.0f;
        public const float WallOut = 0.05f; // the wall's near face beyond the rails
        public const float TunnelTop = 1.0f;
        public const float TopThick = 0.12f;

        public const float RoomDeep = 2.0f; // inward of the wall
        public const float Thick = 0.1f; // workroom walls, floor and ceiling
        public const float FloorTop = 0.1f;
        public const float Top = 2.0f; // the workroom's ceiling
        public readonly float RoomBack;

        public const float WindowHalf = 0.45f;
        public const float Sill = 0.3f;
        public const float Spring = 0.62f;
        public const float Crown = 0.95f;
        public const float GapBelt = 0.1f;
        public const float GapSide = 0.15f;
        private const float DetailsCull = 0.1f; // relative screen height the LODGroup culls scatter at
        private const float StoneTile = 2.0f; // the ground's stone course pitch

        public readonly float StationBack;
        public const float StationNear = 1.15f;
        public readonly Vector3 ChefSpot;
        public const float ChefWorkYaw = 0f;
        public const float ChefBeltYaw = 90f;

        /// <summary>
        /// Derived positions, for Wide and Narrow: RailIn 0.82 / 0.32, RoomBack −3 / −2.5,
        /// StationBack −1.1 / −0.6, ChefSpot x −1.9 / −1.4.
        /// </summary>
        private Galley(float beltEdge)
        {
            BeltEdge = beltEdge;
            RailIn = beltEdge - 0.18f;
            RoomBack = -beltEdge - RoomDeep;
            StationBack = -beltEdge - 0.1f;
            ChefSpot = new Vector3(-beltEdge - 0.9f, FloorTop, 0.1f);
        }

        public void Build(Transform root, int layer)
        {
            var galley = new GameObject("Galley").transform;
            galley.SetParent(root, false);
            var look = new GameObject("main").transform;
            look.SetParent(galley, false);
            var details = new GameObject("details").transform;
            details.SetParent(galley, false);

            // All part builders run before the merges, and the LOD is set up after them, so
            // GetComponentsInChildren collects the renderers that exist once "details" has been
            // merged.
            Tunnel(look);
            Arrows(look);
            Room(look);
            Worktop(look, details);
            Shelves(look, details);
            Herbs(details);
            Kitbash.Merge(look);
            Kitbash.Merge(details);
            // The main look always draws; only the scattered details are culled at range.
            var culled = details.gameObject.AddComponent<LODGroup>();
            // With a single LOD entry, the details renderers draw above DetailsCull relative
            // screen height and are culled below it.
            culled.SetLODs(new[]
            {
                new LOD(DetailsCull, details.GetComponentsInChildren<Renderer>(true)),
            });
            // Bounds are recalculated after SetLODs, so they fit the renderers just assigned.
            culled.RecalculateBounds();
            // Colliders hang off root rather than the galley node, so the LODGroup on "details"
            // does not cover them.
            Colliders(root, layer);
        }

        // The passage: the rail-side wall, the roof slab over it, and the inner wall with its arched window.
        private void Tunnel(Transform look)
        {
            // The null-conditional makes a missing material list give a null stone instead of
            // throwing here.
            var stone = Kitbash.Materials("stone_floor_2x2")?.FirstOrDefault();
            var m = new SlabMesh(Kitbash.UvRect("stone_floor_2x2"), StoneTile);
            // railOut is the outer face of the rail-side wall: 1.05 for Wide, 0.55 for Narrow.
            float railOut = BeltEdge + WallOut;
            // Rail-side wall, 0.23 thick in x, running the full piece length in z from the ground
            // to TunnelTop.
            m.Box(new Vector3(RailIn, 0f, -Half), new Vector3(railOut, TunnelTop, Half));
            // The roof slab spans from the inner wall across the belt to railOut, from y 1.0 to
            // 1.12.
            m.Box(new Vector3(-BeltEdge, TunnelTop, -Half), new Vector3(railOut, TunnelTop + TopThick, Half));
            // The inner wall mirrors the rail wall's 0.18 thickness (Wide: x −1 to −0.82), and its
            // window opening is carved through it.
            m.Window(-BeltEdge, -RailIn, TunnelTop, -Half, Half, WindowHalf, Sill, Spring, Crown);

            var go = new GameObject("tunnel");
            go.transform.SetParent(look, false);
            go.AddComponent<MeshFilter>().sharedMesh = m.Done("ConveyorBelts_galley_tunnel");
            go.AddComponent<MeshRenderer>().sharedMaterial = Kitbash.Plain(stone);
        }

        private void Arrows(Transform look)
        {
            // iron chevrons on the outer face, two per side
            float olen = GapSide * Mathf.Sqrt(0.5f);
            float dist = BeltEdge + WallOut + 0.02f; // just outside the stone face, clear of it
            foreach (float z in new[] { -0.5f, 0.5f })
            {
                foreach (int dir in new[] { 1, -1 })
                {
                    // The forward axis (0, −dir, 1) tilts each arm 45° up or down, and the 0.355
                    // scale runs along it.
                    Kitbash.Place(look, "Iron",
                        new Vector3(dist, 0.55f + dir * olen, z),
                        Quaternion.LookRotation(new Vector3(0, -dir, 1), new Vector3(0, 1, dir)),
                        new Vector3(0.04f, 0.055f, 0.35500002f));
                }
            }
        }

        // The workroom: floor, side wall, back wall and ceiling, with corner poles and a beam.
        private void Room(Transform look)
        {
            // For Wide, ri is −2.9, so the floor tile starts at the back wall's inner face and at
            // the side wall's inner face (z −0.9).
            float ri = RoomBack + Thick; // the back wall's inner face
            // The walls stop at 1.9 and the ceiling tile fills 1.9 to Top. Colliders repeats this
            // 1.9, so both must change together.
            float h = 1.9f;
            Kitbash.Tile(look, "wood_floor", new Vector3(ri, 0f, -Half + 0.1f), new Vector3(-BeltEdge, Thick, Half));
            Kitbash.Tile(look, "woodwall", new Vector3(RoomBack, 0f, -Half), new Vector3(-BeltEdge, h, -Half + Thick));
            // The back wall stops 0.14 short of +Half to leave room for the corner pole at that
            // end.
            Kitbash.Tile(look, "woodwall", new Vector3(RoomBack, 0f, -Half + Thick), new Vector3(ri, h, Half - 0.14f), 1);
            Kitbash.Tile(look, "wood_floor", new Vector3(RoomBack, h, -Half), new Vector3(-BeltEdge, Top, Half));
            // Both poles are 0.14 square at the open +z edge. One stands at the belt side, just
            // inside −BeltEdge, and the other against the back wall.
            foreach (float px in new[] { -BeltEdge - 0.14f, RoomBack })
            {
                Kitbash.Fit(look, "darkwood_pole", new Vector3(px, 0f, Half - 0.14f), new Vector3(px + 0.14f, h, Half));
            }
            Kitbash.Fit(look, "darkwood_beam", new Vector3(RoomBack, h - 0.18f, Half - 0.16f), new Vector3(-BeltEdge, h, Half));
        }

        // The worktop along the back wall, with a board, a knife, ingredients and a cauldron.
        private void Worktop(Transform look, Transform details)
        {
            // The worktop runs 0.55 deep from the back wall (Wide: x −2.95 to −2.4), along z from
            // −0.95 to 0.35, with its top at 0.9.
            float x0 = RoomBack + 0.05f;
            float x1 = RoomBack + 0.6f;
            float z0 = -Half + 0.05f, z1 = 0.35f;
            float y = 0.9f;
            Kitbash.Fit(look, "piece_table", new Vector3(x0, FloorTop, z0), new Vector3(x1, y, z1), 1);
            float cx = (x0 + x1) / 2f;
            // At maps u in 0..1 along the worktop's z run on its centre line, raised 'up' above
            // the top. For example, u = 0.3 gives z = −0.56.
            Vector3 At(float u, float up) => new Vector3(cx, y + up, Mathf.Lerp(z0, z1, u));
            // the cutting board and knife
            Kitbash.Fit(details, "wood_floor", At(0.3f, 0) + new Vector3(-0.14f, 0, -0.20f), At(0.3f, 0.035f) + new Vector3(0.14f, 0, 0.20f));
            Kitbash.Item(details, "KnifeFlint", At(0.3f, 0.05f) + new Vector3(-0.05f, 0, 0.05f), 0.3f, 0, 0);
            Kitbash.Item(details, "RawMeat", At(0.32f, 0.07f), 0.22f, -60, 0);
            Kitbash.Item(details, "Onion", At(0.6f, 0.06f), 0.12f, -90, 0);
            Kitbash.Item(details, "Carrot", At(0.7f, 0.05f), 0.2f, -30, 0);
            Kitbash.Item(details, "Turnip", At(0.8f, 0.06f), 0.14f, -90, 0);
            // At u = 0.92 the cauldron centres at z ≈ 0.25, in a 0.28-square box 0.22 tall.
            Kitbash.Fit(details, "piece_cauldron", At(0.92f, 0) - new Vector3(0.14f, 0, 0.14f), At(0.92f, 0.22f) + new Vector3(0.14f, 0, 0.14f));
        }

        // Two shelf boards along the side wall, stocked with food, on two poles.
        private void Shelves(Transform look, Transform details)
        {
            // The boards run from 0.3 inside the belt side to 0.65 from the back wall (Wide: x
            // −1.3 to −2.35), 0.32 deep against the side wall's inner face.
            float shelfx0 = -BeltEdge - 0.3f;
            float shelfx1 = RoomBack + 0.65f;
            float gz0 = -Half + Thick;
            float gz1 = gz0 + 0.32f;
            string[][] rows =
            {
                new[] { "Honey", "MushroomYellow", "Tankard", "Mushroom", "Raspberry" },
                new[] { "Turnip", "piece_cauldron", "Blueberries", "Onion", "Carrot" },
            };
            // The upper board sits at 1.55, the lower at 1.15; the posts reach only to the
            // upper board.
            float[] planks = { 1.55f, 1.15f };
            float gz = (gz0 + gz1) / 2f;
            Vector3 AtReaching(float u, float up) => new Vector3(Mathf.Lerp(shelfx0, shelfx1, u), up, gz);
            for (int r = 0; r < rows.Length; r++)
            {
                float lvl = planks[r];
                var rack = rows[r];
                // shelfx1 is passed as the min corner because it is the smaller x.
                Kitbash.Fit(look, "wood_beam", new Vector3(shelfx1, lvl - 0.05f, gz0), new Vector3(shelfx0, lvl, gz1));
                for (int i = 0; i < rack.Length; i++)
                {
                    // Each row has five items, so the u values are 0.1, 0.3, 0.5, 0.7 and 0.9,
                    // each centred in an equal slot.
                    float u = (i + 0.5f) / rack.Length;
                    Vector3 at = AtReaching(u, lvl);
                    // Names with the "piece_" prefix are fitted into a 0.24-square, 0.2-tall box.
                    // The others are placed 0.09 above the board, with the fifth argument stepping
                    // by 37 per slot: −90, −53, −16, 21, 58.
                    if (rack[i].StartsWith("piece_"))
                        Kitbash.Fit(details, rack[i], at - new Vector3(0.12f, 0, 0.12f), at + new Vector3(0.12f, 0.2f, 0.12f));
                    else
                        Kitbash.Item(details, rack[i], at + Vector3.up * 0.09f, 0.18f, 37f * i - 90f, 0);
                }
            }
            // the posts carrying both boards
            foreach (float mx in new[] { 0.03f, 0.97f })
            {
                // The posts sit at 3% and 97% along the boards, 0.06 square, and rise from the
                // floor top to the upper board at 1.55.
                Kitbash.Fit(look, "darkwood_pole", AtReaching(mx, FloorTop) - new Vector3(0.03f, 0, 0.03f), AtReaching(mx, planks[0]) + new Vector3(0.03f, 0, 0.03f));
            }
        }

        // A rail under the ceiling with bunches of herbs hanging from it.
        private void Herbs(Transform details)
        {
            // The rail hangs 0.25 in from the back wall, 1.81 to 1.85 high, running z −0.7 to 0.7.
            float x = RoomBack + 0.25f;
            float y = 1.85f;
            float z0 = -0.7f;
            float z1 = 0.7f;
            Kitbash.Fit(details, "darkwood_pole", new Vector3(x - 0.02f, y - 0.04f, z0), new Vector3(x + 0.02f, y, z1));
            string[] herbs = { "Thistle", "Dandelion", "Barley", "Flax", "Thistle" };
            for (int i = 0; i < herbs.Length; i++)
            {
                // The five bunches hang at y 1.65, at z −0.56, −0.28, 0, 0.28 and 0.56, with the
                // fifth argument stepping by 25 from −90.
                Kitbash.Item(details, herbs[i],
                    new Vector3(x, y - 0.2f, Mathf.Lerp(z0, z1, (i + 0.5f) / herbs.Length)),
                    0.3f, 25f * i - 90f, 90f);
            }
        }

        private void Colliders(Transform root, int layer)
        {
            // Turns min/max corners into the centre and size Solid takes, and tags each wall with
            // BeltWall. The floor below is made without that tag.
            void Wall(Vector3 min, Vector3 max) =>
                PieceBuilder.Solid(root, "collider_galley", layer, (min + max) / 2f, max - min).AddComponent<BeltWall>();

            float railOut = BeltEdge + WallOut;
            float h = 1.9f;
            Wall(new Vector3(RailIn, 0, -Half), new Vector3(railOut, TunnelTop, Half));
            // The inner wall collider is a full box from the ground to TunnelTop; the window
            // opening has no gap in it.
            Wall(new Vector3(-BeltEdge, 0, -Half), new Vector3(-RailIn, TunnelTop, Half));
            Wall(new Vector3(-BeltEdge, TunnelTop, -Half), new Vector3(railOut, TunnelTop + TopThick, Half));
            // The side wall, the back wall and the ceiling follow, matching the tiles Room lays
            // out.
            Wall(new Vector3(RoomBack, 0, -Half), new Vector3(-BeltEdge, h, -Half + Thick));
            Wall(new Vector3(RoomBack, 0, -Half), new Vector3(RoomBack + Thick, h, Half));
            Wall(new Vector3(RoomBack, h, -Half), new Vector3(-BeltEdge, Top, Half));
            // floor (top face at 0.1)
            Vector3 lo = new Vector3(RoomBack, 0, -Half), hi = new Vector3(-BeltEdge, FloorTop, Half);
            PieceBuilder.Solid(root, "collider_galley_floor", layer, (lo + hi) / 2f, hi - lo);
        }

        // A mesh built in galley coordinates, UV'd by position so its stone courses line up
        // with the ground tile.
        private sealed class SlabMesh
        {
            /// <summary>
            /// _uv is the target rectangle in the texture; _metres is the world distance one pass
            /// across it covers.
            /// </summary>
            private readonly Rect _uv;
            private readonly float _metres;
            private readonly List<Vector3> _verts = new List<Vector3>();
            private readonly List<Vector3> _normals = new List<Vector3>();
            private readonly List<Vector2> _uvs = new List<Vector2>();
            private readonly List<int> _tris = new List<int>();

            public SlabMesh(Rect uv, float metres)
            {
                _uv = uv;
                _metres = metres;
            }

            public void Box(Vector3 min, Vector3 max)
            {
                Vector3 P(int x, int y, int z) =>
                    new Vector3(x == 0 ? min.x : max.x, y == 0 ? min.y : max.y, z == 0 ? min.z : max.z);
                // Each face gets an outward axis normal, and Quad sorts out the corner order
                // against it.
                Quad(P(1, 0, 0), P(1, 1, 0), P(1, 1, 1), P(1, 0, 1), Vector3.right);
                Quad(P(0, 0, 0), P(0, 1, 0), P(0, 1, 1), P(0, 0, 1), Vector3.left);
                Quad(P(0, 1, 0), P(1, 1, 0), P(1, 1, 1), P(0, 1, 1), Vector3.up);
                Quad(P(0, 0, 0), P(1, 0, 0), P(1, 0, 1), P(0, 0, 1), Vector3.down);
                Quad(P(0, 0, 1), P(1, 0, 1), P(1, 1, 1), P(0, 1, 1), Vector3.forward);
                Quad(P(0, 0, 0), P(1, 0, 0), P(1, 1, 0), P(0, 1, 0), Vector3.back);
            }

            // A wall between x0 and x1 with an arched window: a flat sill below, an elliptical
            // arch from spring to crown above.
            public void Window(float x0, float x1, float height, float z0, float z1,
                float half, float sill, float spring, float crown)
            {
                float rise = crown - spring;
                // Open gives the height of the arch's underside at z along a quarter-ellipse. z =
                // 0 gives Crown 0.95, z = ±half gives Spring 0.62, and z = 0.225 gives 0.62 +
                // 0.33·0.866 ≈ 0.906. Max(0, …) keeps rounding past ±half from taking a square
                // root of a negative number.
                float Open(float z) => spring + rise * Mathf.Sqrt(Mathf.Max(0f, 1f - z * z / (half * half)));
                var cuts = new List<float> { z0 };
                const int segs = 12;
                // This gives 15 cuts and 14 strips: a plain one from z0 to −half, twelve arch
                // strips, and a plain one from half to z1. It relies on z0 ≤ −half and half ≤ z1.
                for (int i = 0; i <= segs; i++) cuts.Add(-half + 2f * half * i / segs);
                cuts.Add(z1);
                for (int i = 0; i + 1 < cuts.Count; i++)
                {
                    float a = cuts[i], b = cuts[i + 1];
                    // The 0.001 slack keeps float error at the ±half cuts from marking the arch
                    // strips as plain.
                    bool arch = a >= -half - 0.001f && b <= half + 0.001f;
                    // The two side faces.
                    foreach (var (x, n) in new[] { (x0, Vector3.left), (x1, Vector3.right) })
                    {
                        if (!arch)
                            Quad(new Vector3(x, 0, a), new Vector3(x, height, a),
                                new Vector3(x, height, b), new Vector3(x, 0, b), n);
                        else
                        {
                            Quad(new Vector3(x, 0, a), new Vector3(x, sill, a),
                                new Vector3(x, sill, b), new Vector3(x, 0, b), n);
                            // The face above the opening follows the arch: its lower corners sit
                            // at Open(a) and Open(b), so each strip's edge is a straight chord of
                            // the ellipse.
                            Quad(new Vector3(x, Open(a), a), new Vector3(x, height, a),
                                new Vector3(x, height, b), new Vector3(x, Open(b), b), n);
                        }
                    }
                    // The soffit under the arch.
                    if (arch)
                    {
                        // The cross of the strip's slope with +x is perpendicular to that sloped
                        // face. Flipping it to negative y makes it face down into the opening.
                        Vector3 nn = Vector3.Cross(new Vector3(0f, Open(b) - Open(a), b - a), Vector3.right).normalized;
                        if (nn.y > 0) nn = -nn; // faces down
                        Quad(new Vector3(x0, Open(a), a), new Vector3(x1, Open(a), a),
                            new Vector3(x1, Open(b), b), new Vector3(x0, Open(b), b), nn);
                    }
                }
                // The sill top, the jambs up to the springing line, the wall's end faces and its top.
                Quad(new Vector3(x0, sill, -half), new Vector3(x1, sill, -half),
                    new Vector3(x1, sill, half), new Vector3(x0, sill, half), Vector3.up);
                // The jambs at −half and +half face +z and −z, inward toward the opening, and run
                // only from the sill to the springing line.
                foreach (var (z, n) in new[] { (-half, Vector3.forward), (half, Vector3.back) })
                    Quad(new Vector3(x0, sill, z), new Vector3(x1, sill, z),
                        new Vector3(x1, spring, z), new Vector3(x0, spring, z), n);
                foreach (var (zz, n) in new[] { (z0, Vector3.back), (z1, Vector3.forward) })
                    Quad(new Vector3(x0, 0, zz), new Vector3(x1, 0, zz),
                        new Vector3(x1, height, zz), new Vector3(x0, height, zz), n);
                Quad(new Vector3(x0, height, z0), new Vector3(x1, height, z0),
                    new Vector3(x1, height, z1), new Vector3(x0, height, z1), Vector3.up);
            }

            private void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal)
            {
                // vi is the first new vertex's index, since each quad appends four vertices and
                // indexes them from there.
                int vi = _verts.Count;
                foreach (Vector3 p in new[] { a, b, c, d })
                {
                    _verts.Add(p);
                    _normals.Add(normal);
                    // project onto the two axes other than the normal's dominant one
                    Vector3 dom = new Vector3(
                        Mathf.Abs(normal.x), Mathf.Abs(normal.y), Mathf.Abs(normal.z));
                    // Quads facing mostly along x take (z, y), those facing along y take (x, z),
                    // and the rest take (x, y). Ties go to x, then y, so the sloped soffit faces
                    // use whichever of y or z is larger.
                    Vector2 q = dom.x >= dom.y && dom.x >= dom.z ? new Vector2(p.z, p.y)
                        : dom.y >= dom.z ? new Vector2(p.x, p.z) : new Vector2(p.x, p.y);
                    // With a 2 m pitch, a point with q = (−1, 0) lands at rect.min + size·(0,
                    // 0.5). Values outside 0..1 are not wrapped.
                    _uvs.Add(_uv.min + Vector2.Scale(_uv.size, (q + Vector2.one) / _metres));
                }
                // If the corners' turn points against the given normal, the triangles are emitted
                // in reverse order. This keeps the winding on the normal's side whichever rotation
                // the caller listed the corners in.
                bool keep = Vector3.Dot(Vector3.Cross(b - a, c - a), normal) >= 0f;
                _tris.AddRange(keep ? new[] { vi, vi + 1, vi + 2, vi, vi + 2, vi + 3 }
                    : new[] { vi, vi + 2, vi + 1, vi, vi + 3, vi + 2 });
            }

            public Mesh Done(string name)
            {
                var m = new Mesh { name = name };
                m.SetVertices(_verts);
                m.SetNormals(_normals);
                m.SetUVs(0, _uvs);
                m.SetTriangles(_tris, 0);
                // Tangents are computed after the normals and UVs are set, because they are
                // derived from both.
                m.RecalculateTangents();
                m.RecalculateBounds();
                return m;
            }
        }
    }
}

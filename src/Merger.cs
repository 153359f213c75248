using System.Collections.Generic;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ConveyorBelts
{
    /// <summary>The merger: an arch a belt runs through, where items of the same kind collect instead
    /// of lining up. An item that rides under it waits there, the ones of its kind behind it catch up
    /// and stack into it, and the waiting one then goes on.</summary>
    public class Merger : MonoBehaviour
    {
        public const string Label = "Merger";

        /// <summary>
        /// Each merger owns its arch; Stands is cleared on destroy so belts holding the arch stop
        /// using it.
        /// </summary>
        internal readonly Arch Arch = new Arch();

        /// <summary>
        /// Only mergers with a valid network view are added, so the list matches the ones that are
        /// really placed.
        /// </summary>
        internal static readonly List<Merger> All = new List<Merger>();

        private ZNetView _nview;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
        }

        private void Start()
        {
            // Prefabs and ghosts without a valid network view are never registered and never touch
            // the runs.
            if (!_nview || !_nview.IsValid())
                return;
            All.Add(this);
            // A loaded merger stands where belts already run, so their paths learn their arches here.
            Runs.Touch(transform.position);
        }

        private void OnDestroy()
        {
            Arch.Stands = false;
            // Touches the runs only when this merger was registered, so a ghost going away changes
            // nothing.
            if (All.Remove(this))
                // The belts that ran under its arch learn that it is gone.
                Runs.Touch(transform.position);
        }
    }

    /// <summary>Build, menu, model and placement rules of the merger.</summary>
    internal static class MergerPiece
    {
        /// <summary>
        /// The posts stand at plus and minus PostX, so with Post = 0.08 the bar spans 2 * 0.94 +
        /// 0.08 = 1.96.
        /// </summary>
        private const float PostX = 0.94f;      // roughly the belt's own width apart
        private const float Post = 0.08f;
        private static readonly float BarY = 1.1500001f;
        private const float Bar = 0.10f;        // beam depth

        /// <summary>Registers the merger's build and placement entries.</summary>
        public static void Register()
        {
            // Without the vanilla beam there is nothing to build from, so the piece is not
            // registered at all.
            if (!PieceBuilder.Beam(out var mesh, out var materials))
            {
                Jotunn.Logger.LogError("Merger not registered: a vanilla part is missing (see warnings above)");
                return;
            }
            // A darker material for the band and the mark.
            var marks = new[]
            {
                new Material(materials[0])
                {
                    name = "conveyormerger_dark",
                    color = Color.Lerp(Color.black, materials[0].color, 0.3f)
                }
            };

            var piece = PieceBuilder.New("piece_conveyormerger", Merger.Label,
                "A small arch for a belt. An item that rides under it waits there while items of its " +
                "kind behind it catch up and stack into it. Items merge only at a merger.");

            var prefab = piece.PiecePrefab;
            var root = prefab.transform;

            // The vanilla part stripped down to the bar's box.
            var bar = PieceBuilder.Strip(prefab);
            var layer = bar.gameObject.layer;
            PieceBuilder.SetBox(bar, new Vector3(0, BarY, 0), Quaternion.identity,
                new Vector3(2 * PostX + Post, Bar, Post));

            // The arch: two posts and the bar across them.
            var arch = new GameObject("Merger").transform;
            arch.SetParent(root, false);
            // The posts go up to the underside of the bar: 1.15 - 0.05 = 1.10 tall, centred at
            // 0.55.
            var height = BarY - Bar / 2;
            foreach (var side in new[] { -1f, 1f })
            {
                PieceBuilder.Box(arch, "post", mesh, materials,
                    new Vector3(side * PostX, height / 2, 0), new Vector3(Post, height, Post));
                // Each post gets its own collider on the bar's layer so the arch blocks at its
                // posts and not between them.
                PieceBuilder.Solid(root, "collider_post", layer,
                    new Vector3(side * PostX, height / 2, 0), new Vector3(Post, height, Post));
            }
            PieceBuilder.Box(arch, "bar", mesh, materials,
                new Vector3(0, BarY, 0), new Vector3(2 * PostX + Post, Bar, Post));

            // A crate on the bar with a darker band around it, and a darker mark under the bar.
            PieceBuilder.Box(arch, "crate", mesh, materials,
                new Vector3(0, BarY + Bar / 2 + 0.20f / 2, 0), new Vector3(0.36f, 0.20f, 0.24f));
            PieceBuilder.Box(arch, "band", mesh, marks,
                new Vector3(0, BarY + Bar / 2 + 0.20f / 2, 0), new Vector3(0.38f, 0.06f, 0.26f));
            // Sits 0.01 below the bar and 0.01 deeper on each side so it shows and does not
            // flicker with the bar's faces.
            PieceBuilder.Box(arch, "mark", mesh, marks,
                new Vector3(0, BarY - Bar / 2 - 0.01f, 0), new Vector3(0.30f, 0.02f, Post + 2 * 0.01f));

            // Snap points on the belt's own ports, facing the belts on either side.
            foreach (var side in new[] { -1f, 1f })
                PieceBuilder.SnapPoint(root, new Vector3(side, -0.10f, 0));

            // The component goes on the prefab so every placed copy registers itself in Start.
            prefab.AddComponent<Merger>();
            PieceBuilder.Add(piece, arch);
        }
    }
}

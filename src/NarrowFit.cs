using System.Collections.Generic;
using UnityEngine;

namespace ConveyorBelts
{
    /// <summary>Whether an item is narrow enough to ride the narrowed belts: over the belt itself and
    /// around the corners, where it must stay within the corner's reach.</summary>
    internal static class NarrowFit
    {
        private const float Width = 1f;         // over only the belt itself
        private const float Radius = 0.5f;      // of the metal's arc
        private const float CornerReach = 1.1f; // the outer corner
        private const string Log = "Wood";
        private const float LogHalf = 0.65f;    // the log's half length on the narrowed belts

        private static readonly Dictionary<ItemKind, (float across, float along)> Sizes
            = new Dictionary<ItemKind, (float across, float along)>();

        private static readonly List<Renderer> Renderers = new List<Renderer>();

        /// <summary>Whether an item of the kind, with the data's scale, rides the narrowed belts.</summary>
        public static bool Fits(ItemKind kind, ItemDrop.ItemData data)
        {
            // The log is drawn short on the narrowed belts.
            if (kind.Name == Log)
                return true;
            // Trophies never fit, whatever their size.
            if (data.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Trophy)
                return false;
            // Measured once per kind.
            if (!Sizes.TryGetValue(kind, out var size))
                Sizes[kind] = size = Measure(kind);

            var scale = data.GetScale();
            // A plain mean of the three axes, so a scale of (1, 1, 2) grows both measures by 4/3.
            var factor = (scale.x + scale.y + scale.z) / 3;
            return Fits(size.across * factor, size.along * factor, kind.Turns);
        }

        /// <summary>How much of its length an item is drawn at: the log shortened on the narrowed belts,
        /// every other item whole.</summary>
        internal static float Drawn(RidingItem item)
        {
            // Only logs on narrow belts are shortened: with a half length of 1.3 they are drawn at
            // 0.65 / 1.3 = 0.5.
            return item.Path != null && item.Path.Belt.Narrow && item.Kind?.Name == Log
                ? Mathf.Min(1f, LogHalf / item.Half)
                : 1f;
        }

        /// <summary>Fits for an item's measures across and along the belt, at any scale.</summary>
        internal static bool Fits(float across, float along, bool turns)
        {
            // Across is a half width, so an item 0.4 across its middle takes 0.8 of the belt's 1.0
            // and fits.
            if (2 * across > Width)
                return false;
            // A turning item reaches to the far corner of its box from the belt's middle: across
            // 0.3 and along 0.5 give sqrt(0.8² + 0.5²) ≈ 0.94, within 1.1.
            var reach = turns
                ? Mathf.Sqrt((0.5f + across) * (0.5f + across) + along * along)
                : Radius + across;
            return reach <= CornerReach;
        }

        /// <summary>How far across and along the belt the item's drawn meshes reach from its middle, at
        /// a scale of one, as it lies on the belt. An item that does not turn gets the diagonal both
        /// ways. Renderers far from the item count for nothing.</summary>
        private static (float across, float along) Measure(ItemKind kind)
        {
            // The kind's own half sizes are a floor; meshes can only widen them.
            var extents = new Vector3(kind.Half[0], kind.Half[1], kind.Half[2]);
            var root = kind.Prefab.transform;
            var inverse = root.worldToLocalMatrix;
            var scale = root.lossyScale;

            // LOD groups list every level's renderers; only the first level counts.
            var later = new HashSet<Renderer>();
            foreach (var group in kind.Prefab.GetComponentsInChildren<LODGroup>(true))
            {
                var levels = group.GetLODs();
                for (var i = 1; i < levels.Length; ++i)
                    foreach (var renderer in levels[i].renderers)
                        if (renderer)
                            later.Add(renderer);
            }

            // Inactive children are skipped; the shared list is refilled by the call, so it is not
            // safe to use from two places at once.
            kind.Prefab.GetComponentsInChildren(false, Renderers);
            foreach (var drawn in Renderers)
            {
                if (!drawn.enabled || later.Contains(drawn))
                    continue;
                var mesh = drawn is SkinnedMeshRenderer skinned ? skinned.sharedMesh
                    : drawn is MeshRenderer && drawn.TryGetComponent<MeshFilter>(out var filter)
                        ? filter.sharedMesh : null;
                if (!mesh)
                    continue;
                var matrix = inverse * drawn.transform.localToWorldMatrix;
                var bounds = mesh.bounds;
                // A part far from the item takes no say.
                if (ItemKind.Far(Vector3.Scale(matrix.MultiplyPoint3x4(bounds.center), scale)))
                    continue;
                for (var i = 0; i < 8; ++i)
                {
                    var corner = bounds.center
                        + Vector3.Scale(bounds.extents, new Vector3((i & 1) == 0 ? -1 : 1,
                            (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // Each corner of the mesh box is measured along the kind's own axes from its
                    // centre, in the prefab's scale.
                    var point = Vector3.Scale(matrix.MultiplyPoint3x4(corner), scale) - kind.Center;
                    for (var n = 0; n < 3; ++n)
                        extents[n] = Mathf.Max(extents[n], Mathf.Abs(Vector3.Dot(point, kind.Axes[n])));
                }
            }

            var laid = kind.LaidAlong(Quaternion.identity);
            var across = 0f;
            var along = 0f;
            for (var n = 0; n < 3; ++n)
            {
                // Each axis adds its share of the side turned across and along the belt, so a box
                // turned 45° is counted at about 0.71 of each side.
                var axis = laid * kind.Axes[n];
                across += Mathf.Abs(axis.x) * extents[n];
                along += Mathf.Abs(axis.z) * extents[n];
            }
            if (kind.Turns)
                return (across, along);
            // An item that does not turn may lie any way round, so both measures take the full
            // diagonal: 0.3 and 0.4 give 0.5.
            var diagonal = Mathf.Sqrt(across * across + along * along);
            return (diagonal, diagonal);
        }
    }
}

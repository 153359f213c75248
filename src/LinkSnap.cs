/*
 * Gives chest and machine prefabs hidden snap points, placed from their measured collider
 * footprint, and hooks the game's closest-snap-point search so placement pairs those points with
 * links. AddSnapPoints measures each prefab with Footprint, records it in Footprints and attaches
 * a holder of points through AddPoints. Patch resolves four private Player fields and installs
 * SnapToLinks as a postfix; any failed step logs a warning and leaves snapping to the game. The
 * postfix tells a chest or machine ghost by its holder child and a link ghost by its Link
 * component. It then offers the closest in-reach pair between link points and holder points.
 */
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConveyorBelts
{
    /// <summary>
    ///  Where chests and machines can go. They snap onto a link, and a link snaps onto a built chest
    ///  or machine.
    /// </summary>
    internal static class LinkSnap
    {
        /// <summary>
        /// The holder's name is the marker: SnapToLinks finds it with Find on the ghost and on each
        /// nearby piece, so only children with exactly this name count.
        /// </summary>
        public const string HolderName = "ConveyorBelts_LinkSnapPoints";
        private const string PointName = "ConveyorBelts_LinkSnap";
        /// <summary>
        /// Colliders whose bottom lies less than this above the lowest bottom join the footprint;
        /// with a floor of 0, a part starting at 0.4 counts and one at 0.6 does not.
        /// </summary>
        private const float FootReach = 0.5f;
        /// <summary>
        /// Null until Bind runs; SnapToLinks only stops on an explicit false, so snapping stays on
        /// before the config is bound.
        /// </summary>
        public static ConfigEntry<bool> Enabled;
        /// <summary>
        /// Accessors into Player's private scratch lists, set by Patch; SnapToLinks calls them
        /// without checking, so it must only run after every lookup succeeded.
        /// </summary>
        private static AccessTools.FieldRef<Player, List<Transform>> _ghostPoints;
        private static AccessTools.FieldRef<Player, List<Transform>> _nearPoints;
        private static AccessTools.FieldRef<Player, List<Piece>> _nearPieces;
        /// <summary>
        /// Read as the index of a hand-picked ghost point; a negative value is treated as no manual
        /// choice.
        /// </summary>
        private static AccessTools.FieldRef<Player, int> _manualPoint;

        public static void Bind(ConfigFile config)
        {
            // Defaults to on, under the Building section with the key SnapToLinks.
            Enabled = config.Bind(
                "Building",
                "SnapToLinks",
                true,
                "Chests and machines snap onto a link's roof and beside its sides, and a link snaps to a built"
                    + " chest or machine. Off: they place freely next to links too. They never snap to anything"
                    + " else.");
        }
        /// <summary>
        ///  Adds a holder with a point for each position. A holder's name is what tells the patch which
        ///  pieces snap to links.
        /// </summary>
        public static void AddPoints(Transform root, IEnumerable<Vector3> points)
        {
            Transform holder = new GameObject(HolderName).transform;
            // Parenting with worldPositionStays false leaves the holder at the root's origin, so
            // each point's local position is measured in the root's own space.
            holder.SetParent(root, false);
            foreach (Vector3 point in points)
            {
                Transform snap = new GameObject(PointName).transform;
                snap.SetParent(holder, false);
                snap.localPosition = point;
            }
        }

        /// <summary>
        ///  Gives every chest and machine prefab a point just below the middle of its footprint and one
        ///  below the middle of each of its four sides.
        /// </summary>
        public static void AddSnapPoints()
        {
            foreach (string name in Link.Machines.Concat(Link.Chests))
            {
                GameObject prefab = PrefabManager.Instance.GetPrefab(name);
                // A missing prefab gets no points and no Footprints entry, and the loop moves on
                // to the next name.
                if (!prefab)
                {
                    Jotunn.Logger.LogWarning($"Link: {name} not found, it gets no snap points");
                    continue;
                }
                Bounds footprint = Footprint(prefab.transform);
                Footprints[name] = footprint;
                // Points sit at a fixed 0.1 below the root's origin rather than at the footprint's
                // bottom. A footprint from (-1, 0, -0.5) to (1, 1, 0.5) gives (0, -0.1, 0), then
                // (-1, -0.1, 0), (1, -0.1, 0), (0, -0.1, -0.5) and (0, -0.1, 0.5).
                float low = -0.1f;
                Vector3 middle = footprint.center;
                AddPoints(prefab.transform, new[]
                {
                    new Vector3(middle.x, low, middle.z),
                    new Vector3(footprint.min.x, low, middle.z),
                    new Vector3(footprint.max.x, low, middle.z),
                    new Vector3(middle.x, low, footprint.min.z),
                    new Vector3(middle.x, low, footprint.max.z)
                });
            }
        }

        /// <summary>
        ///  The piece's footprint in its own space: the extent of every collider, corners projected
        ///  through their own transform, grounded at the lowest collider. A piece with no colliders gets
        ///  an empty footprint.
        /// </summary>
        private static Bounds Footprint(Transform root)
        {
            // Multiplied with each collider's localToWorldMatrix below, this maps collider space
            // straight into root space, so the prefab's world placement does not affect the
            // result.
            Matrix4x4 toRoot = root.worldToLocalMatrix;
            List<Bounds> extents = new List<Bounds>();
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                // Triggers are skipped, so only solid shapes shape the footprint.
                if (collider.isTrigger)
                {
                    continue;
                }
                Bounds size;
                switch (collider)
                {
                    case BoxCollider box:
                        size = new Bounds(box.center, box.size);
                        break;
                    // A mesh collider without a shared mesh falls through to the default case and
                    // adds nothing.
                    case MeshCollider mesh when mesh.sharedMesh:
                        size = mesh.sharedMesh.bounds;
                        break;
                    case SphereCollider sphere:
                        size = new Bounds(sphere.center, Vector3.one * sphere.radius * 2f);
                        break;
                    case CapsuleCollider capsule:
                        // The capsule becomes a cube whose side is the larger of its diameter and
                        // height, covering it whatever its direction; radius 0.5 and height 3 give
                        // a cube of side 3.
                        size = new Bounds(capsule.center, Vector3.one * Mathf.Max(capsule.radius * 2f, capsule.height));
                        break;
                    default:
                        // Any other collider type contributes nothing.
                        continue;
                }
                Matrix4x4 fromCollider = toRoot * collider.transform.localToWorldMatrix;
                Bounds shape = default;
                // Bits 0, 1 and 2 of the corner pick the sign on x, y and z, so corner 5 is (+, -,
                // +). Projecting all eight corners keeps rotated or scaled colliders covered by an
                // axis-aligned box in root space.
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 point = fromCollider.MultiplyPoint3x4(size.center + Vector3.Scale(size.extents,
                        new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1)));
                    if (corner == 0)
                    {
                        // The first corner seeds a zero-size box; encapsulating into a default
                        // Bounds would also pull in the origin.
                        shape = new Bounds(point, Vector3.zero);
                    }
                    else
                    {
                        shape.Encapsulate(point);
                    }
                }
                extents.Add(shape);
            }
            if (extents.Count == 0)
            {
                // With no usable collider the footprint is zero-sized at the origin, so all five
                // points in AddSnapPoints land on (0, -0.1, 0).
                return default;
            }
            float floor = extents.Min(b => b.min.y);
            // First always finds a part, because the part holding the floor satisfies the test
            // itself; encapsulating that part again in the loop changes nothing.
            Bounds footprint = extents.First(b => b.min.y < floor + FootReach);
            foreach (Bounds part in extents)
            {
                // Parts starting higher up, such as a roof, are left out, so the footprint
                // describes the base.
                if (part.min.y < floor + FootReach)
                {
                    footprint.Encapsulate(part);
                }
            }
            return footprint;
        }

        /// <summary>
        ///  Lets the chest and machine bars pick a link for their point.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            Patch(harmony, "FindClosestSnapPoints");
        }

        /// <summary>
        ///  Patches the named snap method of Player, and returns why that failed, or null.
        /// </summary>
        internal static string Patch(Harmony harmony, string method)
        {
            // Matches the overload by its exact parameter types, including the two by-reference
            // Transforms, and requires a bool return so the postfix's __result fits.
            System.Reflection.MethodInfo original = AccessTools.Method(
                typeof(Player),
                method,
                new[] { typeof(Transform), typeof(float), typeof(Transform).MakeByRefType(), typeof(Transform).MakeByRefType(), typeof(List<Piece>) });
            string error = null;
            if (original is null || original.ReturnType != typeof(bool))
            {
                error = $"Player.{method} not found";
            }
            else if (!Field("m_tempSnapPoints1", out _ghostPoints)
                || !Field("m_tempSnapPoints2", out _nearPoints)
                || !Field("m_tempPieces", out _nearPieces)
                || !Field("m_manualSnapPoint", out _manualPoint))
            {
                error = "a snap field of Player not found";
            }
            else
            {
                try
                {
                    harmony.Patch(
                        original,
                        prefix: null,
                        postfix: new HarmonyMethod(typeof(LinkSnap), nameof(SnapToLinks)) { priority = Priority.High });
                }
                catch (Exception exception)
                {
                    error = $"the patch failed: {exception.Message}";
                }
            }
            if (error != null)
            {
                // Each failure is logged once here, and the same text is returned; null means the
                // patch is in place.
                Jotunn.Logger.LogWarning($"LinkSnap: {error}. Chests and machines will not snap to links.");
            }
            return error;
        }

        /// <summary>
        /// Scratch set for the link-ghost scan, cleared before and after each use so no piece
        /// references linger between calls.
        /// </summary>
        private static readonly HashSet<Piece> Seen = new HashSet<Piece>();
        /// <summary>
        ///  The measured footprints, by prefab name.
        /// </summary>
        internal static readonly Dictionary<string, Bounds> Footprints = new Dictionary<string, Bounds>();

        private static bool Field<T>(string name, out AccessTools.FieldRef<Player, T> field)
        {
            System.Reflection.FieldInfo found = AccessTools.Field(typeof(Player), name);
            // The field type must equal T exactly; otherwise the accessor stays null and the
            // lookup counts as failed.
            field = found is not null && found.FieldType == typeof(T) ? AccessTools.FieldRefAccess<Player, T>(found) : null;
            return field is not null;
        }

        /// <summary>
        ///  Keeps a snap a chest or machine already has to a link, or a link already has to a chest or
        ///  machine. Otherwise it offers the closest pair of points between a chest or machine and a
        ///  link within reach, when that is closer than what the game found.
        /// </summary>
        private static void SnapToLinks(
            Player __instance,
            Transform ghost,
            float maxSnapDistance,
            ref Transform a,
            ref Transform b,
            ref bool __result,
            bool __runOriginal)
        {
            // If a prefix skipped the original, its result is left alone; a missing ghost or an
            // explicit false setting also leave the game's answer.
            if (!__runOriginal || Enabled?.Value == false || !ghost)
            {
                return;
            }
            Transform holder = ghost.Find(HolderName);
            // A ghost with neither a holder nor a Link is not ours, and the game's result stands.
            if (!holder && !ghost.GetComponent<Link>())
            {
                return;
            }
            int manual = _manualPoint(__instance);
            List<Transform> ghostPoints = _ghostPoints(__instance);
            // Kept means the game's target point b has a parent that is a Link when the ghost is a
            // chest or machine, or a parent carrying a holder when the ghost is a link.
            bool kept = __result && a && b && b.parent && (holder
                ? (bool)b.parent.GetComponent<Link>()
                : (bool)b.parent.Find(HolderName));
            // Only a result that is not kept sets the bar: if the game found a pair 1.2 apart,
            // only closer link pairs replace it. Otherwise best starts at float.MaxValue, and any
            // pair within reach wins.
            float best = __result && !kept && a && b ? Vector3.Distance(a.position, b.position) : float.MaxValue;
            Transform bestA = null;
            Transform bestB = null;
            void Try(Transform piece, Transform point)
            {
                // A pair must lie within maxSnapDistance and be strictly closer than the best so
                // far; on a tie the earlier pair stays.
                float distance = Vector3.Distance(piece.position, point.position);
                if (distance <= maxSnapDistance && distance < best)
                {
                    best = distance;
                    bestA = piece;
                    bestB = point;
                }
            }
            if (holder)
            {
                if (manual >= 0)
                {
                    // A hand-picked point on a chest or machine ghost leaves the game's choice
                    // untouched.
                    return;
                }
                Transform last = null;
                bool link = false;
                foreach (Transform point in _nearPoints(__instance))
                {
                    if (!point)
                    {
                        continue;
                    }
                    // Consecutive points usually share a parent, so the Link check runs once per
                    // parent; a point counts only when its direct parent has a Link.
                    if (point.parent != last)
                    {
                        last = point.parent;
                        link = last && last.GetComponent<Link>();
                    }
                    if (!link)
                    {
                        continue;
                    }
                    for (int at = 0; at < holder.childCount; at++)
                    {
                        // Every holder point of the ghost is tried against every link point, so a
                        // becomes the ghost's point and b the link's.
                        Try(holder.GetChild(at), point);
                    }
                }
            }
            else
            {
                Seen.Clear();
                foreach (Piece piece in _nearPieces(__instance))
                {
                    // Seen skips a piece that appears more than once in the game's list.
                    if (!piece || !Seen.Add(piece))
                    {
                        continue;
                    }
                    Transform links = piece.transform.Find(HolderName);
                    if (!links)
                    {
                        continue;
                    }
                    for (int at = 0; at < links.childCount; at++)
                    {
                        Transform point = links.GetChild(at);
                        if (manual >= 0)
                        {
                            // A manual index outside the ghost's point list adds no candidate.
                            if (manual < ghostPoints.Count)
                            {
                                Try(ghostPoints[manual], point);
                            }
                        }
                        else
                        {
                            foreach (Transform mine in ghostPoints)
                            {
                                Try(mine, point);
                            }
                        }
                    }
                }
                Seen.Clear();
            }
            // Nothing in reach beat the bar, so a, b and __result keep what the game returned.
            if (!bestA)
            {
                return;
            }
            a = bestA;
            b = bestB;
            // The new pair always reports success, even when the game had found nothing.
            __result = true;
        }
    }
}

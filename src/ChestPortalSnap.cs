/*
 * Re-poses the chest portal's placement ghost each time the game updates it, through a Harmony
 * postfix on Player.UpdatePlacementGhost. Patch must run first: it binds Player.PieceRayTest to a
 * delegate and installs SnapGhost, and if either step fails it only logs a warning, leaving the
 * ghost as the game placed it. SnapGhost aims with that delegate and blends the hit normal with
 * the camera into an outward direction. Mount turns that direction into a spot on the hit piece's
 * combined mesh bounds from LocalBounds, and Taken probes that spot for another portal.
 */
using System;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Jotunn;

namespace ConveyorBelts
{
    /// <summary>
    /// Snaps the chest portal's placement ghost to the chest or link it is
    /// aimed at and keeps it valid there, unless another portal already
    /// holds that spot; aimed anywhere else, the ghost is not valid.
    /// </summary>
    internal static class ChestPortalSnap
    {
        /// <summary>Player.PieceRayTest, the game's own aim test.</summary>
        private delegate bool RayTest(Player player, out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider water, bool inWater);
        /// <summary>
        /// Assigned only in Patch, before the postfix is installed, so SnapGhost can call it
        /// without a null check.
        /// </summary>
        private static RayTest _rayTest;

        /// <summary>The mount spot for one host: on the piece, at the face toward outward.</summary>
        public static bool Mount(GameObject host, Vector3 outward, out Vector3 position, out Quaternion rotation)
        {
            position = Vector3.zero;
            rotation = Quaternion.identity;
            if (ChestPortal.KindOf(host) == ChestPortal.HostKind.None)
            {
                return false;
            }
            // The host's mesh bounds, in the host's own space.
            Transform from = host.transform;
            Bounds bounds = LocalBounds(host);
            Vector3 d = from.InverseTransformDirection(outward);
            bool onChest = ChestPortal.KindOf(host) == ChestPortal.HostKind.Chest;
            // A chest uses whichever of its x or z faces the direction points at more, with ties
            // going to z. Any other host only ever uses an x face. Mathf.Sign gives 1 for zero, so
            // d = (0.3, 0, -0.8) on a chest picks (0, 0, -1), and on a link it picks (1, 0, 0).
            Vector3 horizontal = (onChest && Mathf.Abs(d.x) <= Mathf.Abs(d.z)) ? new Vector3(0f, 0f, Mathf.Sign(d.z)) : new Vector3(Mathf.Sign(d.x), 0f, 0f);
            Vector3 local = bounds.center;
            // On a chest the height is taken from the bounds centre. On other hosts it is a fixed
            // local height.
            local.y = onChest ? bounds.center.y + (Utils.GetPrefabName(host) == "piece_chest_wood" ? -0.085f : -0.1f) : 0.74f;
            if (horizontal.x != 0f)
            {
                local.x = horizontal.x > 0f ? bounds.max.x : bounds.min.x;
            }
            else
            {
                local.z = horizontal.z > 0f ? bounds.max.z : bounds.min.z;
            }
            if (!onChest)
            {
                // On non-chest hosts the mount is pushed a little past the face along the same
                // direction.
                local += horizontal * 0.04f;
            }
            position = from.TransformPoint(local);
            // The ghost's forward points out of the chosen face, in world space.
            rotation = Quaternion.LookRotation(from.TransformDirection(horizontal), Vector3.up);
            return true;
        }

        /// <summary>
        /// Merges every child mesh that has a renderer, skipping materials whose shader name
        /// contains "Snow", into one box in the host's local space. When no mesh qualifies, it
        /// returns default bounds with a zero centre and zero size.
        /// </summary>
        private static Bounds LocalBounds(GameObject go)
        {
            Transform from = go.transform;
            bool any = false;
            Bounds bounds = default;
            foreach (var filter in go.GetComponentsInChildren<MeshFilter>())
            {
                var renderer = filter.GetComponent<MeshRenderer>();
                if (!renderer || !filter.sharedMesh || renderer.sharedMaterial && renderer.sharedMaterial.shader.name.Contains("Snow"))
                {
                    continue;
                }
                Bounds local = filter.sharedMesh.bounds;
                for (int i = 0; i < 8; i++)
                {
                    // The bits of i pick the sign on each axis, so i = 5 (binary 101) is the
                    // corner at +x, -y, +z.
                    Vector3 corner = local.center + Vector3.Scale(local.extents,
                        new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1));
                    // The point goes through world space so the child's own rotation and scale
                    // count.
                    Vector3 point = from.InverseTransformPoint(filter.transform.TransformPoint(corner));
                    if (!any)
                    {
                        // The first corner seeds the box, so the default bounds at the origin are
                        // never encapsulated.
                        bounds = new Bounds(point, Vector3.zero);
                        any = true;
                    }
                    else
                    {
                        bounds.Encapsulate(point);
                    }
                }
            }
            return bounds;
        }

        /// <summary>
        /// Adds the postfix that snaps the ghost, and warns when the game's
        /// methods it relies on are not found or the patch fails.
        /// </summary>
        public static void Patch(Harmony harmony)
        {
            MethodInfo target = AccessTools.Method(typeof(Player), "UpdatePlacementGhost", new[] { typeof(bool) });
            MethodInfo aim = AccessTools.Method(typeof(Player), "PieceRayTest");
            string problem = null;
            // The return type is checked because the RayTest delegate returns bool.
            if (target == null || aim == null || aim.ReturnType != typeof(bool))
            {
                problem = "Player.UpdatePlacementGhost or Player.PieceRayTest not found";
            }
            else
            {
                try
                {
                    // If binding throws, Patch is never reached and the catch reports the failure.
                    _rayTest = AccessTools.MethodDelegate<RayTest>(aim);
                    harmony.Patch(target, postfix: new HarmonyMethod(typeof(ChestPortalSnap), nameof(SnapGhost)));
                }
                catch (Exception e)
                {
                    problem = "the patch failed: " + e.Message;
                }
            }
            if (problem != null)
            {
                Jotunn.Logger.LogWarning($"ChestPortalSnap: {problem}. The chest portal's ghost will not snap to its host.");
            }
        }

        /// <summary>After the game has posed and validated the ghost: stand it on the chest or link aimed at, valid when free and blocked when taken.</summary>
        static void SnapGhost(Player __instance, GameObject ___m_placementGhost, ref Player.PlacementStatus ___m_placementStatus)
        {
            GameObject ghost = ___m_placementGhost;
            // Only the active ghost whose name matches the chest portal prefab is touched.
            if (!ghost || !ghost.activeSelf || ghost.name != Prefabs.ChestPortal)
            {
                return;
            }
            bool hit = _rayTest(__instance, out _, out Vector3 normal, out Piece piece, out _, out _, false);
            Transform camera = GameCamera.instance ? GameCamera.instance.transform : null;
            // The camera term decides when the normal flattens to nothing. For example, with a hit
            // normal of (0, 1, 0) on a top face and a camera forward of (0, -0.5, 0.8), outward is
            // (0, 0, -0.4).
            Vector3 outward = Flat(normal) + 0.5f * (camera ? Flat(-camera.forward) : Vector3.zero);
            if (hit && piece && Mount(piece.gameObject, outward, out var position, out var rotation))
            {
                ghost.transform.SetPositionAndRotation(position, rotation);
                // Only Invalid is raised to Valid; any other status the game set is kept.
                if (___m_placementStatus == Player.PlacementStatus.Invalid)
                {
                    ___m_placementStatus = Player.PlacementStatus.Valid;
                }
                // Probes 0.1 in front of the mount point, along the ghost's forward.
                if (Taken(position + rotation * Vector3.forward * 0.1f, ghost) && ___m_placementStatus == Player.PlacementStatus.Valid)
                {
                    ___m_placementStatus = Player.PlacementStatus.MoreSpace;
                }
            }
            else if (___m_placementStatus == Player.PlacementStatus.Valid)
            {
                // Aimed anywhere other than a host, a Valid status is turned to Invalid.
                ___m_placementStatus = Player.PlacementStatus.Invalid;
            }
            // The red highlight follows the final status, after this method's changes.
            ghost.GetComponent<Piece>().SetInvalidPlacementHeightlight(___m_placementStatus != Player.PlacementStatus.Valid);
        }

        private static Vector3 Flat(Vector3 v)
        {
            return new Vector3(v.x, 0f, v.z);
        }

        /// <summary>A chest portal already in that spot, so the ghost stops saying valid.</summary>
        private static bool Taken(Vector3 at, GameObject ghost)
        {
            // Any collider within 0.05 whose parents hold a ChestPortalLook, other than the ghost
            // itself, counts as taken.
            foreach (Collider hit in Physics.OverlapSphere(at, 0.05f))
            {
                ChestPortalLook look = hit.GetComponentInParent<ChestPortalLook>();
                if (look && look.gameObject != ghost)
                {
                    return true;
                }
            }
            return false;
        }
    }
}

using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ConveyorBelts
{
    /// <summary>
    /// A belt run's end, where anything that falls in is gone.
    ///
    /// While powered, the client owning an item inside the bin's opening, or in the zone along
    /// its far wall, destroys it. No grass grows inside a bin.
    /// </summary>
    public class TrashBin : MonoBehaviour
    {
        /// <summary>Half the width across the opening.</summary>
        public const float HalfWidth = 1f;
        public const float HalfDepth = 0.5f;
        public const float LowRim = 0.3f;
        public const float HighRim = 0.7f;
        public const float VanishY = 0.25f;

        private const float Inset = 0.06f;   // the walls' thickness, kept out of the zones
        private const float ZoneBottom = -0.2f;  // how far below the floor the zones reach

        private const float FarSlab = 0.15f;   // the far zone's depth along the back wall
        private static int _itemMask;   // the physical "item" layer

        #region Bin

        private ZNetView _nview;
        private PowerNode _power;

        /// <summary>Every bin in the world.</summary>
        private static readonly List<TrashBin> Bins = new List<TrashBin>();

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _power = GetComponent<PowerNode>();
            // The mask is found once and shared; 0 means not yet looked up.
            if (_itemMask == 0) _itemMask = LayerMask.GetMask("item");
        }

        public bool Powered => _power && _power.Powered;

        private void Start()
        {
            if (!_nview || !_nview.IsValid()) return;
            // Only networked bins are listed, so an unplaced ghost never blocks grass or
            // creatures.
            Bins.Add(this);
            ResetGrass();
        }

        private void OnDestroy()
        {
            // Grass is reset only for a bin that was listed, so ghosts never clear it.
            if (Bins.Remove(this)) ResetGrass();
        }

        /// <summary>Keeps grass from growing inside a bin.</summary>
        public static void Patch(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(ClutterSystem), "GetGroundInfo"),
                postfix: new HarmonyMethod(typeof(TrashBin), nameof(GetGroundInfoPostfix)));
        }

        private static void GetGroundInfoPostfix(ref bool __result, ref Vector3 point)
        {
            // Ground already rejected needs no bin check.
            if (!__result) return;

            foreach (TrashBin bin in Bins)
            {
                if (bin && bin.Covers(point)) { __result = false; return; }
            }
        }
        public bool Covers(Vector3 ground) =>
            (ground - transform.position).sqrMagnitude <= 6f
            && Mathf.Abs(transform.InverseTransformPoint(ground).x) < 1.15f
            && Mathf.Abs(transform.InverseTransformPoint(ground).z) < 0.65f
            && transform.InverseTransformPoint(ground).y > -1.5f
            && transform.InverseTransformPoint(ground).y < 1f;

        private void ResetGrass()
        {
            // Radius 1.5 m reaches the bin's 1 m half length.
            if (ClutterSystem.instance) ClutterSystem.instance.ResetGrass(transform.position, 1.5f);
        }

        private void FixedUpdate()
        {
            // The power flag is read directly; a bin without a PowerNode would fail here, unlike
            // the Powered property.
            if (!_nview || !_nview.IsValid() || !_power.Powered) return;

            DeleteItemsIn(ZoneCenter, ZoneHalf);
            DeleteItemsIn(FarCenter, FarHalf);
        }

        /// Destroys every item in a local box that this client owns.
        private void DeleteItemsIn(Vector3 center, Vector3 half)
        {
            int count = Physics.OverlapBoxNonAlloc(transform.TransformPoint(center), half, Hits,
                transform.rotation, _itemMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < count; i++)
            {
                Rigidbody body = Hits[i].attachedRigidbody;
                if (!body || !body.TryGetComponent(out ItemDrop item)) continue;

                ZNetView view = item.GetComponent<ZNetView>();
                // Only the owner destroys, so two clients never destroy the same drop.
                if (view && view.IsValid() && view.IsOwner()) ZNetScene.instance.Destroy(item.gameObject);
            }
        }

        /// Whether a move from one point to another comes within radius of a bin's run while
        /// drawing nearer to it.
        public static bool Blocks(Vector3 from, Vector3 to, float radius)
        {
            foreach (TrashBin bin in Bins)
            {
                if (!bin) continue;
                float distance = bin.Distance(to);
                // Only an approach is blocked, so something already at a bin can still move away.
                if (distance < radius && distance < bin.Distance(from)) return true;
            }
            return false;
        }

        /// <summary>Whether a world point is inside a bin.</summary>
        public static bool Holds(Vector3 world) => At(world);

        /// <summary>The one a world point is in, if any.</summary>
        public static TrashBin At(Vector3 world)
        {
            foreach (TrashBin bin in Bins)
            {
                // A point more than 3 m from a bin's centre is skipped before the transform.
                if (!bin || (world - bin.transform.position).sqrMagnitude > 9f) continue;
                Vector3 local = bin.transform.InverseTransformPoint(world);
                if (Mathf.Abs(local.x) < HalfWidth && Mathf.Abs(local.z) < HalfDepth
                    && local.y > ZoneBottom && local.y < HighRim + 1f) return bin;
            }
            return null;
        }

        /// <summary>How far a point lies outside the space a bin's run stops in.</summary>
        private float Distance(Vector3 world)
        {
            Vector3 local = transform.InverseTransformPoint(world);
            // Clamping to the stop box gives the nearest point in it; the difference is 0 inside
            // the box.
            Vector3 shortfall = Vector3.Max(StopMin, Vector3.Min(StopMax, local)) - local;
            return shortfall.magnitude;
        }

        private static readonly Vector3 ZoneCenter = new Vector3(0f, (ZoneBottom + VanishY) / 2f, 0f);
        /// <summary>
        /// Example: 0.94 by 0.225 by 0.44 half extents, from 0.06 m walls and -0.2 to 0.25 m
        /// heights.
        /// </summary>
        private static readonly Vector3 ZoneHalf = new Vector3(HalfWidth - Inset, (VanishY - ZoneBottom) / 2f, HalfDepth - Inset);
        /// <summary>
        /// The far zone is a 0.15 m slab against the back wall, up to the high rim, catching items
        /// pushed against it.
        /// </summary>
        private static readonly Vector3 FarCenter = new Vector3(0f, (ZoneBottom + HighRim) / 2f, HalfDepth - Inset - FarSlab / 2f);
        private static readonly Vector3 FarHalf = new Vector3(HalfWidth - Inset, (HighRim - ZoneBottom) / 2f, FarSlab / 2f);
        private static readonly Vector3 StopMin = new Vector3(-1f, -0.5f, -0.5f);
        private static readonly Vector3 StopMax = new Vector3(1f, 2.5f, 0.5f);
        /// <summary>
        /// Beyond 32 overlaps, the rest wait for a later physics step.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[32];

        #endregion
    }
}

/*
 * Sits on each belt piece, lays out the world-space paths that items ride along, and keeps the
 * riding items in the piece's ZDO. Awake gathers sibling components and hooks the belt's Choice
 * delegate. Start runs only once the network view is valid, and it builds the paths from the
 * mover's turn and size, registers with Runs, Hands and Sync, then loads saved items. Save writes
 * a stamped snapshot of the items on the paths, and Load and Read rebuild them, dropping unknown
 * kinds. TakenDown and OnDestroy unregister, and TakenDown first turns items into real objects
 * when this client owns the view.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using GUIFramework;
using HarmonyLib;
using Jotunn;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;
using Logger = Jotunn.Logger;

namespace ConveyorBelts
{
    public class BeltPaths : MonoBehaviour
    {
        internal const string Key = "conveyorbelts_riding";

        /// <summary>
        /// Margin added to the zone box sideways, below, and at the top limit in InZone, and to x
        /// and z in ZoneBounds.
        /// </summary>
        private const float SideReach = 0.3f;
        /// <summary>
        /// ZDO field that holds the snapshot of riding items.
        /// </summary>
        private static readonly int KeyHash = Key.GetStableHashCode();
        private static readonly Vector3 ZoneCenter = new Vector3(0f, 0.74f, 0f);

        /// <summary>
        /// Scratch lists shared by every piece: Records receives what Load reads, and Saving is
        /// cleared before and after each write.
        /// </summary>
        private static readonly List<Runs.Record> Records = new List<Runs.Record>();
        private static readonly List<Runs.Record> Saving = new List<Runs.Record>();

        internal ZNetView View;
        internal BeltMover Mover;
        internal PowerNode Power;
        internal Transform Frame;
        internal float SoonAt;
        internal Vector3 Middle;

        internal readonly Belt Belt = new Belt();
        internal float SavedAt = -100f;
        /// <summary>
        /// Ids of the items written by the last save or restored by Load; while it is non-empty,
        /// Save still writes even with no items.
        /// </summary>
        internal readonly List<int> SavedIds = new List<int>();
        /// <summary>
        /// ZDO data revision right after the last save or load, with CopyStamp as that snapshot's
        /// stamp.
        /// </summary>
        internal uint Revision;
        internal long CopyStamp;
        private ZDO _zdo;
        private bool _gone;
        private ItemFilter _filter;

        internal Path[] Paths { get => Belt.Paths; set => Belt.Paths = value; }

        internal float Speed { get => Belt.Speed; set => Belt.Speed = value; }
        internal bool Moved { get => Belt.Moved; set => Belt.Moved = value; }
        internal const float Shared = 1f;

        private void Awake()
        {
            View = GetComponent<ZNetView>();
            Mover = GetComponent<BeltMover>();
            Power = GetComponent<PowerNode>();
            _filter = GetComponent<ItemFilter>();

            Belt.Piece = this;
            Belt.Choice = Choose;
        }

        private void Start()
        {
            // Without a valid view or mover, _zdo stays null, so OnDestroy, Save and TakenDown
            // return at once.
            if (!View || !View.IsValid() || !Mover)
            {
                return;
            }
            _zdo = View.GetZDO();
            Frame = Mover.Frame ? Mover.Frame : transform;
            Middle = Frame.TransformPoint(ZoneCenter);

            if (Mover.Narrow) Belt.Fit = NarrowFit.Fits;
            // Paths must exist before registering and loading, since Load puts items onto Paths by
            // index.
            BuildPaths();

            Runs.Register(this);
            Hands.Register(this);
            Sync.Register(this);
            Load();
        }

        private void OnDestroy()
        {
            if (_zdo == null) return;
            // Saves only when the piece was not taken down, ZDOMan still holds this very ZDO, this
            // client owns it, and items moved since the last save.
            if (!_gone && ZDOMan.instance != null &&
                ReferenceEquals(ZDOMan.instance.GetZDO(_zdo.m_uid), _zdo) && _zdo.IsOwner() && Moved)
            {
                Save();
            }
            Runs.Unregister(this);
            _zdo = null;
        }

        private void BuildPaths()
        {
            // Just over the belt.
            const float Top = BeltPiece.TopY;

            Vector3 up = Frame.up;
            int turn = Mover.Turn;
            // Straight piece with one line along local z; Direction picks the entry end, so half 1
            // and Direction -1 run from z=1 to z=-1.
            if (turn == 0)
            {
                float half = Mover.HalfSize.z;
                float side = Mover.Direction;
                Paths = new[]
                {
                    Path.Line(Belt, 0, up,
                        Frame.TransformPoint(new Vector3(0f, Top, -side * half)),
                        Frame.TransformPoint(new Vector3(0f, Top, side * half)))
                };
                return;
            }
            // Path index 1 is the branch, matching the 1 that Choose returns; it leaves at z=0
            // toward x=turn.
            if (_filter)
            {
                // Two paths: straight through, and one that turns off at the middle.
                Paths = new[]
                {
                    Path.Line(Belt, 0, up,
                        Frame.TransformPoint(new Vector3(0f, Top, -1f)),
                        Frame.TransformPoint(new Vector3(0f, Top, 1f))),
                    Path.Line(Belt, 1, up,
                        Frame.TransformPoint(new Vector3(0f, Top, -1f)),
                        Frame.TransformPoint(new Vector3(0f, Top, 0f)),
                        Frame.TransformPoint(new Vector3(turn, Top, 0f))),
                };
                return;
            }

            // A corner: one quarter arc.
            Vector3 forward = Frame.forward;
            // Corner arc of radius HalfSize.z, starting at local (turn·radius, Top, -radius).
            float radius = Mover.HalfSize.z;
            Paths = new[]
            {
                Path.Quarter(Belt, up,
                    Frame.TransformPoint(new Vector3(turn * radius, Top, -radius)),
                    Frame.right * (-turn), forward, radius)
            };
        }

        // Whether a point is over this piece.
        internal bool InZone(Vector3 point, float endReach = 0f, float over = 1.25f)
        {
            // Box test in local space around ZoneCenter; with half.y 0.2 and over 1.25, the top
            // limit is min(0.8, 0.95) = 0.8.
            Vector3 local = Frame.InverseTransformPoint(point) - ZoneCenter;
            Vector3 half = Mover.HalfSize;
            return Mathf.Abs(local.x) <= half.x + SideReach &&
                   Mathf.Abs(local.z) <= half.z + endReach &&
                   local.y >= -half.y - SideReach &&
                   local.y <= Mathf.Min(half.y + 0.6f, over - SideReach);
        }

        // World bounds of the zone box, side reach included.
        internal Bounds ZoneBounds()
        {
            // Corners lie on the zone centre's plane, so the world box gains height only when the
            // frame is tilted.
            Vector3 extents = Mover.HalfSize + new Vector3(SideReach, 0f, SideReach);
            var bounds = new Bounds(Frame.TransformPoint(ZoneCenter), Vector3.zero);
            for (int i = 0; i < 4; ++i)
            {
                // Bit 0 of i picks the x sign and bit 1 the z sign, so i from 0 to 3 gives all
                // four corners.
                Vector3 corner = ZoneCenter + new Vector3((i & 1) == 0 ? -extents.x : extents.x, 0f,
                    (i & 2) == 0 ? -extents.z : extents.z);
                bounds.Encapsulate(Frame.TransformPoint(corner));
            }
            return bounds;
        }

        // A filter sends the kinds that do not go straight onto its turning path.
        internal int Choose(RidingItem item) => Choose(item.Kind.Name);

        internal int Choose(string kind)
        {
            // Gives 1 only for a present, valid filter that does not pass this kind straight, and
            // 0 in every other case, so plain belts always use path 0.
            return _filter && _filter.Valid && !_filter.KindGoesStraight(kind) ? 1 : 0;
        }

        internal bool IsFilter => Belt.IsFilter;

        internal RidingItem Coming => Belt.Coming;
        internal float ComingAt => Belt.ComingAt;

        // Mid-turn, or just sent an item down the turn.
        internal bool Turning()
        {
            if (!IsFilter) return false;
            if (Paths[1].Items.Count > 0) return true;
            // Also counts the latest incoming item for 0.25 s after it arrives, if it would be
            // sent down path 1.
            return Coming != null && Coming.Path != null && Time.time - ComingAt < 0.25f && Choose(Coming) == 1;
        }

        internal bool Owner => _zdo != null && _zdo.IsOwner();
        internal bool HasOwner => _zdo != null && _zdo.HasOwner();
        internal ZDO Zdo => _zdo;

        internal void TakenDown()
        {
            if (_zdo == null) return;
            // Set before anything else so OnDestroy will not save this piece afterwards.
            _gone = true;
            if (View && View.IsValid() && View.IsOwner())
            {
                foreach (Path path in Paths)
                {
                    // Walked from the end, so every item is still visited if MakeReal removes it
                    // from the list.
                    for (int i = path.Items.Count - 1; i >= 0; --i)
                    {
                        Runs.MakeReal(path.Items[i], Vector3.zero, true);
                    }
                }
            }
            Runs.Unregister(this);
            _zdo = null;
        }

        internal void Save()
        {
            if (_zdo == null || !_zdo.IsOwner()) return;

            int count = 0;
            foreach (Path path in Paths)
            {
                count += path.Items.Count;
            }

            // The moved flag and save time are updated even when nothing is written; SoonAt is
            // cleared once its time has passed.
            Moved = false;
            SavedAt = Time.time;
            if (SoonAt > 0f && Time.time >= SoonAt) SoonAt = 0f;

            // Skips the write when there are no items, nothing was saved before and no field
            // exists; once items were saved, an empty snapshot is written to replace them.
            if (count == 0 && SavedIds.Count == 0 && _zdo.GetByteArray(KeyHash) == null) return;


            // One stamp is shared by the snapshot, each item and CopyStamp, and the listing is
            // dropped while SavedIds is rebuilt.
            long stamp = Runs.Stamp();
            Runs.Unlist(this);
            SavedIds.Clear();
            Saving.Clear();
            foreach (Path path in Paths)
            {
                foreach (RidingItem item in path.Items)
                {
                    Saving.Add(new Runs.Record { Id = item.Id, Path = path.Index, Place = item.Place,
                        Moving = item.Speed > 0.001f, From = item.From, Data = item.Item });
                    item.Stamp = stamp;
                    SavedIds.Add(item.Id);
                }
            }

            Runs.List(this);
            _zdo.Set(KeyHash, Snapshot.Write(stamp, Saving));
            Saving.Clear();
            // Read after Set, so it includes this write.
            Revision = _zdo.DataRevision;
            CopyStamp = stamp;
        }

        private void Load()
        {
            Revision = _zdo.DataRevision;
            // Without a readable snapshot nothing is restored, though Revision is already
            // recorded.
            if (!Read(out long stamp, Records)) return;
            CopyStamp = stamp;

            // Runs.Local derives seconds from the stamp and the owner's id, and each item gets
            // these when loaded.
            long seconds = Runs.Local(stamp, _zdo.GetOwner());
            foreach (Runs.Record item in Records)
            {
                // Index 1 is used only when the piece has a second path; anything else goes onto
                // path 0.
                Runs.Load(item.Id, item.Data, item.From, Paths[item.Path == 1 && Paths.Length > 1 ? 1 : 0],
                    item.Place, stamp, seconds);
                SavedIds.Add(item.Id);
            }
            Runs.List(this);

            // A client that does not own the piece but sees an owner asks for fresh state.
            if (!_zdo.IsOwner() && _zdo.HasOwner())
            {
                View.InvokeRPC("conveyorbelts_fresh");
            }
        }


        // Reads the saved items; a record whose kind does not exist here is left out.
        internal bool Read(out long stamp, List<Runs.Record> records)
        {
            // A null ZDO passes a null array to Snapshot.Read.
            if (!Snapshot.Read(_zdo?.GetByteArray(KeyHash), out stamp, records)) return false;
            for (int i = records.Count - 1; i >= 0; --i)
            {
                Runs.Record item = records[i];
                GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(item.Prefab) : null;
                // Walked backwards so RemoveAt does not shift records that have not been checked
                // yet.
                if (!prefab || !prefab.TryGetComponent(out ItemDrop drop))
                {
                    Logger.LogWarning($"A riding item on {name} is of a kind this game does not know " +
                                      $"(hash {item.Prefab}): left out");
                    records.RemoveAt(i);
                    continue;
                }
                // Restores the prefab reference and shared item data from the live prefab.
                item.Data.m_dropPrefab = prefab;
                item.Data.m_shared = drop.m_itemData.m_shared;
                // Single-path pieces force every record onto path 0.
                if (Paths.Length == 1) item.Path = 0;
                records[i] = item;
            }
            return true;
        }
    }
}

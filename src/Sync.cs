using HarmonyLib;
using Logger = Jotunn.Logger;
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ConveyorBelts
{
    /// How items riding a belt are shared between machines.
    ///
    ///  - worked on: one RPC, Send, with the item and where it rides;
    ///  - taken off: one RPC, SendOff, to remove an item on every other client;
    ///  - stacked: one RPC, SendStack, with a stack's new size;
    ///  - a client that does not own a belt copies the record its ZDO carries (Poll);
    ///  - anyone: one request, Fresh, for restating that record.
    ///
    /// Nothing is sent when the game runs alone.
    internal static class Sync
    {
        internal const string EventRpc = "conveyorbelts_riding";
        internal const string FreshRpc = "conveyorbelts_fresh";

        private const byte On = 1;
        private const byte Off = 2;
        private const byte Stack = 3;

        internal static int Sent;       // RPCs sent
        internal static int Heard;      // RPCs this machine actually read
        internal static int Copies;     // ZDOs whose record it copied in

        internal static void Register(BeltPaths piece)
        {
            // Every piece registers both RPCs under fixed names, so all machines must run this for
            // each belt piece.
            piece.View.Register<ZPackage>(EventRpc, (sender, pkg) => Hear(piece, sender, pkg));
            piece.View.Register(FreshRpc, _ => Runs.Fresh(piece));
        }

        /// Whether this machine speaks for the piece: its owner, or anyone while it has none.
        internal static bool Speaks(BeltPaths piece) => piece.Owner || !piece.HasOwner;

        private static bool Valid(BeltPaths piece) =>
            piece && piece.View && piece.View.IsValid();

        /// <summary>
        /// A server with no peers counts as alone; a client always has the server as a peer.
        /// </summary>
        internal static bool Alone => ZNet.instance == null ||
            ZNet.instance.IsServer() && ZNet.instance.GetPeers().Count == 0;

        /// Handing an item onward to the other clients. Nothing is sent alone, nobody to tell.
        /// Position and turn are where the item was on this machine.
        internal static void SendOn(RidingItem item, Vector3 position, Quaternion turn)
        {
            BeltPaths piece = item.Path?.Piece;
            if (!Valid(piece) || Alone) return;

            ZPackage pkg = new ZPackage();
            pkg.Write(On);
            pkg.Write(item.Id);
            // The path index goes as one byte, so a piece must keep fewer than 256 paths for it to
            // arrive whole.
            pkg.Write((byte)item.Path.Index);
            pkg.Write(item.Place);
            // A stopped or near-stopped item is sent with the belt's speed, so the far copy does
            // not sit still.
            pkg.Write(item.Speed > 0.001f ? item.Speed : piece.Speed);
            pkg.Write(item.From);
            pkg.Write(item.Source);             // the drop this copy was made from
            pkg.Write(position);
            pkg.Write(turn);
            pkg.Write(Runs.Now);                // the schedule's clock
            pkg.Write(Snapshot.ItemFormat);     // the item data's format, for loading it on the far side
            // Written last so the far side reads every fixed field before the item data.
            item.Item.Save(pkg);
            Send(piece, pkg);
        }

        /// Taking an item off: picked up, or knocked off the far end.
        internal static void SendOff(BeltPaths piece, int id)
        {
            if (!Valid(piece) || Alone) return;

            ZPackage pkg = new ZPackage();
            pkg.Write(Off);
            pkg.Write(id);
            Send(piece, pkg);
        }

        /// A stack's size decided on this client.
        internal static void SendStack(BeltPaths piece, int id, int stack)
        {
            if (!Valid(piece) || Alone) return;

            ZPackage pkg = new ZPackage();
            pkg.Write(Stack);
            pkg.Write(id);
            pkg.Write(stack);
            Send(piece, pkg);
        }

        private static void Send(BeltPaths piece, ZPackage pkg)
        {
            Sent++;
            // Sent to everybody, including this machine; Hear drops its own echo by session id.
            piece.View.InvokeRPC(ZNetView.Everybody, EventRpc, pkg);
        }

        private static void Hear(BeltPaths piece, long sender, ZPackage pkg)
        {
            // A piece with no paths has nowhere to put the item, so the message is dropped unread.
            if (sender == ZDOMan.GetSessionID() || !Valid(piece) || piece.Paths.Length == 0) return;
            Heard++;

            byte kind = pkg.ReadByte();
            // Every kind starts with its id, so the id is read before the switch.
            int id = pkg.ReadInt();
            switch (kind)
            {
                case On:
                    HearOn(piece, sender, id, pkg);
                    break;
                case Off:
                    RidingItem gone = Runs.Find(id);
                    // An item not yet known is still marked gone, so a late On for it can be
                    // turned away.
                    if (gone == null) { Runs.Gone(id); break; }
                    Runs.Remove(gone);
                    Riding.WentOff?.Invoke(id, null);
                    break;
                case Stack:
                    RidingItem piled = Runs.Find(id);
                    // The stack is applied with false, so hearing a size does not send it on
                    // again.
                    if (piled != null) Runs.SetStack(piled, pkg.ReadInt(), false);
                    break;
            }
        }

        private static void HearOn(BeltPaths piece, long sender, int id, ZPackage pkg)
        {
            int index = pkg.ReadByte();
            float place = pkg.ReadSingle();
            float speed = pkg.ReadSingle();
            ZDOID from = pkg.ReadZDOID();
            ZDOID source = pkg.ReadZDOID();
            Vector3 position = pkg.ReadVector3();
            Quaternion turn = pkg.ReadQuaternion();
            long clock = pkg.ReadLong();
            // The format byte written by SendOn says how to load the item data that follows.
            Version.Item format = (Version.Item)pkg.ReadByte();
            ItemDrop.ItemData data = new ItemDrop.ItemData();
            int hash = ItemDrop.ItemData.Load(pkg, data, format);

            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            if (!prefab || !prefab.TryGetComponent(out ItemDrop dropped))
            {
                Logger.LogWarning($"A riding item sent onto {piece} is of a kind this game does not know (hash {hash}): left out");
                return;
            }
            data.m_dropPrefab = prefab;         // how chests and the riding items find it again
            data.m_shared = dropped.m_itemData.m_shared;

            bool known = Runs.Find(id) != null;
            // Clamping keeps a stale index from a piece with fewer paths inside the array.
            if (Runs.Heard(id, piece.Paths[Mathf.Clamp(index, 0, piece.Paths.Length - 1)], place, speed,
                    from, source, position, turn, clock, sender, data) == null | known)
                return;

            GameObject real = source.IsNone() || !ZNetScene.instance ? null :
                ZNetScene.instance.FindInstance(source);
            ItemDrop sourceDrop = real ? real.GetComponent<ItemDrop>() : null;
            if (real) real.SetActive(false);    // hides the drop this copy was made from
            Riding.CameOn?.Invoke(sourceDrop, id);
        }

        /// Copies in the record of every piece whose ZDO another client changed.
        internal static void Poll()
        {
            IReadOnlyList<BeltPaths> all = Runs.AllPieces;
            for (int i = 0; i < all.Count; i++)
            {
                BeltPaths piece = all[i];
                ZDO zdo = piece ? piece.Zdo : null;
                // Matching revisions mean nothing changed since the last copy, so the ZDO is not
                // read again.
                if (zdo == null || zdo.DataRevision == piece.Revision) continue;

                piece.Revision = zdo.DataRevision;
                // The owner's record is its own; a repeated clock means the same record came back
                // with an unrelated change.
                if (zdo.IsOwner() || !piece.Read(out long clock, Records) || clock == piece.CopyStamp) continue;

                piece.CopyStamp = clock;
                Copies++;
                Runs.Copy(piece, clock, zdo.GetOwner(), Records);
            }
        }

        /// <summary>
        /// Shared buffer, refilled by each Read; Poll runs on one thread and uses it before the
        /// next read.
        /// </summary>
        private static readonly List<Runs.Record> Records = new List<Runs.Record>();
    }
}

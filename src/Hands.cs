/*
 * Lets the local player hover and pick up items riding on belts, which have no world objects of
 * their own. Each LateUpdate it gathers riding items near the player, keeps the 32 nearest, and
 * places pooled trigger boxes on them; each box carries an item id. Taking is a request and reply.
 * Ask sends the take request to the owner of the belt piece, or runs it locally if the piece has
 * no owner. Take saves the item into a package and removes it from the belt, and Given rebuilds it
 * as a real drop and picks it up. A console command broadcasts a routed call that turns all riding
 * items into real drops on every client.
 */
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace ConveyorBelts
{
    // every loaded item on a belt near the player, as a collider you can hover and pick up
    internal static class Hands
    {
        /// <summary>
        /// Per-piece RPCs, registered on each belt's view by Register.
        /// </summary>
        private const string TakeRpc = "conveyorbelts_take";
        private const string GiveRpc = "conveyorbelts_give";
        /// <summary>
        /// Routed RPC, registered once per ZRoutedRpc instance.
        /// </summary>
        private const string DropRpc = "ConveyorBelts_Drop";
        private const int MaxColliders = 32;
        /// <summary>
        /// Items up to one unit past interact distance get a box.
        /// </summary>
        private const float ReachMargin = 1f;
        /// <summary>
        /// Keeps each box side at least 0.1 so flat items can still be hovered.
        /// </summary>
        private const float MinSide = 0.1f;
        /// <summary>
        /// One take request per item per second.
        /// </summary>
        private const float AskAgain = 1f;
        private static readonly List<HoverItem> Colliders = new List<HoverItem>();
        private static readonly List<RidingItem> Near = new List<RidingItem>();
        /// <summary>
        /// Item id to time of last request; cleared whole when it passes 256 entries.
        /// </summary>
        private static readonly Dictionary<int, float> Asked = new Dictionary<int, float>();
        /// <summary>
        /// Reads the player's private static auto-pickup switch.
        /// </summary>
        private static readonly AccessTools.FieldRef<bool> AutoPickupOn = AccessTools.StaticFieldRefAccess<bool>(AccessTools.Field(typeof(Player), "m_enableAutoPickup"));
        private static Transform _root;
        /// <summary>
        /// Remembers which ZRoutedRpc instance holds the drop handler, so a new instance gets it
        /// registered again.
        /// </summary>
        private static ZRoutedRpc _registered;
        public static void Init(GameObject host)
        {
            host.AddComponent<HandsDriver>();
            CommandManager.Instance.AddConsoleCommand(new DropCommand());
        }
        internal static void Register(BeltPaths piece)
        {
            // Must run for each belt piece; either piece may answer for an item.
            piece.View.Register<int, bool>(TakeRpc, (sender, id, auto) => Take(piece, sender, id, auto));
            piece.View.Register<ZPackage>(GiveRpc, (sender, pkg) => Given(pkg));
        }
        internal static void Late()
        {
            if (ZRoutedRpc.instance != null && ZRoutedRpc.instance != _registered)
            {
                _registered = ZRoutedRpc.instance;
                _registered.Register(DropRpc, DropHere);
            }
            Player player = Player.m_localPlayer;
            // With no player or no riding items, every box is hidden.
            if (!player || Riding.Count == 0) { Place(0); return; }
            Vector3 eye = player.m_eye ? player.m_eye.position : player.transform.position + Vector3.up * 1.6f;
            Runs.ItemsNear(eye, player.m_maxInteractDistance + ReachMargin, Near);
            if (Near.Count > MaxColliders) // keep the closest
            {
                // Sorted by squared distance from the eye, then cut to the first 32.
                Near.Sort((a, b) => { Vector3 ax = a.Middle - eye, bx = b.Middle - eye; return ax.sqrMagnitude.CompareTo(bx.sqrMagnitude); });
                Near.RemoveRange(MaxColliders, Near.Count - MaxColliders);
            }
            Place(Near.Count);
            AutoPickup(player);
        }
        private static void Place(int count)
        {
            // When the root is missing, the pool and Asked are dropped; the root is only rebuilt
            // once boxes are needed.
            if (!_root) { Colliders.Clear(); Asked.Clear(); if (count == 0) return; _root = new GameObject("ConveyorBelts_Hands").transform; }
            while (Colliders.Count < count) Colliders.Add(NewCollider());
            for (int i = 0; i < Colliders.Count; i++)
            {
                HoverItem hover = Colliders[i];
                // Spare boxes are hidden and get Id 0, so they point at no item.
                if (i >= count) { if (hover.gameObject.activeSelf) hover.gameObject.SetActive(false); hover.Id = 0; continue; }
                RidingItem one = Near[i];
                ItemKind kind = one.Kind;
                hover.Id = one.Id;
                // Item rotation times the kind's axis frame, so the box sides line up with the
                // item's half extents.
                hover.transform.SetPositionAndRotation(one.Middle, one.Rotation * Quaternion.LookRotation(kind.Axes[2], kind.Axes[1]));
                hover.Box.size = new Vector3(Mathf.Max(kind.Half[0] * 2f * one.Scale, MinSide), Mathf.Max(kind.Half[1] * 2f * one.Scale, MinSide), Mathf.Max(kind.Half[2] * 2f * one.Scale, MinSide));
                if (!hover.gameObject.activeSelf) hover.gameObject.SetActive(true);
            }
        }
        private static HoverItem NewCollider()
        {
            // Uses the item layer, like real dropped items.
            GameObject go = new GameObject("riding_item_hover") { layer = LayerMask.NameToLayer("item") };
            go.transform.SetParent(_root, false);
            HoverItem hover = go.AddComponent<HoverItem>();
            hover.Box = go.AddComponent<BoxCollider>();
            hover.Box.isTrigger = true;
            go.SetActive(false);
            return hover;
        }
        internal static bool Ask(RidingItem item, bool auto)
        {
            ZNetView view = item.Path?.Piece.View;
            if (!view || !view.IsValid()) return false;
            // A repeat inside AskAgain is refused and returns false.
            if (Asked.TryGetValue(item.Id, out float at) && Time.time - at < AskAgain) return false;
            if (Asked.Count > 256) Asked.Clear();
            Asked[item.Id] = Time.time;
            // With an owner, the request goes to that owner; otherwise this client acts as owner
            // with its own session id.
            if (view.GetZDO().HasOwner()) view.InvokeRPC(TakeRpc, item.Id, auto);
            else Take(item.Path.Piece, ZDOMan.GetSessionID(), item.Id, auto);
            return true;
        }
        private static void Take(BeltPaths piece, long sender, int id, bool auto)
        {
            RidingItem item = Riding.Find(id);
            if (item == null || item.Path == null) return;
            BeltPaths belt = item.Path.Piece;
            // Refused when the item's belt piece has an owner other than this client; this piece
            // may differ from the one called.
            if (!belt.View || !belt.View.IsValid() || belt.View.GetZDO().HasOwner() && !belt.Owner) return;
            ZPackage pkg = new ZPackage();
            // Field order here must match the reads in Given.
            pkg.Write(id);
            pkg.Write(auto);
            pkg.Write(item.Position);
            pkg.Write(item.Rotation);
            pkg.Write(item.From);
            pkg.Write(Snapshot.ItemFormat);
            item.Item.Save(pkg);
            Runs.Remove(item);
            Sync.SendOff(belt, id);
            bool local = sender == ZDOMan.GetSessionID();
            // For a remote taker, local listeners learn the item left with no drop here.
            if (!local) Riding.WentOff?.Invoke(id, null);
            // Locally the package is rewound and read at once; otherwise it goes back to the
            // sender.
            if (local) { pkg.SetPos(0); Given(pkg); }
            else piece.View.InvokeRPC(sender, GiveRpc, pkg);
        }
        private static void Given(ZPackage pkg)
        {
            int id = pkg.ReadInt();
            bool auto = pkg.ReadBool();
            Vector3 point = pkg.ReadVector3();
            Quaternion rot = pkg.ReadQuaternion();
            ZDOID from = pkg.ReadZDOID();
            var version = (Version.Item)pkg.ReadByte();
            ItemDrop.ItemData data = new ItemDrop.ItemData();
            int hash = ItemDrop.ItemData.Load(pkg, data, version);
            Asked.Remove(id);
            RidingItem copy = Riding.Find(id);
            // Removes any copy still on the taker's belt.
            if (copy != null) Runs.Remove(copy);
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            // An unknown kind is logged and the item is lost.
            if (!prefab || !prefab.TryGetComponent(out ItemDrop original)) { Jotunn.Logger.LogWarning($"A riding item taken from a belt is of a kind this game does not know (hash {hash}): lost"); return; }
            data.m_dropPrefab = prefab;
            // Shared data comes from the prefab, not from the package.
            data.m_shared = original.m_itemData.m_shared;
            ItemDrop dropped = ItemDrop.DropItem(data, 0, point, rot);
            // Records the item's source on the new drop.
            if (!from.IsNone()) dropped.GetComponent<ZNetView>().GetZDO().Set(Link.FromKey, from);
            Riding.WentOff?.Invoke(id, dropped);
            Player player = Player.m_localPlayer;
            // Picks it up at once so it lands in the inventory.
            if (player && !player.IsDead()) player.Pickup(dropped.gameObject, !auto, false);
        }
        private static void AutoPickup(Player player)
        {
            // Runs only with the belt option and the game's auto-pickup both on, for a live,
            // non-teleporting player.
            if (BeltPickup.FromBelts == null || !BeltPickup.FromBelts.Value || !AutoPickupOn() || player.IsTeleporting() || player.IsDead()) return;
            Vector3 eye = player.transform.position + Vector3.up;
            float range = player.m_autoPickupRange;
            Inventory inventory = player.GetInventory();
            foreach (RidingItem item in Near) // Near is this frame's capped list anyway
            {
                if ((item.Middle - eye).sqrMagnitude > range * range) continue;
                if (!item.Kind.Prefab.TryGetComponent(out ItemDrop drop) || !drop.m_autoPickup) continue;
                // Skips items that would not fit or would go over carry weight, so no request is
                // sent for them.
                if (!inventory.CanAddItem(item.Item, -1) || item.Item.GetWeight(-1) + inventory.GetTotalWeight() > player.GetMaxCarryWeight()) continue;
                Ask(item, true);
            }
        }
        /// <summary>
        /// Runs on every client that gets the routed call.
        /// </summary>
        private static void DropHere(long sender)
        {
            // Belts stop taking items for the rest of the session.
            Runs.Landing = false;
            int made = 0;
            // A copy is walked because MakeReal and Remove change Riding.All.
            foreach (RidingItem copy in new List<RidingItem>(Riding.All))
            {
                if (copy.Path == null) continue;
                ZNetView view = copy.Path.Piece.View;
                if (view && view.IsValid())
                {
                    // Items on pieces this client owns or on unowned pieces become real; the rest
                    // are only removed here, since their owners convert them.
                    if (copy.Path.Piece.Owner || !view.GetZDO().HasOwner()) { Runs.MakeReal(copy, Vector3.zero, true); made++; continue; }
                }
                Runs.Remove(copy);
            }
            Jotunn.Logger.LogInfo($"conveyor_drop: {made} riding items are real items now; belts take no items until the game restarts");
            if (Player.m_localPlayer) Player.m_localPlayer.Message(MessageHud.MessageType.Center, $"{made} riding items dropped. Belts take no items until you restart the game.");
        }
        private class DropCommand : ConsoleCommand
        {
            public override string Name => "conveyor_drop";
            public override string Help => "turns every loaded item on a belt into a real item, in every player's game, and stops belts from taking items until the game restarts. Run it before you go back to Conveyor Belts 0.5.0, or the items on belts are lost.";
            public override void Run(string[] args)
            {
                if (ZRoutedRpc.instance == null) { Console.instance.Print("conveyor_drop only works in a world"); return; }
                // Ensures this client has the handler before broadcasting.
                if (_registered != ZRoutedRpc.instance) { _registered = ZRoutedRpc.instance; _registered.Register(DropRpc, DropHere); }
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, DropRpc);
                Console.instance.Print("conveyor_drop: riding items dropped. Save and quit before you go back to 0.5.0.");
            }
        }
    }

    internal class HandsDriver : MonoBehaviour
    {
        /// <summary>
        /// Drives Hands once per frame, after movement.
        /// </summary>
        private void LateUpdate() => Hands.Late();
    }

    internal sealed class Hold
    {
        public Arch Arch;
        public float At;
    }

    internal class HoverItem : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// 0 marks a hidden box with no item.
        /// </summary>
        internal int Id;
        internal BoxCollider Box;
        public string GetHoverText()
        {
            RidingItem one = Riding.Find(Id);
            // Empty text when the item has already left the belt.
            if (one == null) return "";
            ItemDrop.ItemData data = one.Item;
            string text = data.m_shared.m_name;
            if (data.m_quality > 1) text = text + "[" + data.m_quality.ToString() + "] ";
            if (data.m_stack > 1) text = text + " x" + data.m_stack.ToString();
            return Localization.instance.Localize(text + "\n[<color=yellow><b>$KEY_Use</b></color>] $inventory_pickup");
        }
        public string GetHoverName() => Riding.Find(Id)?.Item.m_shared.m_name ?? "";
        public float GetHoverOffset() => Riding.Find(Id)?.Item.m_shared.m_hoverOffset ?? 0f;
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Only a plain press by the local player sends a request.
            if (hold || user != Player.m_localPlayer) return false;
            RidingItem one = Riding.Find(Id);
            return one != null && Hands.Ask(one, false);
        }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}

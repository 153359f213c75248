using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.GUI;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ConveyorBelts
{
    /// <summary>
    /// One end of a chest portal. Portals that share an id and are within each other's range
    /// move items between the hosts behind them: a chest, or a belt link that feeds what the
    /// kitchen links down its belt ask for.
    /// </summary>
    public class ChestPortal : MonoBehaviour, Interactable, Hoverable
    {
        public const string Label        = "Chest portal";
        public const string IdKey        = "conveyorbelts_portal_id";
        public const string RangeKey     = "conveyorbelts_portal_range";
        public const string FilterKey    = "conveyorbelts_portalfilter";
        public const string ModeKey      = "conveyorbelts_portal_mode";
        public const int    MaxIdLength  = 20;
        /// The smallest range a portal can have, in metres. A stored range of 0 is read as "not set".
        public const int    MinRange     = 5;
        public const int    TopRange     = 80;
        // Seconds between two pulls.
        private const float PullSeconds = 1f;

        // The kind of thing a portal's mouth opens onto.
        public enum HostKind { None = 0, Chest = 1, Link = 2 }

        /// <summary>
        /// The portal's item filter, stored on its ZDO.
        /// </summary>
        internal FilterList Filter { get; private set; }

        // Whether a portal takes items into its host or gives items from it.
        public enum PortalMode { Take = 1, Give = 2 }
        private const string ModeRpc    = "ConveyorBelts_PortalMode";

        // RPC names.
        private const string IdRpc    = "ConveyorBelts_PortalId";
        private const string RangeRpc = "ConveyorBelts_PortalRange";
        private const string GiveRpc  = "ConveyorBelts_PortalGive";
        private const string GotRpc   = "ConveyorBelts_PortalGot";
        private const string MoveRpc  = "ConveyorBelts_PortalMove";

        // The slider's top, in metres; one global ceiling (ChestPortalMaxRange), shared by
        // every portal of a world.
        internal static ConfigEntry<int> MaxRange;
        /// How long to wait for the partner's owner to answer a request before pulling again.
        private const float AnswerWait = 2f;

        // The first pull arrives at a random point in the first second, so a placed couple
        // do not look at once.
        private float _nextPull;
        private float _answerBy;
        private ZNetView _nview;
        private Host _host;

        // Every layer but those of items, characters, water and the like; set once.
        private static int _lookMask;

        /// <summary>
        /// The kind of host a placed piece is: a belt link, a known chest, or none.
        /// </summary>
        public static HostKind KindOf(GameObject piece)
        {
            if (!piece) return HostKind.None;
            if (piece.GetComponent<Link>())                              return HostKind.Link;
            if (piece.GetComponent<Container>() && Link.Chests.Contains(Utils.GetPrefabName(piece)))
                return HostKind.Chest;
            return HostKind.None;
        }

        public static void Bind(ConfigFile config)
        {
            MaxRange = config.Bind(ChestPortal.Label, "ChestPortalMaxRange", ChestPortal.TopRange,
                new ConfigDescription(
                    "The longest range a chest portal's slider goes to, in metres. A new portal starts "
                    + "at it. Two portals share items only while each is within the other's range. A "
                    + "partner portal that is not loaded is skipped, and items move again once it loads. "
                    + "Past 64 m a partner may not be loaded at the lowest \"Simulation distance\" setting.",
                    new AcceptableValueRange<int>(ChestPortal.MinRange, ChestPortal.TopRange),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
        }

        public static void Patch(Harmony harmony)
        {
            // After a chest is up, so a client's instance is registered before it calls.
            harmony.Patch(
                AccessTools.Method(typeof(Container), "Awake"),
                postfix: new HarmonyMethod(typeof(ChestPortal), nameof(ChestPortal.RegisterChest)));
        }

        private static void RegisterChest(Container __instance)
        {
            ZNetView host = __instance.GetComponent<ZNetView>();
            // Chests with no ZDO get no handler.
            if (!host || host.GetZDO() == null) return;
            // Whoever owns the chest answers, so that one writes its contents.
            host.Register<ZDOID, ZDOID, string, int>(GiveRpc,
                (sender, source, target, kind, count) => Give(host, sender, source, target, kind, count));
        }

        // --------------------------------------------------------------- lifecycle --

        // Every portal of this mod in this scene.
        public static readonly List<ChestPortal> All = new List<ChestPortal>();

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            // Without a ZDO the portal registers nothing and never joins All.
            if (!_nview || _nview.GetZDO() == null) return;

            _nview.Register<string>(IdRpc,    RPC_SetId);
            _nview.Register<int>(RangeRpc,    RPC_SetRange);
            _nview.Register<int>(ModeRpc,     RPC_SetMode);

            Filter = new FilterList(_nview, FilterKey);
            KeepMode();

            All.Add(this);
            RegisterGot();
            // Random offset within one pull interval.
            _nextPull = Time.time + Random.Range(0f, PullSeconds);

            // 0 marks the mask as not yet built. The complement of the listed layers is never 0.
            if (_lookMask == 0)
                _lookMask = ~LayerMask.GetMask("item", "character", "character_net", "character_noenv",
                                               "character_trigger", "character_ghost", "viewblock",
                                               "WaterVolume", "Water", "smoke");
        }

        private void OnDestroy() => All.Remove(this);

        /// <summary>
        /// Registers the routed RPCs once per ZRoutedRpc instance.
        /// </summary>
        private static ZRoutedRpc _registered;
        private static void RegisterGot()
        {
            // Handlers are added once per ZRoutedRpc instance. A replaced instance gets them
            // again.
            if (ZRoutedRpc.instance == null || ReferenceEquals(ZRoutedRpc.instance, _registered)) return;
            _registered = ZRoutedRpc.instance;
            _registered.Register<ZDOID, ZPackage, Vector3>(GotRpc, Got);
            // The line between two portals: which of them a moving item just left.
            _registered.Register<ZDOID, ZDOID, string>(MoveRpc, Moved);
        }

        private bool Valid => _nview && _nview.IsValid();
        private ZDOID Uid => _nview.GetZDO().m_uid;
        // The portal's opening, in world space: where arriving items are dropped when
        // nothing takes them.
        private Vector3 Mouth => transform.TransformPoint(MouthPoint);

        public string Id    => Valid ? _nview.GetZDO().GetString(IdKey, "") : "";
        public int    Range
        {
            get
            {
                int stored = Valid ? _nview.GetZDO().GetInt(RangeKey, 0) : 0;
                // A stored 0 means the config ceiling. Any value is clamped to MinRange..MaxRange
                // on read. For example, a stored 70 under a ceiling of 40 reaches 40 m, and
                // reaches 70 m again if the ceiling is raised.
                return Mathf.Clamp(stored == 0 ? MaxRange.Value : stored, MinRange, MaxRange.Value);
            }
        }

        // ------------------------------------------------------------- switch / chest --

        // A portal on a belt link only ever takes; elsewhere its switch decides.
        public PortalMode Mode => HostOf != null && HostOf.Kind == HostKind.Link
            ? PortalMode.Take : Switch;

        // The stored mode; when none is stored, a filter that has been set means Take,
        // otherwise Give.
        internal PortalMode Switch
        {
            get
            {
                int stored = Valid ? _nview.GetZDO().GetInt(ModeKey, 0) : 0;
                if (stored == (int)PortalMode.Take || stored == (int)PortalMode.Give) return (PortalMode)stored;
                // Filter is null only before Awake has set it up.
                if (Filter != null && (Filter.Swapped || Filter.HasItemEntries)) return PortalMode.Take;
                return PortalMode.Give;
            }
        }
        // Writes the mode once, by the owner, while none is stored.
        private void KeepMode()
        {
            // This writes the default once, so later edits to the filter no longer change a
            // portal's mode.
            if (Valid && _nview.IsOwner() && _nview.GetZDO().GetInt(ModeKey, 0) == 0)
                _nview.GetZDO().Set(ModeKey, (int)Switch);
        }

        internal Host HostOf
        {
            get
            {
                // A host that was destroyed is forgotten and looked for again on the next read.
                if (_host is { Valid: false }) _host = null;
                if (_host == null && Valid) _host = FindHost();
                return _host;
            }
        }

        private Host FindHost() => Host.Of(Behind(go => KindOf(go) != HostKind.None));

        // The box behind the portal in which a host is looked for.
        private static readonly Vector3 BehindCenter = new Vector3(0f, 0f, -0.2f);
        private static readonly Vector3 BehindHalf   = new Vector3(0.1f, 0.1f,  0.2f);
        private static readonly Collider[] Hits = new Collider[32];

        /// <summary>
        /// The portal's opening, in its own axes.
        /// </summary>
        private static readonly Vector3 MouthPoint = new Vector3(0f, 0f, 0.4f);

        /// <summary>
        /// The first placed piece other than this one, in the box behind the portal, that
        /// fits; or null.
        /// </summary>
        private GameObject Behind(System.Predicate<GameObject> fits)
        {
            // Hits is a shared 32-slot buffer, so overlaps past 32 are not seen.
            int found = Physics.OverlapBoxNonAlloc(
                transform.TransformPoint(BehindCenter), BehindHalf, Hits,
                transform.rotation, _lookMask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < found; i++)
            {
                Piece near = Hits[i].GetComponentInParent<Piece>();
                // The portal's own colliders lie in the box, so its own piece is skipped.
                if (near && !ReferenceEquals(near.gameObject, gameObject)
                    && fits(near.gameObject)) return near.gameObject;
            }
            return null;
        }

        /// <summary>
        /// Whether this portal takes a kind into its host, or gives it from its host.
        /// </summary>
        internal bool Takes(string name) => HostOf != null && Mode == PortalMode.Take && HostOf.Takes(name) && Lets(name);
        /// <summary>
        /// Giving does not ask the host whether it takes the kind. Only the receiving side checks
        /// room.
        /// </summary>
        internal bool Gives(string name) => HostOf != null && Mode == PortalMode.Give && Lets(name);

        // Without item entries the filter lets everything through; otherwise listed kinds
        // pass, or, when swapped, the unlisted ones.
        private bool Lets(string name) => !Filter.HasItemEntries || Filter.Lists(name) != Filter.Swapped;

        /// <summary>
        /// Every other portal with this one's id, on another host, within both portals' ranges --
        /// so two portals each dialled to the whole world hold nothing until they are actually near.
        /// </summary>
        internal IEnumerable<ChestPortal> Partners()
        {
            Host mine = HostOf;
            if (mine == null) yield break;
            string idValue = Id;
            foreach (ChestPortal other in All)
            {
                if (ReferenceEquals(other, this) || !other.Valid || other.Id != idValue)
                    continue;
                Host theirs = other.HostOf;
                if (theirs == null || ReferenceEquals(theirs.Piece, mine.Piece)) continue;
                float distance = Vector3.Distance(transform.position, other.transform.position);
                // The distance must lie within both ranges, so the smaller one decides. Portals
                // set to 20 m and 50 m that stand 30 m apart are not partners.
                if (distance <= Range && distance <= other.Range) yield return other;
            }
        }

        // -------------------------------------------------------------------- work --

        private void Update()
        {
            if (!Valid || Time.time < _nextPull) return;
            _nextPull = Time.time + PullSeconds;
            // A portal left without a mode gets one on first sight, while its owner is here.
            KeepMode();
            Host host = HostOf;
            // A portal standing against a kitchen link instead of a host removes itself.
            if (host == null && _nview.IsOwner()
                && Behind(go => go.GetComponent<KitchenLink>()) != null)
            {
                GetComponent<WearNTear>()?.Remove();
                return;
            }
            // Only the host's owner pulls, while it works, is not in use and no answer is pending.
            if (host == null || !host.Owned || !host.Working || host.Busy || Time.time < _answerBy) return;
            Pull(host);
        }

        /// <summary>
        /// Takes up to a stack of the first kind the nearest partner can give and this host
        /// has room for: directly when that partner's host is owned here, otherwise by asking
        /// its owner.
        /// </summary>
        private void Pull(Host host)
        {
            ChestPortal source = null;
            string name = null;
            int count = 0;
            float nearest = float.MaxValue;
            foreach (ChestPortal other in Partners())
            {
                float distance = Vector3.Distance(transform.position, other.transform.position);
                // A partner no nearer than the best so far is skipped. Of equally near partners,
                // the first in All wins. A partner whose chest is open is never a source.
                if (distance >= nearest || other.HostOf.Busy) continue;
                List<ItemDrop.ItemData> offered = other.HostOf.Givable.ToList();
                foreach (ItemDrop.ItemData item in offered)
                {
                    string kind = NameOf(item);
                    if (!Takes(kind) || !other.Gives(kind)) continue;
                    // Moves the least of a stack, this host's room and everything of the kind the
                    // partner holds. Wood with a limit of 50, room for 30 and 80 held moves 30.
                    int moving = Mathf.Min(MaxStack(item), host.Room(item),
                                           offered.Where(i => NameOf(i) == kind).Sum(i => i.m_stack));
                    if (moving <= 0) continue;
                    source  = other;
                    name    = kind;
                    count   = moving;
                    nearest = distance;
                    // Only the first fitting kind, in the partner's grid order, is taken from this
                    // partner. A later partner replaces it only if it is nearer.
                    break;
                }
            }
            if (source == null) return;

            // When this machine owns the source chest, items move at once with no round trip.
            if (source.HostOf.Owned)
            {
                List<ItemDrop.ItemData> taken = source.HostOf.TakeOut(name, count);
                // If nothing came out, no flight is shown and nothing arrives.
                if (taken.Count == 0) return;
                Tell(source.Uid, Uid, name);
                Receive(taken, Mouth);
                return;
            }

            // Owned elsewhere: ask the owner.
            RegisterGot();
            // No more pulls until the answer arrives, which resets this to 0, or until 2 s pass if
            // it is lost.
            _answerBy = Time.time + AnswerWait;
            // Only a chest ever gives, because a link portal's Mode is always Take. So the source
            // view carries GiveRpc, registered by RegisterChest, and that chest's owner answers.
            source.HostOf.View.InvokeRPC(GiveRpc, new object[] { source.Uid, Uid, name, count });
        }

        /// <summary>
        /// Puts arrived items into this portal's host. What does not fit -- or all of it, when
        /// the host is not owned here or is in use -- is dropped at the host's drop point, or at
        /// `dropAt` without a host.
        /// </summary>
        private void Receive(List<ItemDrop.ItemData> items, Vector3 dropAt)
        {
            Host host = HostOf;
            // Items go in only on the owner of a host nobody is using. Otherwise all of them are
            // dropped.
            List<ItemDrop.ItemData> left = host != null && host.Owned && !host.Busy
                ? host.PutIn(items, this) : items;
            // A chest drops at this portal's mouth, and a link drops at its belt entry. Without a
            // host, items drop at `dropAt`. After a remote answer that is the giving portal's
            // mouth.
            Vector3 at = host != null ? host.DropPoint(this) : dropAt;
            foreach (ItemDrop.ItemData item in left) ItemDrop.DropItem(item, 0, at, Quaternion.identity);
        }

        // Answers a give request on the machine that owns the chest: takes up to a stack from
        // the asked portal's host and sends it back to the asker.
        private static void Give(ZNetView hostView, long sender, ZDOID source, ZDOID target,
                                 string kind, int count)
        {
            ChestPortal behind = Find(source);
            Host host = behind ? behind.HostOf : null;
            var given = new List<ItemDrop.ItemData>();
            // The request is served only for the chest behind the named portal, and only on its
            // owner. The chest must not be open, the portal must give that kind, and at least one
            // of it must be held.
            if (host != null && ReferenceEquals(host.View, hostView) && hostView.IsOwner()
                && !host.Busy && behind.Gives(kind)
                && host.Givable.FirstOrDefault(i => NameOf(i) == kind) is { } held)
                given = host.TakeOut(kind, Mathf.Clamp(count, 0, MaxStack(held)));
            if (given.Count > 0) Tell(source, target, kind);

            // The answer goes back even when nothing was given, so the asker's wait is cleared and
            // it can pull again. The parcel is at least one slot wide, and one slot per item
            // given.
            ZPackage package = new ZPackage();
            var parcel = new Inventory("portal", null, Mathf.Max(1, given.Count), 1);
            foreach (ItemDrop.ItemData item in given) parcel.AddItem(item);
            parcel.Save(package);

            RegisterGot();
            ZRoutedRpc.instance.InvokeRoutedRPC(sender, GotRpc, target, package,
                behind ? behind.Mouth : hostView.transform.position);
        }

        // The answer: the asking portal takes the items, or they are dropped where the
        // answer says.
        private static void Got(long sender, ZDOID target, ZPackage pkg, Vector3 dropAt)
        {
            var parcel = new Inventory("portal", null, 1, 1);
            parcel.Load(pkg);
            var items = parcel.GetAllItems().ToList();
            ChestPortal local = Find(target);
            // The wait is cleared even for an empty answer.
            if (local) local._answerBy = 0f;
            if (items.Count == 0) return;
            if (local) local.Receive(items, dropAt);
            else foreach (ItemDrop.ItemData item in items) ItemDrop.DropItem(item, 0, dropAt, Quaternion.identity);
        }

        private static ChestPortal Find(ZDOID id) => All.FirstOrDefault(
            p => p && p.Valid && p.Uid == id);

        // --------------------------------------------------------- line between two --

        /// Tells every client that an item moved from one portal to another, to show its flight.
        private static void Tell(ZDOID source, ZDOID target, string kind)
        {
            RegisterGot();
            // Target 0 addresses every peer, so every client can show the flight.
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, MoveRpc, source, target, kind);
        }

        private static void Moved(long sender, ZDOID source, ZDOID target, string kind)
            => ChestPortalFlight.Show(Find(source), Find(target), kind);

        /// <summary>
        /// An item's stack limit, at least 1.
        /// </summary>
        private static int MaxStack(ItemDrop.ItemData item) => Mathf.Max(1, item.m_shared.m_maxStackSize);

        /// <summary>
        /// An item's kind: its drop prefab's name, or its shared name without one.
        /// </summary>
        internal static string NameOf(ItemDrop.ItemData item)
            => item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;

        // ------------------------------------------------------------- bookkeeping --

        /// <summary>
        /// A host went: every portal on it is removed.
        /// </summary>
        internal static void HostGone(GameObject go)
        {
            if (KindOf(go) == HostKind.None) return;
            // Copied first, since a removal can end in OnDestroy taking the portal out of All
            // during enumeration.
            foreach (ChestPortal portal in All.Where(
                p => p && p.Valid && p.HostOf != null && ReferenceEquals(p.HostOf.Piece, go)).ToList())
                portal.GetComponent<WearNTear>()?.Remove();
        }

        public void SetId(string id)
        {
            if (Valid) _nview.InvokeRPC(IdRpc, new object[] { id ?? "" });
        }

        public void SetRange(int metres)
        {
            if (Valid) _nview.InvokeRPC(RangeRpc, new object[] { metres });
        }

        public void SetMode(PortalMode mode)
        {
            if (Valid) _nview.InvokeRPC(ModeRpc, new object[] { (int)mode });
        }

        private void RPC_SetId(long sender, string id)
        {
            // Only the owner writes the ZDO. Other receivers ignore the call.
            if (!_nview.IsOwner()) return;
            // Trimmed, then cut to 20 characters, so a 25-character id keeps its first 20.
            id = (id ?? "").Trim();
            _nview.GetZDO().Set(IdKey, id.Length > MaxIdLength ? id.Substring(0, MaxIdLength) : id);
        }

        private void RPC_SetRange(long sender, int metres)
        {
            // This clamps to TopRange, not to the config ceiling. The getter narrows it again, so
            // a lowered ceiling never rewrites stored ranges.
            if (_nview.IsOwner()) _nview.GetZDO().Set(RangeKey, Mathf.Clamp(metres, MinRange, TopRange));
        }

        private void RPC_SetMode(long sender, int mode)
        {
            // Values other than Take or Give are ignored.
            if (_nview.IsOwner() && (mode == (int)PortalMode.Take || mode == (int)PortalMode.Give))
                _nview.GetZDO().Set(ModeKey, mode);
        }

        // ------------------------------------------------------------------ gui ----

        public string GetHoverName() => Label;
        public float  GetHoverOffset() => 0f;
        public string GetHoverText()
        {
            if (!Valid) return "";
            int reaching = Partners().Count();
            string moves = HostOf != null && HostOf.Kind == HostKind.Link
                ? "Takes only the fuel kitchen links down the belt ask for (with a cookbook)"
                : $"Mode: {Mode}";
            return Localization.instance.Localize(
                $"{Label}\n"
                + $"Id: {(Id == "" ? "(none)" : Id)}, range {Range} m\n"
                + $"{moves}\n"
                + $"On: {(HostOf != null ? HostOf.Name : "nothing")}\n"
                + $"Reaches: {reaching} {(reaching == 1 ? "portal" : "portals")}\n"
                + "[<color=yellow><b>$KEY_Use</b></color>] Settings");
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !Valid || SettingsWindow.JustClosed) return false;
            // Without access the interaction counts as handled, but no window opens.
            if (!PrivateArea.CheckAccess(transform.position, 0f, true, false)) return true;
            ChestPortalWindow.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // ------------------------------------------------------------------ hosts ---

        /// <summary>
        /// The piece behind a portal that items are taken from or put into.
        /// </summary>
        internal abstract class Host
        {
            public readonly GameObject Piece;
            public readonly ZNetView View;

            protected Host(GameObject piece)
            {
                Piece = piece;
                View = piece.GetComponent<ZNetView>();
            }

            public static Host Of(GameObject piece)
            {
                switch (KindOf(piece))
                {
                    case HostKind.Chest: return new ChestHost(piece);
                    case HostKind.Link:  return new LinkHost(piece);
                    default:             return null;
                }
            }

            public abstract HostKind Kind { get; }
            public abstract bool Takes(string name);
            public abstract int Room(ItemDrop.ItemData item);
            public abstract List<ItemDrop.ItemData> PutIn(List<ItemDrop.ItemData> items, ChestPortal by);

            public bool Valid => Piece && View && View.IsValid();
            public bool Owned => Valid && View.IsOwner();

            public string Name
            {
                get
                {
                    global::Piece piece = Piece ? Piece.GetComponent<global::Piece>() : null;
                    return piece ? Localization.instance.Localize(piece.m_name) : "nothing";
                }
            }

            public virtual bool Busy => false;
            public virtual bool Working => true;
            public virtual IEnumerable<ItemDrop.ItemData> Givable => Enumerable.Empty<ItemDrop.ItemData>();

            public virtual List<ItemDrop.ItemData> TakeOut(string name, int count) => new List<ItemDrop.ItemData>();

            public virtual Vector3 DropPoint(ChestPortal by) => by.Mouth;

            // The top middle of the piece's solid colliders, or its position without any.
            public virtual Vector3 Opening
            {
                get
                {
                    Bounds? bounds = null;
                    foreach (Collider collider in Piece.GetComponentsInChildren<Collider>())
                    {
                        if (!collider || collider.isTrigger) continue;
                        if (!bounds.HasValue)
                        {
                            bounds = collider.bounds;
                        }
                        else
                        {
                            Bounds grown = bounds.Value;
                            grown.Encapsulate(collider.bounds);
                            bounds = grown;
                        }
                    }
                    if (!bounds.HasValue) return Piece.transform.position;
                    // The top middle of the combined bounds of all non-trigger colliders.
                    return new Vector3(bounds.Value.center.x, bounds.Value.max.y, bounds.Value.center.z);
                }
            }

            // Adds a copy of `item` holding `n` to `into`, when n is positive.
            protected static void Part(List<ItemDrop.ItemData> into, ItemDrop.ItemData item, int n)
            {
                // Zero or negative leftovers add nothing, so a full fit leaves the list empty.
                if (n <= 0) return;
                ItemDrop.ItemData part = item.Clone();
                part.m_stack = n;
                into.Add(part);
            }
        }

        private sealed class ChestHost : Host
        {
            private readonly Container _chest;

            public ChestHost(GameObject piece) : base(piece)
            {
                _chest = piece.GetComponent<Container>();
            }

            public override HostKind Kind => HostKind.Chest;

            // A chest someone has open is left alone.
            public override bool Busy => View.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;

            /// <summary>
            /// A chest accepts any kind, and Room alone limits how many.
            /// </summary>
            public override bool Takes(string name) => true;

            public override int Room(ItemDrop.ItemData item) => Link.Fit(_chest.GetInventory(), item, MaxStack(item));

            public override IEnumerable<ItemDrop.ItemData> Givable => _chest.GetInventory().GetAllItemsInGridOrder();

            public override List<ItemDrop.ItemData> TakeOut(string name, int count)
            {
                var taken = new List<ItemDrop.ItemData>();
                Inventory inventory = _chest.GetInventory();
                foreach (ItemDrop.ItemData item in inventory.GetAllItemsInGridOrder())
                {
                    if (count <= 0) break;
                    if (NameOf(item) != name) continue;
                    // The copy is made before RemoveItem, at the size being taken.
                    int n = Mathf.Min(count, item.m_stack);
                    Part(taken, item, n);
                    inventory.RemoveItem(item, n);
                    count -= n;
                }
                return taken;
            }

            public override List<ItemDrop.ItemData> PutIn(List<ItemDrop.ItemData> items, ChestPortal by)
            {
                var left = new List<ItemDrop.ItemData>();
                Inventory inventory = _chest.GetInventory();
                foreach (ItemDrop.ItemData item in items)
                {
                    // Only what fits is added and the rest is left to drop. If 40 arrive and 25
                    // fit, 25 go in and 15 drop.
                    int fits = Link.Fit(inventory, item, item.m_stack);
                    if (fits > 0)
                    {
                        ItemDrop.ItemData part = item.Clone();
                        part.m_stack = fits;
                        inventory.AddItem(part);
                    }
                    Part(left, item, item.m_stack - fits);
                }
                return left;
            }
        }

        private sealed class LinkHost : Host
        {
            private readonly Link _link;
            private readonly BeltPaths _paths;
            private readonly PowerNode _power;

            // How long an answer of the kitchen links is kept.
            private const float AskedSeconds = 1f;
            private readonly Dictionary<string, (int count, float until)> _asked
                = new Dictionary<string, (int count, float until)>();

            // Where items go onto the link's belt, in its own axes.
            private static readonly Vector3 InPoint = new Vector3(0f, 0.59f, -0.6f);

            public LinkHost(GameObject piece) : base(piece)
            {
                _link  = piece.GetComponent<Link>();
                _paths = piece.GetComponent<BeltPaths>();
                _power = piece.GetComponent<PowerNode>();
            }

            public override HostKind Kind => HostKind.Link;

            /// <summary>
            /// A link with no power node never works.
            /// </summary>
            public override bool Working => _power && _power.Powered;

            public override bool Takes(string name) => Asked(name) > 0;

            public override int Room(ItemDrop.ItemData item) => Asked(NameOf(item));

            // How many of a kind the kitchen links down the belt ask for.
            private int Asked(string name)
            {
                // Each kind's answer is reused for one second, so the belt is not walked on every
                // check.
                if (_asked.TryGetValue(name, out (int count, float until) asked) && Time.time < asked.until)
                    return asked.count;
                PowerNetwork.Network net = _power ? _power.Net : null;
                // The belt walk happens only when some kitchen link on the same power net asks for
                // the kind at all.
                int count = KitchenLink.On(net).Any(k => k.Asks(name) > 0)
                    ? KitchenLink.AskedDown(_paths, Piece.transform.TransformPoint(InPoint), name, net)
                    : 0;
                _asked[name] = (count, Time.time + AskedSeconds);
                return count;
            }

            public override Vector3 DropPoint(ChestPortal by) => Piece.transform.TransformPoint(InPoint);

            public override Vector3 Opening => Piece.transform.TransformPoint(InPoint);

            public override List<ItemDrop.ItemData> PutIn(List<ItemDrop.ItemData> items, ChestPortal by)
            {
                // Putting items on the belt changes what is still asked for, so the cached answers
                // are dropped.
                _asked.Clear();
                var left = new List<ItemDrop.ItemData>();
                Vector3 at = Piece.transform.TransformPoint(InPoint);
                float along = 0f;
                Path path = _paths ? Runs.PathOf(_paths, at, out along) : null;
                foreach (ItemDrop.ItemData item in items)
                {
                    // With no path at the entry point, or if the belt refuses an item, that item
                    // is returned to be dropped.
                    if (path == null
                        || Runs.PutOn(item, path, along, at, Piece.transform.rotation, by.Uid, true) == null)
                        left.Add(item);
                }
                return left;
            }
        }
    }
}

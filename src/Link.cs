using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;

namespace ConveyorBelts
{
  // Where a belt meets machines and chests. Items riding past are fed into the
  // smelting machines it touches and, when a belt runs into it, into chests.
  // When a belt runs out of it, chest contents are pushed onto that belt.
  // What nothing takes may go to a trash box beside it.
  public class Link : MonoBehaviour, Interactable
  {
    public const float RoofTop = 1.2f;

    public const float WallHeight = 1.05f;

    private const string SetRpc = "ConveyorBelts_LinkSet";

    public const string ModeKey = "conveyorbelts_link_mode";
    public const string PushKey = "conveyorbelts_link_push";
    public const string FillKey = "conveyorbelts_link_fill";
    public const string FillAllKey = "conveyorbelts_link_fillall";
    public const string FilterWayKey = "conveyorbelts_link_filterway";
    public const string FilterKey = "conveyorbelts_linkfilter";

    public const int MaxPush = 49;

    internal const string FromKey = "conveyorbelts_linkfrom";

    private const float TickSeconds = 0.1f;
    private const float LookSeconds = 1f;
    private const float EmptySeconds = 1f;

    /// <summary>
    /// Half of the link's width along local x, used by the look box and by side placement.
    /// </summary>
    public float Half = 1f;

    public Vector3 HalfSize;

    // chests and machines the link reaches
    private readonly List<Component> _targets = new List<Component>();

    // trash boxes nearby
    private readonly List<TrashBox> _boxes = new List<TrashBox>();

    /// <summary>
    /// For each target just fed: the data revision seen then and the time it was fed. The target is
    /// held off until its revision changes or SyncWait passes, since until then its stored fuel and
    /// queue do not yet show what was sent.
    /// </summary>
    [NonSerialized]
    private readonly Dictionary<ZDO, (uint Revision, float Since)> _waiting
      = new Dictionary<ZDO, (uint, float)>();

    // copies this link sent to chests it does not own, not yet saved
    [NonSerialized]
    private readonly Dictionary<ZDO, Sent> _sent = new Dictionary<ZDO, Sent>();

    private readonly List<RidingItem> _over = new List<RidingItem>();

    private const string StoreRpc = "ConveyorBelts_Store";

    public static readonly HashSet<string> Machines = new HashSet<string>
    {
      "smelter",
      "blastfurnace",
      "charcoal_kiln",
      "piece_spinningwheel",
      "windmill",
      "eitrrefinery",
      "piece_FrostKiln"
    };

    public static readonly HashSet<string> Chests = new HashSet<string>
    {
      "piece_chest_wood",
      "piece_chest",
      "piece_chest_blackmetal"
    };

    // machines whose output may sit above their own body: the output point is
    // moved out until nothing of the machine is under it
    private static readonly HashSet<string> LedgeOutput = new HashSet<string>
    {
      "eitrrefinery",
      "blastfurnace"
    };

    // center of the box the link looks through
    private static readonly Vector3 LookCenter = new Vector3(0f, 0.8f, 0f);

    // where a belt running in and a belt running out are looked for
    private static readonly Vector3 InProbe = new Vector3(0f, 0.22f, -1.25f);
    private static readonly Vector3 OutProbe = new Vector3(0f, 0.22f, 1.25f);

    // where pushed items are put on the belt and spills land
    private static readonly Vector3 OutPoint = new Vector3(0f, 0.59f, 0.6f);

    // how long a target that was just fed is waited on
    private const float SyncWait = 2f;

    // how far past the middle of its path an item must be before trash takes it
    private const float TrashFrom = 0.4f;

    // the farthest a machine's output point is moved
    private const float MaxOutputMove = 2f;

    // extra room past the machine; also the probe radius
    private const float OutputMargin = 0.3f;

    /// <summary>
    /// The chest's private last loaded revision, used to tell when its inventory has been reloaded
    /// from its saved data.
    /// </summary>
    private static readonly AccessTools.FieldRef<Container, uint> LoadedRevision
      = AccessTools.FieldRefAccess<Container, uint>("m_lastRevision");

    internal static readonly List<Link> All = new List<Link>();

    /// <summary>
    /// A shared buffer of 64 used by every link. Any overlaps beyond 64 are not seen.
    /// </summary>
    private static readonly Collider[] Hits = new Collider[64];

    private ZNetView _nview;
    private BeltPaths _paths;
    private BeltMover _mover;
    private BeltAnimator _animator;
    private PowerNode _power;

    private bool _beltIn;
    private bool _beltOut;
    private float _nextTick;
    private float _nextLook;
    private float _nextEmpty;

    private static int _itemMask;
    private static int _lookMask;

    // half the size of the box the link looks through
    private Vector3 LookHalf => new Vector3(Half + OutputMargin, 0.9f, 1f);

    private void Awake()
    {
      _nview = GetComponent<ZNetView>();
      _paths = GetComponent<BeltPaths>();
      _mover = GetComponent<BeltMover>();
      _animator = GetComponent<BeltAnimator>();
      _power = GetComponent<PowerNode>();

      // Only links with a ZDO answer settings calls and are listed in All.
      if (_nview && _nview.GetZDO() != null)
      {
        _nview.Register<string, int>(SetRpc, RPC_SetSetting);
        All.Add(this);
      }

      Filter = new FilterList(_nview, FilterKey);

      // A mask of 0 marks that the masks have not yet been built. They are built once and shared
      // by all links.
      if (_itemMask != 0)
        return;

      _itemMask = LayerMask.GetMask("item");

      // everything a look passes through: items, characters, water and air
      _lookMask = ~(_itemMask
        | LayerMask.GetMask(
            "character",
            "character_net",
            "character_noenv",
            "character_trigger",
            "character_ghost",
            "viewblock",
            "WaterVolume",
            "Water",
            "smoke"));
    }

    private void OnDestroy()
    {
      All.Remove(this);
    }

    private void FixedUpdate()
    {
      if (!_nview || !_nview.IsValid() || !_power || !_power.Powered || Time.time < _nextTick)
        return;

      _nextTick = Time.time + TickSeconds;

      // looking around is far slower than handing an item over
      if (Time.time >= _nextLook)
      {
        // Boost shortens the interval. At Boost 2 the link looks every 0.5 s.
        _nextLook = Time.time + LookSeconds / _power.Boost;
        Look();
      }

      // an open chest stops the belt
      var stop = _targets.Any(t => t is Container && t && ChestOpen((Container)t));
      // The mover and animator are only switched when the stop state changes.
      if (_mover.enabled == stop)
      {
        _mover.Stop(stop);
        _animator.enabled = !stop;
      }

      if (stop)
        return;

      FeedItems();

      // _nextEmpty only advances on true, so a missing path or a full belt is tried again every
      // tick.
      if (_beltOut && Mode != LinkMode.In && Time.time >= _nextEmpty && EmptyChests())
        _nextEmpty = Time.time + EmptySeconds / _power.Boost;
    }

    // the machines, chests and trash boxes the link touches, the targets sorted
    // along the link, and whether belts run in and out
    private void Look()
    {
      var count = Physics.OverlapBoxNonAlloc(
        transform.TransformPoint(LookCenter), LookHalf, Hits,
        transform.rotation, _lookMask, QueryTriggerInteraction.Collide);

      _targets.Clear();
      _boxes.Clear();

      for (var i = 0; i < count; ++i)
      {
        var collider = Hits[i];

        var box = collider.GetComponentInParent<TrashBox>();
        if (box)
        {
          if (!_boxes.Contains(box))
            _boxes.Add(box);

          continue;
        }

        var target = collider.GetComponentInParent<Smelter>() as Component;

        if (target && !Machines.Contains(Utils.GetPrefabName(target.gameObject)))
          target = null;

        if (!target)
        {
          target = collider.GetComponentInParent<Container>();
          if (target && !Chests.Contains(Utils.GetPrefabName(target.gameObject)))
            target = null;
        }

        if (target && !_targets.Contains(target))
        {
          _targets.Add(target);

          if (target is Smelter found)
            ClearOutput(found);
        }
      }

      // Targets are sorted by local z, so items are offered to them in order along the link.
      _targets.Sort((a, b) => Along(a).CompareTo(Along(b)));
      // BeltAt reuses the shared Hits buffer, so the belt probes must run only after the loop
      // above has finished reading it.
      _beltIn = BeltAt(InProbe);
      _beltOut = BeltAt(OutProbe);
    }

    // moves the output point of a machine with a ledge outward, away from the
    // machine's middle, until it is no longer over the machine itself
    private static void ClearOutput(Smelter machine)
    {
      var point = machine.m_outputPoint;
      if (!point || !LedgeOutput.Contains(Utils.GetPrefabName(machine.gameObject)))
        return;

      var side = point.position - machine.transform.position;
      side.y = 0f;
      // An output point within 0.1 m of straight above the middle has no outward direction, so it
      // is left as it is.
      if (side.sqrMagnitude < 0.01f)
        return;

      side.Normalize();

      var moved = 0f;
      // The point moves in steps of 0.1 m, at most 20 of them, and then the margin is added. Once
      // the point is clear, later looks find moved at 0 and leave it alone.
      while (moved < MaxOutputMove && OverSelf(machine, point.position))
      {
        point.position += side * 0.1f;
        moved += 0.1f;
      }

      if (moved <= 0f)
        return;

      point.position += side * OutputMargin;

      Jotunn.Logger.LogDebug($"Link: moved the output of {Utils.GetPrefabName(machine.gameObject)} out by {moved + OutputMargin:0.0} m, off the machine");
    }

    // the solid under a point belongs to this very machine
    private static bool OverSelf(Smelter machine, Vector3 point)
    {
      // The ray looks 3 m down and passes through items, characters and water.
      return Physics.Raycast(
          point, Vector3.down, out var hit, 3f, _lookMask, QueryTriggerInteraction.Ignore)
        && hit.collider.GetComponentInParent<Smelter>() == machine;
    }

    // where a target stands along the link
    private float Along(Component c)
    {
      return transform.InverseTransformPoint(c.transform.position).z;
    }

    // another belt at the point that flows the way the link faces
    private bool BeltAt(Vector3 localPoint)
    {
      var world = transform.TransformPoint(localPoint);
      var n = Physics.OverlapSphereNonAlloc(world, OutputMargin, Hits, _lookMask, QueryTriggerInteraction.Ignore);

      for (var i = 0; i < n; ++i)
      {
        var mover = Hits[i].GetComponentInParent<BeltMover>();
        // The flow must point within about 72 degrees of the link's forward, since the dot product
        // must exceed 0.3. The link's own mover never counts.
        if (mover && mover != _mover && Vector3.Dot(mover.FlowAt(world), transform.forward) > OutputMargin)
          return true;
      }

      return false;
    }

    // Every item on the link's own paths, on the owner only.
    private void FeedItems()
    {
      // Only the paths' owner hands items over, so several clients never feed the same item.
      if (!_paths || !_paths.Owner)
        return;

      _over.Clear();
      foreach (var path in _paths.Paths)
      {
        foreach (var item in path.Items)
        {
          // Items with a place beyond the path's length are left out.
          if (item.Place <= path.Length)
            _over.Add(item);
        }
      }

      // collected first - handing an item over removes it from the run
      foreach (var item in _over)
        Feed(item);
    }

    // Hands the item to the targets in order: machines take what they have
    // room for, chests only while a belt runs in. What is left may go to the
    // trash; the rest rides on with a smaller stack.
    private void Feed(RidingItem item)
    {
      var drop = item.Item;
      var name = PrefabName(drop);
      var origin = item.From;

      var stack = drop.m_stack;

      // the filter decides whether anything here may take the item
      var filtered = Passes(name, true);

      foreach (var target in _targets)
      {
        if (stack <= 0 || !filtered)
          break;
        if (!target)
          continue;

        // Machines are always tried. Chests are tried only while a belt runs in and the mode is
        // not Out.
        var taken = target is Smelter machine
          ? FeedMachine(machine, name, stack, drop.m_cheated)
          : (_beltIn && Mode != LinkMode.Out)
            ? FeedChest((Container)target, drop, stack, origin)
            : 0;

        stack -= taken;
      }

      // This runs before the check for an unchanged stack, so an item that no target took can
      // still be trashed.
      if (stack > 0 && Overflow(item, name, origin))
      {
        Runs.Delete(item, false);
        return;
      }

      // When nothing was taken, the item is not rewritten.
      if (stack == drop.m_stack)
        return;

      if (stack <= 0)
      {
        Runs.Delete(item, false);
        return;
      }

      Runs.SetStack(item, stack, true);
    }

    // a powered trash box takes what is left once the item is past the middle
    // of its path - unless a powered box keeps that kind, or a target it came
    // from or one just fed may still take it
    private bool Overflow(RidingItem item, string name, ZDOID from)
    {
      // The item must be at least 0.4 past its path's middle. On a path of length 2, that means
      // from place 1.4 on.
      if (_boxes.Count == 0
        || item.Place - item.Path.Length / 2f < TrashFrom)
        return false;

      var able = false;
      foreach (var box in _boxes)
      {
        if (!box || !box.Powered)
          continue;

        // A single powered box keeping this kind stops trashing, even if other boxes would take
        // it.
        if (box.Kept == name)
          return false;

        able = true;
      }

      if (!able)
        return false;

      foreach (var target in _targets)
      {
        var nview = target ? target.GetComponent<ZNetView>() : null;
        // The item is not trashed while the target it came from, or one still waiting, may yet
        // take it.
        if (nview && nview.IsValid() && (nview.GetZDO().m_uid == from || Waiting(nview.GetZDO())))
          return false;
      }

      return true;
    }

    // Puts as much of the stack into the machine as it has room for, one piece
    // per call, as fuel or as ore.
    private int FeedMachine(Smelter smelter, string name, int stack, bool cheated)
    {
      var nview = smelter.GetComponent<ZNetView>();
      // A target with no owner cannot answer the call, so it takes nothing.
      if (!nview || !nview.IsValid() || !nview.GetZDO().HasOwner() || Waiting(nview.GetZDO()))
        return 0;

      var zdo = nview.GetZDO();

      var taken = Mathf.Min(MachineRoom(smelter, zdo, name, out var fuel), stack);
      if (taken <= 0)
        return 0;

      // This is set before the calls, so later items in the same tick see the machine as waiting
      // and do not overfill it from stale counts.
      StartWaiting(zdo);

      for (var i = 0; i < taken; ++i)
      {
        if (fuel)
          nview.InvokeRPC("RPC_AddFuel");
        else
          nview.InvokeRPC("RPC_AddOre", name, cheated);
      }

      return taken;
    }

    // what the machine can still take of one kind: room for fuel or ore, and
    // no more than the player's fill limit allows
    private int MachineRoom(Smelter smelter, ZDO zdo, string name, out bool fuel)
    {
      fuel = smelter.m_fuelItem && smelter.m_fuelItem.gameObject.name == name;
      int cap;

      if (fuel)
        cap = Mathf.FloorToInt(
          smelter.m_maxFuel - zdo.GetFloat(ZDOVars.s_fuel, 0f));
      else if (smelter.m_conversion.Any(c => c.m_from && c.m_from.gameObject.name == name))
        cap = smelter.m_maxOre - zdo.GetInt(ZDOVars.s_queued, 0);
      else
        return -1; // not something the machine takes

      // the fuel it carries, a started piece counted whole
      var carried = Mathf.CeilToInt(zdo.GetFloat(ZDOVars.s_fuel, 0f) - 0.001f);

      // The fill limit counts the fuel carried for fuel, or the queued pieces of this kind for
      // ore. With FillAll it counts fuel plus the whole queue.
      return Mathf.Min(cap, LimitRoom(
        fuel ? carried : Queued(zdo, name),
        carried + zdo.GetInt(ZDOVars.s_queued, 0)));
    }

    // Sends the chest a copy of what fits; the owner of the chest stores it.
    // A chest owned elsewhere is measured with what was sent and not yet saved.
    private int FeedChest(Container chest, ItemDrop.ItemData item, int stack, ZDOID from)
    {
      var nview = chest.GetComponent<ZNetView>();
      if (!nview || !nview.IsValid() || !nview.GetZDO().HasOwner())
        return 0;

      // never back into the chest it came from
      if (from == nview.GetZDO().m_uid)
        return 0;

      var name = PrefabName(item);
      var mine = nview.IsOwner();

      // On a chest owned elsewhere, the local inventory may lag behind, so stacks sent but not yet
      // saved are counted in.
      var inventory = mine ? chest.GetInventory() : WithSent(chest, nview.GetZDO());

      var items = inventory.GetAllItems();
      var fit = Mathf.Min(
        Fit(inventory, item, stack),
        LimitRoom(
          items.Where(i => PrefabName(i) == name).Sum(i => i.m_stack),
          items.Sum(i => i.m_stack)));

      if (fit <= 0)
        return 0;

      // the part the chest takes - the belt keeps the rest
      var copy = item.Clone();
      copy.m_stack = fit;

      var pkg = new ZPackage();
      // A 1x1 inventory only carries the copy in the package. Store loads it the same way.
      var box = new Inventory("link", null, 1, 1);
      box.AddItem(copy);
      box.Save(pkg);

      StartWaiting(nview.GetZDO());
      // The owner drops what does not fit at the link's output point.
      nview.InvokeRPC(StoreRpc, pkg, transform.TransformPoint(OutPoint));

      // Only a chest owned elsewhere is tracked. The owner reads its real inventory.
      if (!mine)
      {
        if (!_sent.TryGetValue(nview.GetZDO(), out var sent))
          _sent[nview.GetZDO()] = sent = new Sent
          {
            Loaded = LoadedRevision(chest),
            Time = Time.time
          };

        sent.Items.Add(copy.Clone());
      }

      return fit;
    }

    // the chest's items plus the stacks sent to it and not yet saved; once the
    // chest has loaded anew or the wait is over, the sent stacks are dropped
    private Inventory WithSent(Container chest, ZDO zdo)
    {
      var inventory = chest.GetInventory();
      if (!_sent.TryGetValue(zdo, out var sent))
        return inventory;

      // A changed loaded revision means the chest has reloaded from its saved data, which already
      // holds what was sent. Otherwise the sent stacks stop counting two seconds after the first
      // send, because later sends append without renewing the time.
      if (LoadedRevision(chest) != sent.Loaded || Time.time - sent.Time > SyncWait)
      {
        _sent.Remove(zdo);
        return inventory;
      }

      // The copy is made through a package so that adding the sent stacks never touches the
      // chest's real inventory.
      var package = new ZPackage();
      inventory.Save(package);
      package.SetPos(0);

      var shadow = new Inventory("link", null, inventory.GetWidth(), inventory.GetHeight());
      shadow.Load(package);

      foreach (var item in sent.Items)
        shadow.AddItem(item.Clone());

      return shadow;
    }

    // what a place still takes under the player's fill limit, counted on the
    // kind or on everything in it
    private int LimitRoom(int kind, int all)
    {
      var limit = FillLimit;
      // With a limit of 20 and 15 already in, 5 more fit. A limit of 0 means no limit.
      return limit <= 0 ? int.MaxValue : Mathf.Max(0, limit - (FillAll ? all : kind));
    }

    // how many of the kind a machine has queued
    private static int Queued(ZDO zdo, string name)
    {
      var count = 0;
      var queued = zdo.GetInt(ZDOVars.s_queued, 0);

      for (var i = 0; i < queued; ++i)
      {
        // Queue slots are stored as item0 up to item(n-1).
        if (zdo.GetString("item" + i, "") == name)
          ++count;
      }

      return count;
    }

    // Pushes the first item the filter and the belt allow from a chest this
    // client owns onto the belt running out - the whole stack or the push size.
    // False when there is no path or the belt has no room.
    private bool EmptyChests()
    {
      var mouth = transform.TransformPoint(OutPoint);

      var place = 0f;
      var path = _paths ? Runs.PathOf(_paths, mouth, out place) : null;
      if (path == null)
        return false;

      foreach (var target in _targets)
      {
        if (!(target is Container chest) || !chest)
          continue;

        var nview = chest.GetComponent<ZNetView>();
        if (!nview || !nview.IsValid() || !nview.IsOwner())
          continue;

        var inventory = chest.GetInventory();
        // Items are taken in grid order. An item without a drop prefab skips the belt's check.
        var item = inventory.GetAllItemsInGridOrder()
          .FirstOrDefault(i => Passes(PrefabName(i), false)
            && (!i.m_dropPrefab || path.Belt.Takes(ItemKind.Of(i.m_dropPrefab), i)));

        if (item == null)
          continue;

        // The push size caps the stack. A push of 10 from 25 moves 10, while 0 moves all 25.
        var stack = PushSize > 0 ? Mathf.Min(PushSize, item.m_stack) : item.m_stack;
        var pushed = item.Clone();
        pushed.m_stack = stack;

        // A null result means the belt had no room. The chest is left untouched, and the false
        // return keeps _nextEmpty from advancing, so another try follows next tick.
        if (Runs.PutOn(pushed, path, place, mouth, transform.rotation, nview.GetZDO().m_uid, true) == null)
          return false;

        // Removal only happens after the item is on the belt, so the chest loses nothing when the
        // belt refuses it.
        inventory.RemoveItem(item, stack);
        return true;
      }

      // When no chest had anything to push, the link still waits the full interval.
      return true;
    }

    private static bool ChestOpen(Container chest)
    {
      var nview = chest.GetComponent<ZNetView>();
      // The value is 1 while a player has the chest open. Any open target chest halts the belt.
      return nview && nview.IsValid() && nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
    }

    private class Sent
    {
      public uint Loaded;
      public float Time;
      public readonly List<ItemDrop.ItemData> Items = new List<ItemDrop.ItemData>();
    }

    private bool Waiting(ZDO zdo)
    {
      if (!_waiting.TryGetValue(zdo, out var wait))
        return false;

      if (zdo.DataRevision != wait.Revision || Time.time - wait.Since > SyncWait)
      {
        _waiting.Remove(zdo);
        return false;
      }

      return true;
    }

    private void StartWaiting(ZDO zdo)
    {
      _waiting[zdo] = (zdo.DataRevision, Time.time);
    }

    // how much of an item an inventory can still take
    internal static int Fit(Inventory inventory, ItemDrop.ItemData item, int stack)
    {
      // This counts down from the stack to the first amount that fits. A stack of 0 or less gives
      // 0.
      for (var fit = stack; fit > 0; --fit)
      {
        if (inventory.CanAddItem(item, fit))
          return fit;
      }

      return 0;
    }

    private static string PrefabName(ItemDrop.ItemData item)
    {
      // An item without a drop prefab falls back to its shared name.
      return item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;
    }

    /// <summary>
    /// The value is clamped on read as well, so an out-of-range stored value still maps to a mode.
    /// </summary>
    public LinkMode Mode => (LinkMode)Mathf.Clamp(GetSetting(ModeKey), 0, 2);

    // the most of an item pushed out at a time - 0 is the whole stack
    public int PushSize => Mathf.Clamp(GetSetting(PushKey), 0, MaxPush);

    // the most a target is filled to - 0 is no limit
    public int FillLimit => Mathf.Max(0, GetSetting(FillKey));

    // the limit counts everything in the target, not only the item's kind
    public bool FillAll => GetSetting(FillAllKey) == 1;

    public LinkMode FilterWay => (LinkMode)Mathf.Clamp(GetSetting(FilterWayKey), 0, 2);

    internal FilterList Filter { get; private set; }

    // whether the filter lets a kind through the given way: a filter set for
    // the other way only, or without entries, lets everything through
    private bool Passes(string name, bool putIn)
    {
      // A filter set for Both applies both ways.
      if (FilterWay == (putIn ? LinkMode.Out : LinkMode.In) || !Filter.HasItemEntries)
        return true;

      // Swapped turns the list from letting items through into blocking them.
      return Filter.Lists(name) != Filter.Swapped;
    }

    internal bool BeltTakes(string name)
    {
      // A machine counts when it takes the kind at all, even with no room left.
      var machine = Passes(name, true)
        && (MachineRooms(name).Any(r => r >= 0)
          || (_beltIn && Mode != LinkMode.Out && _targets.Any(t => t is Container && t)));

      var boxes = _boxes.Where(b => b && b.Powered).ToList();
      // With no powered box, the trash never counts.
      return machine || (boxes.Count > 0 && boxes.All(b => b.Kept != name));
    }

    // room per machine target - -1 where it does not take the kind
    private IEnumerable<int> MachineRooms(string name)
    {
      foreach (var target in _targets)
      {
        var nview = target is Smelter && target ? target.GetComponent<ZNetView>() : null;
        if (!nview || !nview.IsValid())
          continue;

        yield return MachineRoom((Smelter)target, nview.GetZDO(), name, out _);
      }
    }

    internal IReadOnlyList<Component> Targets => _targets;

    internal bool BeltIn => _beltIn;
    internal bool BeltOut => _beltOut;

    internal PowerNetwork.Network Net => _power ? _power.Net : null;

    internal bool Fills => _beltIn && Mode != LinkMode.Out;

    private int GetSetting(string key)
    {
      return _nview && _nview.IsValid() ? _nview.GetZDO().GetInt(key, 0) : 0;
    }

    // sent to the owner, who checks and stores it
    public void SetSetting(string key, int value)
    {
      if (_nview && _nview.IsValid())
        _nview.InvokeRPC(SetRpc, key, value);
    }

    private void RPC_SetSetting(long sender, string key, int value)
    {
      // Only the owner writes. Unknown keys are ignored.
      if (!_nview.IsOwner())
        return;

      switch (key)
      {
        case ModeKey:
          value = Mathf.Clamp(value, 0, 2);
          break;
        case PushKey:
          value = Mathf.Clamp(value, 0, MaxPush);
          break;
        case FillKey:
          value = Mathf.Max(0, value);
          break;
        case FillAllKey:
          // Any value other than 1 is stored as 0.
          value = value == 1 ? 1 : 0;
          break;
        case FilterWayKey:
          value = Mathf.Clamp(value, 0, 2);
          break;
        default:
          return;
      }

      _nview.GetZDO().Set(key, value);
    }

    public bool Interact(Humanoid user, bool hold, bool alt)
    {
      // JustClosed keeps the key that closed the settings window from opening this one again.
      if (hold || !_nview || !_nview.IsValid() || SettingsWindow.JustClosed)
        return false;

      // The interaction is consumed even when access is denied.
      if (!PrivateArea.CheckAccess(transform.position, 0f, true))
        return true;

      LinkWindow.Open(this);
      return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
      return false;
    }

    public static void Patch(Harmony harmony)
    {
      // every chest answers the store call
      harmony.Patch(AccessTools.Method(typeof(Container), "Awake"),
        postfix: new HarmonyMethod(typeof(Link), nameof(RegisterStore)));

      // a piece aimed at the side of a link goes beside it
      harmony.Patch(AccessTools.Method(typeof(Player), "PieceRayTest"),
        postfix: new HarmonyMethod(typeof(Link), nameof(AimAtSide)));

      LinkSnap.Patch(harmony);
    }

    // A piece with a known footprint aimed at the side of a link is placed
    // flush beside that side, as far out as its own footprint reaches in its
    // turn, at the point along the link the pointer aims, within its length.
    private static void AimAtSide(bool __result, ref Vector3 point, ref Vector3 normal,
      ref Piece piece, GameObject ___m_placementGhost, int ___m_placeRotation,
      float ___m_placeRotationDegrees)
    {
      if (!__result || !piece || !___m_placementGhost
        || !piece.TryGetComponent(out Link mount)
        || !LinkSnap.Footprints.TryGetValue(Utils.GetPrefabName(___m_placementGhost), out var box))
        return;

      var local = mount.transform.InverseTransformDirection(normal);

      // The normal must point mostly sideways in the link's frame, with |x| of at least 0.7, to
      // count as aiming at a side.
      if (Mathf.Abs(local.x) < 0.7f)
        return;

      var facing = Mathf.Sign(local.x);
      var outward = mount.transform.right * facing;

      // what the box's half comes to in that direction, its own turn applied
      var turned = Quaternion.Inverse(
          Quaternion.Euler(0f, ___m_placeRotationDegrees * ___m_placeRotation, 0f))
        * -outward;

      // The footprint's reach toward the link. For a box from -1 to 1 in x with turned.x of 1,
      // this gives 1.
      var half = Mathf.Max(box.min.x * turned.x, box.max.x * turned.x)
        + Mathf.Max(box.min.z * turned.z, box.max.z * turned.z);

      // where along the link the pointer aims
      var along = Mathf.Clamp(mount.transform.InverseTransformPoint(point).z, -1f, 1f);

      // The side face sits at ±Half, and the piece is pushed out by its reach so that its face
      // touches that side.
      point = mount.transform.TransformPoint(
          new Vector3(facing * mount.Half, 0f, along))
        + outward * half;
      // An upward normal keeps the piece upright.
      normal = Vector3.up;
    }

    private static void RegisterStore(Container __instance)
    {
      var nview = __instance.GetComponent<ZNetView>();
      if (!nview || nview.GetZDO() == null)
        return;

      nview.Register<ZPackage, Vector3>(StoreRpc, (sender, pkg, spill) =>
      {
        Store(__instance, nview, pkg, spill);
      });
    }

    private static void Store(Container chest, ZNetView nview, ZPackage pkg, Vector3 spill)
    {
      var box = new Inventory("link", null, 1, 1);
      box.Load(pkg);

      foreach (var item in box.GetAllItems())
      {
        // only the owner adds to the chest; what does not fit is dropped
        var fit = nview.IsOwner() ? Fit(chest.GetInventory(), item, item.m_stack) : 0;
        if (fit > 0)
        {
          var copy = item.Clone();
          copy.m_stack = fit;
          chest.GetInventory().AddItem(copy);
        }

        if (item.m_stack > fit)
          ItemDrop.DropItem(item, item.m_stack - fit, spill, Quaternion.identity);
      }
    }

    public enum LinkMode
    {
      Both = 0,
      In = 1,
      Out = 2
    }
  }
}

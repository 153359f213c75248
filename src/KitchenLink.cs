/*
 * Runs a belt piece that works a food station built beside it: pulls raws and fuel off its belt
 * into a store, has a chef carry food onto or off the station, and puts finished food back on the
 * belt. FixedUpdate drives it on a tick: Look finds the station on every peer, then only the
 * network owner runs TakeIn, Cook (which plays, starts and ends chef moves and feeds fires), Push
 * and Save, in that order. The store is cached from the network data and read again whenever the
 * data revision moves. Static walks down the belt total what linked stations ask for, and a
 * Harmony postfix caps the cooking time step of flagged stations.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace ConveyorBelts
{
    /// <summary>
    /// A belt piece that feeds the food station built beside it. Raw food and fuel that come to rest
    /// on its belt are taken into its store, its chef carries them to the station, and what the
    /// station makes is put back on the belt at its drop spot.
    ///
    /// It serves two kinds of station: one with slots (a cooking station or a fermenter) and a
    /// crafting station that makes recipes.
    /// </summary>
    public class KitchenLink : MonoBehaviour
    {
        /// <summary>
        /// Key of the byte array in the link's network data that holds the serialized store.
        /// </summary>
        internal const string StoreKey = "conveyorbelts_kitchen_store";
        /// <summary>
        /// Boolean in a cooking station's network data; when true, HoldWhileAway caps that
        /// station's time step.
        /// </summary>
        internal const string StationKey = "conveyorbelts_kitchen";

        // How long cooking may be credited at once on a linked station. A zone that comes back
        // after a long time away would otherwise be credited all of it in one step and burn what
        // was on the station.
        private const float MaxCookStep = 2f;
        /// <summary>
        /// Store work runs at most once per this many seconds, whatever the physics rate.
        /// </summary>
        private const float TickSeconds = 0.1f;
        // Finding the station costs an overlap and several component lookups per collider, so it
        // is done less often than the tick. A second of slip in a new station is nothing.
        private const float LookSeconds = 1f;
        /// <summary>
        /// Base gap between two pushes onto the belt; dividing it by the power boost makes pushes
        /// faster, so a boost of 2 gives 0.5 s.
        /// </summary>
        private const float PushSeconds = 1f;
        /// <summary>
        /// The payload is the cue cast to int, which every peer's chef receives through Announced.
        /// </summary>
        private const string ChefMoveRpc = "ConveyorBelts_ChefMove";
        private ZNetView _nview;
        private BeltPaths _paths;
        private PowerNode _power;
        private FoodStation _station;
        /// <summary>
        /// The three timers hold Time.time values, and a step runs once Time.time reaches its
        /// timer.
        /// </summary>
        private float _nextTick;
        private float _nextLook;
        private float _nextPush;
        /// <summary>
        /// Set in Awake from the mover's Narrow flag; with no BeltMover it falls back to the wide
        /// layout.
        /// </summary>
        internal Galley Galley { get; private set; } = Galley.Wide;
        // The zone the station is looked for in: beside the belt, on its open side.
        private static readonly Vector3 ZoneHalf = new Vector3(2.4f, 1.5f, 2.8f);
        /// <summary>
        /// The box is pushed out past the belt edge by its own half width, so its near face sits on
        /// the edge: with BeltEdge 1 the centre x is -3.4 and the box spans -5.8 to -1.0 in local
        /// space.
        /// </summary>
        private Vector3 ZoneCenter => new Vector3(-Galley.BeltEdge - ZoneHalf.x, 1f, 3.9f);
        // Where finished food is put back on the belt.
        private static readonly Vector3 OutPoint = new Vector3(0f, 0.59f, 0.6f);
        /// <summary>
        /// World position of OutPoint, which depends on where the piece stands and how it is
        /// turned.
        /// </summary>
        internal Vector3 DropSpot => transform.TransformPoint(OutPoint);
        // Everything but items, characters, water and smoke.
        private static int _lookMask;
        internal static readonly HashSet<string> NotFood = new HashSet<string> { "piece_FrostFoundry" };
        /// <summary>
        /// Shared buffer for the overlap; with more than 64 colliders in the box, the rest are not
        /// seen.
        /// </summary>
        private static readonly Collider[] Hits = new Collider[64];
        /// <summary>
        /// Every KitchenLink alive.
        /// </summary>
        internal static readonly List<KitchenLink> All = new List<KitchenLink>();
        /// <summary>
        /// The Unity bool check on k drops links that have been destroyed but are still listed.
        /// </summary>
        internal static IEnumerable<KitchenLink> On(PowerNetwork.Network net) =>
            All.Where(k => k && net != null && k._power && k._power.Net == net && k._nview.IsValid());
        /// <summary>
        /// Cache of the store, valid only while _readRevision still matches the data's revision.
        /// </summary>
        private KitchenStore _store;
        private uint _readRevision;
        /// <summary>
        /// Set by any step that alters the store and cleared by Save, so the store is written at
        /// most once per tick.
        /// </summary>
        private bool _changed;
        private Chef _chef;
        /// <summary>
        /// The one chef action under way, if any; null means the chef is idle and Cook may start a
        /// new one.
        /// </summary>
        private Move _move;
        /// <summary>
        /// A timed chef action: Start is the Time.time it was announced, and the times in its Beat
        /// are offsets from Start.
        /// </summary>
        private class Move
        {
            /// <summary>
            /// Picks which beat timings the move follows and, in Play and Coming, what it does.
            /// </summary>
            internal ChefCues.Cue Cue;
            internal ChefCues.Beat Beat => ChefCues.Beats[Cue];
            internal float Start;
            /// <summary>
            /// Raw names to put on for an On move; an empty list for a move that takes food off.
            /// </summary>
            internal List<string> Raws;
            internal FoodRecipe Recipe;
            // Each set once, when its beat has come.
            internal bool Hit;
            internal bool Released;
        }
        /// <summary>
        /// Reads the store again when none is cached or another write has moved the data revision;
        /// Resolve drops items whose kind cannot be found.
        /// </summary>
        internal KitchenStore Store
        {
            get
            {
                ZDO zdo = _nview.GetZDO();
                if (_store == null || zdo.DataRevision != _readRevision)
                {
                    _store = KitchenStore.Read(zdo.GetByteArray(StoreKey), Resolve);
                    _readRevision = zdo.DataRevision;
                }
                return _store;
            }
        }
        /// <summary>
        /// Callers get null both when there is no station and when the cached one is no longer
        /// valid.
        /// </summary>
        internal FoodStation Station => _station == null || !_station.Valid ? null : _station;
        /// <summary>
        /// Each power network has its own cookbook; with no power node there is none and the link
        /// takes whatever its station uses.
        /// </summary>
        private Cookbook Book => _power ? Cookbook.For(_power.Net) : null;
        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _paths = GetComponent<BeltPaths>();
            _power = GetComponent<PowerNode>();
            Galley = Galley.Of(GetComponent<BeltMover>()?.Narrow ?? false);
            // Only a piece with network data is listed in All and answers chef cues.
            if (_nview && _nview.GetZDO() != null)
            {
                All.Add(this);
                _nview.Register<int>(ChefMoveRpc, (sender, cue) =>
                {
                    // The chef is made in Start, so a cue that arrives before it exists is
                    // ignored.
                    if (_chef) _chef.Announced((ChefCues.Cue)cue);
                });
            }
            // Every link after the first finds the mask already built and stops here.
            if (_lookMask != 0) return;
            _lookMask = ~LayerMask.GetMask("item", "character", "character_net", "character_noenv",
                "character_trigger", "character_ghost", "viewblock", "WaterVolume", "Water", "smoke");
        }
        private void Start()
        {
            // Made in Start rather than Awake, once the view can be checked as valid.
            if (_nview && _nview.IsValid()) _chef = Chef.Make(this);
        }
        private void OnDestroy()
        {
            All.Remove(this);
        }
        private void OnDisable()
        {
            // Only the move is dropped; raws for it are still in the store, since they leave it
            // only when they are put on.
            _move = null;
        }
        private void FixedUpdate()
        {
            if (!_nview || !_nview.IsValid()) return;
            // Losing power cancels the move on every frame, not just on ticks, before the tick
            // check below returns.
            if (!_power || !_power.Powered) _move = null;
            if (!_power || !_power.Powered || Time.time < _nextTick) return;
            _nextTick = Time.time + TickSeconds;
            // Look runs on every peer, so non-owners also know the station for StatusLine and the
            // planner queries.
            if (Time.time >= _nextLook)
            {
                _nextLook = Time.time + LookSeconds / _power.Boost;
                Look();
            }
            // Only the owner of the link's network data changes the store; others keep no move.
            if (!_nview.IsOwner())
            {
                _move = null;
                return;
            }
            // Drops a destroyed station at once, so the steps below never use it.
            if (_station != null && !_station.Valid) _station = null;
            KitchenStore store = Store;
            Cookbook book = Book;
            // Taking in needs no ownership of the station, only of the belt and the link.
            TakeIn(store, book);
            // Own asks for the station's view and returns false until it is granted, so cooking
            // begins a tick or more later; meanwhile any move is dropped.
            if (_station != null && Own(_station.View)) Cook(store, book);
            else _move = null;
            // While a move with a release beat has not released yet, pushing waits for Play to
            // push at release; Push returns true on an empty store, so the timer restarts then
            // too.
            if (Time.time >= _nextPush && !(_move?.Beat.Release is not null && !_move.Released) && Push(store))
                _nextPush = Time.time + PushSeconds / _power.Boost;
            // One write per tick at most, after every step has had its turn.
            if (_changed) Save();
        }
        // The station that sits closest to its place beside the belt.
        private void Look()
        {
            // best and fit keep the station whose spot is missed by the least.
            Component best = null;
            float fit = float.MaxValue;
            // The box is set in the link's local frame and turned with it, so it always lies on
            // the belt's open side.
            int count = Physics.OverlapBoxNonAlloc(transform.TransformPoint(ZoneCenter), ZoneHalf,
                Hits, transform.rotation, _lookMask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < count; i++)
            {
                // Each collider is tested as cooking station, then fermenter, then crafting
                // station; the first found counts.
                Component piece = Hits[i].GetComponentInParent<CookingStation>();
                if (!piece) piece = Hits[i].GetComponentInParent<Fermenter>();
                if (!piece) piece = Hits[i].GetComponentInParent<CraftingStation>();
                // Only food stations that have a snap spot for this galley width are weighed.
                if (piece && FoodStation.Is(piece) && PlaceOf(Utils.GetPrefabName(piece.gameObject), out StationPlace.Spot spot))
                {
                    // Several colliders of one station give the same value, so the station is
                    // weighed again without harm.
                    float off = spot.Miss(transform.InverseTransformPoint(piece.transform.position));
                    if (off < fit) { fit = off; best = piece; }
                }
            }
            // A change of station clears the old slot station's mark (only if this peer owns it)
            // and drops the move, whose beats belonged to the old one.
            if (_station == null || _station.Piece != best)
            {
                if (_station is FoodStation.Slots slots && slots.Valid && slots.View.IsOwner()) slots.Mark(false);
                _station = best ? FoodStation.Of(best) : null;
                _move = null;
            }
            // Heats are sought again on every look, reusing the shared buffer now that the loop is
            // done with it.
            _station?.FindHeats(Hits, _lookMask);
        }
        private static bool Own(ZNetView view)
        {
            // Returns true only when this peer already owns the view; otherwise it claims
            // ownership and returns false, so the caller tries again on a later tick.
            if (!view || !view.IsValid()) return false;
            if (view.IsOwner()) return true;
            view.ClaimOwnership();
            return false;
        }
        // How much of a fuel the station wants.
        internal int Asks(string fuel)
        {
            // Zero unless the link is powered and its station is valid and burns this fuel.
            if (!_nview || !_nview.IsValid() || !_power || !_power.Powered || _station == null || !_station.Valid || !_station.Burns(fuel)) return 0;
            Cookbook book = Book;
            if (book == null) return 0;
            KitchenStore store = Store;
            // The store decides the amount, told whether the station has work so a fire is kept up
            // only when needed.
            return store.Asks(fuel, Cooking(store, book));
        }
        // How much of a fuel the links down the belt from a point ask for, less what already rides
        // there. The walk stops at a link that takes the item off the belt.
        internal static int AskedDown(BeltPaths from, Vector3 point, string name, PowerNetwork.Network net)
        {
            // Starts on the path the point lies on and walks downstream.
            Path lie = from ? Runs.PathOf(from, point, out _) : null;
            // A path met twice ends the walk, so a belt loop cannot run forever.
            HashSet<Path> seen = new HashSet<Path>();
            // held counts what rides on every path walked, sent what the asking links want;
            // shortfall is updated only at an asking link, so items past the last one do not
            // count.
            int sent = 0, held = 0, shortfall = 0;
            Path next;
            for (; lie != null && seen.Add(lie); lie = next)
            {
                // Example: path A holds 2 and its link asks 5, giving sent 5 and shortfall 3; path
                // B then holds 4 and its link asks 3, giving held 6, sent 8 and shortfall 2.
                foreach (RidingItem goes in lie.Items)
                    if (KitchenStore.NameOf(goes.Item) == name) held += goes.Item.m_stack;
                BeltPaths at = lie.Piece;
                KitchenLink link = at ? at.GetComponent<KitchenLink>() : null;
                // A Link on the starting piece itself is ignored, so the sender cannot stop its
                // own walk.
                Link to = at && at != from ? at.GetComponent<Link>() : null;
                bool asked = false;
                if (link && link._power && link._power.Net == net)
                {
                    int use = link.Asks(name);
                    if (use > 0)
                    {
                        sent += use;
                        shortfall = sent - held;
                        asked = true;
                    }
                }
                // A piece whose kitchen link asked does not stop the walk even if its Link would
                // take the item.
                if (!asked && to && to.BeltTakes(name)) break;
                Join end = lie.End;
                if (end == null) break;
                Belt filter = end.Filter;
                // At a filter the walk follows the branch the filter picks for this name, or
                // branch 0 when the filter has no piece.
                next = filter != null ? filter.Paths[filter.Piece ? filter.Piece.Choose(name) : 0] : end.To;
            }
            return Mathf.Max(0, shortfall);
        }
        // What the raws in the store would make, less what the move under way uses, for the meals
        // the planner wants.
        internal IEnumerable<(string meal, int amount)> OnTheWay(System.Func<string, bool> planned)
        {
            // Yields nothing without a valid station.
            FoodStation station = Station;
            if (station == null) yield break;
            Dictionary<string, int> left = new Dictionary<string, int>();
            // Only names counted in the store are debited, and a count can go below zero.
            void Debit(string name, int n)
            {
                if (left.ContainsKey(name)) left[name] -= n;
            }
            // Totals each raw name across the store's stacks.
            foreach (ItemDrop.ItemData item in Store.Raw) left[KitchenStore.NameOf(item)] = (left.TryGetValue(KitchenStore.NameOf(item), out int a) ? a : 0) + item.m_stack;
            // A move that has not hit yet still has its inputs in the store, so they are taken out
            // of the count here.
            if (_move is { Hit: false, Cue: ChefCues.Cue.Make })
                foreach ((string name, int n) in _move.Recipe.Inputs) Debit(name, n);
            if (_move is { Hit: false, Cue: ChefCues.Cue.On })
                foreach (string raw in _move.Raws) Debit(raw, 1);
            if (station is FoodStation.Slots slots)
            {
                // Each raw of a slot station makes one meal kind; the yield is the count times the
                // amount one raw gives.
                foreach (KeyValuePair<string, int> i in left)
                    if (i.Value > 0)
                    {
                        (string meal, int one) = slots.Makes(i.Key);
                        if (planned(meal)) yield return (meal, one * i.Value);
                    }
                yield break;
            }
            // Recipes are filled greedily in Usable order, each one debiting before the next is
            // weighed.
            foreach (FoodRecipe recipe in ((FoodStation.Crafting)station).Usable.Where(r => planned(r.Output)))
            {
                // Example: 7 of an input and a recipe needing 2 give 3 times, leaving 1; a count
                // at or below zero gives no times.
                int times = recipe.Inputs.Min(i => left.TryGetValue(i.Item1, out int have) ? have / i.Item2 : 0);
                if (times <= 0) continue;
                foreach ((string name, int n) in recipe.Inputs) Debit(name, times * n);
                yield return (recipe.Output, times * recipe.Amount);
            }
        }

        // Whether anything of this kind is here already or on its way, in or out of the pot.
        internal bool Busy(string meal)
        {
            FoodStation station = Station;
            if (station == null) return false;
            // A move under way counts as busy before it lands.
            if (Coming.Any(c => c.meal == meal)) return true;
            KitchenStore store = Store;
            if (station is FoodStation.Slots slots)
            {
                // A slot station is busy with a meal it is cooking or one a raw in the store would
                // make.
                return slots.Cooks(meal) || store.Raw.Any(r => slots.Makes(KitchenStore.NameOf(r)).Item1 == meal);
            }
            FoodStation.Crafting crafting = (FoodStation.Crafting)station;
            // A crafting station is busy with a meal when some usable recipe for it can be made
            // from the store.
            return crafting.Usable.Any(r => r.Output == meal && store.CanMake(r.Inputs));
        }
        // What the move under way will make, until it has landed.
        internal IEnumerable<(string meal, int amount)> Coming
        {
            get
            {
                // Once the move has hit, its food counts as on the station or in the store, not as
                // coming.
                if (_move == null || _move.Hit) return Enumerable.Empty<(string, int)>();
                // A Make move yields its recipe's output; an On move yields one entry per raw;
                // moves that take food off yield nothing.
                if (_move.Cue == ChefCues.Cue.Make) return new[] { (_move.Recipe.Output, _move.Recipe.Amount) };
                if (_move.Cue == ChefCues.Cue.On && _station is FoodStation.Slots slots) return _move.Raws.Select(slots.Makes);
                return Enumerable.Empty<(string, int)>();
            }
        }
        // Whether a link down the belt from the drop spot, on the same network, makes a planned
        // meal of this raw before a link takes it off the belt.
        internal bool Reaches(string name, PowerNetwork.Network net, System.Func<string, bool> planned)
        {
            // Walks from the drop spot, so only links after this one are asked.
            Path lie = _paths ? Runs.PathOf(_paths, DropSpot, out _) : null;
            HashSet<Path> seen = new HashSet<Path>();
            Path next;
            for (; lie != null && seen.Add(lie); lie = next)
            {
                BeltPaths at = lie.Piece;
                // This link's own piece is passed over, so it neither answers nor stops the walk.
                if (at && at != _paths)
                {
                    KitchenLink link = at.GetComponent<KitchenLink>();
                    if (link && link._power && link._power.Net == net && link.Station != null
                        && link.Station.MealsFrom(name).Any(planned)) return true;
                    Link to = at.GetComponent<Link>();
                    // A Link that takes the raw off the belt ends the walk with false.
                    if (to && to.BeltTakes(name)) return false;
                }
                Join end = lie.End;
                if (end == null) return false;
                Belt filter = end.Filter;
                // Branches are chosen as in AskedDown, by the filter's pick for this name.
                next = filter != null ? filter.Paths[filter.Piece ? filter.Piece.Choose(name) : 0] : end.To;
            }
            return false;
        }

        // A crafting station is given a recipe; a station with slots has its done food taken off,
        // or else is given raws for its free slots.
        private void StartMove(KitchenStore store, Cookbook book)
        {
            // A crafting station gets a recipe move instead, and nothing below runs for it.
            if (_station is FoodStation.Crafting crafting) { StartMake(crafting, store, book); return; }
            FoodStation.Slots slots = (FoodStation.Slots)_station;
            // A ready station gets a take-off move: Tap for a fermenter, Off for any other slot
            // station.
            ChefCues.Cue cue = slots.IsFermenter ? ChefCues.Cue.Tap : ChefCues.Cue.Off;
            List<string> raws = new List<string>();
            if (!slots.Ready)
            {
                // One raw is picked for each free slot, and the raws picked so far are passed
                // along to the picker.
                for (int space = slots.FreeSlots; space > 0; --space)
                {
                    string raw = book == null ? store.PickRaw(slots.Takes, raws) : PickForBook(store, book, raws);
                    if (raw == null) break;
                    raws.Add(raw);
                    (string meal, int one) = slots.Makes(raw);
                    // Each pick is counted in the book at once, so the next pick sees that meal's
                    // want smaller.
                    if (book != null) book.Fed(meal, one);
                }
                // No raw to put on means no move, and the chef stays idle.
                if (raws.Count == 0) return;
                cue = ChefCues.Cue.On;
            }
            Announce(new Move { Cue = cue, Start = Time.time, Raws = raws });
        }
        private void StartMake(FoodStation.Crafting crafting, KitchenStore store, Cookbook book)
        {
            FoodRecipe recipe = Pick(crafting, store, book);
            // No recipe or no fire under the station means no move.
            if (recipe == null || !crafting.HasFire) return;
            // The output is counted in the book before the chef starts, as in StartMove.
            book?.Fed(recipe.Output, recipe.Amount);
            Announce(new Move { Cue = ChefCues.Cue.Make, Start = Time.time, Recipe = recipe });
        }
        // The first recipe the store can make, in the cookbook's order where there is one.
        private FoodRecipe Pick(FoodStation.Crafting crafting, KitchenStore store, Cookbook book)
        {
            // Only recipes the store holds every input for are weighed.
            List<FoodRecipe> usable = crafting.Usable.Where(r => store.CanMake(r.Inputs)).ToList();
            if (book == null) return usable.FirstOrDefault();
            foreach (string meal in book.Order)
            {
                // The first meal in the book's order that this link is short of and has a makeable
                // recipe wins.
                FoodRecipe recipe = book.ShortFor(this, meal) ? usable.FirstOrDefault(r => r.Output == meal) : null;
                if (recipe != null) return recipe;
            }
            return null;
        }
        private void Announce(Move move)
        {
            // The move is set here, then every peer's chef is told of its cue.
            _move = move;
            _nview.InvokeRPC(ZNetView.Everybody, ChefMoveRpc, (int)move.Cue);
        }
        private void Play(KitchenStore store)
        {
            // Seconds since the move began, compared with the beat's offsets.
            float at = Time.time - _move.Start;
            ChefCues.Beat beat = _move.Beat;
            // Effects land only when this peer owns both the link and the station.
            bool own = _nview.IsOwner() && _station.View.IsOwner();
            // Hit is set even without ownership, so the effect of this move is skipped, not tried
            // again.
            if (!_move.Hit && at >= beat.Hit)
            {
                _move.Hit = true;
                if (own && _station is FoodStation.Crafting crafting) Make(store, crafting, _move.Recipe);
                else if (own && _move.Cue == ChefCues.Cue.On) PutOn(store, _move.Raws);
                else if (own) TakeOff(store);
            }
            // Release runs once, and is where the push held back by FixedUpdate takes place.
            if (beat.Release is float release && !_move.Released && at >= release)
            {
                _move.Released = true;
                if (own && Push(store)) _nextPush = Time.time + PushSeconds / _power.Boost;
            }
            // Past the beat's end the move is cleared, and Cook may start the next one at once.
            if (at >= beat.End) _move = null;
        }
        private void Make(KitchenStore store, FoodStation.Crafting crafting, FoodRecipe recipe)
        {
            // Checked again because the store may have been read anew or changed since the recipe
            // was picked.
            if (!store.CanMake(recipe.Inputs)) return;
            bool cheated = store.Craft(recipe.Inputs) | crafting.Cheated;
            // The recipe's amount is made one item at a time; an item that comes back null is not
            // added.
            for (int i = 0; i < recipe.Amount; i++)
            {
                ItemDrop.ItemData made = FoodStation.Make(recipe.Output, cheated);
                if (made != null) store.AddOut(made);
            }
            _changed = true;
        }
        // Move the food and fuel that rests on the belt into the store, as far as the station and
        // the cookbook want it.
        private void TakeIn(KitchenStore store, Cookbook book)
        {
            // Needs a station and that this peer owns the belt's items.
            if (_station == null || !_paths || !_paths.Owner) return;
            ZDOID within = _nview.GetZDO().m_uid;
            // The items are copied out first because Delete and SetStack change the path's item
            // lists.
            _over.Clear();
            foreach (Path lie in _paths.Paths)
                foreach (RidingItem item in lie.Items)
                    if (item.Place <= lie.Length && item.From != within) _over.Add(item);
            foreach (RidingItem item in _over)
            {
                string name = KitchenStore.NameOf(item.Item);
                // Fuel takes the whole stack; raws are capped by what the book has spare, e.g. a
                // stack of 10 with 4 spare gives take 4.
                int stack = item.Item.m_stack, take = book == null ? stack : Mathf.Min(stack, book.Spare(name));
                FoodStation.Crafting crafting = _station as FoodStation.Crafting;
                // A raw needs a positive take and a want; a crafting station also caps it by Most;
                // a fuel is taken only if the station burns it.
                int got = _station.Takes(name)
                    ? take > 0 && Wants(book, name)
                        ? crafting != null ? store.TakeRaw(item.Item, take, crafting.Most(name)) : store.TakeRaw(item.Item, take)
                        : 0
                    : _station.Burns(name) ? store.TakeFuel(item.Item, stack) : 0;
                if (got <= 0) continue;
                _changed = true;
                // A planned name is passed to the book as a negative amount of the taken count.
                if (book != null && book.Plans(name))
                    book.Fed(name, -got);
                // A stack taken whole leaves the belt; otherwise what remains rides on, e.g. 6
                // left of 10.
                if (got >= stack) Runs.Delete(item, false);
                else Runs.SetStack(item, stack - got, true);
            }
        }

        /// <summary>
        /// Without a book any raw the station takes is wanted; with one, only if a meal it makes is
        /// short.
        /// </summary>
        private bool Wants(Cookbook book, string raw) =>
            _station != null && _station.Takes(raw) && (book == null || _station.MealsFrom(raw).Any(meal => book.ShortFor(this, meal)));
        private void Cook(KitchenStore store, Cookbook book)
        {
            // A slot station is marked each cooking tick, and overdue food is taken off before the
            // move plays.
            if (_station is FoodStation.Slots slots)
            {
                slots.Mark(true);
                if (slots.Overdue) TakeOff(store);
            }
            // Play runs before StartMove, so a move that ends on this tick is followed by the next
            // one at once.
            if (_move != null) Play(store);
            // With a book, the store is given a test that holds for raws none of whose meals the
            // book plans.
            if (book != null && store.SendOut(r => !_station.MealsFrom(r).Any(book.Plans))) _changed = true;
            if (_move == null) StartMove(store, book);
            // Taken after the new move starts, so a fresh On move counts as work.
            bool hungry = Cooking(store, book);
            foreach (FoodStation.Heat heat in _station.Heats)
                if (Own(heat.View) && KitchenStore.Feeds(heat.Level, heat.Max, hungry) && store.TakeOneFuel(heat.Fuel))
                {
                    heat.Feed();
                    _changed = true;
                }
        }
        // Whether the station has work, so its fire is kept up.
        private bool Cooking(KitchenStore store, Cookbook book)
        {
            if (_station is FoodStation.Crafting crafting)
                return _move?.Cue == ChefCues.Cue.Make || Pick(crafting, store, book) != null;
            // A slot station has work while it holds food or an On move is carrying some.
            if (((FoodStation.Slots)_station).HasFood || _move?.Cue == ChefCues.Cue.On) return true;
            return book != null ? store.Raw.Any(r => Wants(book, KitchenStore.NameOf(r))) : store.Raw.Count > 0;
        }
        /// <summary>
        /// Both lists are reused every tick instead of being made new.
        /// </summary>
        private readonly List<RidingItem> _over = new List<RidingItem>();
        private readonly List<ItemDrop.ItemData> _made = new List<ItemDrop.ItemData>();

        private void TakeOff(KitchenStore store)
        {
            _made.Clear();
            ((FoodStation.Slots)_station).TakeDone(_made);
            // Everything taken off goes to the out list for Push.
            foreach (ItemDrop.ItemData item in _made) store.AddOut(item);
            if (_made.Count > 0) _changed = true;
        }
        private void PutOn(KitchenStore store, List<string> raws)
        {
            FoodStation.Slots slots = (FoodStation.Slots)_station;
            // Free slots are counted again at hit time, since the station may have filled since
            // the move began.
            int free = slots.FreeSlots;
            foreach (string raw in raws)
            {
                if (free <= 0) break;
                // A raw no longer in the store is skipped, and the next one is tried.
                if (store.NextRaw(n => n == raw) is not { } put) continue;
                slots.Put(put);
                --free;
                _changed = true;
            }
        }
        // The first raw in the store for a meal the cookbook is short of, in its order.
        private string PickForBook(KitchenStore store, Cookbook book, List<string> picked)
        {
            foreach (string meal in book.Order)
            {
                if (!book.ShortFor(this, meal)) continue;
                // The first short meal in book order with a raw that makes it wins.
                if (store.PickRaw(r => _station.MealsFrom(r).Contains(meal), picked) is { } raw) return raw;
            }
            return null;
        }
        // Puts the first finished item on the belt at the drop spot.
        private bool Push(KitchenStore store)
        {
            // An empty out list counts as success, so FixedUpdate restarts its push timer.
            if (store.Out.Count == 0) return true;
            Vector3 at = DropSpot;
            float place = 0f;
            Path path = _paths ? Runs.PathOf(_paths, at, out place) : null;
            // False when the drop spot is on no path or the belt will not take the item;
            // FixedUpdate then tries again on the next tick.
            if (path == null) return false;
            // The item is stamped with this link's id, which TakeIn skips.
            if (Runs.PutOn(store.Out[0], path, place, at, transform.rotation, _nview.GetZDO().m_uid, true) == null) return false;
            store.Out.RemoveAt(0);
            _changed = true;
            return true;
        }
        private void Save()
        {
            ZDO zdo = _nview.GetZDO();
            zdo.Set(StoreKey, _store.Save());
            // Storing the revision after this peer's own write keeps Store from reading back what
            // it just wrote.
            _readRevision = zdo.DataRevision;
            _changed = false;
        }
        private static bool Resolve(int hash, ItemDrop.ItemData item)
        {
            // Gives the read item its prefab and shared data; returning false leaves the item out
            // of the store.
            GameObject prefab = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(hash) : null;
            if (!prefab || !prefab.TryGetComponent(out ItemDrop drop))
            {
                Jotunn.Logger.LogWarning(string.Format("Kitchen link: an item in its store is of a kind this game does not know (hash {0}): left out", hash));
                return false;
            }
            item.m_dropPrefab = prefab;
            item.m_shared = drop.m_itemData.m_shared;
            return true;
        }
        // Drops everything in the store at the drop spot and empties it.
        internal void TakenDown()
        {
            // Only the owner drops the items, so they appear once.
            if (!_nview || !_nview.IsValid() || !_nview.IsOwner()) return;
            KitchenStore store = Store;
            Vector3 at = DropSpot;
            foreach (ItemDrop.ItemData item in store.Raw.Concat(store.Fuel).Concat(store.Out))
                ItemDrop.DropItem(item, 0, at, transform.rotation);
            // The store is emptied in memory and in the network data, so a later read finds
            // nothing.
            _store = new KitchenStore();
            _nview.GetZDO().Set(StoreKey, _store.Save());
            // The station loses its mark, so its time step is no longer capped.
            if (_station is FoodStation.Slots slots && slots.Valid && slots.View.IsOwner()) slots.Mark(false);
        }
        /// <summary>
        /// Looks up the snap spot for a station prefab in this galley width; false when there is
        /// none.
        /// </summary>
        internal bool PlaceOf(string station, out StationPlace.Spot spot) =>
            StationPlace.TryGet(station, Galley, out spot);
        internal string StatusLine()
        {
            // Every line below is built only when there is a valid station.
            if (!_nview || !_nview.IsValid() || _station == null || !_station.Valid)
                return "<color=orange>No food station: build one on the open side of the chef's room, behind the belt. It snaps into place.</color>";
            FoodStation.Crafting crafting = _station as FoodStation.Crafting;
            List<string> lines = new List<string>
            {
                "Runs: " + _station.Name + (crafting != null ? string.Format(", level {0}", crafting.Level) : "")
            };
            // Only a station that needs fire reports one: none at all, or none burning.
            if (_station.NeedsFire && !_station.Heats.Any())
                lines.Add("<color=orange>Fire: none under the station</color>");
            else if (_station.NeedsFire && !_station.Heats.Any(h => h.Burning))
                lines.Add("<color=orange>Fire: needs " + ItemName(_station.Heats[0].Fuel) + "</color>");
            // Each fuel is asked about once, however many heats burn it.
            foreach (string fuel in _station.Heats.Select(h => h.Fuel).Distinct())
            {
                int asked = Asks(fuel);
                if (asked > 0) lines.Add(string.Format("Asks for {0}: {1} (through chest portals)", ItemName(fuel), asked));
            }
            Cookbook book = Book;
            if (book != null) lines.Add(BookLine(book));
            KitchenStore store = Store;
            if (store.Raw.Count + store.Fuel.Count > 0) lines.Add("Waiting to go on: " + List(store.Raw.Concat(store.Fuel)));
            if (store.Out.Count > 0) lines.Add("Waiting to go out: " + List(store.Out));
            return string.Join("\n", lines);
        }
        private string BookLine(Cookbook book)
        {
            // Only meals the station has a raw for are weighed.
            List<string> makes = book.Order.Where(m => _station.RawFor(m) != null).ToList();
            if (makes.Count == 0) return "Cookbook: no meal on the list that its station makes";
            // Short meals are listed under their display names.
            List<string> wanted = makes.Where(m => book.ShortFor(this, m)).Select(m => Meals.Name(m)).ToList();
            if (wanted.Count != 0) return "Cookbook: cooks " + string.Join(", ", wanted);
            return "Cookbook: every meal it can make is full";
        }
        /// <summary>
        /// Items are grouped by display name and their stacks summed, giving entries such as a name
        /// followed by x5.
        /// </summary>
        private static string List(IEnumerable<ItemDrop.ItemData> items) =>
            string.Join(", ", items.GroupBy(i => Localization.instance.Localize(i.m_shared.m_name))
                .Select(g => string.Format("{0} x{1}", g.Key, g.Sum(i => i.m_stack))));
        private static string ItemName(string prefab)
        {
            GameObject go = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
            ItemDrop drop = go ? go.GetComponent<ItemDrop>() : null;
            // Falls back to the prefab name when the item is unknown.
            if (!drop) return prefab;
            return Localization.instance.Localize(drop.m_itemData.m_shared.m_name).ToLowerInvariant();
        }
        public static void Patch(Harmony harmony)
        {
            // Looked up by name, so a missing method leaves the patch out instead of failing.
            MethodInfo getDeltaTime = AccessTools.Method(typeof(CookingStation), "GetDeltaTime");
            if (getDeltaTime != null)
            {
                harmony.Patch(getDeltaTime, postfix: new HarmonyMethod(typeof(KitchenLink), nameof(HoldWhileAway)));
                return;
            }
            Jotunn.Logger.LogWarning("CookingStation.GetDeltaTime not found: food on a kitchen link's station burns while its zone is unloaded, as in vanilla.");
        }
        private static void HoldWhileAway(ref float __result, ZNetView ___m_nview)
        {
            if (__result > MaxCookStep && ___m_nview && ___m_nview.IsValid() && ___m_nview.GetZDO().GetBool(StationKey, false))
                __result = MaxCookStep;
        }
    }
}

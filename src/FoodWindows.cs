using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ConveyorBelts
{
    /// <summary>
    /// The portal window: the mode, the id portals share, the range, what the
    /// portal sits on and reaches, and its item filter.
    /// </summary>
    public class ChestPortalWindow : SettingsWindow
    {
        private const float Width = 760f;
        private const float Height = 854f;

        /// <summary>
        /// Closes any open filter page first, so the portal window does not open over a filter page
        /// left from another piece.
        /// </summary>
        public static void Open(ChestPortal portal)
        {
            FilterPart.ClosePage();
            Open<ChestPortalWindow>(portal.GetComponent<ZNetView>());
        }

        protected override string Title => "Chest portal";

        protected override Vector2 Size => new Vector2(Width, Height);

        private ChestPortal Portal => Piece ? Piece.GetComponent<ChestPortal>() : null;

        protected override void BuildContent(Transform root)
        {
            float x = 30f, y = 60f, w = 700f;
            Color label = GUIManager.Instance.ValheimOrange;

            Label(root, "Mode", 16, x, y, 80f, 32f, label);
            var take = Button(root, "Take", x + 80f, y, 140f, 32f);
            var give = Button(root, "Give", x + 230f, y, 140f, 32f);
            take.onClick.AddListener(() => Portal.SetMode(ChestPortal.PortalMode.Take));
            give.onClick.AddListener(() => Portal.SetMode(ChestPortal.PortalMode.Give));
            var onLink = Label(root, "Takes only the fuel kitchen links down the belt ask for, with a cookbook. Gives nothing.",
                14, x + 80f, y, w - 80f, 32f, Color.white);
            // On a link the mode buttons are hidden and a fixed line stands in their place, since
            // a link portal only takes the fuel its kitchen links ask for.
            OnRefresh(() =>
            {
                bool link = Portal.HostOf?.Kind == ChestPortal.HostKind.Link;
                take.gameObject.SetActive(!link);
                give.gameObject.SetActive(!link);
                onLink.gameObject.SetActive(link);
                Mark(take, "Take", Portal.Mode == ChestPortal.PortalMode.Take);
                Mark(give, "Give", Portal.Mode == ChestPortal.PortalMode.Give);
            });

            y += 44f;
            Label(root, "Id", 16, x, y, 80f, 32f, label);
            var id = TextBox(root, x + 80f, y, 300f, 32f, "(none)", s => Portal.SetId(s));
            id.characterLimit = ChestPortal.MaxIdLength;
            Label(root, "Portals with the same id share items. Empty is an id too.", 13, x + 400f, y, w - 400f, 32f, Color.gray);
            // Skipped while the box has focus, so the refresh does not overwrite what the player
            // is typing.
            OnRefresh(() => { if (!id.isFocused) id.SetTextWithoutNotify(Portal.Id); });

            y += 44f;
            Label(root, "Range", 16, x, y, 200f, 26f, label);
            var rangeValue = Label(root, "", 16, x + w - 200f, y, 200f, 26f, Color.white, TextAnchor.MiddleRight);
            y += 30f;
            // The slider runs from 5 up to the configured maximum range; the value is cut to a
            // whole number of metres before it is set.
            var range = Slider(root, x, y, w, 24f, ChestPortal.MinRange, ChestPortal.MaxRange.Value);
            range.onValueChanged.AddListener(v => Portal.SetRange((int)v));
            OnRefresh(() =>
            {
                // Set without notify, so moving the slider to the stored range does not send the
                // same range back as an edit.
                range.SetValueWithoutNotify(Portal.Range);
                rangeValue.text = Portal.Range + " m";
            });

            y += 34f;
            var status = Label(root, "", 13, x, y, w, 56f, Color.gray);
            OnRefresh(() => status.text = StatusText(Portal));

            y += 66f;
            new FilterPart(Portal.Filter, "portal", false, Lines).Build(this, root, x, y, 300f, x + 330f, 370f);
        }

        private static string StatusText(ChestPortal portal)
        {
            var host = portal.HostOf;
            // One entry per partner portal, as its host's name and its distance rounded to whole
            // metres, for example "Chest 12 m"; a partner on no host shows "?".
            var here = portal.Partners()
                .Select(p => $"{(p.HostOf != null ? p.HostOf.Name : "?")} {Vector3.Distance(portal.transform.position, p.transform.position):0} m")
                .ToList();
            return "On: " + (host != null ? host.Name : "nothing, it must sit on a chest or a link")
                + "\nReaches: " + (here.Count == 0 ? "no portal" : string.Join(", ", here));
        }

        /// <summary>What the portal takes and gives, under its filter.</summary>
        private string Lines(List<string> list)
        {
            var filter = Portal.Filter;
            string names = string.Join(", ", list.Select(filter.EntryName));
            // An empty list leaves the filter unnamed; otherwise Swapped makes the list one of
            // exclusions, as in "everything, but not wood", and without it a list of the only
            // items passed.
            string mode = list.Count == 0 ? "" : filter.Swapped ? ", but not " + names : ", only " + names;
            string takes = "nothing";
            string gives = "nothing";
            // The order of checks matters: with no host nothing moves, a link only takes, and only
            // a chest host honours the Take or Give mode.
            if (Portal.HostOf == null)
            {
                takes = gives = "nothing, until it sits on a chest or a link";
            }
            else if (Portal.HostOf.Kind == ChestPortal.HostKind.Link)
            {
                takes = "ore and fuel the machines on the link take" + mode;
            }
            else if (Portal.Mode == ChestPortal.PortalMode.Take)
            {
                takes = "everything" + mode;
            }
            else
            {
                gives = "everything in the chest" + mode;
            }
            return "<color=#ffb75c>Takes:</color> " + takes + ".\n<color=#ffb75c>Gives:</color> " + gives + ".";
        }
    }

    /// <summary>
    /// The cookbook on a power network: the meals that should always be there.
    /// Once a second the cookbook that runs the network counts what is held
    /// and which plan steps can run, for the kitchens and the panel to read.
    /// </summary>
    public class Cookbook : MonoBehaviour, Interactable
    {
        public const string Label = "Cookbook";

        internal const string ListKey = "conveyorbelts_cookbook";
        internal const string NotUsed = "Not used: another cookbook on this power network sets the meals";

        /// <summary>Every cookbook in the world.</summary>
        internal static readonly List<Cookbook> All = new List<Cookbook>();

        private const string EditRpc = "ConveyorBelts_CookbookEdit";
        private const float CountSeconds = 1f;

        private ZNetView _nview;
        private PowerNode _power;
        private CookbookList _list;
        /// <summary>
        /// The ZDO data revision the cached list was parsed at; a new revision means someone edited
        /// the list and it is parsed again.
        /// </summary>
        private uint _readRevision;
        private float _nextCount;

        // Filled by Count(), and safe to read between counts, which is what the
        // panel does on every refresh.
        private readonly Dictionary<string, int> _counts = new Dictionary<string, int>();
        /// <summary>
        /// What portals landed since the last count; cleared at each count, because the count then
        /// sees those items where they lie.
        /// </summary>
        private readonly Dictionary<string, int> _tally = new Dictionary<string, int>();
        /// <summary>
        /// What is already riding toward stations, kept apart from _counts so it is not counted as
        /// held.
        /// </summary>
        private readonly Dictionary<string, int> _way = new Dictionary<string, int>();
        private MealPlan _plan = new MealPlan(Enumerable.Empty<CookbookList.Card>(), m => null);

        /// <summary>Which link will run, and of which plan step, so the filter lines agree with the tick.</summary>
        private readonly HashSet<(KitchenLink, string)> _routes = new HashSet<(KitchenLink, string)>();

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            _power = GetComponent<PowerNode>();
            if (!_nview || _nview.GetZDO() == null)
            {
                return;
            }
            _nview.Register<string, string, int>(EditRpc, RPC_Edit);
            All.Add(this);
            // A random start within the first second spreads the counts of many cookbooks over
            // different frames.
            _nextCount = Time.time + UnityEngine.Random.Range(0f, CountSeconds);
        }

        private void OnDestroy() => All.Remove(this);

        private bool Valid => _nview && _nview.IsValid();

        internal PowerNetwork.Network Net => _power ? _power.Net : null;

        /// <summary>The cookbook that runs a network: the lowest of them, so two on one network do not fight over who runs.</summary>
        internal static Cookbook For(PowerNetwork.Network net)
        {
            if (net == null)
            {
                return null;
            }
            Cookbook pick = null;
            foreach (var c in All)
            {
                // Ties are settled by position, so every cookbook on a network picks the same one,
                // whatever the order of All.
                if (c && c.Valid && c.Net == net && (pick == null || PowerNetwork.ComparePosition(c.transform.position, pick.transform.position) < 0))
                {
                    pick = c;
                }
            }
            return pick;
        }

        internal bool Overruled => For(Net) is Cookbook a && a != this;

        /// <summary>The list as it is stored.</summary>
        internal string ListText => Valid ? _nview.GetZDO().GetString(ListKey, "") : "";

        private CookbookList List
        {
            get
            {
                ZDO z = Valid ? _nview.GetZDO() : null;
                if (z == null)
                {
                    // With no ZDO an empty list is kept locally, so readers still get a list and
                    // not null.
                    return _list ?? (_list = new CookbookList());
                }
                if (_list == null || z.DataRevision != _readRevision)
                {
                    _list = CookbookList.Parse(z.GetString(ListKey, ""));
                    _readRevision = z.DataRevision;
                }
                return _list;
            }
        }

        internal IReadOnlyList<CookbookList.Card> Cards => List.Cards;

        /// <summary>Whether a meal is on the cookbook.</summary>
        internal bool Lists(string meal) => meal != null && List.Lists(meal);

        internal IReadOnlyList<string> Order => _plan.Order;

        internal bool Plans(string item) => _plan.Plans(item);

        /// <summary>What is held of an item: what the last count found, and what a portal landed since.</summary>
        internal int Holds(string meal) => (_counts.TryGetValue(meal, out int lying) ? lying : 0)
            + (_tally.TryGetValue(meal, out int landed) ? landed : 0);

        /// <summary>Whether a kitchen has to pull an ingredient off the network: not everything we hold is ours to eat.</summary>
        internal bool ShortFor(KitchenLink kitchen, string item) => item != null
            && Holds(item) < _plan.Own(item) + (_routes.Contains((kitchen, item)) ? _plan.Parents(item) : 0);

        /// <summary>What there is beyond what the cookbook sets aside.</summary>
        internal int Spare(string item) => _plan.Own(item) <= 0 ? int.MaxValue : Holds(item) - _plan.Own(item);

        /// <summary>What a portal landed since the last count.</summary>
        internal void Fed(string meal, int count)
        {
            if (meal != null)
            {
                _tally[meal] = (_tally.TryGetValue(meal, out int n) ? n : 0) + count;
            }
        }

        private void Update()
        {
            if (!Valid || Time.time < _nextCount)
            {
                return;
            }
            _nextCount = Time.time + CountSeconds;
            // Only the cookbook that runs the network counts; the others keep their last numbers
            // and show as not used.
            if (Net is { } net && For(net) == this)
            {
                Count();
            }
        }

        /// <summary>The walk the tick makes, run for the panel: what is held, and on which plan step what runs out.</summary>
        private void Count()
        {
            _counts.Clear();
            _tally.Clear();
            _way.Clear();
            _routes.Clear();
            PowerNetwork.Network net = Net;
            // The plan is rebuilt from the cards on every count, so edits to the list take effect
            // within a second.
            MealPlan plan = _plan = new MealPlan(List.Cards, Meals.Find);
            // With no plan steps the counts stay empty, and Holds then gives 0 for every meal.
            if (plan.Order.Count == 0)
            {
                return;
            }
            // What rides the belts of this network counts, so a kitchen does
            // not fetch it a second time.
            foreach (var rider in Riding.All)
            {
                var piece = rider.Path?.Piece;
                if (piece && piece.Power && piece.Power.Net == net)
                {
                    Into(_counts, KitchenStore.NameOf(rider.Item), rider.Stack);
                }
            }
            // And what lies in the chests the links of this network fill.
            var seen = new HashSet<Container>();
            foreach (var link in Link.All)
            {
                if (!link || link.Net != net || !link.Fills)
                {
                    continue;
                }
                foreach (var target in link.Targets)
                {
                    // A chest filled by more than one link is counted once.
                    if (target is Container container && container && seen.Add(container))
                    {
                        foreach (var item in container.GetInventory().GetAllItems())
                        {
                            Into(_counts, KitchenStore.NameOf(item), item.m_stack);
                        }
                    }
                }
            }
            var kept = new Dictionary<string, int>();
            var stations = new HashSet<Component>();
            // A station with slots counts its food once per piece.
            var kitchens = KitchenLink.On(net).Where(k => k.Station != null).ToList();
            foreach (var link in kitchens)
            {
                FoodStation station = link.Station;
                // Slots of the same piece share their food, so it is counted only for the first
                // link that reaches the piece.
                if (station is FoodStation.Slots pair && stations.Add(station.Piece))
                {
                    pair.CountFood(kept);
                }
                // What the link's shelf holds counts toward the meals, with
                // what is still being pulled in.
                foreach (var food in link.Store.Out)
                {
                    Into(_counts, KitchenStore.NameOf(food), food.m_stack);
                }
                foreach (var (name, amount) in link.Coming)
                {
                    Into(_counts, name, amount);
                }
                // What is already riding toward this station is counted apart,
                // so the card that wanted it does not send a second one.
                foreach (var (name, amount) in link.OnTheWay(plan.Plans))
                {
                    Into(_way, name, amount);
                }
                foreach (string item in plan.Taken)
                {
                    if (station.RawFor(item) != null && link.Reaches(item, net, plan.Plans))
                    {
                        _routes.Add((link, item));
                    }
                }
            }
            foreach (var pair in kept)
            {
                Into(_counts, pair.Key, pair.Value);
            }
            // The plan is worked out with what is held, what is on the way, which items a station
            // can make with fire where it needs it, and which items have a route.
            plan.Work(Holds, n => _way.TryGetValue(n, out int w) ? w : 0,
                i => kitchens.Any(k => k.Station.RawFor(i) != null && (!k.Station.NeedsFire || k.Station.Heats.Count > 0)),
                i => _routes.Any(r => r.Item2 == i));

            void Into(Dictionary<string, int> into, string name, int n)
            {
                // Only items the plan has are counted; all others are dropped here.
                if (plan.Plans(name))
                {
                    into[name] = (into.TryGetValue(name, out int had) ? had : 0) + n;
                }
            }
        }

        /// <summary>Whether the plan has this step, and how far it has got, for a card's line on the panel.</summary>
        internal string CardLine(string meal)
        {
            // A meal held at or above its stock needs nothing and only waits.
            if (Holds(meal) >= List.Stock(meal))
            {
                return "<color=#8fd16a>full - waits</color>";
            }
            var (needs, missing) = Why(meal, KitchenLink.On(Net).Where(k => k.Station != null).ToList(), 0);
            return needs ? "<color=orange>" + missing + "</color>" : missing != null ? "<color=#e0a040>waits: no " + missing + "</color>" : "<color=#ffb75c>cooking</color>";
        }

        /// <summary>The missing step under an item, leaves first, as the tick will find it.</summary>
        private (bool needs, string missing) Why(string item, List<KitchenLink> kitchens, int depth)
        {
            Meal step = Meals.Find(item);
            // The depth cap of 8 stops the search on plans that loop or run very deep, and reports
            // the step as not made.
            if (step == null || depth > MealPlan.MaxDepth)
            {
                return (true, "no kitchen link here makes it");
            }
            string word = step.Station.ToLowerInvariant();
            var here = kitchens.Where(k => step.Stations.Contains(k.Station.Prefab)).ToList();
            if (here.Count == 0)
            {
                return (true, "No " + word + " on this network");
            }
            var able = here.Where(k => k.Station.RawFor(item) != null).ToList();
            if (able.Count == 0)
            {
                return (true, step.Station + " needs level " + step.Level);
            }
            if (step.Fire && !able.Any(k => k.Station.Heats.Count > 0))
            {
                return (true, "No fire under the " + word);
            }
            // When a kitchen is already cooking the item, what lies under it does not matter for
            // the line.
            if (able.Any(k => k.Busy(item)))
            {
                return (false, null);
            }
            foreach (var (input, need) in step.Inputs.Where(i => Plans(i.Item1)))
            {
                // An input held at or below what is set aside for it is searched first, so the
                // line names the deepest missing step.
                if (Holds(input) <= _plan.Own(input))
                {
                    var (needs, why) = Why(input, kitchens, depth + 1);
                    if (needs)
                    {
                        return (true, why);
                    }
                    return _routes.Any(r => r.Item2 == input)
                        ? (false, why)
                        : (true, "No " + Meals.Name(input).ToLowerInvariant() + " reach " + ("aeiou".IndexOf(word[0]) >= 0 ? "an" : "a") + " " + word);
                }
            }
            // Inputs the plan does not make must lie on a kitchen's raw shelf in full; the first
            // short one is named.
            foreach (var (input, need) in step.Inputs.Where(i => !Plans(i.Item1)))
            {
                if (!able.Any(k => KitchenStore.Count(k.Store.Raw, input) >= need))
                {
                    return (false, Meals.Name(input).ToLowerInvariant());
                }
            }
            return (false, null);
        }

        // ---- editing, from anyone standing at it ----

        public void Add(string meal) => Send(CookbookList.AddOp, meal, 0);

        public void Remove(string meal) => Send(CookbookList.RemoveOp, meal, 0);

        public void SetStock(string meal, int stock) => Send(CookbookList.StockOp, meal, stock);

        public void Clear() => Send(CookbookList.ClearOp, "", 0);

        private void Send(string op, string meal, int stock)
        {
            if (Valid)
            {
                _nview.InvokeRPC(EditRpc, op, meal ?? "", stock);
            }
        }

        private void RPC_Edit(long sender, string op, string meal, int stock)
        {
            // Only the owner of the ZDO writes the list, so edits from several players do not
            // overwrite each other.
            if (!_nview.IsOwner())
            {
                return;
            }
            // No meal that does not cook, whatever sent it.
            if (op == CookbookList.AddOp && Meals.Find(meal) == null)
            {
                return;
            }
            ZDO z = _nview.GetZDO();
            var list = CookbookList.Parse(z.GetString(ListKey, ""));
            // The list is stored only when the edit changed it.
            if (list.Apply(op, meal, stock))
            {
                z.Set(ListKey, list.Format());
            }
        }

        /// <summary>The status line of the cookbook.</summary>
        internal string StatusLine()
        {
            if (!Valid)
            {
                return "";
            }
            if (Overruled)
            {
                return "<color=orange>" + NotUsed + "</color>";
            }
            var cards = List.Cards;
            if (cards.Count == 0)
            {
                return "Meals: none on the list yet";
            }
            int full = cards.Count(c => Holds(c.Meal) >= c.Stock);
            return $"Meals: {cards.Count} of {CookbookList.MaxCards} on the list, {full} full";
        }

        // ---- the window ----

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Held use does nothing, and neither does the press that just closed a window, so it
            // does not open the window again.
            if (hold || !Valid || SettingsWindow.JustClosed)
            {
                return false;
            }
            // Inside a ward the player has no access to, the interaction still counts as handled,
            // but the window stays shut.
            if (!PrivateArea.CheckAccess(transform.position))
            {
                return true;
            }
            CookbookWindow.Open(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
    }
}

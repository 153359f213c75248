/*
 * Wraps Valheim's cooking station, fermenter and food-making crafting station behind one type that
 * the belt can feed and empty. Of picks the wrapper for a piece, and Is decides which pieces count
 * as kitchens at all. The two slot-based wrappers read and write their slot state straight from
 * the piece's ZDO. Crafting instead filters the known food recipes by station name and level.
 * FindHeats fills Heats from the station's own fuel and from nearby fires, so it has to run before
 * Burns, HasFire or feeding fuel give current answers. Make builds the finished items that are
 * handed back to the belt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace ConveyorBelts;

/// <summary>
/// A piece that the belt can feed: a cooking station, a fermenter, or a crafting station that
/// makes food. The three are different classes in Valheim with one shape between them: raw food
/// going in, meals coming out, and possibly a fire or some fuel under them. This type is that shape.
/// </summary>
internal abstract class FoodStation
{
    public readonly Component Piece;
    public readonly ZNetView View;

    /// <summary>
    /// Radius of the overlap sphere checked around each fire point, in world units.
    /// </summary>
    private const float FireReach = 1f;

    public abstract string Name { get; }
    public abstract bool Takes(string raw);
    public abstract IEnumerable<string> MealsFrom(string raw);
    public abstract string RawFor(string meal);

    /// <summary>
    /// Filled only by FindHeats, which clears it first; it stays empty for stations that override
    /// nothing.
    /// </summary>
    public readonly List<Heat> Heats = new();

    protected FoodStation(Component piece)
    {
        Piece = piece;
        View = piece.GetComponent<ZNetView>();
    }

    /// <summary>
    /// Returns null for anything that is not a kitchen. A crafting station gets a wrapper only when
    /// Is accepts it, so furnaces and similar stations are excluded.
    /// </summary>
    public static FoodStation Of(Component piece)
    {
        switch (piece)
        {
            case CookingStation cooking: return new Cooking(cooking);
            case Fermenter barrel: return new Brewing(barrel);
            case CraftingStation craft when Is(craft):
                return new Crafting(craft);
            default: return null;
        }
    }

    /// True if this piece is one the kitchen knows how to use: a furnace and a spinning wheel are
    /// crafting stations too, but nothing comes out of them that you can eat.
    public static bool Is(Component piece)
    {
        switch (piece)
        {
            // A cooking station counts unless its prefab name is in KitchenLink.NotFood.
            case CookingStation: return !KitchenLink.NotFood.Contains(Utils.GetPrefabName(piece.gameObject));
            case Fermenter: return true;
            // Matched by the station's m_name string against each food recipe's Station.
            case CraftingStation craft: return ItemFamilies.FoodRecipes.Any(r => r.Station == craft.m_name);
            default: return false;
        }
    }

    /// The kitchen, if <paramref name="prefab"/> is one.
    public static Component On(GameObject prefab)
    {
        // The components are tried in order: cooking station, then fermenter, then crafting
        // station. If a cooking station is found but fails Is, null is returned without trying a
        // crafting station on the same prefab.
        Component piece = prefab.GetComponent<CookingStation>();
        if (!piece) piece = prefab.GetComponent<Fermenter>();
        if (!piece) piece = prefab.GetComponent<CraftingStation>();
        return piece && Is(piece) ? piece : null;
    }

    public bool Valid => Piece && View && View.IsValid();
    public string Prefab => Utils.GetPrefabName(Piece.gameObject);

    protected ZDO Zdo => View.GetZDO();

    public bool Burns(string name) => Heats.Any(h => h.Fuel == name);

    /// Whether this station only works with a fire near it.
    public virtual bool NeedsFire => false;

    /// The heats this station would use, found afresh into Heats.
    /// <paramref name="hits"/> is a buffer for the physics overlap query.
    public virtual void FindHeats(Collider[] hits, int mask) { }

    /// One fire or fuel store a dish is cooked at.
    internal sealed class Heat
    {
        public ZNetView View;
        public string Fuel;
        public float Max;
        public bool Burning;

        /// <summary>
        /// The fuel amount stored on the fire's ZDO, or 0 if none is set.
        /// </summary>
        public float Level => View.GetZDO().GetFloat(ZDOVars.s_fuel, 0f);
        public void Feed() => View.InvokeRPC("RPC_AddFuel");
    }

    protected void FindFires(IEnumerable<Vector3> points, Collider[] hits, int mask)
    {
        foreach (var point in points)
        {
            // Results go into the caller's buffer, so at most hits.Length colliders are seen per
            // point. Trigger colliders are included.
            int n = Physics.OverlapSphereNonAlloc(point, FireReach, hits, mask, QueryTriggerInteraction.Collide);
            for (int i = 0; i < n; i++)
            {
                Fireplace fire = hits[i].GetComponentInParent<Fireplace>();
                // Fires with no fuel item, or with infinite fuel, have nothing to feed and are
                // skipped.
                if (!fire || !fire.m_fuelItem || fire.m_infiniteFuel) continue;
                var view = fire.GetComponent<ZNetView>();
                // Deduplicated by view, so a fire reached from several points or through several
                // colliders is listed once.
                if (!view || !view.IsValid()
                    || Heats.Any(h => h.View == view)) continue;
                Heats.Add(new Heat
                {
                    View = view, Fuel = fire.m_fuelItem.gameObject.name,
                    Max = fire.m_maxFuel, Burning = fire.IsBurning()
                });
            }
        }
    }

    /// A dish for the belt, made from the item prefab the game registers under that name.
    public static ItemDrop.ItemData Make(string prefab, bool cheated)
    {
        // With no ObjectDB yet, or no item of that name, a warning is logged and null is returned;
        // callers skip nulls.
        GameObject source = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(prefab) : null;
        ItemDrop drop = source ? source.GetComponent<ItemDrop>() : null;
        if (!drop)
        {
            Jotunn.Logger.LogWarning($"Kitchen link: no item named {prefab}, so the station's {prefab} is lost");
            return null;
        }
        // The prefab's item data is cloned before the stack, world level and cheat flag are
        // changed on it.
        var item = drop.m_itemData.Clone();
        item.m_dropPrefab = source;
        item.m_stack = 1;
        item.m_worldLevel = (byte)Game.m_worldLevel;
        // The cheat flag is dropped when cheat checks are bypassed.
        item.m_cheated = cheated && !PlayerProfile.s_bypassCheatChecks;
        return item;
    }

    /// Several dishes and one raw ingredient both.
    internal abstract class Slots : FoodStation
    {
        /// raw prefab -> (meal, how many dishes one of it makes)
        public readonly List<(string From, string To, int Output)> Conversions = new();

        protected Slots(Component piece) : base(piece) { }

        public override bool Takes(string raw) => Conversions.Any(c => c.From == raw);

        public override IEnumerable<string> MealsFrom(string raw)
        {
            // Makes gives (null, 0) for an unknown raw item, which becomes an empty sequence here.
            string meal = Makes(raw).To;
            return meal != null ? new[] { meal } : Enumerable.Empty<string>();
        }

        public (string To, int Output) Makes(string raw)
        {
            // The first conversion listed for a raw item wins.
            foreach (var c in Conversions)
                if (c.From == raw) return (c.To, c.Output);
            return (null, 0);
        }

        public override string RawFor(string meal) =>
            Conversions.Where(c => c.To == meal).Select(c => c.From).FirstOrDefault();

        protected static void Add(Dictionary<string, int> into, string meal, int n)
        {
            // Null meals and counts of zero or less are ignored, which lets callers pass Makes
            // results unchecked. For example, with Meat at 2, Add(Meat, 1) leaves 3.
            if (meal == null || n <= 0) return;
            into[meal] = (into.TryGetValue(meal, out int have) ? have : 0) + n;
        }

        /// How many of each meal are sitting in this station, cooked or on the way.
        public abstract void CountFood(Dictionary<string, int> into);

        /// Whether this meal is being cooked here right now.
        public abstract bool Cooks(string meal);
        public abstract int FreeSlots { get; }
        public abstract bool HasFood { get; }
        /// Something is done now.
        public abstract bool Ready { get; }
        public abstract void Put(ItemDrop.ItemData raw);

        /// The finished dishes, each made from the prefab in its slot, and those slots emptied.
        public abstract void TakeDone(List<ItemDrop.ItemData> into);

        public abstract int Watched { get; }
        public abstract ChefCues.Slot Read(int slot);

        /// Done but not collected, and long past done.
        public virtual bool Overdue => false;

        public virtual void Mark(bool on) { }

        public virtual bool IsFermenter => false;
    }

    private sealed class Cooking : Slots
    {
        private readonly CookingStation _station;
        private const float OverdueShare = 1.5f;

        public Cooking(CookingStation station) : base(station)
        {
            _station = station;
            // A cooking station turns one raw item into one meal, so Output is always 1 here.
            foreach (var conv in station.m_conversion)
                if (conv.m_from && conv.m_to)
                    Conversions.Add((conv.m_from.gameObject.name, conv.m_to.gameObject.name, 1));
        }
        public override string Name => Localization.instance.Localize(_station.m_name);
        public override bool NeedsFire => _station.m_requireFire;

        public override void CountFood(Dictionary<string, int> into)
        {
            for (int i = 0; i < _station.m_slots.Length; i++)
            {
                // Each slot uses three ZDO keys: "slot"+i as a string holds the prefab name,
                // "slot"+i as a float holds the time, and "slotstatus"+i holds the status. A slot
                // with status 1 already holds the meal's name, while status 0 holds the raw name,
                // which Makes maps to its meal.
                string item = Zdo.GetString("slot" + i);
                int status = Zdo.GetInt("slotstatus" + i);
                if (item == "") continue;
                if (status == 1) Add(into, item, 1);               // cooked
                else if (status == 0) Add(into, Makes(item).To, 1); // cooking
            }
        }

        public override bool Cooks(string meal)
        {
            for (int i = 0; i < _station.m_slots.Length; i++)
            {
                string item = Zdo.GetString("slot" + i);
                if (item != "" && Zdo.GetInt("slotstatus" + i) == 0 && Makes(item).To == meal) return true;
            }
            return false;
        }

        public override int FreeSlots
        {
            get
            {
                int n = 0;
                for (int i = 0; i < _station.m_slots.Length; i++)
                    if (Zdo.GetString("slot" + i) == "") n++;
                return n;
            }
        }

        public override bool HasFood
        {
            get
            {
                for (int i = 0; i < _station.m_slots.Length; i++)
                    if (Zdo.GetString("slot" + i) != "") return true;
                return false;
            }
        }

        public override bool Ready
        {
            get
            {
                for (int i = 0; i < _station.m_slots.Length; i++)
                {
                    int status = Zdo.GetInt("slotstatus" + i);
                    // Statuses 1 and 2 both count as something to take off; TakeDone uses the same
                    // test.
                    if (Zdo.GetString("slot" + i) != "" && (status == 1 || status == 2)) return true;
                }
                return false;
            }
        }

        /// A cooked dish that has sat for half again the station's own cook time for it.
        public override bool Overdue
        {
            get
            {
                for (int i = 0; i < _station.m_slots.Length; i++)
                {
                    string name = Zdo.GetString("slot" + i);
                    if (name == "" || Zdo.GetInt("slotstatus" + i) != 1) continue;
                    var conversion = _station.m_conversion.FirstOrDefault(
                        c => c.m_to && c.m_to.gameObject.name == name);
                    // Compares the slot's float timer with 1.5 times the conversion's cook time.
                    // For example, a cook time of 25 makes the dish overdue once the timer passes
                    // 37.5.
                    if (conversion != null && Zdo.GetFloat("slot" + i) > OverdueShare * conversion.m_cookTime)
                        return true;
                }
                return false;
            }
        }

        public override void Put(ItemDrop.ItemData raw)
        {
            // Only the item's name and cheat flag are sent; the station's own RPC handler places
            // the item in a slot.
            View.InvokeRPC("RPC_AddItem", KitchenStore.NameOf(raw), raw.m_cheated);
        }

        public override void TakeDone(List<ItemDrop.ItemData> into)
        {
            for (int i = 0; i < _station.m_slots.Length; i++)
            {
                string item = Zdo.GetString("slot" + i);
                int status = Zdo.GetInt("slotstatus" + i);
                if (item == "" || (status != 1 && status != 2)) continue;
                // The cheat flag is stored per slot under s_cheatedQueued plus the slot index.
                var made = FoodStation.Make(item, Zdo.GetBool(ZDOVars.s_cheatedQueued + i));
                if (made != null) into.Add(made);
                // The item is built before the slot is cleared. Then the name, timer and status
                // are reset and every client is told to clear that slot's visual. A slot whose
                // item cannot be made is still emptied.
                Zdo.Set("slot" + i, ""); Zdo.Set("slot" + i, 0f); Zdo.Set("slotstatus" + i, 0);
                Zdo.Set(ZDOVars.s_cheatedQueued + i, false);
                View.InvokeRPC(ZNetView.Everybody, "RPC_SetSlotVisual", i, "");
            }
        }

        public override void FindHeats(Collider[] hits, int mask)
        {
            Heats.Clear();
            // The station's own fuel store comes first and is always marked Burning.
            if (_station.m_useFuel && _station.m_fuelItem)
                Heats.Add(new Heat
                {
                    View = View, Fuel = _station.m_fuelItem.gameObject.name,
                    Max = _station.m_maxFuel, Burning = true
                });
            if (!_station.m_requireFire) return;
            // With no fire check points, the station's own position is used.
            var points = _station.m_fireCheckPoints == null || _station.m_fireCheckPoints.Length == 0
                ? new[] { _station.transform.position }
                : _station.m_fireCheckPoints.Where(p => p).Select(p => p.position);
            FindFires(points, hits, mask);
        }

        public override void Mark(bool on)
        {
            // The key is written only when the value changes.
            if (Zdo.GetBool(KitchenLink.StationKey, false) != on)
                Zdo.Set(KitchenLink.StationKey, on);
        }

        public override int Watched => _station.m_slots.Length;
        public override ChefCues.Slot Read(int slot) => new(
            Zdo.GetString("slot" + slot), Zdo.GetInt("slotstatus" + slot), Zdo.GetFloat("slot" + slot), 0);
    }

    private sealed class Brewing : Slots
    {
        private readonly Fermenter _barrel;
        public Brewing(Fermenter barrel) : base(barrel)
        {
            _barrel = barrel;
            foreach (var conv in barrel.m_conversion)
                if (conv.m_from && conv.m_to)
                    Conversions.Add((conv.m_from.gameObject.name, conv.m_to.gameObject.name, conv.m_producedItems));
        }
        public override string Name => Localization.instance.Localize(_barrel.m_name);

        private (string From, string To, int Output) Content
        {
            get
            {
                int content = Zdo.GetInt(ZDOVars.s_content);
                // s_content holds the stable hash of the raw prefab name, and 0 means empty. An
                // unmatched hash or an empty barrel yields the default tuple, whose null To makes
                // CountFood add nothing.
                return content == 0 ? default : Conversions.FirstOrDefault(c => c.From.GetStableHashCode() == content);
            }
        }

        public override void CountFood(Dictionary<string, int> into) => Add(into, Content.To, Content.Output);

        public override bool Cooks(string meal) => meal != null && Content.To == meal;

        /// <summary>
        /// A fermenter holds one batch, so it has one slot that is either free or taken.
        /// </summary>
        public override int FreeSlots => Zdo.GetInt(ZDOVars.s_content) == 0 ? 1 : 0;
        public override bool HasFood  => Zdo.GetInt(ZDOVars.s_content) != 0;
        public override int Watched => 1;
        public override bool IsFermenter => true;
        public override ChefCues.Slot Read(int slot)
        {
            int content = Zdo.GetInt(ZDOVars.s_content);
            // The slot name is the content hash as text, and the time is the stored start ticks.
            return content == 0 ? new("", 0, 0, 0)
                : new(content.ToString(), 0, 0, Zdo.GetLong(ZDOVars.s_startTime));
        }

        /// <summary>
        /// The hash is sent instead of the name, matching how s_content is stored.
        /// </summary>
        public override void Put(ItemDrop.ItemData raw) =>
            View.InvokeRPC("RPC_AddItem", KitchenStore.NameOf(raw).GetStableHashCode(), raw.m_cheated);

        public override bool Ready
        {
            get
            {
                long start = Zdo.GetLong(ZDOVars.s_startTime);
                // The start time is stored as DateTime ticks. For example, with a duration of 2400
                // and a start 2500 seconds ago, the barrel is ready.
                return Zdo.GetInt(ZDOVars.s_content) != 0 && start != 0 &&
                       (ZNet.instance.GetTime() - new DateTime(start)).TotalSeconds > _barrel.m_fermentationDuration;
            }
        }

        public override void TakeDone(List<ItemDrop.ItemData> into)
        {
            // The barrel is cleared before anything is built, so contents with no matching
            // conversion are emptied and produce nothing.
            if (!Ready) return;
            int content = Zdo.GetInt(ZDOVars.s_content);
            var conversion = _barrel.m_conversion.FirstOrDefault(
                c => c.m_from && c.m_from.gameObject.name.GetStableHashCode() == content);
            bool cheated = Zdo.GetBool(ZDOVars.s_cheatedQueued);
            Zdo.Set(ZDOVars.s_content, 0, false);
            Zdo.Set(ZDOVars.s_startTime, 0L);
            Zdo.Set(ZDOVars.s_cheatedQueued, false);
            if (conversion == null || !conversion.m_to) return;
            // Each produced item is built separately with a stack of 1.
            for (int i = 0; i < conversion.m_producedItems; i++)
            {
                var made = FoodStation.Make(conversion.m_to.gameObject.name, cheated);
                if (made != null) into.Add(made);
            }
        }
    }

    /// A crafting station that makes things you can eat, with the food recipes made there.
    internal sealed class Crafting : FoodStation
    {
        public readonly CraftingStation Vanilla;
        public readonly List<FoodRecipe> Recipes;

        public Crafting(CraftingStation station) : base(station)
        {
            Vanilla = station;
            // Recipes are matched by the station's m_name and fixed when the wrapper is built; the
            // level filter is applied later in Usable.
            Recipes = ItemFamilies.FoodRecipes.Where(r => r.Station == station.m_name).ToList();
        }

        public override string Name => Localization.instance.Localize(Vanilla.m_name);

        /// <summary>
        /// True when no fire is needed. Otherwise the station must stand in a burning area and a
        /// heat found by FindHeats must be burning, so Heats has to be current.
        /// </summary>
        public bool HasFire => !NeedsFire
            || (EffectArea.IsPointPlus025InsideBurningArea(Vanilla.transform.position)
                && Heats.Any(h => h.Burning));
        public bool Cheated => Zdo.GetBool(ZDOVars.s_cheated);

        /// The recipes the station can make at its own level.
        public IEnumerable<FoodRecipe> Usable
        {
            get
            {
                // The level is read once for the whole filter.
                int level = Level;
                return Recipes.Where(r => r.Level <= level);
            }
        }

        public int Level => Vanilla.GetLevel(true);
        public override bool NeedsFire => Vanilla.m_craftRequireFire;

        public override bool Takes(string raw) => Usable.Any(r => r.Needs(raw) > 0);

        public override IEnumerable<string> MealsFrom(string raw)
        {
            return Usable.Where(r => r.Needs(raw) > 0).Select(r => r.Output).Distinct();
        }

        /// how many of this raw item go into one meal, at the most; zero if the item is not
        /// used here
        public int Most(string raw) => Usable.Select(r => r.Needs(raw)).DefaultIfEmpty(0).Max();

        /// Any one raw item that feeds this meal here: a recipe with no inputs names nothing.
        public override string RawFor(string meal) =>
            Usable.FirstOrDefault(r => r.Output == meal && r.Inputs.Length > 0)?.Inputs[0].Item1;

        public override void FindHeats(Collider[] hits, int mask)
        {
            Heats.Clear();
            // Only the station's own position is searched for fires, and only when it needs one.
            if (NeedsFire) FindFires(new[] { Vanilla.transform.position }, hits, mask);
        }
    }
}

/*
 * Sorts item prefab names into named families. They are built lazily on the first read of All,
 * once ObjectDB has items and ZNetScene exists, and then kept for good. Build walks the scene
 * prefabs (smelters, cooking stations, fermenters, fireplaces, plants) and then the item prefabs,
 * adding names to families through the local helpers. FoodRecipes is built separately as a closed
 * chain of station recipes, and Build reads it to add station-made food to cooked food. Name and
 * Get read All first so that a lookup can trigger the build.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace ConveyorBelts;

/// Named item families: what each machine takes, and a handful of categories
/// ('Ores', 'Fuel', 'Seeds'...). A filter lists them as 'f:' entries.
public static class ItemFamilies
{
  /// <summary>
  /// Members holds prefab names, because Add stores item.name and not a localized name.
  /// </summary>
  public class Family
  {
    public string Id;
    public string Name;
    public readonly HashSet<string> Members = new HashSet<string>();
  }

  // Built once all prefabs exist, then kept.
  private static List<Family> _all;
  /// <summary>
  /// Mirrors _all by Id; both stay null until a build has run, so lookups fall back instead of
  /// failing.
  /// </summary>
  private static Dictionary<string, Family> _byId;
  public static IReadOnlyList<Family> All
  {
    get
    {
      // Until both databases are loaded this returns an empty list and tries again on the next
      // read; after one build nothing is rebuilt, so prefabs registered later never join.
      if (_all is null &&
          ObjectDB.instance &&
          ObjectDB.instance.m_items.Count > 0 &&
          ZNetScene.instance)
        Build();
      return _all ?? [];
    }
  }
  public static string Name(string id)
  {
    // Reading All triggers the build; before it can run, the id itself comes back, e.g.
    // Name("ores") gives "ores" early and "Ores" afterwards.
    _ = All;
    return _byId is null || !_byId.TryGetValue(id, out Family f) ? id : f.Name;
  }
  // The family itself, for the settings windows that show what a filter holds.
  public static Family Get(string id)
  {
    _ = All;
    // Same lazy trigger as Name, but an unknown id, or any id before the build, gives null.
    return _byId is null || !_byId.TryGetValue(id, out Family f) ? null : f;
  }

  private static List<FoodRecipe> _foodRecipes;
  // The station recipes that make something eaten, or something a cooking station or
  // fermenter takes, together with every recipe that makes an ingredient of those.
  internal static IReadOnlyList<FoodRecipe> FoodRecipes
  {
    get
    {
      // Waits on recipes rather than items, and like All it is cached after the first successful
      // build.
      if (_foodRecipes is null &&
          ObjectDB.instance &&
          ObjectDB.instance.m_recipes.Count > 0 &&
          ZNetScene.instance)
        BuildFoodRecipes();
      return _foodRecipes ?? [];
    }
  }

  private static void BuildFoodRecipes()
  {
    // The names a cooking station takes (stations listed in KitchenLink.NotFood excluded) or a
    // fermenter takes; these seed the chain along with eaten outputs.
    HashSet<string> stationsTake = [];
    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
    {
      if (prefab &&
          prefab.TryGetComponent(out CookingStation station) &&
          !KitchenLink.NotFood.Contains(prefab.name))
        foreach (CookingStation.ItemConversion conversion in station.m_conversion)
          if (conversion.m_from) stationsTake.Add(conversion.m_from.name);
      if (prefab && prefab.TryGetComponent(out Fermenter brewery))
        foreach (Fermenter.ItemConversion conversion in brewery.m_conversion)
          if (conversion.m_from) stationsTake.Add(conversion.m_from.name);
    }

    List<FoodRecipe> cooking = [];
    // Every enabled recipe with a station and an output is kept, except those needing only one of
    // their ingredients; amount and level are raised to at least 1, so a level 0 station recipe
    // reads as level 1, and inputs with no item or a zero amount are dropped.
    foreach (Recipe recipe in ObjectDB.instance.m_recipes)
      if (recipe &&
          recipe.m_enabled &&
          recipe.m_craftingStation &&
          recipe.m_item &&
          !recipe.m_requireOnlyOneIngredient)
        cooking.Add(new FoodRecipe(
          recipe.m_craftingStation.m_name,
          recipe.m_item.name,
          Mathf.Max(1, recipe.m_amount),
          Mathf.Max(1, recipe.m_minStationLevel),
          [
            ..recipe.m_resources
              .Where(q => q.m_resItem && q.m_amount > 0)
              .Select(q => (q.m_resItem.name, q.m_amount))
          ],
          Eaten(recipe.m_item)));

    // Start from what is eaten or taken by a station, then add whatever makes an
    // ingredient of the chain until nothing new joins.
    HashSet<FoodRecipe> chain = new(cooking.Where(r => r.Eaten || stationsTake.Contains(r.Output)));
    // Fixed point: each pass gathers the chain's ingredient names and pulls in every recipe that
    // makes one. For example, an eaten bread joins first, the recipe making its dough joins the
    // next pass, and the pass after adds nothing, which ends the loop.
    for (bool grew = true; grew;)
    {
      HashSet<string> ingredients = new(chain.SelectMany(r => r.Inputs.Select(i => i.Item1)));
      grew = false;
      foreach (FoodRecipe r in cooking)
        if (!chain.Contains(r) && ingredients.Contains(r.Output))
          grew |= chain.Add(r);
    }
    // Filtering cooking instead of copying the set keeps recipe order; FoodRecipe keeps reference
    // equality, so each recipe object counts once.
    _foodRecipes = [.. cooking.Where(chain.Contains)];
    Logger.LogDebug(
      $"Food recipes: {_foodRecipes.Count}, " +
      string.Join("; ", _foodRecipes
        .GroupBy(r => r.Station)
        .Select(g =>
          $"{g.Key} {g.Count()}: {string.Join(" ", g.Select(r => r.Output))}")));
  }

  private static void Build()
  {
    List<Family> order = [];
    Dictionary<string, Family> byId = [];
    // Returns the family already made for an id, or makes and appends one, so the order of first
    // calls sets the display order and the first name given wins.
    Family F(string id, string name)
    {
      if (!byId.TryGetValue(id, out Family f))
      {
        byId[id] = f = new Family { Id = id, Name = name };
        order.Add(f);
      }
      return f;
    }
    Family ores = F("ores", "Ores"),
      bars = F("bars", "Bars"),
      kilnWood = F("kilnwood", "Kiln wood"),
      fuel = F("fuel", "Fuel"),
      rawMeat = F("rawmeat", "Raw meat"),
      rawFood = F("rawfood", "Raw food"),
      cookedFood = F("cookedfood", "Cooked food"),
      food = F("food", "Food"),
      meads = F("meads", "Meads"),
      meadBases = F("meadbases", "Mead bases"),
      seeds = F("seeds", "Seeds"),
      crops = F("crops", "Crops"),
      fish = F("fish", "Fish"),
      valuables = F("valuables", "Valuables"),
      trophies = F("trophies", "Trophies"),
      ammo = F("ammo", "Ammo"),
      gear = F("gear", "Gear"),
      noPortal = F("noportal", "No portal"),
      all = F("materials", "All materials");
    // Each machine gets a 'What the ... takes' family, named after its piece.
    List<Family> machines = [];
    Family Machine(GameObject prefab)
    {
      Piece piece = prefab.GetComponent<Piece>();
      string tname = piece ? Localization.instance.Localize(piece.m_name) : prefab.name;
      // The id comes from the localized piece name, e.g. "Blast furnace" gives
      // "takes_blast_furnace" and "What the blast furnace takes"; two pieces with the same
      // localized name share one family.
      Family f = F("takes_" + tname.ToLowerInvariant().Replace(' ', '_'), "What the " + tname.ToLowerInvariant() + " takes");
      if (!machines.Contains(f)) machines.Add(f);
      return f;
    }
    void Conversion(
      Family family,
      ItemDrop from,
      ItemDrop to,
      bool extra)
    {
      if (!from || !to) return;
      // The family is null when the smelter has no full conversion; Add dereferences it, so that
      // guard must stay in step with this one.
      Add(family, from.gameObject);
      // Only the two prefabs flagged at the smelter branch pass extra, so only their inputs and
      // outputs become ores and bars.
      if (extra)
      {
        Add(ores, from.gameObject);
        Add(bars, to.gameObject);
      }
      // Decided by the output's prefab name: whatever a smelter turns into Coal counts as kiln
      // wood.
      if (to.name == "Coal")
        Add(kilnWood, from.gameObject);
    }
    // Only conversions that make something eaten count as raw and cooked food.
    void Cooks(ItemDrop raw, ItemDrop cooked)
    {
      if (!Eaten(cooked)) return;
      Add(rawFood, raw.gameObject);
      Add(cookedFood, cooked.gameObject);
    }

    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
    {
      if (!prefab) continue;

      if (prefab.TryGetComponent(out Smelter smelter))
      {
        bool ore = prefab.name == "smelter" || prefab.name == "blastfurnace";
        if (smelter.m_fuelItem)
          Add(fuel, smelter.m_fuelItem.gameObject);
        // Made only when some conversion has both ends; otherwise it is null, and Conversion
        // returns before Add for every conversion.
        Family machine = smelter.m_conversion.Any(c => c.m_from && c.m_to) ? Machine(prefab) : null;
        foreach (Smelter.ItemConversion conversion in smelter.m_conversion)
        {
          Conversion(machine, conversion.m_from, conversion.m_to, ore);
        }
      }
      if (prefab.TryGetComponent(out CookingStation station))
      {
        if (station.m_fuelItem)
          Add(fuel, station.m_fuelItem.gameObject);
        Family machine = station.m_conversion.Any(c => c.m_from) ? Machine(prefab) : null;
        foreach (CookingStation.ItemConversion conversion in station.m_conversion)
        {
          if (!conversion.m_from) continue;
          Add(machine, conversion.m_from.gameObject);
          Cooks(conversion.m_from, conversion.m_to);
          // Inputs of stations that need fire are also counted as raw meat.
          if (station.m_requireFire)
            Add(rawMeat, conversion.m_from.gameObject);
        }
      }
      if (prefab.TryGetComponent(out Fermenter fermenter))
      {
        Family machine = fermenter.m_conversion.Any(c => c.m_from) ? Machine(prefab) : null;
        foreach (Fermenter.ItemConversion conversion in fermenter.m_conversion)
        {
          if (!conversion.m_from) continue;
          Add(machine, conversion.m_from.gameObject);
          Add(meadBases, conversion.m_from.gameObject);
          Cooks(conversion.m_from, conversion.m_to);
        }
      }
      if (prefab.TryGetComponent(out Fireplace fireplace) && fireplace.m_fuelItem)
        Add(fuel, fireplace.m_fuelItem.gameObject);
      if (
        prefab.TryGetComponent(out Plant plant))
      {
        // A plant's build requirements count as seeds, and the items picked from its grown prefabs
        // count as crops.
        if (prefab.TryGetComponent(out Piece build))
          foreach (Piece.Requirement requirement in build.m_resources)
            if (requirement.m_resItem) Add(seeds, requirement.m_resItem.gameObject);
        if (plant.m_grownPrefabs is not null)
          foreach (GameObject grown in plant.m_grownPrefabs)
            if (grown && grown.TryGetComponent(out Pickable pickable) && pickable.m_itemPrefab)
              Add(crops, pickable.m_itemPrefab);
      }
    }

    // Everything else comes from one pass over the item prefabs; items without an icon
    // are left out.
    foreach (GameObject prefab in ObjectDB.instance.m_items)
    {
      if (!prefab || !prefab.TryGetComponent(out ItemDrop drop)) continue;
      ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
      if (shared.m_icons is null || shared.m_icons.Length == 0) continue;
      ItemDrop.ItemData.ItemType t = shared.m_itemType;
      // A consumable with food value goes to food; a drink with none goes to meads, so a drink
      // that feeds lands in food only.
      if (t == ItemDrop.ItemData.ItemType.Consumable && shared.m_food > 0f)
        Add(food, prefab);
      if (t == ItemDrop.ItemData.ItemType.Consumable && shared.m_isDrink && shared.m_food <= 0f)
        Add(meads, prefab);
      if (t == ItemDrop.ItemData.ItemType.Fish)
        Add(fish, prefab);
      if (shared.m_value > 0)
        Add(valuables, prefab);
      if (t == ItemDrop.ItemData.ItemType.Trophy)
        Add(trophies, prefab);
      if (t is ItemDrop.ItemData.ItemType.Ammo or ItemDrop.ItemData.ItemType.AmmoNonEquipable)
        Add(ammo, prefab);
      if (shared.m_useDurability)
        Add(gear, prefab);
      if (!shared.m_teleportable)
        Add(noPortal, prefab);
      // This family takes only items of the Material type.
      if (t == ItemDrop.ItemData.ItemType.Material)
        Add(all, prefab);
    }

    // Eaten things made at a crafting station are cooked food too.
    foreach (FoodRecipe recipe in FoodRecipes)
      if (recipe.Eaten)
          cookedFood.Members.Add(recipe.Output);

    // Categories keep their order, machines follow sorted by name; empty families go.
    order = [.. order.Except(machines).Concat(machines.OrderBy(m => m.Name)).Where(f => f.Members.Count > 0)];
    _all = order;
    // F never makes two families with one id, so ToDictionary meets no duplicate key.
    _byId = order.ToDictionary(f => f.Id);
    Logger.LogDebug("Item families: " + string.Join("; ", order.Select(f => $"{f.Name} {f.Members.Count}")));
  }

  /// <summary>
  /// A missing item is skipped; the family must not be null.
  /// </summary>
  internal static void Add(Family f, GameObject item)
  {
    if (item) f.Members.Add(item.name);
  }

  /// <summary>
  /// Only the Consumable type counts; a null item is false.
  /// </summary>
  internal static bool Eaten(ItemDrop made) =>
    made && made.m_itemData.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable;
}

/// <summary>
/// One station recipe: Station is the station's m_name token, unlocalized, and Output and the input
/// names are prefab names.
/// </summary>
internal sealed class FoodRecipe
{
  public readonly string Station;
  public readonly string Output;
  public readonly int Amount;
  public readonly int Level;
  public readonly (string, int)[] Inputs;
  public readonly bool Eaten;

  public FoodRecipe(string station, string output, int amount, int level, (string, int)[] inputs, bool eaten)
  {
    Station = station;
    Output = output;
    Amount = amount;
    Level = level;
    Inputs = inputs;
    Eaten = eaten;
  }

  // How many of an item one craft uses.
  public int Needs(string item) => Inputs.Where(i => i.Item1 == item).Sum(i => i.Item2);
}

/*
 * Reads build costs from the configuration and puts them on pieces in three ways. AddTo puts them
 * on a piece's configuration as it is created. ApplyAll runs once the piece manager reports
 * registration and overwrites the cost on every prefab. A later change to one setting redoes that
 * recipe's prefabs and its pieces already in the scene. Every path reads the setting through
 * Current and Parse, so a bad line yields the shipped default.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace ConveyorBelts;

/// <summary>
/// What building a piece costs, read from the [Recipes] section of the configuration:
/// Item:Amount pairs split by commas, for example Belt2m=Wood:6,Resin:2. The costs are
/// set on every prefab behind a key once the pieces are registered, and again whenever
/// the setting changes. A piece with no line is free. A broken line falls back to the default.
/// </summary>
internal static class Recipes
{
    private const string Section = "Recipes";

    /// <summary>
    /// Recipes in Bind order; Bind must run before AddTo or ApplyAll, which find nothing in an
    /// empty list.
    /// </summary>
    private static readonly List<Recipe> All = new();

    public static void Bind(ConfigFile config)
    {
        Add(config, "Belt1m", "Wood:3,Resin:1", "the 1 m belt", "piece_conveyorbelt_1m");
        Add(config, "Belt2m", "Wood:6,Resin:2", "the 2 m belt", "piece_conveyorbelt");
        Add(config, "Belt4m", "Wood:12,Resin:4", "the 4 m belt", "piece_conveyorbelt_4m");
        Add(config, "Corner", "Wood:6,Resin:2", "each corner (right and left)", "piece_conveyorcorner_right", "piece_conveyorcorner_left");
        Add(config, "Ramp", "Wood:6,Resin:2", "each ramp (up and down, 1 m and 2 m rise, with or without pillars)",
            "piece_conveyorramp_up_1m", "piece_conveyorramp_down_1m", "piece_conveyorramp_up_2m", "piece_conveyorramp_down_2m",
            "piece_conveyorramp_up_1m_nopillars", "piece_conveyorramp_down_1m_nopillars", "piece_conveyorramp_up_2m_nopillars", "piece_conveyorramp_down_2m_nopillars");
        Add(config, "ItemFilter", "Wood:8,Resin:2", "each item filter (right and left)", "piece_conveyorfilter_right", "piece_conveyorfilter_left");
        Add(config, "Grinder", "Wood:10,Stone:10,Resin:2", "the grinder", "piece_conveyorgrinder");
        Add(config, "Link", "Wood:8,Stone:12,Resin:2", "the link", "piece_conveyorlink");
        Add(config, "Belt05m", "Wood:2,Resin:1", "the 0.5 m belt", "piece_conveyorbelt_05m");
        Add(config, "NarrowBelt05m", "Wood:2,Resin:1", "the narrow 0.5 m belt", "piece_conveyorbelt_narrow_05m");
        Add(config, "NarrowBelt1m", "Wood:2,Resin:1", "the narrow 1 m belt", "piece_conveyorbelt_narrow_1m");
        Add(config, "NarrowBelt2m", "Wood:4,Resin:1", "the narrow 2 m belt", "piece_conveyorbelt_narrow_2m");
        Add(config, "NarrowCorner", "Wood:3,Resin:1", "each narrow corner (right and left)", "piece_conveyorcorner_narrow_right", "piece_conveyorcorner_narrow_left");
        Add(config, "NarrowLink", "Wood:4,Stone:6,Resin:1", "the narrow link", "piece_conveyorlink_narrow");
        Add(config, "KitchenLink", "Wood:8,Stone:12,Resin:2,TrophyGreydwarf:1", "the kitchen link", "piece_conveyorkitchenlink");
        Add(config, "NarrowKitchenLink", "Wood:4,Stone:6,Resin:1,TrophyGreydwarf:1", "the narrow kitchen link", "piece_conveyorkitchenlink_narrow");
        Add(config, "ChestPortal", "Wood:4,GreydwarfEye:2,SurtlingCore:1", "the chest portal", "piece_conveyorchestportal");
        Add(config, "Cookbook", "Stone:8,Wood:4,LeatherScraps:2,Resin:1", "the cookbook", "piece_conveyorcookbook");
        Add(config, "DropFloor", "Wood:6,Resin:2", "each drop floor tile (young and adults)",
            "piece_dropfloor_young", "piece_dropfloor_adults");
        Add(config, "TrashBox", "Wood:4,Resin:1", "the trash box", "piece_conveyortrashbox");
        Add(config, "TrashBin", "Wood:8,Resin:2", "the trash bin", "piece_conveyortrashbin");
        Add(config, "Merger", "Wood:4,Resin:1", "the merger", "piece_conveyormerger");
        Add(config, "PowerMill", "Wood:20,Resin:2,LeatherScraps:2", "the power mill", "piece_powermill");
        Add(config, "RopeDrivePost", "Wood:8,Resin:1", "the rope-drive post", "piece_ropedrivepost");
        Add(config, "Upgrader1", "Wood:4,Resin:2,Bronze:1", "the level 1 upgrader", Prefabs.Upgrader(1));
        Add(config, "Upgrader2", "Wood:4,Resin:2,Iron:2,SurtlingCore:1", "the level 2 upgrader", Prefabs.Upgrader(2));
        Add(config, "Upgrader3", "Wood:4,Resin:2,BlackMetal:2,SurtlingCore:2,Crystal:1", "the level 3 upgrader", Prefabs.Upgrader(3));

        // Applying again after registration replaces the amounts AddTo set with the resolved
        // requirements, including any item-name fallback that AddTo does not check.
        PieceManager.OnPiecesRegistered += ApplyAll;
    }

    private static void Add(ConfigFile config, string key, string value, string what, params string[] pieces)
    {
        Recipe recipe = new()
        {
            Key = key,
            Default = value,
            Pieces = pieces,
            Entry = config.Bind(Section, key, value, new ConfigDescription(
                $"What {what} costs to build, as Item:Amount pairs split by commas. " +
                "Item names are prefab names, for example Wood, Stone, Resin, LeatherScraps.",
                null, new ConfigurationManagerAttributes { IsAdminOnly = true })),
        };
        // The handler captures this recipe, so a change to one key touches only that recipe's
        // pieces and also reaches live instances (changed: true).
        recipe.Entry.SettingChanged += (_, _) => Apply(recipe, changed: true);
        All.Add(recipe);
    }

    /// <summary>Add the recipe's requirements for a piece to its configuration.</summary>
    public static void AddTo(PieceConfig config, string piece)
    {
        // Exact match on the prefab name; if two recipes listed the same piece, the earlier one in
        // Bind order would win.
        Recipe recipe = All.FirstOrDefault(r => r.Pieces.Contains(piece));
        if (recipe == null)
        {
            Jotunn.Logger.LogWarning($"Recipe for {piece}: no [{Section}] line, the piece is free");
            return;
        }
        // Quiet, because ApplyAll resolves the same line later through Resolve and warns about it
        // there.
        foreach ((string item, int amount) in Current(recipe, quiet: true))
            config.AddRequirement(item, amount, recover: true);
    }

    /// <summary>Apply every recipe to the registered prefabs.</summary>
    public static void ApplyAll()
    {
        foreach (Recipe recipe in All)
            Apply(recipe, changed: false);
    }

    private static void Apply(Recipe recipe, bool changed)
    {
        // One array is built per recipe and assigned by reference to every prefab and live piece
        // of that recipe, so they all share it.
        Piece.Requirement[] costs = Resolve(recipe);
        string now = string.Join(", ", costs.Select(r => $"{r.m_resItem.name}:{r.m_amount}"));
        int updated = 0;
        foreach (string piece in recipe.Pieces)
        {
            GameObject prefab = PrefabManager.Instance.GetPrefab(piece);
            // Unity's bool conversion treats a missing or destroyed prefab as false, so an unknown
            // name only logs a warning and the loop goes on.
            Piece component = prefab ? prefab.GetComponent<Piece>() : null;
            if (!component)
                Jotunn.Logger.LogWarning($"Recipe {piece}: no such piece");
            else
            {
                component.m_resources = costs;
                Jotunn.Logger.LogDebug($"Recipe {piece}: {now} ([{Section}] {recipe.Key})");
            }
        }
        // At registration only prefabs are set; live instances are scanned only when a setting
        // changes.
        if (!changed) return;

        // Scans all loaded Piece components, unsorted, and matches each by its prefab name against
        // this recipe's list.
        foreach (Piece piece in UnityEngine.Object.FindObjectsByType<Piece>(FindObjectsSortMode.None))
        {
            if (recipe.Pieces.Contains(Utils.GetPrefabName(piece.gameObject)))
            {
                piece.m_resources = costs;
                updated++;
            }
        }
        Jotunn.Logger.LogInfo($"Recipe [{Section}] {recipe.Key} changed to {recipe.Entry.Value}: {updated} loaded pieces updated");
    }

    /// <summary>The requirements of one recipe right now. An item name that is not found makes
    /// the whole recipe fall back to its default.</summary>
    private static Piece.Requirement[] Resolve(Recipe recipe)
    {
        // All or nothing: for Belt2m=Wood:6,Resn:2 the unknown Resn makes the whole recipe
        // Wood:6,Resin:2, not Wood:6 alone.
        List<(string Item, int Amount)> pairs = Current(recipe, quiet: false);
        List<Piece.Requirement> requirements = new();
        foreach ((string name, int amount) in pairs)
        {
            ItemDrop item = Item(name);
            if (item)
                requirements.Add(Requirement(item, amount));
            else
            {
                Jotunn.Logger.LogWarning($"Recipe [{Section}] {recipe.Key}: no item named {name}, using the default {recipe.Default}");
                // The default line is parsed again and its item names are looked up without the
                // check applied above.
                return Parse(recipe.Default, out _).Select(p => Requirement(Item(p.Item), p.Amount)).ToArray();
            }
        }
        return requirements.ToArray();
    }

    private static ItemDrop Item(string name)
    {
        // ObjectDB.instance can be null before a world loads; names it does not know are then
        // looked up among the prefabs the piece manager holds.
        GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (!item) item = PrefabManager.Instance.GetPrefab(name);
        // A prefab without an ItemDrop counts as not found, the same as a missing name.
        return item ? item.GetComponent<ItemDrop>() : null;
    }

    /// <summary>
    /// m_recover marks the resources as given back when the piece is torn down.
    /// </summary>
    private static Piece.Requirement Requirement(ItemDrop item, int amount) => new()
    {
        m_resItem = item,
        m_amount = amount,
        m_recover = true,
    };

    /// <summary>The pairs the setting holds now, falling back to the shipped value for a broken line.</summary>
    private static List<(string Item, int Amount)> Current(Recipe recipe, bool quiet)
    {
        // Parse returns null on any error, so one bad pair discards the whole line.
        List<(string Item, int Amount)> pairs = Parse(recipe.Entry.Value, out string error);
        if (pairs != null) return pairs;
        if (!quiet)
            Jotunn.Logger.LogWarning($"Recipe [{Section}] {recipe.Key} = \"{recipe.Entry.Value}\": {error}, using the default {recipe.Default}");
        // The shipped default is trusted to parse; its error is ignored.
        return Parse(recipe.Default, out _);
    }

    /// <summary>Item:Amount pairs split by commas; the amount is a whole number of 1 or more.</summary>
    private static List<(string Item, int Amount)> Parse(string line, out string error)
    {
        error = null;
        List<(string, int)> pairs = new();
        // A null or empty setting splits into one empty pair and fails the check below, so
        // clearing a line gives the default cost, not a free piece. A trailing comma such as
        // Wood:3, fails the same way.
        foreach (string pair in (line ?? "").Split(','))
        {
            string[] part = pair.Split(':');
            // Wood:3:1 splits into three parts and is rejected; spaces around the name and amount
            // are trimmed, so " Wood : 3 " is accepted.
            if (part.Length != 2 || part[0].Trim().Length == 0) { error = $"\"{pair.Trim()}\" is not Item:Amount"; return null; }
            // Wood:0 and Wood:-2 are rejected. A repeated item such as Wood:2,Wood:3 passes and
            // becomes two separate requirements.
            if (!int.TryParse(part[1].Trim(), out int amount) || amount < 1) { error = $"\"{part[1].Trim()}\" is not a whole number of 1 or more"; return null; }
            pairs.Add((part[0].Trim(), amount));
        }
        return pairs;
    }

    /// <summary>
    /// Key is the setting name in the section, Default the shipped line, Pieces the prefab names
    /// the cost applies to, and Entry the bound setting read on each use.
    /// </summary>
    private sealed class Recipe
    {
        public string Key;
        public string Default;
        public string[] Pieces;
        public ConfigEntry<string> Entry;
    }
}

// Stand-in for the game's own content: placeholder prefabs (build pieces, machines, chests, cooking stations, fires, plants, creatures and items) with blank art and the game's plain facts, registered in ZNetScene and ObjectDB.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using IT = ItemDrop.ItemData.ItemType;

public static class Vanilla
{
    private sealed record ItemRow(string Prefab, string Name, IT Type, int Stack, float Weight, Vector3 Size,
        float Food = 0f, bool Drink = false, int Value = 0, bool Portal = true, bool Durable = false);

    private sealed record PieceRow(string Prefab, string Name, Vector3 Size, string Cost);

    private sealed record SmelterRow(string Prefab, string Fuel, int MaxOre, int MaxFuel, int FuelPerProduct, float Sec,
        Vector3 Output, params string[] Conversions);

    private sealed record CookRow(string Prefab, int Slots, bool Fire, string Fuel, int MaxFuel, params string[] Conversions);

    private sealed record FireRow(string Prefab, string Fuel, float Max, float Start, float SecPerFuel);

    private sealed record RecipeRow(string Item, int Amount, string Station, string Inputs);

    private sealed record CreatureRow(string Prefab, string Name, float Health, float Radius, float Height, string Drops,
        string GrowsInto = null, bool Humanoid = false);

    private static Vector3 V(float x, float y, float z) => new Vector3(x, y, z);

    private static readonly ItemRow[] Items =
    {
        // Wood is the log bundle, 2.6 m long; the other wood goods are long too and too wide for the narrow belts.
        new("Wood", "Wood", IT.Material, 50, 2f, V(0.4f, 0.4f, 2.6f)),
        new("FineWood", "Fine wood", IT.Material, 50, 2f, V(0.3f, 0.3f, 2f)),
        new("RoundLog", "Core wood", IT.Material, 50, 2f, V(0.4f, 0.4f, 2.2f)),
        new("Resin", "Resin", IT.Material, 50, 0.3f, V(0.2f, 0.15f, 0.2f)),
        new("Stone", "Stone", IT.Material, 50, 2f, V(0.3f, 0.25f, 0.3f)),
        new("Flint", "Flint", IT.Material, 50, 1f, V(0.2f, 0.12f, 0.25f)),
        new("Coal", "Coal", IT.Material, 50, 2f, V(0.25f, 0.2f, 0.25f)),
        new("CopperOre", "Copper ore", IT.Material, 30, 10f, V(0.3f, 0.25f, 0.3f), Portal: false),
        new("TinOre", "Tin ore", IT.Material, 30, 10f, V(0.3f, 0.25f, 0.3f), Portal: false),
        new("CopperScrap", "Scrap copper", IT.Material, 30, 10f, V(0.3f, 0.2f, 0.3f), Portal: false),
        new("IronScrap", "Scrap iron", IT.Material, 30, 10f, V(0.3f, 0.2f, 0.3f), Portal: false),
        new("SilverOre", "Silver ore", IT.Material, 30, 10f, V(0.3f, 0.25f, 0.3f), Portal: false),
        new("BlackMetalScrap", "Black metal scrap", IT.Material, 30, 10f, V(0.3f, 0.2f, 0.3f), Portal: false),
        new("Copper", "Copper", IT.Material, 30, 12f, V(0.4f, 0.12f, 0.15f), Portal: false),
        new("Tin", "Tin", IT.Material, 30, 12f, V(0.4f, 0.12f, 0.15f), Portal: false),
        new("Bronze", "Bronze", IT.Material, 30, 12f, V(0.4f, 0.12f, 0.15f), Portal: false),
        new("Iron", "Iron", IT.Material, 30, 12f, V(0.4f, 0.12f, 0.15f), Portal: false),
        new("Silver", "Silver", IT.Material, 30, 12f, V(0.4f, 0.12f, 0.15f), Portal: false),
        new("BlackMetal", "Black metal", IT.Material, 30, 12f, V(0.4f, 0.12f, 0.15f), Portal: false),
        new("SurtlingCore", "Surtling core", IT.Material, 50, 1f, V(0.25f, 0.25f, 0.25f)),
        new("Crystal", "Crystal", IT.Material, 50, 1f, V(0.3f, 0.4f, 0.3f)),
        new("GreydwarfEye", "Greydwarf eye", IT.Material, 50, 0.2f, V(0.15f, 0.15f, 0.15f)),
        new("LeatherScraps", "Leather scraps", IT.Material, 50, 0.5f, V(0.4f, 0.05f, 0.3f)),
        new("DeerHide", "Deer hide", IT.Material, 50, 1f, V(1.2f, 0.05f, 0.9f)),
        new("Feathers", "Feathers", IT.Material, 50, 0.1f, V(0.1f, 0.05f, 0.3f)),
        new("Entrails", "Entrails", IT.Material, 50, 0.5f, V(0.25f, 0.15f, 0.25f)),
        new("Flax", "Flax", IT.Material, 50, 0.5f, V(0.15f, 0.6f, 0.15f)),
        new("Barley", "Barley", IT.Material, 50, 0.5f, V(0.15f, 0.6f, 0.15f)),
        new("LinenThread", "Linen thread", IT.Material, 50, 0.2f, V(0.2f, 0.1f, 0.2f)),
        new("BarleyFlour", "Barley flour", IT.Material, 20, 0.5f, V(0.3f, 0.2f, 0.3f)),
        new("Sap", "Sap", IT.Material, 50, 0.5f, V(0.2f, 0.3f, 0.2f)),
        new("Softtissue", "Soft tissue", IT.Material, 50, 0.5f, V(0.25f, 0.2f, 0.25f)),
        new("Eitr", "Refined eitr", IT.Material, 50, 0.5f, V(0.2f, 0.3f, 0.2f)),
        new("Thistle", "Thistle", IT.Material, 50, 0.1f, V(0.12f, 0.3f, 0.12f)),
        new("Dandelion", "Dandelion", IT.Material, 50, 0.1f, V(0.12f, 0.3f, 0.12f)),
        new("Carrot", "Carrot", IT.Material, 50, 0.3f, V(0.08f, 0.08f, 0.25f)),
        new("Turnip", "Turnip", IT.Material, 50, 0.3f, V(0.15f, 0.15f, 0.15f)),
        new("Onion", "Onion", IT.Material, 50, 0.3f, V(0.12f, 0.12f, 0.12f)),
        new("CarrotSeeds", "Carrot seeds", IT.Material, 100, 0.1f, V(0.1f, 0.05f, 0.1f)),
        new("TurnipSeeds", "Turnip seeds", IT.Material, 100, 0.1f, V(0.1f, 0.05f, 0.1f)),
        new("RawMeat", "Boar meat", IT.Material, 50, 1f, V(0.3f, 0.12f, 0.25f)),
        new("DeerMeat", "Deer meat", IT.Material, 50, 1f, V(0.3f, 0.12f, 0.25f)),
        new("NeckTail", "Neck tail", IT.Material, 50, 0.5f, V(0.1f, 0.1f, 0.35f)),
        new("FishRaw", "Raw fish", IT.Material, 50, 1f, V(0.12f, 0.1f, 0.4f)),
        new("BreadDough", "Bread dough", IT.Material, 20, 0.5f, V(0.25f, 0.15f, 0.25f)),
        new("FishAndBreadUncooked", "Uncooked fish 'n' bread", IT.Material, 20, 0.5f, V(0.3f, 0.15f, 0.3f)),
        new("MeadBaseTasty", "Mead base: Tasty", IT.Material, 1, 1f, V(0.25f, 0.35f, 0.25f)),
        new("MeadBaseHealthMinor", "Mead base: Minor healing", IT.Material, 1, 1f, V(0.25f, 0.35f, 0.25f)),
        new("MeadBaseStaminaMinor", "Mead base: Minor stamina", IT.Material, 1, 1f, V(0.25f, 0.35f, 0.25f)),
        new("ChickenEgg", "Egg", IT.Material, 20, 0.3f, V(0.1f, 0.12f, 0.1f)),
        new("Raspberry", "Raspberries", IT.Consumable, 50, 0.1f, V(0.1f, 0.1f, 0.1f), Food: 7f),
        new("Blueberries", "Blueberries", IT.Consumable, 50, 0.1f, V(0.1f, 0.1f, 0.1f), Food: 8f),
        new("Honey", "Honey", IT.Consumable, 50, 0.2f, V(0.15f, 0.15f, 0.15f), Food: 8f),
        new("Mushroom", "Mushroom", IT.Consumable, 50, 0.1f, V(0.12f, 0.12f, 0.12f), Food: 15f),
        new("MushroomYellow", "Yellow mushroom", IT.Consumable, 50, 0.1f, V(0.12f, 0.12f, 0.12f), Food: 10f),
        new("CookedMeat", "Cooked boar meat", IT.Consumable, 20, 1f, V(0.3f, 0.12f, 0.25f), Food: 30f),
        new("CookedDeerMeat", "Cooked deer meat", IT.Consumable, 20, 1f, V(0.3f, 0.12f, 0.25f), Food: 35f),
        new("NeckTailGrilled", "Grilled neck tail", IT.Consumable, 20, 0.5f, V(0.1f, 0.1f, 0.35f), Food: 25f),
        new("FishCooked", "Cooked fish", IT.Consumable, 20, 1f, V(0.12f, 0.1f, 0.4f), Food: 45f),
        new("Bread", "Bread", IT.Consumable, 10, 0.5f, V(0.3f, 0.15f, 0.2f), Food: 23f),
        new("FishAndBread", "Fish 'n' bread", IT.Consumable, 10, 0.5f, V(0.3f, 0.15f, 0.3f), Food: 30f),
        new("QueensJam", "Queens jam", IT.Consumable, 10, 0.5f, V(0.15f, 0.2f, 0.15f), Food: 14f),
        new("CarrotSoup", "Carrot soup", IT.Consumable, 10, 1f, V(0.25f, 0.15f, 0.25f), Food: 15f),
        new("TurnipStew", "Turnip stew", IT.Consumable, 10, 1f, V(0.25f, 0.15f, 0.25f), Food: 18f),
        new("Sausages", "Sausages", IT.Consumable, 20, 0.5f, V(0.3f, 0.08f, 0.15f), Food: 55f),
        new("MeadTasty", "Tasty mead", IT.Consumable, 10, 1f, V(0.12f, 0.25f, 0.12f), Drink: true),
        new("MeadHealthMinor", "Minor healing mead", IT.Consumable, 10, 1f, V(0.12f, 0.25f, 0.12f), Drink: true),
        new("MeadStaminaMinor", "Minor stamina mead", IT.Consumable, 10, 1f, V(0.12f, 0.25f, 0.12f), Drink: true),
        new("Fish1", "Perch", IT.Fish, 1, 2f, V(0.15f, 0.15f, 0.6f)),
        new("TrophyGreydwarf", "Greydwarf trophy", IT.Trophy, 20, 1f, V(0.4f, 0.4f, 0.4f)),
        new("TrophyBoar", "Boar trophy", IT.Trophy, 20, 1f, V(0.4f, 0.4f, 0.4f)),
        new("TrophyDeer", "Deer trophy", IT.Trophy, 20, 1f, V(0.6f, 0.5f, 0.4f)),
        new("TrophyNeck", "Neck trophy", IT.Trophy, 20, 1f, V(0.3f, 0.3f, 0.3f)),
        new("ArrowWood", "Wood arrow", IT.Ammo, 100, 0.1f, V(0.05f, 0.05f, 0.8f)),
        new("Coins", "Coins", IT.Material, 999, 0.01f, V(0.1f, 0.03f, 0.1f), Value: 1),
        new("Ruby", "Ruby", IT.Material, 20, 0.1f, V(0.1f, 0.1f, 0.1f), Value: 20),
        new("Amber", "Amber", IT.Material, 20, 0.1f, V(0.1f, 0.1f, 0.1f), Value: 5),
        new("Club", "Club", IT.None, 1, 2f, V(0.15f, 0.15f, 1.2f), Durable: true),
        new("KnifeFlint", "Flint knife", IT.None, 1, 0.5f, V(0.05f, 0.03f, 0.4f), Durable: true),
        new("Tankard", "Tankard", IT.None, 1, 1f, V(0.15f, 0.2f, 0.15f), Durable: true),
    };

    private static readonly PieceRow[] Pieces =
    {
        new("piece_workbench", "Workbench", V(2f, 1.3f, 1f), "Wood:10"),
        new("wood_floor", "Wood floor 2x2", V(2f, 0.1f, 2f), "Wood:1"),
        new("wood_beam", "Wood beam 2m", V(2f, 0.2f, 0.2f), "Wood:2"),
        new("wood_wall_log", "Wood log wall", V(0.53f, 0.53f, 2.2f), "RoundLog:2"),
        new("woodwall", "Wood wall", V(2f, 2f, 0.2f), "Wood:2"),
        new("darkwood_pole", "Darkwood pole", V(0.2f, 2f, 0.2f), "Wood:2"),
        new("darkwood_beam", "Darkwood beam", V(2f, 0.2f, 0.2f), "Wood:2"),
        new("stone_floor_2x2", "Stone floor", V(2f, 0.5f, 2f), "Stone:6"),
        new("stone_pillar", "Stone pillar", V(0.5f, 2f, 0.5f), "Stone:5"),
        new("stone_wall_1x1", "Stone wall 1x1", V(1f, 1f, 1f), "Stone:3"),
        new("piece_table", "Table", V(2f, 0.9f, 1f), "Wood:5"),
        new("Candle_resin", "Resin candle", V(0.1f, 0.25f, 0.1f), "Resin:2"),
        new("piece_sharpstakes", "Stakewall", V(2f, 1.5f, 0.6f), "Wood:6"),
        new("portal_wood", "Portal", V(3f, 3.5f, 0.6f), "FineWood:20,GreydwarfEye:10,SurtlingCore:2"),
        new("smelter", "Smelter", V(1.6f, 2.5f, 1.6f), "Stone:20,SurtlingCore:5"),
        new("blastfurnace", "Blast furnace", V(2f, 3f, 2f), "Stone:20,SurtlingCore:5"),
        new("charcoal_kiln", "Charcoal kiln", V(2.5f, 2.5f, 2.5f), "Stone:20,SurtlingCore:5"),
        new("piece_spinningwheel", "Spinning wheel", V(1.2f, 1.8f, 0.8f), "FineWood:10"),
        new("windmill", "Windmill", V(2.5f, 6.5f, 2.5f), "Stone:20,Wood:30"),
        new("eitrrefinery", "Eitr refinery", V(3f, 3f, 2.5f), "Stone:20,SurtlingCore:5"),
        new("piece_FrostKiln", "Frost kiln", V(2f, 2.5f, 2f), "Stone:20"),
        new("piece_chest_wood", "Chest", V(1.4f, 0.8f, 0.7f), "Wood:10"),
        new("piece_chest", "Reinforced chest", V(1.6f, 0.9f, 0.9f), "FineWood:10,Iron:2"),
        new("piece_chest_blackmetal", "Black metal chest", V(2f, 1f, 1f), "FineWood:10,BlackMetal:6"),
        new("piece_cookingstation", "Cooking station", V(1.6f, 1.1f, 0.5f), "Wood:2"),
        new("piece_cookingstation_iron", "Iron cooking station", V(2f, 1.2f, 0.6f), "Iron:2"),
        new("piece_oven", "Stone oven", V(2.2f, 2.6f, 2.2f), "Stone:15,Iron:4"),
        new("fermenter", "Fermenter", V(1.4f, 1.6f, 1.4f), "FineWood:30,Bronze:5,Resin:10"),
        new("piece_cauldron", "Cauldron", V(1f, 0.8f, 1f), "Tin:10"),
        new("piece_MeadCauldron", "Mead ketill", V(1.4f, 1.4f, 1.4f), "Copper:10"),
        new("piece_preptable", "Food preparation table", V(2f, 1f, 1f), "FineWood:10"),
        new("fire_pit", "Campfire", V(1.4f, 0.35f, 1.4f), "Stone:5,Wood:2"),
        new("hearth", "Hearth", V(3f, 0.8f, 2f), "Stone:15"),
        new("sapling_carrot", "Carrot sapling", V(0.3f, 0.4f, 0.3f), "CarrotSeeds:1"),
        new("sapling_turnip", "Turnip sapling", V(0.3f, 0.4f, 0.3f), "TurnipSeeds:1"),
    };

    // Smelting machines: from>to pairs, the fuel (none for null), how much ore and fuel they hold, seconds per product.
    private static readonly SmelterRow[] Smelters =
    {
        new("smelter", "Coal", 10, 20, 2, 30f, V(0f, 0.6f, -1.1f),
            "CopperOre>Copper", "TinOre>Tin", "CopperScrap>Copper", "IronScrap>Iron", "SilverOre>Silver"),
        new("blastfurnace", "Coal", 10, 20, 2, 30f, V(0.5f, 3.1f, 0f), "BlackMetalScrap>BlackMetal"),
        new("charcoal_kiln", null, 25, 0, 0, 15f, V(0f, 0.6f, -1.6f), "Wood>Coal", "FineWood>Coal", "RoundLog>Coal"),
        new("piece_spinningwheel", null, 40, 0, 0, 30f, V(0f, 0.6f, -0.8f), "Flax>LinenThread"),
        new("windmill", null, 50, 0, 0, 10f, V(0f, 0.6f, -1.6f), "Barley>BarleyFlour"),
        new("eitrrefinery", "Softtissue", 20, 20, 1, 40f, V(0.6f, 3.1f, 0f), "Sap>Eitr"),
        // src lists it among the machines; what it takes is not known here, so it takes nothing.
        new("piece_FrostKiln", null, 10, 0, 0, 30f, V(0f, 0.6f, -1.3f)),
    };

    // Cooking stations: raw>cooked:seconds.
    private static readonly CookRow[] Cooking =
    {
        new("piece_cookingstation", 2, true, null, 0,
            "RawMeat>CookedMeat:25", "DeerMeat>CookedDeerMeat:25", "NeckTail>NeckTailGrilled:20", "FishRaw>FishCooked:25"),
        new("piece_cookingstation_iron", 4, true, null, 0,
            "RawMeat>CookedMeat:25", "DeerMeat>CookedDeerMeat:25", "NeckTail>NeckTailGrilled:20", "FishRaw>FishCooked:25"),
        new("piece_oven", 4, false, "Wood", 10, "BreadDough>Bread:50", "FishAndBreadUncooked>FishAndBread:60"),
    };

    private static readonly FireRow[] Fires =
    {
        new("fire_pit", "Wood", 10f, 1f, 5000f),
        new("hearth", "Wood", 20f, 1f, 5000f),
    };

    private static readonly (string Prefab, int Width, int Height)[] Chests =
    {
        ("piece_chest_wood", 5, 2), ("piece_chest", 6, 4), ("piece_chest_blackmetal", 8, 4),
    };

    // Crafting stations and whether they need a fire under them.
    private static readonly (string Prefab, bool Fire)[] Crafting =
    {
        ("piece_workbench", false), ("piece_cauldron", true), ("piece_MeadCauldron", true), ("piece_preptable", false),
    };

    private static readonly RecipeRow[] Recipes =
    {
        new("Club", 1, "piece_workbench", "Wood:6"),
        new("KnifeFlint", 1, "piece_workbench", "Wood:2,Flint:4"),
        new("ArrowWood", 20, "piece_workbench", "Wood:8"),
        new("QueensJam", 4, "piece_cauldron", "Raspberry:8,Blueberries:6"),
        new("CarrotSoup", 1, "piece_cauldron", "Mushroom:1,Carrot:3"),
        new("TurnipStew", 1, "piece_cauldron", "RawMeat:1,Turnip:3"),
        new("Sausages", 4, "piece_cauldron", "Entrails:4,RawMeat:1,Thistle:4"),
        new("BreadDough", 1, "piece_cauldron", "BarleyFlour:10"),
        new("MeadBaseTasty", 1, "piece_MeadCauldron", "Honey:10,Raspberry:10,Blueberries:5"),
        new("MeadBaseHealthMinor", 1, "piece_MeadCauldron", "Honey:10,Blueberries:5,Raspberry:10,Dandelion:1"),
        new("MeadBaseStaminaMinor", 1, "piece_MeadCauldron", "Honey:10,Raspberry:10,MushroomYellow:10"),
        new("FishAndBreadUncooked", 1, "piece_preptable", "FishRaw:1,BreadDough:2"),
    };

    // Drops: item:min-max:chance.
    private static readonly CreatureRow[] Creatures =
    {
        new("Greydwarf", "Greydwarf", 40f, 0.4f, 1.6f, "Resin:1-2:1,GreydwarfEye:1-1:0.5,TrophyGreydwarf:1-1:0.05", Humanoid: true),
        new("Boar", "Boar", 10f, 0.45f, 0.9f, "RawMeat:1-2:1,LeatherScraps:1-2:1,TrophyBoar:1-1:0.15"),
        new("Boar_piggy", "Piggy", 5f, 0.25f, 0.5f, "", GrowsInto: "Boar"),
        new("Deer", "Deer", 10f, 0.45f, 1.6f, "DeerMeat:1-2:1,DeerHide:1-2:1,TrophyDeer:1-1:0.5"),
        new("Neck", "Neck", 5f, 0.3f, 0.6f, "NeckTail:1-1:1,TrophyNeck:1-1:0.15"),
        new("Hen", "Hen", 10f, 0.25f, 0.5f, "Feathers:1-2:1"),
        new("Chicken", "Chicken", 5f, 0.15f, 0.3f, "", GrowsInto: "Hen"),
    };

    // Plant pieces, what grows from them and the item that is picked.
    private static readonly (string Sapling, string Pickable, string Crop)[] Plants =
    {
        ("sapling_carrot", "Pickable_Carrot", "Carrot"), ("sapling_turnip", "Pickable_Turnip", "Turnip"),
    };

    private static Transform s_root;
    private static readonly Dictionary<string, GameObject> s_prefabs = new Dictionary<string, GameObject>();
    private static readonly List<GameObject> s_items = new List<GameObject>();
    private static readonly List<GameObject> s_scene = new List<GameObject>();
    private static readonly List<Recipe> s_recipes = new List<Recipe>();
    private static readonly Dictionary<string, Mesh> s_meshes = new Dictionary<string, Mesh>();
    private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();
    private static Shader s_pieceShader, s_creatureShader, s_itemShader;

    // Builds the placeholder prefabs once, under one inactive parent, and registers them with the ZNetScene and ObjectDB there are now.
    public static void Create()
    {
        if (!s_root) Build();
        if (ZNetScene.instance)
        {
            foreach (GameObject prefab in s_scene)
            {
                if (!ZNetScene.instance.m_prefabs.Contains(prefab)) ZNetScene.instance.m_prefabs.Add(prefab);
            }
        }
        if (ObjectDB.instance)
        {
            foreach (GameObject item in s_items)
            {
                if (!ObjectDB.instance.m_items.Contains(item)) ObjectDB.instance.m_items.Add(item);
            }
            foreach (Recipe recipe in s_recipes)
            {
                if (!ObjectDB.instance.m_recipes.Contains(recipe)) ObjectDB.instance.m_recipes.Add(recipe);
            }
        }
    }

    private static void Build()
    {
        GameObject root = new GameObject("VanillaPrefabs");
        root.SetActive(false);
        root.engineAssetHolder = true;
        Object.DontDestroyOnLoad(root);
        s_root = root.transform;
        s_prefabs.Clear();
        s_items.Clear();
        s_scene.Clear();
        s_recipes.Clear();
        s_pieceShader = new Shader("Custom/Piece");
        s_creatureShader = new Shader("Custom/Creature");
        s_itemShader = new Shader("Standard");
        new Shader("Unlit/Color");

        foreach (ItemRow row in Items) MakeItem(row);
        foreach (PieceRow row in Pieces) MakePiece(row);
        Details();
        foreach (SmelterRow row in Smelters) MakeSmelter(row);
        foreach (CookRow row in Cooking) MakeCooking(row);
        MakeFermenter();
        foreach (FireRow row in Fires) MakeFire(row);
        foreach ((string prefab, int width, int height) in Chests)
        {
            Container container = Prefab(prefab).AddComponent<Container>();
            container.m_name = Prefab(prefab).GetComponent<Piece>().m_name;
            container.m_width = width;
            container.m_height = height;
            container.m_bkg = new Sprite { name = prefab + "_bkg" };
        }
        foreach ((string prefab, bool fire) in Crafting)
        {
            CraftingStation station = Prefab(prefab).AddComponent<CraftingStation>();
            station.m_name = Prefab(prefab).GetComponent<Piece>().m_name;
            station.m_craftRequireFire = fire;
        }
        CraftingStation workbench = Prefab("piece_workbench").GetComponent<CraftingStation>();
        foreach (PieceRow row in Pieces)
        {
            Piece piece = Prefab(row.Prefab).GetComponent<Piece>();
            // Every piece that is not itself a crafting station or a sapling is tied to the
            // workbench here, the stone floor, pillar and wall included, which in the game are
            // built at a stonecutter instead.
            if (!Prefab(row.Prefab).GetComponent<CraftingStation>() && !row.Prefab.StartsWith("sapling_")) piece.m_craftingStation = workbench;
        }
        foreach (RecipeRow row in Recipes) MakeRecipe(row);
        MakePlants();
        foreach (CreatureRow row in Creatures) MakeCreature(row);
        foreach (CreatureRow row in Creatures.Where(c => c.GrowsInto != null))
        {
            Prefab(row.Prefab).AddComponent<Growup>().m_grownPrefab = Prefab(row.GrowsInto);
        }
        Prefab("ChickenEgg").AddComponent<EggGrow>();
    }

    private static GameObject Prefab(string name) => s_prefabs[name];

    private static ItemDrop Drop(string name) => name == null ? null : Prefab(name).GetComponent<ItemDrop>();

    private static GameObject NewPrefab(string name, string layer, bool scene = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root, false);
        go.layer = LayerMask.NameToLayer(layer);
        s_prefabs[name] = go;
        if (scene) s_scene.Add(go);
        return go;
    }

    // The child at the path below parent, made (on the parent's layer) where missing.
    private static Transform Child(Transform parent, string path)
    {
        foreach (string part in path.Split('/'))
        {
            Transform next = parent.Find(part);
            if (!next)
            {
                GameObject go = new GameObject(part) { layer = parent.gameObject.layer };
                go.transform.SetParent(parent, false);
                next = go.transform;
            }
            parent = next;
        }
        return parent;
    }

    private static Transform Part(Transform parent, string path, Mesh mesh, Material material, Vector3 position, Vector3 scale)
    {
        Transform t = Child(parent, path);
        t.localPosition = position;
        t.localScale = scale;
        t.gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
        t.gameObject.AddComponent<MeshRenderer>().sharedMaterial = material;
        return t;
    }

    // A box mesh of the given size around its middle, with normals and a whole texture on each face.
    private static Mesh BoxMesh(string name, Vector3 size)
    {
        if (s_meshes.TryGetValue(name, out Mesh known)) return known;
        Mesh mesh = Mesh.Primitive(PrimitiveType.Cube);
        mesh.name = name;
        mesh.vertices = mesh.vertices.Select(v => Vector3.Scale(v, size)).ToArray();
        Vector2[] uv = new Vector2[mesh.vertexCount];
        Vector2[] corners = { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(0f, 1f) };
        for (int i = 0; i < uv.Length; i++) uv[i] = corners[i % 4];
        mesh.uv = uv;
        return s_meshes[name] = mesh;
    }

    private static Mesh Box => BoxMesh("box", Vector3.one);

    private static Material Plain(string part, Shader shader)
    {
        string name = part.ToLowerInvariant();
        if (s_materials.TryGetValue(name, out Material known)) return known;
        return s_materials[name] = new Material(shader) { name = name };
    }

    private static string Token(string kind, string prefab, string english)
    {
        string word = kind + "_" + (prefab.StartsWith("piece_") ? prefab.Substring(6) : prefab).ToLowerInvariant();
        Localization.instance.AddWord(word, english);
        return "$" + word;
    }

    private static void MakeItem(ItemRow row)
    {
        GameObject go = NewPrefab(row.Prefab, "item");
        s_items.Add(go);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = row.Size;
        Part(go.transform, "model", BoxMesh(row.Prefab, Vector3.one), Plain(row.Prefab, s_itemShader), Vector3.zero, row.Size);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = Token("item", row.Prefab, row.Name);
        shared.m_itemType = row.Type;
        shared.m_maxStackSize = row.Stack;
        shared.m_weight = row.Weight;
        shared.m_icons = new[] { new Sprite { name = row.Prefab + "_icon" } };
        shared.m_food = row.Food;
        shared.m_isDrink = row.Drink;
        shared.m_value = row.Value;
        shared.m_teleportable = row.Portal;
        shared.m_useDurability = row.Durable;
        shared.m_hoverOffset = row.Size.y / 2f;
    }

    // A build piece: its view, Piece and WearNTear, a "collider" child as big as the piece and its look under "New", standing on y = 0.
    private static void MakePiece(PieceRow row)
    {
        GameObject go = NewPrefab(row.Prefab, "piece");
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = Token("piece", row.Prefab, row.Name);
        piece.m_icon = new Sprite { name = row.Prefab + "_icon" };
        piece.m_resources = row.Cost.Split(',').Select(pair => pair.Split(':')).Select(pair => new Piece.Requirement
        {
            m_resItem = Drop(pair[0]),
            m_amount = int.Parse(pair[1]),
            m_recover = true
        }).ToArray();
        WearNTear wear = go.AddComponent<WearNTear>();
        if (row.Prefab.StartsWith("stone") || row.Prefab.Contains("iron") || row.Prefab.Contains("blackmetal")) wear.m_materialType = WearNTear.MaterialType.Iron;
        Vector3 middle = new Vector3(0f, row.Size.y / 2f, 0f);
        BoxCollider box = Child(go.transform, "collider").gameObject.AddComponent<BoxCollider>();
        box.center = middle;
        box.size = row.Size;
        Material material = Plain(row.Prefab, s_pieceShader);
        Mesh mesh = row.Prefab == "stone_wall_1x1" ? BoxMesh("Cube.007", Vector3.one) : Box;
        if (row.Prefab == "wood_wall_log")
        {
            Part(go.transform, "New/log", BoxMesh("log", row.Size), material, middle, Vector3.one);
        }
        else if (row.Prefab == "wood_beam")
        {
            Part(go.transform, "new", mesh, material, middle, row.Size);
        }
        else
        {
            Part(go.transform, "New/" + row.Prefab, mesh, material, middle, row.Size);
        }
        wear.m_fragmentRoots = new[] { Child(go.transform, row.Prefab == "wood_beam" ? "new" : "New").gameObject };
    }

    // The parts src borrows from particular pieces, and the floor's worn looks and snap points.
    private static void Details()
    {
        Transform floor = Prefab("wood_floor").transform;
        Material wood = Plain("wood_floor", s_pieceShader);
        foreach (string state in new[] { "Worn", "Broken" })
        {
            Part(floor, state + "/wood_floor_" + state.ToLowerInvariant(), Box, wood, new Vector3(0f, 0.05f, 0f), new Vector3(2f, 0.1f, 2f));
            Child(floor, state).gameObject.SetActive(false);
        }
        for (int x = -1; x <= 1; x++)
        {
            for (int z = -1; z <= 1; z++)
            {
                if (x != 0 || z != 0) SnapPoint(floor, new Vector3(x, 0.1f, z));
            }
        }
        foreach (string beam in new[] { "wood_beam", "darkwood_beam" })
        {
            SnapPoint(Prefab(beam).transform, new Vector3(-1f, 0.1f, 0f));
            SnapPoint(Prefab(beam).transform, new Vector3(1f, 0.1f, 0f));
        }
        SnapPoint(Prefab("darkwood_pole").transform, Vector3.zero);
        SnapPoint(Prefab("darkwood_pole").transform, new Vector3(0f, 2f, 0f));
        foreach ((string wall, float half, float height) in new[] { ("woodwall", 1f, 2f), ("stone_wall_1x1", 0.5f, 1f) })
        {
            foreach (float y in new[] { 0f, height })
            {
                SnapPoint(Prefab(wall).transform, new Vector3(-half, y, 0f));
                SnapPoint(Prefab(wall).transform, new Vector3(half, y, 0f));
            }
        }

        Transform mill = Prefab("windmill").transform;
        Material millWood = Plain("windmill", s_pieceShader);
        Child(mill, "rotating").localPosition = new Vector3(0f, 5.71f, 0.8f);
        Part(mill, "rotating/high", Box, millWood, Vector3.zero, new Vector3(1.4f, 1.2f, 1.8f));
        Part(mill, "rotating/propeller/high", Box, Plain("windmill_propeller", s_pieceShader), new Vector3(0f, 0f, 1f), new Vector3(8f, 8f, 0.1f));
        Part(mill, "grindstone/high", Box, Plain("windmill_grindstone", s_pieceShader), new Vector3(0f, 0.6f, 0f), new Vector3(1.2f, 0.3f, 1.2f));

        Transform wheel = Prefab("piece_spinningwheel").transform;
        Mesh wheelMesh = BoxMesh("SpinningWheel_Broken.018", new Vector3(0.12f, 1.277f, 1.277f));
        Material wheelWood = Plain("piece_spinningwheel", s_pieceShader);
        Part(wheel, "SpinningWheel_Destruction/SpinningWheel_Destruction.002_SpinningWheel_Broken.018", wheelMesh, wheelWood, new Vector3(0f, 1f, 0f), Vector3.one);
        Child(wheel, "SpinningWheel_Destruction").gameObject.SetActive(false);
        Transform turning = Child(wheel, "New/High/SpinningWheel");
        turning.localPosition = new Vector3(0f, 1f, 0f);
        SkinnedMeshRenderer skinned = turning.gameObject.AddComponent<SkinnedMeshRenderer>();
        skinned.sharedMesh = wheelMesh;
        skinned.sharedMaterials = new[] { wheelWood };

        Part(Prefab("piece_sharpstakes").transform, "New/high/Stake", Box, Plain("stake", s_pieceShader), new Vector3(0f, 0.75f, 0f), new Vector3(0.1f, 1.5f, 0.1f));

        Transform portal = Prefab("portal_wood").transform;
        Part(portal, "New/small_portal", Box, Plain("small_portal", s_pieceShader), new Vector3(0f, 1.75f, 0f), new Vector3(3f, 3.5f, 0.4f));
        Transform found = Child(portal, "_target_found_red");
        found.localPosition = new Vector3(0f, 1.6f, 0f);
        Child(found, "Particle System").gameObject.AddComponent<ParticleSystem>();
        Child(found, "Particle System/Black_suck").gameObject.AddComponent<ParticleSystem>();
        found.gameObject.SetActive(false);
    }

    private static void SnapPoint(Transform piece, Vector3 position)
    {
        GameObject point = new GameObject("$hud_snappoint") { tag = "snappoint", layer = piece.gameObject.layer };
        point.SetActive(false);
        point.transform.SetParent(piece, false);
        point.transform.localPosition = position;
    }

    private static void MakeSmelter(SmelterRow row)
    {
        GameObject go = Prefab(row.Prefab);
        Smelter smelter = go.AddComponent<Smelter>();
        smelter.m_name = go.GetComponent<Piece>().m_name;
        smelter.m_fuelItem = Drop(row.Fuel);
        smelter.m_maxOre = row.MaxOre;
        smelter.m_maxFuel = row.MaxFuel;
        smelter.m_fuelPerProduct = row.FuelPerProduct;
        smelter.m_secPerProduct = row.Sec;
        foreach (string conversion in row.Conversions)
        {
            string[] ends = conversion.Split('>');
            smelter.m_conversion.Add(new Smelter.ItemConversion { m_from = Drop(ends[0]), m_to = Drop(ends[1]) });
        }
        smelter.m_outputPoint = Child(go.transform, "output");
        smelter.m_outputPoint.localPosition = row.Output;
    }

    private static void MakeCooking(CookRow row)
    {
        GameObject go = Prefab(row.Prefab);
        Vector3 size = Pieces.First(p => p.Prefab == row.Prefab).Size;
        CookingStation station = go.AddComponent<CookingStation>();
        station.m_name = go.GetComponent<Piece>().m_name;
        foreach (string conversion in row.Conversions)
        {
            string[] parts = conversion.Split('>', ':');
            station.m_conversion.Add(new CookingStation.ItemConversion
            {
                m_from = Drop(parts[0]),
                m_to = Drop(parts[1]),
                m_cookTime = float.Parse(parts[2], System.Globalization.CultureInfo.InvariantCulture)
            });
        }
        station.m_slots = Enumerable.Range(0, row.Slots).Select(i =>
        {
            Transform slot = Child(go.transform, "slots/slot" + i);
            slot.localPosition = new Vector3((i - (row.Slots - 1) / 2f) * size.x / row.Slots, size.y * 0.8f, 0f);
            return slot;
        }).ToArray();
        station.m_overCookedItem = Drop("Coal");
        station.m_requireFire = row.Fire;
        if (row.Fire)
        {
            Transform check = Child(go.transform, "firecheck");
            check.localPosition = new Vector3(0f, 0.1f, 0f);
            station.m_fireCheckPoints = new[] { check };
        }
        station.m_useFuel = row.Fuel != null;
        station.m_fuelItem = Drop(row.Fuel);
        station.m_maxFuel = row.MaxFuel;
        station.m_secPerFuel = 5000f;
    }

    private static void MakeFermenter()
    {
        GameObject go = Prefab("fermenter");
        Fermenter fermenter = go.AddComponent<Fermenter>();
        fermenter.m_name = go.GetComponent<Piece>().m_name;
        fermenter.m_fermentationDuration = 2400f;
        foreach (string basis in new[] { "Tasty", "HealthMinor", "StaminaMinor" })
        {
            fermenter.m_conversion.Add(new Fermenter.ItemConversion { m_from = Drop("MeadBase" + basis), m_to = Drop("Mead" + basis), m_producedItems = 6 });
        }
        fermenter.m_outputPoint = Child(go.transform, "output");
        fermenter.m_outputPoint.localPosition = new Vector3(0f, 0.8f, -1f);
    }

    // A fire with its flames: a burning area that is switched on while it has fuel.
    private static void MakeFire(FireRow row)
    {
        GameObject go = Prefab(row.Prefab);
        Fireplace fire = go.AddComponent<Fireplace>();
        fire.m_name = go.GetComponent<Piece>().m_name;
        fire.m_fuelItem = Drop(row.Fuel);
        fire.m_maxFuel = row.Max;
        fire.m_startFuel = row.Start;
        fire.m_secPerFuel = row.SecPerFuel;
        Transform enabled = Child(go.transform, "_enabled");
        Transform burning = Child(enabled, "burning");
        burning.gameObject.layer = LayerMask.NameToLayer("effect");
        BoxCollider area = burning.gameObject.AddComponent<BoxCollider>();
        area.isTrigger = true;
        area.center = new Vector3(0f, 0.5f, 0f);
        area.size = Vector3.one;
        burning.gameObject.AddComponent<EffectArea>().m_type = EffectArea.Type.Burning;
        Part(enabled, "flames", Box, Plain(row.Prefab + "_flames", s_itemShader), new Vector3(0f, 0.4f, 0f), new Vector3(0.5f, 0.6f, 0.5f));
        fire.m_enabledObject = enabled.gameObject;
    }

    private static void MakeRecipe(RecipeRow row)
    {
        Recipe recipe = new Recipe
        {
            name = "Recipe_" + row.Item,
            m_item = Drop(row.Item),
            m_amount = row.Amount,
            m_craftingStation = Prefab(row.Station).GetComponent<CraftingStation>(),
            m_resources = row.Inputs.Split(',').Select(pair => pair.Split(':')).Select(pair => new Piece.Requirement
            {
                m_resItem = Drop(pair[0]),
                m_amount = int.Parse(pair[1])
            }).ToArray()
        };
        Object.DontDestroyOnLoad(recipe);
        s_recipes.Add(recipe);
    }

    private static void MakePlants()
    {
        foreach ((string sapling, string pickableName, string crop) in Plants)
        {
            GameObject grown = NewPrefab(pickableName, "piece_nonsolid");
            grown.AddComponent<ZNetView>();
            Part(grown.transform, "model", Box, Plain(pickableName, s_itemShader), new Vector3(0f, 0.2f, 0f), new Vector3(0.3f, 0.4f, 0.3f));
            grown.AddComponent<Pickable>().m_itemPrefab = Prefab(crop);
            Prefab(sapling).AddComponent<Plant>().m_grownPrefabs = new[] { grown };
        }
    }

    // A creature: its body (a capsule on the character layer with a rigidbody), a "Visual" with an Animator, a skinned body and the bones, its corpse, and what it drops.
    private static void MakeCreature(CreatureRow row)
    {
        GameObject go = NewPrefab(row.Prefab, "character");
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        CapsuleCollider body = go.AddComponent<CapsuleCollider>();
        body.radius = row.Radius;
        body.height = Mathf.Max(row.Height, 2f * row.Radius);
        body.center = new Vector3(0f, row.Height / 2f, 0f);
        Transform visual = Child(go.transform, "Visual");
        visual.gameObject.AddComponent<Animator>();
        Transform skin = Child(visual, "body");
        skin.localPosition = new Vector3(0f, row.Height / 2f, 0f);
        skin.localScale = new Vector3(2f * row.Radius, row.Height, 2f * row.Radius);
        SkinnedMeshRenderer renderer = skin.gameObject.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = Box;
        renderer.sharedMaterials = new[] { Plain(row.Prefab, s_creatureShader) };
        Transform spine = Child(visual, "Armature/Hips/Spine/spine2");
        spine.localPosition = new Vector3(0f, row.Height * 0.6f, 0f);
        Transform arm = Child(spine, "r_arm1");
        arm.localPosition = new Vector3(row.Radius, row.Height * 0.2f, 0f);
        Child(arm, "r_arm2").localPosition = new Vector3(0f, -row.Height * 0.15f, 0f);
        Child(arm, "r_arm2/r_hand").localPosition = new Vector3(0f, -row.Height * 0.15f, 0f);
        Transform eye = Child(go.transform, "EyePos");
        eye.localPosition = new Vector3(0f, row.Height * 0.9f, row.Radius * 0.5f);
        Character character = row.Humanoid ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        character.m_name = Token("enemy", row.Prefab, row.Name);
        character.m_health = row.Health;
        character.m_eye = eye;
        // The death leaves the body lying as a corpse: a ragdoll with its view, made by the death effects.
        GameObject corpse = NewPrefab(row.Prefab + "_ragdoll", "Default");
        corpse.AddComponent<ZNetView>();
        corpse.AddComponent<Ragdoll>();
        Part(corpse.transform, "body", Box, renderer.sharedMaterials[0], new Vector3(0f, row.Radius, 0f), new Vector3(2f * row.Radius, 2f * row.Radius, row.Height));
        character.m_deathEffects.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = corpse } };
        CharacterDrop drops = go.AddComponent<CharacterDrop>();
        foreach (string entry in row.Drops.Split(',', System.StringSplitOptions.RemoveEmptyEntries))
        {
            string[] parts = entry.Split(':', '-');
            drops.m_drops.Add(new CharacterDrop.Drop
            {
                m_prefab = Prefab(parts[0]),
                m_amountMin = int.Parse(parts[1]),
                m_amountMax = int.Parse(parts[2]),
                m_chance = float.Parse(parts[3], System.Globalization.CultureInfo.InvariantCulture)
            });
        }
    }
}

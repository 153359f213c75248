using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConveyorBelts
{
    /// <summary>The meals cooked, fermented or prepared at the food stations, one row for each meal.
    /// Empty until the game's prefabs exist.</summary>
    internal static class Meals
    {
        /// <summary>Listed like the craft tabs; whatever else a mod added comes behind.</summary>
        private static readonly string[] Order = {
            "piece_cookingstation", "piece_cookingstation_iron", "piece_oven",
            "fermenter", "piece_cauldron", "piece_MeadCauldron", "piece_preptable"
        };

        private static List<Meal> _all;

        /// <summary>Every meal, or none until the game's prefabs exist. Built once.</summary>
        public static IReadOnlyList<Meal> All
        {
            get
            {
                // Built only once the item database holds items and the scene exists; asked
                // earlier, the list stays unbuilt and the next read tries again.
                if (_all == null && ObjectDB.instance && ObjectDB.instance.m_items.Count > 0
                    && ZNetScene.instance)
                    Build();

                // Before the build a fresh empty list is handed out each time, so nothing is kept
                // from a call made too early.
                return _all ?? new List<Meal>();
            }
        }

        /// <summary>
        /// The first row for the item, or null when no station makes it or the list is not built
        /// yet.
        /// </summary>
        public static Meal Find(string item)
        {
            return All.FirstOrDefault(m => m.Item == item);
        }

        /// <summary>Each station in turn, in the game's order; recipes that make the same meal from
        /// the same ingredients merge under one row listing every station that serves them.</summary>
        private static void Build()
        {
            var stations = ZNetScene.instance.m_prefabs
                .Where(p => p && FoodStation.On(p))
                .OrderBy(p =>
                {
                    // Stations not in Order share the place after the last listed one and then
                    // fall back to name order.
                    var place = Array.IndexOf(Order, p.name);
                    return place < 0 ? Order.Length : place;
                })
                .ThenBy(p => p.name, StringComparer.Ordinal);

            var result = new List<Meal>();
            foreach (var prefab in stations)
            {
                var piece = prefab.GetComponent<Piece>();
                var name = piece ? Localization.instance.Localize(piece.m_name) : prefab.name;

                IEnumerable<Meal> recipes;
                // A cooking station is tried first, then a fermenter, and only a piece with
                // neither counts as a preparation table.
                if (!prefab.TryGetComponent<CookingStation>(out var cooking))
                    if (!prefab.TryGetComponent<Fermenter>(out var fermenter))
                    {
                        // Prepared meals are the crafting station's own food recipes.
                        var table = prefab.GetComponent<CraftingStation>();
                        // Recipes with no ingredients are left out, since each row takes its raw
                        // item from the first ingredient.
                        recipes = table != null
                            ? ItemFamilies.FoodRecipes
                                .Where(r => r.Station == table.m_name && r.Inputs.Length > 0)
                                .Select(r => new Meal
                                {
                                    Item = r.Output, Inputs = r.Inputs, Out = r.Amount,
                                    Level = r.Level, Fire = table.m_craftRequireFire
                                })
                            : Enumerable.Empty<Meal>();
                    }
                    else
                        recipes = fermenter.m_conversion
                            .Where(c => c.m_from && c.m_to && ItemFamilies.Eaten(c.m_to))
                            .Select(c => new Meal
                            {
                                Item = c.m_to.name, Inputs = new[] { (c.m_from.name, 1) },
                                Out = Mathf.Max(1, c.m_producedItems)
                            });
                else
                    recipes = cooking.m_conversion
                        .Where(c => c.m_from && c.m_to && ItemFamilies.Eaten(c.m_to))
                        .Select(c => new Meal
                        {
                            Item = c.m_to.name, Inputs = new[] { (c.m_from.name, 1) },
                            Fire = cooking.m_requireFire
                        });

                foreach (var meal in recipes)
                {
                    // Meals are matched by item name alone, so the first station in Order that
                    // makes a meal gives its row, station name and ingredients.
                    var seen = result.FirstOrDefault(m => m.Item == meal.Item);
                    if (seen != null)
                    {
                        // The same ingredients at another station are the same meal made elsewhere;
                        // any other recipe under the name is left out.
                        if (seen.Inputs.SequenceEqual(meal.Inputs))
                        {
                            // A station is listed once even when it makes the same meal twice.
                            if (!seen.Stations.Contains(prefab.name)) seen.Stations.Add(prefab.name);
                        }
                    }
                    else
                    {
                        // Every recipe kept here has at least one ingredient, so Inputs[0] is
                        // always there.
                        meal.From = meal.Inputs[0].Item1;
                        meal.Station = name;
                        meal.Stations.Add(prefab.name);
                        result.Add(meal);
                    }
                }
            }

            // Kept only after every station has been gone through, so All never shows a half-built
            // list.
            _all = result;
            Jotunn.Logger.LogDebug($"Meals: {result.Count}, {string.Join("; ",
                result.GroupBy(m => m.Station).Select(g => $"{g.Key} {g.Count()}"))}");
        }

        private static ItemDrop Drop(string item)
        {
            // A null or empty name never reaches the database lookup.
            var prefab = ObjectDB.instance && !string.IsNullOrEmpty(item)
                ? ObjectDB.instance.GetItemPrefab(item)
                : null;
            return prefab ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>The meal's name, in the player's language, the item's own name behind it.</summary>
        public static string Name(string item)
        {
            var drop = Drop(item);
            // Falls back to the raw item name when the database does not hold the item.
            return drop ? Localization.instance.Localize(drop.m_itemData.m_shared.m_name) : item;
        }

        /// <summary>The meal's icon, when its item is known to the database.</summary>
        public static Sprite Icon(string item)
        {
            var drop = Drop(item);
            return drop ? drop.m_itemData.GetIcon() : null;
        }

        /// <summary>Whether the player knows the meal's first ingredient or the meal itself, which is
        /// what keeps the catalogue down to what they know about.</summary>
        public static bool Known(Player player, Meal meal)
        {
            if (!player)
                return false;
            // Either item may be missing from the database, and then it counts as unknown.
            var raw = Drop(meal.From);
            var cooked = Drop(meal.Item);
            return raw && player.IsMaterialKnown(raw.m_itemData.m_shared.m_name)
                || cooked && player.IsMaterialKnown(cooked.m_itemData.m_shared.m_name);
        }
    }
}

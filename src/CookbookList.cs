/*
 * Keeps an ordered list of at most eight meal cards, each a meal with a stock from 1 to 999, and
 * converts it to and from `meal:count;meal:count` text using the invariant culture so it reads
 * back the same everywhere. Each edit reports whether the list changed, and Apply picks an edit by
 * its op string.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace ConveyorBelts
{
    /// <summary>A list of meals to keep in stock on one network.</summary>
    /// <remarks>
    /// Each kitchen link should cook until the system holds this much of each meal, and the list
    /// says nothing about any other food.
    /// </remarks>
    internal sealed class CookbookList
    {
        public const int MaxCards = 8;
        public const int MinStock = 1;
        public const int MaxStock = 999;
        public const int FirstStock = 10;

        public const string AddOp = "add";
        public const string RemoveOp = "remove";
        public const string StockOp = "stock";
        public const string ClearOp = "clear";

        private readonly List<Card> _cards = new List<Card>();

        public IReadOnlyList<Card> Cards => _cards;
        /// <summary>
        /// Returns 0 for a meal not on the list. Every stored stock is at least MinStock, so 0 can
        /// only mean absent, and Lists relies on that.
        /// </summary>
        public int Stock(string meal) { foreach (var c in _cards) if (c.Meal == meal) return c.Stock; return 0; }
        public bool Lists(string meal) => Stock(meal) > 0;

        public struct Card { public string Meal; public int Stock; }

        /// <summary>Reads `meal:count;meal:count`. Bad pairs are dropped, duplicates and extra cards too.</summary>
        public static CookbookList Parse(string text)
        {
            var list = new CookbookList();
            // Null reads as empty, and an empty piece fails the two-part check, so the result is
            // an empty list. Example: `bread:5;bread:7;soup:x;stew:2000` gives bread at 5 and stew
            // at 999.
            foreach (var piece in (text ?? "").Split(';'))
            {
                var bits = piece.Split(':');
                if (bits.Length != 2 ||
                    !int.TryParse(bits[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var stock)) continue;
                var meal = bits[0].Trim();
                if (meal == "" || list.Lists(meal) || list._cards.Count >= MaxCards) continue;
                list._cards.Add(new Card { Meal = meal, Stock = Clamp(stock) });
            }
            return list;
        }

        public string Format() => string.Join(";", _cards.Select(c => c.Meal + ":" + c.Stock.ToString(CultureInfo.InvariantCulture)));

        public bool Add(string meal)
        {
            if (string.IsNullOrEmpty(meal) || Lists(meal) || _cards.Count >= MaxCards) return false;
            _cards.Add(new Card { Meal = meal, Stock = FirstStock });
            return true;
        }

        public bool Remove(string meal) => _cards.RemoveAll(c => c.Meal == meal) > 0;

        public bool SetStock(string meal, int stock)
        {
            var i = _cards.FindIndex(c => c.Meal == meal);
            // This compares against the clamped value, so asking for 0 on a card already at 1
            // leaves it unchanged and returns false.
            if (i < 0 || _cards[i].Stock == Clamp(stock)) return false;
            _cards[i] = new Card { Meal = meal, Stock = Clamp(stock) };
            return true;
        }

        public bool Clear()
        {
            if (_cards.Count == 0) return false;
            _cards.Clear();
            return true;
        }

        /// <summary>
        /// An unknown op returns false, because the final &amp;&amp; only calls Clear for the clear
        /// op.
        /// </summary>
        public bool Apply(string op, string meal, int stock) =>
            op == AddOp ? Add(meal) :
            op == RemoveOp ? Remove(meal) :
            op == StockOp ? SetStock(meal, stock) :
            op == ClearOp && Clear();

        private static int Clamp(int stock) => stock < MinStock ? MinStock : stock > MaxStock ? MaxStock : stock;
    }
}

/*
 * Draws a cookbook's settings as one of two pages, chosen by _adding and redrawn by Rebuild. One
 * page holds the meal cards with their stock controls, and the other is a grid for adding meals.
 * BuildContent records the list text it was built from, and a refresh callback marks the window
 * stale when the book's text differs. LateUpdate then rebuilds the window once. Card buttons call
 * the book's own edit methods instead of changing the window directly, and each card's refresh
 * callback redraws its counts and bar from the book.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.UI;

namespace ConveyorBelts
{
    /// <summary>
    /// The cookbook: a list of meals, each with a stock number. Every kitchen link on its network
    /// cooks the first meal on the list it can make, until the system holds that stock.
    /// </summary>
    public class CookbookWindow : SettingsWindow
    {
        private const float Width = 760f, Height = 640f;
        private const float CardW = 166f, CardH = 222f, CardGap = 10f;
        private const float Tile = 64f, TileGap = 4f;
        private static readonly Color Green = new Color(0.56f, 0.82f, 0.42f);

        private bool _adding;
        private bool _stale;
        private string _built;

        public static void Open(Cookbook book)
        {
            // An already-built window, even an inactive one, is sent back to the card page so
            // reopening never lands on the add page.
            var existing = GUIManager.CustomGUIFront ? GUIManager.CustomGUIFront.GetComponentInChildren<CookbookWindow>(true) : null;
            if (existing) existing._adding = false;
            Open<CookbookWindow>(book.GetComponent<ZNetView>());
        }

        protected override string Title => "Cookbook";
        protected override Vector2 Size => new Vector2(Width, Height);

        private Cookbook Book => Piece ? Piece.GetComponent<Cookbook>() : null;

        protected override void BuildContent(Transform root)
        {
            var book = Book;
            if (!book) return;
            // This snapshot is what the staleness check compares the book's current text against.
            _built = book.ListText;

            var network = Label(root, "", 13, 30, 52, 700, 22, Color.gray);
            OnRefresh(() => network.text = NetworkText(book));
            // The list comes from the network, so the window is rebuilt when the text changes.
            OnRefresh(() => _stale |= book.ListText != _built);

            if (_adding) BuildAddPage(root, book);
            else BuildCards(root, book);
        }

        private void LateUpdate()
        {
            // The refresh callback only sets the flag, so however many changes arrive, the window
            // is rebuilt once here and outside the callback.
            if (!_stale) return;
            _stale = false;
            Rebuild();
        }

        private static string NetworkText(Cookbook book)
        {
            if (book.Overruled) return "<color=orange>Not used: another cookbook on this power network sets the meals.</color>";
            var links = KitchenLink.On(book.Net).ToList();
            if (links.Count == 0) return "No kitchen link on this power network yet.";
            // Links without a station are listed as "no food station", and repeated names appear
            // once. For example, three links where two share a station produce two names.
            var stations = links.Select(k => k.Station != null ? k.Station.Name : "no food station").Distinct();
            return $"On this power network: {links.Count} kitchen {(links.Count == 1 ? "link" : "links")} ({string.Join(", ", stations)}).";
        }

        private void BuildCards(Transform root, Cookbook book)
        {
            var cards = book.Cards.ToList();
            float x = 30f, y = 84f;
            Label(root, $"Meals to keep in stock ({cards.Count}/{CookbookList.MaxCards})", 16, x, y, 400, 26,
                GUIManager.Instance.ValheimOrange);
            var clear = Button(root, "Clear list", 580, y - 2, 150, 30);
            clear.name = "clear";
            clear.onClick.AddListener(book.Clear);
            y += 34;

            // Looping one past the card count adds a single add card after the last meal, and the
            // MaxCards cap drops it once eight meals are listed. With 3 cards, index 3 becomes the
            // add card.
            for (var i = 0; i <= cards.Count && i < CookbookList.MaxCards; i++)
            {
                // Four cards per row. Index 5 lands in column 1, row 1, at x = 30 + 176 = 206 and
                // y = 118 + 232 = 350.
                var col = i % 4;
                var row = i / 4;
                var cx = x + col * (CardW + CardGap);
                var cy = y + row * (CardH + CardGap);
                if (i < cards.Count) Card(root, book, cards[i].Meal, i, cx, cy);
                else
                {
                    var card = Button(root, "+ Add a meal", cx, cy, CardW, CardH);
                    card.name = "addcard";
                    card.GetComponent<Image>().color = new Color(0, 0, 0, 0.35f);
                    // Switching to the add page is only the flag plus a rebuild, since
                    // BuildContent chooses the page from _adding.
                    card.onClick.AddListener(() => { _adding = true; Rebuild(); });
                }
            }
            Label(root, "Each kitchen link cooks the first card it can make, until the system holds the number. " +
                "The count covers the chests its links fill, the belts and the stations.",
                12, 30, Height - 52, 700, 40, Color.gray);
        }

        private void Card(Transform root, Cookbook book, string meal, int index, float x, float y)
        {
            var orange = GUIManager.Instance.ValheimOrange;
            var card = Box(root, x, y, CardW, CardH, new Color(0, 0, 0, 0.3f)).transform;
            Label(card, $"{index + 1}", 13, 8, 6, 30, 20, Color.gray);
            var remove = Button(card, "x", CardW - 36, 4, 32, 28);
            remove.name = "remove:" + meal;
            remove.onClick.AddListener(() => book.Remove(meal));

            // The meal's own picture, so the card is a card and not a row in a list.
            Icon(card, Meals.Icon(meal), (CardW - Tile) / 2, 18, Tile, Tile);
            Label(card, Meals.Name(meal), 14, 4, 84, CardW - 8, 40, Color.white, TextAnchor.UpperCenter);

            var count = Label(card, "", 22, 0, CardH - 100, CardW, 28, Color.white, TextAnchor.MiddleCenter);

            const float barY = CardH - 70f;
            Box(card, 12, barY, CardW - 24, 8, new Color(0, 0, 0, 0.6f));
            var bar = Box(card, 12, barY, 0, 8, orange);
            var state = Label(card, "", 11, 4, CardH - 60, CardW - 8, 26, Color.white, TextAnchor.UpperCenter);

            var minus = Button(card, "-", CardGap, CardH - 36, 40, 30);
            minus.name = "minus:" + meal;
            minus.onClick.AddListener(() => book.SetStock(meal, Stock() - Step()));

            InputField box = null;
            box = NumberBox(card, 54, CardH - 36, CardW - 108, 30, "",
                typed => { if (typed > 0) book.SetStock(meal, typed); else box.SetTextWithoutNotify(Stock().ToString()); });
            box.name = "stock:" + meal;
            // Three digits fit MaxStock, which is 999.
            box.characterLimit = 3;
            box.textComponent.alignment = TextAnchor.MiddleCenter;

            var plus = Button(card, "+", CardW - CardGap - 40, CardH - 36, 40, 30);
            plus.name = "plus:" + meal;
            plus.onClick.AddListener(() => book.SetStock(meal, Stock() + Step()));

            int Stock() => book.Cards.FirstOrDefault(c => c.Meal == meal).Stock;

            OnRefresh(() =>
            {
                var stock = Stock();
                var holds = book.Holds(meal);
                count.text = $"{holds} / {stock}";
                // Holding more than the stock still fills the bar only once: 15 of 10 clamps to 1,
                // while 4 of 10 gives 0.4 of the 142-wide track. A zero stock gives an empty bar
                // instead of dividing by zero.
                var fill = stock > 0 ? Mathf.Clamp01(holds / (float)stock) : 0f;
                bar.rectTransform.sizeDelta = new Vector2((CardW - 24) * fill, 8);
                // The bar turns green once the system holds at least the stock number.
                bar.color = holds >= stock ? Green : orange;
                state.text = book.CardLine(meal);
                Show(box, stock);
            });
        }

        // A whole stack with either shift key, so the numbers can be set without clicking forty times.
        private static int Step() => UnityInput.Current.GetKey(KeyCode.LeftShift) || UnityInput.Current.GetKey(KeyCode.RightShift) ? 10 : 1;

        private void BuildAddPage(Transform root, Cookbook book)
        {
            float x = 30f, y = 84f;
            Label(root, "Add a meal", 16, x, y, 300, 26, GUIManager.Instance.ValheimOrange);
            var back = Button(root, "Back", 618, y - 2, 112, 30);
            back.name = "back";
            back.onClick.AddListener(() => { _adding = false; Rebuild(); });
            y += 34;

            const float w = Width - 60;
            // With y at 118, the scroll area is 640 − 60 − 118 = 462 high.
            var h = Height - 60 - y;
            var grid = Scroll(root, x, y, w, h);
            var player = Player.m_localPlayer;
            // Counts how many tiles with gaps fit across the width: (700 + 4) / 68 gives 10
            // columns, and 10 tiles plus 9 gaps take 676.
            var cols = Mathf.FloorToInt((w + TileGap) / (Tile + TileGap));
            var rows = 0f;

            // Grouped by station, so you order a table's meals together.
            foreach (var station in Meals.All.GroupBy(m => m.Station))
            {
                // Known meals sort to the front. OrderBy is stable, so within each group the order
                // of Meals.All is kept.
                var meals = station.OrderBy(m => Meals.Known(player, m) ? 0 : 1).ToList();
                var have = meals.Count(m => Meals.Known(player, m));
                Label(grid, $"{station.Key} <color=grey>({have} of {meals.Count} known)</color>", 14, 0, rows, 400, 22, Color.white);
                rows += 24f;
                for (var i = 0; i < meals.Count; i++)
                    AddTile(grid, book, meals[i], Meals.Known(player, meals[i]),
                        (i % cols) * (Tile + TileGap), rows + (i / cols) * (Tile + TileGap));
                // Rounds the tile count up to whole rows. Thirteen meals in 10 columns take 2
                // rows, so the next station starts 142 lower.
                rows += ((meals.Count + cols - 1) / cols) * (Tile + TileGap) + 6f;
            }
            // The content is sized to the full height of all groups so the scroll view can reach
            // the last station.
            grid.sizeDelta = new Vector2(w, rows);
            Label(root, "Click a meal to add it. It starts at 10. A dark one is a meal whose raw food you have not found yet.",
                12, 30, Height - 52, 700, 40, Color.gray);
        }

        private void AddTile(Transform parent, Cookbook book, Meal meal, bool known, float x, float y)
        {
            // A meal already on the list is tinted, and one not known yet is darkened and cannot be clicked.
            var already = book.Lists(meal.Item);
            var tile = Button(parent, "", x, y, Tile, Tile);
            tile.name = "add:" + meal.Item;
            tile.GetComponent<Image>().color = already ? new Color(1, 0.6f, 0.2f, 0.45f) : new Color(0, 0, 0, known ? 0.3f : 0.15f);
            var art = Icon(tile.transform, Meals.Icon(meal.Item), 14, 3, Tile - 28, Tile - 28);
            if (!known) art.color = new Color(0f, 0f, 0f, 0.7f);
            Label(tile.transform, known ? Meals.Name(meal.Item) : "?", 9, 1, Tile - 25, Tile - 2, 24,
                known ? Color.white : Color.gray, TextAnchor.UpperCenter);
            // An unknown meal's tile gets no click handler at all. A known tile adds the meal and
            // returns to the cards even if the add changes nothing.
            if (!known) { tile.interactable = false; return; }
            tile.onClick.AddListener(() => { book.Add(meal.Item); _adding = false; Rebuild(); });
        }

        /// <summary>
        /// Returns the inner content rect, which the caller fills and then sizes. The clear Image
        /// gives the view a surface to catch the scroll wheel, and RectMask2D clips tiles outside
        /// the viewport.
        /// </summary>
        private static RectTransform Scroll(Transform parent, float x, float y, float w, float h)
        {
            var go = new GameObject("scroll", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
            go.transform.SetParent(parent, false);
            var rect = Place(go, x, y, w, h);
            go.GetComponent<Image>().color = Color.clear;

            var content = new GameObject("content", typeof(RectTransform));
            content.transform.SetParent(go.transform, false);
            var inner = Place(content, 0, 0, w, h);
            var scroll = go.GetComponent<ScrollRect>();
            scroll.viewport = rect;
            scroll.content = inner;
            scroll.horizontal = false;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.inertia = false;
            scroll.scrollSensitivity = 40f;
            return inner;
        }

        private static Image Box(Transform parent, float x, float y, float w, float h, Color color)
        {
            var go = new GameObject("box", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            Place(go, x, y, w, h);
            var image = go.GetComponent<Image>();
            image.color = color;
            // Boxes, and the icons built on them, ignore raycasts, so they never take clicks from
            // the buttons they sit on or under.
            image.raycastTarget = false;
            return image;
        }

        private static Image Icon(Transform parent, Sprite sprite, float x, float y, float w, float h)
        {
            var image = Box(parent, x, y, w, h, Color.white);
            image.name = "icon";
            image.sprite = sprite;
            image.preserveAspect = true;
            return image;
        }
    }
}

/*
 * Builds the Unity widgets for one filter's part of the settings window: its list of entries and,
 * beside it, either a picker of families, creatures and items or the page of one family. Build
 * runs Catalogue first, so the static item and creature rows exist before the list and picker take
 * icons from them. Each build step lays out fixed widgets once and registers a closure with the
 * window's OnRefresh that refills them from the FilterList or PersonalFamilies. Clicks change that
 * data; opening or closing a family page changes static state and asks the window to rebuild.
 * Entries are strings whose first two characters give their kind: f: for a family, c: for a
 * creature, and i: for the item rows built here.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ConveyorBelts
{
    // One filter's list and its picker, as drawn in the settings window. It only builds
    // widgets; all the content is the filter's and PersonalFamilies'.
    internal class FilterPart
    {
        // Shared by every filter: which tab is showing in the picker and what is typed
        // into the picker's search.
        public static int Tab;
        /// <summary>
        /// Being static, these keep the chosen tab and search text across rebuilds and across
        /// filters; BuildPicker resets Tab to 0 when this filter has no such tab.
        /// </summary>
        public static string Search = "";

        // Which family page is showing - it takes over the picker column - and what is
        // typed into its search box.
        public static string PageFamily;
        /// <summary>
        /// True when the page edits the player's own version through PersonalFamilies, false when
        /// it edits this filter's copy through the FilterList. OpenPage clears _pageSearch, so each
        /// page opens with an empty item search.
        /// </summary>
        public static bool PagePersonal;
        private static string _pageSearch = "";

        // The picker's contents, built from the game's item database.
        private static List<Row> _creatures, _items;
        /// <summary>
        /// Keyed by item prefab name without the i: prefix, with ordinal comparison. Catalogue
        /// fills it and ItemRow reads it, falling back to a bare row while it is null or lacks the
        /// prefab.
        /// </summary>
        private static Dictionary<string, Row> _byPrefab;

        /// <summary>
        /// Picker rows are spaced 38 apart but drawn 34 tall, which leaves a 4-unit gap between
        /// them.
        /// </summary>
        private const int PickerRows = 11;
        private const float PickerRowHeight = 38;
        private const int MemberRows = 8, MemberCols = 2;  // a family's members grid
        private const int Results = 3;                     // the page's item-search rows
        private readonly FilterList _list;
        private readonly string _noun;     // "container" or "incinerator"
        private readonly bool _sortsCreatures;  // only then does the picker get a Creatures tab
        private readonly Func<List<string>, string> _ways; // this list's paragraph about itself
        /// <summary>
        /// Set by Build. Open and the click handlers go through it to rebuild, so Build must run
        /// before any of them.
        /// </summary>
        private SettingsWindow _w;

        /// <summary>
        /// One line of the picker or of a family page. Entry is the prefixed string stored on a
        /// list, Name the shown text, and Detail an optional grey note; Icon may be null.
        /// </summary>
        private class Row { public string Entry, Name, Detail; public Sprite Icon; }

        public FilterPart(FilterList list, string noun, bool creatures, Func<List<string>, string> ways)
        { _list = list; _noun = noun; _sortsCreatures = creatures; _ways = ways; }

        /// <summary>
        /// BuildPage is only reached through Build, which reads PageFamily, so the rebuild must
        /// come after the page state is set.
        /// </summary>
        private void Open(string id, bool personal)
        {
            OpenPage(id, personal);
            _w.Rebuild();
        }

        /// <summary>
        /// Clearing PageFamily makes the next Build draw the picker again.
        /// </summary>
        public static void ClosePage() => PageFamily = null;

        public static void OpenPage(string id, bool personal)
        { PageFamily = id; PagePersonal = personal; _pageSearch = ""; }

        // ---- What the list is ---------------------------------------------------

        public void Build(SettingsWindow w, Transform root, float x, float y, float listW, float pickerX, float pickerW)
        {
            _w = w;
            // Catalogue returns at once when the item rows already exist, so calling it on every
            // build is cheap.
            Catalogue();

            BuildList(root, x, y, listW);
            // The page and the picker share one column, and only one of them is built.
            if (PageFamily != null) BuildPage(root, PageFamily, PagePersonal, pickerX, y, pickerW);
            else BuildPicker(root, pickerX, y, pickerW);
        }

        // ---- The list: what is on it, and a button beside each line to adjust ----

        private void BuildList(Transform root, float left, float y, float width)
        {
            var count = SettingsWindow.Label(root, "", 16, left, y, width, 26, GUIManager.Instance.ValheimOrange, TextAnchor.MiddleLeft);
            y += 30;

            // One slot per possible entry is made up front; the refresh closure only fills, hides
            // and rewires them. Slots sit 34 apart, so the Swap and Clear buttons start MaxEntries
            // * 34 + 8 below the first slot.
            var slots = new List<(Image icon, Text text, Button act, Button remove)>();
            for (int i = 0; i < FilterList.MaxEntries; i++)
            {
                var icon = Icon(root, left, y + i * 34, 30, 30);
                var text = SettingsWindow.Label(root, "", 14, left + 36, y + i * 34, width - 130, 30, Color.white, TextAnchor.MiddleLeft);
                var act  = SettingsWindow.Button(root, "Edit", left + width - 92, y + i * 34, 52, 30);
                var remove = SettingsWindow.Button(root, "x", left + width - 36, y + i * 34, 36, 30);
                slots.Add((icon, text, act, remove));
            }
            y += FilterList.MaxEntries * 34 + 8;

            // Swap flips what the list does, Clear empties it.
            var swap = SettingsWindow.Button(root, "", left, y, width * 0.63f, 34);
            // These listeners only change the FilterList; the button labels are updated by the
            // refresh closure below.
            swap.onClick.AddListener(() => _list.SetSwapped(!_list.Swapped));
            var clear = SettingsWindow.Button(root, "Clear list", left + width * 0.63f + 6, y, width * 0.37f - 6, 34);
            clear.onClick.AddListener(() => _list.SetEntries(new List<string>()));
            y += 42;

            // This list's paragraph about what it does.
            var ways = SettingsWindow.Label(root, "", 14, left, y, width, 100, Color.white, TextAnchor.MiddleLeft);

            // Registered with the window's OnRefresh. Each run rereads the entries, so it reflects
            // adds and removes made anywhere in the window.
            _w.OnRefresh(() => {
                var entries = _list.Entries;
                count.text = $"On the {_noun} ({entries.Count}/{FilterList.MaxEntries})";

                for (int i = 0; i < slots.Count; i++)
                {
                    var s = slots[i]; bool filled = i < entries.Count;
                    // Only family entries get the Edit button, since only they have a page.
                    bool isFamily = filled && entries[i].StartsWith("f:");
                    s.remove.gameObject.SetActive(filled);
                    s.act.gameObject.SetActive(isFamily);
                    SetIcon(s.icon, filled ? IconOf(entries[i]) : null);
                    // Of the empty slots, only the first shows the hint: with 3 entries, slot 3
                    // shows it and slots 4 onward stay blank.
                    s.text.text = filled ? _list.EntryName(entries[i]) + Tag(entries[i])
                        : i == entries.Count ? "<color=grey>empty - add from the right</color>" : "";
                    // Listeners are cleared before being added again, so repeated refreshes do not
                    // stack several handlers on one button.
                    s.act.onClick.RemoveAllListeners();
                    s.remove.onClick.RemoveAllListeners();
                    if (!filled) continue;
                    // The closure captures the entry's text rather than its slot index, so removal
                    // works by value. List.Remove drops the first match, and Add keeps duplicates
                    // off the list.
                    string entry = entries[i];
                    s.remove.onClick.AddListener(() => {
                        var copy = _list.Entries;
                        copy.Remove(entry);
                        _list.SetEntries(copy);
                    });
                    // Opens this filter's copy of the family (personal: false), with the f: prefix
                    // stripped.
                    if (isFamily) s.act.onClick.AddListener(() => Open(entry.Substring(2), personal: false));
                }

                SettingsWindow.Mark(swap, _list.Swapped ? "Swapped" : "Swap", _list.Swapped);
                ways.text = _ways(entries);
            });
        }

        // A short note after an entry's name: creature, family, its size and whether it was changed.
        private string Tag(string entry)
        {
            // Examples of the note: a creature gets (creature) and a family without a copy gets
            // (family). The player's own family of 5 members gets (5, own family), a game family
            // of 12 with stored changes gets (12, changed), and an unchanged one gets (12). Items
            // get nothing.
            if (entry.StartsWith("c:")) return " <color=grey>(creature)</color>";
            if (!entry.StartsWith("f:")) return "";
            var copy = _list.CopyOf(entry.Substring(2));
            if (copy == null) return " <color=grey>(family)</color>";
            int count = FilterList.Members(copy.Id, copy).Count;
            if (copy.Own) return $" <color=grey>({count}, own family)</color>";
            return copy.Stored > 0 ? $" <color=grey>({count},</color> <color=#ffb75c>changed</color><color=grey>)</color>"
                : $" <color=grey>({count})</color>";
        }

        // A family's line is drawn with its first member's icon, a creature's with the Creatures tab's.
        private Sprite IconOf(string entry)
        {
            // Members are sorted by shown name, and the first one's icon stands for the family;
            // the icon is null when the family has no members.
            if (entry.StartsWith("f:"))
                return Sorted(_list.MembersOf(entry.Substring(2))).FirstOrDefault()?.Icon;
            if (entry.StartsWith("c:"))
                return _creatures?.FirstOrDefault(r => r.Entry == entry)?.Icon;
            // Anything else is taken as an item. ItemRow gives a row without an icon when the
            // catalogue lacks the prefab, and SetIcon then hides the image.
            return ItemRow(entry.Substring(2)).Icon;
        }

        // ---- The picker ---------------------------------------------------------

        private void BuildPicker(Transform root, float x, float y, float width)
        {
            var tabs = _sortsCreatures
                ? new[] { "Families", "Creatures", "Items" }
                : new[] { "Families", "Items" };
            // tabIds maps a button's position to the tab number that Show tests. Without a
            // Creatures tab, the Items button at position 1 still means tab 2, and a Tab left at 1
            // by a creature-sorting filter falls back to Families.
            var tabIds = _sortsCreatures ? new[] { 0, 1, 2 } : new[] { 0, 2 };
            if (!tabIds.Contains(Tab)) Tab = 0;

            var tabButtons = new Button[tabs.Length];
            float tabW = width / tabs.Length;
            for (int i = 0; i < tabs.Length; i++)
                tabButtons[i] = SettingsWindow.Button(root, tabs[i], x + i * tabW, y, tabW - 6, 32);

            // The text box gets a no-op callback because the real handler is added to
            // onValueChanged further down. SetTextWithoutNotify restores the shared search without
            // triggering anything.
            var search = _w.TextBox(root, x, y + 40, width, 32, "Search...", (_) => { });
            search.SetTextWithoutNotify(Search);

            // Shown on the Families tab only, beside a narrower search box.
            var newFamily = SettingsWindow.Button(root, "+ New family", x + width - 164, y + 40, 164, 32);
            // A null id from PersonalFamilies.Make is reported as the MaxOwn limit being reached.
            // Any other id opens its page as the player's own version.
            newFamily.onClick.AddListener(() => {
                string id = PersonalFamilies.Make();
                if (id != null) Open(id, personal: true);
                else Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                    string.Format("You have made {0} families. Delete one first.", PersonalFamilies.MaxOwn));
            });

            // The whole rows column, so the mouse wheel scrolls it.
            float rowsY = y + 40 + 40;
            float rowsH = PickerRows * PickerRowHeight;
            // The transparent Image gives the column a graphic for Unity's pointer raycasts, and
            // WheelArea turns wheel notches over it into OnWheel calls.
            var window = new GameObject("picker", typeof(RectTransform), typeof(Image), typeof(WheelArea));
            window.transform.SetParent(root, false);
            SettingsWindow.Place(window, x, rowsY, width, rowsH);
            window.GetComponent<Image>().color = Color.clear;

            // PickerRows fixed rows serve a list of any length: offset says which of the shown
            // rows sits in the first one.
            var picks = new List<(Button row, Image icon, Text text, Text detail, Button act)>();
            for (int i = 0; i < PickerRows; i++)
            {
                var row = SettingsWindow.Button(window.transform, "", 0, i * PickerRowHeight, width - 26, 34);
                row.GetComponent<Image>().color = new Color(0, 0, 0, 0.25f);
                var icon = Icon(row.transform, 4, 2, 30, 30);
                var text = SettingsWindow.Label(row.transform, "", 15, 0, 0, 10, 10, Color.white, TextAnchor.MiddleLeft);
                // Extra detail, e.g. the prefab name of items that share a name.
                var detail = SettingsWindow.Label(row.transform, "", 12, 0, 0, 10, 10, Color.gray, TextAnchor.MiddleLeft);
                // The Edit buttons are parented to the column rather than the row, so they sit
                // over the row's right end without being part of the row button.
                var act = SettingsWindow.Button(window.transform, "Edit", width - 80, i * PickerRowHeight, 52, 34);   // on a family's own line
                picks.Add((row, icon, text, detail, act));
            }
            var bar = ScrollBar(root, x + width - 20, rowsY, 20, rowsH - 4);
            var info = SettingsWindow.Label(root, "", 12, x, rowsY + rowsH, width, 34, Color.gray, TextAnchor.MiddleLeft);

            // The local functions and listeners below share shown and offset. Show recomputes
            // shown, while Redraw only moves through it.
            List<Row> shown = new List<Row>();
            int offset = 0;

            // The tab decides the widths: Families puts the New family button and the Edit buttons beside the rows.
            void Layout()
            {
                // Example on the Families tab: the search box is width - 170 wide, rows are width
                // - 84 to leave room for Edit, names get 170, and the detail starts at 38 + 170 +
                // 6 = 214. On the other tabs rows are width - 26 and names get 200.
                bool families = Tab == 0;
                SettingsWindow.Place(search.gameObject, x, y + 40, families ? width - 170 : width, 32);
                newFamily.gameObject.SetActive(families);
                int pastNew = families ? 58 : 0;
                float rowW = width - 26 - pastNew;
                float end = families ? 170 : 200;
                for (int i = 0; i < picks.Count; i++)
                {
                    var p = picks[i];
                    SettingsWindow.Place(p.row.gameObject, 0, i * PickerRowHeight, rowW, 34);
                    SettingsWindow.Place(p.text.gameObject, 40, 0, end, 34);
                    SettingsWindow.Place(p.detail.gameObject, PickerRowHeight + end + 6, 0, rowW - PickerRowHeight - end - 12, 34);
                    p.detail.alignment = TextAnchor.MiddleLeft;
                    p.detail.verticalOverflow = VerticalWrapMode.Truncate;
                }
            }

            void Redraw()
            {
                // Example: 25 shown rows give over = 14, so offset stays within 0..14. The 0.01
                // floor keeps the bar's maximum above zero when nothing overflows, and the bar is
                // then made non-interactable.
                int over = Mathf.Max(0, shown.Count - PickerRows);
                offset = Mathf.Clamp(offset, 0, over);
                bar.maxValue = Mathf.Max(over, 0.01f);
                bar.interactable = over > 0;
                bar.SetValueWithoutNotify(offset);
                // Read once per redraw to mark rows that are already on the list in orange.
                var inFilter = _list.Entries;
                for (int i = 0; i < picks.Count; i++)
                {
                    var p = picks[i];
                    int at = offset + i;
                    p.row.gameObject.SetActive(at < shown.Count);
                    // Edit is shown only on the Families tab, whose rows are the player's own
                    // families.
                    p.act.gameObject.SetActive(at < shown.Count && Tab == 0);
                    if (at >= shown.Count) continue;
                    Row row = shown[at];
                    SetIcon(p.icon, row.Icon);
                    bool have = inFilter.Contains(row.Entry);
                    p.text.text = have ? "<color=#ffb75c>" + row.Name + " (on the list)</color>" : row.Name;
                    p.detail.text = row.Detail ?? "";
                    p.row.onClick.RemoveAllListeners();
                    // Listeners are replaced on each redraw because the same widget shows a
                    // different row after scrolling or searching.
                    p.row.onClick.AddListener(() => Add(row.Entry));
                    p.act.onClick.RemoveAllListeners();
                    p.act.onClick.AddListener(() => Open(row.Entry.Substring(2), personal: true));
                }

                // Example: at offset 0 with 25 rows the line reads 1-11 of 25. The Families tab
                // adds its note about copies in place of the scrolling hint.
                info.text = shown.Count == 0 ? "Nothing found."
                    : $"{offset + 1}-{Mathf.Min(offset + PickerRows, shown.Count)} of {shown.Count}. Click a row to add it."
                    + (Tab == 0
                        ? "\nA family goes on as a copy of your version. Your later edits do not change this " + _noun + "'s copy."
                        : " The mouse wheel scrolls.");
            }

            void Show()
            {
                for (int i = 0; i < tabs.Length; i++) SettingsWindow.Mark(tabButtons[i], tabs[i], tabIds[i] == Tab);
                Layout();
                // Tab 0 lists the player's families, 1 the creatures and anything else the items,
                // with null catalogues treated as empty lists. Match filters by the shared search,
                // and ToList fixes the result for Redraw.
                shown = Match(Tab == 0 ? PersonalRows()
                    : Tab == 1 ? _creatures ?? new List<Row>()
                    : _items ?? new List<Row>(), Search).ToList();
                Redraw();
            }

            for (int i = 0; i < tabButtons.Length; i++)
            {
                int t = tabIds[i];
                // t is copied on each iteration so every button's closure keeps its own tab
                // number. Changing the tab or the search goes back to the top.
                tabButtons[i].onClick.AddListener(() => { Tab = t; offset = 0; Show(); });
            }
            search.onValueChanged.AddListener(s => { Search = s; offset = 0; Show(); });
            bar.onValueChanged.AddListener(v => { offset = Mathf.RoundToInt(v); Redraw(); });
            // Each notch moves three rows. Redraw clamps the offset, so scrolling past either end
            // stops there.
            window.GetComponent<WheelArea>().OnWheel = step => { offset += 3 * step; Redraw(); };
            // Later refreshes run only Redraw, which reuses the current shown rows and offset;
            // Show draws the first time.
            _w.OnRefresh(Redraw);
            Show();
        }

        private void Add(string entry)
        {
            var copy = _list.Entries;
            // Nothing happens when the entry is already on the list or the list already holds
            // MaxEntries.
            if (copy.Contains(entry) || copy.Count >= FilterList.MaxEntries) return;

            // A family goes on as a copy of the player's own version.
            if (entry.StartsWith("f:"))
            {
                // A family goes on through PutFamily with the player's own version rather than as
                // a bare string. An id that PersonalFamilies returns nothing for adds nothing.
                var personal = PersonalFamilies.Get(entry.Substring(2));
                if (personal != null) _list.PutFamily(personal);
                return;
            }

            copy.Add(entry);
            _list.SetEntries(copy);
        }

        /// <summary>
        /// Builds one row per personal family. The detail gives its kind, its member count and up
        /// to four names, e.g. "changed, 7: A, B, C, D, ..." for a changed game family of seven.
        /// </summary>
        private static IEnumerable<Row> PersonalRows() => PersonalFamilies.Ids.Select(id => {
            var c = PersonalFamilies.Get(id);
            var members = Sorted(FilterList.Members(id, c)).ToList();
            string kind = c.Own ? "yours, " : c.Stored > 0 ? "changed, " : "";
            return new Row { Entry = "f:" + id,
                            Name = c.Name ?? ItemFamilies.Name(id),
                            Icon = members.FirstOrDefault()?.Icon,
                            Detail = $"{kind}{members.Count}: "
                                   + string.Join(", ", members.Take(4).Select(r => r.Name))
                                   + (members.Count > 4 ? ", ..." : "") };
        });

        // ---- A family's page, in the picker's place -----------------------------
        //
        // Its members in a grid, and a search to add items from the catalogue. Either the
        // player's own version of the family or this filter's copy of it.

        private void BuildPage(Transform root, string id, bool personal, float x, float y, float width)
        {
            var accent = GUIManager.Instance.ValheimOrange;
            // Copy is a function rather than a value, so each redraw fetches the current version
            // after edits, resets or removal.
            FilterList.Copy Copy() => personal ? PersonalFamilies.Get(id) : _list.CopyOf(id);
            void Rename(string s) => PersonalFamilies.Rename(id, s);
            void Close() { ClosePage(); _w.Rebuild(); }
            var copy = Copy();
            // preset covers both a family from the game and a family that cannot be found; only
            // the player's own family is not preset.
            bool preset = copy == null || !copy.Own;

            // The player's own family gets a name box, any other the family's title.
            if (personal && !preset)
            {
                var name = _w.TextBox(root, x, y, width - 120, 32, "Name the family", Rename);
                // onEndEdit puts back the name PersonalFamilies holds, so when editing ends the
                // box shows the stored name rather than whatever was typed.
                name.characterLimit = 24; name.SetTextWithoutNotify(copy.Name); name.onEndEdit.AddListener(_ => name.SetTextWithoutNotify(PersonalFamilies.Name(id)));
            }
            else
            {
                string heading = copy?.Name ?? ItemFamilies.Name(id);
                SettingsWindow.Label(root, heading, 20, x, y, width - 120, 32, accent, TextAnchor.MiddleLeft);
            }
            var close = SettingsWindow.Button(root, "Done", x + width - 112, y, 112, 32);
            close.onClick.AddListener(() => Close());

            y += 38;
            string why = personal
                ? "Your version. It is saved with your character, and nobody else sees it. A filter that already has this family keeps its own copy."
                : "This " + _noun + "'s copy. A change here changes this " + _noun + " alone, not your own version and not any other " + _noun + ".";
            SettingsWindow.Label(root, why, 13, x, y, width, 40, Color.gray, TextAnchor.MiddleLeft);
            y += 44;

            var head = SettingsWindow.Label(root, "", 15, x, y, width - 200, 30, accent, TextAnchor.MiddleLeft);
            // Declared before the buttons so the Reset handler can call it; it is assigned further
            // down, before Build returns.
            Action redraw = null;
            // A family from the game can be reset, the player's own can be deleted.
            Button reset = preset ? SettingsWindow.Button(root, "Reset to the game's list", x + width - 200, y, 200, 30) : null;
            // Unity's bool conversion of the button is false when reset is null, which is the case
            // for a family that is not preset.
            if (reset) reset.onClick.AddListener(() => { if (personal) PersonalFamilies.Reset(id); else _list.ResetFamily(id); redraw(); });
            else if (personal) { var delete = SettingsWindow.Button(root, "Delete family", x + width - 200, y, 200, 30); bool armed = false;
                // The armed flag lasts as long as this build of the page: the first click only
                // relabels the button, and the second deletes the family and closes the page.
                delete.onClick.AddListener(() => { if (!armed) { armed = true; delete.GetComponentInChildren<Text>().text = "Click again to delete"; return; }
                    PersonalFamilies.Delete(id); Close(); }); }
            y += 36;

            // The members, MemberRows by MemberCols at a time.
            float gridWidth = width - 24;
            // Members fill the grid line by line. Cell i sits in column i % 2 and line i / 2, so
            // cell 5 is the right half of the third line.
            float half = gridWidth / 2;
            float line = 30;

            var members = new GameObject("members", typeof(RectTransform), typeof(Image), typeof(WheelArea));
            members.transform.SetParent(root, false);
            SettingsWindow.Place(members, x, y, gridWidth, MemberRows * line);
            members.GetComponent<Image>().color = new Color(0, 0, 0, 0.2f);
            var cells = new List<(Image icon, Text text, Button remove)>();
            for (int i = 0; i < MemberRows * MemberCols; i++)
            {
                var icon = Icon(members.transform, i % MemberCols * half + 4, i / MemberCols * line + 2, 26, 26);
                var text = SettingsWindow.Label(members.transform, "", 13, i % MemberCols * half + 34, i / MemberCols * line, half - 74, line, Color.white, TextAnchor.MiddleLeft);
                var remove = SettingsWindow.Button(members.transform, "x", i % MemberCols * half + half - 38, i / MemberCols * line + 2, 32, line - 4);
                cells.Add((icon, text, remove));
            }
            var memberBar = ScrollBar(root, x + width - 20, y, 20, MemberRows * line - 4);
            y += MemberRows * line + 4;
            var changes = SettingsWindow.Label(root, "", 12, x, y, width, 34, Color.gray, TextAnchor.MiddleLeft);
            y += 38;

            // The items, to search the catalogue and add by hand ----------------------------
            SettingsWindow.Label(root, "Add an item:", 14, x, y, 110, 32, accent, TextAnchor.MiddleLeft);
            var search = _w.TextBox(root, x + 112, y, width - 112, 32, "Search items...", _ => { });
            search.SetTextWithoutNotify(_pageSearch);
            y += 36;
            var results = new List<(Button row, Image icon, Text text)>();
            for (int i = 0; i < Results; i++)
            {
                var row = SettingsWindow.Button(root, "", x, y + i * 32, width, 30);
                row.GetComponent<Image>().color = new Color(0, 0, 0, 0.25f);
                results.Add((row, Icon(row.transform, 3, 2, 26, 26), SettingsWindow.Label(row.transform, "", 13, 34, 0, width - 40, 30, Color.white, TextAnchor.MiddleLeft)));
            }

            // Here offset counts grid lines, not members. full holds the last failed edit's
            // message until an edit succeeds.
            int offset = 0;
            string full = null;
            redraw = () => {
                var current = Copy();
                // When no copy is found, the page blanks its cells, results and buttons instead of
                // reading a null copy.
                if (current == null) {
                    head.text = "This family is no longer on the " + _noun + ".";
                    foreach (var c in cells) { SetIcon(c.icon, null); c.text.text = ""; c.remove.gameObject.SetActive(false); }
                    foreach (var r in results) r.row.gameObject.SetActive(false);
                    changes.text = ""; memberBar.interactable = false; if (reset) reset.interactable = false;
                    return;
                }
                var list = Sorted(FilterList.Members(id, current)).ToList();
                // Example: 37 members make (37 + 1) / 2 = 19 lines, of which 8 fit, so over = 11;
                // first = offset * 2 is the index of the first member shown.
                int over = Mathf.Max(0, (list.Count + MemberCols - 1) / MemberCols - MemberRows);
                offset = Mathf.Clamp(offset, 0, over);
                memberBar.maxValue = Mathf.Max(over, 0.01f); memberBar.interactable = over > 0; memberBar.SetValueWithoutNotify(offset);
                int first = offset * MemberCols;
                head.text = $"Members ({list.Count})"
                    + (list.Count > cells.Count ? $" <color=grey>{first + 1}-{Mathf.Min(first + cells.Count, list.Count)}</color>" : "");

                for (int i = 0; i < cells.Count; i++)
                {
                    var (icon, text, remove) = cells[i];
                    int at = first + i;
                    bool has = at < list.Count;
                    remove.gameObject.SetActive(has);
                    SetIcon(icon, has ? list[at].Icon : null);
                    text.text = has ? list[at].Name : "";
                    remove.onClick.RemoveAllListeners();
                    if (has) { var item = list[at].Entry.Substring(2); remove.onClick.AddListener(() => Edit(item, add: false)); }
                }
                if (list.Count == 0) cells[0].text.text = "<color=grey>No members yet. Add items below.</color>";
                // Reset is only offered while the family has stored changes.
                if (reset) reset.interactable = current.Stored > 0;

                var lines = new List<string>();
                // A failed edit's message replaces the change summary. Otherwise only preset
                // families list what was taken out and what was added.
                if (full != null) lines.Add("<color=#ff7060>" + full + "</color>");
                else if (preset) {
                    if (current.Removed.Count > 0) lines.Add("<color=#ffb75c>Taken out:</color> " + Names(current.Removed));
                    if (current.Added.Count > 0) lines.Add("<color=#ffb75c>Added:</color> " + Names(current.Added));
                    lines.Add(current.Stored == 0 ? "As the game made it. A game or mod update adds its new items here." : "A game or mod update still adds its new items.");
                }
                changes.text = string.Join("  ", lines);

                // The search results: items, not already in the family.
                var inFamily = new HashSet<string>(list.Select(r => r.Entry));
                // Empty search text gives no results. Otherwise the items are ranked, members
                // already in the family are dropped, and the first three are kept.
                var pick = _pageSearch.Length == 0 ? new List<Row>()
                    : Ranked(_items ?? new List<Row>(), _pageSearch).Where(r => !inFamily.Contains(r.Entry)).Take(results.Count).ToList();
                for (int i = 0; i < results.Count; i++)
                {
                    var (row, icon, text) = results[i];
                    bool has = i < pick.Count;
                    row.gameObject.SetActive(has);
                    if (!has) continue;
                    var item = pick[i];
                    SetIcon(icon, item.Icon);
                    text.text = "+ " + item.Name + (item.Detail != null ? " <color=grey>(" + item.Detail + ")</color>" : "");
                    row.onClick.RemoveAllListeners();
                    row.onClick.AddListener(() => Edit(item.Entry.Substring(2), add: true));
                }
            };

            void Edit(string item, bool add)
            {
                // A false result from either store sets the Full message, whose text depends on
                // whether the family is preset or the player's own. A successful edit clears it.
                bool did = personal ? PersonalFamilies.Edit(id, item, add) : _list.EditFamily(id, item, add);
                full = did ? null : preset
                    ? string.Format("Full: a family keeps at most {0} changes to the game's list. Reset it, or take a change back.", FilterList.MaxMembers)
                    : string.Format("Full: a family holds at most {0} items.", FilterList.MaxMembers);
                redraw();
            }
            search.onValueChanged.AddListener(s => { _pageSearch = s; redraw(); });
            memberBar.onValueChanged.AddListener(v => { offset = Mathf.RoundToInt(v); redraw(); });
            // offset counts lines, so MemberCols per notch moves two lines, or four members.
            members.GetComponent<WheelArea>().OnWheel = step => { offset += MemberCols * step; redraw(); };
            _w.OnRefresh(redraw);
        }

        private static string Names(IEnumerable<string> prefabs)
        {
            var names = Sorted(prefabs).Select(r => r.Name).ToList();
            // Example: with 9 names this lists the first six by shown name and ends with "and 3
            // more".
            return string.Join(", ", names.Take(6)) + (names.Count > 6 ? $" and {names.Count - 6} more" : "");
        }

        // ---- Building the picker's contents ------------------------------------

        // The game's whole item database, with each item's icon and translated name - the source
        // of the picker's Items tab and of the creatures' icons. Built once.
        private static void Catalogue()
        {
            // Only a missing or empty catalogue is built, so an item database that yielded nothing
            // gets another try on the next build.
            if (_items != null && _items.Count > 0) return;
            _items = new List<Row>();
            foreach (var item in ObjectDB.instance.m_items)
            {
                // The Unity null check skips destroyed entries. Prefabs without an ItemDrop or
                // without icons are left out.
                if (!item || !item.TryGetComponent<ItemDrop>(out var drop)) continue;
                var data = drop.m_itemData.m_shared;
                if (data.m_icons == null || data.m_icons.Length == 0) continue;
                string name = Localization.instance.Localize(data.m_name);
                // Items without a translated name are left out.
                if (name.Length == 0 || name.StartsWith("[")) continue;
                _items.Add(new Row { Entry = "i:" + item.name, Name = name, Icon = data.m_icons[0] });
            }
            // Sorting by name and then by entry keeps items that share a name in a fixed order.
            _items = _items.OrderBy(r => r.Name).ThenBy(r => r.Entry).ToList();
            // Items that share a name show their prefab name beside it.
            foreach (var g in _items.GroupBy(r => r.Name).Where(g => g.Count() > 1))
                foreach (var r in g) r.Detail = r.Entry.Substring(2);
            // Looked up by prefab afterwards.
            _byPrefab = new Dictionary<string, Row>(StringComparer.Ordinal);
            // Keys drop the i: prefix, matching the prefab names that ItemRow is given.
            foreach (var r in _items) _byPrefab[r.Entry.Substring(2)] = r;

            // Creature rows come from the keys of ItemFilter.Kinds. A row gets an icon only when
            // an item prefab has the same name as the creature key. Empty or bracketed names are
            // dropped, as they are for items.
            _creatures = ItemFilter.Kinds().Keys
                .Select(t => new Row { Entry = "c:" + t,
                                       Name = ItemFilter.CreatureName(t),
                                       Icon = _byPrefab.TryGetValue(t, out var i) ? i.Icon : null,
                                       Detail = "creature, every age" })
                .Where(r => r.Name.Length > 0 && !r.Name.StartsWith("["))
                .OrderBy(r => r.Name).ToList();
        }

        // An item's row from the catalogue, or one named by its prefab if the catalogue lacks it.
        private static Row ItemRow(string prefab)
            => _byPrefab != null && _byPrefab.TryGetValue(prefab, out var r)
                ? r : new Row { Entry = "i:" + prefab, Name = prefab };

        // Several prefabs as rows, sorted by their shown names.
        private static IEnumerable<Row> Sorted(IEnumerable<string> prefabs)
            => prefabs.Select(ItemRow).OrderBy(r => r.Name);

        // Matches by the shown name or by the prefab name.
        private static IEnumerable<Row> Match(IEnumerable<Row> rows, string search)
            => search.Length == 0 ? rows
                : rows.Where(r => r.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase) >= 0
                    || r.Entry.IndexOf(search, 2, StringComparison.OrdinalIgnoreCase) >= 0);

        // Matches whose name starts with the search first, then those where a word in the name
        // starts with it, then the rest.
        private static IEnumerable<Row> Ranked(IEnumerable<Row> rows, string search)
            => Match(rows, search).OrderBy(r => {
                // Example for the search wood: "Wood" ranks 0, "Fine wood" ranks 1 because a space
                // precedes the match, and "Driftwood" ranks 2. A row matched only by its prefab
                // has at = -1 and also ranks 2, since Match searches the entry after its
                // two-character prefix. OrderBy is stable, so rows within one rank keep their
                // order.
                int at = r.Name.IndexOf(search, StringComparison.OrdinalIgnoreCase);
                return at == 0 ? 0 : at > 0 && r.Name[at - 1] == ' ' ? 1 : 2;
            });

        // ---- Drawing ------------------------------------------------------------

        private static Image Icon(Transform parent, float x, float y, float w, float h)
        {
            var go = new GameObject("icon", typeof(RectTransform), typeof(Image));
            go.transform.SetParent(parent, false);
            SettingsWindow.Place(go, x, y, w, h);
            var image = go.GetComponent<Image>();
            image.preserveAspect = true;
            // Without raycasts, clicks go to the row button behind the icon rather than stopping
            // at the image.
            image.raycastTarget = false;
            image.enabled = false;   // shown only once it has a sprite
            return image;
        }

        /// <summary>
        /// A null sprite hides the image rather than letting Unity draw it as a plain coloured box.
        /// </summary>
        private static void SetIcon(Image image, Sprite sprite) { image.sprite = sprite; image.enabled = sprite != null; }

        private static Slider ScrollBar(Transform parent, float x, float y, float w, float h)
        {
            var bar = SettingsWindow.Slider(parent, x, y, w, h, 0, 1);
            // TopToBottom puts value 0 at the top, matching offset 0 as the first row. The fill is
            // hidden and the track is stretched over the whole bar, so only the thin handle shows.
            bar.direction = Slider.Direction.TopToBottom;
            bar.handleRect.sizeDelta = new Vector2(4, 24);
            bar.fillRect.gameObject.SetActive(false);
            var track = bar.transform.Find("Background") as RectTransform;
            if (track) { track.anchorMin = Vector2.zero; track.anchorMax = Vector2.one;
                         track.GetComponent<Image>().color = new Color(0, 0, 0, 0.4f); }
            return bar;
        }
    }

    // Tells the part under the mouse of each wheel notch: +1 down the list, -1 up it.
    internal class WheelArea : MonoBehaviour, IScrollHandler
    {
        public Action<int> OnWheel;

        public void OnScroll(PointerEventData eventData)
        {
            // Example: a scrollDelta.y of -2 calls OnWheel twice with +1, and a delta of 1 calls
            // it once with -1.
            int notches = Mathf.RoundToInt(eventData.scrollDelta.y);
            for (int i = 0; i < Math.Abs(notches); i++) OnWheel?.Invoke(-Math.Sign(notches));
        }
    }
}

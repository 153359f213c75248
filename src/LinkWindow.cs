/*
 * Draws the settings window for one link with two tabs, link settings and filter, and rebuilds the
 * whole content whenever the tab changes. Each tab creates its controls once, and each control
 * writes its choice through Link.SetSetting with a key. Callbacks registered with OnRefresh read
 * the link's current state back into labels, buttons and the slider, so what is shown follows the
 * stored setting. The chosen tab is a static, so the next window opens on the same tab.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace ConveyorBelts
{
    public class LinkWindow : SettingsWindow
    {
        private const float Width = 760f;
        private const float Height = 720f;
        /// <summary>
        ///  The tab shown, kept for the next window that opens.
        /// </summary>
        public static int Tab;
        /// <summary>
        ///  The link's three modes, with their buttons' titles and hints.
        /// </summary>
        private static readonly (Link.LinkMode Mode, string Title, string Text)[] Modes = new[]
        {
            (
                Link.LinkMode.In,
                "In",
                "Fills the chests from the belt. Never takes items out of the chests. Needs a belt that runs"
                    + " into the link.")
                ,
            (
                Link.LinkMode.Out,
                "Out",
                "Empties the chests onto the belt. Does nothing until a belt runs out of the link. Items on the"
                    + " belt ride past the chests.")
                ,
            (
                Link.LinkMode.Both,
                "Both",
                "Fills the chests from the belt and empties them onto the belt, so a chest works as a buffer. Each"
                    + " job waits for its belt.")
        };
        private const string MachineNote = "Machines on the link get fed in every mode.";
        /// <summary>
        ///  What the link's filter limits.
        /// </summary>
        private static readonly (Link.LinkMode Mode, string Title, string Text)[] Ways = new[]
        {
            (
                Link.LinkMode.In,
                "In",
                "The list limits what the link puts into its chests and machines. What it refuses rides on, or a"
                    + " trash box deletes it.")
                ,
            (
                Link.LinkMode.Out,
                "Out",
                "The list limits what the link takes out of its chests. What it refuses stays in the chest.")
                ,
            (
                Link.LinkMode.Both,
                "Both",
                "The list limits both. What it refuses rides on, or a trash box deletes it, or stays in the chest.")
        };

        public static void Open(Link link)
        {
            // Closes any open filter page before opening this window for the link's network view.
            FilterPart.ClosePage();
            Open<LinkWindow>(link.GetComponent<ZNetView>());
        }

        protected override string Title => "Link settings";
        protected override Vector2 Size => new Vector2(Width, Height);

        private Link Link => Piece ? Piece.GetComponent<Link>() : null;

        protected override void BuildContent(Transform root)
        {
            Button settings = Button(root, "Settings", 30f, 56f, 220f, 34f);
            Button filter = Button(root, "Filter", 260f, 56f, 220f, 34f);
            settings.onClick.AddListener(() => ShowTab(0));
            filter.onClick.AddListener(() => ShowTab(1));
            // Marks the active tab, and the filter title shows the entry count, as in "Filter
            // (3)".
            OnRefresh(() =>
            {
                Mark(settings, "Settings", Tab == 0);
                Mark(filter, $"Filter ({Link.Filter.Entries.Count})", Tab == 1);
            });
            if (Tab == 1)
            {
                BuildFilter(root, 30f, 104f);
                // The filter tab builds only the filter controls.
                return;
            }
            BuildSettings(root, 30f, 104f, Width - 60f);
        }

        private void ShowTab(int tab)
        {
            // Clicking the tab already shown does nothing; otherwise the stored tab changes and
            // Rebuild builds the content again.
            if (Tab == tab)
            {
                return;
            }
            Tab = tab;
            Rebuild();
        }

        private void BuildSettings(Transform root, float x, float y, float width)
        {
            Color orange = Jotunn.Managers.GUIManager.Instance.ValheimOrange;
            Label(root, "Mode", 16, x, y, 200f, 26f, orange);
            y += 28f;
            Button[] modeButtons = new Button[Modes.Length];
            for (int i = 0; i < Modes.Length; i++)
            {
                // Copied into a local inside the loop so each listener keeps its own mode;
                // capturing i would read its final value, 3, in every click.
                Link.LinkMode mode = Modes[i].Mode;
                modeButtons[i] = Button(root, Modes[i].Title, x + i * 150, y, 140f, 34f);
                modeButtons[i].onClick.AddListener(() => Link.SetSetting(Link.ModeKey, (int)mode));
            }
            y += 40f;
            Text hint = Label(root, "", 14, x, y, width, 44f, Color.white);
            OnRefresh(() =>
            {
                for (int i = 0; i < Modes.Length; i++)
                {
                    Mark(modeButtons[i], Modes[i].Title, Modes[i].Mode == Link.Mode);
                }
                // The current mode's text, followed by the note that machines are fed in every
                // mode.
                hint.text = $"{Modes.First(m => m.Mode == Link.Mode).Text} {MachineNote}";
            });
            y += 56f;
            Label(root, "Out: push size", 16, x, y, 300f, 26f, orange);
            Text pushValue = Label(root, "", 16, x + width - 260f, y, 260f, 26f, Color.white, TextAnchor.MiddleRight);
            y += 30f;
            // Pushes are set with a 1 to 50 slider, where the top stop means a full stack and is
            // stored as 0.
            Slider slider = Slider(root, x, y, width, 24f, 1, 50);
            slider.onValueChanged.AddListener(v =>
            {
                int size = (int)v;
                // The float is truncated; reaching 50 stores 0, so 12 shows "12 items" and 50
                // shows "Full stack".
                Link.SetSetting(Link.PushKey, size >= 50 ? 0 : size);
            });
            OnRefresh(() =>
            {
                int level = Link.PushSize;
                // Setting without notify keeps the refresh from firing onValueChanged and writing
                // the same value back.
                slider.SetValueWithoutNotify(level == 0 ? 50 : level);
                pushValue.text = level == 0 ? "Full stack" : level == 1 ? "1 item" : $"{level} items";
            });
            y += 34f;
            Label(root, "One push a second. A push never holds more than one full stack.", 13, x, y, width, 22f, Color.gray);
            y += 38f;
            Label(root, "In: fill limit, in each chest and machine", 16, x, y, 500f, 26f, orange);
            y += 30f;
            // An empty box shows "no limit"; each number entered is stored under FillKey.
            InputField field = NumberBox(root, x, y, 140f, 32f, "no limit", n => Link.SetSetting(Link.FillKey, n));
            Button perKind = Button(root, "Each kind", x + 160f, y, 150f, 32f);
            Button together = Button(root, "All together", x + 320f, y, 150f, 32f);
            // 0 stores the limit per kind of item and 1 for all items together, and the two
            // buttons are marked to match.
            perKind.onClick.AddListener(() => Link.SetSetting(Link.FillAllKey, 0));
            together.onClick.AddListener(() => Link.SetSetting(Link.FillAllKey, 1));
            OnRefresh(() =>
            {
                Show(field, Link.FillLimit);
                Mark(perKind, "Each kind", !Link.FillAll);
                Mark(together, "All together", Link.FillAll);
            });
            y += 44f;
            Text status = Label(root, "", 13, x, y, width, 60f, Color.gray);
            OnRefresh(() =>
            {
                // Destroyed or null targets are dropped; each name is the localized piece name, or
                // the prefab name when there is no Piece.
                List<string> names = Link.Targets.Where(t => t).Select(t =>
                {
                    Piece piece = t.GetComponent<Piece>();
                    return piece ? Localization.instance.Localize(piece.m_name) : Utils.GetPrefabName(t.gameObject);
                }).ToList();
                status.text = $"Touches: {(names.Count == 0 ? "no chest or machine" : string.Join(", ", names))}"
                    + $"\nBelt in: {(Link.BeltIn ? "yes" : "no")}. Belt out: {(Link.BeltOut ? "yes" : "no")}.";
            });
        }

        private void BuildFilter(Transform root, float x, float y)
        {
            Label(root, "Filter limits:", 15, x, y, 120f, 32f, Jotunn.Managers.GUIManager.Instance.ValheimOrange);
            Button[] buttons = new Button[Ways.Length];
            for (int i = 0; i < Ways.Length; i++)
            {
                // Same per-iteration copy as the mode buttons, so each button sets its own way.
                Link.LinkMode way = Ways[i].Mode;
                buttons[i] = Button(root, Ways[i].Title, x + 124f + i * 92, y, 86f, 32f);
                buttons[i].onClick.AddListener(() => Link.SetSetting(Link.FilterWayKey, (int)way));
            }
            // With x at 30 the hint starts at 30 + 124 + 3 × 92 + 8 = 438 and gets 760 - 30 - 438
            // = 292 wide.
            float hintX = x + 124f + Ways.Length * 92f + 8f;
            Text hint = Label(root, "", 12, hintX, y - 4f, Width - 30f - hintX, 44f, Color.gray);
            OnRefresh(() =>
            {
                for (int i = 0; i < Ways.Length; i++)
                {
                    Mark(buttons[i], Ways[i].Title, Ways[i].Mode == Link.FilterWay);
                }
                hint.text = Ways.First(w => w.Mode == Link.FilterWay).Text;
            });
            // Builds the filter list editor below the way buttons, with Lines passed in to
            // describe what a given list of entries does.
            new FilterPart(Link.Filter, "link", false, Lines)
                .Build(this, root, x, y + 44f, 300f, x + 330f, 370f);
        }

        /// <summary>
        ///  What the link's chests put in and take out, both ways the filter can limit them.
        /// </summary>
        private string Lines(List<string> list)
        {
            FilterList filter = Link.Filter;
            // Each entry is shown through the filter's EntryName, joined with commas.
            string names = string.Join(", ", list.Select(filter.EntryName));
            string Dir(bool putIn)
            {
                if (list.Count == 0)
                {
                    return "anything";
                }
                // A direction is limited unless the way is the opposite one. With way Out and
                // entries A and B, In gives "anything" and Out gives "only A, B", or "anything but
                // A, B" when the filter is swapped.
                return Link.FilterWay != (putIn ? Link.LinkMode.Out : Link.LinkMode.In)
                    ? filter.Swapped ? $"anything but {names}" : $"only {names}"
                    : "anything";
            }
            // The color tags are Unity rich text, tinting the two direction labels.
            return $"<color=#ffb75c>In:</color> puts {Dir(true)} into its chests and machines."
                + $"\n<color=#ffb75c>Out:</color> takes {Dir(false)} out of its chests.";
        }
    }
}

// The start's console: what a player does with mouse and keys, typed, one line a command.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static partial class Program
{
    /// <summary>
    /// Splits one console line into words and dispatches on the first word. Arguments are read by
    /// index, so a missing word throws IndexOutOfRangeException and a bad number throws
    /// FormatException; Main prints either as an error. Words matched by no case here are looked up
    /// among Jotunn's registered console commands.
    /// </summary>
    private static void Run(string line)
    {
        // A null separator array splits on any whitespace, and empty entries are dropped, so "
        // build   x" gives two words. A blank line gives none and is ignored.
        string[] w = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
        if (w.Length == 0) return;
        GameObject target;
        switch (w[0])
        {
            case "pieces":
                foreach (CustomPiece custom in PieceManager.Instance.Pieces)
                {
                    // Lists each resource as item name and amount, e.g. "Wood:4, Stone:2". A piece
                    // with no resources joins to the empty string and prints as free.
                    string cost = string.Join(", ", custom.Piece.m_resources.Select(r => r.m_resItem.name + ":" + r.m_amount));
                    Say(custom.PiecePrefab.name + " \"" + Localization.instance.Localize(custom.Piece.m_name) + "\" " + (cost == "" ? "free" : cost));
                }
                break;
            case "build":
                // build NAME x y z [yaw]: the point is words 2 to 4. Yaw is word 5 only when six
                // or more words were typed; otherwise it is 0.
                Build(w[1], Point(w, 2), w.Length > 5 ? Number(w[5]) : 0f);
                break;
            case "remove":
                // The point is aimed at, and whatever the player's hover query returns is used,
                // which need not be the object named by #id.
                if (!Hovered(w, 1, out target, out _)) break;
                Piece piece = target.GetComponentInParent<Piece>();
                // A hovered child collider leads up to its Piece. Pieces flagged as not removable
                // are refused before anything is changed.
                if (!piece || !piece.m_canBeRemoved)
                {
                    Say("cannot remove " + target.name);
                    break;
                }
                // The name and id are taken now, before the piece is removed.
                string removed = Utils.GetPrefabName(piece.gameObject) + " #" + Id(piece.gameObject);
                WearNTear wear = piece.GetComponent<WearNTear>();
                // With WearNTear, its Remove result decides the message. Without it, the object
                // goes through ZNetScene and Destroyed reports success.
                if (wear ? wear.Remove() : Destroyed(piece.gameObject)) Say("removed " + removed);
                else Say("cannot remove " + removed);
                break;
            case "spawn":
                // spawn NAME [count] x y z: a count is read only when six or more words are typed.
                // With five words the point starts at word 2 and one object is made. For example,
                // "spawn Wood 30 1 0 2" makes 30 at (1, 0, 2).
                Spawn(w[1], w.Length > 5 ? int.Parse(w[2], CultureInfo.InvariantCulture) : 1, Point(w, w.Length > 5 ? 3 : 2));
                break;
            case "goto":
                // Sets the transform directly, with no physics step. FollowPlayer then puts the
                // camera back at the eye, so later aiming starts from the new place.
                s_player.transform.position = Point(w, 1);
                FollowPlayer();
                Say("at " + Text(s_player.transform.position));
                break;
            case "wait":
                Wait(Number(w[1]));
                break;
            case "look":
                if (Hovered(w, 1, out target, out _))
                {
                    Hoverable hover = target.GetComponentInParent<Hoverable>();
                    Say(hover != null ? Localization.instance.Localize(hover.GetHoverText()) : target.name + " (no hover text)");
                }
                break;
            case "use":
                // use TARGET [alt] [hold]: the flags may follow the target in any order, because
                // the words after it are searched for them.
                if (Hovered(w, 1, out target, out int next) && Usable(target, out Interactable use))
                {
                    bool alt = w.Skip(next).Contains("alt");
                    // Left shift is held only for the duration of the Interact call and released
                    // right after.
                    if (alt) Engine.HoldKey(KeyCode.LeftShift, true);
                    bool done = use.Interact(s_player, w.Skip(next).Contains("hold"), alt);
                    if (alt) Engine.HoldKey(KeyCode.LeftShift, false);
                    if (!done) Say("(nothing happened)");
                }
                break;
            case "give":
                // give NAME COUNT adds straight to the player's inventory. {0} in the message
                // becomes the name and count.
                Give(s_player.GetInventory(), w[1], int.Parse(w[2], CultureInfo.InvariantCulture), "gave you {0}");
                break;
            case "useitem":
                if (Hovered(w, 1, out target, out next) && Usable(target, out use))
                {
                    // Matches either the drop prefab's name or the shared name, and the first
                    // match in inventory order wins.
                    ItemDrop.ItemData item = s_player.GetInventory().GetAllItems()
                        .FirstOrDefault(i => (i.m_dropPrefab && i.m_dropPrefab.name == w[next]) || i.m_shared.m_name == w[next]);
                    if (item == null) Say("you have no " + w[next]);
                    else if (!use.UseItem(s_player, item)) Say("(nothing happened)");
                }
                break;
            case "put":
                if (Hovered(w, 1, out target, out next))
                {
                    Container box = target.GetComponentInParent<Container>();
                    // put TARGET NAME COUNT: the target takes one word for #id or three for a
                    // point, so NAME sits at next.
                    if (!box) Say(target.name + " is not a container");
                    else Give(box.GetInventory(), w[next], int.Parse(w[next + 1], CultureInfo.InvariantCulture), "put {0} into " + Localization.instance.Localize(box.m_name));
                }
                break;
            case "show":
                Show(w);
                break;
            case "find":
                // ZDOs store their prefab as the stable hash of its name, so the typed name is
                // hashed the same way for the comparison.
                int hash = w[1].GetStableHashCode();
                // Sorting by id makes repeated runs print in the same order.
                List<ZDO> found = AllZdos().Where(z => z.GetPrefab() == hash).OrderBy(z => z.m_uid.ID).ToList();
                if (found.Count == 0) Say("no " + w[1]);
                foreach (ZDO zdo in found) Say(w[1] + " #" + zdo.m_uid.ID + " at " + Text(zdo.GetPosition()) + " yaw " + Yaw(zdo.GetRotation()));
                break;
            case "screen":
                // screen [NAME] [turned]: turned is only read as the third word, so it needs a
                // name before it.
                Screen(w.Length > 1 ? w[1] : null, w.Length > 2 && w[2] == "turned");
                break;
            case "ui":
                List<Component> shown = Window();
                if (shown.Count == 0) Say("no window open");
                // Numbering starts at 1, which is the numbering Element accepts for click, type,
                // slide and scroll.
                for (int i = 0; i < shown.Count; i++) Say((i + 1) + " " + Describe(shown[i]));
                break;
            case "click":
                Click(w[1], w.Length > 2 && w[2] == "shift");
                break;
            case "type":
                if (Element(w[1]) is InputField field)
                {
                    field.ActivateInputField();
                    // The text comes from the raw line after two words, so inner spacing that the
                    // split would collapse is kept.
                    field.text = Rest(line, 2);
                    field.DeactivateInputField();
                }
                else Say(w[1] + " is not a field");
                break;
            case "slide":
                if (Element(w[1]) is Slider slider) slider.value = Number(w[2]);
                else Say(w[1] + " is not a slider");
                break;
            case "scroll":
                Component over = Element(w[1]);
                // Scroll events go to the nearest IScrollHandler among the element and its
                // parents. When there is none, the message prints but the count is still parsed,
                // and the loop below runs zero times.
                IScrollHandler wheel = over ? over.GetComponentInParent<IScrollHandler>() : null;
                if (wheel == null) Say("nothing scrolls at " + w[1]);
                int steps = int.Parse(w[2], CultureInfo.InvariantCulture);
                // Sends one event per step with a delta of +1 or -1, taken from the sign of the
                // count. For example, -3 sends three events of (0, -1), and 0 sends none.
                for (int i = 0; wheel != null && i < Math.Abs(steps); i++)
                {
                    wheel.OnScroll(new PointerEventData(EventSystem.current) { scrollDelta = new Vector2(0f, Math.Sign(steps)) });
                }
                break;
            case "key":
                // Key names are Unity KeyCode names, matched ignoring case, so "escape" and
                // "Escape" are the same key.
                if (Enum.TryParse(w[1], true, out KeyCode key)) Engine.PressKey(key);
                else Say("no key named " + w[1]);
                break;
            case "config":
                // A section with a space in it is typed in quotes: config "Power costs" BeltCost 2
                int k = 1;
                string section = w[1];
                while (section.StartsWith("\"") && (section.Length == 1 || !section.EndsWith("\""))) section += " " + w[++k];
                section = section.Trim('"');
                ConfigEntryBase entry = s_plugin.Config[section, w[k + 1]];
                // With a value, the rest of the line (spaces kept) is parsed by the entry's own
                // type. Without one, the entry is only printed.
                if (w.Length > k + 2) entry.SetSerializedValue(Rest(line, k + 2));
                Say("[" + section + "] " + w[k + 1] + " = " + entry.GetSerializedValue());
                break;
            case "save":
                // An empty world file means the program started without --world, and saving is
                // refused.
                if (ZNet.m_worldFile == "")
                {
                    Say("no world file: start with --world FILE");
                    break;
                }
                ZNet.instance.Save(true);
                Say("saved " + ZNet.m_worldFile);
                break;
            default:
                ConsoleCommand command = CommandManager.Instance.GetCommand(w[0]);
                // The remaining words become the command's arguments, already split on whitespace.
                if (command != null) command.Run(w.Skip(1).ToArray());
                else Say("unknown command: " + w[0]);
                break;
        }
    }

    private static void Say(string text) => System.Console.WriteLine(text);

    /// <summary>
    /// Invariant culture, so the decimal separator is always '.', whatever the machine's locale.
    /// </summary>
    private static float Number(string word) => float.Parse(word, CultureInfo.InvariantCulture);

    /// <summary>
    /// Reads three consecutive words as x, y, z. For example, at 2 in "build wall 1 0 2" gives (1,
    /// 0, 2).
    /// </summary>
    private static Vector3 Point(string[] w, int at) => new Vector3(Number(w[at]), Number(w[at + 1]), Number(w[at + 2]));

    // The line after its first n words, as typed.
    private static string Rest(string line, int n)
    {
        string rest = line.TrimStart();
        for (int i = 0; i < n; i++)
        {
            int gap = rest.IndexOfAny(new[] { ' ', '\t' });
            rest = gap < 0 ? "" : rest.Substring(gap).TrimStart();
        }
        return rest.TrimEnd();
    }

    private static string Text(Vector3 v) => "(" + Round(v.x) + ", " + Round(v.y) + ", " + Round(v.z) + ")";

    /// <summary>
    /// Rounds to two places. A value like -0.001 rounds to -0, which the test turns into 0, so it
    /// prints "0" rather than "-0".
    /// </summary>
    private static string Round(float v)
    {
        double r = Math.Round(v, 2);
        return (r == 0 ? 0 : r).ToString(CultureInfo.InvariantCulture);
    }

    private static string Yaw(Transform t) => Yaw(t.rotation);

    /// <summary>
    /// Euler y is in [0, 360). Rounding 359.96 to one place gives 360, which the modulo folds back
    /// to 0.
    /// </summary>
    private static string Yaw(Quaternion q)
    {
        double yaw = Math.Round(q.eulerAngles.y, 1) % 360.0;
        return (yaw < 0 ? yaw + 360.0 : yaw).ToString(CultureInfo.InvariantCulture);
    }

    // The number the console names an object by: its ZDO's id.
    private static uint Id(GameObject go)
    {
        ZNetView view = go.GetComponentInParent<ZNetView>();
        ZDO zdo = view ? view.GetZDO() : null;
        return zdo != null ? zdo.m_uid.ID : 0u;
    }

    // Every object of the world, built or not yet built (a loaded world's objects are built in the frames that follow).
    private static List<ZDO> AllZdos()
    {
        // Collects the ZDOs around the zone holding the player's position into a new list on every
        // call.
        List<ZDO> all = new List<ZDO>();
        ZDOMan.instance.FindSectorObjects(ZoneSystem.GetZone(s_player.transform.position), new SimulationDistance(100, 100, false), all, null);
        return all;
    }

    // A target, #<id> or x y z, as a point to aim at and the object there, if any; next is the word after the target.
    private static bool Target(string[] w, int at, out Vector3 point, out GameObject go, out int next)
    {
        go = null;
        if (!w[at].StartsWith("#"))
        {
            point = Point(w, at);
            next = at + 3;
            return true;
        }
        next = at + 1;
        uint id = uint.Parse(w[at].Substring(1), CultureInfo.InvariantCulture);
        ZDO zdo = AllZdos().FirstOrDefault(z => z.m_uid.ID == id);
        point = zdo != null ? zdo.GetPosition() : Vector3.zero;
        ZNetView view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
        if (zdo == null || !view)
        {
            // A ZDO whose instance is not created yet gets its own message, since a loaded world's
            // objects are built over later frames.
            Say(zdo == null ? "no object #" + id : "#" + id + " is not built yet (wait a frame)");
            return false;
        }
        go = view.gameObject;
        Collider solid = go.GetComponentsInChildren<Collider>().FirstOrDefault(c => c.enabled && !c.isTrigger);
        if (solid) point = solid.bounds.center;
        return true;
    }

    // What the player hovers when aiming at the target from where they stand, as the game finds it.
    private static bool Hovered(string[] w, int at, out GameObject hovered, out int next)
    {
        hovered = null;
        if (!Target(w, at, out Vector3 point, out _, out next)) return false;
        // Aim turns the player and camera toward the point. The game's hover query then decides
        // what is there.
        Aim(point);
        hovered = s_player.GetHoverObject();
        if (!hovered) Say("nothing in reach there");
        // Unity's implicit bool conversion treats a destroyed object as nothing.
        return hovered;
    }

    private static bool Usable(GameObject go, out Interactable use)
    {
        use = go.GetComponentInParent<Interactable>();
        if (use == null) Say(go.name + " cannot be used");
        return use != null;
    }

    /// <summary>
    /// Always returns true, so the remove message depends only on reaching this call.
    /// </summary>
    private static bool Destroyed(GameObject go)
    {
        ZNetScene.instance.Destroy(go);
        return true;
    }

    private static GameObject Prefab(string name)
    {
        // Network prefabs are tried first, then ObjectDB item prefabs, so a name found in both
        // resolves to the ZNetScene one.
        GameObject prefab = ZNetScene.instance.GetPrefab(name);
        if (!prefab) prefab = ObjectDB.instance.GetItemPrefab(name);
        if (!prefab) Say("no prefab named " + name);
        return prefab;
    }

    private static void Give(Inventory inventory, string name, int amount, string done)
    {
        GameObject prefab = Prefab(name);
        if (!prefab) return;
        if (!prefab.TryGetComponent(out ItemDrop drop))
        {
            Say(name + " is not an item");
            return;
        }
        // Clones the prefab's item data so the prefab itself is not changed. The whole amount goes
        // in as one stack, and CanAddItem decides whether it fits.
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        if (!inventory.CanAddItem(item)) Say("no room for " + name + " x" + amount);
        else if (inventory.AddItem(item)) Say(string.Format(done, name + " x" + amount));
    }

    // Drops items (in stacks of the item's size) or makes creatures at the point.
    private static void Spawn(string name, int amount, Vector3 point)
    {
        GameObject prefab = Prefab(name);
        if (!prefab) return;
        GameObject first = null;
        if (prefab.TryGetComponent(out ItemDrop drop))
        {
            ItemDrop.ItemData item = drop.m_itemData.Clone();
            item.m_dropPrefab = prefab;
            // Drops stacks of at most the maximum size; a maximum of 0 or less counts as 1. For
            // example, 120 with a maximum of 50 drops 50, 50 and 20.
            int max = Math.Max(1, item.m_shared.m_maxStackSize);
            for (int left = amount; left > 0; left -= max)
            {
                GameObject made = ItemDrop.DropItem(item, Math.Min(left, max), point, Quaternion.identity).gameObject;
                if (!first) first = made;
            }
        }
        else
        {
            for (int i = 0; i < amount; i++)
            {
                // Non-items are instantiated once per count, all at the same point.
                GameObject made = Object.Instantiate(prefab, point, Quaternion.identity);
                if (!first) first = made;
            }
        }
        // Only the first object's id is reported.
        Say("spawned " + name + " x" + amount + " #" + Id(first));
    }

    /// <summary>
    /// show #id still works when the ZDO has no instance yet, and then reads position and rotation
    /// from the ZDO. show at a point uses the hovered object's ZNetView root, or the hovered object
    /// itself when it has no ZNetView.
    /// </summary>
    private static void Show(string[] w)
    {
        GameObject go;
        ZDO zdo;
        if (w[1].StartsWith("#"))
        {
            uint id = uint.Parse(w[1].Substring(1), CultureInfo.InvariantCulture);
            zdo = AllZdos().FirstOrDefault(z => z.m_uid.ID == id);
            ZNetView view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
            go = view ? view.gameObject : null;
            if (zdo == null)
            {
                Say("no object #" + id);
                return;
            }
        }
        else
        {
            if (!Hovered(w, 1, out GameObject hovered, out _)) return;
            ZNetView view = hovered.GetComponentInParent<ZNetView>();
            go = view ? view.gameObject : hovered;
            zdo = view ? view.GetZDO() : null;
        }
        GameObject prefab = zdo != null ? ZNetScene.instance.GetPrefab(zdo.GetPrefab()) : null;
        // Without an instance, the name comes from the prefab found by the ZDO's prefab hash, or
        // "?" if none is found.
        string name = go ? Utils.GetPrefabName(go) : prefab ? prefab.name : "?";
        Vector3 at = go ? go.transform.position : zdo.GetPosition();
        Quaternion turn = go ? go.transform.rotation : zdo.GetRotation();
        Say(name + (zdo != null ? " #" + zdo.m_uid.ID : "") + " at " + Text(at) + " rotation " + Text(turn.eulerAngles) + (go ? "" : " (not built yet)"));
        if (zdo != null)
        {
            foreach (KeyValuePair<int, object> pair in zdo.GetValues())
            {
                // ZDO keys are hashes. Those that GetHashName knows print as names; the rest print
                // as #hash.
                string key = StringExtensionMethods.GetHashName(pair.Key) ?? "#" + pair.Key;
                // Byte arrays print only their length, vectors with two decimals, and other values
                // in invariant culture.
                string value = pair.Value is byte[] bytes ? bytes.Length + " bytes" : pair.Value is Vector3 v ? Text(v) : Convert.ToString(pair.Value, CultureInfo.InvariantCulture);
                Say("  " + key + " = " + value);
            }
        }
        if (!go) return;
        Container box = go.GetComponent<Container>();
        // A Container's inventory is used first, then a Humanoid's, such as the player's.
        Inventory inventory = box ? box.GetInventory() : go.TryGetComponent(out Humanoid who) ? who.GetInventory() : null;
        if (inventory != null)
        {
            Say("  inventory: " + (inventory.GetAllItems().Count == 0 ? "empty" : string.Join(", ", inventory.GetAllItems().Select(i => (i.m_dropPrefab ? i.m_dropPrefab.name : i.m_shared.m_name) + " x" + i.m_stack))));
        }
        if (go.TryGetComponent(out Character body)) Say("  health: " + Round(body.GetHealth()) + " / " + Round(body.GetMaxHealth()));
        foreach (Animator animator in go.GetComponentsInChildren<Animator>().Where(a => a.CurrentState != "")) Say("  " + animator.name + " plays " + animator.CurrentState);
    }

    // What the last frame drew within the camera's view, grouped by name (turned: with each one's rotation), and the
    // lights that lit it.
    private static void Screen(string name, bool turned)
    {
        Camera camera = s_camera.GetComponent<Camera>();
        float tanV = Mathf.Tan(camera.fieldOfView * 0.5f * Mathf.Deg2Rad);
        float tanH = tanV * 16f / 9f;
        Quaternion back = Quaternion.Inverse(s_camera.rotation);
        bool InView(Vector3 at)
        {
            Vector3 p = back * (at - s_camera.position);
            return p.z > camera.nearClipPlane && p.z < camera.farClipPlane && Math.Abs(p.x) <= p.z * tanH + 1f && Math.Abs(p.y) <= p.z * tanV + 1f;
        }
        var groups = Graphics.LastFrame
            .Where(d => name == null || d.Name == name)
            .Where(d => InView(d.Position))
            .GroupBy(d => d.Name)
            .OrderBy(g => g.Key);
        bool any = false;
        foreach (var group in groups)
        {
            any = true;
            // Each group prints its count and at most 12 positions, followed by "..." when there
            // are more.
            Say(group.Key + " x" + group.Count() + ": " + string.Join(" ", group.Take(12).Select(d => Text(d.Position) + (turned ? " turned " + Text(d.Matrix.rotation.eulerAngles) : ""))) + (group.Count() > 12 ? " ..." : ""));
        }
        // Lights are found in the scene, not in the draw list, and are filtered the same way by
        // name and view.
        foreach (Light light in Object.FindObjectsOfType<Light>().Where(l => l.isActiveAndEnabled && (name == null || l.name == name) && InView(l.transform.position)))
        {
            any = true;
            Say("light " + light.name + ": " + Text(light.transform.position) + " intensity " + Round(light.intensity));
        }
        if (!any) Say("nothing drawn" + (name != null ? " named " + name : "") + " in view");
    }

    // The open window: every visible text, button, field and slider under Jotunn's front GUI root, in order.
    private static List<Component> Window()
    {
        List<Component> shown = new List<Component>();
        Collect(GUIManager.CustomGUIFront.transform, shown, false);
        return shown;
    }

    /// <summary>
    /// Walks depth first in child order and skips inactive subtrees. An enabled Button, InputField
    /// or Slider is listed. A non-empty Text is listed only outside such a control, so a button's
    /// label appears once, as the button. Once inside a control, inControl stays true for all
    /// descendants.
    /// </summary>
    private static void Collect(Transform t, List<Component> shown, bool inControl)
    {
        if (!t.gameObject.activeInHierarchy) return;
        // Checks Button first, then InputField, then Slider; the casts give the ?? chain one type.
        Selectable control = (Selectable)t.GetComponent<Button>() ?? (Selectable)t.GetComponent<InputField>() ?? t.GetComponent<Slider>();
        Text label = t.GetComponent<Text>();
        if (control && control.enabled) shown.Add(control);
        else if (label && label.enabled && !inControl && label.text != "") shown.Add(label);
        for (int i = 0; i < t.childCount; i++) Collect(t.GetChild(i), shown, inControl || control);
    }

    private static string Describe(Component c)
    {
        switch (c)
        {
            case Button b: return "button \"" + Label(b) + "\"" + (b.interactable ? "" : " (off)");
            case InputField f: return "field \"" + f.text + "\"";
            case Slider s: return "slider " + Round(s.value) + " (" + Round(s.minValue) + " to " + Round(s.maxValue) + ")";
            // Anything else is cast to Text, since Text is the only other type Collect adds.
            default: return "text \"" + ((Text)c).text + "\"";
        }
    }

    private static string Label(Button b)
    {
        // The label is the first non-empty Text under the button in hierarchy order, otherwise the
        // button's object name.
        Text text = b.GetComponentsInChildren<Text>().FirstOrDefault(t => t.text != "");
        return text ? text.text : b.name;
    }

    // Element n of the open window (counted from 1), or the button with that label.
    private static Component Element(string which)
    {
        List<Component> shown = Window();
        if (int.TryParse(which, out int n)) return n >= 1 && n <= shown.Count ? shown[n - 1] : null;
        return shown.OfType<Button>().FirstOrDefault(b => string.Equals(Label(b), which, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// A button that is not interactable is refused before onClick runs. Shift is held only around
    /// the invoke. An input field is only activated.
    /// </summary>
    private static void Click(string which, bool shift)
    {
        Component c = Element(which);
        if (c is Button button)
        {
            if (!button.interactable)
            {
                Say("\"" + Label(button) + "\" is off");
                return;
            }
            if (shift) Engine.HoldKey(KeyCode.LeftShift, true);
            button.onClick.Invoke();
            if (shift) Engine.HoldKey(KeyCode.LeftShift, false);
        }
        else if (c is InputField field) field.ActivateInputField();
        else Say("nothing to click at " + which);
    }
}

/*
 * Decides for a belt piece whether each item or creature goes straight or turns, by checking a
 * FilterList kept on the piece's ZNetView. Players change it by adding the held item, by opening
 * the settings window, or by swapping the meaning of the list. A static map from trophies to the
 * creatures that drop them, built once from the scene prefabs, links 'c:' entries to creatures and
 * gives them display names.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Logger = Jotunn.Logger;

namespace ConveyorBelts;

/// <summary>A list of item names set in the settings window; an entry can also be a named family
///   of items, prefixed 'f:', or a creature, prefixed 'c:' (its trophy kind is expanded with
///   ItemFilter.Kinds). An empty list sends everything straight.</summary>
public class ItemFilter : MonoBehaviour, Hoverable, Interactable
{
  /// <summary>
  /// Enforced here only when an item is added by hand.
  /// </summary>
  public const int MaxEntries = 8;

  // Shown in the hover text.
  public string Label;

  private ZNetView _nview;
  private static Dictionary<string, HashSet<string>> _kinds;

  void Awake()
  {
    _nview = GetComponent<ZNetView>();
    // List exists only after Awake, so every member reading it depends on Awake having run.
    List = new FilterList(_nview, "conveyorbelts_filter");
  }

  internal FilterList List { get; private set; }

  internal bool Valid => _nview && _nview.IsValid();
  internal bool Swapped => List.Swapped;
  // -1 for a belt that turns left, so the hover text can say which way the rest go.
  internal int Side => GetComponent<BeltMover>() is BeltMover m && m && m.Turn < 0 ? -1 : 1;
  internal List<string> Entries => List.Entries;
  internal void SetEntries(List<string> entries) => List.SetEntries(entries);
  internal void SetSwapped(bool swapped) => List.SetSwapped(swapped);

  public bool ItemGoesStraight(ItemDrop item)
  {
    GameObject prefab = item.m_itemData.m_dropPrefab;
    // The drop prefab name is preferred; otherwise the object's own prefab name is used.
    return KindGoesStraight(prefab ? prefab.name : Utils.GetPrefabName(item.gameObject));
  }

  internal bool KindGoesStraight(string prefab) =>
    !List.HasItemEntries || List.Lists(prefab) == Swapped;

  public bool CreatureGoesStraight(Character creature)
  {
    IReadOnlyList<string> rows = List.Creatures;
    if (rows.Count == 0) return true;
    string name = Utils.GetPrefabName(creature.gameObject);
    // A row matches when its trophy's creature set holds this prefab name; the swap rule is the
    // same as for items, and creature rows are judged apart from item rows.
    return rows.Any(r => Kinds().TryGetValue(r, out HashSet<string> kinds) && kinds.Contains(name)) == Swapped;
  }

  public bool UseItem(Humanoid user, ItemDrop.ItemData item)
  {
    // True marks the use as handled even when nothing changes; only an item without a drop prefab
    // returns false.
    if (!Valid || !PrivateArea.CheckAccess(transform.position, 0f, true)) return true;
    GameObject itemPrefab = item.m_dropPrefab;
    if (!itemPrefab) return false;
    // A trophy stands for the creatures that drop it.
    string entry = Kinds().ContainsKey(itemPrefab.name) ? "c:" + itemPrefab.name : "i:" + itemPrefab.name;
    List<string> list = Entries;
    string name = Localization.instance.Localize(item.m_shared.m_name);
    if (list.Contains(entry))
    {
      user.Message(MessageHud.MessageType.Center, name + " is on the list already", 0, null);
    }
    else if (list.Count >= MaxEntries)
    {
      user.Message(MessageHud.MessageType.Center,
        $"The list is full ({MaxEntries}). Remove an entry first.", 0, null);
    }
    else
    {
      list.Add(entry);
      // The grown list is written back through SetEntries rather than relying on the in-place Add.
      SetEntries(list);
      user.Message(MessageHud.MessageType.Center,
        (entry.StartsWith("c:") ? "Added the creature of " : "Added ") + name, 0, null);
    }
    return true;
  }

  public bool Interact(Humanoid user, bool hold, bool alt)
  {
    // A hold, or a press right after a settings window closed, is not handled, so it does not
    // reopen the window.
    if (hold || !Valid || SettingsWindow.JustClosed) return false;
    if (!PrivateArea.CheckAccess(transform.position, 0f, true)) return true;
    if (alt) SetSwapped(!Swapped);
    else FilterWindow.Open(this);
    return true;
  }

  public string GetHoverText()
  {
    if (!PrivateArea.CheckAccess(transform.position, 0f, false))
      return Localization.instance.Localize(Label + "\n$piece_noaccess");
    List<string> entries = Entries;
    string side = Side < 0 ? "left" : "right";
    // E.g. five entries show three names followed by "and 2 more", then which way they go.
    string filter = entries.Count == 0
      ? "Filter: empty, everything goes straight"
      : "Filter: " + string.Join(", ", entries.Take(3).Select(List.EntryName)) +
        (entries.Count > 3 ? $" and {entries.Count - 3} more" : "") +
        (Swapped ? " go straight, the rest turns " + side : " turn " + side);
    PowerNode power = GetComponent<PowerNode>();
    return Localization.instance.Localize(
      Label + "\n" + filter + (power ? "\n" + power.StatusLine() : "") +
      "\n[<color=yellow><b>$KEY_Use</b></color>] Settings" +
      "\n[<color=yellow><b>$KEY_HotbarUse</b></color>] Add the held item" +
      "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] Swap");
  }

  public string GetHoverName() => Label;

  public float GetHoverOffset() => 0f;

  internal static string EntryName(string entry)
  {
    // Expects a two-character prefix; anything not 'f:' or 'c:' is looked up as an item, and an
    // unknown item shows its raw id.
    string id = entry.Substring(2);
    if (entry.StartsWith("f:")) return ItemFamilies.Name(id);
    if (entry.StartsWith("c:")) return CreatureName(id);
    GameObject item = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab(id) : null;
    if (!item) return id;
    return Localization.instance.Localize(item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
  }

  // The name of the first grown creature that drops the trophy.
  internal static string CreatureName(string trophy)
  {
    // Young creatures, which carry Growup, are skipped so that an adult name is shown; "first"
    // follows the set's enumeration order, and the trophy name is the fallback.
    if (Kinds().TryGetValue(trophy, out HashSet<string> creatures) && ZNetScene.instance)
      foreach (string creature in creatures)
      {
        GameObject prefab = ZNetScene.instance.GetPrefab(creature);
        if (prefab && prefab.TryGetComponent(out Character character) && !prefab.GetComponent<Growup>())
          return Localization.instance.Localize(character.m_name);
      }
    return trophy;
  }

  // Trophy name to the creatures that drop it, their young ones included.
  internal static Dictionary<string, HashSet<string>> Kinds()
  {
    // Before ZNetScene exists an empty map is returned and nothing is cached, so a later call
    // builds it.
    if (_kinds is not null || !ZNetScene.instance) return _kinds ?? [];
    _kinds = [];
    Dictionary<string, List<string>> trophiesOf = [];
    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
    {
      // First pass: creatures with drop tables, recording each trophy's droppers and each
      // creature's trophies.
      if (!prefab || !prefab.GetComponent<Character>() || !prefab.TryGetComponent(out CharacterDrop drops)) continue;
      foreach (CharacterDrop.Drop drop in drops.m_drops)
      {
        if (!drop.m_prefab ||
            !drop.m_prefab.TryGetComponent(out ItemDrop itemDrop) ||
            itemDrop.m_itemData.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Trophy)
          continue;
        if (!_kinds.TryGetValue(drop.m_prefab.name, out HashSet<string> creatures))
          _kinds[drop.m_prefab.name] = creatures = [];
        creatures.Add(prefab.name);
        if (!trophiesOf.TryGetValue(prefab.name, out List<string> trophies))
          trophiesOf[prefab.name] = trophies = [];
        trophies.Add(drop.m_prefab.name);
      }
    }
    foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
    {
      if (!prefab || !prefab.TryGetComponent(out Growup growup)) continue;
      List<GameObject> grown = [growup.m_grownPrefab];
      if (growup.m_altGrownPrefabs is not null)
        foreach (Growup.GrownEntry alt in growup.m_altGrownPrefabs)
          grown.Add(alt.m_prefab);
      foreach (GameObject adult in grown)
        if (adult && trophiesOf.TryGetValue(adult.name, out List<string> trophies))
          foreach (string trophy in trophies)
            _kinds[trophy].Add(prefab.name);
    }
    return _kinds;
  }
}

using System;
using System.Collections.Generic;
using System.Linq;
using Jotunn;
using UnityEngine;

namespace ConveyorBelts;

// The list attached to a filter or sorter. Its entries and family copies live on
// the piece's zdo, so every client reads the same list. The number of entries
// and the number of stored members per copy are capped.
public class FilterList
{
    public const int MaxEntries = 8;
    public const int MaxMembers = 100;

    private readonly ZNetView _nview;
    private readonly string _key;
    private readonly string _listKey;
    private readonly string _swapKey;
    private readonly string _copiesKey;
    private const int CopiesVersion = 1;
    private State _state = new State();
    private uint _stateRevision = uint.MaxValue;

    public FilterList(ZNetView nview, string key)
    {
        _nview = nview;
        _key = key;
        _listKey = key + "_list";
        _swapKey = key + "_swap";
        _copiesKey = key + "_copies";
        if (!Valid) return;
        // RPCs are only registered when the view is valid at construction.
        _nview.Register<string>(nameof(RPC_SetList), RPC_SetList);
        _nview.Register<bool>(nameof(RPC_SetSwapped), RPC_SetSwapped);
        _nview.Register<string, string, bool>(nameof(RPC_EditFamily), RPC_EditFamily);
        _nview.Register<string>(nameof(RPC_ResetFamily), RPC_ResetFamily);
        _nview.Register<ZPackage>(nameof(RPC_PutFamily), RPC_PutFamily);
    }

    public bool Valid => _nview && _nview.GetZDO() != null && _nview.IsValid();
    public bool Swapped => Valid && _nview.GetZDO().GetBool(_swapKey, false);
    public List<string> Entries => new List<string>(Read().Entries);

    // The machine's copy of a family, or null if the family is not on the list.
    // A family without a stored copy gets a fresh, unedited one.
    public Copy CopyOf(string id)
    {
        var s = Read();
        if (!s.Entries.Contains("f:" + id)) return null;
        if (s.Copies.TryGetValue(id, out var copy)) return copy.Clone();
        // A family id with no known vanilla family yields null, just as one that is not listed.
        if (ItemFamilies.Get(id) == null) return null;
        return new Copy { Id = id };
    }

    // The items a family's copy holds: its own member set, or the vanilla
    // members with the copy's additions and removals applied.
    public HashSet<string> MembersOf(string id)
    {
        var copy = CopyOf(id);
        return copy == null ? new HashSet<string>() : Members(id, copy);
    }

    // True if the family's copy adds to or removes from the vanilla members.
    public bool Edited(string id)
    {
        var copy = CopyOf(id);
        return copy != null && !copy.Own && copy.Stored > 0;
    }

    public IReadOnlyList<string> Creatures => Read().Creatures;
    public bool HasItemEntries => Read().Entries.Any(e => !e.StartsWith("c:"));

    // True if the item is on the list directly or through a family.
    public bool Lists(string item)
    {
        var state = Read();
        return state.Items.Contains(item) || state.Families.Any(f => f.Contains(item));
    }

    public string EntryName(string entry)
    {
        return entry.StartsWith("f:") && Read().Copies.TryGetValue(entry.Substring(2), out var copy) && copy.Own
            ? copy.Name : ItemFilter.EntryName(entry);
    }

    public void SetEntries(List<string> entries) =>
        _nview.InvokeRPC(nameof(RPC_SetList), string.Join("|", entries.Take(MaxEntries)));

    public void SetSwapped(bool swapped) => _nview.InvokeRPC(nameof(RPC_SetSwapped), swapped);

    public bool EditFamily(string id, string item, bool add)
    {
        var copy = CopyOf(id);
        if (copy == null) return false;
        // The edit is tried on a clone first so that a change pushing the copy over MaxMembers is
        // refused before any RPC is sent. The owner checks the cap again.
        if (Edit(copy, id, item, add) && copy.Stored > MaxMembers) return false;
        _nview.InvokeRPC(nameof(RPC_EditFamily), id, item, add);
        return true;
    }

    // Drops the stored edits of a family's vanilla copy.
    public void ResetFamily(string id) => _nview.InvokeRPC(nameof(RPC_ResetFamily), id);

    // Hands the copy to the owner, which also puts the family's entry on the
    // list if it is missing. False if there is no room.
    public bool PutFamily(Copy copy)
    {
        var entries = Read().Entries;
        // An entry already on the list needs no free slot.
        if (copy.Stored > MaxMembers
            || (!entries.Contains("f:" + copy.Id) && entries.Length >= MaxEntries)) return false;
        var pkg = new ZPackage();
        Write(pkg, copy);
        _nview.InvokeRPC(nameof(RPC_PutFamily), pkg);
        return true;
    }

    private State Read()
    {
        if (!Valid) return new State();
        var zdo = _nview.GetZDO();
        // DataRevision changes whenever the zdo's data does, so the parsed state is reused until
        // then. The field starts at uint.MaxValue so that a new instance parses on its first read.
        if (zdo.DataRevision == _stateRevision) return _state;
        _stateRevision = zdo.DataRevision;
        var state = new State();
        var list = zdo.GetString(_listKey, "");
        var legacy = zdo.GetString(_key, "");
        // Bare prefixes such as "f:" and empty parts are dropped. With no list stored, the single
        // legacy value becomes one entry: "c:" if it names a creature kind, otherwise "i:".
        state.Entries = list.Length > 0 ? list.Split('|').Where(e => e.Length > 2).ToArray()
            : legacy.Length > 0 ? new[] { (ItemFilter.Kinds().ContainsKey(legacy) ? "c:" : "i:") + legacy } : new string[0];
        state.Copies = ReadCopies(zdo);
        foreach (var entry in state.Entries)
        {
            if (entry.StartsWith("i:")) state.Items.Add(entry.Substring(2));
            if (entry.StartsWith("c:")) state.Creatures.Add(entry.Substring(2));
            if (entry.StartsWith("f:"))
            {
                var id = entry.Substring(2);
                state.Copies.TryGetValue(id, out var copy);
                state.Families.Add(Members(id, copy));
            }
        }
        // The cached state is shared between calls, which is why Entries and CopyOf hand out
        // copies rather than the cached objects.
        _state = state;
        return state;
    }

    // The copy's own set if it has one, otherwise the vanilla members with the
    // copy's additions and removals applied.
    public static HashSet<string> Members(string id, Copy copy)
    {
        if (copy != null && copy.Own) return new HashSet<string>(copy.Members);
        var set = new HashSet<string>(ItemFamilies.Get(id)?.Members ?? Enumerable.Empty<string>());
        if (copy == null) return set;
        set.UnionWith(copy.Added);
        set.ExceptWith(copy.Removed);
        return set;
    }

    private Dictionary<string, Copy> ReadCopies(ZDO zdo)
    {
        var copies = new Dictionary<string, Copy>();
        var bytes = zdo.GetByteArray(_copiesKey);
        if (bytes == null || bytes.Length == 0) return copies;
        try
        {
            var pkg = new ZPackage(bytes);
            // Data with another version is ignored as if no copies were stored.
            if (pkg.ReadInt() != CopiesVersion) return copies;
            var count = pkg.ReadInt();
            for (var i = 0; i < count; i++)
            {
                var copy = ReadCopy(pkg);
                // A repeated id keeps the last copy read.
                copies[copy.Id] = copy;
            }
        }
        catch (Exception e)
        {
            Jotunn.Logger.LogWarning("Filter: could not read the family copies of " + _nview.name + ": " + e.Message);
        }
        return copies;
    }

    internal static Copy ReadCopy(ZPackage pkg)
    {
        var copy = new Copy { Id = pkg.ReadString() };
        if (pkg.ReadBool())
        {
            copy.Name = pkg.ReadString();
            ReadNames(pkg, copy.Members);
        }
        else
        {
            ReadNames(pkg, copy.Added);
            ReadNames(pkg, copy.Removed);
        }
        return copy;
    }

    private static void ReadNames(ZPackage pkg, HashSet<string> names)
    {
        var count = pkg.ReadInt();
        for (var i = 0; i < count; i++) names.Add(pkg.ReadString());
    }

    /// <summary>
    /// The field order has to match ReadCopy: id, own flag, then name and members, or added and
    /// removed.
    /// </summary>
    internal static void Write(ZPackage pkg, Copy copy)
    {
        pkg.Write(copy.Id);
        pkg.Write(copy.Own);
        if (copy.Own)
        {
            pkg.Write(copy.Name);
            WriteNames(pkg, copy.Members);
        }
        else
        {
            WriteNames(pkg, copy.Added);
            WriteNames(pkg, copy.Removed);
        }
    }

    private static void WriteNames(ZPackage pkg, HashSet<string> names)
    {
        pkg.Write(names.Count);
        foreach (var name in names) pkg.Write(name);
    }

    private void WriteCopies(Dictionary<string, Copy> copies, IEnumerable<string> entries)
    {
        // Only copies whose family is still on the list and that hold something are kept. A
        // vanilla copy with no edits is dropped, because it reads back the same as no copy.
        var kept = copies.Values.Where(c => entries.Contains("f:" + c.Id) && (c.Own || c.Stored > 0)).ToList();
        var pkg = new ZPackage();
        pkg.Write(CopiesVersion);
        pkg.Write(kept.Count);
        foreach (var copy in kept) Write(pkg, copy);
        // An empty array makes ReadCopies return no copies without reading a version.
        _nview.GetZDO().Set(_copiesKey, kept.Count > 0 ? pkg.GetArray() : new byte[0]);
    }

    // An own set is edited directly; a vanilla copy records additions and
    // removals against the vanilla members. True if anything changed.
    internal static bool Edit(Copy copy, string id, string item, bool add)
    {
        if (copy.Own) return add ? copy.Members.Add(item) : copy.Members.Remove(item);
        var inVanilla = ItemFamilies.Get(id)?.Members.Contains(item) ?? false;
        // For vanilla {A, B}: removing A records Removed {A}, and adding A again only undoes that
        // removal, leaving Stored at 0. An item that is already vanilla is never put in Added.
        return add
            ? copy.Removed.Remove(item) || (!inVanilla && copy.Added.Add(item))
            : copy.Added.Remove(item) || (inVanilla && copy.Removed.Add(item));
    }

    private void RPC_SetList(long sender, string list)
    {
        if (!_nview.IsOwner()) return;
        var zdo = _nview.GetZDO();
        var copies = ReadCopies(zdo);
        var parts = list.Split('|');
        // Any client can send this RPC, so the owner caps the list again.
        if (parts.Length > MaxEntries) list = string.Join("|", parts.Take(MaxEntries));
        zdo.Set(_listKey, list);
        zdo.Set(_key, ""); // the single slot the list replaced
        // With no stored copies there is nothing to prune against the new list.
        if (copies.Count > 0) WriteCopies(copies, list.Split('|'));
    }

    private void RPC_SetSwapped(long sender, bool swapped)
    {
        if (_nview.IsOwner()) _nview.GetZDO().Set(_swapKey, swapped);
    }

    private void RPC_EditFamily(long sender, string id, string item, bool add)
    {
        if (!_nview.IsOwner()) return;
        var entries = Read().Entries;
        if (!entries.Contains("f:" + id)) return;
        var copies = ReadCopies(_nview.GetZDO());
        if (!copies.TryGetValue(id, out var copy))
        {
            if (ItemFamilies.Get(id) == null) return;
            copies[id] = copy = new Copy { Id = id };
        }
        if (!Edit(copy, id, item, add) || copy.Stored > MaxMembers) return;
        WriteCopies(copies, entries);
    }

    // Removes a stored vanilla copy, so the family falls back to its vanilla
    // members.
    private void RPC_ResetFamily(long sender, string id)
    {
        if (!_nview.IsOwner()) return;
        var copies = ReadCopies(_nview.GetZDO());
        // Own copies are left alone; only vanilla edits are reset.
        if (copies.TryGetValue(id, out var copy) && !copy.Own && copies.Remove(id)) WriteCopies(copies, Read().Entries);
    }

    private void RPC_PutFamily(long sender, ZPackage pkg)
    {
        if (!_nview.IsOwner()) return;
        var copy = ReadCopy(pkg);
        if (copy.Stored > MaxMembers) return;
        var entries = Read().Entries.ToList();
        var entry = "f:" + copy.Id;
        if (!entries.Contains(entry))
        {
            if (entries.Count >= MaxEntries) return;
            // The new entry is part of the list given to WriteCopies, so the incoming copy is not
            // pruned away.
            entries.Add(entry);
            var zdo = _nview.GetZDO();
            zdo.Set(_listKey, string.Join("|", entries));
            zdo.Set(_key, "");
        }
        var copies = ReadCopies(_nview.GetZDO());
        // An existing copy of the same family is replaced as a whole.
        copies[copy.Id] = copy;
        WriteCopies(copies, entries);
    }

    // A machine's copy of a family: either its own named member set, or
    // additions and removals against the vanilla members.
    public class Copy
    {
        public string Id;
        public string Name;
        public readonly HashSet<string> Members = new HashSet<string>();
        public readonly HashSet<string> Added = new HashSet<string>();
        public readonly HashSet<string> Removed = new HashSet<string>();
        /// <summary>
        /// Any non-null name, even an empty one, makes the copy an own set.
        /// </summary>
        public bool Own => Name != null;
        /// <summary>
        /// MaxMembers is checked against this count: own members, or additions plus removals.
        /// </summary>
        public int Stored => Own ? Members.Count : Added.Count + Removed.Count;

        public Copy Clone()
        {
            var c = new Copy { Id = Id, Name = Name };
            c.Members.UnionWith(Members);
            c.Added.UnionWith(Added);
            c.Removed.UnionWith(Removed);
            return c;
        }
    }
    private class State
    {
        public string[] Entries = new string[0];
        public Dictionary<string, Copy> Copies = new Dictionary<string, Copy>();
        public HashSet<string> Items = new HashSet<string>();
        public List<string> Creatures = new List<string>();
        public List<HashSet<string>> Families = new List<HashSet<string>>();
    }
}

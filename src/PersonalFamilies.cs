using System;
using System.Collections.Generic;
using System.Linq;

namespace ConveyorBelts
{
    /// <summary>The player's own families: ones of their own making, and their edits of the game's
    /// families. They live in the player's character and follow it to every world it plays in.</summary>
    public static class PersonalFamilies
    {
        /// <summary>The most families of their own a player may hold.</summary>
        public const int MaxOwn = 50;
        /// <summary>A family's name, counted in characters; longer ones are cut.</summary>
        public const int MaxName = 24;

        /// <summary>
        /// The character's data key the families are stored under; changing it leaves saved
        /// families unread.
        /// </summary>
        private const string Key = "conveyorbelts_families";
        /// <summary>
        /// Saved data with any other version is skipped whole and read as no families.
        /// </summary>
        private const int Version = 1;

        private static Player _player;
        private static List<FilterList.Copy> _copies;

        private static List<FilterList.Copy> Copies
        {
            get
            {
                Load();
                return _copies;
            }
        }

        /// <summary>Every family's id, the game's first and the player's own after them: the order
        /// the shelf shows them in.</summary>
        public static List<string> Ids
        {
            get
            {
                return ItemFamilies.All.Select(f => f.Id)
                    .Concat(Copies.Where(c => c.Own).Select(c => c.Id)).ToList();
            }
        }

        /// <summary>The family's copy, ready to edit; null for an id that is neither the game's nor
        /// held.</summary>
        public static FilterList.Copy Get(string id)
        {
            var held = Copies.FirstOrDefault(c => c.Id == id);
            if (held != null)
                return held.Clone();
            // A game family the player has not edited: an empty copy of it.
            return ItemFamilies.Get(id) == null ? null : new FilterList.Copy { Id = id };
        }

        /// <summary>The name the shelf shows, in the player's words when they have named it.</summary>
        public static string Name(string id)
        {
            return Get(id)?.Name ?? ItemFamilies.Name(id);
        }

        /// <summary>The family's members, its edits included.</summary>
        public static HashSet<string> Members(string id)
        {
            return FilterList.Members(id, Get(id));
        }

        /// <summary>Whether the player has edited a game's family.</summary>
        public static bool Edited(string id)
        {
            var copy = Get(id);
            return copy != null && !copy.Own && copy.Stored > 0;
        }

        /// <summary>Adds the item to the family or takes it out. A game family gets a copy of its own
        /// the first time; false only where the edit would store too much.</summary>
        public static bool Edit(string id, string item, bool add)
        {
            var held = Copies.FirstOrDefault(c => c.Id == id);
            var existing = held != null;
            if (!existing)
            {
                // An id that is neither the game's nor held is ignored and reported as done.
                if (ItemFamilies.Get(id) == null)
                    return true;
                held = new FilterList.Copy { Id = id };
            }

            var edited = held.Clone();
            // An edit that changes nothing is also reported as done, with nothing saved.
            if (!FilterList.Edit(edited, id, item, add))
                return true;

            // Over the limit the family is left as it was.
            if (edited.Stored > FilterList.MaxMembers)
                return false;

            FilterList.Edit(held, id, item, add);
            if (!existing)
                _copies.Add(held);
            Save();
            return true;
        }

        /// <summary>Puts a game family back to what the game says, its copy thrown away; a family of
        /// the player's own is not touched.</summary>
        public static void Reset(string id)
        {
            if (Copies.RemoveAll(c => c.Id == id && !c.Own) > 0)
                Save();
        }

        /// <summary>Starts a family of the player's own: empty, named "New family" once, "New family 2"
        /// and so on after. Its id, or null where the player already holds the limit.</summary>
        public static string Make()
        {
            if (Copies.Count(c => c.Own) >= MaxOwn)
                return null;

            // Only own families' names are compared, so the game families' names can be used
            // again.
            var taken = new HashSet<string>(_copies.Where(c => c.Own).Select(c => c.Name));
            var name = "New family";
            var number = 2;
            // With "New family" and "New family 2" taken, the next one gets "New family 3".
            while (taken.Contains(name))
            {
                name = $"New family {number}";
                number++;
            }

            // Twelve hex characters from a fresh GUID give the id; "own_" keeps it apart from the
            // game's ids.
            var created = new FilterList.Copy { Id = "own_" + Guid.NewGuid().ToString("N").Substring(0, 12), Name = name };
            _copies.Add(created);
            Save();
            return created.Id;
        }

        /// <summary>Trims a name, clips it to MaxName and puts it on a family of the player's own; a
        /// game family keeps its name. An empty name changes nothing.</summary>
        public static void Rename(string id, string name)
        {
            name = (name ?? "").Trim();
            if (name.Length > MaxName)
                name = name.Substring(0, MaxName);

            var held = Copies.FirstOrDefault(c => c.Id == id && c.Own);
            if (held == null || name.Length == 0 || held.Name == name)
                return;
            held.Name = name;
            Save();
        }

        /// <summary>Withdraws a family of the player's own.</summary>
        public static void Delete(string id)
        {
            if (Copies.RemoveAll(c => c.Id == id && c.Own) > 0)
                Save();
        }

        /// <summary>Reads the families out of the player's character; once, while the player it was
        /// read for is the one playing.</summary>
        private static void Load()
        {
            var player = Player.m_localPlayer;
            // Cast to UnityEngine.Object so a destroyed player compares equal to null and a change
            // of character reloads.
            if (_copies != null && (UnityEngine.Object)player == (UnityEngine.Object)_player)
                return;
            _player = player;
            _copies = new List<FilterList.Copy>();

            // With no player or no saved entry the list stays empty, and that empty list is kept
            // for this player.
            if (!player || !player.m_customData.TryGetValue(Key, out var data) || string.IsNullOrEmpty(data))
                return;
            try
            {
                var package = new ZPackage(data);
                // Reading stops at the first unknown version or error; copies read before an error
                // are kept.
                if (package.ReadInt() != Version)
                    return;
                for (int count = package.ReadInt(), i = 0; i < count; ++i)
                    _copies.Add(FilterList.ReadCopy(package));
            }
            catch (Exception exception)
            {
                Jotunn.Logger.LogWarning($"Personal families: could not read them from the character: {exception.Message}");
            }
        }

        /// <summary>Writes the families into the player's character; game families with nothing stored
        /// are dropped, and with none left the entry is removed.</summary>
        private static void Save()
        {
            // Without a player nothing is written and the edits live only in memory.
            if (!_player)
                return;
            // Game families with nothing stored are removed so an edit that is undone leaves no
            // entry behind.
            _copies.RemoveAll(c => !c.Own && c.Stored == 0);
            if (_copies.Count == 0)
            {
                _player.m_customData.Remove(Key);
                return;
            }

            var package = new ZPackage();
            package.Write(Version);
            package.Write(_copies.Count);
            foreach (var copy in _copies)
                FilterList.Write(package, copy);
            _player.m_customData[Key] = package.GetBase64();
        }
    }
}

/*
 * Holds a cooking station's raw ingredients, fuel and finished output as lists of item stacks,
 * with caps on how much each can hold. Items come in through TakeRaw, TakeFuel and AddOut, which
 * merge them into matching stacks through Add. Items leave through Craft, NextRaw, TakeOneFuel and
 * SendOut. Callers are expected to check CanMake before Craft, since Craft does not fail when
 * inputs run short. Save and Read turn the three lists into bytes and back, writing and reading
 * them in the same order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace ConveyorBelts
{
    internal sealed class KitchenStore
    {
        /// <summary>
        /// MaxRaw caps all raw items together, MaxFuel caps each fuel name on its own, MaxOut caps
        /// all output together, and LowFuel is the level below which Asks requests a refill.
        /// </summary>
        public const int MaxRaw = 20, MaxFuel = 10, MaxOut = 40, LowFuel = 5;
        /// <summary>
        /// Read returns an empty store when the saved version differs from this one.
        /// </summary>
        private const int Version = 1;

        public readonly List<ItemDrop.ItemData> Raw = new List<ItemDrop.ItemData>();
        public readonly List<ItemDrop.ItemData> Fuel = new List<ItemDrop.ItemData>();
        public readonly List<ItemDrop.ItemData> Out = new List<ItemDrop.ItemData>();

        /// <summary>
        /// Uses the drop prefab's name when there is one and the shared display name otherwise, so
        /// every count and match in this class goes by this key.
        /// </summary>
        public static string NameOf(ItemDrop.ItemData item)
            => item.m_dropPrefab ? item.m_dropPrefab.name : item.m_shared.m_name;

        /// <summary>
        /// Counts items rather than stacks by summing m_stack; a null name counts the whole list.
        /// </summary>
        public static int Count(List<ItemDrop.ItemData> items, string name = null)
        {
            var n = 0;
            foreach (var item in items )
                if (name == null || NameOf(item) == name) n += item.m_stack;
            return n;
        }

        public int RawRoom => MaxRaw - Count(Raw);

        public int FuelRoom(string name) => MaxFuel - Count(Fuel, name);

        /// <summary>
        /// Asks for a refill only while cooking and below LowFuel. For example, 3 held asks for 10
        /// - 3 = 7; 6 held asks for 0.
        /// </summary>
        public int Asks(string fuel, bool cooking) => cooking && Count(Fuel, fuel) < LowFuel ? FuelRoom(fuel) : 0;

        /// <summary>
        /// The amount is clamped to the free room, and Add returns 0 once the room is zero or
        /// negative.
        /// </summary>
        public int TakeRaw(ItemDrop.ItemData item, int stack) => Add(Raw, item, Mathf.Min(stack, RawRoom));

        // Some recipes take more than one of an ingredient, so a kind's cap is
        // what it asks for rather than one stack
        public int TakeRaw(ItemDrop.ItemData item, int stack, int most) => Add(Raw, item, Mathf.Min(stack, most - Count(Raw, NameOf(item))));

        public bool CanMake((string name, int n)[] inputs)
            => Count(Out) < MaxOut && inputs.All(i => Count(Raw, i.name) >= i.n);

        // Whether the inputs still have the marks they were made with, so that
        // what's made from them keeps it
        public bool Craft((string name, int n)[] inputs)
        {
            var kept = false;
            foreach (var (name, n) in inputs)
            {
                var left = n;
                ItemDrop.ItemData r;
                // Drains matching stacks in list order. For example, needing 3 from stacks of 2
                // and 5 removes the first stack and leaves 4 in the second; if too few are found,
                // the loop simply stops.
                while (left > 0 && (r = Raw.Find(x => NameOf(x) == name)) != null)
                {
                    var take = Mathf.Min(left, r.m_stack);
                    kept |= r.m_cheated;
                    left -= take;
                    if ((r.m_stack -= take) <= 0) Raw.Remove(r);
                }
            }
            return kept;
        }

        public int TakeFuel(ItemDrop.ItemData item, int stack) => Add(Fuel, item, Mathf.Min(stack, FuelRoom(NameOf(item))));

        public void AddOut(ItemDrop.ItemData item) => Add(Out, item, item.m_stack);

        /// <summary>
        /// Hands out a separate one-item copy of the first raw item the caller accepts, but only
        /// while the output still has room.
        /// </summary>
        public ItemDrop.ItemData NextRaw(Func<string, bool> takes)
        {
            if (Count(Out) >= MaxOut) return null;
            foreach (var r in Raw)
                if (takes(NameOf(r))) return TakeOne(Raw, r);

            return null;
        }

        public string PickRaw(Func<string, bool> takes, List<string> picked)
        {
            if (Count(Out) >= MaxOut) return null;
            foreach (var r in Raw)
            {
                var name = NameOf(r);
                // Offers a name only while there are more of it in Raw than times it already
                // appears in picked. With 2 held and 2 picked, it moves on; picked itself is left
                // unchanged.
                if (takes(name) && Count(Raw, name) > picked.FindAll(p => p == name ).Count) return name;
            }
            return null;
        }

        public bool SendOut(Func<string, bool> unwanted)
        {
            var away = Raw.FindAll(item => unwanted(NameOf(item)));
            // Moves whole stacks, and Add merges them into matching output stacks.
            foreach (var item in away) { Raw.Remove(item); AddOut(item); }
            return away.Count > 0;
        }

        public bool TakeOneFuel(string name)
        {
            foreach (var f in Fuel)
                if (NameOf(f) == name) { TakeOne(Fuel, f); return true; }

            return false;
        }

        /// <summary>
        /// True only when there is room for at least one whole unit. With max 10, a fuel level of
        /// 9.5 does not feed.
        /// </summary>
        public static bool Feeds(float fuel, float max, bool cooking) => cooking && fuel <= max - 1;

        private static ItemDrop.ItemData TakeOne(List<ItemDrop.ItemData> items, ItemDrop.ItemData item)
        {
            var one = item.Clone();
            one.m_stack = 1;
            // The list entry is dropped once its stack reaches zero, so no empty stacks stay
            // behind.
            if (--item.m_stack <= 0) items.Remove(item);
            return one;
        }

        // Every held stack of the kind is topped up to its own limit before
        // anything new is started
        private static int Add(List<ItemDrop.ItemData> items, ItemDrop.ItemData item, int n)
        {
            if (n <= 0) return 0;
            // The floor of 1 keeps the loop below moving forward even if an item reports a max
            // stack size of 0.
            var max = Mathf.Max(1, item.m_shared.m_maxStackSize);
            var left = n;
            foreach (var h in items)
            {
                if (left <= 0) break;
                if (SameKind(h, item))
                {
                    var more = Mathf.Min(left, max - h.m_stack);
                    // A full held stack gives no room and is skipped. For example, with max 20, a
                    // held 18 and n = 5, it adds 2 here and starts a new stack of 3 below.
                    if (more <= 0) continue; h.m_stack += more;
                    left -= more;
                }
            }
            while (left > 0)
            {
                var h = item.Clone();
                h.m_stack = Mathf.Min(left, max);
                items.Add(h);
                left -= h.m_stack;
            }
            return n;
        }

        /// <summary>
        /// Items with any custom data never merge, even with identical items.
        /// </summary>
        private static bool SameKind(ItemDrop.ItemData a, ItemDrop.ItemData b)
            => NameOf(a) == NameOf(b) && a.m_quality == b.m_quality && a.m_worldLevel == b.m_worldLevel &&
               a.m_variant == b.m_variant && a.m_cheated == b.m_cheated && a.m_crafterID == b.m_crafterID &&
               a.m_customData.Count == 0 && b.m_customData.Count == 0;

        public byte[] Save()
        {
            var package = new ZPackage();
            package.Write(Version);
            package.Write(Snapshot.ItemFormat);
            // This list order must match the order used in Read.
            foreach (var list in new[] { Raw, Fuel, Out })
            {
                package.Write(list.Count);
                foreach (var item in list) item.Save(package);
            }
            return package.GetArray();
        }

        public static KitchenStore Read(byte[] data, Func<int, ItemDrop.ItemData, bool> resolve)
        {
            var store = new KitchenStore();
            // Anything shorter than the four-byte version plus the format byte is treated as
            // empty.
            if (data == null || data.Length < 5) return store;

            var package = new ZPackage(data);
            if (package.ReadInt() != Version) return store;
            var file = (global::Version.Item)package.ReadByte();

            foreach (var list in new[] { store.Raw, store.Fuel, store.Out })
            {
                var n = package.ReadInt();
                for (var i = 0; i < n; i++)
                {
                    var item = new ItemDrop.ItemData();
                    var read = ItemDrop.ItemData.Load(package, item, file);

                    // Each item is read from the package whether or not resolve keeps it, which
                    // keeps the lists that follow in step with the bytes.
                    if (resolve(read, item)) list.Add(item);
                }
            }
            return store;
        }
    }
}

using System;

namespace ConveyorBelts;

// One belt piece as the runs see it: its paths, its speed, the item coming onto it,
// which items it takes and which path each one goes down.
internal sealed class Belt
{
    public BeltPaths Piece;
    public float Speed;
    public bool Moved;
    public RidingItem Coming;
    public Func<RidingItem, int> Choice;
    public Func<ItemKind, ItemDrop.ItemData, bool> Fit;
    public Path[] Paths = new Path[0];
    /// <summary>
    /// -1 stands for no coming item having a place yet.
    /// </summary>
    public float ComingAt = -1f;

    // More than one path: items are sorted between them.
    public bool IsFilter => Paths.Length > 1;

    // The path an item goes down; the first when nothing chooses.
    public int Choose(RidingItem item)
    {
        // With no chooser every item goes down path 0, so a belt needs at least one path.
        if (Choice == null) return 0;
        return Choice(item);
    }

    // Takes only some items.
    public bool Narrow => Fit != null;

    public bool Takes(ItemKind kind, ItemDrop.ItemData data)
    {
        // With no Fit the belt takes everything.
        return Fit == null || Fit(kind, data);
    }

    public bool Takes(RidingItem item)
    {
        return Takes(item.Kind, item.Item);
    }
}

using UnityEngine;

namespace ConveyorBelts;

/// <summary>
/// The game side of a BeltLoop: told what happens to the items, and asked whether a path may act.
/// </summary>
internal interface ILoopGame
{
    /// <summary>Whether this machine decides for the path's belt.</summary>
    bool Speaks(Path path);
    /// <summary>Looks at how the run ends.</summary>
    void Look(Run run);
    /// <summary>An item's stack grew.</summary>
    void Stacked(RidingItem item);
    void Merged(RidingItem item, RidingItem into);
    /// <summary>An item was dropped at an open end; it leaves its path's list.</summary>
    void Dropped(RidingItem item);
    /// <summary>An item fell off an open end; it leaves its path's list.</summary>
    void Fell(RidingItem item, Run run, Vector3 velocity);
    void Crossed(RidingItem item, Path from);
    void Ease(RidingItem item, Vector3 off);
}

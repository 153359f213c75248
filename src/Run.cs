using System.Collections.Generic;
using UnityEngine;

namespace ConveyorBelts;

// A run is one power's belt: its paths in order, and how it ends.
internal sealed class Run
{
    public float[] Offsets;

    public readonly List<Hold> Holds = new List<Hold>();

    public readonly List<Path> Paths = new List<Path>();
    public float Total;
    public bool Loop;

    public End Kind;
    public float Wall;
    public float CheckAt;
    public Join Join
    {
        // Paths must hold at least one path before this is read.
        get { return Paths[Paths.Count - 1].End; }
    }

    public TrashBin Bin;
}

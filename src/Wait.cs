namespace ConveyorBelts;

/// <summary>
/// A gate at a place on a path, such as a smelter's held output waiting to go down there; while it
/// is on, items stop short of it.
/// </summary>
internal sealed class Wait
{
    public Path Path;
    public float Place;
    /// <summary>Half the length of what waits at the gate; 0 is no gate.</summary>
    public float Half;
    /// <summary>Set by the loop once a step, before any run moves.</summary>
    public bool On;
}

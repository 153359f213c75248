namespace ConveyorBelts;

/// <summary>
/// How a run ends, as Runs.Look last found it.
/// </summary>
internal enum End
{
    /// <summary>Not looked at yet.</summary>
    None,
    /// <summary>Its last path hands on to another path.</summary>
    Join,
    /// <summary>Past its end the world is not loaded.</summary>
    Unloaded,
    /// <summary>A wall stands just past its end.</summary>
    Wall,
    /// <summary>Items fall off its end.</summary>
    Air,
}

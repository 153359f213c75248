using UnityEngine;

namespace ConveyorBelts
{
  /// <summary>
  /// Where an item goes on from a belt's end: a place on another path.
  /// </summary>
  internal sealed class Join
  {
    public Path To;
    public float Place;
    /// <summary>
    /// A side entry never goes through a filter.
    /// </summary>
    public bool Side;    // it comes in from the side

    public Belt Filter
    {
      // The target belt filters only items that come in head-on.
      get { return this.To.Belt.IsFilter && !this.Side ? this.To.Belt : null; }
    }
  }
}

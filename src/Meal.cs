using System.Collections.Generic;

namespace ConveyorBelts
{
    /// <summary>
    ///  One way of making an item: the station and its placement level, what it takes, what it gives
    ///  back, and whether it needs a fire too.
    /// </summary>
    internal sealed class Meal
    {
        public string Item;
        public string From;
        public string Station;
        public readonly List<string> Stations = new List<string>();
        /// <summary>
        /// Count made per step; a zero would divide by zero when the plan rounds batches.
        /// </summary>
        public int Out = 1;
        public int Level = 1;
        public (string Item, int Get)[] Inputs;
        /// <summary>
        ///  Whether the step also needs a fire beside it.
        /// </summary>
        public bool Fire;
    }
}

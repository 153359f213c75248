/*
 * Holds the prefab name strings for each conveyor, power and kitchen piece as constants, so every
 * place that refers to a piece uses the same spelling. Upgrader names are the only ones built at
 * run time, one per level.
 */
namespace ConveyorBelts
{
    internal static class Prefabs
    {
        public const string Belt1m = "piece_conveyorbelt_1m";
        /// <summary>
        /// Unlike the other belt lengths, the 2 m belt's name has no length suffix.
        /// </summary>
        public const string Belt2m = "piece_conveyorbelt";
        public const string Belt4m = "piece_conveyorbelt_4m";
        public const string CornerRight = "piece_conveyorcorner_right";
        public const string CornerLeft = "piece_conveyorcorner_left";
        public const string RampUp1m = "piece_conveyorramp_up_1m";
        public const string RampDown1m = "piece_conveyorramp_down_1m";
        public const string RampUp2m = "piece_conveyorramp_up_2m";
        public const string RampDown2m = "piece_conveyorramp_down_2m";
        /// <summary>
        /// The no-pillar ramps use the pillared ramp names with "_nopillars" added.
        /// </summary>
        public const string RampUp1mNoPillars = "piece_conveyorramp_up_1m_nopillars";
        public const string RampDown1mNoPillars = "piece_conveyorramp_down_1m_nopillars";
        public const string RampUp2mNoPillars = "piece_conveyorramp_up_2m_nopillars";
        public const string RampDown2mNoPillars = "piece_conveyorramp_down_2m_nopillars";
        public const string Grinder = "piece_conveyorgrinder";
        public const string FilterRight = "piece_conveyorfilter_right";
        public const string FilterLeft = "piece_conveyorfilter_left";
        public const string Link = "piece_conveyorlink";
        public const string DropFloorAdults = "piece_dropfloor_adults";
        public const string DropFloorYoung = "piece_dropfloor_young";
        public const string TrashBox = "piece_conveyortrashbox";
        public const string TrashBin = "piece_conveyortrashbin";
        public const string Merger = "piece_conveyormerger";
        public const string PowerMill = "piece_powermill";
        public const string RopeDrivePost = "piece_ropedrivepost";
        public const string Belt05m = "piece_conveyorbelt_05m";
        /// <summary>
        /// Narrow belts add "_narrow" after the piece type, before the length.
        /// </summary>
        public const string NarrowBelt05m = "piece_conveyorbelt_narrow_05m";
        public const string NarrowBelt1m = "piece_conveyorbelt_narrow_1m";
        public const string NarrowBelt2m = "piece_conveyorbelt_narrow_2m";
        public const string NarrowCornerRight = "piece_conveyorcorner_narrow_right";
        public const string NarrowCornerLeft = "piece_conveyorcorner_narrow_left";
        public const string NarrowLink = "piece_conveyorlink_narrow";
        public const string KitchenLink = "piece_conveyorkitchenlink";
        public const string NarrowKitchenLink = "piece_conveyorkitchenlink_narrow";
        public const string ChestPortal = "piece_conveyorchestportal";
        public const string Cookbook = "piece_conveyorcookbook";

        /// <summary>
        /// The level is appended directly with no separator, so Upgrader(2) gives
        /// "piece_conveyorupgrader2".
        /// </summary>
        public static string Upgrader(int level) => "piece_conveyorupgrader" + level;
    }
}

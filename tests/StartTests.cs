/*
 * Starts the example once, lists the hammer's pieces and builds two belts, then checks the output
 * against a table of piece names with their default costs. An entry may hold several
 * space-separated names that share one cost. The second belt is asked for at z 2.3 but expected at
 * z 2, so the check relies on the build snapping it end to end onto the first.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ConveyorBelts.Tests;

// A fresh start of the example, fed console lines: the hammer's pieces with their costs, and a belt snapped onto another.
public class StartTests
{
    // Each piece that Plugin.RegisterPieces adds, with its default cost from [Recipes].
    private static readonly (string Pieces, string Cost)[] Expected =
    {
        ("piece_conveyorbelt_05m", "Wood:2, Resin:1"),
        ("piece_conveyorbelt_1m", "Wood:3, Resin:1"),
        ("piece_conveyorbelt", "Wood:6, Resin:2"),
        ("piece_conveyorbelt_4m", "Wood:12, Resin:4"),
        ("piece_conveyorbelt_narrow_05m piece_conveyorbelt_narrow_1m", "Wood:2, Resin:1"),
        ("piece_conveyorbelt_narrow_2m", "Wood:4, Resin:1"),
        ("piece_conveyorcorner_right piece_conveyorcorner_left", "Wood:6, Resin:2"),
        ("piece_conveyorcorner_narrow_right piece_conveyorcorner_narrow_left", "Wood:3, Resin:1"),
        ("piece_conveyorramp_up_1m piece_conveyorramp_down_1m piece_conveyorramp_up_2m piece_conveyorramp_down_2m " +
         "piece_conveyorramp_up_1m_nopillars piece_conveyorramp_down_1m_nopillars piece_conveyorramp_up_2m_nopillars piece_conveyorramp_down_2m_nopillars", "Wood:6, Resin:2"),
        ("piece_conveyorfilter_right piece_conveyorfilter_left", "Wood:8, Resin:2"),
        ("piece_conveyorgrinder", "Wood:10, Stone:10, Resin:2"),
        ("piece_conveyorlink", "Wood:8, Stone:12, Resin:2"),
        ("piece_conveyorlink_narrow", "Wood:4, Stone:6, Resin:1"),
        ("piece_conveyorkitchenlink", "Wood:8, Stone:12, Resin:2, TrophyGreydwarf:1"),
        ("piece_conveyorkitchenlink_narrow", "Wood:4, Stone:6, Resin:1, TrophyGreydwarf:1"),
        ("piece_dropfloor_young piece_dropfloor_adults", "Wood:6, Resin:2"),
        ("piece_powermill", "Wood:20, Resin:2, LeatherScraps:2"),
        ("piece_ropedrivepost", "Wood:8, Resin:1"),
        ("piece_conveyortrashbox", "Wood:4, Resin:1"),
        ("piece_conveyortrashbin", "Wood:8, Resin:2"),
        ("piece_conveyormerger", "Wood:4, Resin:1"),
        ("piece_conveyorupgrader1", "Wood:4, Resin:2, Bronze:1"),
        ("piece_conveyorupgrader2", "Wood:4, Resin:2, Iron:2, SurtlingCore:1"),
        ("piece_conveyorupgrader3", "Wood:4, Resin:2, BlackMetal:2, SurtlingCore:2, Crystal:1"),
        ("piece_conveyorchestportal", "Wood:4, GreydwarfEye:2, SurtlingCore:1"),
        ("piece_conveyorcookbook", "Stone:8, Wood:4, LeatherScraps:2, Resin:1"),
    };

    [Fact]
    public void Start_ListsEveryPieceWithItsCost_AndSnapsABeltEndToEnd()
    {
        // 2.3 lies 0.3 past where a second 2 m belt would meet the first one's end.
        string output = Start.Run("pieces\nbuild piece_conveyorbelt 0 0 0\nbuild piece_conveyorbelt 0 0 2.3\nquit\n");
        // Splitting on \n and trimming \r lets the StartsWith and EndsWith checks hold whatever
        // line endings the process writes.
        string[] lines = output.Split('\n').Select(l => l.TrimEnd('\r')).ToArray();

        foreach ((string pieces, string cost) in Expected)
        {
            // A listing line must start with the name, a space and a quote, and end with a quote,
            // a space and the cost exactly as tabled. So item order and spacing in the cost must
            // match too.
            foreach (string piece in pieces.Split(' '))
                Assert.True(lines.Any(l => l.StartsWith(piece + " \"") && l.EndsWith("\" " + cost)), $"no line for {piece} costing {cost} in:\n{output}");
        }
        // The first belt stays exactly where it was asked to go.
        Assert.Matches(new Regex(@"placed piece_conveyorbelt #\d+ at \(0, 0, 0\) yaw 0"), output);
        // z 2 rather than the 2.3 asked for: one belt length from the first, so the build snapped
        // it end to end.
        Assert.Matches(new Regex(@"placed piece_conveyorbelt #\d+ at \(0, 0, 2\) yaw 0"), output);
    }
}

/*
 * These tests feed console scripts to Start.Run and assert on the text it returns. Each ui line
 * prints the open window's elements as "number kind \"label\"" lines, and clicks name an element
 * by its label or by that number, so a number is only valid for the window state at that point in
 * the script. The personal-families test runs two starts on one temporary folder and world file,
 * so the second run sees what the first one saved.
 */
using System.IO;
using System.Text.RegularExpressions;
using Xunit;

namespace ConveyorBelts.Tests;

// The filter window, the game's families, personal families, the list part in the link's and portal's
// windows, and closing; each drives a fresh start through the console.
public class FilterWindowTests
{
    /// <summary>
    /// Builds a right-turning filter at z 3 and then uses it at height 0.3, with short waits
    /// between, so every script below begins with this filter's window open.
    /// </summary>
    private const string OpenFilter = "build piece_conveyorfilter_right 0 0 3\nwait 0.1\nuse 0 0.3 3\nwait 0.1\n";

    [Fact]
    public void FilterWindow_ListSwapClearTabsSearchScrollAndHover()
    {
        // The three ui dumps come after opening, after the scroll and after the slide, and they
        // print the page ranges 1-11, 7-17 and 19-29 of 29 checked below. The eight clicked
        // entries (Greydwarf, Ores, Bars, Fuel, Food, Meads, Seeds, Amber) fill the list to its
        // limit of 8.
        string output = Start.Run(OpenFilter +
            "ui\nscroll 13 -2\nui\nslide 35 18\nui\n" +
            "click Creatures\nclick Greydwarf\nclick Families\nclick Ores\nclick Bars\nclick Fuel\nclick Food\nclick Meads\nclick Seeds\n" +
            "click Items\nclick Amber\nwait 0.1\ntype 32 bronze\nclick Bronze\nwait 0.1\nui\nlook 0 0.3 3\n" +
            "click Swap\nclick 27\nwait 0.1\nui\n");

        // The short summary names the first three entries and counts the other five, so 3 + 5 = 8.
        foreach (string shown in new[] { "5 button \"Swap\"", "6 button \"Clear list\"", "8 button \"> Families <\"", "9 button \"Creatures\"",
                     "10 button \"Items\"", "11 field \"\"", "1-11 of 29", "7-17 of 29", "19-29 of 29", "13 button \"All materials\"",
                     "On the filter (8/8)", "24 text \"Amber\"", "32 field \"bronze\"", "33 button \"Bronze\"", "1-1 of 1",
                     "Filter: Greydwarf, Ores, Bars and 5 more turn right", "5 button \"> Swapped <\"" })
            Assert.Contains(shown, output);
        // The hover text from the look line names all eight entries in the order they were
        // clicked.
        Assert.Contains("Turns right:</color> Greydwarf, Ores, Bars, Fuel, Food, Meads, Seeds, Amber.", output);
        // Only the text after click 27 is searched, so the 0/8 count shows that this click emptied
        // the list.
        Assert.Contains("3 text \"On the filter (0/8)\"", output.Substring(output.IndexOf("> click 27")));
    }

    [Fact]
    public void GameFamilies_GoOnAsFamilyEntries_AndTheFiltersCopyIsEditedAndReset()
    {
        // Ores and Fuel go on as family entries. The later clicks edit the filter's copy of Ores,
        // removing Copper ore and adding Wood found by the search, and click 18 resets that copy.
        string output = Start.Run(OpenFilter +
            "click Ores\nclick Fuel\nwait 0.1\nclick 5\nwait 0.1\nclick 22\ntype 32 wood\nwait 0.1\nclick 33\nwait 0.1\nui\nshow #2\n" +
            "click 18\nwait 0.1\nui\n");

        // Families are stored with an "f:" prefix and lowercase names, unlike the "c:" creature
        // entry written by the creature filter test.
        Assert.Contains("conveyorbelts_filter_list = f:ores|f:fuel", output);
        Assert.Contains("Taken out:</color> Copper ore  <color=#ffb75c>Added:</color> Wood", output);
        // While the copy differs from the game's list, the label keeps the count of 6 and adds
        // "changed". After the reset the label is plain "(6)" again.
        Assert.Contains("4 text \"Ores <color=grey>(6,</color> <color=#ffb75c>changed</color><color=grey>)</color>\"", output);
        Assert.Contains("29 text \"Wood\"", output);
        Assert.Contains("4 text \"Ores <color=grey>(6)</color>\"", output);
        // Once the copy matches the game's list, the reset button is shown off.
        Assert.Contains("18 button \"Reset to the game's list\" (off)", output);
        Assert.Contains("21 text \"Copper ore\"", output);
    }

    [Fact]
    public void PersonalFamilies_AreMadeSavedWithThePlayer_BackAfterARestart_RenamedAndDeleted()
    {
        // Every start in this test shares this folder, and the finally block deletes it even when
        // an assert fails.
        string folder = Directory.CreateTempSubdirectory("start-").FullName;
        try
        {
            // The new family is named, filled by searching "ore" and saved with the world. The
            // script builds nothing more after OpenFilter.
            string first = Start.Run(OpenFilter +
                "click 12\nwait 0.1\ntype 8 Stinky stuff\ntype 16 ore\nclick 17\nwait 0.1\nui\nclick Done\nsave\n", folder, "--world w.db");
            Assert.Contains("13 text \"Copper ore\"", first);
            Assert.Contains("saved ", first);

            // This run builds nothing, so the filter it uses at z 3 has to come from the saved
            // world. The script finds the family by search, renames it and then deletes it, and
            // the deletion leaves "Nothing found.".
            string second = Start.Run("wait 0.1\nuse 0 0.3 3\nwait 0.1\ntype 11 stinky\nui\nclick 14\nwait 0.1\nui\n" +
                "type 8 Stinky ores\nclick 9\nwait 0.1\nui\nclick 14\nclick 12\nclick 12\nwait 0.1\nui\n", folder, "--world w.db");
            Assert.Contains("13 button \"Stinky stuff\"", second);
            Assert.Contains("8 field \"Stinky stuff\"", second);
            Assert.Contains("13 text \"Copper ore\"", second);
            Assert.Contains("13 button \"Stinky ores\"", second);
            Assert.Contains("14 text \"Nothing found.\"", second);
        }
        finally
        {
            Directory.Delete(folder, true);
        }
    }

    [Fact]
    public void ListPart_WorksTheSameInTheLinkAndPortalWindows()
    {
        // The link at z 3 and the portal on the chest each get one Ores entry. Each window shows
        // its own count and its own copy note.
        string output = Start.Run("build piece_conveyorlink 0 0 3\nbuild piece_chest_wood 3 0 3\nbuild piece_conveyorchestportal 3 0.8 3\nwait 0.1\n" +
            "use 0 0.2 3\nwait 0.1\nclick 4\nclick Ores\nwait 0.1\nclick 12\nwait 0.1\nui\nkey Escape\nwait 0.1\n" +
            "use #4\nwait 0.1\nclick Ores\nwait 0.1\nclick 15\nwait 0.1\nui\n");

        Assert.Contains("10 text \"On the link (1/8)\"", output);
        Assert.Contains("Out:</color> takes only Ores out of its chests.", output);
        Assert.Contains("This link's copy.", output);
        Assert.Contains("13 text \"On the portal (1/8)\"", output);
        Assert.Contains("Gives:</color> everything in the chest, only Ores.", output);
        Assert.Contains("This portal's copy.", output);
    }

    [Fact]
    public void Windows_CloseOnEscapeOrUse_WhenThePieceGoes_AndOutOfReach()
    {
        // The window is opened four times and closed in four ways: Escape, the E key, walking to z
        // 10, and removing the filter.
        string output = Start.Run(OpenFilter + "ui\nkey Escape\nwait 0.1\nui\n" +
            "use 0 0.3 3\nwait 0.1\nui\nkey E\nwait 0.1\nui\n" +
            "use 0 0.3 3\nwait 0.1\nui\ngoto 0 0 10\nwait 0.1\nui\n" +
            "goto 0 0 0\nuse 0 0.3 3\nwait 0.1\nui\nremove 0 0.3 3\nwait 0.1\nui\n");

        // Four title lines and four "no window open" lines mean each opening was followed by a
        // close.
        Assert.Equal(4, Regex.Matches(output, "1 text \"Item filter\"").Count);
        Assert.Equal(4, Regex.Matches(output, "no window open").Count);
        Assert.Contains("removed piece_conveyorfilter_right #2", output);
    }
}

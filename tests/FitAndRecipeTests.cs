/*
 * These are in-memory unit tests that need no console run. The NarrowFit tests build game items
 * and belts directly. RecipeLineTests reaches the private Recipes.Parse through reflection. Each
 * SelfTest must return null, and any string it returns fails the test as its message.
 */
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using Xunit;

namespace ConveyorBelts.Tests;

public class NarrowFitTests
{
    /// <summary>
    /// Width over 0.5 fails at any length. A turning kind also has to keep the corner reach shown
    /// in the comments within the limit.
    /// </summary>
    [Theory]
    [InlineData(0.51f, 0f, false, false)]   // wider than the belt
    [InlineData(0.5f, 5f, false, true)]     // full width; a kind that does not turn ignores its length
    [InlineData(0.3f, 0.5f, true, true)]    // reach 0.94
    [InlineData(0.3f, 0.8f, true, false)]   // reach 1.13, past the corner
    public void Fits_WithinTheBeltAndTheCornersReach(float across, float along, bool turns, bool fits)
    {
        Assert.Equal(fits, NarrowFit.Fits(across, along, turns));
    }

    [Theory]
    [InlineData("Wood", true)]         // the log is drawn short, trophy or not
    [InlineData("TrophyDeer", false)]
    public void Fits_LogAlwaysAndTrophyNever(string name, bool fits)
    {
        // The item type is always Trophy, so the result depends only on the kind's name, with Wood
        // accepted and a trophy name rejected.
        var trophy = new ItemDrop.ItemData
        {
            m_shared = new ItemDrop.ItemData.SharedData { m_itemType = ItemDrop.ItemData.ItemType.Trophy }
        };
        Assert.Equal(fits, NarrowFit.Fits(new ItemKind { Name = name }, trophy));
    }

    [Theory]
    [InlineData(true, "Wood", 1.3f, 0.5f)]
    [InlineData(true, "Wood", 0.5f, 1f)]    // a short log is never drawn longer than it is
    [InlineData(false, "Wood", 1.3f, 1f)]   // full-width belt
    [InlineData(true, "Stone", 1.3f, 1f)]
    public void Drawn_ShortensOnlyLogsOnNarrowBelts(bool narrow, string name, float half, float drawn)
    {
        // A Fit delegate that always returns true makes the belt narrow, and null leaves it full
        // width.
        var belt = new Belt { Fit = narrow ? (_, _) => true : null };
        var item = new RidingItem
        {
            Path = Path.Line(belt, 0, Vector3.up, Vector3.zero, Vector3.forward),
            Kind = new ItemKind { Name = name },
            Half = half
        };
        // The comparison is to 4 decimal places. Only a narrow belt with Wood at half 1.3 gives
        // 0.5; every other case draws at 1.
        Assert.Equal(drawn, NarrowFit.Drawn(item), 4);
    }
}

public class RecipeLineTests
{
    /// <summary>
    /// Parse has a string parameter and an out string parameter. Invoke writes the out value back
    /// into args[1], which is read after the call.
    /// </summary>
    private static List<(string Item, int Amount)> Parse(string line, out string error)
    {
        var args = new object[] { line, null };
        // If the private method is renamed, GetMethod returns null and the test fails with a
        // NullReferenceException instead of an assertion.
        var pairs = typeof(Recipes).GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args);
        error = (string)args[1];
        return (List<(string Item, int Amount)>)pairs;
    }

    [Fact]
    public void Parse_ReadsTrimmedItemAmountPairs()
    {
        // Spaces around names, colons and commas are dropped, and the pairs keep their order.
        Assert.Equal(new List<(string, int)> { ("Wood", 4), ("Resin", 2) }, Parse(" Wood : 4 ,Resin:2", out var error));
        Assert.Null(error);
    }

    [Theory]
    [InlineData(null, "is not Item:Amount")]          // blank falls back rather than making the piece free
    [InlineData("Wood:6:1", "is not Item:Amount")]
    [InlineData(" :6", "is not Item:Amount")]
    [InlineData("Wood:4,Resin", "is not Item:Amount")]   // one bad pair rejects the whole line
    [InlineData("Wood:lots", "is not a whole number")]
    [InlineData("Wood:0", "is not a whole number")]
    public void Parse_RejectsTheLineWithAReason(string line, string reason)
    {
        // A rejected line returns a null list, and the error text says why.
        Assert.Null(Parse(line, out var error));
        Assert.Contains(reason, error);
    }
}

public class SelfTests
{
    [Fact]
    public void PowerNetwork_GroupsTouchingPiecesOnly()
    {
        Assert.Null(PowerNetwork.SelfTest());
    }

    [Fact]
    public void RopeDrive_PairsMutualSavesAndFillsAPost()
    {
        Assert.Null(RopeDrive.SelfTest());
    }
}

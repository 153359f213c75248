/*
 * Unit tests for KitchenStore's caps on raw food, fuel and output, worked with plain ItemData
 * values whose stack size is 50 unless a test changes it. Raw food shares one cap across all
 * kinds, while each fuel kind has its own. A full output store blocks CanMake, PickRaw and NextRaw
 * together.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ConveyorBelts.Tests;

public class KitchenStoreTests
{
    private static ItemDrop.ItemData Item(string name, int stack = 1) =>
        new ItemDrop.ItemData
        {
            m_stack = stack,
            m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_maxStackSize = 50 }
        };

    [Fact]
    public void TakeRaw_OneCapSharedByEveryKindInUnits()
    {
        var store = new KitchenStore();
        // 15 meat is taken in full, only 5 of 10 fish fit, and no egg fits, so the shared cap
        // MaxRaw is 20.
        Assert.Equal(15, store.TakeRaw(Item("meat"), 15));
        Assert.Equal(5, store.TakeRaw(Item("fish"), 10));
        Assert.Equal(0, store.TakeRaw(Item("egg"), 1));
        Assert.Equal(KitchenStore.MaxRaw, KitchenStore.Count(store.Raw));
        Assert.Equal(0, KitchenStore.Count(store.Raw, "egg"));
    }

    [Fact]
    public void TakeRaw_PerKindCapIsWhatTheRecipeAsks()
    {
        var store = new KitchenStore();
        // With a per-kind cap of 4, meat is cut from 10 to 4 and all 3 fish are taken.
        Assert.Equal(4, store.TakeRaw(Item("meat"), 10, 4));
        Assert.Equal(3, store.TakeRaw(Item("fish"), 3, 4));
        // Already holding more than asked: nothing taken, nothing given back.
        Assert.Equal(0, store.TakeRaw(Item("meat"), 10, 2));
        Assert.Equal(4, KitchenStore.Count(store.Raw, "meat"));
    }

    [Fact]
    public void Take_TopsUpAHeldStackToItsStackSizeBeforeStartingAnother_AndKeepsMarkedItemsApart()
    {
        var store = new KitchenStore();
        var meat = Item("meat");
        meat.m_shared.m_maxStackSize = 4;
        // With a stack size of 4: the first 3 make [3], the next 3 top that up to 4 and start a
        // stack of 2, and the marked item starts a third stack, giving [4, 2, 1].
        store.TakeRaw(meat, 3);
        store.TakeRaw(meat, 3);
        meat.m_cheated = true;
        store.TakeRaw(meat, 1);
        Assert.Equal(new[] { 4, 2, 1 }, store.Raw.Select(i => i.m_stack));
        Assert.True(store.Raw[2].m_cheated);
    }

    [Fact]
    public void TakeFuel_CapsEachFuelKindOnItsOwn()
    {
        var store = new KitchenStore();
        // Wood is capped at MaxFuel out of 15. Coal is counted on its own, so all 4 are taken, and
        // wood has no room for 1 more.
        Assert.Equal(KitchenStore.MaxFuel, store.TakeFuel(Item("wood"), 15));
        Assert.Equal(4, store.TakeFuel(Item("coal"), 4));
        Assert.Equal(0, store.TakeFuel(Item("wood"), 1));
    }

    /// <summary>
    /// Holding 3 and asking for 7 shows that the top-up fills to a cap of 10.
    /// </summary>
    [Theory]
    [InlineData(3, true, 7)]    // refills to the cap, not by the shortfall below LowFuel
    [InlineData(5, true, 0)]    // at LowFuel it waits
    [InlineData(0, false, 0)]   // not cooking
    public void Asks_ForATopUpOnlyWhileCookingAndLow(int held, bool cooking, int asks)
    {
        var store = new KitchenStore();
        store.TakeFuel(Item("wood"), held);
        Assert.Equal(asks, store.Asks("wood", cooking));
    }

    [Theory]
    [InlineData(9f, true, true)]
    [InlineData(9.5f, true, false)]   // a whole unit no longer fits
    [InlineData(0f, false, false)]
    public void Feeds_WhileAWholeUnitFitsAndCooking(float fuel, bool cooking, bool feeds)
    {
        Assert.Equal(feeds, KitchenStore.Feeds(fuel, 10f, cooking));
    }

    [Theory]
    [InlineData(39, true)]
    [InlineData(40, false)]
    public void FullOut_StopsMakingAndHandingOn(int made, bool open)
    {
        var store = new KitchenStore();
        store.TakeRaw(Item("meat"), 2);
        // The 2 meat are enough for the recipe, so only the output count decides the result: 39
        // leaves it open and 40 closes it.
        store.AddOut(Item("cooked", made));
        var recipe = new[] { ("meat", 1) };
        Assert.Equal(open, store.CanMake(recipe));
        Assert.Equal(open, store.PickRaw(_ => true, new List<string>()) != null);
        Assert.Equal(open, store.NextRaw(_ => true) != null);
    }

    [Fact]
    public void PickRaw_OffersANameOnlyWhileHeldUnitsOutnumberItsPicks()
    {
        var store = new KitchenStore();
        store.TakeRaw(Item("meat"), 2);
        // With 2 meat held, one earlier pick leaves meat on offer, and two picks use both units
        // up.
        Assert.Equal("meat", store.PickRaw(_ => true, new List<string> { "meat" }));
        Assert.Null(store.PickRaw(_ => true, new List<string> { "meat", "meat" }));
    }
}

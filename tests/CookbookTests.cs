/*
 * The tests check how CookbookList reads a "meal:stock;..." text into cards and edits them, and
 * how MealPlan turns cards into an order of meals and into need counts. Recipes come from a
 * dictionary lookup that returns null for an unknown or null item. Work takes four lookups: how
 * much is held, how much is on the way, whether a meal runs, and whether an ingredient can be
 * reached. The Need checks then read the counts that Work worked out.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace ConveyorBelts.Tests;

public class CookbookListTests
{
    [Theory]
    [InlineData(null)]
    [InlineData("soup")]          // no count
    [InlineData("so:up:2")]       // ':' inside the name
    [InlineData("soup:lots")]     // count not a number
    [InlineData(" :2")]           // blank name
    public void Parse_DropsBadPairs(string text)
    {
        // Every pair in these texts is bad, so no card is left.
        Assert.Empty(CookbookList.Parse(text).Cards);
    }

    [Fact]
    public void Parse_TrimsAndClampsStockInto1To999()
    {
        // " soup : 0 " is trimmed to soup with 0 raised to 1, and 5000 is lowered to 999.
        Assert.Equal("soup:1;stew:999;bread:5", CookbookList.Parse(" soup : 0 ;stew:5000;bread:5").Format());
    }

    [Fact]
    public void Parse_FirstCardForAMealWins()
    {
        Assert.Equal("soup:3", CookbookList.Parse("soup:3;soup:7").Format());
    }

    [Fact]
    public void Parse_StopsAtEightCards()
    {
        // Nine pairs, m1 to m9.
        var text = string.Join(";", Enumerable.Range(1, 9).Select(i => $"m{i}:{i}"));
        var list = CookbookList.Parse(text);
        Assert.Equal(CookbookList.MaxCards, list.Cards.Count);
        // The ninth pair, m9, is the one dropped.
        Assert.False(list.Lists("m9"));
    }

    [Fact]
    public void Add_StartsAtFirstStockAndRefusesEmptyDuplicateOrNinth()
    {
        var list = CookbookList.Parse("soup:3");
        // Refused: empty, then already listed.
        Assert.False(list.Add(""));
        Assert.False(list.Add("soup"));
        Assert.True(list.Add("stew"));
        Assert.Equal(CookbookList.FirstStock, list.Stock("stew"));
        // Stew made two cards and these add six more, reaching the limit of eight.
        for (var i = 0; i < 6; i++)
            list.Add("m" + i);
        Assert.False(list.Add("ninth"));
        // An unlisted meal reads as stock 0.
        Assert.Equal(0, list.Stock("ninth"));
    }

    [Fact]
    public void SetStock_ComparesAfterClampingAndRefusesUnlisted()
    {
        var list = CookbookList.Parse("soup:999");
        Assert.False(list.SetStock("stew", 5));
        // 1200 clamps to 999, which equals the current stock, so nothing changes and it reports
        // false.
        Assert.False(list.SetStock("soup", 1200));
        // -4 clamps to the minimum, which differs from 999, so it reports true.
        Assert.True(list.SetStock("soup", -4));
        Assert.Equal(CookbookList.MinStock, list.Stock("soup"));
    }

    [Fact]
    public void Apply_DispatchesEachOpAndRefusesUnknown()
    {
        var list = new CookbookList();
        Assert.True(list.Apply(CookbookList.AddOp, "soup", 0));
        Assert.True(list.Apply(CookbookList.StockOp, "soup", 20));
        Assert.Equal(20, list.Stock("soup"));
        // An unknown op name is refused.
        Assert.False(list.Apply("bake", "soup", 0));
        Assert.True(list.Apply(CookbookList.RemoveOp, "soup", 0));
        // Removing a card that is no longer listed reports false.
        Assert.False(list.Apply(CookbookList.RemoveOp, "soup", 0));
        list.Add("stew");
        Assert.True(list.Apply(CookbookList.ClearOp, null, 0));
        // Clearing an empty list reports false.
        Assert.False(list.Apply(CookbookList.ClearOp, null, 0));
    }
}

public class MealPlanTests
{
    /// <summary>
    /// Cards are built from (meal, stock) pairs; recipes are looked up in the given dictionary.
    /// </summary>
    private static MealPlan Plan(Dictionary<string, Meal> meals, params (string meal, int stock)[] cards) =>
        new MealPlan(cards.Select(c => new CookbookList.Card { Meal = c.meal, Stock = c.stock }),
            item => item != null && meals.TryGetValue(item, out var meal) ? meal : null);

    private static Meal M(string item, int made, params (string, int)[] inputs) =>
        new Meal { Item = item, Out = made, Inputs = inputs };

    private static Dictionary<string, Meal> Book(params Meal[] meals) => meals.ToDictionary(m => m.Item);

    // stew takes broth and a raw carrot; broth takes a made bone; bone takes raw water.
    private static Dictionary<string, Meal> Chain() => Book(
        M("stew", 1, ("broth", 2), ("carrot", 1)),
        M("broth", 1, ("bone", 1)),
        M("bone", 1, ("water", 1)));

    [Fact]
    public void New_OrdersACardsMealBeforeItsMadeIngredientsAndSkipsUnknownCards()
    {
        // The rock card has no recipe and is skipped. The broth card is already in the order
        // through stew, so it is not added twice.
        var plan = Plan(Chain(), ("rock", 5), ("stew", 4), ("broth", 1));
        Assert.Equal(new[] { "stew", "broth", "bone" }, plan.Order);
        // Taken holds made ingredients only; carrot has no recipe, so it is neither taken nor
        // planned.
        Assert.Equal(new HashSet<string> { "broth", "bone" }, plan.Taken);
        Assert.False(plan.Plans("rock"));
        Assert.False(plan.Plans("carrot"));
    }

    [Fact]
    public void New_CyclicRecipeEnds()
    {
        // a takes b and b takes a, so the order stops once both are in it.
        var plan = Plan(Book(M("a", 1, ("b", 1)), M("b", 1, ("a", 1))), ("a", 1));
        Assert.Equal(new[] { "a", "b" }, plan.Order);
    }

    [Fact]
    public void New_StopsAnOrderEightStepsBelowItsCard()
    {
        // m0 takes m1, m1 takes m2, ... m10 takes water.
        var plan = Plan(Book(Enumerable.Range(0, 11).Select(i => M("m" + i, 1, (i < 10 ? "m" + (i + 1) : "water", 1))).ToArray()), ("m0", 1));
        // m0 and the eight below it, m1 to m8.
        Assert.Equal(9, plan.Order.Count);
        Assert.True(plan.Plans("m8"));
        Assert.False(plan.Plans("m9"));
    }

    [Fact]
    public void Work_RoundsLackAfterHeldAndRailedUpToWholeBatches()
    {
        // stew makes 2 per batch from 3 broth, and its card keeps 12.
        var plan = Plan(Book(M("stew", 2, ("broth", 3)), M("broth", 1, ("water", 1))), ("stew", 12));
        // 12 kept - 2 held - 3 on the way = 7 lacking: 4 batches of 2, each taking 3 broth.
        plan.Work(item => item == "stew" ? 2 : 0, item => item == "stew" ? 3 : 0, _ => true, _ => true);
        // 4 batches times 3 broth each.
        Assert.Equal(12, plan.Need("broth"));
    }

    [Fact]
    public void Work_MoreThanKeptAsksNothing()
    {
        var plan = Plan(Chain(), ("stew", 4));
        // 6 held is above the 4 kept, so stew lacks nothing.
        plan.Work(_ => 6, _ => 0, _ => true, _ => true);
        Assert.Equal(0, plan.Need("broth"));
    }

    [Fact]
    public void Work_SumsEveryParentBeforeAMealReachedTwoWaysAndRebuildsEachCall()
    {
        // bone is asked for by stew directly and through broth; both must reach it before it asks for marrow.
        var plan = Plan(Book(
            M("stew", 1, ("bone", 1), ("broth", 1)),
            M("broth", 1, ("bone", 1)),
            M("bone", 1, ("marrow", 1)),
            M("marrow", 1, ("water", 1))), ("stew", 1));
        plan.Work(_ => 0, _ => 0, _ => true, _ => true);
        // The second call gives the same 2, not 4, so each call starts its counts afresh.
        plan.Work(_ => 0, _ => 0, _ => true, _ => true);
        Assert.Equal(2, plan.Need("bone"));
        // One bone for stew directly and one through broth; each bone takes one marrow.
        Assert.Equal(2, plan.Need("marrow"));
    }

    [Theory]
    [InlineData(true, true, 9)]    // stew's 8 broth plus broth's own 1
    [InlineData(true, false, 1)]   // the broth out of reach: only its own keep
    [InlineData(false, true, 1)]   // stew not running passes nothing down
    public void Work_PassesDemandDownOnlyFromRunningMealsToReachedIngredients(bool stewRuns, bool reaches, int bones)
    {
        var plan = Plan(Chain(), ("stew", 4), ("broth", 1));
        // Only stew's running depends on the case; every other meal runs. Reach is the same for
        // every ingredient.
        plan.Work(_ => 0, _ => 0, item => item != "stew" || stewRuns, _ => reaches);
        Assert.Equal(bones, plan.Need("bone"));
    }
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace ConveyorBelts
{
    /// <summary>
    ///  A cookbook order made concrete: what it stocks, how far each ingredient sits below those, and
    ///  the list worked biggest first.
    /// </summary>
    internal sealed class MealPlan
    {
        /// <summary>
        ///  How deep an order goes at most.
        /// </summary>
        internal const int MaxDepth = 8;

        private readonly Func<string, Meal> _stepOf;
        private readonly Dictionary<string, int> _depth = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _own = new Dictionary<string, int>();
        private readonly Dictionary<string, int> _parents = new Dictionary<string, int>();
        /// <summary>
        ///  The cards' meals, biggest first: a meal comes before the meals it is an ingredient of.
        /// </summary>
        public readonly List<string> Order = new List<string>();
        /// <summary>
        ///  The ingredients some planned meal takes, and so has to be made, once some cook has what
        ///  they take.
        /// </summary>
        public readonly HashSet<string> Taken = new HashSet<string>();

        public MealPlan(IEnumerable<CookbookList.Card> cards, Func<string, Meal> stepOf)
        {
            _stepOf = stepOf;
            foreach (CookbookList.Card card in cards)
            {
                if (stepOf(card.Meal) is null)
                {
                    continue;
                }
                _own[card.Meal] = card.Stock;
                Walk(card.Meal, 0);
                List<string> rank = new List<string> { card.Meal };
                // Breadth-first from the card's meal, so a meal enters Order before its
                // ingredients; Contains keeps the first place a shared meal got.
                for (int depth = 0; rank.Count > 0 && depth <= MaxDepth; depth++)
                {
                    List<string> next = new List<string>();
                    foreach (string meal in rank.Where(meal => !Order.Contains(meal)))
                    {
                        Order.Add(meal);
                        next.AddRange(MadeInputs(meal).Select(input => input.Item));
                    }
                    rank = next;
                }
            }
        }

        private IEnumerable<(string Item, int Get)> MadeInputs(string item)
        {
            return _stepOf(item).Inputs.Where(input => _stepOf(input.Item) is not null);
        }

        private void Walk(string item, int depth)
        {
            // A deeper path to a meal overwrites its depth, while an equal or shallower one stops;
            // MaxDepth bounds the recursion even for a cyclic recipe.
            if (depth > MaxDepth || (_depth.TryGetValue(item, out int seen) && seen >= depth))
            {
                return;
            }
            _depth[item] = depth;
            foreach ((string input, _) in MadeInputs(item))
            {
                Taken.Add(input);
                Walk(input, depth + 1);
            }
        }

        public bool Plans(string item)
        {
            return item != null && _depth.ContainsKey(item);
        }

        public int Own(string item)
        {
            return item != null && _own.TryGetValue(item, out int own) ? own : 0;
        }

        public int Parents(string item)
        {
            return item != null && _parents.TryGetValue(item, out int asked) ? asked : 0;
        }

        /// <summary>
        ///  What a meal is asked for in all: its own keep, and what the rest make of it once what they
        ///  hold is counted.
        /// </summary>
        public int Need(string item)
        {
            return Own(item) + Parents(item);
        }

        /// <summary>
        ///  Works the list top down. A meal needs what its own keep asks of it, taken away from what
        ///  it holds and what a rail fills it with, and what the meals above it left it ask of it.
        /// </summary>
        /// <param name="way">What a rail can bring it.</param>
        /// <param name="reaches">Whether an ingredient's demand from the meals above it counts.</param>
        public void Work(
            Func<string, int> holds,
            Func<string, int> way,
            Func<string, bool> runs,
            Func<string, bool> reaches)
        {
            // Parents' demand is rebuilt from zero on each call.
            _parents.Clear();
            // Works shallowest first, so every meal's parents' demand is summed before the meal
            // itself is reached.
            foreach (string item in _depth.OrderBy(pair => pair.Value).Select(pair => pair.Key).ToList())
            {
                if (!runs(item))
                {
                    continue;
                }
                int lack = Own(item)
                    + (Taken.Contains(item) && !reaches(item) ? 0 : Parents(item))
                    - holds(item)
                    - way(item);
                if (lack <= 0)
                {
                    continue;
                }
                Meal meal = _stepOf(item);
                // Rounds up to whole batches: lack 7 with Out 3 gives 3 batches, so each input's
                // demand rises by 3 times its count.
                int times = (lack + meal.Out - 1) / meal.Out;
                foreach ((string input, int get) in MadeInputs(item))
                {
                    _parents[input] = Parents(input) + (times * get);
                }
            }
        }
    }
}

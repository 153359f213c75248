// Stand-in for Jotunn's piece configuration: name, description, where the piece is offered, and its cost.
using System.Collections.Generic;

namespace Jotunn.Configs
{
    public partial class PieceConfig
    {
        public string Name { get; set; }

        public string Description { get; set; }

        public string PieceTable { get; set; }

        public string Category { get; set; }

        public string CraftingStation { get; set; }

        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public void AddRequirement(string item, int amount, bool recover)
        {
            var list = new List<RequirementConfig>(Requirements ?? new RequirementConfig[0]);
            list.Add(new RequirementConfig { Item = item, Amount = amount, Recover = recover });
            Requirements = list.ToArray();
        }
    }

    public class RequirementConfig
    {
        public string Item { get; set; }

        public int Amount { get; set; }

        public bool Recover { get; set; }
    }

    public static class PieceTables
    {
        public const string Hammer = "Hammer";
    }

    public static class PieceCategories
    {
        public const string Misc = "Misc";
    }
}

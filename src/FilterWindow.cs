/*
 * Shows an item filter's settings in a window and builds a FilterPart over the filter's list. Ways
 * turns a list into a two-line sentence saying what turns and what goes straight. The filter is
 * looked up again from the piece on every call, so a removed piece gives an empty sentence instead
 * of an error.
 */
using UnityEngine;

namespace ConveyorBelts;

public class FilterWindow : SettingsWindow
{
    private const float Width = 760f, Height = 600f;

    /// <summary>
    /// Any open filter page is closed before the window opens. The window is keyed on the piece's
    /// ZNetView, not on the filter component.
    /// </summary>
    public static void Open(ItemFilter filter) { FilterPart.ClosePage(); Open<FilterWindow>(filter.GetComponent<ZNetView>()); }
    protected override string Title => "Item filter";
    protected override Vector2 Size => new(Width, Height);
    /// <summary>
    /// Null once the piece is gone, which is why Ways checks it first.
    /// </summary>
    private ItemFilter Filter => !Piece ? null : Piece.GetComponent<ItemFilter>();

    protected override void BuildContent(Transform root)
    {
        new FilterPart(Filter.List, "filter", true, Ways).Build(this, root, 30, 60, 300, 360, 370);
    }

    /// A plain reading of the two lists, spelled out here rather than in the part because the part
    /// runs both directions through one piece of code and a sentence needs a direction.
    private string Ways(System.Collections.Generic.List<string> list)
    {
        if (!Filter) return "";
        // A negative Side reads as left; zero or positive reads as right.
        string turn = Filter.Side < 0 ? "left" : "right";
        string whatTurns, whatGoes;
        if (list.Count == 0)
        {
            whatTurns = "nothing";
            whatGoes = "everything";
        }
        else
        {
            string names = string.Join(", ", System.Linq.Enumerable.Select(list, Filter.List.EntryName));
            bool anyItem = System.Linq.Enumerable.Any(list, e => !e.StartsWith("c:"));
            // Entries starting with "c:" are treated as creatures in the sentence; all other
            // entries are treated as items.
            bool anyCreature = System.Linq.Enumerable.Any(list, e => e.StartsWith("c:"));
            if (!Filter.Swapped)
            {
                whatTurns = names;
                whatGoes = "everything else";
            }
            else
            {
                // When swapped, the listed entries go straight and the rest turn. For example, a
                // list holding only one "c:" entry gives "Turns: all other creatures" and "Goes
                // straight: that creature, and all items".
                var rest = new System.Collections.Generic.List<string>();
                if (anyItem)
                    rest.Add("all other items");
                if (anyCreature)
                    rest.Add("all other creatures");
                whatTurns = string.Join(" and ", rest);
                whatGoes = names + (anyItem ? "" : ", and all items") + (anyCreature ? "" : ", and all creatures");
            }
        }
        return $"<color=#ffb75c>Turns {turn}:</color> {whatTurns}.\n<color=#ffb75c>Goes straight:</color> {whatGoes}.";
    }
}

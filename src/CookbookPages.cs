/*
 * Shows the meals from the network object's list text on the book's icon renderers. The list is
 * re-parsed only when the text changes. The first renderer is drawn larger, and renderers past the
 * list's end are hidden. Because _shown starts null, the first valid frame always runs, even for
 * an empty list.
 */
using UnityEngine;

namespace ConveyorBelts
{
    /// <summary>
    /// The cookbook's inside pages: a little picture of each meal on the list, the first one big.
    /// </summary>
    public class CookbookPages : MonoBehaviour
    {
        public SpriteRenderer[] Icons;

        private const float BigIcon = 0.11f;
        private const float SmallIcon = 0.06f;

        private ZNetView _nview;
        private string _shown;

        private void Awake() => _nview = GetComponent<ZNetView>();

        private void Update()
        {
            if (!_nview || !_nview.IsValid() || Icons == null) return;
            var text = _nview.GetZDO().GetString(Cookbook.ListKey, "");
            if (text == _shown) return;
            _shown = text;
            var cards = CookbookList.Parse(text).Cards;
            for (var i = 0; i < Icons.Length; i++)
            {
                var icon = Icons[i];
                if (!icon) continue;
                var sprite = i < cards.Count ? Meals.Icon(cards[i].Meal) : null;
                icon.sprite = sprite;
                icon.enabled = sprite;
                if (sprite)
                {
                    var size = i == 0 ? BigIcon : SmallIcon;
                    // Scales so the sprite's longer side spans the target size. A sprite 0.64 wide
                    // in slot 0 gets 0.11 / 0.64 ≈ 0.17. The 0.01 floor keeps a zero-size sprite
                    // from dividing by zero.
                    icon.transform.localScale =
                        Vector3.one * (size / Mathf.Max(0.01f, Mathf.Max(sprite.bounds.size.x, sprite.bounds.size.y)));
                }
            }
        }
    }
}

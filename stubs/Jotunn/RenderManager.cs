// Stand-in for Jotunn's RenderManager: renders a prefab into an icon; nothing is drawn here, so the icon is blank.
using UnityEngine;

namespace Jotunn.Managers
{
    public class RenderManager
    {
        public static readonly Quaternion IsometricRotation = Quaternion.Euler(30f, 45f, 0f);

        public static RenderManager Instance { get; } = new RenderManager();

        public Sprite Render(GameObject target, Quaternion rotation)
        {
            if (!target)
            {
                return null;
            }
            return new Sprite { name = target.name + "_icon" };
        }
    }
}

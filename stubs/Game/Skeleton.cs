// Stand-in for the game (Valheim): type declarations (members live in the files beside this).
using UnityEngine;

public partial interface Hoverable { }
public partial interface Interactable { }
public partial class Character : MonoBehaviour { }
public partial class Humanoid : Character { }
public partial class Player : Humanoid { }
public partial class ItemDrop : MonoBehaviour { }
public partial class Piece : MonoBehaviour { }
public partial class Container : MonoBehaviour { }
public partial class CookingStation : MonoBehaviour { }
public partial class CraftingStation : MonoBehaviour { }
public partial class Fermenter : MonoBehaviour { }
public partial class Smelter : MonoBehaviour { }
public partial class Fireplace : MonoBehaviour { }
public partial class WearNTear : MonoBehaviour { }
public partial class PrivateArea : MonoBehaviour { }
public partial class Heightmap : MonoBehaviour { }
public partial class ZNetView : MonoBehaviour { }
public partial class ZNetScene : MonoBehaviour { }
public partial class ZNet : MonoBehaviour { }
public partial class ObjectDB : MonoBehaviour { }
public partial class ZDO { }
public partial struct ZDOID { }
public partial class ZPackage { }
public partial class ZRoutedRpc { }
public partial class ZDOMan { }
public partial class Inventory { }
public partial class EffectList { }

// src names it in a using line and takes nothing from it; a type keeps the namespace.
namespace GUIFramework
{
    internal static class Marker { }
}

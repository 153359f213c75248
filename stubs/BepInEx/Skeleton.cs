// Stand-in for BepInEx: type declarations (members live in the files beside this).
namespace BepInEx
{
    public abstract partial class BaseUnityPlugin : UnityEngine.MonoBehaviour { }
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public partial class BepInPlugin : System.Attribute { }
    [System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
    public partial class BepInDependency : System.Attribute { }
}

namespace BepInEx.Configuration
{
    public partial class ConfigFile { }
    public abstract partial class ConfigEntryBase { }
    public sealed partial class ConfigEntry<T> : ConfigEntryBase { }
}

// Stand-in for Jotunn: type declarations (members live in the files beside this).
namespace Jotunn
{
    public static partial class Logger { }
    public partial class Main { }
}

namespace Jotunn.Entities
{
    public partial class CustomPiece { }
    public abstract partial class ConsoleCommand { }
}

namespace Jotunn.Configs
{
    public partial class PieceConfig { }
}

namespace Jotunn.Managers
{
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, VersionCheckOnly, EveryoneMustHaveMod, ClientMustHaveMod, ServerMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }
    [System.AttributeUsage(System.AttributeTargets.Class)]
    public partial class NetworkCompatibility : System.Attribute { }
}

// src names these two in using lines and takes nothing from them; a type keeps each namespace.
namespace Jotunn.Extensions { internal static class Marker { } }
namespace Jotunn.GUI { internal static class Marker { } }

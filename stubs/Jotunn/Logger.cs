// Stand-in for Jotunn's Logger and Main: the shared log of the mods built on Jotunn, and Jotunn's own id.
namespace Jotunn
{
    public static partial class Logger
    {
        private const string Source = "Jotunn";

        public static void LogDebug(object data)
        {
            BepInEx.Logging.LogLines.Write("Debug", Source, data);
        }

        public static void LogInfo(object data)
        {
            BepInEx.Logging.LogLines.Write("Info", Source, data);
        }

        public static void LogWarning(object data)
        {
            BepInEx.Logging.LogLines.Write("Warning", Source, data);
        }

        public static void LogError(object data)
        {
            BepInEx.Logging.LogLines.Write("Error", Source, data);
        }
    }

    public partial class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

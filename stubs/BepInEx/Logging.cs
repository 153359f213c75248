// Stand-in for BepInEx's logging: a named log source whose lines go to standard output as they come.
namespace BepInEx.Logging
{
    public class ManualLogSource
    {
        public ManualLogSource(string sourceName)
        {
            SourceName = sourceName;
        }

        public string SourceName { get; }

        public void LogInfo(object data)
        {
            LogLines.Write("Info", SourceName, data);
        }
    }

    internal static class LogLines
    {
        private static readonly object Gate = new object();

        internal static void Write(string level, string source, object data)
        {
            lock (Gate)
            {
                System.Console.Out.WriteLine("[" + level + ": " + source + "] " + data);
                System.Console.Out.Flush();
            }
        }
    }
}

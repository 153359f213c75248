// Stand-in for BepInEx's plug-in base class and attributes: the plug-in's identity, settings file and log.
using BepInEx.Configuration;
using BepInEx.Logging;

namespace BepInEx
{
    public abstract partial class BaseUnityPlugin
    {
        private ConfigFile config;
        private ManualLogSource logger;

        public ConfigFile Config
        {
            get
            {
                if (config == null)
                {
                    // The path starts at the working directory here; BepInEx takes its config
                    // folder from its own paths.
                    string file = System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "BepInEx", "config", Metadata.GUID + ".cfg");
                    config = new ConfigFile(file, false);
                }
                return config;
            }
        }

        protected ManualLogSource Logger
        {
            get
            {
                if (logger == null)
                {
                    logger = new ManualLogSource(Metadata.Name);
                }
                return logger;
            }
        }

        private BepInPlugin Metadata
        {
            get
            {
                var attribute = (BepInPlugin)System.Attribute.GetCustomAttribute(GetType(), typeof(BepInPlugin));
                if (attribute == null)
                {
                    throw new System.InvalidOperationException(GetType().FullName + " has no BepInPlugin attribute");
                }
                return attribute;
            }
        }
    }

    public partial class BepInPlugin
    {
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            // A version that does not parse throws here; BepInEx keeps a null Version.
            this.Version = System.Version.Parse(Version);
        }

        public string GUID { get; }

        public string Name { get; }

        public System.Version Version { get; }
    }

    public partial class BepInDependency
    {
        public BepInDependency(string DependencyGUID)
        {
            this.DependencyGUID = DependencyGUID;
        }

        public string DependencyGUID { get; }
    }
}

using System;
using BepInEx.Configuration;

namespace ConveyorBelts
{
    /// <summary>One-off edits of the plugin's own data, each writing the setting named for it once;
    /// the settings are hidden from the configuration manager.</summary>
    internal static class Migration
    {
        /// <summary>Runs an edit once, writing the setting named for it when it has finished.</summary>
        public static void Once(ConfigFile config, string section, string key, string description, Action migrate)
        {
            // The flag defaults to false, so an edit runs on the first start and on any start
            // where the setting is missing.
            var flag = config.Bind(section, key, false, new ConfigDescription(description, null,
                new ConfigurationManagerAttributes { Browsable = false }));
            if (flag.Value)
                return;
            // The flag is written only after the edit returns; an edit that throws runs again on
            // the next start.
            migrate();
            flag.Value = true;
        }

    }
}

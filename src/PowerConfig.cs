/*
 * Defines the admin-only settings for the power each kind of piece takes and the power a mill
 * gives. CostOf answers cost queries from these settings. The costs live in a dictionary keyed by
 * PowerKind plus a three-slot array for upgrader levels. Changing any of these entries marks the
 * power network dirty. Bind also runs two cleanups: a once-per-file reset of the old upgrader
 * costs, and removal of orphaned cost entries from the old section.
 */
using System.Collections.Generic;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ConveyorBelts
{
    internal static class PowerConfig
    {
        public static ConfigEntry<int> MillOutput;
        /// <summary>
        /// Holds one entry per kind passed to Cost. Kinds that are never passed, such as Upgrader,
        /// have no entry here.
        /// </summary>
        private static readonly Dictionary<PowerKind, ConfigEntry<float>> Costs =
            new Dictionary<PowerKind, ConfigEntry<float>>();
        /// <summary>
        /// Indexed by level minus one, for levels 1 to 3.
        /// </summary>
        private static readonly ConfigEntry<float>[] UpgraderCosts = new ConfigEntry<float>[3];

        private const string CostSection = "Power costs";

        public static void Bind(ConfigFile config)
        {
            // the power each kind of piece takes, in units of power
            Cost(config, PowerKind.Belt, 1f,
                "2 m of straight belt (a 1 m belt takes half, a 4 m belt twice this)");
            Cost(config, PowerKind.Ramp, 1f, "ramp");
            Cost(config, PowerKind.Corner, 1f, "corner");
            Cost(config, PowerKind.DropFloor, 1f, "drop floor (all the drop floor tiles that touch each other count once)");
            Cost(config, PowerKind.ItemFilter, 2f, "item filter");
            Cost(config, PowerKind.Grinder, 8f, "grinder");
            Cost(config, PowerKind.PowerMill, 0f, "power mill");
            Cost(config, PowerKind.Link, 3f, "link");
            // Overrides the default key, so the trash box is stored as "TrashSlotCost" rather than
            // "TrashBoxCost".
            Cost(config, PowerKind.TrashBox, 0f, "trash box (the trash slot on a link)", "TrashSlotCost");
            Cost(config, PowerKind.RopeDrivePost, 0f, "rope-drive post");
            Cost(config, PowerKind.TrashBin, 0f, "trash bin");
            Cost(config, PowerKind.Cookbook, 0f, "cookbook");
            // upgrader: one cost per level
            for (int level = 1; level <= 3; level++)
            {
                UpgraderCosts[level - 1] = Bind(config, "UpgraderCost" + level, 0f,
                    "level " + level + " upgrader");
            }
            // This must run after the loop has filled UpgraderCosts, because the reset reads and
            // writes those entries.
            ResetOldUpgraderCosts(config);

            // An integer setting from 0 to 1000 with a default of 20, in the [Power] section
            // rather than [Power costs].
            MillOutput = config.Bind("Power", "PowerMillOutput", 20,
                new ConfigDescription("Power one power mill gives.",
                    new AcceptableValueRange<int>(0, 1000),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // applied at once when an admin changes it on a live server
            MillOutput.SettingChanged += delegate { PowerNetwork.MarkDirty(); };

            DropOldCosts(config);
        }

        static void Cost(ConfigFile config, PowerKind kind, float value, string what,
            string key = null)
        {
            // The default key is the kind's enum name plus "Cost", so PowerKind.Grinder becomes
            // "GrinderCost".
            Costs[kind] = Bind(config, key ?? kind + "Cost", value, what);
        }

        static ConfigEntry<float> Bind(ConfigFile config, string key, float value, string what)
        {
            var entry = config.Bind(CostSection, key, value,
                new ConfigDescription("Power one " + what + " takes.",
                    new AcceptableValueRange<float>(0f, 1000f),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // applied at once when an admin changes it on a live server
            entry.SettingChanged += delegate { PowerNetwork.MarkDirty(); };
            return entry;
        }

        // The upgrader costs of 0.4.0 (4, 8 and 16) are set to 0 once per
        // config file: upgraders take no power now.
        static void ResetOldUpgraderCosts(ConfigFile config)
        {
            Migration.Once(config, CostSection, "UpgraderCostsReset",
                "Set by the mod once it has set the upgrader costs of 0.4.0 (4, 8 and 16) to 0.", () =>
            {
                int reset = 0;
                for (int level = 1; level <= 3; level++)
                {
                    // 4 * (1 << (level - 1)) gives 4, 8 and 16 for levels 1, 2 and 3. Only a value
                    // still equal to the old default is zeroed, so a cost the user chose is kept.
                    if (Mathf.Approximately(UpgraderCosts[level - 1].Value, 4f * (1 << (level - 1))))
                    {
                        UpgraderCosts[level - 1].Value = 0f;
                        reset++;
                    }
                }
                if (reset > 0)
                {
                    Jotunn.Logger.LogInfo("Power costs: set " + reset + " upgrader costs of 0.4.0 to 0; upgraders take no power now");
                }
            });
        }

        // Orphaned cost entries of the old [Power] section are removed from
        // the file; the costs now live in [Power costs].
        static void DropOldCosts(ConfigFile config)
        {
            // Reads BepInEx's non-public OrphanedEntries by reflection. These are entries present
            // in the file that no Bind call claimed.
            var orphaned = AccessTools.Property(typeof(ConfigFile), "OrphanedEntries")
                ?.GetValue(config, null) as Dictionary<ConfigDefinition, string>;
            if (orphaned == null)
            {
                return; // BepInEx changed its API; nothing to clean up
            }
            int dropped = 0;
            // Loops over a copy of the keys, because removing from the dictionary while
            // enumerating it would throw.
            foreach (ConfigDefinition d in new List<ConfigDefinition>(orphaned.Keys))
            {
                // Matches a key such as "GrinderCost" left in [Power]. PowerMillOutput is bound,
                // so it is not orphaned, and it does not end in "Cost".
                if (d.Section == "Power" && d.Key.EndsWith("Cost") && orphaned.Remove(d))
                {
                    dropped++;
                }
            }
            if (dropped == 0)
            {
                return;
            }
            // Saves only when something was dropped, rewriting the file without the removed
            // entries.
            config.Save();
            Jotunn.Logger.LogInfo("Power costs: dropped " + dropped + " old [Power] cost entries; the costs now live in [" + CostSection + "]");
        }

        public static float CostOf(PowerNode node)
        {
            if (node.Kind == PowerKind.Upgrader)
            {
                // The level is clamped to 1 through 3, so level 0 uses the level-1 cost and level
                // 5 uses the level-3 cost.
                return UpgraderCosts[Mathf.Clamp(node.Level, 1, 3) - 1].Value;
            }
            // A kind with no bound entry costs nothing.
            return Costs.TryGetValue(node.Kind, out var entry) ? entry.Value : 0f;
        }
    }
}

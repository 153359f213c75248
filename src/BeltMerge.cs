using BepInEx.Configuration;

namespace ConveyorBelts;

/// <summary>
/// The toggle for the merger hold. When on, a merger holds the item under it while the items of the
/// same kind behind it ride up and stack into it, so far fewer items ride. Off, mergers hold nothing
/// and every item rides on its own.
/// </summary>
internal static class BeltMerge
{
    /// <summary>Turns on merging items at a merger instead of letting each one ride.</summary>
    public static ConfigEntry<bool>? Items;

    /// <summary>
    /// With the config not yet bound, merging reads as off.
    /// </summary>
    public static bool On => Items != null && Items.Value;

    /// <summary>
    /// Bind to a config file; call once at plugin load.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        // Only admins can change this setting.
        Items = config.Bind("Belts", "MergeItems", true, new ConfigDescription("On: a merger holds the item under it while items of the same kind behind it ride up and stack into it, so fewer items ride and the game runs faster. Off: mergers hold nothing, and every item rides on its own.", null, new ConfigurationManagerAttributes { IsAdminOnly = true }));
    }
}

/*
 * Binds one client-side setting, off by default, that decides whether auto-pickup takes items
 * riding on belts and similar pieces.
 */
using BepInEx.Configuration;

namespace ConveyorBelts
{
    internal static class BeltPickup
    {
        public static ConfigEntry<bool> FromBelts;

        public static void Bind(ConfigFile config)
        {
            FromBelts = config.Bind("Pickup", "AutoPickupFromBelts", false,
                "Off: your auto-pickup leaves items alone that ride on a belt, ramp, corner, item filter, " +
                "grinder or link. E still picks them up. On: it takes them, as in vanilla. Only your own game reads this.");
        }
    }
}

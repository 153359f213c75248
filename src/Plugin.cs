/*
 * Entry point of the mod. Awake subscribes piece registration to the moment vanilla prefabs become
 * available, then has each feature bind its settings and apply its patches through one Harmony
 * instance. Update ticks the rope drives and then the power network every frame. RegisterPieces
 * unsubscribes itself first, so the pieces are registered once even if the event is raised again.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;

namespace ConveyorBelts
{
    /// <summary>
    /// Jotunn's network check requires every peer to run this mod, with versions matching down to
    /// the minor number.
    /// </summary>
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    public class Plugin : BaseUnityPlugin
    {
        public const string PluginGuid = "com.galrevo.conveyorbelts";
        public const string PluginName = "ConveyorBelts";
        public const string PluginVersion = "0.7.0";

        private void Awake()
        {
            Logger.LogInfo(PluginName + " " + PluginVersion + " loaded");

            // The pieces are built from vanilla prefabs, so they are registered
            // once those are available.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPieces;

            // Every patch goes through this single Harmony instance, identified by the plugin
            // GUID.
            var harmony = new Harmony(PluginGuid);
            LinkSnap.Bind(Config);
            Link.Patch(harmony);
            KitchenLink.Patch(harmony);
            StationSnap.Bind(Config);
            StationSnap.Patch(harmony);
            ChestPortal.Bind(Config);
            ChestPortal.Patch(harmony);
            ChestPortalSnap.Patch(harmony);
            Grinder.Patch(harmony);
            TrashBin.Patch(harmony);
            BeltPickup.Bind(Config);
            Hands.Init(gameObject);
            Runs.Patch(harmony);
            CheapDraw.Patch(harmony);
            // Added to the plugin's own GameObject, so its Unity callbacks run for as long as the
            // plugin lives.
            gameObject.AddComponent<RunDriver>();
            BeltMerge.Bind(Config);
            BeltFull.Patch(harmony);
            PowerConfig.Bind(Config);
            UpgraderConfig.Bind(Config);
            RopeDrive.Bind(Config);
            BeltLook.Bind(Config);
            Recipes.Bind(Config);
        }

        private void Update()
        {
            RopeDrive.Tick();
            PowerNetwork.Tick();
        }

        private void RegisterPieces()
        {
            // Removing the handler before registering means a later raise of the event cannot
            // register the pieces twice.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPieces;
            BeltPiece.Register();
            LinkSnap.AddSnapPoints();
            DropFloorPiece.Register();
            PowerMillPiece.Register();
            RopeDrivePostPiece.Register();
            TrashPieces.Register();
            MergerPiece.Register();
            UpgraderPiece.Register();
            ChestPortalPiece.Register();
            CookbookPiece.Register();
        }
    }
}

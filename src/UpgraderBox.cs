using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace ConveyorBelts
{
    /// <summary>
    /// The upgrader's look: its core turns and its light pulses.
    /// </summary>
    public class UpgraderBox : MonoBehaviour
    {
        public Transform Core;
        public Light Pulse;
        private float _angle;
        private float _time;
        private float _base;

        private void Start()
        {
            if (Pulse) _base = Pulse.intensity;
        }

        private void Update()
        {
            // 60 degrees per second, wrapped to stay in range over a long session.
            _angle = Mathf.Repeat(_angle + 60f * Time.deltaTime, 360f);
            _time += Time.deltaTime;
            if (Core) Core.localRotation = Quaternion.Euler(0.0f, _angle, 0.0f);
            // The light swings 20% above and below its starting intensity, about one cycle each
            // 2.1 s.
            if (Pulse) Pulse.intensity = _base * (1f + 0.2f * Mathf.Sin(_time * 3f));
        }
    }

    /// <summary>
    /// The upgraders' settings: how many pieces one boosts, and how much faster each level makes
    /// them. Its costs are in PowerConfig.
    /// </summary>
    internal static class UpgraderConfig
    {
        public static ConfigEntry<int> Pieces;
        /// <summary>
        /// Indexed by upgrader level minus one, levels 1 to 3.
        /// </summary>
        private static readonly ConfigEntry<float>[] Boosts = new ConfigEntry<float>[3];
        private static readonly float[] Defaults = { 1.25f, 1.5f, 2f };

        public static void Bind(ConfigFile config)
        {
            Pieces = config.Bind("Power", "UpgraderPieces", 8,
                new ConfigDescription("The most pieces one upgrader boosts.",
                    new AcceptableValueRange<int>(1, 100),
                    new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // applied at once when an admin changes it on a live server
            Pieces.SettingChanged += delegate { PowerNetwork.MarkDirty(); };
            for (int level = 1; level <= 3; level++)
            {
                // No key in [Power] may end in "Cost": PowerConfig drops those as old entries.
                Boosts[level - 1] = config.Bind("Power", "UpgraderBoost" + level, Defaults[level - 1],
                    new ConfigDescription("How many times as fast a level " + level + " upgrader makes the pieces it boosts.",
                        new AcceptableValueRange<float>(1f, 10f),
                        new ConfigurationManagerAttributes { IsAdminOnly = true }));
                Boosts[level - 1].SettingChanged += delegate { PowerNetwork.MarkDirty(); };
            }
        }

        // Levels out of range are clamped, as PowerConfig does for the costs.
        public static float Boost(int level) => Boosts[Mathf.Clamp(level, 1, 3) - 1].Value;
    }

    /// <summary>
    /// The three upgraders: a foot with a box on it whose core turns in a pulsing light.
    /// </summary>
    internal static class UpgraderPiece
    {
        private const float BoxHeight = 0.6f;
        private static readonly Color[] Glow =
        {
            new Color(0.4f, 0.8f, 1f), new Color(0.5f, 1f, 0.5f), new Color(1f, 0.6f, 0.2f)
        };

        public static void Register()
        {
            if (!PieceBuilder.Beam(out Mesh box, out Material[] wood))
            {
                Jotunn.Logger.LogError("Upgrader not registered: a vanilla part is missing (see warnings above)");
                return;
            }
            for (int level = 1; level <= 3; level++) Add(level, box, wood);
        }

        private static void Add(int level, Mesh box, Material[] wood)
        {
            CustomPiece piece = PieceBuilder.New(Prefabs.Upgrader(level), "Upgrader " + level,
                "Makes the nearest pieces of its power network run " + UpgraderConfig.Boost(level).ToString("0.##")
                + " times as fast, up to " + UpgraderConfig.Pieces.Value + " pieces.");
            GameObject prefab = piece.PiecePrefab;
            Transform root = prefab.transform;
            Transform col = PieceBuilder.Strip(prefab);
            PieceBuilder.SetBox(col, new Vector3(0, BoxHeight / 2, 0), Quaternion.identity, new Vector3(1, BoxHeight, 1));

            var look = new GameObject("Upgrader").transform;
            look.SetParent(root, false);
            PieceBuilder.Foot(look, box, wood);
            // Four corner posts and a lid, open between them so the core shows.
            foreach (float x in new[] { -0.4f, 0.4f })
                foreach (float z in new[] { -0.4f, 0.4f })
                    PieceBuilder.Box(look, "post", box, wood, new Vector3(x, BoxHeight / 2, z), new Vector3(0.1f, BoxHeight, 0.1f));
            PieceBuilder.Box(look, "lid", box, wood, new Vector3(0, BoxHeight - 0.03f, 0), new Vector3(0.9f, 0.06f, 0.9f));

            // The core is tinted by level, and one band a level tells them apart.
            var glow = new[] { new Material(wood[0]) { name = "conveyorupgrader_core" + level, color = Glow[level - 1] } };
            var core = new GameObject("core").transform;
            core.SetParent(look, false);
            core.localPosition = new Vector3(0, PieceBuilder.FootHeight + 0.15f, 0);
            PieceBuilder.Box(core, "core", box, glow, Vector3.zero, new Vector3(0.3f, 0.3f, 0.3f));
            for (int i = 0; i < level; i++)
                PieceBuilder.Box(core, "band", box, wood, new Vector3(0, 0.1f * (i - (level - 1) / 2f), 0), new Vector3(0.32f, 0.03f, 0.32f));

            var pulse = new GameObject("pulse").AddComponent<Light>();
            pulse.transform.SetParent(look, false);
            pulse.transform.localPosition = core.localPosition;
            pulse.type = LightType.Point; pulse.color = Glow[level - 1];
            pulse.range = 1.5f; pulse.intensity = 0.8f + 0.4f * level; pulse.shadows = LightShadows.None;

            var upgrader = prefab.AddComponent<UpgraderBox>();
            upgrader.Core = core;
            upgrader.Pulse = pulse;
            // The foot's snap points meet a belt's edge points.
            PieceBuilder.FootSnapPoints(root);
            PowerNode.AddTo(prefab, PowerKind.Upgrader).Level = level;

            PieceBuilder.Add(piece, look);
        }
    }

    /// <summary>
    /// The mark a boosted piece carries: one small block a level of the upgrader boosting it.
    /// </summary>
    internal static class UpgraderLook
    {
        private static Mesh _box;
        private static Material[] _mat;

        public static void SetMark(PowerNode node, int level)
        {
            if (node.Mark) Object.Destroy(node.Mark.gameObject);
            node.Mark = null;
            node.MarkLevel = level;
            if (level <= 0) return;
            if (!_box && !PieceBuilder.Beam(out _box, out _mat)) return;
            var mark = new GameObject("upgrader_mark").transform;
            mark.SetParent(node.transform, false);
            mark.localPosition = new Vector3(0, 0.4f, 0);
            for (int i = 0; i < level; i++)
                PieceBuilder.Box(mark, "mark", _box, _mat, new Vector3(0.12f * (i - (level - 1) / 2f), 0, 0), new Vector3(0.08f, 0.08f, 0.08f));
            node.Mark = mark;
        }
    }
}

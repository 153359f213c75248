/*
 * Ties a built piece into the power grid that PowerNetwork rebuilds. Start registers the piece,
 * and OnDestroy unregisters it. On each rebuild the network reads Kind, Links, snap positions,
 * cost and mill output, then writes back the shared Net object and the boost fields. A boost
 * change comes back through SetSpeed. The hover text combines any status lines from sibling
 * components with the power and boost figures stored here.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace ConveyorBelts
{
    /// <summary>
    /// Kind decides whether a piece can be boosted, whether a drop floor is billed, and whether it
    /// adds mill output or hands out boosts.
    /// </summary>
    public enum PowerKind { Belt, Ramp, Corner, ItemFilter, Grinder, Link, PowerMill, Upgrader, DropFloor, TrashBox, RopeDrivePost, TrashBin, Cookbook }

    // The part that belongs to every conveyor, link and power mill. Whether a
    // conveyor runs is read from the network it is in.
    public class PowerNode : MonoBehaviour, Hoverable
    {
        public PowerKind Kind;
        /// <summary>
        /// A linked piece joins this piece's network at any distance; destroyed or unregistered
        /// entries are skipped during a rebuild.
        /// </summary>
        public readonly List<PowerNode> Links = new List<PowerNode>();

        // Scales what this piece uses from its network.
        public float CostScale = 1f;

        // What a power mill generates before its boost.
        public float Output;

        // The upgrader boosting this piece, the boost it gives, how many steps away
        // it is, and for an upgrader how many pieces it is boosting.
        public PowerNode BoostedBy;
        /// <summary>
        /// Reset to 1 on every rebuild before upgraders are assigned, so a piece that loses its
        /// upgrader drops back to normal speed.
        /// </summary>
        public float Boost = 1f;
        public int Steps;
        /// <summary>
        /// Never exceeds UpgraderConfig.Pieces.Value, because further pieces are skipped once an
        /// upgrader reaches that cap.
        /// </summary>
        public int Boosting;

        // An upgrader's level, and the level and mark shown on this piece.
        public int Level;
        /// <summary>
        /// The rebuild calls UpgraderLook.SetMark only when this differs from the boosting
        /// upgrader's level, or from 0 when none boosts this piece.
        /// </summary>
        public int MarkLevel;
        internal Transform Mark;

        /// <summary>
        /// Every node in a group holds the same Network instance, and each rebuild replaces it. It
        /// stays null until the first rebuild after registration.
        /// </summary>
        internal PowerNetwork.Network Net;

        private Transform[] _snapPoints;
        private ZNetView _nview;
        private string _name;

        public static PowerNode AddTo(GameObject prefab, PowerKind kind)
        {
            var node = prefab.AddComponent<PowerNode>();
            node.Kind = kind;
            return node;
        }

        public bool Powered => Net != null && Net.Powered;

        private void Awake()
        {
            _nview = GetComponent<ZNetView>();
            var list = new List<Transform>();
            // Inactive children are included, so hidden snap points still count for touching.
            foreach (var t in GetComponentsInChildren<Transform>(true))
                if (t.CompareTag("snappoint")) list.Add(t);
            _snapPoints = list.ToArray();
            var piece = GetComponent<Piece>();
            _name = piece ? piece.m_name : name;
        }

        private void Start()
        {
            // A piece without a valid net view never registers, so Net stays null and Powered
            // stays false.
            if (_nview && _nview.IsValid()) PowerNetwork.Add(this);
        }

        /// <summary>
        /// Removing a node that was never added does not mark the grid dirty.
        /// </summary>
        private void OnDestroy() => PowerNetwork.Remove(this);

        // Belt speed follows the boost.
        internal void SetSpeed()
        {
            var belt = GetComponent<BeltMover>();
            // For example, a boost of 1.5 runs the belt at 1.5 times BeltPiece.Speed; pieces
            // without a BeltMover are unaffected.
            if (belt) belt.Speed = BeltPiece.Speed * Boost;
        }

        internal Vector3[] SnapPositions()
        {
            var result = new Vector3[_snapPoints.Length];
            for (int i = 0; i < result.Length; i++) result[i] = _snapPoints[i].position;
            return result;
        }

        // Shown when looking at the piece.
        public string StatusLine()
        {
            if (Net == null) return "Power: not in a network yet";
            string status = BoostLine() + "Power: " + Number(Net.Used) + " used / " + Number(Net.Given) + " given";
            if (Net.Powered) return status;
            // The missing-mill message is checked before the shortfall message, because a network
            // with no mill always gives 0.
            if (Net.Mills == 0)
                return status + "\n<color=orange>Stopped: no power mill in this network</color>";
            return status + "\n<color=orange>Stopped: not enough power. Add a power mill or remove a piece.</color>";
        }

        private string BoostLine()
        {
            if (Kind == PowerKind.Upgrader)
                return "Boosts " + Boosting + " of " + UpgraderConfig.Pieces.Value + " pieces: " + Times(UpgraderConfig.Boost(Level)) + " times as fast\n";
            if (!BoostedBy) return "";
            return "Boosted by a level " + BoostedBy.Level + " upgrader: " + Times(Boost) + " times as fast\n";
        }

        internal static string Times(float boost) => boost.ToString("0.##", CultureInfo.InvariantCulture);

        /// <summary>
        /// One decimal in invariant culture, so 12.34 is shown as 12.3.
        /// </summary>
        internal static string Number(float power) => power.ToString("0.#", CultureInfo.InvariantCulture);

        public string GetHoverText()
        {
            string text = Localization.instance.Localize(_name);
            var mill = GetComponent<PowerMill>();
            if (mill) text += "\n" + mill.StatusLine();
            var drive = GetComponent<RopeDrivePost>();
            if (drive) text += "\n" + drive.StatusLine();
            var kitchen = GetComponent<KitchenLink>();
            if (kitchen) text += "\n" + kitchen.StatusLine();
            var cookbook = GetComponent<Cookbook>();
            if (cookbook) text += "\n" + cookbook.StatusLine();
            text += "\n" + StatusLine();
            if (GetComponent<Link>()) text += Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Settings");
            if (cookbook) text += Localization.instance.Localize("\n[<color=yellow><b>$KEY_Use</b></color>] Meals");
            // The rope drive's key hints always come last, after the network status and the use
            // prompts.
            return drive ? text + "\n" + drive.KeyHints() : text;
        }

        public string GetHoverName() => Localization.instance.Localize(_name);

        public float GetHoverOffset() => 0f;
    }
}

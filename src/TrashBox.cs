/*
 * Gives a one-slot Container a hover text and an interaction that opens it like a chest. The hover
 * text reads the slot's item and the attached PowerNode's status line. Kept exposes the prefab
 * name of whatever sits in that slot.
 */
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace ConveyorBelts
{
    /// <summary>
    /// A chest that deletes its overflow.
    /// Its one slot holds the kind of item it keeps.
    /// </summary>
    public class TrashBox : MonoBehaviour, Hoverable, Interactable
    {
        public const string Label = "Trash box";

        #region Box

        private Container _container;
        private PowerNode _power;

        private void Awake()
        {
            _container = GetComponent<Container>();
            _power = GetComponent<PowerNode>();
        }

        public bool Powered => _power && _power.Powered;

        /// <summary>The item in the box's one slot.</summary>
        private ItemDrop.ItemData Slot => _container && _container.GetInventory() != null
            ? _container.GetInventory().GetItemAt(0, 0) : null;
        public string Kept
        {
            get
            {
                ItemDrop.ItemData keep = Slot;
                // Null both when the slot is empty and when its item has no drop prefab.
                return keep == null || !keep.m_dropPrefab ? null : keep.m_dropPrefab.name;
            }
        }

        #region Hover text

        public string GetHoverText()
        {
            // Until the container has an inventory, only the fixed label shows.
            if (!_container || _container.GetInventory() == null) return Label;
            ItemDrop.ItemData keep = Slot;
            string rule = keep == null
                ? "Slot empty: deletes all overflow"
                : $"Keeps {keep.m_shared.m_name}, deletes the rest of the overflow";
            // The status line is added only when a PowerNode is attached.
            return _container.GetHoverText()
                + Localization.instance.Localize("\n" + rule + (_power ? "\n" + _power.StatusLine() : ""));
        }

        public string GetHoverName() => Label;
        public float GetHoverOffset() => 0f;

        #endregion

        /// <summary>Opens the box like a chest.</summary>
        public bool Interact(Humanoid user, bool hold, bool alt) => _container && _container.Interact(user, hold, alt);

        /// <summary>
        /// Using a held item on the box is refused, so items go in through the chest window that
        /// Interact opens.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
        #endregion
    }
}

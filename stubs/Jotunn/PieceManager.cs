// Stand-in for Jotunn's PieceManager: the mods' custom pieces, their costs resolved at registration, and the pieces-registered event.
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PieceManager
    {
        private readonly List<CustomPiece> pieces = new List<CustomPiece>();
        private readonly HashSet<CustomPiece> registered = new HashSet<CustomPiece>();

        public static PieceManager Instance { get; } = new PieceManager();

        public static event Action OnPiecesRegistered;

        /// The custom pieces in the order they were added (for the host's piece list).
        public IReadOnlyList<CustomPiece> Pieces => pieces;

        /// Raised by the host when the game registers pieces: each new piece gets its cost and joins the game's prefabs, then the event fires.
        public static void InvokeOnPiecesRegistered()
        {
            Instance.Register();
            PrefabManager.SafeInvoke(OnPiecesRegistered, nameof(OnPiecesRegistered));
        }

        public bool AddPiece(CustomPiece customPiece)
        {
            if (customPiece == null || !customPiece.PiecePrefab || !customPiece.Piece)
            {
                Logger.LogError("AddPiece: the piece has no prefab or no Piece component");
                return false;
            }
            string name = customPiece.PiecePrefab.name;
            if (pieces.Exists(p => p.PiecePrefab && p.PiecePrefab.name == name))
            {
                Logger.LogWarning("AddPiece: a piece named " + name + " is already added");
                return false;
            }
            pieces.Add(customPiece);
            PrefabManager.Instance.AddPrefab(customPiece.PiecePrefab);
            return true;
        }

        private void Register()
        {
            // Pieces never go into their piece table or category here, unlike Jotunn, so no hammer
            // offers them; only their costs and the network prefab list are set.
            foreach (CustomPiece piece in pieces)
            {
                if (!registered.Add(piece) || !piece.PiecePrefab)
                {
                    continue;
                }
                var costs = new List<Piece.Requirement>();
                foreach (RequirementConfig requirement in piece.PieceConfig.Requirements ?? new RequirementConfig[0])
                {
                    GameObject item = PrefabManager.Instance.GetPrefab(requirement.Item);
                    ItemDrop drop = item ? item.GetComponent<ItemDrop>() : null;
                    if (!drop)
                    {
                        Logger.LogWarning(piece.PiecePrefab.name + ": no item named " + requirement.Item + " for its cost");
                        continue;
                    }
                    costs.Add(new Piece.Requirement { m_resItem = drop, m_amount = requirement.Amount, m_recover = requirement.Recover });
                }
                piece.Piece.m_resources = costs.ToArray();
                if (ZNetScene.instance && !ZNetScene.instance.m_prefabs.Contains(piece.PiecePrefab))
                {
                    ZNetScene.instance.m_prefabs.Add(piece.PiecePrefab);
                }
            }
        }
    }
}

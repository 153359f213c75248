// Stand-in for Jotunn's CustomPiece and ConsoleCommand: a piece cloned from a vanilla prefab, and a command a mod adds to the console.
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn.Entities
{
    public partial class CustomPiece
    {
        public CustomPiece(string name, string baseName, PieceConfig pieceConfig)
        {
            PieceConfig = pieceConfig;
            PiecePrefab = PrefabManager.Instance.CloneInactive(name, baseName);
            if (!PiecePrefab)
            {
                Logger.LogError("CustomPiece " + name + ": no prefab named " + baseName + " to clone");
                return;
            }
            Piece = PiecePrefab.GetComponent<Piece>();
            if (Piece && !string.IsNullOrEmpty(pieceConfig.Name))
            {
                Piece.m_name = pieceConfig.Name;
            }
        }

        public GameObject PiecePrefab { get; }

        public Piece Piece { get; }

        public PieceConfig PieceConfig { get; }
    }

    public abstract partial class ConsoleCommand
    {
        public abstract string Name { get; }

        public abstract string Help { get; }

        public abstract void Run(string[] args);
    }
}

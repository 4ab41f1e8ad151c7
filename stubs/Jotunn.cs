// Stand-in for Jotunn, the modding library, which no registry serves: which mod added a prefab, the
// mods' custom pieces, build menu categories and console commands, as far as the plug-in calls them.
// The host records here what the mods around the plug-in add.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace Jotunn
{
    public static class Main
    {
        public const string ModGuid = "com.jotunn.jotunn";
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced }

    public enum VersionStrictness { None }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public NetworkCompatibilityAttribute(CompatibilityLevel enforceModOnClients, VersionStrictness enforceSameVersion) { }
    }

    public interface IModPrefab
    {
        BepInPlugin SourceMod { get; }
    }

    /// <summary>Tells which mod added a prefab, once enabled.</summary>
    public static class ModQuery
    {
        private static bool enabled;
        private static readonly Dictionary<string, IModPrefab> Prefabs = new();

        public static void Enable() => enabled = true;

        public static IModPrefab GetPrefab(string name) => enabled && Prefabs.TryGetValue(name, out var prefab) ? prefab : null;

        /// <summary>For the host: the mod added this prefab.</summary>
        public static void Add(BepInPlugin mod, GameObject prefab) => Prefabs[prefab.name] = new ModPrefab(mod);

        private sealed record ModPrefab(BepInPlugin SourceMod) : IModPrefab;
    }

    public static class ModRegistry
    {
        public static IEnumerable<CustomPiece> GetPieces() => PieceManager.Instance.Pieces;
    }
}

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>For the host, which plays the mod: Jotunn itself tells the mod from the calling assembly.</summary>
        public CustomPiece(GameObject piecePrefab, BepInPlugin sourceMod)
        {
            PiecePrefab = piecePrefab;
            SourceMod = sourceMod;
        }

        public GameObject PiecePrefab { get; }
        public BepInPlugin SourceMod { get; }
    }

    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args, Terminal context);
    }
}

namespace Jotunn.Managers
{
    public class PieceManager
    {
        public static PieceManager Instance { get; } = new();

        // The build menu has a tab for each category listed here, besides the game's own.
        private readonly Dictionary<string, Piece.PieceCategory> PieceCategories = new();
        internal readonly List<CustomPiece> Pieces = new();

        public void AddPiece(CustomPiece customPiece) => Pieces.Add(customPiece);

        /// <summary>One of the game's categories by its name, else a new one numbered after them, the same for the same name.</summary>
        public Piece.PieceCategory AddPieceCategory(string name)
        {
            if (Enum.IsDefined(typeof(Piece.PieceCategory), name) && Enum.Parse<Piece.PieceCategory>(name) is var own && own < Piece.PieceCategory.Max)
                return own;
            if (!PieceCategories.TryGetValue(name, out var category))
                PieceCategories[name] = category = Piece.PieceCategory.Max + PieceCategories.Count;
            return category;
        }

        /// <summary>For the host: the tab's name of a category.</summary>
        public string CategoryName(Piece.PieceCategory category) =>
            category < Piece.PieceCategory.Max ? category.ToString() : PieceCategories.First(pair => pair.Value == category).Key;
    }

    public class CommandManager
    {
        public static CommandManager Instance { get; } = new();

        public void AddConsoleCommand(ConsoleCommand command) => Terminal.Commands[command.Name] = command.Run;
    }
}

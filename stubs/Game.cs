// Stand-in for the game itself, a host program that is not rebuilt here: its classes in the global
// namespace, holding what the plug-in reads and calls. The host (example/, tests) builds the world with
// them and sets what a player would do: the tool taken out, the piece looked at, the open menus.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture, Max }

    [Flags]
    public enum UsageTagFlags { None = 0, Building = 1, Crafting = 2, Furniture = 4 }

    private static List<Piece> s_allPieces = new();

    public string m_name = "";
    public PieceCategory m_category;
    public UsageTagFlags m_usage;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => s_allPieces.Add(this);
}

public class PieceTable : MonoBehaviour
{
    public List<GameObject> m_pieces = new();
    public bool m_canRemovePieces;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();

    public class ItemData
    {
        public SharedData m_shared = new();

        public class SharedData
        {
            public PieceTable m_buildPieces;
        }
    }
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new();

    private void Awake() => instance = this;

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(item => item && item.name == name);
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new();
    public List<GameObject> m_nonNetViewPrefabs = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => instance = this;

    public GameObject GetPrefab(string name) => m_prefabs.Concat(m_nonNetViewPrefabs).FirstOrDefault(prefab => prefab && prefab.name == name);
}

public class Player : MonoBehaviour
{
    public static Player m_localPlayer;

    /// <summary>For the host: the built piece the player looks at.</summary>
    public Piece m_hoveringPiece;
    /// <summary>For the host: the last message shown.</summary>
    public string m_lastMessage;

    private PieceTable m_buildPieces;
    private int m_manualSnapPoint = -1;
    private List<Transform> m_tempSnapPoints1 = new();
    private GameObject m_placementGhost;

    private void Awake() => m_localPlayer = this;

    /// <summary>Takes out the tool with these pieces; null puts it away.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetPlaceMode(PieceTable buildPieces) => m_buildPieces = buildPieces;

    public bool InPlaceMode() => m_buildPieces;

    public Piece GetHoveringPiece() => InPlaceMode() ? m_hoveringPiece : null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg)
    {
        m_lastMessage = Localization.instance.Localize(msg);
        System.Console.WriteLine(m_lastMessage);
    }

    /// <summary>For the host: holds this ghost of a piece, with its snap points.</summary>
    public void HoldGhost(GameObject ghost)
    {
        m_placementGhost = ghost;
        m_tempSnapPoints1 = ghost.GetComponentsInChildren<Transform>().Where(point => point.CompareTag("snappoint")).ToList();
        m_manualSnapPoint = -1;
    }

    /// <summary>For the host: chooses one of the ghost's snap points, which the game names in a message.</summary>
    public void ChooseSnapPoint(int index)
    {
        m_manualSnapPoint = index;
        Message(MessageHud.MessageType.Center, "$msg_snapping " + m_tempSnapPoints1[index].name);
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1, Center = 2 }
}

public class Terminal : MonoBehaviour
{
    // The console commands by name, which Jotunn's CommandManager adds to.
    internal static readonly Dictionary<string, Action<string[], Terminal>> Commands = new();

    /// <summary>For the host: the lines shown.</summary>
    public readonly List<string> m_output = new();

    public void AddString(string text)
    {
        m_output.Add(text);
        System.Console.WriteLine(text);
    }

    /// <summary>For the host: a line typed in, run as the command its first word names.</summary>
    public void TryRunCommand(string line)
    {
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length > 0 && Commands.TryGetValue(words[0], out var run)) run(words[1..], this);
    }
}

public class Console : Terminal
{
    /// <summary>For the host: whether the console is open.</summary>
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Chat : Terminal
{
    public static Chat instance;
    /// <summary>For the host: whether chat is being typed in.</summary>
    public bool m_focused;

    private void Awake() => instance = this;

    public bool HasFocus() => m_focused;
}

public static class TextInput
{
    /// <summary>For the host: whether a text input is open.</summary>
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class Menu
{
    /// <summary>For the host: whether the menu is open.</summary>
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public static class InventoryGui
{
    /// <summary>For the host: whether the inventory is open.</summary>
    public static bool m_visible;

    public static bool IsVisible() => m_visible;
}

public class Localization
{
    public static Localization instance { get; } = new();

    private readonly Dictionary<string, string> words = new();

    /// <summary>For the host: the word for a $token.</summary>
    public void AddWord(string token, string word) => words[token] = word;

    public string Localize(string text) =>
        Regex.Replace(text, @"\$\w+", token => words.TryGetValue(token.Value[1..], out var word) ? word : token.Value);
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject)
    {
        var clone = gameObject.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone >= 0 ? gameObject.name[..clone] : gameObject.name;
    }
}

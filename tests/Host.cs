using System;
using System.IO;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PotatoHammer.Tests;

/// <summary>
/// The host's part: the plug-in loaded once for the run, as BepInEx loads it, from a config folder that
/// holds only one tab setting written by hand; and the small world each test builds around it, with
/// pieces and mods of its own, since the plug-in keeps static state.
/// </summary>
public sealed class Host
{
    public const string ConfigPath = "BepInEx/config/potato.hammer.cfg";
    public readonly Plugin Plugin;
    public readonly Player Player;
    public readonly Console Console;

    public Host()
    {
        if (Directory.Exists("BepInEx")) Directory.Delete("BepInEx", true);
        Directory.CreateDirectory("BepInEx/config");
        File.WriteAllText(ConfigPath, "[2 - Tabs]\nPreset Mod = Preset Tab\n");
        Plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        Player = new GameObject("Player").AddComponent<Player>();
        Console = new GameObject("Console").AddComponent<Console>();
    }

    public static BepInPlugin Mod(string name, string guid = null) => new(guid ?? "test." + name, name, "1.0");

    /// <summary>A piece's prefab, inactive as the game's assets are, with a 2 m box standing on the ground.</summary>
    public static GameObject Prefab(string name, Piece.PieceCategory category = Piece.PieceCategory.Misc, params Vector3[] snapPoints)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        var piece = prefab.AddComponent<Piece>();
        piece.m_name = name;
        piece.m_category = category;
        piece.m_usage = Piece.UsageTagFlags.Building;
        var box = prefab.AddComponent<BoxCollider>();
        box.center = new Vector3(0, 1, 0);
        box.size = new Vector3(2, 2, 2);
        foreach (var point in snapPoints)
        {
            var child = new GameObject("_snappoint") { tag = "snappoint" };
            child.transform.SetParent(prefab.transform, false);
            child.transform.localPosition = point;
        }
        return prefab;
    }

    public static GameObject ModPiece(BepInPlugin mod, string name, params Vector3[] snapPoints)
    {
        var prefab = Prefab(name, Piece.PieceCategory.Furniture, snapPoints);
        ModQuery.Add(mod, prefab);
        return prefab;
    }

    /// <summary>A new scene: the game's prefab listed when it wakes, the mods' added after, as mods do.</summary>
    public static void Scene(GameObject game, params GameObject[] mods)
    {
        var scene = new GameObject("_NetScene");
        scene.SetActive(false);
        var zNetScene = scene.AddComponent<ZNetScene>();
        zNetScene.m_prefabs.Add(game);
        scene.SetActive(true);
        zNetScene.m_prefabs.AddRange(mods);
    }

    /// <summary>A new item list, holding the game's hammer with these pieces.</summary>
    public static PieceTable Hammer(params GameObject[] pieces)
    {
        new GameObject("_ObjectDB").AddComponent<ObjectDB>();
        return Tool("Hammer", pieces);
    }

    public static PieceTable Tool(string name, params GameObject[] pieces)
    {
        var table = new GameObject("_" + name + "PieceTable").AddComponent<PieceTable>();
        table.m_canRemovePieces = true;
        table.m_pieces.AddRange(pieces);
        var item = new GameObject(name);
        item.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
        ObjectDB.instance.m_items.Add(item);
        return table;
    }

    /// <summary>A copy of the prefab built in the world, with its own snap points.</summary>
    public static Piece Build(GameObject prefab)
    {
        var copy = new GameObject(prefab.name + "(Clone)");
        foreach (var point in Points(prefab.transform))
        {
            var child = new GameObject(point.name) { tag = "snappoint" };
            child.transform.SetParent(copy.transform, false);
            child.transform.localPosition = point.localPosition;
        }
        var piece = copy.AddComponent<Piece>();
        piece.m_name = prefab.GetComponent<Piece>().m_name;
        return piece;
    }

    public static Transform[] Points(Component piece) => piece.GetComponentsInChildren<Transform>(true).Where(point => point.CompareTag("snappoint")).ToArray();

    /// <summary>The snap points the plug-in added: the ones not named like the piece's own.</summary>
    public static string[] Added(Component piece) => Points(piece).Select(point => point.name).Where(name => !name.StartsWith("_")).ToArray();

    public static string Tab(GameObject prefab) => PieceManager.Instance.CategoryName(prefab.GetComponent<Piece>().m_category);

    public string TakeOut(PieceTable table) => Output(() => Player.SetPlaceMode(table));

    public static string Output(Action action)
    {
        var was = System.Console.Out;
        var text = new StringWriter();
        System.Console.SetOut(text);
        try { action(); }
        finally { System.Console.SetOut(was); }
        return text.ToString();
    }

    public static void PressPickKey()
    {
        Input.Press(KeyCode.K, KeyCode.LeftControl);
        MonoBehaviour.RunFrame();
    }

    /// <summary>Sets a setting as a user would, until disposed.</summary>
    public IDisposable Set<T>(string section, string key, T value)
    {
        var entry = Plugin.Config.Bind(section, key, value);
        var old = entry.Value;
        entry.Value = value;
        return new Undo(() => entry.Value = old);
    }

    private sealed class Undo(Action undo) : IDisposable
    {
        public void Dispose() => undo();
    }
}

[CollectionDefinition("Plugin")]
public sealed class PluginCollection : ICollectionFixture<Host> { }

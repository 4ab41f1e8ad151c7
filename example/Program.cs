// The host's part, as BepInEx and the game play it: a small world, the plug-in loaded into it, then a
// player who takes out the hammer, builds, picks a piece, chooses a snap point and takes out another
// tool. The settings land in BepInEx/config/potato.hammer.cfg: edit it and run again.
using System.Linq;
using BepInEx;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PotatoHammer;
using UnityEngine;

var architect = new BepInPlugin("odin.architect", "OdinArchitect", "1.0.0");
var cozy = new BepInPlugin("cozy.furniture", "Cozy_Furniture", "2.1.0");
Localization.instance.AddWord("msg_snapping", "Snapping to");

Step("1. The world");
var wall = Prefab("wood_wall", "Wood wall", new Vector3(2, 2, 0.2f), Piece.PieceCategory.BuildingWorkbench);
var bench = Prefab("piece_workbench", "Workbench", new Vector3(2, 1, 1), Piece.PieceCategory.Crafting);
// A pole with a snap point at each end, which is too few to build against.
var pillar = Prefab("odin_pillar", "Odin pillar", new Vector3(0.5f, 4, 0.5f), Piece.PieceCategory.BuildingWorkbench,
    new Vector3(0, 4, 0), new Vector3(0, 0, 0));
var stairs = Prefab("odin_stairs", "Odin stairs", new Vector3(1, 2, 2), Piece.PieceCategory.BuildingWorkbench);
var chair = Prefab("cozy_chair", "Cozy chair", new Vector3(0.6f, 1, 0.6f), Piece.PieceCategory.Furniture);
ModQuery.Add(architect, pillar);
ModQuery.Add(architect, stairs);
PieceManager.Instance.AddPiece(new CustomPiece(chair, cozy));

// The scene's lists hold the game's own prefabs when it wakes; the mods add theirs after.
var scene = new GameObject("_NetScene");
scene.SetActive(false);
var zNetScene = scene.AddComponent<ZNetScene>();
zNetScene.m_prefabs.AddRange(new[] { wall, bench });

var objectDB = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
var hammer = Tool("Hammer", "_HammerPieceTable", wall, bench, pillar, chair);
var odinHammer = Tool("OdinHammer", "_OdinHammerPieceTable", pillar, stairs);
System.Console.WriteLine("Game pieces: wood_wall, piece_workbench; OdinArchitect (ModQuery): odin_pillar, odin_stairs (its own hammer too); Cozy_Furniture (CustomPiece): cozy_chair");

Step("2. BepInEx loads the plug-in");
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
scene.SetActive(true);
zNetScene.m_prefabs.AddRange(new[] { pillar, stairs, chair });
System.Console.WriteLine("Settings: " + System.IO.Path.GetFullPath("BepInEx/config/potato.hammer.cfg"));

Step("3. The hammer taken out");
var player = new GameObject("Player").AddComponent<Player>();
player.SetPlaceMode(hammer);
Tabs(hammer);

Step("4. One of each piece built");
var built = hammer.m_pieces.Select(Build).ToList();
foreach (var piece in built)
{
    var points = piece.GetComponentsInChildren<Transform>().Where(point => point.CompareTag("snappoint")).Select(point => point.name).ToList();
    System.Console.WriteLine($"{piece.name}: {points.Count} snap points{(points.Count > 0 ? ": " + string.Join(", ", points) : "")}");
}

Step("5. Looking at the wood wall: Ctrl+K, then `snappoints` in the console");
player.m_hoveringPiece = built[0];
Input.Press(KeyCode.K, KeyCode.LeftControl);
MonoBehaviour.RunFrame();
var console = new GameObject("Console").AddComponent<Console>();
console.TryRunCommand("snappoints");

Step("6. Holding an Odin pillar, its own top snap point chosen");
player.HoldGhost(Build(pillar).gameObject);
player.ChooseSnapPoint(0);

Step("7. Odin's own hammer taken out");
player.SetPlaceMode(odinHammer);
Tabs(odinHammer);

static void Step(string title) => System.Console.WriteLine("\n== " + title);

// A piece's prefab: inactive, as the game's assets are, so it never wakes as a built piece would.
static GameObject Prefab(string name, string label, Vector3 size, Piece.PieceCategory category, params Vector3[] snapPoints)
{
    var prefab = new GameObject(name);
    prefab.SetActive(false);
    var piece = prefab.AddComponent<Piece>();
    piece.m_name = "$piece_" + name;
    piece.m_category = category;
    piece.m_usage = Piece.UsageTagFlags.Building;
    Localization.instance.AddWord("piece_" + name, label);
    var box = prefab.AddComponent<BoxCollider>();
    box.center = new Vector3(0, size.y / 2, 0);
    box.size = size;
    for (var i = 0; i < snapPoints.Length; i++)
    {
        var point = new GameObject(i == 0 ? "_snappoint" : $"_snappoint ({i})") { tag = "snappoint" };
        point.transform.SetParent(prefab.transform, false);
        point.transform.localPosition = snapPoints[i];
    }
    return prefab;
}

// A copy of the prefab in the world, with its own snap points, as the game builds it.
static Piece Build(GameObject prefab)
{
    var copy = new GameObject(prefab.name + "(Clone)");
    for (var i = 0; i < prefab.transform.childCount; i++)
    {
        var point = new GameObject(prefab.transform.GetChild(i).name) { tag = "snappoint" };
        point.transform.SetParent(copy.transform, false);
        point.transform.localPosition = prefab.transform.GetChild(i).localPosition;
    }
    var piece = copy.AddComponent<Piece>();
    piece.m_name = prefab.GetComponent<Piece>().m_name;
    return piece;
}

PieceTable Tool(string name, string tableName, params GameObject[] pieces)
{
    var table = new GameObject(tableName).AddComponent<PieceTable>();
    table.m_canRemovePieces = true;
    table.m_pieces.AddRange(pieces);
    var item = new GameObject(name);
    item.AddComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = table;
    objectDB.m_items.Add(item);
    return table;
}

static void Tabs(PieceTable table)
{
    foreach (var tab in table.m_pieces.GroupBy(prefab => PieceManager.Instance.CategoryName(prefab.GetComponent<Piece>().m_category)))
        System.Console.WriteLine($"[{tab.Key}] " + string.Join(", ", tab.Select(prefab => $"{prefab.name} ({prefab.GetComponent<Piece>().m_usage})")));
}

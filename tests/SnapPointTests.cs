/*
 * Checks the snap points the plug-in adds to pieces and the plain names it gives them. Each test
 * builds prefabs, registers some as SnapMod's, and lists them with Host.Scene, the game's prefab
 * first and the mod's after. Pieces are then placed with Host.Build, and Host.Added returns the
 * points whose names don't start with an underscore, which are the ones the plug-in added. Markers
 * come and go as settings change through host.Set, or as the pick key or snappoints command flips
 * a kind of piece. Names are read back from the game's snapping message.
 */
using System;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace PotatoHammer.Tests;

[Collection("Plugin")]
public class SnapPointTests(Host host)
{
    private const string Section = "3 - Snap points";
    /// <summary>
    /// One mod shared by these tests; pieces made with Host.Prefab alone, such as game_wall, belong
    /// to no mod.
    /// </summary>
    private static readonly BepInEx.BepInPlugin Mod = Host.Mod("SnapMod");

    [Fact]
    public void ModPiecesWithAFewSnapPointsGetMarkersWhenBuiltAndWhenTheSettingChanges()
    {
        var game = Host.Prefab("auto_game", Piece.PieceCategory.Misc, new Vector3(0, 2, 0));
        var few = Host.ModPiece(Mod, "auto_few", new Vector3(0.03f, 2, 0));
        var none = Host.ModPiece(Mod, "auto_none");
        Host.Scene(game, few, none);

        var built = Host.Build(few);
        // This gives 17 of the usual 18 markers: the own point at (0.03, 2, 0) lies next to the
        // top centre of the box, so that marker is left out while Bottom centre is added.
        Assert.Equal(17, Host.Added(built).Length);
        Assert.DoesNotContain("Top centre", Host.Added(built));
        Assert.Contains("Bottom centre", Host.Added(built));
        // The game's piece and a mod piece with no own points both get nothing.
        Assert.Empty(Host.Added(Host.Build(game)));
        Assert.Empty(Host.Added(Host.Build(none)));

        var ghost = Host.Build(few);
        host.Player.HoldGhost(ghost.gameObject);
        // Turning the setting off removes markers from the placed piece and the held ghost alike,
        // and they return once the using block ends.
        using (host.Set(Section, "Add snap points", false))
        {
            Assert.Empty(Host.Added(built));
            Assert.Empty(Host.Added(ghost));
        }
        Assert.Equal(17, Host.Added(built).Length);
        Assert.Equal(17, Host.Added(ghost).Length);
    }

    [Fact]
    public void OnlyUpToTheLimitOfOwnSnapPointsIsAutomaticAndOnlyWhileOn()
    {
        var three = Host.ModPiece(Mod, "auto_three", new Vector3(0, 0.5f, 0), new Vector3(0, 1, 0), new Vector3(0, 1.5f, 0));
        Host.Scene(Host.Prefab("game_wall"), three);
        var built = Host.Build(three);
        // With three own points the piece gets nothing under the default limit.
        Assert.Empty(Host.Added(built));

        using (host.Set(Section, "Automatic up to", 3))
        {
            // Raising the limit to 3 makes the piece automatic and brings in all 18 markers.
            Assert.Equal(18, Host.Added(built).Length);
            // Turning automatic off for mod pieces removes the markers even within the limit.
            using (host.Set(Section, "Automatic for mod pieces", false)) Assert.Empty(Host.Added(built));
        }
    }

    [Fact]
    public void TheBoxGrowsOverSpheresCapsulesAndMeshesLeavingTriggersOutOrOverMeshesWithoutColliders()
    {
        // Expected corners: a sphere of radius 1 gives (1, 1, 1). A capsule of height 3 along z
        // with the default radius 0.5 gives (0.5, 0.5, 1.5). Mesh collider bounds centred at (0,
        // 1, 0) with size 4×2×2 give (2, 2, 1). A unit mesh scaled by 2 at height 1 spans 0..2 in
        // y, giving (1, 2, 1).
        Assert.Equal(new Vector3(1, 1, 1), TopFrontRightCorner("box_sphere", prefab =>
            prefab.AddComponent<SphereCollider>().radius = 1));
        Assert.Equal(new Vector3(0.5f, 0.5f, 1.5f), TopFrontRightCorner("box_capsule", prefab =>
        {
            var capsule = prefab.AddComponent<CapsuleCollider>();
            capsule.height = 3;
            capsule.direction = 2;
        }));
        Assert.Equal(new Vector3(2, 2, 1), TopFrontRightCorner("box_mesh_collider", prefab =>
            prefab.AddComponent<MeshCollider>().sharedMesh = new Mesh { bounds = new Bounds(new Vector3(0, 1, 0), new Vector3(4, 2, 2)) }));
        Assert.Equal(new Vector3(1, 2, 1), TopFrontRightCorner("box_mesh", prefab =>
        {
            var part = new GameObject("part");
            part.transform.SetParent(prefab.transform, false);
            part.transform.localPosition = new Vector3(0, 1, 0);
            part.transform.localScale = new Vector3(2, 2, 2);
            part.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = new Bounds(Vector3.zero, Vector3.one) };
        }));
    }

    // The prefab's 2 m box made a trigger, the shape added, and the automatic corner's place.
    private static Vector3 TopFrontRightCorner(string name, Action<GameObject> shape)
    {
        // The single own point keeps the piece automatic; at y = -5 it lies away from the corner
        // being read.
        var prefab = Host.ModPiece(Mod, name, new Vector3(0, -5, 0));
        // As a trigger, the box no longer sets the size, so only the added shape does.
        prefab.GetComponent<BoxCollider>().isTrigger = true;
        shape(prefab);
        Host.Scene(Host.Prefab("game_wall"), prefab);
        // Single fails unless exactly one point has this name.
        return Host.Points(Host.Build(prefab)).Single(point => point.name == "Top front right corner").localPosition;
    }

    [Fact]
    public void ThePickKeyFlipsSnapPointsForEveryPieceOfTheKindLookedAt()
    {
        var wall = Host.Prefab("pick_wall");
        Host.Scene(wall);
        var looked = Host.Build(wall);
        var other = Host.Build(wall);
        host.TakeOut(Host.Hammer(wall));
        host.Player.m_hoveringPiece = looked;

        // The first press adds markers to every placed wall, not only the one looked at, and
        // records the prefab under Picked pieces in the config.
        Host.PressPickKey();
        Assert.Equal(18, Host.Added(other).Length);
        Assert.Equal("pick_wall: 18 snap points added (corners, edges and centres).", host.Player.m_lastMessage);
        Assert.Contains("pick_wall", Setting("Picked pieces"));

        // A second press removes them again and moves the name from Picked pieces to Turned off
        // pieces.
        Host.PressPickKey();
        Assert.Empty(Host.Added(looked));
        Assert.Equal("pick_wall: back to its own snap points.", host.Player.m_lastMessage);
        Assert.Contains("pick_wall", Setting("Turned off pieces"));
        Assert.DoesNotContain("pick_wall", Setting("Picked pieces"));
    }

    /// <summary>
    /// Returns the whole "key = value" line from the saved file; Single fails if the key is missing
    /// or repeated.
    /// </summary>
    private static string Setting(string key) => File.ReadAllLines(Host.ConfigPath).Single(line => line.StartsWith(key + " ="));

    [Fact]
    public void PickingAnAutomaticPieceInTheConsoleTurnsItsSnapPointsOff()
    {
        var pole = Host.ModPiece(Mod, "pick_pole", new Vector3(0, 2, 0));
        Host.Scene(Host.Prefab("game_wall"), pole);
        var built = Host.Build(pole);
        host.TakeOut(Host.Hammer(pole));
        host.Player.m_hoveringPiece = built;

        // The pole already has markers because it is an automatic mod piece, so picking it turns
        // them off, and the reply goes to the console output.
        host.Console.TryRunCommand("snappoints");
        Assert.Empty(Host.Added(built));
        Assert.Equal("pick_pole: back to its own snap points.", host.Console.m_output.Last());
    }

    [Fact]
    public void ThePickKeyDoesNothingWhileTheConsoleIsOpen()
    {
        var wall = Host.Prefab("console_wall");
        Host.Scene(wall);
        var built = Host.Build(wall);
        host.TakeOut(Host.Hammer(wall));
        host.Player.m_hoveringPiece = built;

        // m_visible is static and shared by every test, so finally resets it even if the press
        // throws.
        Console.m_visible = true;
        try { Host.PressPickKey(); }
        finally { Console.m_visible = false; }
        Assert.Empty(Host.Added(built));
    }

    [Fact]
    public void ChoosingAPiecesOwnSnapPointNamesWhereItSits()
    {
        var prefab = Host.ModPiece(Mod, "named_piece", new Vector3(-1, 2, 1));
        Host.Scene(Host.Prefab("game_wall"), prefab);
        host.Player.HoldGhost(Host.Build(prefab).gameObject);
        // Point 0 is the own point at (-1, 2, 1), which is the top front left corner of the 2 m
        // box.
        host.Player.ChooseSnapPoint(0);
        Assert.Equal("$msg_snapping Top front left corner", host.Player.m_lastMessage);
    }

    [Fact]
    public void SnapPointNamesTakeTheOuterFifthOfEachSideAndNoWordForAFlatSide()
    {
        // The outer fifth of the box is 0.4 m from each face. So x = 0.65 is right, y = 0.4 is
        // bottom and z = -0.7 is back, while x = 0.55 is middle; that gives Right centre, Bottom
        // back edge and Centre.
        var bands = Host.ModPiece(Mod, "bands", new Vector3(0.65f, 1, 0), new Vector3(0.55f, 0.4f, -0.7f), new Vector3(0, 1, 0));
        var floor = Host.ModPiece(Mod, "floor", new Vector3(1, 0, 1));
        var box = floor.GetComponent<BoxCollider>();
        box.center = Vector3.zero;
        // At 0.02 m the floor is flat in y, so (1, 0, 1) gets no word for height and is named
        // Front right edge.
        box.size = new Vector3(2, 0.02f, 2);
        Host.Scene(Host.Prefab("game_wall"), bands, floor);

        Assert.Equal(new[] { "Right centre", "Bottom back edge", "Centre" }, Names(bands, 3));
        Assert.Equal(new[] { "Front right edge" }, Names(floor, 1));
    }

    [Fact]
    public void SnapPointNamesStayWhenTheSettingIsOffOrTheShapeIsUnknown()
    {
        var known = Host.ModPiece(Mod, "names_known", new Vector3(0, 2, 0));
        var unknown = Host.ModPiece(Mod, "names_unknown", new Vector3(0, 2, 0));
        // names_unknown is left out of the scene, so it keeps _snappoint even with the setting on.
        Host.Scene(Host.Prefab("game_wall"), known);

        using (host.Set(Section, "Plain snap point names", false)) Assert.Equal(new[] { "_snappoint" }, Names(known, 1));
        Assert.Equal(new[] { "_snappoint" }, Names(unknown, 1));
    }

    // The game's message for each of the ghost's first own snap points, the $msg_snapping left out.
    private string[] Names(GameObject prefab, int count)
    {
        host.Player.HoldGhost(Host.Build(prefab).gameObject);
        return Enumerable.Range(0, count).Select(index =>
        {
            host.Player.ChooseSnapPoint(index);
            // Slicing off "$msg_snapping " leaves only the point's name.
            return host.Player.m_lastMessage["$msg_snapping ".Length..];
        }).ToArray();
    }
}

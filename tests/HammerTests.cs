/*
 * Checks how the plug-in sorts the hammer's pieces onto tabs. Each test builds pieces tied to
 * made-up mods through Host and makes a fresh item list holding the game's hammer. It then calls
 * host.TakeOut, which runs Player.SetPlaceMode and returns what was written to the console.
 * Assertions read each piece's tab through Jotunn's PieceManager, its usage flags, the captured
 * log and the config file. Settings change through host.Set inside using blocks and are restored
 * when the block ends, because every test in the collection shares one loaded plug-in and its
 * static state.
 */
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using Xunit;

namespace PotatoHammer.Tests;

/// <summary>
/// xUnit gives every class in this collection the same Host, so the plug-in is loaded once for all
/// of them.
/// </summary>
[Collection("Plugin")]
public class HammerTests(Host host)
{
    /// <summary>
    /// These section names must match the plug-in's own, or host.Set binds a new entry that nothing
    /// reads.
    /// </summary>
    private const string General = "1 - General", Tabs = "2 - Tabs";

    [Fact]
    public void LoadingWritesTheSettingsAddsTheCommandAndPatches()
    {
        // The file already exists because Host loaded the plug-in before any test ran.
        var config = File.ReadAllText(Host.ConfigPath);
        Assert.Contains("[1 - General]", config);
        Assert.Contains("Sort the hammer = true", config);
        Assert.Contains("[3 - Snap points]", config);
        Assert.Contains("Pick key = K + LeftControl", config);
        // With nothing hovered, the snappoints command has no piece to act on, so its last console
        // line is this hint.
        host.Player.m_hoveringPiece = null;
        host.Console.TryRunCommand("snappoints");
        Assert.Equal("Take out the hammer and look at a built piece first.", host.Console.m_output.Last());
        // Owners lists the Harmony ids that patched SetPlaceMode; the plug-in's Id among them
        // shows that the patch TakeOut relies on is in place.
        Assert.Contains(Plugin.Id, Harmony.GetPatchInfo(AccessTools.Method(typeof(Player), nameof(Player.SetPlaceMode))).Owners);
    }

    [Fact]
    public void TakingOutTheHammerSortsEachModsPiecesOntoItsTab()
    {
        var pillar = Host.ModPiece(Host.Mod("OdinArchitect"), "sort_pillar");
        var chair = Host.Prefab("sort_chair", Piece.PieceCategory.Furniture);
        PieceManager.Instance.AddPiece(new CustomPiece(chair, Host.Mod("CozyChairs")));
        // A piece registered under Jotunn's own GUID is not given a mod tab and stays on
        // Furniture.
        var jotunns = Host.ModPiece(new BepInPlugin(Jotunn.Main.ModGuid, "Jotunn", "2.0"), "sort_jotunn");
        // No mod registers the bench, so it keeps its game category and is named on the log line
        // checked below.
        var bench = Host.Prefab("sort_bench", Piece.PieceCategory.Crafting);
        var hammer = Host.Hammer(pillar, chair, jotunns, bench);

        var log = host.TakeOut(hammer);
        Assert.Equal("Odin Architect", Host.Tab(pillar));
        // Sorted pieces have their usage tags cleared to None, while the unsorted bench keeps
        // Building.
        Assert.Equal(Piece.UsageTagFlags.None, pillar.GetComponent<Piece>().m_usage);
        Assert.Equal("Cozy Chairs", Host.Tab(chair));
        Assert.Equal("Furniture", Host.Tab(jotunns));
        Assert.Equal("Crafting", Host.Tab(bench));
        Assert.Equal(Piece.UsageTagFlags.Building, bench.GetComponent<Piece>().m_usage);
        // The log names each new tab with its piece count in parentheses.
        Assert.Contains("Hammer tabs: Cozy Chairs (1), Odin Architect (1)", log);
        Assert.Contains("for a mod's): sort_bench", log);

        // Taking the hammer out again with sorting off puts the pillar back on Furniture with
        // Building usage, so an earlier sort is undone and not merely skipped.
        using (host.Set(General, "Sort the hammer", false)) host.TakeOut(hammer);
        Assert.Equal("Furniture", Host.Tab(pillar));
        Assert.Equal(Piece.UsageTagFlags.Building, pillar.GetComponent<Piece>().m_usage);
    }

    [Fact]
    public void EachModGetsATabSettingWhoseValueMovesItsPieces()
    {
        var piece = Host.ModPiece(Host.Mod("TabbedMod"), "tab_piece");
        var hammer = Host.Hammer(piece);
        host.TakeOut(hammer);
        // The first TakeOut writes a setting for the mod in the Tabs section, keyed by the mod's
        // name, with its spaced name as the value.
        Assert.Contains("TabbedMod = Tabbed Mod", File.ReadAllText(Host.ConfigPath));

        // Changing that value and taking the hammer out again moves the piece to the new tab.
        using (host.Set(Tabs, "TabbedMod", "Renamed")) host.TakeOut(hammer);
        Assert.Equal("Renamed", Host.Tab(piece));
    }

    [Fact]
    public void TabNamesAreSpacedAndKeyedByIdWhenTheNameHasNothingUsable()
    {
        // Each name maps to the tab at the same index in the assert. Camel case is split, and an
        // underscore becomes a space. A run of capitals stays whole before the next word, so
        // HTMLTable becomes HTML Table. ABC and an already spaced name stay as they are, and "[=]"
        // falls back to its GUID.
        var names = new[] { "MyTable", "My_Table", "HTMLTable", "ABC", "Two Words", "[=]" };
        // Only "[=]" is given a GUID here; the rest get "test." plus the name from Host.Mod.
        var pieces = names.Select(name => Host.ModPiece(Host.Mod(name, name == "[=]" ? "test.unnamed" : null), "spaced_" + name)).ToArray();
        host.TakeOut(Host.Hammer(pieces));
        Assert.Equal(new[] { "My Table", "My Table", "HTML Table", "ABC", "Two Words", "test.unnamed" }, pieces.Select(Host.Tab));
    }

    [Fact]
    public void ATabCanBeSharedEmptiedNamedLikeTheGamesOwnOrReadFromTheFile()
    {
        var first = Host.ModPiece(Host.Mod("ShareA"), "share_a");
        var second = Host.ModPiece(Host.Mod("ShareB"), "share_b");
        var emptied = Host.ModPiece(Host.Mod("Emptied"), "emptied");
        var gameLike = Host.ModPiece(Host.Mod("GameLike"), "game_like");
        var preset = Host.ModPiece(Host.Mod("Preset Mod"), "preset");
        // using var keeps all four settings in force until the end of the test, so they all hold
        // during the single TakeOut.
        using var a = host.Set(Tabs, "ShareA", "Shared");
        using var b = host.Set(Tabs, "ShareB", "Shared");
        using var c = host.Set(Tabs, "Emptied", "");
        using var d = host.Set(Tabs, "GameLike", "Crafting");

        host.TakeOut(Host.Hammer(first, second, emptied, gameLike, preset));
        Assert.Equal("Shared", Host.Tab(first));
        // Two mods set to the same tab name end up with one shared category value, not two tabs
        // with equal names.
        Assert.Equal(first.GetComponent<Piece>().m_category, second.GetComponent<Piece>().m_category);
        // An empty tab value leaves the piece on its game category.
        Assert.Equal("Furniture", Host.Tab(emptied));
        // A tab named like the game's Crafting gets a zero-width space appended, so its name
        // differs from the game's own by an invisible character.
        Assert.Equal("Crafting\u200B", Host.Tab(gameLike));
        // This test never sets Preset Mod; its value comes from the line Host wrote into the
        // config file before the plug-in loaded.
        Assert.Equal("Preset Tab", Host.Tab(preset));
    }

    [Fact]
    public void ModsToLeaveAloneKeepTheirPiecesAndTabSetting()
    {
        var piece = Host.ModPiece(Host.Mod("LoneMod"), "lone_piece");
        // A mod on the leave-alone list keeps Furniture and Building, yet its tab setting is still
        // written to the file.
        using (host.Set(General, "Mods to leave alone", "LoneMod")) host.TakeOut(Host.Hammer(piece));
        Assert.Equal("Furniture", Host.Tab(piece));
        Assert.Equal(Piece.UsageTagFlags.Building, piece.GetComponent<Piece>().m_usage);
        Assert.Contains("LoneMod = Lone Mod", File.ReadAllText(Host.ConfigPath));
    }

    [Fact]
    public void ModsAreLeftAloneBySpacedNameOrIdInAnyCaseButNotByEmptyEntries()
    {
        var spaced = Host.ModPiece(Host.Mod("SpacedMod"), "alone_spaced");
        var byId = Host.ModPiece(Host.Mod("IdMod", "test.byid"), "alone_id");
        var other = Host.ModPiece(Host.Mod("OtherMod"), "alone_other");
        // Entries are split on commas and trimmed. Blank entries match nothing, so OtherMod is
        // still sorted. " spaced mod" matches SpacedMod's spaced name and "TEST.BYID" matches the
        // GUID, both regardless of case.
        using (host.Set(General, "Mods to leave alone", " ,spaced mod,, TEST.BYID,")) host.TakeOut(Host.Hammer(spaced, byId, other));
        Assert.Equal("Furniture", Host.Tab(spaced));
        Assert.Equal("Furniture", Host.Tab(byId));
        Assert.Equal("Other Mod", Host.Tab(other));
    }

    [Fact]
    public void ExtraPiecesGoOnTheirTabOverTheDetectedMod()
    {
        var unknown = Host.Prefab("extra_unknown");
        var modded = Host.ModPiece(Host.Mod("ExtraMod"), "extra_modded");
        // Entries are name=tab pairs split on commas, with spaces around "=" allowed. The entry
        // wins even for extra_modded, which would otherwise go on Extra Mod.
        using (host.Set(General, "Extra pieces", "extra_unknown=Extras, extra_modded = Extras")) host.TakeOut(Host.Hammer(unknown, modded));
        Assert.Equal("Extras", Host.Tab(unknown));
        Assert.Equal("Extras", Host.Tab(modded));
    }

    [Fact]
    public void ExtraPiecesSkipEntriesWithoutBothSidesAndTakeARepeatedPiecesLast()
    {
        var empty = Host.Prefab("extra_empty");
        var repeated = Host.Prefab("extra_repeated");
        // "extra_empty", "=Lost" and "extra_empty=" each lack a side and are skipped, so
        // extra_empty stays on Misc; extra_repeated appears twice and the later value, Last, wins.
        using (host.Set(General, "Extra pieces", "extra_empty, =Lost, extra_empty=, extra_repeated=First, extra_repeated=Last"))
            host.TakeOut(Host.Hammer(empty, repeated));
        Assert.Equal("Misc", Host.Tab(empty));
        Assert.Equal("Last", Host.Tab(repeated));
    }

    [Fact]
    public void OtherModsHammerPiecesJoinTheHammerOnTheirModsTab()
    {
        var mod = Host.Mod("ToolMod");
        var shared = Host.ModPiece(mod, "tool_shared");
        var own = Host.ModPiece(mod, "tool_own");
        var hammer = Host.Hammer(shared);
        // A second tool holding both pieces; registering its item prefab under ToolMod below ties
        // that tool to the mod.
        Host.Tool("ToolModHammer", own, shared);
        ModQuery.Add(mod, ObjectDB.instance.GetItemPrefab("ToolModHammer"));

        var log = host.TakeOut(hammer);
        // A second TakeOut checks that pieces copied from the other tool are not added again, so
        // the list stays shared, own.
        host.TakeOut(hammer);
        Assert.Equal(new[] { shared, own }, hammer.m_pieces);
        Assert.Equal("Tool Mod", Host.Tab(own));
        Assert.Contains("Pieces added from other mods' hammers: ToolModHammer from ToolMod (1)", log);

        // With the setting off, the copied piece is taken back out and only the hammer's own piece
        // remains.
        using (host.Set(General, "Include other hammers", false)) host.TakeOut(hammer);
        Assert.Equal(new[] { shared }, hammer.m_pieces);
    }

    [Fact]
    public void AnotherHammerBelongsToTheModOwningMostOfItsPiecesButTheGamesToolsAndModsLeftAloneAreSkipped()
    {
        var most = Host.Mod("MostMod");
        var fewer = Host.Mod("FewerMod");
        var lone = Host.Mod("LoneToolMod");
        var hammer = Host.Hammer();
        // MixedTool has one FewerMod piece and two MostMod pieces, so it is credited to MostMod
        // with all 3 of its pieces.
        Host.Tool("MixedTool", Host.ModPiece(fewer, "mixed_a"), Host.ModPiece(most, "mixed_b"), Host.ModPiece(most, "mixed_c"));
        // Hoe is skipped as one of the game's tools, even though MostMod made its piece, so
        // hoe_piece never reaches the hammer.
        Host.Tool("Hoe", Host.ModPiece(most, "hoe_piece"));
        // LoneTool is skipped because its mod is on the leave-alone list set below.
        Host.Tool("LoneTool", Host.ModPiece(lone, "lone_tool_piece"));

        string log;
        using (host.Set(General, "Mods to leave alone", "LoneToolMod")) log = host.TakeOut(hammer);
        // The newline right after the count shows that MixedTool is the only tool on that line;
        // ReplaceLineEndings lets the check pass with either newline style.
        Assert.Contains("Pieces added from other mods' hammers: MixedTool from MostMod (3)\n", log.ReplaceLineEndings("\n"));
        // Copied pieces keep MixedTool's order.
        Assert.Equal(new[] { "mixed_a", "mixed_b", "mixed_c" }, hammer.m_pieces.Select(prefab => prefab.name));
    }

    [Fact]
    public void AnotherToolGetsItsPiecesFirstTabsBack()
    {
        var mod = Host.Mod("BackMod");
        var piece = Host.ModPiece(mod, "back_piece");
        var hammer = Host.Hammer(piece);
        var tool = Host.Tool("BackModHammer", piece);
        host.TakeOut(hammer);
        Assert.Equal("Back Mod", Host.Tab(piece));

        // Taking out another tool that shows the same prefab gives the piece back its game tab and
        // its Building usage.
        host.TakeOut(tool);
        Assert.Equal("Furniture", Host.Tab(piece));
        Assert.Equal(Piece.UsageTagFlags.Building, piece.GetComponent<Piece>().m_usage);
    }
}

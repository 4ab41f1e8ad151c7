using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using UnityEngine;

namespace PotatoHammer;

/// <summary>
/// Moves each mod's hammer pieces to a build tab named after the mod that added them. The game's own
/// pieces keep the tabs the game gave them.
/// </summary>
[BepInPlugin(Id, "Potato Hammer", Version)]
[BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
[NetworkCompatibility(CompatibilityLevel.NotEnforced, VersionStrictness.None)]
public class Plugin : BaseUnityPlugin
{
    public const string Id = "potato.hammer";
    public const string Version = "1.0.6";

    internal static ManualLogSource Log;
    private static Plugin instance;
    private static ConfigEntry<bool> sortOn;
    private static ConfigEntry<bool> includeTools;
    private static ConfigEntry<string> leaveAlone;
    private static ConfigEntry<string> extraPieces;
    private static readonly Dictionary<string, ConfigEntry<string>> TabNames = new();
    private const string TabsSection = "2 - Tabs";

    /// <summary>
    /// Each piece's own category and usage tags, so taking another tool out puts them back where they
    /// were before sorting.
    /// </summary>
    private static readonly Dictionary<Piece, Piece.PieceCategory> Original = new();
    private static readonly Dictionary<Piece, Piece.UsageTagFlags> OriginalUsage = new();

    /// <summary>Pieces this mod put into the hammer's piece table itself, removed again on each take-out.</summary>
    private static readonly HashSet<GameObject> Added = new();

    /// <summary>The game's own tools and piece tables, never merged into the hammer.</summary>
    private static readonly HashSet<string> VanillaTools = new() { "Hammer", "Hoe", "Cultivator" };
    private static readonly HashSet<string> VanillaTables = new() { "_HammerPieceTable", "_HoePieceTable", "_CultivatorPieceTable", "_FeasterPieceTable" };

    private static string lastSummary;
    private static string lastTools;

    private void Awake()
    {
        instance = this;
        Log = Logger;

        sortOn = Config.Bind("1 - General", "Sort the hammer", true,
            "Move each mod's hammer pieces to a tab named after the mod. The game's own pieces stay where they are. Takes effect the next time you take out the hammer.");
        leaveAlone = Config.Bind("1 - General", "Mods to leave alone", "",
            "Mods whose pieces stay where the mod put them, separated by commas (mod name as in the tab list below, or its id).");
        extraPieces = Config.Bind("1 - General", "Extra pieces", "",
            "Pieces whose mod can't be told (they stay where they are; the log lists the hammer's pieces by tab), put on a tab by name: piece=Tab, separated by commas. Example: piece_mytable=My Mod.");
        includeTools = Config.Bind("1 - General", "Include other hammers", true,
            "Also put the pieces from other mods' own hammers (like Odin's Hammer) on the hammer, each on its mod's tab, so one hammer builds everything. Their own hammer still works. Mods in \"Mods to leave alone\" keep theirs separate. Takes effect the next time you take out the hammer.");
        // A failure while binding snap points is logged and the rest of the startup goes on.
        try { SnapPoints.Bind(Config); }
        catch (Exception e) { Log.LogError("Snap points are off: " + e.Message); }

        ModQuery.Enable();

        new Harmony(Id).PatchAll(typeof(Plugin).Assembly);
    }

    private void Update() => SnapPoints.Update();

    private static PieceTable Hammer()
    {
        var hammer = ObjectDB.instance ? ObjectDB.instance.GetItemPrefab("Hammer") : null;
        return hammer ? hammer.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
    }

    private static BepInPlugin SourceOf(GameObject prefab, Dictionary<string, BepInPlugin> jotunnPieces)
    {
        try
        {
            var info = ModQuery.GetPrefab(prefab.name)?.SourceMod;
            if (info != null) return info;
        }
        catch (Exception) { }
        return jotunnPieces.TryGetValue(prefab.name, out var owner) ? owner : null;
    }

    /// <summary>The name without the characters a setting's key can't hold.</summary>
    private static string Clean(string name) => new string(name.Where(c => c != '=' && c != '\n' && c != '\t'
        && c != '\\' && c != '"' && c != '\'' && c != '[' && c != ']').ToArray()).Trim();

    /// <summary>
    /// Each mod's tab, as a setting of its own that can be renamed, or left empty to leave that mod's
    /// pieces where the mod put them. Two mods: two settings, so either can be moved to the other's tab.
    /// </summary>
    private static string TabFor(BepInPlugin mod)
    {
        var key = Clean(mod.Name);
        // A mod whose name is all unusable characters gets its settings key from its id instead.
        if (key.Length == 0) key = Clean(mod.GUID);
        if (!TabNames.TryGetValue(key, out var setting))
        {
            // Bound once per key and kept, so the setting is created the first time a mod's piece
            // is seen and later renames are read from the same entry.
            setting = instance.Config.Bind(TabsSection, key, Spaced(key),
                "Tab for " + mod.Name + "'s hammer pieces (" + mod.GUID + "). Mods with the same tab name share it; empty = leave its pieces where the mod put them.");
            TabNames[key] = setting;
        }
        // The setting is still bound for mods left alone, so they keep appearing in the tab list.
        if (LeftAlone(mod)) return null;
        var tab = setting.Value.Trim();
        // A value equal to the bare key is shown spaced, so "MyMod" and the default "My Mod" land
        // on the same tab.
        if (tab == key) tab = Spaced(key);
        return tab.Length > 0 ? tab : null;
    }

    /// <summary>Whether the mod is listed in Mods to leave alone, by its name or its id.</summary>
    private static bool LeftAlone(BepInPlugin mod)
    {
        var key = Clean(mod.Name);
        // A name matches in its cleaned or spaced form or by id, case ignored; empty entries from
        // ",," or a trailing comma never match.
        return leaveAlone.Value.Split(',').Select(part => part.Trim()).Where(part => part.Length > 0)
            .Any(part => part.Equals(key, StringComparison.OrdinalIgnoreCase) || part.Equals(Spaced(key), StringComparison.OrdinalIgnoreCase)
                || part.Equals(mod.GUID, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Appends the pieces of other mods' own hammers to the hammer's piece table, so one hammer builds
    /// everything. The pieces added last time are taken out first. Their own hammer still works; mods to
    /// leave alone keep theirs.
    /// </summary>
    private static void Include(PieceTable hammer)
    {
        // Pieces merged last time are taken out before anything else, even when merging is now
        // off, so turning a setting off clears them at the next take-out and nothing is added
        // twice.
        hammer.m_pieces.RemoveAll(prefab => Added.Contains(prefab));
        Added.Clear();
        if (!includeTools.Value || !sortOn.Value || !ObjectDB.instance) return;
        var have = new HashSet<GameObject>(hammer.m_pieces.Where(prefab => prefab));
        var jotunnPieces = new Dictionary<string, BepInPlugin>();
        try
        {
            foreach (var piece in ModRegistry.GetPieces())
                if (piece?.PiecePrefab && piece.SourceMod != null) jotunnPieces[piece.PiecePrefab.name] = piece.SourceMod;
        }
        catch (Exception) { }
        var added = new List<string>();
        foreach (var item in ObjectDB.instance.m_items)
        {
            var table = item ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_buildPieces : null;
            // Only tables that can remove pieces count as hammers here, which keeps tables without
            // that flag, and the hammer itself, out of the merge.
            if (!table || table == hammer || !table.m_canRemovePieces) continue;
            BepInPlugin owner = null;
            try { owner = ModQuery.GetPrefab(item.name)?.SourceMod; } catch (Exception) { }
            // The owner lookup runs first but the game's own tools and tables are still skipped by
            // name, whatever owner was found.
            if (VanillaTools.Contains(item.name) || VanillaTables.Contains(table.name)) continue;
            // With no owner for the tool itself, the mod owning most of its pieces is taken; ties
            // go to the group seen first in table order.
            if (owner == null)
                owner = table.m_pieces.Where(prefab => prefab).Select(prefab => SourceOf(prefab, jotunnPieces))
                    .Where(owner => owner != null).GroupBy(owner => owner.GUID).OrderByDescending(group => group.Count()).Select(group => group.First()).FirstOrDefault();
            if (owner == null || LeftAlone(owner)) continue;
            var count = 0;
            foreach (var prefab in table.m_pieces)
                if (prefab && have.Add(prefab)) { hammer.m_pieces.Add(prefab); Added.Add(prefab); count++; }
            if (count > 0) added.Add(item.name + " from " + owner.Name + " (" + count + ")");
        }
        var where = added.Count == 0 ? "none" : string.Join(", ", added);
        // Logged only when the list changes, so taking the hammer out again and again doesn't
        // repeat the same line.
        if (where != lastTools) { lastTools = where; Log.LogInfo("Pieces added from other mods' hammers: " + where); }
    }

    /// <summary>
    /// Puts another tool's pieces back in the categories and usage tags they had before sorting.
    /// </summary>
    private static void Restore(PieceTable table)
    {
        foreach (var prefab in table.m_pieces)
        {
            var piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece) continue;
            if (Original.TryGetValue(piece, out var category)) piece.m_category = category;
            if (OriginalUsage.TryGetValue(piece, out var usage)) piece.m_usage = usage;
        }
    }

    /// <summary>"MyTable" and "My_Table" both become "My Table" for the tab name.</summary>
    private static string Spaced(string name)
    {
        // A name with a space is taken as already readable and kept as it is.
        if (name.Contains(" ")) return name;
        var text = new StringBuilder();
        for (var i = 0; i < name.Length; i++)
        {
            var c = name[i];
            if (c is '_' or '-') { text.Append(' '); continue; }
            // A space goes before a capital that follows a lowercase letter, or that ends a run of
            // capitals and starts a word: "HTMLTable" becomes "HTML Table", "ABC" stays "ABC".
            if (i > 0 && char.IsUpper(c) && (char.IsLower(name[i - 1]) || (i + 1 < name.Length && char.IsLower(name[i + 1]) && char.IsUpper(name[i - 1])))) text.Append(' ');
            text.Append(c);
        }
        return text.ToString().Trim();
    }

    /// <summary>
    /// The category for a tab. If the tab's name isn't listed in the build menu, the same name with a
    /// zero-width space is tried, and used if that one is listed.
    /// </summary>
    private static Piece.PieceCategory Category(string tab)
    {
        var category = PieceManager.Instance.AddPieceCategory(tab);
        if (Listed(tab)) return category;
        // The zero-width space gives a name that looks the same on screen but is a separate
        // category key.
        var withSpace = PieceManager.Instance.AddPieceCategory(tab + "\u200B");
        return Listed(tab + "\u200B") ? withSpace : category;
    }

    /// <summary>Whether the category is one the hammer's build menu has a tab for; always, if it can't be checked.</summary>
    private static bool Listed(string name)
    {
        try
        {
            // Any failure to read the category map counts as listed, so the plain tab name is used
            // rather than the variant.
            return Traverse.Create(PieceManager.Instance).Field("PieceCategories").GetValue() is not Dictionary<string, Piece.PieceCategory> categories
                || categories.ContainsKey(name);
        }
        catch (Exception) { return true; }
    }

    /// <summary>The "Extra pieces" setting as piece=Tab pairs.</summary>
    private static Dictionary<string, string> Extras()
    {
        var map = new Dictionary<string, string>();
        foreach (var part in extraPieces.Value.Split(','))
        {
            var equals = part.IndexOf('=');
            // An entry with no '=' or nothing before it is skipped; for a repeated piece the last
            // entry wins.
            if (equals <= 0) continue;
            var piece = part[..equals].Trim();
            var tab = part[(equals + 1)..].Trim();
            if (piece.Length > 0 && tab.Length > 0) map[piece] = tab;
        }
        return map;
    }

    /// <summary>
    /// Puts this table's mod pieces on their mod's tab, and every other piece back in its original
    /// category and usage tags.
    /// </summary>
    internal static void Sort(PieceTable table)
    {
        var jotunnPieces = new Dictionary<string, BepInPlugin>();
        try
        {
            foreach (var piece in ModRegistry.GetPieces())
                if (piece?.PiecePrefab && piece.SourceMod != null) jotunnPieces[piece.PiecePrefab.name] = piece.SourceMod;
        }
        catch (Exception) { }
        var extras = Extras();
        // Sorted so the summary lists tabs in the same order each time and the change check below
        // isn't fooled by order.
        var tabPieces = new SortedDictionary<string, int>();
        var unsure = new List<string>();
        foreach (var prefab in table.m_pieces)
        {
            var piece = prefab ? prefab.GetComponent<Piece>() : null;
            if (!piece) continue;
            // Only the first sighting is recorded, because later calls see the piece already
            // moved; recording again would store the mod tab as its original place.
            if (!Original.TryGetValue(piece, out var category)) Original[piece] = category = piece.m_category;
            if (!OriginalUsage.TryGetValue(piece, out var usage)) OriginalUsage[piece] = usage = piece.m_usage;
            string tab = null;
            if (sortOn.Value)
            {
                // A manual placement wins over the detected mod, and also moves pieces whose mod
                // can't be told.
                if (extras.TryGetValue(prefab.name, out var named)) tab = named;
                else
                {
                    var source = SourceOf(prefab, jotunnPieces);
                    if (source == null) unsure.Add(prefab.name);
                    // Jotunn's own pieces keep their place.
                    else if (source.GUID != Jotunn.Main.ModGuid) tab = TabFor(source);
                }
            }
            if (tab == null)
            {
                // Unsorted pieces get back what they had when first seen, which undoes an earlier
                // sort after a mod is left alone or sorting is turned off.
                piece.m_category = category; // not a mod's to sort: the game's own place for it
                piece.m_usage = usage;        // and its own tags back
            }
            else
            {
                piece.m_category = Category(tab);
                // Usage tags are cleared on moved pieces; their first tags are kept in
                // OriginalUsage to be put back.
                piece.m_usage = 0;
                tabPieces.TryGetValue(tab, out var before);
                tabPieces[tab] = before + 1;
            }
        }
        var summary = tabPieces.Count == 0 ? "no mod pieces moved"
            : string.Join(", ", tabPieces.Select(pair => $"{pair.Key} ({pair.Value})"));
        // Both lines are logged only when the tab summary changes; a change only in the unsure
        // list won't log again.
        if (summary != lastSummary)
        {
            lastSummary = summary;
            Log.LogInfo("Hammer tabs: " + summary);
            Log.LogInfo("Pieces from the game or from a mod that can't be told, left where they were (use \"Extra pieces\" for a mod's): " + string.Join(", ", unsure));
        }
    }

    /// <summary>
    /// When the hammer is taken out, other hammers' pieces are added and the pieces sorted; any other
    /// tool gets its pieces' own tabs back.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.SetPlaceMode))]
    internal static class TakeOutHammer
    {
        private static void Prefix(PieceTable buildPieces)
        {
            if (!buildPieces) return;
            // Any table other than the hammer's gets its pieces' first categories back, since
            // those pieces may have been moved while merged into the hammer.
            if (buildPieces != Plugin.Hammer())
            {
                try { Plugin.Restore(buildPieces); }
                catch (Exception e) { Plugin.Log.LogWarning("Couldn't restore that tool's tabs: " + e); }
                return;
            }
            // Merging comes before sorting so the added pieces are sorted onto their mod's tab in
            // the same pass; each step is caught on its own so one failing doesn't stop the other.
            try { Plugin.Include(buildPieces); } catch (Exception e) { Plugin.Log.LogWarning("Couldn't add other mods' hammer pieces: " + e); }
            try { Plugin.Sort(buildPieces); } catch (Exception e) { Plugin.Log.LogWarning("Couldn't sort the hammer: " + e); }
        }
    }
}

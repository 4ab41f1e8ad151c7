/*
 * Gives building pieces extra snap points worked out from the box around their colliders (or their
 * meshes when they have no colliders), and can name a piece's existing snap points by where they
 * sit. Bind reads the settings and registers the console command. Each new piece passes through
 * the Piece.Awake postfix into Refresh, which asks Wants whether its kind qualifies and, if so,
 * adds tagged child objects at the positions PointsFor caches per prefab. RecordVanilla records
 * the base game's prefab names and clears every cache at scene start, and IsAutomatic needs that
 * record to tell mod pieces apart. The Pick key and the snappoints command toggle a kind between
 * the picked and turned-off lists and then re-run Refresh over every loaded piece and the held
 * ghost.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PotatoHammer
{
    // ---------------------------------------------------------------- snap pieces
    //
    // Adds snap points to whatever piece the player picks. Appearance and effect are
    // otherwise untouched: the marker is just another snap point.

    internal static class SnapPoints
    {
        /// <summary>
        /// Every setting below is bound under this one heading in the config file.
        /// </summary>
        private const string Section = "3 - Snap points";

        /// <summary>
        /// These stay null until Bind runs, which is why Wants, Update and SnapMessage test them
        /// before reading any values.
        /// </summary>
        private static ConfigEntry<bool> on, automatic, plainNames;
        private static ConfigEntry<int> upTo;
        private static ConfigEntry<KeyboardShortcut> key;
        private static ConfigEntry<string> chosen, refused;

        // The game's own prefabs, as they looked at load (mods add theirs afterwards).
        private static readonly HashSet<string> Vanilla = new HashSet<string>();

        // Shape and snap points of each piece, worked out once per run.
        private static readonly Dictionary<string, List<KeyValuePair<string, Vector3>>> Points =
            new Dictionary<string, List<KeyValuePair<string, Vector3>>>();
        /// <summary>
        /// Caches IsAutomatic's answer per prefab name, including false answers. It is cleared when
        /// either setting it depends on changes and on each scene start.
        /// </summary>
        private static readonly Dictionary<string, bool> Automatic = new Dictionary<string, bool>();
        /// <summary>
        /// Reads the game's private static list of pieces by field name; RefreshAll copies it with
        /// ToList before looping over it.
        /// </summary>
        private static readonly AccessTools.FieldRef<List<Piece>> AllPieces =
            AccessTools.StaticFieldRefAccess<List<Piece>>(AccessTools.Field(typeof(Piece), "s_allPieces"));

        /// <summary>
        /// The SettingChanged handlers re-run RefreshAll, so pieces already in the world gain or
        /// lose points at once. Changes to the two settings behind the automatic rule also empty
        /// its cache first.
        /// </summary>
        internal static void Bind(ConfigFile config)
        {
            on = config.Bind(Section, "Add snap points", true,
                "Give pieces that lack them snap points from their shape: corners, edge middles, top and bottom centres. Only your own building changes.");
            automatic = config.Bind(Section, "Automatic for mod pieces", true,
                "Mods' pieces with only one or two snap points of their own get them without asking. Pieces with none (usually decorations meant to go anywhere) and the game's own pieces only get them when you pick them.");
            plainNames = config.Bind(Section, "Plain snap point names", true,
                "When you pick a snap point while building, name it by where it sits on the piece (Top front left corner, Bottom back edge, Left centre) instead of the name its mod gave it (_snappoint (5), Left 1).");
            // Limited to 1 through 8. With the default of 2, a mod piece with 1 or 2 snap points
            // of its own qualifies, while one with 0 or 3 does not.
            upTo = config.Bind(Section, "Automatic up to", 2,
                new ConfigDescription("Mods' pieces with at least one and at most this many snap points of their own get them automatically.",
                    new AcceptableValueRange<int>(1, 8)));
            // The default is K pressed while left Control is held.
            key = config.Bind(Section, "Pick key", new KeyboardShortcut(KeyCode.K, KeyCode.LeftControl),
                "With the hammer out, look at a built piece and press this to give every piece of its kind snap points, or take them away again. The console command snappoints does the same.");
            // Both lists hold comma-separated prefab names. Wants checks the turned-off list
            // first, so a name that appears in both lists counts as off.
            chosen = config.Bind(Section, "Picked pieces", "",
                "Kept by the Pick key and the snappoints command (the pieces' internal names); no need to edit.");
            refused = config.Bind(Section, "Turned off pieces", "",
                "Kept by the Pick key and the snappoints command (the pieces' internal names); no need to edit.");

            on.SettingChanged += (_, __) => RefreshAll();
            automatic.SettingChanged += (_, __) => { Automatic.Clear(); RefreshAll(); };
            upTo.SettingChanged += (_, __) => { Automatic.Clear(); RefreshAll(); };

            // If the command can't be registered, only a warning is logged, so the Pick key keeps
            // working.
            try
            {
                CommandManager.Instance.AddConsoleCommand(new Command());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't add the snappoints command: " + e.Message);
            }
        }

        // "a, b, c" from the config files into a set; and back again, sorted.
        private static HashSet<string> List(ConfigEntry<string> entry)
        {
            // Splits on commas, trims each part and drops empty ones: "a, ,b" gives {a, b}, and an
            // empty value gives an empty set. The string is parsed again on every call.
            return new HashSet<string>(entry.Value.Split(',').Select(part => part.Trim()).Where(part => part.Length > 0));
        }

        private static void Save(ConfigEntry<string> entry, HashSet<string> names)
        {
            // Sorting keeps the saved text the same whatever order the set happens to hold.
            entry.Value = string.Join(",", names.OrderBy(name => name));
        }

        /// <summary>
        /// Precedence: master switch, then the turned-off list, then the picked list, then the
        /// automatic rule. Before Bind has run, the answer is always false.
        /// </summary>
        private static bool Wants(string prefab)
        {
            if (on == null || refused == null || !on.Value) return false;
            if (List(refused).Contains(prefab)) return false;
            if (List(chosen).Contains(prefab)) return true;
            return automatic.Value && IsAutomatic(prefab);
        }

        // A mod's piece with only a few snap points of its own (a pole, a wall) is
        // missing points, not a decoration meant to go anywhere: it gets points without
        // asking. Pieces with none, usually decorations, are left alone until picked.
        private static bool IsAutomatic(string prefab)
        {
            if (Automatic.TryGetValue(prefab, out bool yes)) return yes;
            yes = false;
            GameObject source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            // While Vanilla is still empty, no prefab can be shown to come from a mod, so the
            // answer is false. That false is cached like any other answer until the next clear.
            if (source && Vanilla.Count > 0 && !Vanilla.Contains(prefab) && source.GetComponent<Piece>())
            {
                // Counts the prefab's own snap points, not those of a placed copy. For example,
                // with upTo at 2, a piece with 0 points gives false, 2 gives true and 3 gives
                // false.
                int own = Own(source.transform).Count;
                yes = own >= 1 && own <= upTo.Value;
            }
            Automatic[prefab] = yes;
            if (yes) Plugin.Log.LogInfo("Snap points added to " + prefab + " automatically (it had only a few of its own).");
            return yes;
        }

        // The snap points a piece was made with: ordinary child objects tagged snappoint.
        // Ours are not made, so they are left out of the count.
        private static List<Transform> Own(Transform root)
        {
            // Only direct children are examined; snap points nested deeper are not counted.
            List<Transform> own = new List<Transform>();
            for (int i = 0; i < root.childCount; i++)
            {
                Transform part = root.GetChild(i);
                // Skipping Marker children means a piece that already carries our points gives the
                // same list as the bare prefab.
                if (part.CompareTag("snappoint") && !part.GetComponent<Marker>()) own.Add(part);
            }
            return own;
        }

        // The automatic snap points, as corners, edge middles and top/bottom centres of
        // the piece's box, in the piece's own space. Points the piece already has are
        // left out.
        private static List<KeyValuePair<string, Vector3>> PointsFor(string prefab)
        {
            // Empty results are cached too, so a piece whose shape couldn't be found isn't
            // measured again before the next clear.
            if (Points.TryGetValue(prefab, out List<KeyValuePair<string, Vector3>> known)) return known;
            List<KeyValuePair<string, Vector3>> points = new List<KeyValuePair<string, Vector3>>();
            GameObject source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
            if (source && Box(source.transform, out Vector3 min, out Vector3 max))
            {
                // Existing points are converted into the root's local space, the same space the
                // box uses, so the two can be compared directly.
                List<Vector3> own = Own(source.transform).Select(point => source.transform.InverseTransformPoint(point.position)).ToList();
                float centreX = (min.x + max.x) / 2f, centreZ = (min.z + max.z) / 2f;
                // Each of the two levels yields 4 corners, 4 edge middles and 1 centre, giving 18
                // candidates before any are dropped.
                foreach (float level in new[] { min.y, max.y })
                {
                    string word = level == min.y ? "Bottom" : "Top";
                    // In the piece's local axes, max z is called front and max x is called right.
                    foreach (float across in new[] { min.z, max.z })
                        foreach (float sideways in new[] { min.x, max.x })
                            points.Add(new KeyValuePair<string, Vector3>(
                                word + " " + (across == max.z ? "front" : "back") + " " + (sideways == max.x ? "right" : "left") + " corner",
                                new Vector3(sideways, level, across)));
                    points.Add(new KeyValuePair<string, Vector3>(word + " front edge", new Vector3(centreX, level, max.z)));
                    points.Add(new KeyValuePair<string, Vector3>(word + " back edge", new Vector3(centreX, level, min.z)));
                    points.Add(new KeyValuePair<string, Vector3>(word + " left edge", new Vector3(min.x, level, centreZ)));
                    points.Add(new KeyValuePair<string, Vector3>(word + " right edge", new Vector3(max.x, level, centreZ)));
                    points.Add(new KeyValuePair<string, Vector3>(word + " centre", new Vector3(centreX, level, centreZ)));
                }
                // A squared distance under 0.0025 means the two points are within 0.05 units. A
                // candidate is dropped if it is that close to an existing point or to a candidate
                // already kept. For a box 0.03 tall, each Top point sits 0.03 from its Bottom
                // twin, so only the 9 Bottom points remain.
                List<KeyValuePair<string, Vector3>> fresh = new List<KeyValuePair<string, Vector3>>();
                foreach (KeyValuePair<string, Vector3> point in points)
                    if (!own.Any(p => (p - point.Value).sqrMagnitude < 0.0025f) &&
                        !fresh.Any(p => (p.Value - point.Value).sqrMagnitude < 0.0025f))
                        fresh.Add(point);
                points = fresh;
            }
            Points[prefab] = points;
            return points;
        }

        // Where a point sits on the piece, in words ("Centre" when it lies nowhere
        // special); returns null when the piece isn't known, so the game keeps its own
        // name for it.
        internal static string Describe(string prefab, Vector3 local)
        {
            if (!Boxes.TryGetValue(prefab, out Bounds? box))
            {
                GameObject source = ZNetScene.instance ? ZNetScene.instance.GetPrefab(prefab) : null;
                // Rebuilds a Bounds from the corners: its centre is their midpoint and its size is
                // max minus min.
                box = source && Box(source.transform, out Vector3 min, out Vector3 max) ? new Bounds((min + max) / 2f, max - min) : default(Bounds?);
                Boxes[prefab] = box;
            }
            if (box == null) return null;
            // The outer fifth at each end of an axis earns that end's word, and any axis thinner
            // than 0.05 earns no word. For y from 0 to 2, values up to 0.4 give Bottom and values
            // from 1.6 give Top.
            string Side(float value, float low, float high, string lowWord, string highWord)
            {
                float size = high - low;
                if (size < 0.05f) return null;                          // flat in that direction
                if (value <= low + size * 0.2f) return lowWord;
                if (value >= high - size * 0.2f) return highWord;
                return null;
            }
            Bounds own = box.Value;
            string up = Side(local.y, own.min.y, own.max.y, "Bottom", "Top");
            string across = Side(local.z, own.min.z, own.max.z, "back", "front");
            string sideways = Side(local.x, own.min.x, own.max.x, "left", "right");
            // Words are ordered height, depth, width. For a box with x and z from -1 to 1 and y
            // from 0 to 2, the point (1, 2, -1) gives Top, back and right, which becomes "Top back
            // right corner".
            List<string> parts = new[] { up, across, sideways }.Where(word => word != null).ToList();
            if (parts.Count == 0) return "Centre";
            string name = string.Join(" ", parts);
            // Only the first letter is raised, so a lone "left" becomes "Left centre".
            name = char.ToUpper(name[0]) + name.Substring(1);
            return parts.Count == 3 ? name + " corner" : parts.Count == 2 ? name + " edge" : name + " centre";
        }

        /// <summary>
        /// Nullable so that a failed lookup is remembered as null rather than looked up again.
        /// </summary>
        private static readonly Dictionary<string, Bounds?> Boxes = new Dictionary<string, Bounds?>();

        // The piece's own box, grown over every collider it has (trigger volumes don't
        // count), in the piece's own space. Falls back to mesh bounds for pieces that
        // have no colliders at all.
        private static bool Box(Transform root, out Vector3 min, out Vector3 max)
        {
            // Starting at the infinities lets the first corner grown in set both min and max.
            min = Vector3.positiveInfinity;
            max = Vector3.negativeInfinity;
            bool seen = false;
            // The true argument includes colliders on inactive children.
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                if (collider.isTrigger) continue;
                Vector3 center, size;
                switch (collider)
                {
                    case BoxCollider part: center = part.center; size = part.size; break;
                    case SphereCollider part:
                        center = part.center;
                        // A sphere is treated as a cube whose side equals its diameter.
                        size = Vector3.one * part.radius * 2f;
                        break;
                    case CapsuleCollider part:
                        center = part.center;
                        size = Vector3.one * part.radius * 2f;
                        // direction 0, 1 or 2 selects the x, y or z axis. The length along that
                        // axis is the height, but never less than the diameter.
                        size[part.direction] = Mathf.Max(part.height, part.radius * 2f);
                        break;
                    case MeshCollider part:
                        if (!part.sharedMesh) continue;
                        center = part.sharedMesh.bounds.center;
                        size = part.sharedMesh.bounds.size;
                        break;
                    // Any other collider type is ignored and does not count as seen.
                    default: continue;
                }
                Grow(root, collider.transform, center, size, ref min, ref max);
                seen = true;
            }
            // Mesh bounds are used only when no collider counted at all.
            if (!seen)
            {
                foreach (MeshFilter mesh in root.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (!mesh.sharedMesh) continue;
                    Grow(root, mesh.transform, mesh.sharedMesh.bounds.center, mesh.sharedMesh.bounds.size, ref min, ref max);
                    seen = true;
                }
            }
            // Fails when nothing was seen, or when the box diagonal is 0.01 units or shorter.
            return seen && (max - min).sqrMagnitude > 0.0001f;
        }

        /// <summary>
        /// Each of the 8 local-box corners goes through world space into root space. This handles
        /// child rotation and scale, but can give a box larger than the rotated shape. Bit 0 picks
        /// x, bit 1 y and bit 2 z: corner 5 is 101, which gives (+x, -y, +z).
        /// </summary>
        private static void Grow(Transform root, Transform part, Vector3 center, Vector3 size, ref Vector3 min, ref Vector3 max)
        {
            for (int corner = 0; corner < 8; corner++)
            {
                Vector3 offset = center + Vector3.Scale(size * 0.5f, new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1));
                Vector3 point = root.InverseTransformPoint(part.TransformPoint(offset));
                min = Vector3.Min(min, point);
                max = Vector3.Max(max, point);
            }
        }

        /// <summary>
        /// Can be called repeatedly. Unwanted markers are destroyed, existing markers on a wanted
        /// piece are kept, and a wanted piece with none gets one child per point from PointsFor.
        /// </summary>
        private static void Refresh(Piece piece)
        {
            if (!piece) return;
            Transform root = piece.transform;
            List<GameObject> ours = new List<GameObject>();
            for (int i = 0; i < root.childCount; i++)
                if (root.GetChild(i).GetComponent<Marker>()) ours.Add(root.GetChild(i).gameObject);
            string prefab = Utils.GetPrefabName(piece.gameObject);
            bool wants = Wants(prefab);
            if (!wants || ours.Count > 0)
            {
                // Unity's Destroy takes effect at the end of the frame, not at once.
                if (!wants) foreach (GameObject old in ours) UnityEngine.Object.Destroy(old);
                return;
            }
            foreach (KeyValuePair<string, Vector3> point in PointsFor(prefab))
            {
                // The tag is the one Own looks for, and the Marker component keeps these out of
                // Own's count. The object's name is the plain name PointsFor chose.
                GameObject marker = new GameObject(point.Key) { tag = "snappoint" };
                marker.AddComponent<Marker>();
                // SetParent with false keeps local values, so the position that follows is in
                // piece space, matching PointsFor.
                marker.transform.SetParent(root, false);
                marker.transform.localPosition = point.Value;
            }
        }

        // Marks the snap points we added, so they can be told apart from the piece's own.
        internal class Marker : MonoBehaviour { }

        // Notes the game's own prefabs before mods add theirs, and forgets what was
        // worked out for the last scene.
        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class RecordVanilla
        {
            /// <summary>
            /// Runs ahead of lower-priority prefixes on ZNetScene.Awake, so prefabs those add
            /// afterwards are not recorded as the game's own.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            private static void Prefix(ZNetScene __instance)
            {
                try
                {
                    // A new scene can hold different prefabs, so every cache keyed by prefab name
                    // is dropped here.
                    Vanilla.Clear();
                    Points.Clear();
                    Automatic.Clear();
                    Boxes.Clear();
                    foreach (GameObject prefab in __instance.m_prefabs)
                        if (prefab) Vanilla.Add(prefab.name);
                    foreach (GameObject prefab in __instance.m_nonNetViewPrefabs)
                        if (prefab) Vanilla.Add(prefab.name);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning("Couldn't list the game's own pieces: " + e.Message);
                }
            }
        }

        // The game says "$msg_snapping $piece_pole_top" with the binding's technical
        // name; swap in the snap point's plain name before it's shown.
        [HarmonyPatch(typeof(Player), nameof(Player.Message))]
        private static class SnapMessage
        {
            /// <summary>
            /// These read the player's private fields by name: the selected manual snap index, the
            /// held piece's snap point list and the held ghost.
            /// </summary>
            private static readonly AccessTools.FieldRef<Player, int> Manual = AccessTools.FieldRefAccess<Player, int>("m_manualSnapPoint");
            private static readonly AccessTools.FieldRef<Player, List<Transform>> GhostPoints = AccessTools.FieldRefAccess<Player, List<Transform>>("m_tempSnapPoints1");
            private static readonly AccessTools.FieldRef<Player, GameObject> Placement = AccessTools.FieldRefAccess<Player, GameObject>("m_placementGhost");

            private static void Prefix(Player __instance, ref string msg)
            {
                try
                {
                    // Only messages starting with "$msg_snapping " are rewritten; all other
                    // messages pass through unchanged.
                    if (plainNames == null || !plainNames.Value || msg == null || !msg.StartsWith("$msg_snapping ")) return;
                    int index = Manual(__instance);
                    List<Transform> points = GhostPoints(__instance);
                    GameObject ghost = Placement(__instance);
                    // The index is checked against the list, and the list, ghost and entry against
                    // null, before anything is read.
                    if (index < 0 || points == null || index >= points.Count || !ghost || !points[index]) return;
                    if (points[index].GetComponent<Marker>()) return;   // one of ours: already named plainly
                    // The point's localPosition is used as piece space, which matches Describe's
                    // box when the point is a direct child of the ghost.
                    string plain = Describe(Utils.GetPrefabName(ghost), points[index].localPosition);
                    // A null answer leaves the game's own name. Any exception is swallowed so the
                    // message is still shown.
                    if (plain != null) msg = "$msg_snapping " + plain;
                }
                catch (Exception) { }
            }
        }

        [HarmonyPatch(typeof(Piece), "Awake")]
        private static class AddToPiece
        {
            /// <summary>
            /// Every piece that wakes, including a newly made placement ghost, goes through
            /// Refresh. Failures are only logged, so the piece itself is still created.
            /// </summary>
            private static void Postfix(Piece __instance)
            {
                try { Refresh(__instance); }
                catch (Exception e) { Plugin.Log.LogWarning("Couldn't add snap points: " + e.Message); }
            }
        }

        // Pieces already on the ground (loaded before this code ran, or placed before
        // someone switched the option on) and the piece being held.
        private static void RefreshAll()
        {
            try
            {
                foreach (Piece piece in AllPieces().ToList()) Refresh(piece);
                // The held ghost is read from the player's private field by name.
                GameObject ghost = Player.m_localPlayer ? Traverse.Create(Player.m_localPlayer).Field("m_placementGhost").GetValue<GameObject>() : null;
                if (ghost) Refresh(ghost.GetComponent<Piece>());
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Couldn't update snap points: " + e.Message);
            }
        }

        // ---- pick a piece: give its kind snap points, or take them away again ----

        internal static void Pick(Terminal context)
        {
            // Flips the piece's kind relative to its current state. For example, an automatic mod
            // piece that currently gets points goes into the turned-off list; picking it again
            // puts it in the picked list, not back under the automatic rule.
            Player player = Player.m_localPlayer;
            Piece piece = player ? player.GetHoveringPiece() : null;
            if (!piece)
            {
                Say(context, "Take out the hammer and look at a built piece first.");
                return;
            }
            string prefab = Utils.GetPrefabName(piece.gameObject);
            string name = Localization.instance.Localize(piece.m_name);
            HashSet<string> wanted = List(chosen), unwanted = List(refused);
            bool wants = Wants(prefab);
            wanted.Remove(prefab);
            unwanted.Remove(prefab);
            if (wants) unwanted.Add(prefab); else wanted.Add(prefab);
            Save(chosen, wanted);
            Save(refused, unwanted);
            RefreshAll();
            // When the master switch is off, Wants returned false, so the kind was added to the
            // picked list and takes effect once the switch is turned on.
            if (!on.Value) Say(context, name + ": saved, but \"Add snap points\" is off in the settings.");
            else if (wants) Say(context, name + ": back to its own snap points.");
            else
            {
                // This is the same cached list Refresh used, so the count matches what was added.
                // It is 0 when the shape couldn't be found or every candidate sat on an existing
                // point.
                int added = PointsFor(prefab).Count;
                Say(context, added > 0 ? $"{name}: {added} snap points added (corners, edges and centres)." : name + ": couldn't work out its shape, so no points were added.");
            }
        }

        private static void Say(Terminal context, string text)
        {
            // The key path passes a null context, so in that case the text goes only to the screen
            // and the log.
            if (context) context.AddString(text);
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center, text);
            Plugin.Log.LogInfo("Snap points: " + text);
        }

        /// <summary>
        /// Acts only when Bind has run, the switch is on and a local player exists. It also ignores
        /// the key while the console, chat, a text box, a menu or the inventory is open, and
        /// outside place mode.
        /// </summary>
        internal static void Update()
        {
            if (on == null || key == null || !on.Value || !Player.m_localPlayer) return;
            if (!key.Value.IsDown()) return;
            if (Console.IsVisible() || (Chat.instance && Chat.instance.HasFocus()) || TextInput.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible()) return;
            if (!Player.m_localPlayer.InPlaceMode()) return;
            Pick(null);
        }

        /// <summary>
        /// Registered by Bind; any arguments are ignored.
        /// </summary>
        private class Command : ConsoleCommand
        {
            public override string Name => "snappoints";
            public override string Help => "Look at a built piece with the hammer out: give every piece of its kind snap points, or take them away.";
            public override void Run(string[] args, Terminal context) { Pick(context); }
        }
    }
}

/*
 * Collects the world's portals from two sources into one dictionary keyed by rounded x,z:
 * snapshots the server broadcasts over routed RPC, and a local ZDOMan scan every 30 s. The
 * dictionary is then mirrored into minimap pins, floating name labels and an on-screen list of the
 * nearest portals. Awake binds config, installs the Harmony patches and starts the server side.
 * Update handles the two hotkeys and ticks the item finder, and OnGUI manages the cursor and draws
 * the list. While the finder window is open, patches on Menu.IsVisible and GameCamera keep the
 * game from taking the mouse. The coroutines start once per local player object from the OnSpawned
 * postfix.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using ValheimShared;

namespace PortalLister
{
    /// <summary>
    /// Guid doubles as the Harmony instance id in Awake.
    /// </summary>
    [BepInPlugin(Guid, "Portal Lister", "1.0.0")]
    public class PortalListerPlugin : BaseUnityPlugin
    {
        public const string Guid = "local.portallister";
        /// <summary>
        /// Null until Awake runs; an earlier WriteLog fails its append inside the catch, so only
        /// the Unity log line appears.
        /// </summary>
        internal static string LogPath;
        internal static ConfigEntry<bool> ShowPortals;
        internal static ConfigEntry<KeyboardShortcut> ToggleKey;
        internal static ConfigEntry<KeyboardShortcut> ItemFinderKey;
        internal static ConfigEntry<bool> Verbose;
        internal static ConfigEntry<float> SlowFrameMs;
        /// <summary>
        /// Previous OnGUI result, so the cursor is relocked once, on the open-to-closed transition,
        /// rather than on every GUI call while no window is open.
        /// </summary>
        bool _wasWindowOpen;

        /// <summary>
        /// Order matters: the log is rotated before the "loaded" line is written, and every config
        /// entry is bound before patches are installed and the server side starts, so code reached
        /// from those sees the entries set.
        /// </summary>
        void Awake()
        {
            LogPath = Path.Combine(Paths.ConfigPath, "PortalLister.log");
            RotateLog(LogPath);

            ShowPortals = Config.Bind("General", "ShowPortals", true, "Show portal pins on the map and the nearest-portals list on screen.");
            ToggleKey = Config.Bind("General", "ToggleKey", new KeyboardShortcut(KeyCode.F10), "Show/hide portal pins and the portal list.");
            ItemFinderKey = Config.Bind("General", "ItemFinderKey", new KeyboardShortcut(KeyCode.F11), "Open/close the 'which chest has X' item finder window.");
            Verbose = Config.Bind("Debug", "VerboseLog", false, "Log every periodic check and network message, not just changes and errors.");
            SlowFrameMs = Config.Bind("Debug", "LogSlowFramesMs", 60f,
                "Log frames longer than this (ms) with what this plugin did in them. 0 = off.");

            WriteLog("=== Portal Lister 1.0.0 loaded ===");
            new Harmony(Guid).PatchAll();
            ServerRole.Start(this);
        }

        /// <summary>
        /// Once the file passes 2 * 1024 * 1024 = 2,097,152 bytes, it is copied over any earlier
        /// .old and deleted, and the next append starts a fresh file. Any I/O error is swallowed so
        /// logging cannot stop the plugin loading.
        /// </summary>
        internal static void RotateLog(string path)
        {
            try
            {
                if (File.Exists(path) && new FileInfo(path).Length > 2 * 1024 * 1024)
                {
                    File.Copy(path, path + ".old", true);
                    File.Delete(path);
                }
            }
            catch { }
        }

        void Update()
        {
            // Re-read every frame, so changing LogSlowFramesMs takes effect live; BeginFrame runs
            // before the player check so frame timing also covers menus.
            Perf.Enabled = SlowFrameMs.Value > 0;
            Perf.BeginFrame(WriteLog, SlowFrameMs.Value);
            if (Player.m_localPlayer == null) return;

            // Flips the persisted config value, then rebuilds pins at once instead of waiting for
            // the next portal change.
            if (ToggleKey.Value.IsDown())
            {
                ShowPortals.Value = !ShowPortals.Value;
                OnPlayerSpawnedPatch.ApplyVisibility();
                WriteLog($"Toggled portal pins: now {(ShowPortals.Value ? "SHOWN" : "HIDDEN")}.");
            }

            if (ItemFinderKey.Value.IsDown())
                ContainerUI.Toggle();

            using (Perf.Measure("Finder refresh"))
                ContainerUI.Tick();
        }

        void OnGUI()
        {
            // Cursor is unlocked on every GUI call while a window is open, since game code may
            // relock it between calls.
            if (Player.m_localPlayer == null) return;
            bool open = AnyWindowOpen;
            if (open)
            {
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else if (_wasWindowOpen)
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            _wasWindowOpen = open;
            // Draws from the same dictionary that pins and labels are built from.
            using (Perf.Measure("Portal overlay"))
                PortalListUI.Draw(OnPlayerSpawnedPatch.KnownPortals);
        }

        /// <summary>
        /// The Unity log gets the prefixed message and the file gets a timestamped line; file
        /// errors are ignored so a locked or missing file never breaks a caller.
        /// </summary>
        internal static void WriteLog(string msg)
        {
            string line = $"[{DateTime.Now:HH:mm:ss}] {msg}";
            Debug.Log("[PortalLister] " + msg);
            try { File.AppendAllText(LogPath, line + Environment.NewLine); } catch { }
        }

        // high-frequency chatter (periodic checks, per-event network noise), gated by Verbose
        internal static void VerboseLog(string msg)
        {
            // The null check lets this run before Awake has bound Verbose; nothing is written
            // then.
            if (Verbose != null && Verbose.Value) WriteLog(msg);
        }

        /// <summary>
        /// Only the item finder window counts at present; the menu and camera patches below and the
        /// cursor handling all key off this.
        /// </summary>
        internal static bool AnyWindowOpen => ContainerUI.IsOpen;
    }

    // --- block the game's main menu while the item finder window is open -------------
    [HarmonyPatch(typeof(Menu), "IsVisible")]
    static class MenuIsVisiblePatch
    {
        /// <summary>
        /// Reports the menu as visible while the finder is open, so game code that checks
        /// Menu.IsVisible treats the window as a menu; PortalListUI.Draw also hides the list then.
        /// </summary>
        static void Postfix(ref bool __result)
        {
            if (PortalListerPlugin.AnyWindowOpen) __result = true;
        }
    }

    [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
    static class GameCameraMenuPatch
    {
        /// <summary>
        /// Runs after every UpdateMouseCapture and overrides the flag it computed: released with
        /// the cursor unlocked while a window is open, captured otherwise.
        /// </summary>
        static void Postfix(ref bool ___m_mouseCapture)
        {
            if (PortalListerPlugin.AnyWindowOpen)
            {
                ___m_mouseCapture = false;
                Cursor.lockState = CursorLockMode.None;
                Cursor.visible = true;
            }
            else
            {
                ___m_mouseCapture = true;
            }
        }
    }

    // --- client-side detection/discovery --------------------------------------
    [HarmonyPatch(typeof(Player), "OnSpawned")]
    static class OnPlayerSpawnedPatch
    {
        /// <summary>
        /// The local player object the coroutines were started on; a respawn or relog spawns a new
        /// object, and they start again on it.
        /// </summary>
        static Player _startedOn;
        /// <summary>
        /// Key is PortalKey(pos); value is the last seen position, tag and rotation. Server
        /// snapshots and local scans both write through UpsertPortal, and only server snapshots
        /// remove entries.
        /// </summary>
        static readonly Dictionary<string, (Vector3 pos, string tag, Quaternion rot)> _knownPortals = new Dictionary<string, (Vector3, string, Quaternion)>();
        /// <summary>
        /// Pins this class added, kept so exactly these can be removed before each rebuild.
        /// </summary>
        static readonly List<Minimap.PinData> _activePins = new List<Minimap.PinData>();
        /// <summary>
        /// RPC instance the handlers were registered on; a different instance means registration is
        /// needed again.
        /// </summary>
        static ZRoutedRpc _rpcRegisteredOn;
        /// <summary>
        /// Starts at -1, which no list count can equal, so the first scan always writes the full
        /// listing.
        /// </summary>
        static int _lastLoggedCount = -1;
        /// <summary>
        /// Read-only view handed to the on-screen list.
        /// </summary>
        internal static IReadOnlyDictionary<string, (Vector3 pos, string tag, Quaternion rot)> KnownPortals => _knownPortals;

        static void Postfix(Player __instance)
        {
            // Same object spawning again: coroutines are already running on it.
            if (_startedOn == __instance) return;
            // OnSpawned runs for every player object this client ever spawns, not just the local one -
            // can't count on whether the local player's object exists yet (or at all) at this point.
            if (__instance == null || __instance != Player.m_localPlayer) return;
            // Set before starting the coroutines, so a second OnSpawned for the same object cannot
            // launch duplicates.
            _startedOn = __instance;
            __instance.StartCoroutine(WaitForRpcAndRegister());
            __instance.StartCoroutine(DumpRoutine());
        }

        static System.Collections.IEnumerator WaitForRpcAndRegister()
        {
            // ZRoutedRpc.instance isn't guaranteed to exist by the time OnSpawned runs - on a dedicated
            // server it's a separate OS process, and either side's connection can take a moment to come
            // up. Wait a bit rather than just assuming it's already there.
            for (float waited = 0f; ZRoutedRpc.instance == null && waited < 60f; waited += 1f)
                yield return new WaitForSeconds(1f);

            // Still null here means the roughly 60 one-second waits ran out.
            if (ZRoutedRpc.instance == null)
            {
                PortalListerPlugin.WriteLog("ZRoutedRpc never became available - skipping server-broadcast listener, local proximity scan only.");
                yield break;
            }

            // Handlers are registered once per RPC instance, since a second Register for the same
            // name would replace the first; a new world brings a new instance without them.
            if (_rpcRegisteredOn != ZRoutedRpc.instance)
            {
                ZRoutedRpc.instance.Register<ZPackage>(Protocol.Portals, OnReceivePortalsFromServer);
                ZRoutedRpc.instance.Register<ZPackage>(Protocol.ContainersFull, ContainerIndexClient.OnFull);
                ZRoutedRpc.instance.Register<ZPackage>(Protocol.ContainersDelta, ContainerIndexClient.OnDelta);
                _rpcRegisteredOn = ZRoutedRpc.instance;
                // Sent once per RPC instance, right after registration.
                ContainerIndexClient.RequestFull();
                PortalListerPlugin.WriteLog("Registered listeners and requested a snapshot from the server.");
            }
        }

        /// <summary>
        /// Each message is treated as a full snapshot: every entry is upserted, then known keys
        /// missing from it are removed. Example: known A, B, C; message holds A and B with a new
        /// tag, so B counts as changed, C is removed and newCount is 2. On a parse exception,
        /// entries already upserted stay.
        /// </summary>
        static void OnReceivePortalsFromServer(long sender, ZPackage pkg)
        {
            try
            {
                // A false CheckVersion result drops the message before the count is read.
                if (!ContainerIndexClient.CheckVersion(pkg.ReadInt(), "portal list")) return;
                int count = pkg.ReadInt();
                int newCount = 0;
                var freshKeys = new HashSet<string>();
                for (int i = 0; i < count; i++)
                {
                    string tag = pkg.ReadString();
                    Vector3 pos = pkg.ReadVector3();
                    Quaternion rot = pkg.ReadQuaternion();
                    // Collected under the dictionary's own key so the removal pass below compares
                    // like with like.
                    freshKeys.Add(PortalKey(pos));
                    if (UpsertPortal(pos, tag, rot)) newCount++;
                }
                if (count == 0 && _knownPortals.Count > 0)
                {
                    // A 0-count snapshot while we already know portals is almost certainly a transient glitch
                    // (ZDOMan hiccup, network blip), not a real "every portal is gone from the whole world" -
                    // treating it as truth would wipe the whole map for a split second every time it happened.
                    PortalListerPlugin.WriteLog($"[RPC] Server reported 0 portals while {_knownPortals.Count} were known - ignoring as a likely transient glitch rather than wiping everything.");
                    return;
                }
                // ToList snapshots the keys first; removing from the dictionary while enumerating
                // Keys would throw.
                var removed = _knownPortals.Keys.Where(k => !freshKeys.Contains(k)).ToList();
                foreach (var k in removed)
                {
                    PortalListerPlugin.WriteLog($"  REMOVED: portal '{_knownPortals[k].tag}' no longer exists.");
                    _knownPortals.Remove(k);
                }
                // Removals count too, so a snapshot that only removes portals still rebuilds pins
                // and labels.
                newCount += removed.Count;
                PortalListerPlugin.VerboseLog($"[RPC] Received {count} portal(s) from server ({newCount} new/changed/removed, total known: {_knownPortals.Count}).");
                if (newCount > 0) ApplyVisibility();
            }
            catch (Exception ex)
            {
                PortalListerPlugin.WriteLog($"[RPC] ERROR parsing server broadcast: {ex}");
            }
        }

        /// <summary>
        /// Loops until the player object's coroutines stop. The first scan runs 30 s after spawn,
        /// and tick 3 is labelled "tick 3 (t+90s)".
        /// </summary>
        static System.Collections.IEnumerator DumpRoutine()
        {
            PortalListerPlugin.VerboseLog($"Local portal scan: re-checking every 30s for newly synced portals.");
            for (int tick = 1; ; tick++)
            {
                yield return new WaitForSeconds(30f);
                PinNewPortals(DumpPortals($"tick {tick} (t+{tick * 30}s)", out _));
            }
        }

        // only adds/updates pins for portals we haven't seen before (or whose label/rotation changed)
        static void PinNewPortals(List<ZDO> portals)
        {
            // DumpPortals returns null when ZDOMan is missing or the scan throws.
            if (portals == null) return;
            int newCount = 0;
            foreach (var zdo in portals)
            {
                // Local scans only add or update entries; a portal gone from ZDOMan stays known
                // until a server snapshot omits it.
                if (!zdo.IsValid()) continue;
                string tag = zdo.GetString("tag", "");
                Vector3 pos = zdo.GetPosition();
                Quaternion rot = zdo.GetRotation();
                if (UpsertPortal(pos, tag, rot)) newCount++;
            }

            if (newCount > 0)
            {
                PortalListerPlugin.WriteLog($"Found {newCount} new/changed portal(s) this pass (total known so far this session: {_knownPortals.Count}).");
                ApplyVisibility();
            }
        }

        /// <summary>
        /// Height is ignored and x,z rounded to whole units: (103.6, 30, -47.4) gives "104,-47".
        /// Two portals in the same rounded cell share one entry, and the later write wins.
        /// </summary>
        static string PortalKey(Vector3 pos) => $"{Mathf.RoundToInt(pos.x)},{Mathf.RoundToInt(pos.z)}";

        // returns true if this is a genuinely new portal or its tag/rotation changed
        static bool UpsertPortal(Vector3 pos, string tag, Quaternion rot)
        {
            // Returns false only when the key exists with the same tag and rotation; Unity's
            // Quaternion == is approximate, so tiny float noise does not count as a change.
            string key = PortalKey(pos);
            if (_knownPortals.TryGetValue(key, out var existing))
            {
                if (existing.tag == tag && existing.rot == rot) return false;
                PortalListerPlugin.WriteLog($"  Portal at ({pos.x:F1}, {pos.z:F1}) changed: '{existing.tag}' -> '{tag}'.");
            }
            else
            {
                PortalListerPlugin.WriteLog($"  NEW: found '{tag}' at ({pos.x:F1}, {pos.y:F1}, {pos.z:F1}).");
            }
            // Overwrites position as well, so a move within the same rounded cell updates the
            // stored point.
            _knownPortals[key] = (pos, tag, rot);
            return true;
        }

        /// <summary>
        /// Labels are synced first with show fixed at true, so they follow the dictionary even
        /// before the minimap exists and whether or not pins are shown. Pins are then fully
        /// rebuilt: all removed, then one added per known portal.
        /// </summary>
        internal static void ApplyVisibility()
        {
            PortalWorldLabels.Sync(_knownPortals, true);
            if (Minimap.instance == null) return;

            foreach (var pin in _activePins)
                Minimap.instance.RemovePin(pin);
            _activePins.Clear();

            // Hidden: the pins were just removed, so returning leaves none on the map.
            if (!PortalListerPlugin.ShowPortals.Value) return;

            Sprite sprite = GetOrBuildPortalSprite();
            foreach (var kvp in _knownPortals)
            {
                var (pos, tag, _) = kvp.Value;
                // Every pin uses Icon3 with its sprite replaced below; the title prefixes the tag
                // with "Portal: ".
                var pin = Minimap.instance.AddPin(pos, Minimap.PinType.Icon3, "Portal: " + tag, save: false, isChecked: false);
                if (pin != null)
                {
                    pin.m_icon = sprite;
                    // Set on both the pin data and its icon element when that element exists.
                    if (pin.m_iconElement != null) pin.m_iconElement.sprite = sprite;
                    _activePins.Add(pin);
                }
            }
        }

        // builds a swirl sprite for the portal pins - marker pins
        // only accept a full Sprite asset, not a raw Texture2D/Unity Texture
        static Sprite GetOrBuildPortalSprite()
        {
            // Built lazily on first use and reused for every pin afterwards.
            if (_portalSprite != null) return _portalSprite;
            const int size = 32;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            var center = new Vector2(size / 2f, size / 2f);
            // With size 32: center (16,16), outer radius 15, inner 12, giving a 3-pixel white
            // ring.
            float outer = size / 2f - 1f, inner = outer - 3f;
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            for (int x = 0; x < size; x++)
            {
                // Sampled at pixel centers. Pixel (28,15) gives d ≈ 12.51, so it falls in the
                // ring; pixel (31,16) gives d ≈ 15.5, so it is transparent.
                var p = new Vector2(x + 0.5f, y + 0.5f);
                float d = Vector2.Distance(p, center);
                Color c;
                if (d > outer) c = new Color(0, 0, 0, 0);
                else if (d > inner) c = Color.white; // thin border, keeps it readable on any map background
                else
                {
                    float t = d / inner, angle = Mathf.Atan2(p.y - center.y, p.x - center.x);
                    // Hue from the pixel's angle plus a radial twist of 0.6 across the disc. The
                    // center pixel has angle π/4 and t ≈ 0.059, so hue ≈ 0.125 + 0.035 = 0.16
                    // before the 35% blend toward purple.
                    float hue = Mathf.Repeat(angle / (2f * Mathf.PI) + t * 0.6f, 1f);
                    c = Color.Lerp(Color.HSVToRGB(hue, 0.85f, 1f), new Color(0.65f, 0.10f, 0.90f), 0.35f);
                }
                pixels[y * size + x] = c;
            }
            tex.SetPixels32(pixels);
            tex.Apply();
            // 100 pixels per unit with a centered pivot.
            _portalSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), 100f);
            return _portalSprite;
        }

        static Sprite _portalSprite;

        /// <summary>
        /// Returns ZDOMan's portal list, or null with count -1 when ZDOMan is missing or the scan
        /// throws. The sorted listing is written only when the count differs from the last logged
        /// one, so a change that keeps the count is not listed, though the returned list is still
        /// used for pins.
        /// </summary>
        static List<ZDO> DumpPortals(string label, out int count)
        {
            count = -1;
            try
            {
                if (ZDOMan.instance == null)
                {
                    PortalListerPlugin.WriteLog($"[{label}] ZDOMan.instance is null, can't check yet.");
                    return null;
                }

                var portals = ZDOMan.instance.GetPortalList();
                count = portals.Count;

                if (count == _lastLoggedCount)
                {
                    PortalListerPlugin.VerboseLog($"[{label}] still {count} portal ZDO(s) known, no change.");
                    return portals;
                }
                _lastLoggedCount = count;

                PortalListerPlugin.WriteLog($"[{label}] ZDOMan reports {count} portal ZDO(s):");
                int i = 0;
                // Sorting by tag only orders the log; i also counts invalid entries, so numbers
                // match positions in that order.
                foreach (var zdo in portals.OrderBy(z => z.GetString("tag", "")))
                {
                    i++;
                    if (!zdo.IsValid())
                    {
                        PortalListerPlugin.WriteLog($"  [{i}] <invalid/stale ZDO, skipped>");
                        continue;
                    }

                    Vector3 pos = zdo.GetPosition();
                    string tag = zdo.GetString("tag", "");
                    string target = zdo.GetString("target", "");

                    int prefabHash = zdo.GetPrefab();
                    // Stays "?" when the scene or the prefab for that hash is missing.
                    string prefabName = "?";
                    if (ZNetScene.instance != null)
                    {
                        var go = ZNetScene.instance.GetPrefab(prefabHash);
                        if (go != null) prefabName = go.name;
                    }

                    PortalListerPlugin.WriteLog($"  [{i}] tag='{tag}' pos=({pos.x:F1}, {pos.y:F1}, {pos.z:F1}) prefab='{prefabName}' target='{target}'");
                }
                return portals;
            }
            catch (Exception ex)
            {
                PortalListerPlugin.WriteLog($"[{label}] ERROR: {ex}");
                return null;
            }
        }
    }

    // --- float each portal's name label upright above its arch ----------------
    // labels are TextMeshPro objects; a TMP_FontAsset already loaded by the game is borrowed
    // rather than building one, and given an outline and orange glow.
    internal static class PortalWorldLabels
    {
        /// <summary>
        /// One label object per key; null values are destroyed objects, which Sync replaces.
        /// </summary>
        static readonly Dictionary<string, GameObject> _labels = new Dictionary<string, GameObject>(); // keyed the same way as PortalKey
        /// <summary>
        /// Cached after the first successful lookup and shared by every label.
        /// </summary>
        static TMP_FontAsset _cachedFont;
        /// <summary>
        /// One material for all labels, so the outline and glow settings are applied once.
        /// </summary>
        static Material _sharedMaterial;

        // drives labels off OnPlayerSpawnedPatch's final merged dictionary rather than trying to hook
        // every one of the many places that dictionary gets updated individually (initial scan, RPC
        // update, periodic re-scans, removal) - simpler to have one place that just always matches it
        internal static void Sync(IReadOnlyDictionary<string, (Vector3 pos, string tag, Quaternion rot)> knownPortals, bool show)
        {
            // show false destroys every label and forgets them; the next Sync with true recreates
            // all of them.
            if (!show)
            {
                foreach (var go in _labels.Values)
                    if (go != null) UnityEngine.Object.Destroy(go);
                _labels.Clear();
                return;
            }

            // Stale labels go first, so the loop below only sees keys still in the dictionary.
            var stale = _labels.Keys.Where(k => !knownPortals.ContainsKey(k)).ToList();
            foreach (var k in stale)
            {
                if (_labels[k] != null) UnityEngine.Object.Destroy(_labels[k]);
                _labels.Remove(k);
            }
            if (stale.Count > 0) PortalListerPlugin.WriteLog($"PortalWorldLabels: removed {stale.Count} label(s) for portal(s) no longer in the world.");

            int created = 0, renamed = 0;
            foreach (var kvp in knownPortals)
            {
                // Unity's overloaded null makes a destroyed label fail this test, so it falls
                // through and is recreated.
                if (_labels.TryGetValue(kvp.Key, out var existing) && existing != null)
                {
                    var tmp = existing.GetComponent<TextMeshPro>();
                    var labelRot = LabelRotation(kvp.Value.rot);
                    // A new text or a turned portal refreshes both text and rotation.
                    if (tmp != null && (tmp.text != kvp.Value.tag || existing.transform.rotation != labelRot))
                    {
                        tmp.text = kvp.Value.tag;
                        existing.transform.rotation = labelRot;
                        renamed++;
                    }
                    continue;
                }

                // A label's position is set only here, so a move within the same key keeps the old
                // position.
                _labels[kvp.Key] = CreateLabel(kvp.Value.pos, kvp.Value.tag, kvp.Value.rot);
                created++;
            }
            if (created > 0 || renamed > 0) PortalListerPlugin.WriteLog($"PortalWorldLabels: created {created}, updated {renamed} world label(s), {_labels.Count} total active.");
        }

        static TMP_FontAsset FindAnyLoadedFont()
        {
            // Prefers a font whose name contains "norse", then "averia", then any loaded one. When
            // none is loaded the null result is not cached and the search repeats on the next
            // label.
            if (_cachedFont != null) return _cachedFont;
            var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
            _cachedFont = all.FirstOrDefault(f => f.name.IndexOf("norse", StringComparison.OrdinalIgnoreCase) >= 0)
                       ?? all.FirstOrDefault(f => f.name.IndexOf("averia", StringComparison.OrdinalIgnoreCase) >= 0)
                       ?? all.FirstOrDefault();
            if (_cachedFont != null) PortalListerPlugin.VerboseLog($"PortalWorldLabels: using font \"{_cachedFont.name}\".");
            return _cachedFont;
        }

        // copy of the font's material with a black outline and an orange glow
        static Material SharedMaterial(TMP_FontAsset font)
        {
            // Null when there is no font or the font has no material; that is not cached either,
            // and the label keeps TextMeshPro's default material.
            if (_sharedMaterial != null) return _sharedMaterial;
            if (font == null || font.material == null) return null;
            // Built on a copy so the font's own material, which the game's other text uses, is
            // left unchanged.
            _sharedMaterial = new Material(font.material);
            _sharedMaterial.SetFloat("_OutlineWidth", 0.08f);
            _sharedMaterial.SetColor("_OutlineColor", Color.black);
            _sharedMaterial.EnableKeyword("GLOW_ON");
            _sharedMaterial.SetColor("_GlowColor", new Color(1f, 0.65f, 0.15f, 1f));
            _sharedMaterial.SetFloat("_GlowOffset", 0f);
            _sharedMaterial.SetFloat("_GlowInner", 0.2f);
            _sharedMaterial.SetFloat("_GlowOuter", 0.6f);
            _sharedMaterial.SetFloat("_GlowPower", 0.8f);
            return _sharedMaterial;
        }

        // Turned 180 degrees about Y so the text reads correctly from the portal's front. Sync
        // compares against this, so a label is refreshed only when its portal turns.
        static Quaternion LabelRotation(Quaternion portalRot) => portalRot * Quaternion.Euler(0f, 180f, 0f);

        static GameObject CreateLabel(Vector3 pos, string tag, Quaternion rot)
        {
            var go = new GameObject("PortalLister_Label_" + tag);
            // Copies the local player's layer when a player exists.
            if (Player.m_localPlayer != null) go.layer = Player.m_localPlayer.gameObject.layer;
            // Two units above the portal's stored position.
            go.transform.position = pos + Vector3.up * 2f;
            go.transform.rotation = LabelRotation(rot);
            go.transform.localScale = Vector3.one;

            var tmp = go.AddComponent<TextMeshPro>();
            var font = FindAnyLoadedFont();
            if (font != null) tmp.font = font;
            var mat = SharedMaterial(font);
            if (mat != null) tmp.fontSharedMaterial = mat;
            tmp.text = tag;
            tmp.fontSize = 3f;
            tmp.alignment = TextAlignmentOptions.Center;
            tmp.textWrappingMode = TextWrappingModes.NoWrap;
            tmp.color = new Color(1f, 0.55f, 0.1f, 1f);
            // Builds the mesh now rather than on TextMeshPro's next update.
            tmp.ForceMeshUpdate(true, true);
            return go;
        }
    }

    // --- tiny on-screen list of the nearest known portals ---------------------------
    internal static class PortalListUI
    {
        const int MaxShown = 12;
        const float Width = 250f, LineHeight = 20f;
        static GUIStyle _style;

        /// <summary>
        /// Returns early when portals are hidden or none are known, there is no player, or the
        /// minimap, inventory or a menu is open; the patched Menu.IsVisible also hides the list
        /// while the finder window is open.
        /// </summary>
        internal static void Draw(IReadOnlyDictionary<string, (Vector3 pos, string tag, Quaternion rot)> knownPortals)
        {
            if (!PortalListerPlugin.ShowPortals.Value || knownPortals.Count == 0) return;
            if (Player.m_localPlayer == null) return;
            if (Minimap.IsOpen() || InventoryGui.IsVisible() || Menu.IsVisible()) return;

            Vector3 me = Player.m_localPlayer.transform.position;
            // Sorts every known portal by 3D distance, height included, and keeps the closest 12.
            var nearest = knownPortals.Values
                .Select(v => (tag: v.tag, dist: Vector3.Distance(me, v.pos)))
                .OrderBy(t => t.dist)
                .Take(MaxShown)
                .ToList();

            if (_style == null)
                _style = new GUIStyle(GUI.skin.label) { fontSize = 14, richText = false };

            // One line per portal plus the header, plus 12 px padding: 3 portals give 20 * 4 + 12
            // = 92.
            float boxHeight = (LineHeight * (nearest.Count + 1)) + 12f;
            // Right edge sits LineHeight (20 px) in from the screen edge; the top is fixed at 260
            // px.
            var boxRect = new Rect(Screen.width - Width - LineHeight, 260f, Width, boxHeight);
            GUI.Box(boxRect, GUIContent.none);

            float y = boxRect.y + 6f;
            GUI.Label(new Rect(boxRect.x + 8f, y, Width - 16f, LineHeight), "Nearest portals (F10 to hide)", _style);
            foreach (var (tag, dist) in nearest)
            {
                y += LineHeight;
                // Empty tags show as "(unnamed)"; distance is rounded to whole metres.
                GUI.Label(new Rect(boxRect.x + 8f, y, Width - 16f, LineHeight), $"{(string.IsNullOrEmpty(tag) ? "(unnamed)" : tag)} - {dist:F0}m", _style);
            }
        }
    }
}

// The host's part: loads the plug-in as the BepInEx loader does, runs a world from a script as the game does, and
// prints what the screen would show. See the README for what a script line can say.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

public static class Host
{
    /// <summary>
    /// Length of each scripted frame: "run 1" gives 1 / 0.02 = 50 frames, and press, type and click
    /// each run one frame of this length.
    /// </summary>
    public const float FrameSeconds = 0.02f;
    /// <summary>
    /// Id the Game is created with, and the creator a chest line stores when it names "me".
    /// </summary>
    public const long PlayerID = 1001L;
    // What the script built, by its id: the world objects and the loaded chests.
    public static readonly Dictionary<string, ZDO> Objects = new Dictionary<string, ZDO>();
    public static readonly Dictionary<string, GameObject> Loaded = new Dictionary<string, GameObject>();
    /// <summary>
    /// Set by a "join" line and read only when the first other line creates the Game, which then
    /// starts as a client instead of a server.
    /// </summary>
    static bool s_client;

    public static void Main(string[] args)
    {
        Load(Directory.GetCurrentDirectory());
        var script = args.Length > 0 ? File.ReadAllLines(args[0]) : Console.In.ReadToEnd().Split('\n');
        foreach (var line in script) Run(line);
    }

    // As the loader: the config folder, then the plug-in's [BepInPlugin] class on a new object, before any world.
    public static void Load(string gameDir)
    {
        Paths.ConfigPath = Directory.CreateDirectory(Path.Combine(gameDir, "BepInEx", "config")).FullName;
        var plugin = Assembly.Load("PortalLister").GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
        new GameObject("BepInEx_Manager").AddComponent(plugin);
    }

    public static void Run(string line)
    {
        // Text after a '#' is a remark, so a "word" translation cannot contain '#'; Trim also
        // drops the '\r' left by Windows line endings.
        line = line.Split('#')[0].Trim();
        if (line.Length == 0) return;
        Console.WriteLine("> " + line);
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        // The words after the command, or after the key of a "word" line, joined by single spaces:
        // "word $k  Hello   there" gives "Hello there".
        string rest = string.Join(" ", a.Skip(a[0] == "word" ? 2 : 1));
        if (a[0] == "join") { s_client = true; return; }
        if (Game.instance == null) new Game(!s_client, PlayerID);
        switch (a[0])
        {
            case "word": Localization.instance.m_translations[a[1]] = rest; break;
            case "prefab": Prefab(a); break;
            // portal id prefab tag x y z: the portal gets only a ZDO with its tag; no object is
            // loaded for it.
            case "portal": Create(a[1], a[2], Vec(a, 4)).Set("tag", a[3]); break;
            case "rename": Objects[a[1]].Set("tag", a[2]); break;
            case "chest":
                var chest = Create(a[1], a[2], Vec(a, 3));
                // chest id prefab x y z creator items...: "me" stands for PlayerID, and anything
                // else must parse as a long.
                chest.Set(ZDOVars.s_creator, a[6] == "me" ? PlayerID : long.Parse(a[6]));
                Fill(chest, a.Skip(7));
                Loaded[a[1]] = ZNetScene.instance.CreateObject(chest);
                break;
            case "fill": Fill(Objects[a[1]], a.Skip(2)); break;
            case "remove":
                // The id stays in Objects, and Object.Destroy takes effect only at the end of the
                // next frame.
                ZDOMan.instance.DestroyZDO(Objects[a[1]]);
                if (Loaded.TryGetValue(a[1], out var loaded)) Object.Destroy(loaded);
                break;
            case "spawn": Game.instance.SpawnPlayer(Vec(a, 1)); break;
            case "move": Player.m_localPlayer.transform.position = Vec(a, 1); break;
            case "run":
                // Seconds become a rounded frame count: "run 0.5" gives 25 frames.
                for (int i = (int)Math.Round(Num(a[1]) / FrameSeconds); i > 0; i--) EngineLoop.RunFrame(FrameSeconds);
                break;
            // The number is milliseconds: "frame 16" is one frame of 0.016 s.
            case "frame": EngineLoop.RunFrame(Num(a[1]) / 1000f); break;
            // The key name must match a KeyCode member exactly, because this Enum.Parse is
            // case-sensitive.
            case "press": EngineLoop.RunFrame(FrameSeconds, Enum.Parse<KeyCode>(a[1])); break;
            case "type":
                // Throws if no input field is focused; the frame after it lets the plug-in react
                // to the new text.
                Object.FindObjectsByType<TMP_InputField>(FindObjectsSortMode.None).First(f => f.isFocused).text = rest;
                EngineLoop.RunFrame(FrameSeconds);
                break;
            case "click":
                // The first active button with a child text, inactive or not, that contains the
                // words; it throws if none matches.
                Object.FindObjectsByType<Button>(FindObjectsSortMode.None)
                    .First(b => b.GetComponentInChildren<TMP_Text>(true)?.text.Contains(rest) == true).onClick.Invoke();
                EngineLoop.RunFrame(FrameSeconds);
                break;
            case "closemap": Minimap.instance.m_largeMapOpen = false; break;
            case "screen": Console.Write(Screen()); break;
            default: throw new ArgumentException("Unknown script line: " + line);
        }
    }

    static void Prefab(string[] a)
    {
        // prefab kind name display [private]: the kind picks the components, so "tombstone" gets
        // both Container and TombStone.
        var prefab = ZNetScene.instance.AddPrefab(a[2], a[1] switch
        {
            "chest" => new[] { typeof(Container) },
            "tombstone" => new[] { typeof(Container), typeof(TombStone) },
            "portal" => new[] { typeof(TeleportWorld) },
            "item" => new[] { typeof(ItemDrop) },
            _ => throw new ArgumentException("Unknown prefab kind: " + a[1]),
        });
        if (prefab.GetComponent<ItemDrop>() is ItemDrop item) item.m_itemData.m_shared.m_name = a[3];
        if (prefab.GetComponent<Container>() is Container container)
        {
            container.m_name = a[3];
            // A container is Public unless the fifth word is exactly "private".
            container.m_privacy = a.Length > 4 && a[4] == "private" ? Container.PrivacySetting.Private : Container.PrivacySetting.Public;
        }
    }

    static ZDO Create(string id, string prefab, Vector3 pos) =>
        Objects[id] = ZDOMan.instance.CreateNewZDO(pos, prefab.GetStableHashCode());

    // Items as prefab:stack:quality.
    static void Fill(ZDO zdo, IEnumerable<string> items)
    {
        var pkg = new ZPackage();
        // Each item is prefab:stack:quality, so "Wood:10:1" becomes ("Wood", 10, 1); an item with
        // fewer parts throws.
        new Inventory(items.Select(i => i.Split(':')).Select(p => (p[0], int.Parse(p[1]), int.Parse(p[2])))).Save(pkg);
        zdo.Set(ZDOVars.s_items, pkg.GetArray());
    }

    /// <summary>
    /// Invariant culture, so "1.5" parses the same whatever the machine's locale.
    /// </summary>
    static float Num(string s) => float.Parse(s, CultureInfo.InvariantCulture);
    static Vector3 Vec(string[] a, int i) => new Vector3(Num(a[i]), Num(a[i + 1]), Num(a[i + 2]));
    /// <summary>
    /// Each coordinate is rounded to a whole number: (12.6, 0, -3.4) prints as "(13, 0, -3)".
    /// </summary>
    static string At(Vector3 p) => FormattableString.Invariant($"({p.x:F0}, {p.y:F0}, {p.z:F0})");

    // What the screen shows: the overlay, the windows' texts in order, the map, the floating labels and the lights.
    public static string Screen()
    {
        var s = new StringBuilder("--- screen ---\noverlay:\n");
        // GUI.Drawn holds only what OnGUI drew in the last frame; empty strings are skipped.
        foreach (var (_, text) in GUI.Drawn.Where(d => d.text != "")) s.AppendLine("  " + text);
        s.AppendLine("windows:");
        // Only root canvases are walked, so a nested canvas is printed once, inside its root.
        foreach (var canvas in Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Where(c => c.rootCanvas == c))
            Texts(canvas.transform, s);
        var map = Minimap.instance;
        s.AppendLine(map.m_largeMapOpen ? "map: open at " + At(map.m_mapCenter) : "map: closed");
        foreach (var pin in map.m_pins)
            s.AppendLine($"  pin '{pin.m_name}' at {At(pin.m_pos)}, icon " +
                         (pin.m_icon == null ? "default" : $"{pin.m_icon.texture.width}x{pin.m_icon.texture.height} swirl"));
        s.AppendLine("labels:");
        // Only labels on active objects are found.
        foreach (var label in Object.FindObjectsByType<TextMeshPro>(FindObjectsSortMode.None))
            s.AppendLine($"  '{label.text}' at {At(label.transform.position)}");
        s.AppendLine("lights:");
        foreach (var light in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
            s.AppendLine("  at " + At(light.transform.position));
        return s.AppendLine($"cursor: {Cursor.lockState}").ToString();
    }

    // An input field shows its text, or its placeholder while empty; a bold text is marked with *.
    static void Texts(Transform t, StringBuilder s)
    {
        // An inactive object hides its whole subtree.
        if (!t.gameObject.activeSelf) return;
        if (t.GetComponent<TMP_InputField>() is TMP_InputField field)
        {
            // The brackets mark an input field; its child objects are not walked.
            s.AppendLine($"  [{(field.text != "" ? field.text : (field.placeholder as TMP_Text)?.text)}]");
            return;
        }
        if (t.GetComponent<TMP_Text>() is TMP_Text text)
            s.AppendLine("  " + (text.fontStyle == FontStyles.Bold ? "*" : "") + text.text);
        // Depth first, with children in their order under the parent.
        foreach (Transform child in t) Texts(child, s);
    }
}

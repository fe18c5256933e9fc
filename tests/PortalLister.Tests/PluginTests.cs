/*
 * Drives the plug-in through Host, which takes text commands such as prefab, portal, chest, run,
 * press, type and click. The tests check what the plug-in leaves in its config file, its log,
 * Host.Screen(), GUI.Drawn and the trackers' state. The static constructor builds a temporary game
 * folder with an oversized log, loads the host and keeps the config and log as they were at load.
 * It then registers shared prefabs and spawns the player. Log(...) returns only the log text
 * written while its lines ran, and Send packs ints and strings for a routed call to everybody.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using PortalLister;
using UnityEngine;
using Xunit;

// The plug-in started as the example host starts it, in one world that lives as long as the process, as in the
// game: each test keeps to its own positions, tags and items.
public class PluginTests
{
    /// <summary>
    /// Read once right after Host.Load, because later tests rewrite the config (F10 saves
    /// ShowPortals) and keep appending to the log.
    /// </summary>
    static readonly string ConfigAtLoad, LogAtLoad;
    static string ConfigFile => Path.Combine(Paths.ConfigPath, "local.portallister.cfg");
    static string LogFile => Path.Combine(Paths.ConfigPath, "PortalLister.log");

    static PluginTests()
    {
        var gameDir = Directory.CreateTempSubdirectory("portallister-").FullName;
        var config = Directory.CreateDirectory(Path.Combine(gameDir, "BepInEx", "config")).FullName;
        // 2 * 1024 * 1024 + 1 = 2,097,153 zero bytes, one over 2 MiB; the load test expects this
        // file to end up as PortalLister.log.old.
        File.WriteAllBytes(Path.Combine(config, "PortalLister.log"), new byte[2 * 1024 * 1024 + 1]);
        Host.Load(gameDir);
        ConfigAtLoad = File.ReadAllText(ConfigFile);
        LogAtLoad = File.ReadAllText(LogFile);
        // Shared setup: a portal, a public and a private chest and a tombstone as prefabs, and
        // Chest as the word for chest, then the host runs before and after the player spawns at
        // the origin.
        Run("prefab portal portal_wood", "prefab chest chest_public $chest public", "prefab chest chest_private $chest private",
            "prefab tombstone tombstone $tombstone", "word chest Chest", "run 3", "spawn 0 0 0", "run 1");
    }

    static void Run(params string[] lines)
    {
        foreach (var line in lines) Host.Run(line);
    }

    // What the plug-in's log gained while the lines ran.
    static string Log(params string[] lines) => Log(() => Run(lines));

    /// <summary>
    /// Works by byte offset: if the log holds 5000 bytes before act and 5120 after, the stream
    /// starts at 5000 and the 120 appended bytes come back as text. This relies on act only
    /// appending to the same file.
    /// </summary>
    static string Log(Action act)
    {
        long before = new FileInfo(LogFile).Length;
        act();
        using var f = File.OpenRead(LogFile);
        f.Position = before;
        return new StreamReader(f).ReadToEnd();
    }

    /// <summary>
    /// An int is written as a 4-byte int and any other value is cast to string, so another type
    /// throws InvalidCastException. Target 0 is everybody, which reaches this process's own
    /// handler; Send(Protocol.Portals, 2, 0) gives the package 2, 0, logged as protocol v2.
    /// </summary>
    static void Send(string rpc, params object[] values)
    {
        var pkg = new ZPackage();
        foreach (var v in values)
            if (v is int i) pkg.Write(i); else pkg.Write((string)v);
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, rpc, pkg);
    }

    /// <summary>
    /// Changes the live config entry; each test that turns it on turns it off in finally, since the
    /// next test shares the plug-in.
    /// </summary>
    static void Verbose(bool on) => PortalListerPlugin.Verbose.Value = on;

    // F11, unless the finder is already as wanted.
    static void Finder(bool open)
    {
        // F11 toggles, so pressing only on a difference lets a test ask for either state whatever
        // earlier steps left.
        if (ContainerUI.IsOpen != open) Run("press F11");
    }

    [Fact]
    public void Load_WritesDefaultConfig_RotatesBigLog_LogsLoaded()
    {
        foreach (var entry in new[] { "ShowPortals = true", "ToggleKey = F10", "ItemFinderKey = F11", "VerboseLog = false", "LogSlowFramesMs = 60" })
            Assert.Contains(entry, ConfigAtLoad);
        // The pre-filled log of more than 2 MiB is found under the .old name.
        Assert.True(new FileInfo(LogFile + ".old").Length > 2 * 1024 * 1024);
        // The banner must end the first line of the new log; EndsWith allows a prefix such as a
        // timestamp.
        Assert.EndsWith("=== Portal Lister 1.0.0 loaded ===", LogAtLoad.Split(Environment.NewLine)[0]);
    }

    [Fact]
    public void ServerPortals_BroadcastOnChangeOnly_RequestAnswered()
    {
        Verbose(true);
        try
        {
            // A portal far from other tests' ones; run 31 gives the server's periodic pass time to
            // see it and broadcast.
            var log = Log("portal s2 portal_wood S2 20000 0 0", "run 31");
            Assert.Contains("portal(s) to everybody", log);
            Assert.Contains("NEW: found 'S2'", log);
            // A second pass with nothing changed must not broadcast again.
            Assert.DoesNotContain("to everybody", Log("run 31"));
            // The request reaches this process's handler with sender 1, the id the game stub gives
            // ZRoutedRpc, hence peer 1.
            log = Log(() => ZRoutedRpc.instance.InvokeRoutedRPC(0L, Protocol.Request));
            Assert.Contains("portal(s) to peer 1", log);
            Assert.Contains("[server] Sent full container index", log);
        }
        finally { Verbose(false); }
    }

    [Fact]
    public void ServerChestIndex_PlayerBuiltOnly_DeltaForChangeAndRemoval()
    {
        // Same item in a player-built public chest, a player's tombstone and a chest whose creator
        // is 0; run 320 lets the container scan reach them.
        Run("prefab item S3Gem $s3gem",
            "chest s3 chest_public 30000 0 0 me S3Gem:4:1",
            "chest s3tomb tombstone 30002 0 0 me S3Gem:5:1",
            "chest s3wild chest_public 30004 0 0 0 S3Gem:6:1",
            "run 320");
        // Only the player-built chest gets a snapshot, holding the item's shared name, stack 4 and
        // quality 1.
        Assert.Equal(("$s3gem", 4, 1), ContainerTracker.Snapshots[Host.Objects["s3"].m_uid].items.Single());
        Assert.False(ContainerTracker.Snapshots.ContainsKey(Host.Objects["s3tomb"].m_uid));
        Assert.False(ContainerTracker.Snapshots.ContainsKey(Host.Objects["s3wild"].m_uid));
        Verbose(true);
        try
        {
            // Refilling with stack 9 counts as one change and the snapshot follows from 4 to 9;
            // removing the chest counts as one removal.
            Assert.Contains("1 changed, 0 removed", Log("fill s3 S3Gem:9:1", "run 21"));
            Assert.Equal(9, ContainerTracker.Snapshots[Host.Objects["s3"].m_uid].items.Single().stack);
            Assert.Contains("0 changed, 1 removed", Log("remove s3", "run 21"));
        }
        finally { Verbose(false); }
    }

    [Fact]
    public void ClientPortals_NewRenamedRemoved_EmptyListAndOtherVersionIgnored_ScanGoesOnAfterRespawn()
    {
        Assert.Contains("NEW: found 'C4'", Log("portal c4a portal_wood C4 40000 0 0", "portal c4b portal_wood C4gone 40010 0 0", "run 31"));
        var log = Log("rename c4a C4new", "remove c4b", "run 31");
        Assert.Contains("changed: 'C4' -> 'C4new'", log);
        Assert.Contains("REMOVED: portal 'C4gone' no longer exists", log);
        // Neither an empty list (version 3, count 0) nor a version-2 list may change the known
        // portals: the count stays the same.
        int known = OnPlayerSpawnedPatch.KnownPortals.Count;
        Assert.Contains("Server reported 0 portals while", Log(() => Send(Protocol.Portals, 3, 0)));
        Assert.Contains("Ignoring portal list with protocol v2", Log(() => Send(Protocol.Portals, 2, 0)));
        Assert.Equal(known, OnPlayerSpawnedPatch.KnownPortals.Count);
        // The player dies: its object goes, and a new one spawns.
        UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
        // run 1 lets the plug-in see the player gone before the new one spawns; the tick line
        // after run 31 shows the scan still runs.
        Run("run 1", "spawn 0 0 0");
        Verbose(true);
        try { Assert.Contains("[tick 1 (t+30s)]", Log("run 31")); }
        finally { Verbose(false); }
    }

    [Fact]
    public void ClientItemIndex_OthersPrivateChestLeftOut_MissedDeltaAsksForFull()
    {
        // Both chests are private; c5own's creator is the player, c5other's is 2002.
        Run("prefab item C5Own $c5own", "prefab item C5Other $c5other", "word c5own C5 own", "word c5other C5 other",
            "chest c5own chest_private 50000 0 0 me C5Own:1:1",
            "chest c5other chest_private 50002 0 0 2002 C5Other:1:1",
            "run 320");
        Finder(true);
        Run("type C5");
        var screen = Host.Screen();
        Finder(false);
        // The finder totals the player's own private chest and leaves out the other player's.
        Assert.Contains("C5 own (1)", screen);
        Assert.DoesNotContain("C5 other", screen);
        Verbose(true);
        try
        {
            // A version-3 delta the client cannot follow from what it holds makes it log a missed
            // update and ask for the full index; as this process is also the server, the reply
            // lands in the same log.
            var log = Log(() => { Run("run 6"); Send(Protocol.ContainersDelta, 3, 1000000, 1000001, 0, 0); });
            Assert.Contains("Missed an update", log);
            Assert.Contains("[server] Sent full container index", log);
        }
        finally { Verbose(false); }
    }

    [Fact]
    public void PinsAndLabels_F10HidesPinsKeepsLabelsAndSaves()
    {
        // The portal sits at (60000, 0, 0); its label is expected 2 units higher.
        Run("portal p6 portal_wood P6 60000 0 0", "run 31");
        var screen = Host.Screen();
        Assert.Contains("pin 'Portal: P6' at (60000, 0, 0), icon 32x32 swirl", screen);
        Assert.Contains("'P6' at (60000, 2, 0)", screen);
        // The screen and the saved config are read between two F10 presses; the second press
        // restores ShowPortals = true for later tests.
        Run("press F10");
        screen = Host.Screen();
        var saved = File.ReadAllText(ConfigFile);
        Run("press F10");
        Assert.DoesNotContain("pin 'Portal:", screen);
        Assert.Contains("'P6' at (60000, 2, 0)", screen);
        Assert.Contains("ShowPortals = false", saved);
        Assert.Contains("ShowPortals = true", File.ReadAllText(ConfigFile));
    }

    [Fact]
    public void Overlay_TwelveNearestFirst_HiddenWhileMapOpen()
    {
        // Thirteen portals 5 to 65 units along z, shuffled; from (70000, 0, 0) the overlay must
        // list the twelve nearest, O5 - 5m to O60 - 60m, leaving out O65.
        foreach (int d in new[] { 40, 5, 65, 20, 10, 55, 30, 15, 60, 25, 45, 35, 50 })
            Run($"portal o{d} portal_wood O{d} 70000 0 {d}");
        Run("run 31", "move 70000 0 0", "run 0.1");
        var overlay = string.Join("\n", GUI.Drawn.Select(d => d.text).Where(t => t != ""));
        Assert.Equal("Nearest portals (F10 to hide)\n" + string.Join("\n", Enumerable.Range(1, 12).Select(i => $"O{i * 5} - {i * 5}m")), overlay);
        // With the large map open a frame draws no text; closemap restores the map for later
        // tests.
        Minimap.instance.ShowPointOnMap(Vector3.zero);
        Run("run 0.1", "closemap");
        Assert.DoesNotContain(GUI.Drawn, d => d.text != "");
    }

    [Fact]
    public void FinderItems_SearchTotalsRowsGlowAndClear()
    {
        // Player at (80000, 0, 0): f8a is 10m east, f8b 30m north, and F8Gate is 2m from f8a and
        // sqrt(12² + 30²) ≈ 32m from f8b. Ore totals 50 + 7 = 57, Bar 3.
        Run("prefab item F8Ore $f8ore", "prefab item F8Bar $f8bar", "word f8ore Ore eight", "word f8bar Bar eight",
            "chest f8a chest_public 80010 0 0 me F8Ore:50:1 F8Bar:3:2",
            "chest f8b chest_public 80000 0 30 me F8Ore:7:1",
            "portal f8p portal_wood F8Gate 80012 0 0",
            "run 320", "move 80000 0 0");
        Finder(true);
        Run("type eight");
        var found = Host.Screen();
        Run("type zzzz");
        var none = Host.Screen();
        Run("type Ore eight", "click Ore eight (57)");
        var selected = Host.Screen();
        var model = Host.Loaded["f8a"].GetComponentInChildren<Renderer>();
        var label = Host.Loaded["f8a"].GetComponentInChildren<TMPro.TextMeshPro>().GetComponent<Renderer>();
        // Read while selected: the chest's model material glows, its name label's does not.
        bool glowing = model.sharedMaterials[0].IsKeywordEnabled("_EMISSION"), labelGlowing = label.sharedMaterials[0].IsKeywordEnabled("_EMISSION");
        Run("click Clear highlight");
        var cleared = Host.Screen();
        Finder(false);

        Assert.Contains("Bar eight (3)\n  Ore eight (57)", found);
        Assert.Contains("Nothing matches.", none);
        Assert.Contains("x50  Chest  10m E  | portal F8Gate 2m", selected);
        Assert.Contains("x7  Chest  30m N  | portal F8Gate 32m", selected);
        Assert.Contains("at (80010, 0, 0)", selected);
        Assert.True(glowing);
        Assert.False(labelGlowing);
        // Clear highlight removes the location line and the model's emission.
        Assert.DoesNotContain("at (80010, 0, 0)", cleared);
        Assert.False(model.sharedMaterials[0].IsKeywordEnabled("_EMISSION"));
    }

    [Fact]
    public void FinderPortals_LinkedNotLinkedAmbiguous_ShowOnMap()
    {
        // Names shared by two (L9), one (N9) and three (A9) portals give the three link states.
        Run("portal l9a portal_wood L9 90000 0 0", "portal l9b portal_wood L9 90100 0 0", "portal n9 portal_wood N9 90000 0 20",
            "portal a9a portal_wood A9 90000 0 40", "portal a9b portal_wood A9 90000 0 60", "portal a9c portal_wood A9 90000 0 80",
            "run 31", "move 90000 0 0");
        Finder(true);
        Run("click Portals");
        // Types the name, then clicks the row starting with the name and ' - '.
        string Pick(string tag)
        {
            Run("type " + tag, $"click {tag} - ");
            return Host.Screen();
        }
        Assert.Contains("Linked: one other portal has this name", Pick("L9"));
        Assert.Contains("Not linked: no other portal has this name", Pick("N9"));
        Assert.Contains("Ambiguous: 3 portals share this name", Pick("A9"));
        Run("type N9", "click N9 - ", "click Show on map");
        var screen = Host.Screen();
        // Presses F11 only if showing the map closed the finder; the map is closed and the Items
        // tab chosen again for later tests.
        Finder(true);
        Run("closemap", "click Items");
        Finder(false);
        Assert.False(ContainerUI.IsOpen);
        Assert.Contains("map: open at (90000, 0, 20)", screen);
    }

    [Fact]
    public void FinderWindow_KeyAndCloseButton_CursorFreeWhileOpen()
    {
        // Starts closed; state is read while open and asserted after X closes it.
        Finder(false);
        Run("press F11");
        bool open = ContainerUI.IsOpen;
        var cursor = Cursor.lockState;
        var search = Host.Screen();
        Run("click X");
        Assert.True(open);
        Assert.Equal(CursorLockMode.None, cursor);
        Assert.Contains("[Search items...]", search);
        // The game's own text input keeps its placeholder while the finder is used.
        Assert.Equal("$text_input_hint", ((TMPro.TMP_Text)TextInput.instance.m_inputField.placeholder).text);
        Assert.False(ContainerUI.IsOpen);
        Assert.Equal(CursorLockMode.Locked, Cursor.lockState);
        Run("press F11", "press F11");
        Assert.False(ContainerUI.IsOpen);
    }

    [Fact]
    public void Logging_SlowFramesWithMeasures_ZeroTurnsOff_VerbosePeriodicLines()
    {
        // A 100 ms frame exceeds the 60 ms threshold and is logged with the plug-in's own time per
        // measure, the portal overlay among them.
        Assert.Matches(@"\[perf\] slow frame 100ms \(frame \d+\), this plugin [\d.]+ms: .*Portal overlay", Log("run 0.1", "frame 100"));
        // 0 turns the check off; finally restores the default 60.
        PortalListerPlugin.SlowFrameMs.Value = 0f;
        try { Assert.DoesNotContain("[perf]", Log("frame 100")); }
        finally { PortalListerPlugin.SlowFrameMs.Value = 60f; }
        Assert.DoesNotContain("no change", Log("run 31"));
        Verbose(true);
        try { Assert.Contains("portal ZDO(s) known, no change.", Log("run 31")); }
        finally { Verbose(false); }
    }

    // The layout of a container's items bytes: per item an int, three bytes, the flags, then what the flags say.
    static void Item(ZPackage pkg, int version, int flags, string prefab)
    {
        pkg.Write(0);
        pkg.Write((byte)0); pkg.Write((byte)0); pkg.Write((byte)0);
        pkg.Write((byte)flags);
        if ((flags & 4) != 0) pkg.Write((ushort)5);
        if ((flags & 8) != 0) pkg.Write((ushort)3);
        if ((flags & 16) != 0) pkg.Write(77);
        if ((flags & 32) != 0) { pkg.Write(99L); pkg.Write("crafter"); }
        if ((flags & 64) != 0) pkg.Write(prefab.GetStableHashCode());
        if ((flags & 128) != 0) { pkg.Write(1); pkg.Write("key"); pkg.Write("value"); }
        if (version >= 109) pkg.Write((byte)0);
    }

    [Fact]
    public void ItemBytes_VersionsFlagsAndMalformedData()
    {
        Run("prefab item RGem $rgem");
        (string name, int stack, int quality)[] Parse(int version, int count, params int[] flags)
        {
            // Each call makes a new player-built chest at (100000, 0, 0) with these items and runs
            // a full scan to its end; null means no snapshot.
            var pkg = new ZPackage();
            pkg.Write(version);
            pkg.Write((ushort)count);
            foreach (var f in flags) Item(pkg, version, f, "RGem");
            var zdo = ZDOMan.instance.CreateNewZDO(new Vector3(100000f, 0f, 0f), "chest_public".GetStableHashCode());
            zdo.Set(ZDOVars.s_creator, Host.PlayerID);
            zdo.Set(ZDOVars.s_items, pkg.GetArray());
            for (var scan = ContainerTracker.FullScan(); scan.MoveNext();) { }
            return ContainerTracker.Snapshots.TryGetValue(zdo.m_uid, out var s) ? s.items.ToArray() : null;
        }
        const int stack = 4, quality = 8, prefab = 64, all = 4 | 8 | 16 | 32 | 64 | 128;
        // Version 107 is not read, so no snapshot is kept.
        Assert.Null(Parse(107, 1, stack | quality | prefab));
        // Version 108 has no trailing byte: all flags give stack 5, quality 3; prefab alone gives
        // the defaults 1 and 1.
        Assert.Equal(new[] { ("$rgem", 5, 3), ("$rgem", 1, 1) }, Parse(108, 2, all, prefab));
        // Of three items the one without a prefab is left out; stack with prefab gives 5 and
        // quality 1.
        Assert.Equal(new[] { ("$rgem", 5, 3), ("$rgem", 5, 1) }, Parse(109, 3, all, stack | quality, stack | prefab));
        // A count of 2 with one item written runs past the end, and no snapshot is kept.
        Assert.Null(Parse(109, 2, all));
    }
}

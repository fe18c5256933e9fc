using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PortalLister;

/// <summary>
/// Keeps an index of every player-built container in the world by reading the ZDO table directly, without
/// decoding a <c>Container.m_inventory</c> for every container. It reads the raw <c>items</c> byte[] straight
/// off each candidate ZDO with a single <see cref="ZPackage"/> over the array.
/// <ul>
///   <li><b>Full scan</b> — <see cref="FullScan"/> walks every ZDO once (<see cref="Info"/> computes the set
///   of tracked prefabs lazily from the ZNetScene prefab table, so there's no hardcoded list to maintain),
///   refreshes each container found, and forgets every previously-indexed container that's no longer there.
///   It yields whenever ~2ms of frame time has been used.</li>
///   <li><b>Quick scan</b> — <see cref="QuickScan"/> re-checks only the containers already known, with the
///   same time budget.</li>
/// </ul>
/// <see cref="Version"/> bumps on every change so consumers can rebuild derived structures only when the
/// index actually changed.
/// </summary>
internal static class ContainerTracker
{
    /// <summary>Per-prefab info gathered from the static ZNetScene prefab table the first time we see a
    /// prefab (cached in <see cref="_prefabs"/>).</summary>
    private sealed class PrefabInfo
    {
        public bool Tracked;
        public string Label;
        public bool Private;
    }

    /// <summary>Everything we know about one indexed container.</summary>
    private sealed class Entry
    {
        public uint Revision;
        /// <summary>Hash of the decoded (pos, contents) we last built a <see cref="ContainerSnapshot"/> from
        /// — used to skip replacing the snapshot and bumping <see cref="Version"/> when nothing changed.</summary>
        public int Signature;
    }

    /// <summary>Time budget per frame, in milliseconds, for the scans.</summary>
    private const double MsPerFrameBudget = 2d;

    /// <summary>The indexed containers themselves, keyed by ZDOID. Maintained by <see cref="Refresh"/> and
    /// <see cref="Forget"/>.</summary>
    internal static readonly Dictionary<ZDOID, ContainerSnapshot> Snapshots = new Dictionary<ZDOID, ContainerSnapshot>();

    /// <summary>Monotonic counter, bumped on every change to <see cref="Snapshots"/>. Never decreases or
    /// resets.</summary>
    internal static int Version { get; private set; }

    /// <summary>The per-ZDO index: one <see cref="Entry"/> per ZDOID. <see cref="Entry.Revision"/> lets
    /// <see cref="Refresh"/> skip decoding anything at all when the ZDO's data revision hasn't moved.</summary>
    private static readonly Dictionary<ZDOID, Entry> _known = new Dictionary<ZDOID, Entry>();

    /// <summary>ZDOIDs whose snapshot was added, replaced or removed since the last <see cref="TakeChanges"/>.</summary>
    private static readonly HashSet<ZDOID> _changedSinceTake = new HashSet<ZDOID>();

    private static readonly Dictionary<int, PrefabInfo> _prefabs = new Dictionary<int, PrefabInfo>();

    /// <summary>Prefab hash → item display name, read off the <see cref="ItemDrop"/> prefab the first time
    /// each distinct item type shows up in any container. Null is cached for unknown prefabs.</summary>
    private static readonly Dictionary<int, string> _itemNameCache = new Dictionary<int, string>();

    internal static List<ZDOID> TakeChanges()
    {
        // Copy before Clear. Each change is handed out once, and the caller owns the returned
        // list.
        var list = _changedSinceTake.ToList();
        _changedSinceTake.Clear();
        return list;
    }

    /// <summary>Walks every ZDO in the world once, refreshing each tracked container's snapshot and
    /// forgetting ones that are gone.</summary>
    internal static IEnumerator FullScan()
    {
        var all = GetAllZdos();
        // Reflection failed, so there is no forget pass and the existing index is kept as it is.
        if (all == null)
        {
            PortalListerPlugin.WriteLog("ContainerTracker: can't access ZDOMan's ZDO dictionary (reflection failed).");
            yield break;
        }

        ZDO[] snapshot;
        using (ValheimShared.Perf.Measure("FullScan copy"))
            snapshot = all.Values.ToArray();
        // Only tracked prefabs go in here. Known containers whose Capture returned null are still
        // added, so they stay in _known.
        var seen = new HashSet<ZDOID>();
        // Time-budgeted scan: yield once the elapsed time in this frame reaches the budget.
        var sw = Stopwatch.StartNew();
        foreach (var zdo in snapshot)
        {
            if (zdo != null && zdo.IsValid() && Info(zdo.GetPrefab()).Tracked)
            {
                seen.Add(zdo.m_uid);
                Refresh(zdo);
            }

            // The budget is checked only after a whole ZDO, so one frame can go over it by one
            // Refresh.
            if (sw.Elapsed.TotalMilliseconds >= MsPerFrameBudget)
            {
                yield return null;
                // Restart after resuming so that only this frame's work counts toward the budget.
                sw.Restart();
            }
        }

        using (ValheimShared.Perf.Measure("FullScan forget"))
        {
            // Keys are copied with ToList because Forget removes from _known while this loop runs.
            foreach (var id in _known.Keys.Where(id => !seen.Contains(id)).ToList())
                Forget(id);
        }

        PortalListerPlugin.WriteLog(
            $"ContainerTracker full scan: {snapshot.Length} ZDO(s), {_known.Count} container(s), {Snapshots.Count} indexed.");
    }

    /// <summary>Between-scan quick pass: re-checks every container we already know about, and only decodes
    /// the ones whose ZDO revision has actually moved (<see cref="Refresh"/> skips unchanged revisions
    /// outright). Containers whose ZDO is gone are forgotten.
    ///
    /// <para>Time-budgeted rather than every-N-items: yields once the elapsed time in this frame reaches the
    /// budget.</para></summary>
    internal static IEnumerator QuickScan()
    {
        if (ZDOMan.instance == null) yield break;
        var sw = Stopwatch.StartNew();
        // Copied for the same reason: Forget removes from _known during the loop.
        foreach (var id in _known.Keys.ToList())
        {
            var zdo = ZDOMan.instance.GetZDO(id);
            if (zdo == null || !zdo.IsValid()) Forget(id);
            else Refresh(zdo);

            if (sw.Elapsed.TotalMilliseconds >= MsPerFrameBudget)
            {
                yield return null;
                sw.Restart();
            }
        }
    }

    /// <summary>Reads one ZDO and updates its snapshot, skipping it entirely when its data revision hasn't
    /// changed since the last look.</summary>
    private static void Refresh(ZDO zdo)
    {
        var id = zdo.m_uid;
        var rev = zdo.DataRevision;
        // An unchanged revision returns before any decoding. Forget drops the entry, so a
        // forgotten ZDO is always decoded again when it is next seen.
        if (_known.TryGetValue(id, out var entry) && entry.Revision == rev) return;
        // The int.MinValue start differs from any signature a real first capture is likely to get;
        // the ContainsKey check below still stores the first snapshot even if the hashes happen to
        // match.
        if (entry == null) entry = _known[id] = new Entry { Signature = int.MinValue };
        entry.Revision = rev;

        var snapshot = Capture(zdo);
        if (snapshot == null)
        {
            // Zero only marks "no snapshot". A later capture whose signature is also 0 is still
            // stored, because the ContainsKey check fails once the snapshot has been removed.
            entry.Signature = 0;
            if (Snapshots.Remove(id)) MarkChanged(id);
            return;
        }

        var sig = Signature(snapshot.Value);
        // Unchanged contents keep the existing snapshot and leave Version alone, even though the
        // revision moved.
        if (sig == entry.Signature && Snapshots.ContainsKey(id)) return;
        entry.Signature = sig;
        Snapshots[id] = snapshot.Value;
        MarkChanged(id);
    }

    private static void Forget(ZDOID id)
    {
        _known.Remove(id);
        if (Snapshots.Remove(id)) MarkChanged(id);
    }

    private static void MarkChanged(ZDOID id)
    {
        _changedSinceTake.Add(id);
        // Every added, replaced or removed snapshot increments Version exactly once.
        Version++;
    }

    /// <summary>Builds a snapshot for one ZDO, or null when it has no creator, no stored items, or none of
    /// its items resolve to a known item name.</summary>
    private static ContainerSnapshot? Capture(ZDO zdo)
    {
        var creator = zdo.GetLong(ZDOVars.s_creator, 0L);
        // A zero creator means the object was not player-built, so it is not indexed.
        if (creator == 0L) return null;
        var raw = zdo.GetByteArray(ZDOVars.s_items, null);
        if (raw == null || raw.Length == 0) return null;

        List<(int prefab, int stack, int quality)> rawItems;
        if (!TryParseItemsFast(raw, out rawItems) || rawItems.Count == 0) return null;

        var items = new List<(string name, int stack, int quality)>(rawItems.Count);
        foreach (var (prefab, stack, quality) in rawItems)
        {
            var name = GetItemName(prefab);
            if (name != null) items.Add((name, stack, quality));
        }

        if (items.Count == 0) return null;
        var info = Info(zdo.GetPrefab());
        return new ContainerSnapshot
        {
            pos = zdo.GetPosition(), label = info.Label, creator = creator,
            isPrivate = info.Private, items = items,
        };
    }

    private static int Signature(ContainerSnapshot s)
    {
        unchecked
        {
            // Position is rounded to whole units and y is ignored, so a move of under half a unit
            // counts as no change. For example, pos (10.4, 5, 20.6) gives 10*31 + 21 = 331.
            int h = Mathf.RoundToInt(s.pos.x) * 31 + Mathf.RoundToInt(s.pos.z);
            // The combination depends on order, so the same items in a different order give a new
            // signature and a new snapshot.
            foreach (var (name, stack, quality) in s.items) h = h * 397 ^ (name.GetHashCode() * 31 + stack * 7 + quality);
            return h;
        }
    }

    /// <summary>Everything we need to know about a prefab to decide whether a container of it is ours to
    /// index: is it a container at all, what should it be labeled, is it private. Built from the game's own
    /// ZNetScene data the first time each prefab hash shows up, cached after that.</summary>
    private static PrefabInfo Info(int prefabHash)
    {
        // Untracked prefabs are cached too, so each hash goes through ZNetScene only once.
        if (_prefabs.TryGetValue(prefabHash, out var info)) return info;
        info = new PrefabInfo();
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
        var container = prefab != null ? prefab.GetComponentInChildren<Container>(true) : null;
        // Skip tombstones — they carry a Container for their loot but aren't built containers.
        if (container != null && prefab.GetComponent<TombStone>() == null)
        {
            info.Tracked = true;
            // An empty container name falls back to the prefab name.
            info.Label = !string.IsNullOrEmpty(container.m_name) ? container.m_name : prefab.name;
            // Any setting other than Public counts as private.
            info.Private = container.m_privacy != Container.PrivacySetting.Public;
        }
        _prefabs[prefabHash] = info;
        return info;
    }

    /// <summary>Reflection on ZDOMan's private m_objectsByID to walk every ZDO in the world.</summary>
    private static FieldInfo _objectsByIdField;
    private static Dictionary<ZDOID, ZDO> GetAllZdos()
    {
        if (ZDOMan.instance == null) return null;
        // The field is found once and cached. If it is not found it stays null and GetAllZdos
        // returns null.
        if (_objectsByIdField == null)
            _objectsByIdField = typeof(ZDOMan).GetField("m_objectsByID", BindingFlags.NonPublic | BindingFlags.Instance);
        return _objectsByIdField?.GetValue(ZDOMan.instance) as Dictionary<ZDOID, ZDO>;
    }

    /// <summary>Prefab hash → display name from the ItemDrop component's static data, cached — mirrors
    /// <see cref="Info"/> above for container discovery. Null means "not found".</summary>
    private static string GetItemName(int prefabHash)
    {
        if (prefabHash == 0) return null;
        if (_itemNameCache.TryGetValue(prefabHash, out var cached)) return cached;
        string name = null;
        var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabHash) : null;
        var item = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (item != null && item.m_itemData?.m_shared != null) name = item.m_itemData.m_shared.m_name;
        // Null results are cached as well, so unknown hashes are not looked up again.
        _itemNameCache[prefabHash] = name;
        return name;
    }

    /// <summary>Decodes the raw <c>items</c> byte[] via a single <see cref="ZPackage"/> over the array,
    /// pulling only the prefab hash, stack and quality of each item and skipping the other fields. Versions
    /// below 108 and any malformed data are rejected.</summary>
    private static bool TryParseItemsFast(byte[] data, out List<(int prefab, int stack, int quality)> items)
    {
        items = null;
        // A read past the end, or any other malformed data, returns false, and Capture then drops
        // the snapshot.
        try
        {
            var pkg = new ZPackage(data);
            int version = pkg.ReadInt();
            if (version < 108) return false;
            int count = pkg.ReadUShort();
            var result = new List<(int, int, int)>(count);
            for (int i = 0; i < count; i++)
            {
                // These fields are read only to advance the position. Every field must be consumed
                // in order or the next item is misread.
                pkg.ReadInt();
                pkg.ReadByte(); pkg.ReadByte(); pkg.ReadByte();
                byte flags = pkg.ReadByte();
                // A missing flag means the default of 1 for both stack and quality.
                int stack  = (flags & 4) != 0 ? pkg.ReadUShort() : 1;
                int quality = (flags & 8) != 0 ? pkg.ReadUShort() : 1;
                if ((flags & 16) != 0) pkg.ReadInt();
                if ((flags & 32) != 0) { pkg.ReadLong(); pkg.ReadString(); }
                // Without the prefab flag the hash is 0, and GetItemName turns that into null, so
                // the item is dropped.
                int prefab = (flags & 64) != 0 ? pkg.ReadInt() : 0;
                if ((flags & 128) != 0) { int kv = pkg.ReadNumItems(); for (int j = 0; j < kv; j++) { pkg.ReadString(); pkg.ReadString(); } }
                // Every item must consume this byte for the listed versions, or every following
                // item shifts.
                if (version >= 109 || version == 107) pkg.ReadByte();
                result.Add((prefab, stack, quality));
            }
            items = result;
            return true;
        }
        catch { return false; }
    }
}

/*
 * Keeps a client copy of the server's container snapshots keyed by ZDOID and turns it into an
 * index from item name to locations for ContainerUI. A full snapshot replaces the whole copy,
 * while a delta overwrites changed containers and removes deleted ones. Each message starts with a
 * protocol version, which CheckVersion must accept, followed by an index version. A gap in the
 * delta chain leads to a full request, and RequestFull allows at most one request every 5 seconds.
 * After every applied update Rebuild recomputes the whole inverted index and replaces the one held
 * by ContainerUI.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ValheimShared;

namespace PortalLister;

/// <summary>
/// Client side of the container item index.
/// </summary>
internal static class ContainerIndexClient
{
    private static readonly Dictionary<ZDOID, ContainerSnapshot> _containers =
        new Dictionary<ZDOID, ContainerSnapshot>();
    /// <summary>
    /// -1 means no snapshot yet, so the first delta with a start of 0 or more fails the gap check
    /// below and causes a full request.
    /// </summary>
    private static int _version = -1;
    /// <summary>
    /// Starting far in the past lets the very first request through the 5-second throttle.
    /// </summary>
    private static float _lastRequest = -999f;

    internal static void RequestFull()
    {
        if (ZRoutedRpc.instance == null) return;
        // A call within 5 seconds of the last request returns without sending anything.
        if (UnityEngine.Time.time - _lastRequest < 5f) return;
        _lastRequest = UnityEngine.Time.time;
        ZRoutedRpc.instance.InvokeRoutedRPC(0L, Protocol.Request);
        PortalListerPlugin.VerboseLog("Requested a full snapshot from the server.");
    }

    internal static void OnFull(long sender, ZPackage pkg)
    {
        try
        {
            // The protocol version is read first, so a packet from another protocol version is
            // dropped before its body is parsed.
            if (!CheckVersion(pkg.ReadInt(), "container index")) return;

            int version = pkg.ReadInt();
            int count = pkg.ReadInt();
            _containers.Clear();
            for (int i = 0; i < count; i++)
            {
                var (id, snap) = Protocol.ReadContainer(pkg);
                _containers[id] = snap;
            }
            _version = version;
            Rebuild();
            PortalListerPlugin.WriteLog($"[RPC] Full container index: {count} container(s), v{version}.");
        }
        catch (Exception ex)
        {
            PortalListerPlugin.WriteLog("[RPC] ERROR reading container index: " + ex);
        }
    }

    internal static void OnDelta(long sender, ZPackage pkg)
    {
        try
        {
            if (!CheckVersion(pkg.ReadInt(), "container delta")) return;

            int from = pkg.ReadInt();
            int to = pkg.ReadInt();
            // Example: with v3 held and a delta running from v5 to v6, versions 4 to 5 were never
            // applied, so a full snapshot is requested. A delta from v2 to v4 is applied, and
            // containers it lists simply overwrite their entries.
            if (_version < from)
            {
                PortalListerPlugin.VerboseLog($"[RPC] Missed an update (have v{_version}, delta starts at v{from}) - asking for a full snapshot.");
                RequestFull();
                return;
            }
            // A delta that ends at or before the current version holds older data than the index.
            if (to <= _version) return;

            // The changed containers come first and the removed IDs second, matching the order the
            // packet is read in.
            int changed = pkg.ReadInt();
            for (int i = 0; i < changed; i++)
            {
                var (id, snap) = Protocol.ReadContainer(pkg);
                _containers[id] = snap;
            }
            int removed = pkg.ReadInt();
            for (int i = 0; i < removed; i++)
                _containers.Remove(pkg.ReadZDOID());

            _version = to;
            Rebuild();
            PortalListerPlugin.VerboseLog($"[RPC] Container delta applied: {changed} changed, {removed} removed, now v{_version}.");
        }
        catch (Exception ex)
        {
            PortalListerPlugin.WriteLog("[RPC] ERROR reading container delta: " + ex);
        }
    }

    internal static bool CheckVersion(int version, string what)
    {
        if (version == Protocol.Version) return true;
        PortalListerPlugin.WriteLog($"[RPC] Ignoring {what} with protocol v{version} (this client speaks v{Protocol.Version}) - update the plugin on the server and all clients.");
        return false;
    }

    private static void Rebuild()
    {
        using (Perf.Measure("Index rebuild"))
        {
        // Without a running game the ID is 0, which decides which private containers are shown.
        long me = Game.instance != null ? Game.instance.GetPlayerProfile().GetPlayerID() : 0L;

        var inverted = new Dictionary<string, List<ItemLocation>>();
        foreach (var c in _containers.Values)
        {
            // A private container is indexed only for the player whose ID matches its creator.
            if (c.isPrivate && c.creator != me) continue;
            foreach (var (item, stack, quality) in c.items)
            {
                if (!inverted.TryGetValue(item, out var list))
                    inverted[item] = list = new List<ItemLocation>();
                list.Add(new ItemLocation
                {
                    containerLabel = c.label,
                    pos = c.pos,
                    quality = quality,
                    stack = stack,
                });
            }
        }

        ContainerUI.ReplaceIndex(inverted);
        } // Measure "Index rebuild"
    }
}

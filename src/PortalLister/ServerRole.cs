/*
 * Decides at startup whether this process is the server, and stops there if it is a client. On the
 * server it registers a handler for peers' snapshot requests and starts two endless coroutines.
 * The portal loop hashes the portal list every 30 seconds and broadcasts the list when the hash
 * changes. The container loop alternates full and quick scans, then broadcasts only the containers
 * changed since the last version sent. A request from one peer gets the portal list and the full
 * container index sent to that peer alone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using ValheimShared;

namespace PortalLister
{
    internal static class ServerRole
    {
        /// <summary>
        /// Seconds between full container scans, counted from when the previous full scan finished.
        /// </summary>
        private const float FullScanEvery = 300f;
        /// <summary>
        /// Seconds slept after every scan-and-send pass, so quick scans run at roughly this
        /// interval.
        /// </summary>
        private const float QuickScanEvery = 20f;
        private const float PortalCheckEvery = 30f;

        /// <summary>
        /// Container version last broadcast as a delta, and the base version written into the next
        /// delta; it starts at 0.
        /// </summary>
        private static int _sentContainerVersion;
        /// <summary>
        /// Portal signature last broadcast; with no portals the signature is 0, equal to this
        /// initial value, so nothing is broadcast until a portal exists.
        /// </summary>
        private static int _sentPortalSignature;

        /// <summary>
        /// Coroutines need a MonoBehaviour host, so the plugin instance runs the role check and
        /// every loop started afterwards.
        /// </summary>
        internal static void Start(PortalListerPlugin plugin)
        {
            plugin.StartCoroutine(Run(plugin));
        }

        private static IEnumerator Run(PortalListerPlugin plugin)
        {
            // Polls once a second for up to 120 tries, because the network instance may not exist
            // yet when the plugin loads.
            for (float waited = 0f; ZNet.instance == null && waited < 120f; waited += 1f)
                yield return new WaitForSeconds(1f);
            if (ZNet.instance == null)
            {
                PortalListerPlugin.WriteLog("ZNet.instance never became available - can't determine server/client role.");
                yield break;
            }
            bool isServer = ZNet.instance.IsServer();
            PortalListerPlugin.WriteLog(isServer ? "Role: SERVER - scanning and sending data." : "Role: CLIENT - using the server's data if it runs this plugin.");
            if (!isServer) yield break;

            // Wait for ZDOMan and the RPC system.
            while (ZDOMan.instance == null || ZRoutedRpc.instance == null) yield return new WaitForSeconds(1f);

            // The handler receives only the requesting peer's id, which is then used as the send
            // target.
            ZRoutedRpc.instance.Register(Protocol.Request, OnRequest);
            plugin.StartCoroutine(PortalLoop());  // Portal tags - already synced via ZDO, no scan needed.
            plugin.StartCoroutine(ContainerLoop()); // Container contents - server-side scan required.
        }

        private static IEnumerator PortalLoop()
        {
            while (true)
            {
                int signature;
                using (Perf.Measure("PortalSignature"))
                {
                    // Only the hash is compared here; the list out-parameter is discarded.
                    signature = PortalSignature(out List<ZDO> _);
                }
                if (signature != _sentPortalSignature)
                {
                    // SendPortals catches its own exceptions, so the signature below is stored
                    // even when the send threw.
                    SendPortals(0L);
                    _sentPortalSignature = signature;
                }
                yield return new WaitForSeconds(PortalCheckEvery);
            }
        }

        private static IEnumerator ContainerLoop()
        {
            // Starting at 0 makes the first pass a full scan.
            float nextFull = 0f;
            while (true)
            {
                if (Time.time >= nextFull)
                {
                    yield return ContainerTracker.FullScan();
                    // Example: a full scan ending at t=10 s makes the first pass at or after t=310
                    // s do the next full scan.
                    nextFull = Time.time + FullScanEvery;
                }
                else
                {
                    yield return ContainerTracker.QuickScan();
                }

                // Time the transfer to clients separately from the scan itself.
                using (Perf.Measure("SendDelta"))
                {
                    SendDeltaIfChanged();
                }

                yield return new WaitForSeconds(QuickScanEvery);
            }
        }

        // ───────────────────────── Request/response ─────────────────────────

        private static void OnRequest(long sender)
        {
            PortalListerPlugin.VerboseLog($"[server] Full snapshot requested by peer {sender}.");
            SendPortals(sender);
            SendFull(sender);
        }

        // ───────────────────────── Portal signature ─────────────────────────
        //
        // Portal tags live in ZDOMan.GetPortalList(). Only a signature check
        // (count + per-portal position + tag) decides whether an actual resend is needed.

        private static List<ZDO> CurrentPortals()
        {
            // Drops invalid entries so counts and sends cover only valid portals.
            return ZDOMan.instance.GetPortalList().Where(z => z.IsValid()).ToList();
        }

        /// <summary>
        /// Sorting by x, then z makes the hash independent of the order the list comes back in.
        /// Only the count, tags and rounded x and z count, so height, rotation or moves under half
        /// a unit do not trigger a resend.
        /// </summary>
        private static int PortalSignature(out List<ZDO> portals)
        {
            portals = CurrentPortals();
            int sig = portals.Count;
            foreach (ZDO z in portals.OrderBy(z => z.GetPosition().x).ThenBy(z => z.GetPosition().z))
            {
                Vector3 p = z.GetPosition();
                // Since + binds tighter than ^, each step is (sig * 397) ^ (tagHash * 31 + rx * 7
                // + rz); one portal with tag hash h at (10.4, -3.6) gives 397 ^ (h * 31 + 66),
                // with integer overflow wrapping.
                sig = (sig * 397) ^ (z.GetString("tag", "").GetHashCode() * 31)
                            + Mathf.RoundToInt(p.x) * 7 + Mathf.RoundToInt(p.z);
            }
            return sig;
        }

        private static void SendPortals(long target)
        {
            try
            {
                var portals = CurrentPortals();
                var pkg = new ZPackage();
                // The protocol version leads, matching the _v3 RPC names.
                pkg.Write(Protocol.Version);
                pkg.Write(portals.Count);
                foreach (ZDO z in portals)
                {
                    pkg.Write(z.GetString("tag", ""));
                    pkg.Write(z.GetPosition());
                    pkg.Write(z.GetRotation());
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(target, Protocol.Portals, pkg);
                PortalListerPlugin.VerboseLog($"[server] Sent {portals.Count} portal(s) to {Who(target)}.");
            }
            catch (Exception e) { PortalListerPlugin.WriteLog("[server] SendPortals ERROR: " + e); }
        }

        // ───────────────────────── Container transport ─────────────────────────

        private static void SendFull(long target)
        {
            try
            {
                var pkg = new ZPackage();
                // Layout: protocol version, tracker version, container count, then each container
                // as WriteContainer writes it.
                pkg.Write(Protocol.Version);
                pkg.Write(ContainerTracker.Version);
                pkg.Write(ContainerTracker.Snapshots.Count);
                foreach (var kvp in ContainerTracker.Snapshots)
                    Protocol.WriteContainer(pkg, kvp.Key, kvp.Value);
                ZRoutedRpc.instance.InvokeRoutedRPC(target, Protocol.ContainersFull, pkg);
                PortalListerPlugin.WriteLog($"[server] Sent full container index ({ContainerTracker.Snapshots.Count}) to {Who(target)}.");
            }
            catch (Exception e) { PortalListerPlugin.WriteLog("[server] SendFull ERROR: " + e); }
        }

        private static void SendDeltaIfChanged()
        {
            // Returns without sending when the tracker version has not moved since the last
            // broadcast.
            if (ContainerTracker.Version == _sentContainerVersion) return;
            try
            {
                var changed = ContainerTracker.TakeChanges();
                // Changed ids still present in Snapshots go out with their data; ids no longer
                // present go out as removals.
                var changedWithData = changed.Where(id => ContainerTracker.Snapshots.ContainsKey(id)).ToList();
                var removed = changed.Where(id => !ContainerTracker.Snapshots.ContainsKey(id)).ToList();

                var pkg = new ZPackage();
                pkg.Write(Protocol.Version);
                // Both the base and the new version are written, so a delta names the version it
                // builds on.
                pkg.Write(_sentContainerVersion);
                pkg.Write(ContainerTracker.Version);
                pkg.Write(changedWithData.Count);
                foreach (ZDOID id in changedWithData)
                    Protocol.WriteContainer(pkg, id, ContainerTracker.Snapshots[id]);
                pkg.Write(removed.Count);
                foreach (ZDOID id in removed)
                    pkg.Write(id);

                // Target 0 broadcasts to every peer.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, Protocol.ContainersDelta, pkg);
                PortalListerPlugin.VerboseLog($"[server] Sent container delta v{_sentContainerVersion}->v{ContainerTracker.Version}: {changedWithData.Count} changed, {removed.Count} removed.");
                // Reached only if nothing above threw, so after a failure the old version stays
                // and the next pass builds another delta.
                _sentContainerVersion = ContainerTracker.Version;
            }
            catch (Exception e) { PortalListerPlugin.WriteLog("[server] SendDelta ERROR: " + e); }
        }

        /// <summary>
        /// Target 0 is the broadcast address.
        /// </summary>
        private static string Who(long target) => target == 0 ? "everybody" : "peer " + target;
    }
}

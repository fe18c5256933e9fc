/*
 * Holds the RPC names and version shared by server and client, and the wire format for one
 * container snapshot. WriteContainer and ReadContainer must keep the same field order, since
 * ZPackage reads are positional. The names carry the same v3 suffix as Version, so peers with
 * another suffix register different names.
 */
using System.Collections.Generic;
using UnityEngine;
using ValheimShared;

namespace PortalLister
{
    // One version number for the whole mod keeps the handshake check simple.
    internal static class Protocol
    {
        /// <summary>
        /// Sent as the first int of a portal message; the receiver passes it to CheckVersion before
        /// reading anything else.
        /// </summary>
        internal const int Version = 3;
        internal const string Portals = "PortalLister_Portals_v3";             // server -> client, version (int), count (int), then count * (string tag, Vector3 pos, Quaternion rot)
        internal const string ContainersFull = "PortalLister_ContainersFull_v3";   // server -> client
        internal const string ContainersDelta = "PortalLister_ContainersDelta_v3"; // server -> client
        internal const string Request = "PortalLister_Request_v3";              // client -> server

        /// <summary>
        /// Order: id, label, position, creator, private flag, item count, then name, stack and
        /// quality per item. A null label or name goes out as "", so readers never get null.
        /// </summary>
        internal static void WriteContainer(ZPackage pkg, ZDOID id, ContainerSnapshot s)
        {
            pkg.Write(id);
            pkg.Write(s.label ?? "");
            pkg.Write(s.pos);
            pkg.Write(s.creator);
            pkg.Write(s.isPrivate);
            pkg.Write(s.items.Count);
            foreach (var (name, stack, quality) in s.items)
            {
                pkg.Write(name ?? "");
                pkg.Write(stack);
                pkg.Write(quality);
            }
        }

        internal static (ZDOID id, ContainerSnapshot snapshot) ReadContainer(ZPackage pkg)
        {
            var id = pkg.ReadZDOID();
            // Object initializer members run top to bottom, which keeps these reads in the order
            // WriteContainer wrote them.
            var s = new ContainerSnapshot
            {
                label = pkg.ReadString(),
                pos = pkg.ReadVector3(),
                creator = pkg.ReadLong(),
                isPrivate = pkg.ReadBool()
            };
            int items = pkg.ReadInt();
            // Capacity is preset from the count just read.
            s.items = new List<(string, int, int)>(items);
            for (int i = 0; i < items; i++)
                s.items.Add((pkg.ReadString(), pkg.ReadInt(), pkg.ReadInt()));
            return (id, s);
        }
    }
}

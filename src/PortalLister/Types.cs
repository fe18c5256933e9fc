/*
 * Defines two plain data structs: a container's position, label, creator, privacy flag and item
 * list, and an item's location, quality and stack.
 */
using UnityEngine;

namespace PortalLister
{
    internal struct ContainerSnapshot
    {
        public Vector3 pos;
        public string label;
        public long creator;
        public bool isPrivate;
        public System.Collections.Generic.List<(string name, int stack, int quality)> items;
    }

    internal struct ItemLocation
    {
        public string containerLabel;
        public Vector3 pos;
        public int quality;
        public int stack;
    }
}

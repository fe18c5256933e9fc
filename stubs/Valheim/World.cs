// Stand-in for the game's networked world: packages, world objects (ZDOs), the prefab table, routed RPCs and the
// item bytes that a container keeps. No network: this process is the only peer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;

public static class StringExtensionMethods
{
    // The same number for the same name in every process (FNV-1a).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint h = 2166136261;
            foreach (char c in str) h = (h ^ c) * 16777619;
            return (int)h;
        }
    }
}

// A binary writer and reader; a read past the end throws.
public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(bool data) => m_writer.Write(data);
    public void Write(byte data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(string data) => m_writer.Write(data);
    public void Write(Vector3 v) { Write(v.x); Write(v.y); Write(v.z); }
    public void Write(Quaternion q) { Write(q.x); Write(q.y); Write(q.z); Write(q.w); }
    public void Write(ZDOID id) { Write(id.UserID); Write(id.ID); }
    void Write(float data) => m_writer.Write(data);

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public string ReadString() => m_reader.ReadString();
    // A count is written as an int.
    public int ReadNumItems() => m_reader.ReadInt32();
    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
}

public record struct ZDOID(long UserID, uint ID);

public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
}

// One world object: id, prefab, position, rotation and named values.
public class ZDO
{
    public ZDOID m_uid;
    internal bool m_valid = true;
    internal int m_prefab;
    Vector3 m_position;
    readonly Quaternion m_rotation = Quaternion.identity;
    readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();

    // Moves on every change of the object's data.
    public uint DataRevision { get; private set; }

    public bool IsValid() => m_valid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;
    public void SetPosition(Vector3 pos) => m_position = pos;

    public string GetString(string name, string defaultValue = "") =>
        m_strings.TryGetValue(name.GetStableHashCode(), out var v) ? v : defaultValue;
    public long GetLong(int hash, long defaultValue = 0L) => m_longs.TryGetValue(hash, out var v) ? v : defaultValue;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => m_byteArrays.TryGetValue(hash, out var v) ? v : defaultValue;

    public void Set(string name, string value) { m_strings[name.GetStableHashCode()] = value; DataRevision++; }
    public void Set(int hash, long value) { m_longs[hash] = value; DataRevision++; }
    public void Set(int hash, byte[] value) { m_byteArrays[hash] = value; DataRevision++; }
}

public class ZDOMan
{
    public static ZDOMan instance;
    readonly long m_sessionID;
    uint m_nextUid = 1;
    readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID) { m_sessionID = sessionID; }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_prefab = prefabHash };
        zdo.SetPosition(position);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objectsByID.Remove(zdo.m_uid);
        zdo.m_valid = false;
    }

    public ZDO GetZDO(ZDOID id) => m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;

    // Every object whose prefab is a portal.
    public List<ZDO> GetPortalList() =>
        m_objectsByID.Values.Where(z => ZNetScene.instance?.GetPrefab(z.GetPrefab())?.GetComponent<TeleportWorld>() != null).ToList();
}

public class ZNet
{
    public static ZNet instance;
    readonly bool m_isServer;
    public ZNet(bool isServer) { m_isServer = isServer; }
    public bool IsServer() => m_isServer;
}

// Handlers by name. With no other peer, a call reaches this peer's handler when it targets everybody (0) or this peer.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    readonly long m_id;
    readonly Dictionary<int, Action<long, object[]>> m_functions = new Dictionary<int, Action<long, object[]>>();

    public ZRoutedRpc(long id) { m_id = id; }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender);
    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = (sender, args) => f(sender, (T)args[0]);

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != 0L && targetPeerID != m_id) return;
        if (!m_functions.TryGetValue(methodName.GetStableHashCode(), out var f)) return;
        // A package arrives as a fresh one over the bytes that were sent.
        f(m_id, parameters.Select(p => p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p).ToArray());
    }
}

public class ZNetScene
{
    public static ZNetScene instance;
    readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    // A prefab with these components and a model, inactive so that no scene search finds it.
    public GameObject AddPrefab(string name, params Type[] components)
    {
        var prefab = new GameObject(name);
        prefab.SetActive(false);
        foreach (var type in components) prefab.AddComponent(type);
        var model = new GameObject("model", typeof(Renderer));
        model.GetComponent<Renderer>().sharedMaterials = new[] { new Material { name = name } };
        model.transform.SetParent(prefab.transform, false);
        m_namedPrefabs[name.GetStableHashCode()] = prefab;
        return prefab;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;

    // The loaded object of a world object: a copy of its prefab at its place; a container gets its name label.
    public GameObject CreateObject(ZDO zdo)
    {
        var go = UnityEngine.Object.Instantiate(GetPrefab(zdo.GetPrefab()), null, false);
        go.transform.position = zdo.GetPosition();
        go.transform.rotation = zdo.GetRotation();
        var container = go.GetComponent<Container>();
        if (container != null)
        {
            var label = new GameObject("label", typeof(Renderer), typeof(TextMeshPro));
            label.GetComponent<Renderer>().sharedMaterials = new[] { new Material { name = "label" } };
            label.GetComponent<TextMeshPro>().text = Localization.instance.Localize(container.m_name);
            label.transform.position = zdo.GetPosition() + Vector3.up;
            label.transform.SetParent(go.transform, false);
        }
        go.SetActive(true);
        return go;
    }
}

public class Container : MonoBehaviour
{
    public enum PrivacySetting { Private, Group, Public }
    public string m_name = "Container";
    public PrivacySetting m_privacy = PrivacySetting.Public;
}

public class TombStone : MonoBehaviour { }

public class TeleportWorld : MonoBehaviour { }

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared = new SharedData();

        public class SharedData
        {
            public string m_name = "";
        }
    }
}

// A container's contents, saved as its `items` bytes: version 109, a ushort count, then per item four fields the
// index skips, the flags (4 stack, 8 quality, 64 prefab), those values and the trailing byte of version 109.
public class Inventory
{
    readonly List<(string prefab, int stack, int quality)> m_inventory;

    public Inventory(IEnumerable<(string prefab, int stack, int quality)> items) { m_inventory = items.ToList(); }

    public void Save(ZPackage pkg)
    {
        pkg.Write(109);
        pkg.Write((ushort)m_inventory.Count);
        foreach (var (prefab, stack, quality) in m_inventory)
        {
            pkg.Write(0);
            pkg.Write((byte)0); pkg.Write((byte)0); pkg.Write((byte)0);
            pkg.Write((byte)(4 | 8 | 64));
            pkg.Write((ushort)stack);
            pkg.Write((ushort)quality);
            pkg.Write(prefab.GetStableHashCode());
            pkg.Write((byte)0);
        }
    }
}

/*
 * Stand-in for the game's dedicated server, not the game itself: its types live in the global
 * namespace as the game's do, and hold only the members that SignPlanter and the stand-in server
 * call. The world is one flat Meadows biome with no clients attached; routed RPCs are printed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZNet
{
    public static ZNet instance { get; } = new ZNet();
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public bool IsServer() { return true; }
    public bool IsDedicated() { return true; }
    public List<ZNetPeer> GetPeers() { return m_peers; }

    // Game time runs with the engine's simulated clock.
    public DateTime GetTime() { return new DateTime(TimeSpan.FromSeconds(Time.time).Ticks); }
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;
}

public readonly record struct ZDOID(long UserID, uint ID)
{
    public override string ToString() { return UserID + ":" + ID; }
}

/// <summary>A stored object: its place, prefab, owner and values by key.</summary>
public class ZDO
{
    public enum ObjectType { Default }

    public ZDOID m_uid;
    public bool Persistent;
    public bool Distant;
    public ObjectType Type;
    internal Vector3 m_position;
    internal int m_prefab;
    private Quaternion m_rotation;
    private long m_owner;
    internal readonly Dictionary<string, object> m_values = new Dictionary<string, object>();

    public Vector3 GetPosition() { return m_position; }
    public Quaternion GetRotation() { return m_rotation; }
    public void SetRotation(Quaternion rot) { m_rotation = rot; }
    public int GetPrefab() { return m_prefab; }
    public long GetOwner() { return m_owner; }
    public void SetOwner(long uid) { m_owner = uid; }

    public bool GetBool(string name, bool defaultValue) { return m_values.TryGetValue(name, out object v) && v is bool b ? b : defaultValue; }
    public int GetInt(string name, int defaultValue) { return m_values.TryGetValue(name, out object v) && v is long l ? (int)l : defaultValue; }
    public long GetLong(string name, long defaultValue) { return m_values.TryGetValue(name, out object v) && v is long l ? l : defaultValue; }
    public string GetString(string name, string defaultValue) { return m_values.TryGetValue(name, out object v) && v is string s ? s : defaultValue; }
    public void Set(string name, bool value) { m_values[name] = value; }
    public void Set(string name, long value) { m_values[name] = value; }
    public void Set(string name, string value) { m_values[name] = value; }
}

/// <summary>
/// Holds every ZDO by id and in a square grid of 64 m zones (m_objectsBySector, which SignPlanter
/// reads by reflection); ZDOs beyond the grid sit in one list of their own.
/// </summary>
public class ZDOMan
{
    public static ZDOMan instance { get; } = new ZDOMan();
    private static readonly long s_sessionID = System.Random.Shared.NextInt64(1, long.MaxValue);
    private const int Width = 32;
    private const int SectorsPerCall = 256;
    private readonly List<ZDO>[] m_objectsBySector = Enumerable.Range(0, Width * Width).Select(i => new List<ZDO>()).ToArray();
    private readonly List<ZDO> m_objectsOutside = new List<ZDO>();
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid;

    public static long GetSessionID() { return s_sessionID; }

    internal IEnumerable<ZDO> All { get { return m_objectsByID.Values.OrderBy(z => z.m_uid.ID); } }

    /// <summary>A new object is owned by the session that creates it.</summary>
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO { m_uid = new ZDOID(s_sessionID, ++m_nextUid), m_position = position, m_prefab = prefabHash };
        zdo.SetOwner(s_sessionID);
        m_objectsByID.Add(zdo.m_uid, zdo);
        SectorOf(position).Add(zdo);
        return zdo;
    }

    public ZDO GetZDO(ZDOID id)
    {
        return m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    /// <summary>
    /// Appends the ZDOs of one prefab, a block of sectors a call; true once the whole grid and
    /// the list beyond it are read.
    /// </summary>
    public bool GetAllZDOsWithPrefabIterative(string prefab, List<ZDO> zdos, ref int index)
    {
        int hash = prefab.GetStableHashCode();
        for (int end = Math.Min(index + SectorsPerCall, m_objectsBySector.Length); index < end; index++)
            zdos.AddRange(m_objectsBySector[index].Where(z => z.GetPrefab() == hash));
        if (index < m_objectsBySector.Length) return false;
        zdos.AddRange(m_objectsOutside.Where(z => z.GetPrefab() == hash));
        return true;
    }

    /// <summary>As in the game, only a ZDO this session owns is destroyed; its loaded instance goes with it.</summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo.GetOwner() != s_sessionID) return;
        m_objectsByID.Remove(zdo.m_uid);
        SectorOf(zdo.GetPosition()).Remove(zdo);
        ZNetScene.instance.m_instances.Remove(zdo);
    }

    private List<ZDO> SectorOf(Vector3 position)
    {
        Vector2s zone = ZoneSystem.GetZone(position);
        int x = zone.x + Width / 2, y = zone.y + Width / 2;
        return x >= 0 && y >= 0 && x < Width && y < Width ? m_objectsBySector[y * Width + x] : m_objectsOutside;
    }
}

public class ZoneSystem
{
    public static ZoneSystem instance { get; } = new ZoneSystem();

    // Zones are 64 m squares, zone (0,0) centred on the origin.
    public static Vector2s GetZone(Vector3 point)
    {
        return new Vector2s((int)Math.Floor((point.x + 32f) / 64f), (int)Math.Floor((point.z + 32f) / 64f));
    }

    // The stand-in world is flat ground at height 0.
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin)
    {
        height = 0f;
        return true;
    }
}

public struct Vector2s
{
    public int x, y;

    public Vector2s(int x, int y)
    {
        this.x = x; this.y = y;
    }
}

public static class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }
}

public static class StringExtensionMethods
{
    // FNV-1a over the characters: the same number on every run and machine, unlike string.GetHashCode.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char c in str) hash = (hash ^ c) * 16777619;
            return (int)hash;
        }
    }
}

public class ZNetScene
{
    public static ZNetScene instance { get; } = new ZNetScene();
    public List<GameObject> m_prefabs = new List<GameObject>();
    internal readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    public GameObject GetPrefab(string name)
    {
        return m_prefabs.Find(p => p.name == name);
    }

    /// <summary>The loaded object of a ZDO, or null when it is stored data only.</summary>
    public ZNetView FindInstance(ZDO zdo)
    {
        return m_instances.TryGetValue(zdo, out ZNetView view) ? view : null;
    }
}

/// <summary>
/// Ties a loaded object to its ZDO. Awake takes the stored ZDO the server is loading, or creates
/// the ZDO of a new object.
/// </summary>
public class ZNetView : MonoBehaviour
{
    internal static ZDO m_initZDO;
    public bool m_persistent = true;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    private ZDO m_zdo;

    private void Awake()
    {
        m_zdo = m_initZDO;
        if (m_zdo == null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(gameObject.position, gameObject.name.GetStableHashCode());
            m_zdo.SetRotation(gameObject.rotation);
            m_zdo.Persistent = m_persistent;
            m_zdo.Type = m_type;
            m_zdo.Distant = m_distant;
        }
        ZNetScene.instance.m_instances[m_zdo] = this;
    }

    public ZDO GetZDO() { return m_zdo; }
    public bool IsValid() { return m_zdo != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) != null; }
    public void ClaimOwnership() { m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Destroy() { ZDOMan.instance.DestroyZDO(m_zdo); }
}

public class PrivateArea : MonoBehaviour
{
    public float m_radius;
}

public class Piece : MonoBehaviour
{
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public float m_respawnTimeMinutes;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    private void RPC_Pick(long sender, int bonus) { m_nview.GetZDO().Set("picked", true); }
}

public class Plant : MonoBehaviour
{
    public enum Status { Healthy, WrongBiome }

    public const string WorldBiome = "Meadows";
    public string m_biome = WorldBiome;
    private ZNetView m_nview;

    private void Awake() { m_nview = GetComponent<ZNetView>(); }

    // Not inlined, so that a Harmony patch on it takes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Status GetStatus() { return m_biome == WorldBiome ? Status.Healthy : Status.WrongBiome; }
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance { get; } = new ZRoutedRpc();

    // No client is attached, so the call is printed: its target, method and arguments.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        Console.WriteLine(string.Format("Routed RPC {0} to peer {1}, object {2}: {3}", methodName, targetPeerID, targetZDO, string.Join(", ", parameters)));
    }
}

public class MessageHud
{
    public enum MessageType { TopLeft = 1 }
}

// Stand-in for the game's network layer: ZDOs with typed values, ZDOIDs, ZPackage byte streams, ZDOMan, ZNetView, ZNetScene, ZNet and routed RPCs, all on one machine that is its own server.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;
using Object = UnityEngine.Object;

public partial struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    private readonly long m_userID;
    private readonly uint m_id;

    public ZDOID(long userID, uint id)
    {
        m_userID = userID;
        m_id = id;
    }

    public long UserID => m_userID;

    public uint ID => m_id;

    public bool IsNone() => m_userID == 0L && m_id == 0u;

    public bool Equals(ZDOID other) => m_userID == other.m_userID && m_id == other.m_id;

    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);

    public int CompareTo(ZDOID other)
    {
        int byUser = m_userID.CompareTo(other.m_userID);
        return byUser != 0 ? byUser : m_id.CompareTo(other.m_id);
    }

    public override int GetHashCode() => m_userID.GetHashCode() ^ ((int)m_id * 486187739);

    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);

    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);

    public override string ToString() => m_userID + ":" + m_id;
}

public static class ZDOVars
{
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_cheatedQueued = "cheatedQueued".GetStableHashCode();
    public static readonly int s_content = "Content".GetStableHashCode();
    public static readonly int s_fuel = "fuel".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
    public static readonly int s_queued = "queued".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
}

public partial class ZDO
{
    public ZDOID m_uid;

    private readonly Dictionary<Type, Dictionary<int, object>> m_values = new Dictionary<Type, Dictionary<int, object>>();
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private Vector2i m_sector;
    private bool m_valid = true;

    public ZDO(ZDOID id, Vector3 position)
    {
        m_uid = id;
        m_position = position;
        m_sector = ZoneSystem.GetZone(position);
    }

    public uint DataRevision { get; private set; }

    public bool IsValid() => m_valid;

    internal void Invalidate() => m_valid = false;

    internal Vector2i Sector => m_sector;

    // Whether the object is written to the world file; a player is not part of the world.
    internal bool Persistent { get; set; } = true;

    public long GetOwner() => m_owner;

    public void SetOwner(long uid) => m_owner = uid;

    public bool HasOwner() => m_owner != 0L;

    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();

    public int GetPrefab() => m_prefab;

    public void SetPrefab(int prefab) => m_prefab = prefab;

    public Vector3 GetPosition() => m_position;

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        Vector2i sector = ZoneSystem.GetZone(pos);
        if (sector == m_sector) return;
        Vector2i old = m_sector;
        m_sector = sector;
        ZDOMan.instance?.MovedSector(this, old);
    }

    public Quaternion GetRotation() => m_rotation;

    public void SetRotation(Quaternion rot) => m_rotation = rot;

    private void Put<T>(int hash, T value)
    {
        if (!m_values.TryGetValue(typeof(T), out Dictionary<int, object> map))
        {
            m_values[typeof(T)] = map = new Dictionary<int, object>();
        }
        map[hash] = value;
        DataRevision++;
    }

    private T Take<T>(int hash, T defaultValue)
    {
        return m_values.TryGetValue(typeof(T), out Dictionary<int, object> map) && map.TryGetValue(hash, out object value)
            ? (T)value
            : defaultValue;
    }

    public void Set(string name, int value, bool okForNotOwner = false) => Put(name.GetStableHashCode(), value);

    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);

    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);

    public void Set(int hash, float value) => Put(hash, value);

    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);

    public void Set(int hash, long value) => Put(hash, value);

    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);

    public void Set(int hash, bool value) => Put(hash, value);

    public void Set(string name, string value) => Put(name.GetStableHashCode(), value ?? "");

    public void Set(int hash, string value) => Put(hash, value ?? "");

    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);

    public void Set(int hash, Vector3 value) => Put(hash, value);

    public void Set(string name, Quaternion value) => Put(name.GetStableHashCode(), value);

    public void Set(int hash, Quaternion value) => Put(hash, value);

    public void Set(string name, byte[] bytes) => Put(name.GetStableHashCode(), bytes);

    public void Set(int hash, byte[] bytes) => Put(hash, bytes);

    public void Set(string name, ZDOID id) => Put(name.GetStableHashCode(), id);

    public void Set(int hash, ZDOID id) => Put(hash, id);

    public int GetInt(string name, int defaultValue = 0) => Take(name.GetStableHashCode(), defaultValue);

    public int GetInt(int hash, int defaultValue = 0) => Take(hash, defaultValue);

    public float GetFloat(string name, float defaultValue = 0f) => Take(name.GetStableHashCode(), defaultValue);

    public float GetFloat(int hash, float defaultValue = 0f) => Take(hash, defaultValue);

    public long GetLong(string name, long defaultValue = 0L) => Take(name.GetStableHashCode(), defaultValue);

    public long GetLong(int hash, long defaultValue = 0L) => Take(hash, defaultValue);

    public bool GetBool(string name, bool defaultValue = false) => Take(name.GetStableHashCode(), defaultValue);

    public bool GetBool(int hash, bool defaultValue = false) => Take(hash, defaultValue);

    public string GetString(string name, string defaultValue = "") => Take(name.GetStableHashCode(), defaultValue);

    public string GetString(int hash, string defaultValue = "") => Take(hash, defaultValue);

    public Vector3 GetVec3(string name, Vector3 defaultValue) => Take(name.GetStableHashCode(), defaultValue);

    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Take(hash, defaultValue);

    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => Take(name.GetStableHashCode(), defaultValue);

    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Take(name.GetStableHashCode(), defaultValue);

    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(hash, defaultValue);

    public ZDOID GetZDOID(string name) => Take(name.GetStableHashCode(), ZDOID.None);

    public ZDOID GetZDOID(int hash) => Take(hash, ZDOID.None);

    // Every stored value by its key's hash, for the host's console.
    public List<KeyValuePair<int, object>> GetValues()
    {
        List<KeyValuePair<int, object>> all = new List<KeyValuePair<int, object>>();
        foreach (Dictionary<int, object> map in m_values.Values) all.AddRange(map);
        return all;
    }

    // Writes the whole object, values by type, for a world file.
    internal void Save(ZPackage pkg)
    {
        pkg.Write(m_uid);
        pkg.Write(m_prefab);
        pkg.Write(m_position);
        pkg.Write(m_rotation);
        pkg.Write(DataRevision);
        pkg.Write(m_values.Count);
        foreach (KeyValuePair<Type, Dictionary<int, object>> map in m_values)
        {
            pkg.Write(map.Key.Name);
            pkg.Write(map.Value.Count);
            foreach (KeyValuePair<int, object> pair in map.Value)
            {
                pkg.Write(pair.Key);
                pkg.WriteObject(pair.Value);
            }
        }
    }

    internal static ZDO Load(ZPackage pkg)
    {
        ZDOID id = pkg.ReadZDOID();
        int prefab = pkg.ReadInt();
        Vector3 position = pkg.ReadVector3();
        ZDO zdo = new ZDO(id, position) { m_prefab = prefab, m_rotation = pkg.ReadQuaternion() };
        uint revision = pkg.ReadUInt();
        int types = pkg.ReadInt();
        for (int t = 0; t < types; t++)
        {
            string typeName = pkg.ReadString();
            int count = pkg.ReadInt();
            for (int i = 0; i < count; i++)
            {
                int hash = pkg.ReadInt();
                object value = pkg.ReadObject(typeName);
                Type type = value == null ? typeof(byte[]) : value.GetType();
                if (!zdo.m_values.TryGetValue(type, out Dictionary<int, object> map))
                {
                    zdo.m_values[type] = map = new Dictionary<int, object>();
                }
                map[hash] = value;
            }
        }
        zdo.DataRevision = revision;
        return zdo;
    }
}

public partial class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_stream = new MemoryStream();
        m_writer = new BinaryWriter(m_stream, Encoding.UTF8);
        m_reader = new BinaryReader(m_stream, Encoding.UTF8);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data ?? Array.Empty<byte>());
        m_stream.Position = 0;
    }

    public ZPackage(string base64) : this(string.IsNullOrEmpty(base64) ? Array.Empty<byte>() : Convert.FromBase64String(base64))
    {
    }

    public int Size() => (int)m_stream.Length;

    public int GetPos() => (int)m_stream.Position;

    public void SetPos(int pos) => m_stream.Position = pos;

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());

    public void Write(byte value) => m_writer.Write(value);

    public void Write(ushort value) => m_writer.Write(value);

    public void Write(int value) => m_writer.Write(value);

    public void Write(uint value) => m_writer.Write(value);

    public void Write(long value) => m_writer.Write(value);

    public void Write(float value) => m_writer.Write(value);

    public void Write(double value) => m_writer.Write(value);

    public void Write(bool value) => m_writer.Write(value);

    public void Write(string value) => m_writer.Write(value ?? "");

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(ZPackage pkg) => Write(pkg.GetArray());

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public byte ReadByte() => m_reader.ReadByte();

    public ushort ReadUShort() => m_reader.ReadUInt16();

    public int ReadInt() => m_reader.ReadInt32();

    public uint ReadUInt() => m_reader.ReadUInt32();

    public long ReadLong() => m_reader.ReadInt64();

    public float ReadSingle() => m_reader.ReadSingle();

    public double ReadDouble() => m_reader.ReadDouble();

    public bool ReadBool() => m_reader.ReadBoolean();

    public string ReadString() => m_reader.ReadString();

    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());

    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());

    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());

    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    public Quaternion ReadQuaternion() => new Quaternion(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());

    // A stored ZDO value with its type name first, for world files.
    internal void WriteObject(object value)
    {
        switch (value)
        {
            case int i: Write(i); break;
            case float f: Write(f); break;
            case long l: Write(l); break;
            case bool b: Write(b); break;
            case string s: Write(s); break;
            case Vector3 v: Write(v); break;
            case Quaternion q: Write(q); break;
            case ZDOID id: Write(id); break;
            case byte[] bytes: Write(bytes); break;
            default: Write(Array.Empty<byte>()); break;
        }
    }

    internal object ReadObject(string typeName)
    {
        switch (typeName)
        {
            case nameof(Int32): return ReadInt();
            case nameof(Single): return ReadSingle();
            case nameof(Int64): return ReadLong();
            case nameof(Boolean): return ReadBool();
            case nameof(String): return ReadString();
            case nameof(Vector3): return ReadVector3();
            case nameof(Quaternion): return ReadQuaternion();
            case nameof(ZDOID): return ReadZDOID();
            default: return ReadByteArray();
        }
    }
}

// The area of sectors a query covers: the near sectors, and the ring out to the distant ones.
public readonly struct SimulationDistance
{
    private readonly int m_area;
    private readonly int m_distantArea;
    private readonly bool m_includeDistant;

    public SimulationDistance(int area, int distantArea, bool includeDistant)
    {
        m_area = area;
        m_distantArea = distantArea;
        m_includeDistant = includeDistant;
    }

    internal int Area => m_area;

    internal int DistantArea => m_includeDistant ? Math.Max(m_area, m_distantArea) : m_area;
}

public partial class ZDOMan
{
    private static ZDOMan s_instance;
    private static long s_sessionID;

    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private readonly Dictionary<Vector2i, List<ZDO>> m_objectsBySector = new Dictionary<Vector2i, List<ZDO>>();
    private readonly List<ZDO> m_loaded = new List<ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan()
    {
        s_sessionID = new System.Random().NextInt64(1L, long.MaxValue);
        s_instance = this;
    }

    public static ZDOMan instance => s_instance;

    public static long GetSessionID() => s_sessionID;

    internal void Shutdown()
    {
        if (s_instance == this) s_instance = null;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id = new ZDOID(s_sessionID, m_nextUid++);
        while (m_objectsByID.ContainsKey(id)) id = new ZDOID(s_sessionID, m_nextUid++);
        ZDO zdo = new ZDO(id, position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        Add(zdo);
        return zdo;
    }

    private void Add(ZDO zdo)
    {
        m_objectsByID[zdo.m_uid] = zdo;
        if (!m_objectsBySector.TryGetValue(zdo.Sector, out List<ZDO> list))
        {
            m_objectsBySector[zdo.Sector] = list = new List<ZDO>();
        }
        list.Add(zdo);
    }

    public ZDO GetZDO(ZDOID id)
    {
        return !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    }

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !m_objectsByID.Remove(zdo.m_uid)) return;
        if (m_objectsBySector.TryGetValue(zdo.Sector, out List<ZDO> list)) list.Remove(zdo);
        m_loaded.Remove(zdo);
        zdo.Invalidate();
    }

    internal void MovedSector(ZDO zdo, Vector2i old)
    {
        if (!m_objectsByID.ContainsKey(zdo.m_uid)) return;
        if (m_objectsBySector.TryGetValue(old, out List<ZDO> list)) list.Remove(zdo);
        if (!m_objectsBySector.TryGetValue(zdo.Sector, out list))
        {
            m_objectsBySector[zdo.Sector] = list = new List<ZDO>();
        }
        list.Add(zdo);
    }

    public void FindSectorObjects(Vector2i sector, SimulationDistance distance, List<ZDO> sectorObjects, List<ZDO> distantSectorObjects)
    {
        int near = distance.Area;
        int far = distance.DistantArea;
        for (int y = sector.y - far; y <= sector.y + far; y++)
        {
            for (int x = sector.x - far; x <= sector.x + far; x++)
            {
                if (!m_objectsBySector.TryGetValue(new Vector2i(x, y), out List<ZDO> list)) continue;
                bool isNear = Math.Abs(x - sector.x) <= near && Math.Abs(y - sector.y) <= near;
                List<ZDO> into = isNear ? sectorObjects : distantSectorObjects ?? sectorObjects;
                into?.AddRange(list);
            }
        }
    }

    // The objects of a loaded world, or of a zone that left the active area, that have no instance yet; ZNetScene builds them.
    internal List<ZDO> Loaded => m_loaded;

    internal IEnumerable<ZDO> All => m_objectsByID.Values;

    public void Save(ZPackage pkg)
    {
        List<ZDO> kept = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.Persistent) kept.Add(zdo);
        }
        pkg.Write(kept.Count);
        foreach (ZDO zdo in kept) zdo.Save(pkg);
    }

    public void Load(ZPackage pkg)
    {
        int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDO zdo = ZDO.Load(pkg);
            if (m_objectsByID.ContainsKey(zdo.m_uid)) continue;
            Add(zdo);
            m_loaded.Add(zdo);
            // New objects are numbered after every loaded one, so an object's number stays its own across saves.
            if (zdo.m_uid.ID >= m_nextUid) m_nextUid = zdo.m_uid.ID + 1;
        }
    }
}

// What an RPC handler gets: the sender first, then the arguments as sent. Packages arrive as a fresh copy read from the start.
internal static class RpcArgs
{
    public static T Get<T>(object[] args, int index)
    {
        object value = args[index];
        if (value is ZPackage pkg) value = new ZPackage(pkg.GetArray());
        return (T)value;
    }

    public static Action<object[]> Wrap(Action<long> f) => a => f((long)a[0]);

    public static Action<object[]> Wrap<T>(Action<long, T> f) => a => f((long)a[0], Get<T>(a, 1));

    public static Action<object[]> Wrap<T, U>(Action<long, T, U> f) => a => f((long)a[0], Get<T>(a, 1), Get<U>(a, 2));

    public static Action<object[]> Wrap<T, U, V>(Action<long, T, U, V> f) => a => f((long)a[0], Get<T>(a, 1), Get<U>(a, 2), Get<V>(a, 3));

    public static Action<object[]> Wrap<T, U, V, B>(Action<long, T, U, V, B> f) => a => f((long)a[0], Get<T>(a, 1), Get<U>(a, 2), Get<V>(a, 3), Get<B>(a, 4));

    public static object[] With(long sender, object[] parameters)
    {
        parameters ??= Array.Empty<object>();
        object[] all = new object[parameters.Length + 1];
        all[0] = sender;
        Array.Copy(parameters, 0, all, 1, parameters.Length);
        return all;
    }

    // Whether a call aimed at a peer reaches this machine: everybody, or this session.
    public static bool ForMe(long target) => target == 0L || target == ZDOMan.GetSessionID();
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;

    private static ZRoutedRpc s_instance;
    private readonly Dictionary<int, Action<object[]>> m_functions = new Dictionary<int, Action<object[]>>();

    public ZRoutedRpc()
    {
        s_instance = this;
    }

    public static ZRoutedRpc instance => s_instance;

    internal void Shutdown()
    {
        if (s_instance == this) s_instance = null;
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(Everybody, methodName, parameters);

    /// <summary>
    /// Only handlers registered on this machine run, and the call happens synchronously. In the
    /// game, the call is also sent to the other peers, and a call aimed at another peer's ID is
    /// delivered there instead of being dropped.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (!RpcArgs.ForMe(targetPeerID)) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Action<object[]> f))
        {
            f(RpcArgs.With(ZDOMan.GetSessionID(), parameters));
        }
    }
}

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;

    // Set while a placement ghost is made, so its view gets no ZDO.
    internal static bool s_forceDisableInit;
    // The ZDO the next view to wake takes, when ZNetScene builds an object back from its ZDO.
    internal static ZDO s_initZDO;

    [NonSerialized] private ZDO m_zdo;
    [NonSerialized] private bool m_initDone;
    private readonly Dictionary<int, Action<object[]>> m_functions = new Dictionary<int, Action<object[]>>();

    private void Awake()
    {
        Init();
    }

    private void Init()
    {
        if (m_initDone) return;
        m_initDone = true;
        if (s_initZDO != null)
        {
            m_zdo = s_initZDO;
            s_initZDO = null;
        }
        else if (!s_forceDisableInit && ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.SetRotation(transform.rotation);
        }
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    // Views on objects that are awake but whose Awake has not reached this component yet get their ZDO on first use.
    private void EnsureInit()
    {
        if (!m_initDone && gameObject && gameObject.activeInHierarchy) Init();
    }

    private void LateUpdate()
    {
        if (m_zdo == null || !m_zdo.IsOwner()) return;
        Transform t = transform;
        if (m_zdo.GetPosition() != t.position) m_zdo.SetPosition(t.position);
        if (m_zdo.GetRotation() != t.rotation) m_zdo.SetRotation(t.rotation);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO()
    {
        EnsureInit();
        return m_zdo;
    }

    internal void ResetZDO() => m_zdo = null;

    public bool IsValid()
    {
        EnsureInit();
        return m_zdo != null && m_zdo.IsValid();
    }

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public bool HasOwner() => IsValid() && m_zdo.HasOwner();

    public void ClaimOwnership()
    {
        if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID());
    }

    public void Register(string name, Action<long> f) => m_functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);

    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);

    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);

    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => m_functions[name.GetStableHashCode()] = RpcArgs.Wrap(f);

    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    // A call to the object's owner; on this machine every owner is here.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (!IsValid()) return;
        Deliver(method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (!IsValid() || !RpcArgs.ForMe(targetID)) return;
        Deliver(method, parameters);
    }

    private void Deliver(string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Action<object[]> f))
        {
            f(RpcArgs.With(ZDOMan.GetSessionID(), parameters));
        }
    }
}

public partial class ZNetScene : MonoBehaviour
{
    private static ZNetScene s_instance;

    public List<GameObject> m_prefabs = new List<GameObject>();

    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    public static ZNetScene instance => s_instance;

    private void Awake()
    {
        s_instance = this;
    }

    private void OnDestroy()
    {
        if (s_instance == this) s_instance = null;
    }

    private void Update()
    {
        RemoveObjects();
        CreateObjects();
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out ZNetView known) && ReferenceEquals(known, view)) m_instances.Remove(zdo);
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject known) && known && known.name.GetStableHashCode() == hash) return known;
        foreach (GameObject prefab in m_prefabs)
        {
            if (prefab && prefab.name.GetStableHashCode() == hash)
            {
                m_namedPrefabs[hash] = prefab;
                return prefab;
            }
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            view.ResetZDO();
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        Object.Destroy(go);
    }

    public ZNetView FindInstance(ZDO zdo)
    {
        return zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        ZNetView view = FindInstance(zdo);
        return view ? view.gameObject : null;
    }

    public bool OutsideActiveArea(Vector3 point) => !ZoneSystem.InActiveArea(ZoneSystem.GetZone(point));

    // Takes down the objects whose zone has left the active area; their ZDOs stay, and are built again when it comes back.
    private void RemoveObjects()
    {
        if (ZDOMan.instance == null) return;
        foreach (KeyValuePair<ZDO, ZNetView> pair in m_instances.ToArray())
        {
            if (!pair.Value || ZoneSystem.InActiveArea(ZoneSystem.GetZone(pair.Value.transform.position))) continue;
            m_instances.Remove(pair.Key);
            pair.Value.ResetZDO();
            Object.Destroy(pair.Value.gameObject);
            ZDOMan.instance.Loaded.Add(pair.Key);
        }
    }

    // Builds the objects of loaded ZDOs in the active area from their prefabs.
    private void CreateObjects()
    {
        if (ZDOMan.instance == null) return;
        List<ZDO> loaded = ZDOMan.instance.Loaded;
        for (int i = loaded.Count - 1; i >= 0; i--)
        {
            ZDO zdo = loaded[i];
            if (!ZoneSystem.InActiveArea(zdo.Sector)) continue;
            loaded.RemoveAt(i);
            if (FindInstance(zdo)) continue;
            GameObject prefab = GetPrefab(zdo.GetPrefab());
            if (!prefab) continue;
            if (!zdo.HasOwner()) zdo.SetOwner(ZDOMan.GetSessionID());
            ZNetView.s_initZDO = zdo;
            try
            {
                Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
            }
            finally
            {
                ZNetView.s_initZDO = null;
            }
        }
    }
}

/// <summary>
/// This stub's peer has no members; the game's peer carries its connection and the identity of the
/// remote player.
/// </summary>
public class ZNetPeer
{
}

/// <summary>
/// This stub has no members; the game's ZRpc sends and receives calls over a connection.
/// </summary>
public class ZRpc
{
}

public partial class ZNet : MonoBehaviour
{
    private static ZNet s_instance;

    // Where SaveWorld writes the world; empty keeps it in memory only.
    public static string m_worldFile = "";

    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    /// <summary>
    /// IsServer returns this field, so this stub always answers true; in the game, only the
    /// instance that hosts the world is the server.
    /// </summary>
    private readonly bool m_isServer = true;
    /// <summary>
    /// IsDedicated always answers false here; in the game it is true when running as a dedicated
    /// server.
    /// </summary>
    private readonly bool m_isDedicated = false;
    private double m_netTime = 1800.0;
    private ZDOMan m_zdoMan;
    private ZRoutedRpc m_routedRpc;

    public static ZNet instance => s_instance;

    private void Awake()
    {
        s_instance = this;
        m_routedRpc = new ZRoutedRpc();
        m_zdoMan = new ZDOMan();
    }

    private void OnDestroy()
    {
        m_zdoMan?.Shutdown();
        m_routedRpc?.Shutdown();
        if (s_instance == this) s_instance = null;
    }

    private void Update()
    {
        m_netTime += Time.deltaTime;
    }

    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));

    public double GetTimeSeconds() => m_netTime;

    public bool IsServer() => m_isServer;

    public bool IsDedicated() => m_isDedicated;

    /// <summary>
    /// Nothing ever adds to this list, so callers always see no connected peers, unlike a hosting
    /// game, where each client appears here.
    /// </summary>
    public List<ZNetPeer> GetPeers() => m_peers;

    public void Save(bool sync)
    {
        SaveWorld(sync);
    }

    public void Shutdown()
    {
        SaveWorld(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SaveWorld(bool sync)
    {
        if (string.IsNullOrEmpty(m_worldFile) || m_zdoMan == null) return;
        ZPackage pkg = new ZPackage();
        pkg.Write(m_netTime);
        m_zdoMan.Save(pkg);
        pkg.Write((bool)Player.m_localPlayer);
        if (Player.m_localPlayer) Player.m_localPlayer.SaveData(pkg);
        File.WriteAllBytes(m_worldFile, pkg.GetArray());
    }

    // Reads a world that SaveWorld wrote; its objects are built by ZNetScene when their zone is active.
    public bool LoadWorld()
    {
        if (string.IsNullOrEmpty(m_worldFile) || !File.Exists(m_worldFile) || m_zdoMan == null) return false;
        ZPackage pkg = new ZPackage(File.ReadAllBytes(m_worldFile));
        m_netTime = pkg.ReadDouble();
        m_zdoMan.Load(pkg);
        if (pkg.GetPos() < pkg.Size() && pkg.ReadBool() && Player.m_localPlayer) Player.m_localPlayer.LoadData(pkg);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RPC_NetTime(ZRpc rpc, double time)
    {
        m_netTime = time;
    }
}

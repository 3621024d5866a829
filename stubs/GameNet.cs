// Stand-in for the game's networking types, written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID; public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
}

// Deterministic string hash (32-bit FNV-1a over the UTF-16 code units), the same in every process.
public static class StringExtensionMethods
{
    public static int GetStableHashCode(this string str)
    {
        unchecked { uint h = 2166136261; foreach (char c in str) { h ^= c; h *= 16777619; } return (int)h; }
    }
}

public class ZPackage
{
    MemoryStream m_stream = new MemoryStream(); BinaryWriter m_writer; BinaryReader m_reader;
    public ZPackage() { m_writer = new BinaryWriter(m_stream); m_reader = new BinaryReader(m_stream); }
    public ZPackage(byte[] data) : this() { m_writer.Write(data); m_stream.Position = 0; }
    public ZPackage(string base64) : this(Convert.FromBase64String(base64)) { }
    public void Write(int v) => m_writer.Write(v);
    public void Write(uint v) => m_writer.Write(v);
    public void Write(long v) => m_writer.Write(v);
    public void Write(float v) => m_writer.Write(v);
    public void Write(double v) => m_writer.Write(v);
    public void Write(bool v) => m_writer.Write(v);
    public void Write(byte v) => m_writer.Write(v);
    public void Write(string v) => m_writer.Write(v ?? "");
    // Length-prefixed; ReadByteArray() reads it back, ReadByteArray(count) reads raw bytes.
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(Vector2i v) { m_writer.Write(v.x); m_writer.Write(v.y); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }
    public void Write(ZPackage v) => Write(v.GetArray());
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => ReadByteArray(m_reader.ReadInt32());
    public byte[] ReadByteArray(int num)
    {
        if (num < 0 || num > Size() - GetPos()) throw new EndOfStreamException("Byte array runs past the package end.");
        return m_reader.ReadBytes(num);
    }
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public Vector2i ReadVector2i() => new Vector2i(ReadInt(), ReadInt());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;
    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }
}

// Hashes of the game's own ZDO keys.
public static class ZDOVars
{
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_creatorIndex = "creatorIndex".GetStableHashCode();
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
}

// A ZDO keeps one value table per type, keyed by the key's stable hash (string keys are hashed).
public class ZDO
{
    public ZDOID m_uid; public Vector3 m_position; public Quaternion m_rotation = Quaternion.identity; public int m_prefab; public bool m_persistent;
    readonly Dictionary<(ZDOExtraData.Type, int), object> m_values = new Dictionary<(ZDOExtraData.Type, int), object>();
    long m_owner; internal bool m_removed;
    T Get<T>(ZDOExtraData.Type t, int k, T d) => m_values.TryGetValue((t, k), out var v) ? (T)v : d;
    void Put(ZDOExtraData.Type t, int k, object v) => m_values[(t, k)] = v;
    internal bool Has(ZDOExtraData.Type t, int k) => m_values.ContainsKey((t, k));
    public void Set(string k, int v) => Put(ZDOExtraData.Type.Int, k.GetStableHashCode(), v);
    public void Set(string k, long v) => Put(ZDOExtraData.Type.Long, k.GetStableHashCode(), v);
    public void Set(string k, float v) => Put(ZDOExtraData.Type.Float, k.GetStableHashCode(), v);
    public void Set(string k, bool v) => Set(k, v ? 1 : 0);
    public void Set(string k, string v) => Put(ZDOExtraData.Type.String, k.GetStableHashCode(), v ?? "");
    public void Set(string k, Vector3 v) => Put(ZDOExtraData.Type.Vec3, k.GetStableHashCode(), v);
    public void Set(string k, Quaternion v) => Put(ZDOExtraData.Type.Quat, k.GetStableHashCode(), v);
    public void Set(string k, byte[] v) => Put(ZDOExtraData.Type.ByteArray, k.GetStableHashCode(), v);
    public void Set(string k, ZDOID v) { Set(k + "_u", v.UserID); Set(k + "_i", (long)v.ID); }
    public int GetInt(string k, int d = 0) => GetInt(k.GetStableHashCode(), d);
    public int GetInt(int k, int d = 0) => Get(ZDOExtraData.Type.Int, k, d);
    public long GetLong(string k, long d = 0) => GetLong(k.GetStableHashCode(), d);
    public long GetLong(int k, long d = 0) => Get(ZDOExtraData.Type.Long, k, d);
    public float GetFloat(string k, float d = 0) => GetFloat(k.GetStableHashCode(), d);
    public float GetFloat(int k, float d = 0) => Get(ZDOExtraData.Type.Float, k, d);
    public bool GetBool(string k, bool d = false) => GetInt(k, d ? 1 : 0) != 0;
    public string GetString(string k, string d = "") => Get(ZDOExtraData.Type.String, k.GetStableHashCode(), d);
    public Vector3 GetVec3(string k, Vector3 d) => Get(ZDOExtraData.Type.Vec3, k.GetStableHashCode(), d);
    public Quaternion GetQuaternion(string k, Quaternion d) => Get(ZDOExtraData.Type.Quat, k.GetStableHashCode(), d);
    public byte[] GetByteArray(string k, byte[] d = null) => GetByteArray(k.GetStableHashCode(), d);
    public byte[] GetByteArray(int k, byte[] d = null) => Get(ZDOExtraData.Type.ByteArray, k, d);
    public ZDOID GetZDOID(string k) => new ZDOID(GetLong(k + "_u"), (uint)GetLong(k + "_i"));
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 p) => m_position = p;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion r) => m_rotation = r;
    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool HasOwner() => m_owner != 0;
    public bool IsValid() => !m_uid.IsNone() && !m_removed;
}

// Index over the ZDOs' typed values: which ZDOs hold a value of a type under a key hash.
public static class ZDOExtraData
{
    public enum Type { Float, Vec3, Quat, Int, Long, String, ByteArray }
    public static List<ZDOID> GetAllZDOIDsWithHash(Type type, int hash)
    {
        var ids = new List<ZDOID>();
        if (ZDOMan.instance != null) foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values) if (zdo.Has(type, hash)) ids.Add(zdo.m_uid);
        return ids;
    }
}

// Holds every ZDO of the world, shared by host and client in one process.
public class ZDOMan
{
    public static ZDOMan instance;
    readonly long m_sessionID; uint m_nextUid;
    internal readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public ZDOMan(long sessionID) { m_sessionID = sessionID; instance = this; }
    // The local peer: the current ZNet's uid, else the session this manager was made for.
    public static long GetSessionID() => ZNet.instance ? ZNet.instance.GetUID() : instance?.m_sessionID ?? 0;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        long session = GetSessionID();
        var zdo = new ZDO { m_uid = new ZDOID(session, ++m_nextUid), m_position = position, m_prefab = prefabHash };
        zdo.SetOwner(session);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }
    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out var zdo) ? zdo : null;
    // Only the owner destroys a ZDO; its live instance, if any, goes with it.
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner() || !m_objectsByID.Remove(zdo.m_uid)) return;
        zdo.m_removed = true;
        if (ZNetScene.instance) ZNetScene.instance.OnZDODestroyed(zdo);
    }
    // Appends the ZDOs of the zones within the area (plus the distant ring when included) around the sector.
    public void FindSectorObjects(Vector2s sector, SimulationDistance distance, List<ZDO> sectorObjects)
    {
        int area = distance.m_area + (distance.m_includeDistant ? distance.m_distantArea : 0);
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            Vector2s zone = ZoneSystem.GetZone(zdo.m_position);
            if (Math.Abs(zone.x - sector.x) <= area && Math.Abs(zone.y - sector.y) <= area) sectorObjects.Add(zdo);
        }
    }
}

// One end of a connection; Invoke runs the handler registered on the other end.
public class ZRpc
{
    readonly Dictionary<string, Action<object[]>> m_functions = new Dictionary<string, Action<object[]>>();
    internal ZRpc m_remote; internal ZNet m_net;
    public void Register<T>(string name, Action<ZRpc, T> f) => m_functions[name] = a => f(this, (T)a[0]);
    // The handler runs on the receiving side, so that side's ZNet is the current one while it runs.
    public void Invoke(string method, params object[] parameters)
    {
        if (m_remote == null || !m_remote.m_functions.TryGetValue(method, out var h)) return;
        ZNet caller = ZNet.instance;
        if (m_remote.m_net) ZNet.instance = m_remote.m_net;
        try { h(ZRoutedRpc.Copy(parameters)); } finally { ZNet.instance = caller; }
    }
}

public class ZNetPeer
{
    public long m_uid; public string m_playerName = ""; public Vector3 m_refPos; public ZDOID m_characterID;
    public bool m_server; public ZRpc m_rpc = new ZRpc();
    public ZNetPeer(long uid, string name = "") { m_uid = uid; m_playerName = name; }
    public bool IsReady() => true;
    public Vector3 GetRefPos() => m_refPos;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer, m_isDedicated, m_openServer;
    public long m_uid = 1;
    public double m_netTime;
    public World m_world;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public static bool IsOpenServer() => instance != null && instance.m_openServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.Find(p => p.m_server);
    public long GetUID() => m_uid;
    // Network time: the world's saved seconds plus the running clock.
    public DateTime GetTime() => new DateTime((long)((m_netTime + Time.time) * TimeSpan.TicksPerSecond));
    public World GetWorld() => m_world;
    public string GetWorldName() => m_world?.m_name;
    public long GetWorldUID() => m_world?.m_uid ?? 0;
    public long GetServerUID() => m_isServer ? m_uid : ZRoutedRpc.HostUid;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SaveWorld(bool sync) { }
    [MethodImpl(MethodImplOptions.NoInlining)] void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);
    // In-process stand-in for a socket: links a peer on each side and raises OnNewConnection on both.
    public static (ZNetPeer atServer, ZNetPeer atClient) Connect(ZNet server, ZNet client)
    {
        var atServer = new ZNetPeer(client.GetUID()); var atClient = new ZNetPeer(server.GetUID()) { m_server = true };
        atServer.m_rpc.m_remote = atClient.m_rpc; atClient.m_rpc.m_remote = atServer.m_rpc;
        atServer.m_rpc.m_net = server; atClient.m_rpc.m_net = client;
        server.OnNewConnection(atServer); client.OnNewConnection(atClient);
        return (atServer, atClient);
    }
}

// In-process routing: every instance registers under its peer uid so a host and a client can live in one process.
public class ZRoutedRpc
{
    public const long Everybody = 0;
    public static ZRoutedRpc instance;
    public static long HostUid;
    static readonly Dictionary<long, ZRoutedRpc> s_byUid = new Dictionary<long, ZRoutedRpc>();
    readonly Dictionary<string, Action<long, object[]>> m_handlers = new Dictionary<string, Action<long, object[]>>();
    public readonly long m_id; readonly bool m_server;
    // The side this instance belongs to: the game makes it in that side's ZNet.Awake.
    readonly ZNet m_net = ZNet.instance;
    public ZRoutedRpc(long uid, bool server) { m_id = uid; m_server = server; s_byUid[uid] = this; if (server) HostUid = uid; instance = instance ?? this; }
    public static ZRoutedRpc For(long uid) => s_byUid.TryGetValue(uid, out var r) ? r : null;
    public long GetServerPeerID() => HostUid;
    public void Register(string name, Action<long> f) => m_handlers[name] = (s, a) => f(s);
    public void Register<T>(string name, Action<long, T> f) => m_handlers[name] = (s, a) => f(s, (T)a[0]);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_handlers[name] = (s, a) => f(s, (T)a[0], (U)a[1]);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => m_handlers[name] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2]);
    public void Register<T, U, V, W>(string name, Action<long, T, U, V, W> f) => m_handlers[name] = (s, a) => f(s, (T)a[0], (U)a[1], (V)a[2], (W)a[3]);
    public void InvokeRoutedRPC(string name, params object[] args) => InvokeRoutedRPC(HostUid, name, args);
    public void InvokeRoutedRPC(long target, string name, params object[] args)
    {
        foreach (var kv in new List<KeyValuePair<long, ZRoutedRpc>>(s_byUid))
            if ((target == Everybody || kv.Key == target) && kv.Value.m_handlers.TryGetValue(name, out var h))
                kv.Value.Receive(() => h(m_id, Copy(args)));
    }
    // The handler runs on the receiving side, so that side's ZNet and routed RPC are the current ones while it runs.
    void Receive(Action handle)
    {
        ZNet net = ZNet.instance; ZRoutedRpc rpc = instance;
        if (m_net) ZNet.instance = m_net;
        instance = this;
        try { handle(); } finally { ZNet.instance = net; instance = rpc; }
    }
    // Packages are copied so sender and receiver never share a read position.
    internal static object[] Copy(object[] a) { var c = (object[])a.Clone(); for (int i = 0; i < c.Length; i++) if (c[i] is ZPackage p) c[i] = new ZPackage(p.GetArray()); return c; }
}

// The one live copy of a networked object: Awake gives it a new ZDO, RPCs run its registered handlers.
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0;
    public ZDO m_zdo; public bool m_persistent;
    // Set by ZNetScene.CreateObject: the next view to wake takes this existing ZDO instead of a new one.
    internal static ZDO m_initZDO;
    Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();
    [MethodImpl(MethodImplOptions.NoInlining)] void Awake()
    {
        m_functions = new Dictionary<string, Action<long, object[]>>(); m_zdo = null;
        // Inactive templates get no ZDO, nor does anything made before the world's ZDOMan exists.
        if (!gameObject.activeInHierarchy || ZDOMan.instance == null) return;
        if (m_initZDO != null) { m_zdo = m_initZDO; m_initZDO = null; if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this); return; }
        string prefab = gameObject.name; int cut = prefab.IndexOf('(');
        if (cut >= 0) prefab = prefab.Substring(0, cut).TrimEnd();
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, prefab.GetStableHashCode());
        m_zdo.SetRotation(transform.rotation); m_zdo.m_persistent = m_persistent;
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }
    void OnDestroy() { if (ZNetScene.instance) ZNetScene.instance.RemoveInstance(this); }
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void Register<T>(string name, Action<long, T> f) => m_functions[name] = (s, a) => f(s, (T)a[0]);
    // Sent to the owner.
    public void InvokeRPC(string method, params object[] parameters) { if (IsValid()) InvokeRPC(m_zdo.GetOwner(), method, parameters); }
    // The single in-process copy stands for every peer's, so the handler runs once, sent from the local session.
    public void InvokeRPC(long target, string method, params object[] parameters)
    {
        if (IsValid() && m_functions.TryGetValue(method, out var h)) h(ZDOMan.GetSessionID(), ZRoutedRpc.Copy(parameters));
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { instance = this; foreach (var p in m_prefabs) m_namedPrefabs[p.name.GetStableHashCode()] = p; }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && m_instances.TryGetValue(zdo, out var view) && view ? view.gameObject : null;
    }
    // Makes the live instance of a ZDO that has none, as when its zone loads or a peer first sees it.
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (!prefab) return null;
        ZNetView.m_initZDO = zdo;
        try { return UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); } finally { ZNetView.m_initZDO = null; }
    }
    // Removes a networked object: the owner also destroys its ZDO.
    public void Destroy(GameObject go)
    {
        ZNetView view = go ? go.GetComponent<ZNetView>() : null;
        if (view && view.m_zdo != null)
        {
            ZDO zdo = view.m_zdo;
            m_instances.Remove(zdo); view.m_zdo = null;
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZNetView view) { if (view.m_zdo != null && m_instances.TryGetValue(view.m_zdo, out var v) && ReferenceEquals(v, view)) m_instances.Remove(view.m_zdo); }
    internal void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out var view)) return;
        m_instances.Remove(zdo); view.m_zdo = null;
        if (view) UnityEngine.Object.Destroy(view.gameObject);
    }
}

// Network transform sync: a plain marker here, nothing is synced.
public class ZSyncTransform : MonoBehaviour { }

// Input bindings holder: action name to the bound key's display string.
public class ZInput
{
    public static ZInput instance;
    public bool m_gamepadActive, m_nonClassicFunctionality;
    public readonly Dictionary<string, string> m_buttons = new Dictionary<string, string>();
    public static bool IsGamepadActive() => instance != null && instance.m_gamepadActive;
    public static bool IsNonClassicFunctionality() => instance != null && instance.m_nonClassicFunctionality;
    public string GetBoundKeyString(string name, bool emptyStringOnMissing) =>
        m_buttons.TryGetValue(name, out var key) ? key : emptyStringOnMissing ? "" : name;
}

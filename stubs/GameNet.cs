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
    public void Write(byte[] v) { m_writer.Write(v.Length); m_writer.Write(v); }
    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(Quaternion v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); m_writer.Write(v.w); }
    public void Write(ZDOID v) { m_writer.Write(v.UserID); m_writer.Write(v.ID); }
    public void Write(ZPackage v) => Write(v.GetArray());
    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public double ReadDouble() => m_reader.ReadDouble();
    public bool ReadBool() => m_reader.ReadBoolean();
    public byte ReadByte() => m_reader.ReadByte();
    public string ReadString() => m_reader.ReadString();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public Vector3 ReadVector3() => new Vector3(ReadSingle(), ReadSingle(), ReadSingle());
    public Quaternion ReadQuaternion() => new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(ReadLong(), ReadUInt());
    public ZPackage ReadPackage() => new ZPackage(ReadByteArray());
    public byte[] GetArray() => m_stream.ToArray();
    public string GetBase64() => Convert.ToBase64String(GetArray());
    public void SetPos(int pos) => m_stream.Position = pos;
    public int GetPos() => (int)m_stream.Position;
    public int Size() => (int)m_stream.Length;
    public void Clear() { m_stream.SetLength(0); m_stream.Position = 0; }
}

public class ZDO
{
    public ZDOID m_uid; public Vector3 m_position; public Quaternion m_rotation = Quaternion.identity; public int m_prefab;
    readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    long m_owner;
    T Get<T>(string k, T d) => m_values.TryGetValue(k, out var v) && v is T t ? t : d;
    public void Set(string k, int v) => m_values[k] = v;
    public void Set(string k, long v) => m_values[k] = v;
    public void Set(string k, float v) => m_values[k] = v;
    public void Set(string k, bool v) => m_values[k] = v;
    public void Set(string k, string v) => m_values[k] = v;
    public void Set(string k, Vector3 v) => m_values[k] = v;
    public void Set(string k, Quaternion v) => m_values[k] = v;
    public void Set(string k, byte[] v) => m_values[k] = v;
    public void Set(string k, ZDOID v) => m_values[k] = v;
    public int GetInt(string k, int d = 0) => Get(k, d);
    public long GetLong(string k, long d = 0) => Get(k, d);
    public float GetFloat(string k, float d = 0) => Get(k, d);
    public bool GetBool(string k, bool d = false) => Get(k, d);
    public string GetString(string k, string d = "") => Get(k, d);
    public Vector3 GetVec3(string k, Vector3 d) => Get(k, d);
    public Quaternion GetQuaternion(string k, Quaternion d) => Get(k, d);
    public byte[] GetByteArray(string k, byte[] d = null) => Get(k, d);
    public ZDOID GetZDOID(string k) => Get(k, ZDOID.None);
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 p) => m_position = p;
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion r) => m_rotation = r;
    public int GetPrefab() => m_prefab;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public bool IsOwner() => ZNet.instance == null || m_owner == ZNet.instance.GetUID();
    public bool HasOwner() => m_owner != 0;
    public bool IsValid() => !m_uid.IsNone();
}

public class ZNetPeer
{
    public long m_uid; public string m_playerName = ""; public Vector3 m_refPos; public ZDOID m_characterID;
    public ZNetPeer(long uid, string name = "") { m_uid = uid; m_playerName = name; }
    public bool IsReady() => true;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer, m_isDedicated, m_openServer;
    public long m_uid = 1;
    public World m_world;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public static bool IsOpenServer() => instance != null && instance.m_openServer;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.Find(p => p.m_uid == uid);
    public long GetUID() => m_uid;
    public World GetWorld() => m_world;
    public string GetWorldName() => m_world?.m_name;
    public long GetWorldUID() => m_world?.m_uid ?? 0;
    public long GetServerUID() => m_isServer ? m_uid : ZRoutedRpc.HostUid;
    [MethodImpl(MethodImplOptions.NoInlining)] public void SaveWorld(bool sync) { }
    [MethodImpl(MethodImplOptions.NoInlining)] void OnNewConnection(ZNetPeer peer) => m_peers.Add(peer);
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
                h(m_id, Copy(args));
    }
    // Packages are copied so sender and receiver never share a read position.
    static object[] Copy(object[] a) { var c = (object[])a.Clone(); for (int i = 0; i < c.Length; i++) if (c[i] is ZPackage p) c[i] = new ZPackage(p.GetArray()); return c; }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
    public void ClaimOwnership() { if (m_zdo != null && ZNet.instance) m_zdo.SetOwner(ZNet.instance.GetUID()); }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    [MethodImpl(MethodImplOptions.NoInlining)] public void Awake() { instance = this; foreach (var p in m_prefabs) m_namedPrefabs[p.name.GetHashCode()] = p; }
    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetHashCode(), out var p) ? p : null;
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var p) ? p : null;
}

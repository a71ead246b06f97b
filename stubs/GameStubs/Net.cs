// Stand-in for the game's world and network objects (ZNetScene, ZNetView, ZDO, ZDOMan, ZNet, ZNetPeer,
// ZRoutedRpc, ZPackage). The game's server is not rebuilt: two start programs on this machine link over
// a loopback TCP connection that carries routed calls and each side's local player.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using UnityEngine;
using Object = UnityEngine.Object;

/// <summary>
/// Keeps the game's world objects in memory. ZNet draws a random session id in Awake, and ZDOMan
/// numbers every ZDO from that id. A ZNetView creates its ZDO in Awake whenever a ZDOMan exists.
/// ZRoutedRpc runs a call on this side or hands it to ZNet. ZNet frames each message with its
/// length and sender, queues what its reader thread receives, and handles that queue on the main
/// thread in Update. Each frame it also sends the local player, and it builds a Player object for
/// the other side.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public void Write(string value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);

    public void Write(byte[] value)
    {
        m_writer.Write(value.Length);
        m_writer.Write(value);
    }

    public string ReadString() => m_reader.ReadString();
    public bool ReadBool() => m_reader.ReadBoolean();
    public int ReadInt() => m_reader.ReadInt32();
    public byte[] ReadByteArray() => m_reader.ReadBytes(m_reader.ReadInt32());
    public byte[] GetArray() => m_stream.ToArray();
}

public struct ZDOID : IEquatable<ZDOID>
{
    public long UserID;
    public uint ID;
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID o && Equals(o);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_cheated = ZNetScene.StableHash("cheated");
}

public class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    internal readonly Dictionary<string, object> m_values = new Dictionary<string, object>();
    internal readonly Dictionary<int, object> m_hashValues = new Dictionary<int, object>();
    internal bool m_destroyed;

    public ZDO(ZDOID uid, long owner, int prefab, Vector3 position) { m_uid = uid; m_owner = owner; m_prefab = prefab; m_position = position; }

    /// <summary>
    /// String keys and int hashes sit in separate dictionaries, so a value set under "x" is not
    /// found by the hash of "x". The game's ZDO hashes string keys with GetStableHashCode into a
    /// single store, so both forms reach the same value there.
    /// </summary>
    public void Set(string key, bool value) => m_values[key] = value;
    public void Set(string key, long value) => m_values[key] = value;
    public void Set(string key, float value) => m_values[key] = value;
    public void Set(string key, string value) => m_values[key] = value;
    public void Set(int hash, bool value) => m_hashValues[hash] = value;
    public bool GetBool(string key, bool defaultValue) => m_values.TryGetValue(key, out object v) && v is bool b ? b : defaultValue;
    public bool GetBool(int hash, bool defaultValue) => m_hashValues.TryGetValue(hash, out object v) && v is bool b ? b : defaultValue;
    public long GetLong(string key, long defaultValue) => m_values.TryGetValue(key, out object v) && v is long l ? l : defaultValue;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 position) => m_position = position;
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly long m_sessionID;
    private uint m_nextId;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        m_sessionID = sessionID;
        instance = this;
    }

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(m_sessionID, ++m_nextId), m_sessionID, prefabHash, position);
        m_objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public void DestroyZDO(ZDO zdo)
    {
        m_objects.Remove(zdo.m_uid);
        zdo.m_destroyed = true;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    private void Awake() => instance = this;
    private void OnDestroy() => instance = instance == this ? null : instance;

    /// <summary>A name hash that is the same in every run.</summary>
    public static int StableHash(string text)
    {
        unchecked
        {
            int hash = (int)2166136261;
            foreach (char c in text) hash = (hash ^ c) * 16777619;
            return hash;
        }
    }

    public GameObject GetPrefab(string name) => m_prefabs.FirstOrDefault(p => p != null && p.name == name);
    public GameObject GetPrefab(int hash) => m_prefabs.FirstOrDefault(p => p != null && StableHash(p.name) == hash);

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid() && ZDOMan.instance != null) ZDOMan.instance.DestroyZDO(view.GetZDO());
        Object.Destroy(go);
    }
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake()
    {
        if (ZDOMan.instance != null) m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, ZNetScene.StableHash(gameObject.name.Replace("(Clone)", "").Trim()));
    }

    public bool IsValid() => m_zdo != null && !m_zdo.m_destroyed;
    public ZDO GetZDO() => m_zdo;
    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.instance.m_sessionID);
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID;
    internal Player m_player;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();

    public ZRoutedRpc() => instance = this;

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage => m_functions[name] = (sender, pkg) => f(sender, (T)pkg);

    /// <summary>Calls the method on the target peer: here when the target is this side, else over the link.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // Only a ZPackage passed as the first argument is carried, and later arguments are
        // dropped; the game serialises any argument list. A target of 0, which the game uses as
        // ZRoutedRpc.Everybody, is sent over the link, and the other side drops it because it
        // matches neither uid. The game instead delivers it to every peer and to this side.
        ZPackage pkg = parameters.Length > 0 ? (ZPackage)parameters[0] : new ZPackage();
        if (ZNet.instance != null && targetPeerID != ZNet.instance.GetUID()) ZNet.instance.Send(targetPeerID, methodName, pkg.GetArray());
        else HandleRoutedRPC(ZNet.instance != null ? ZNet.instance.GetUID() : 0L, methodName, pkg.GetArray());
    }

    internal void HandleRoutedRPC(long sender, string methodName, byte[] data)
    {
        if (m_functions.TryGetValue(methodName, out Action<long, ZPackage> f)) f(sender, new ZPackage(data));
        else Debug.LogWarning("Routed call " + methodName + " has no handler");
    }
}

/// <summary>The network: this side's peer id, and a loopback TCP link to one other start program.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private long m_uid;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private readonly ConcurrentQueue<byte[]> m_incoming = new ConcurrentQueue<byte[]>();
    private readonly object m_sendLock = new object();
    private BinaryWriter m_out;
    private TcpListener m_listener;
    private TcpClient m_client;

    private void Awake()
    {
        instance = this;
        m_uid = new System.Random().NextInt64(1L, long.MaxValue);
        new ZDOMan(m_uid);
        new ZRoutedRpc();
    }

    private void OnDestroy()
    {
        instance = instance == this ? null : instance;
        m_listener?.Stop();
        m_client?.Close();
    }

    public long GetUID() => m_uid;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetPeerByPlayerName(string name) => m_peers.FirstOrDefault(p => p.m_playerName == name);

    public void Listen(int port)
    {
        m_listener = new TcpListener(IPAddress.Loopback, port);
        m_listener.Start();
        new Thread(() => Run(m_listener.AcceptTcpClient())) { IsBackground = true }.Start();
    }

    public void Connect(int port)
    {
        new Thread(() =>
        {
            while (true)
            {
                try
                {
                    Run(new TcpClient("127.0.0.1", port));
                    return;
                }
                catch (SocketException)
                {
                    Thread.Sleep(200);
                }
            }
        }) { IsBackground = true }.Start();
    }

    private void Run(TcpClient client)
    {
        m_client = client;
        NetworkStream stream = client.GetStream();
        lock (m_sendLock) m_out = new BinaryWriter(stream);
        var reader = new BinaryReader(stream);
        try
        {
            while (true) m_incoming.Enqueue(reader.ReadBytes(reader.ReadInt32()));
        }
        catch (IOException)
        {
            m_incoming.Enqueue(new byte[0]);
        }
    }

    private void Write(Action<BinaryWriter> body)
    {
        lock (m_sendLock)
        {
            if (m_out == null) return;
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write(m_uid);
            body(w);
            byte[] data = ms.ToArray();
            try
            {
                m_out.Write(data.Length);
                m_out.Write(data);
                m_out.Flush();
            }
            catch (IOException)
            {
                m_out = null;
            }
        }
    }

    internal void Send(long target, string method, byte[] data) => Write(w =>
    {
        w.Write((byte)1);
        w.Write(target);
        w.Write(method);
        w.Write(data.Length);
        w.Write(data);
    });

    /// <summary>Sends the local player's name, position and ZDO values, then handles what arrived.</summary>
    private void Update()
    {
        Player local = Player.m_localPlayer;
        ZNetView view = local != null ? local.GetComponent<ZNetView>() : null;
        if (view != null && view.IsValid())
        {
            Write(w =>
            {
                w.Write((byte)2);
                w.Write(local.GetPlayerName());
                Vector3 p = local.transform.position;
                w.Write(p.x);
                w.Write(p.y);
                w.Write(p.z);
                var bools = view.GetZDO().m_values.Where(kv => kv.Value is bool).ToList();
                w.Write(bools.Count);
                foreach (var kv in bools)
                {
                    w.Write(kv.Key);
                    w.Write((bool)kv.Value);
                }
            });
        }
        while (m_incoming.TryDequeue(out byte[] data)) Receive(data);
    }

    private void Receive(byte[] data)
    {
        if (data.Length == 0)
        {
            foreach (ZNetPeer gone in m_peers) Object.Destroy(gone.m_player.gameObject);
            m_peers.Clear();
            Debug.Log("Link to the other player closed");
            return;
        }
        var r = new BinaryReader(new MemoryStream(data));
        long sender = r.ReadInt64();
        if (r.ReadByte() == 1)
        {
            long target = r.ReadInt64();
            string method = r.ReadString();
            byte[] payload = r.ReadBytes(r.ReadInt32());
            if (target == m_uid) ZRoutedRpc.instance.HandleRoutedRPC(sender, method, payload);
            return;
        }
        ZNetPeer peer = GetPeer(sender);
        if (peer == null)
        {
            var go = new GameObject("Player", typeof(ZNetView), typeof(Player));
            peer = new ZNetPeer { m_uid = sender, m_player = go.GetComponent<Player>() };
            ZDO zdo = go.GetComponent<ZNetView>().GetZDO();
            zdo.SetOwner(sender);
            peer.m_characterID = zdo.m_uid;
            m_peers.Add(peer);
        }
        peer.m_playerName = peer.m_player.m_playerName = r.ReadString();
        peer.m_player.transform.position = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        ZDO values = peer.m_player.GetComponent<ZNetView>().GetZDO();
        for (int n = r.ReadInt32(); n > 0; n--) values.Set(r.ReadString(), r.ReadBoolean());
    }
}

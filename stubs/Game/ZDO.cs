// Stand-in of the game's world objects (ZDO) and their manager: ids, owners, data with a revision,
// and the per-peer sending of changed objects over the peer's socket.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ZDO
{
    public ZDOID m_uid;
    long m_owner;
    public Vector3 m_position;
    public uint DataRevision;
    readonly Dictionary<int, object> m_data = new Dictionary<int, object>();
    // Tipos de dato que un ZDO guarda; en el envío cada valor va con su índice aquí.
    internal static readonly Type[] s_dataTypes = { typeof(int), typeof(long), typeof(float), typeof(bool), typeof(string), typeof(Vector3), typeof(byte[]) };

    public long GetOwner() => m_owner;
    /// <summary>
    /// Changing the owner bumps DataRevision in this stub, so an owner change alone makes SendZDOs
    /// resend the object; the game keeps a separate owner revision for this.
    /// </summary>
    public void SetOwner(long uid)
    {
        m_owner = uid;
        DataRevision++;
    }
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public Quaternion m_rotation = Quaternion.identity;
    readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> m_connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();
    public Quaternion GetRotation() => m_rotation;
    public void SetRotation(Quaternion rot)
    {
        m_rotation = rot;
        DataRevision++;
    }
    public int GetPrefab() => GetInt("prefab");
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => m_connections.TryGetValue(type, out ZDOID id) ? id : ZDOID.None;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target)
    {
        m_connections[type] = target;
        DataRevision++;
    }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
        DataRevision++;
    }

    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value) => Put(hash, value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, bool value) => Put(hash, value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Put(hash, value);
    public void Set(string name, Vector3 value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Put(hash, value);
    public void Set(string name, byte[] value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, byte[] value) => Put(hash, value);

    internal void Put(int hash, object value)
    {
        m_data[hash] = value;
        DataRevision++;
    }

    T Get<T>(int hash, T fallback) => m_data.TryGetValue(hash, out object v) && v is T t ? t : fallback;
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => Get(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => Get(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => Get(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue);
    public string GetString(string name, string defaultValue = "") => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => Get(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);

    // Lo que se envía de un ZDO: id, dueño, posición y datos (tipo + valor).
    public void Serialize(ZPackage pkg)
    {
        pkg.Write(m_uid.UserID);
        pkg.Write(m_uid.ID);
        pkg.Write(m_owner);
        pkg.Write(DataRevision);
        pkg.Write(m_position);
        pkg.Write(m_rotation.eulerAngles);
        pkg.Write(m_connections.Count);
        foreach (KeyValuePair<ZDOExtraData.ConnectionType, ZDOID> c in m_connections)
        {
            pkg.Write((int)c.Key);
            pkg.Write(c.Value.UserID);
            pkg.Write(c.Value.ID);
        }
        pkg.Write(m_data.Count);
        foreach (KeyValuePair<int, object> kv in m_data)
        {
            pkg.Write(kv.Key);
            pkg.Write(Array.IndexOf(s_dataTypes, kv.Value.GetType()));
            ZRpcArgs.Write(pkg, kv.Value);
        }
    }
}

public class ZDOMan
{
    public class ZDOPeer
    {
        public ZNetPeer m_peer;
        public readonly Dictionary<ZDOID, uint> m_zdos = new Dictionary<ZDOID, uint>();
    }

    public static ZDOMan instance;
    static long s_sessionID;
    public readonly long m_sessionID;
    uint m_nextUid = 1;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public List<ZDOPeer> m_peers = new List<ZDOPeer>();
    public int m_maxZdosPerSend = 50;
    int m_zdosSent, m_zdosRecv, m_zdosSentLastSec, m_zdosRecvLastSec;
    float m_statTimer;

    public ZDOMan(ZNet net)
    {
        m_sessionID = Math.Abs(BitConverter.ToInt64(Guid.NewGuid().ToByteArray(), 0)) | 1L;
        MakeCurrent();
    }

    public static long GetSessionID() => s_sessionID;

    internal void MakeCurrent()
    {
        instance = this;
        s_sessionID = m_sessionID;
    }
    public int NrOfObjects() => m_objectsByID.Count;
    public int GetSentZDOs() => m_zdosSentLastSec;
    public int GetRecvZDOs() => m_zdosRecvLastSec;
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(m_sessionID, m_nextUid++), m_position = position };
        zdo.SetOwner(m_sessionID);
        zdo.Set("prefab", prefabHash);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    /// <summary>
    /// This stub only drops the object from this manager's table, and no peer is told; the game
    /// also sends the destroyed ids to its peers.
    /// </summary>
    public void DestroyZDO(ZDO zdo) => m_objectsByID.Remove(zdo.m_uid);

    public List<ZDO> GetPortalList()
    {
        var list = new List<ZDO>();
        foreach (ZDO zdo in m_objectsByID.Values)
            if (Game.instance != null && Game.instance.PortalPrefabHash.Contains(zdo.GetPrefab()))
                list.Add(zdo);
        return list;
    }

    public void AddPeer(ZNetPeer netPeer)
    {
        var peer = new ZDOPeer { m_peer = netPeer };
        m_peers.Add(peer);
        netPeer.m_rpc.Register<ZPackage>("ZDOData", (rpc, pkg) => RPC_ZDOData(peer, pkg));
    }

    public void RemovePeer(ZNetPeer netPeer) => m_peers.RemoveAll(p => p.m_peer == netPeer);

    public void Update(float dt)
    {
        foreach (ZDOPeer peer in m_peers.ToArray())
            SendZDOs(peer, false);
        m_statTimer += dt;
        if (m_statTimer >= 1f)
        {
            m_statTimer = 0f;
            m_zdosSentLastSec = m_zdosSent;
            m_zdosRecvLastSec = m_zdosRecv;
            m_zdosSent = m_zdosRecv = 0;
        }
    }

    // Envía al peer los ZDO cuya revisión no tiene aún; devuelve si envió algo.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SendZDOs(ZDOPeer peer, bool flush)
    {
        var pkg = new ZPackage();
        int count = 0;
        // Objects are taken in dictionary order until m_maxZdosPerSend is reached, with no ranking
        // by distance to the peer as in the game. With more changed objects than the cap, the rest
        // wait for a later Update.
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (count >= m_maxZdosPerSend)
                break;
            if (peer.m_zdos.TryGetValue(zdo.m_uid, out uint rev) && rev == zdo.DataRevision)
                continue;
            zdo.Serialize(pkg);
            peer.m_zdos[zdo.m_uid] = zdo.DataRevision;
            count++;
        }
        if (count == 0)
            return false;
        var data = new ZPackage();
        data.Write(count);
        data.Write(pkg);
        peer.m_peer.m_rpc.Invoke("ZDOData", data);
        m_zdosSent += count;
        return true;
    }

    // Guarda lo recibido solo si es más nuevo que lo propio; el peer queda marcado con la revisión que tiene.
    void RPC_ZDOData(ZDOPeer peer, ZPackage pkg)
    {
        int count = pkg.ReadInt();
        ZPackage body = pkg.ReadPackage();
        for (int i = 0; i < count; i++)
        {
            var id = new ZDOID(body.ReadLong(), body.ReadUInt());
            long owner = body.ReadLong();
            uint rev = body.ReadUInt();
            peer.m_zdos[id] = rev;
            bool known = m_objectsByID.TryGetValue(id, out ZDO zdo);
            if (known && rev <= zdo.DataRevision)
                zdo = new ZDO { m_uid = id }; // una copia que no es más nueva se lee y se descarta
            else if (!known)
                m_objectsByID[id] = zdo = new ZDO { m_uid = id };
            zdo.SetOwner(owner);
            zdo.m_position = body.ReadVector3();
            zdo.m_rotation = Quaternion.Euler(body.ReadVector3());
            for (int c = body.ReadInt(); c > 0; c--)
                zdo.SetConnection((ZDOExtraData.ConnectionType)body.ReadInt(), new ZDOID(body.ReadLong(), body.ReadUInt()));
            int n = body.ReadInt();
            for (int j = 0; j < n; j++)
            {
                int key = body.ReadInt();
                zdo.Put(key, ZRpcArgs.Read(body, ZDO.s_dataTypes[body.ReadInt()]));
            }
            zdo.DataRevision = rev;
            m_zdosRecv++;
        }
    }
}

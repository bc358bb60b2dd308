// Stand-in of the game's network: sockets joined in this process, RPC over them, peers and the
// handshake of ZNet (server and client of one connection may both live in the process).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface ISocket
{
    bool IsConnected();
    void Send(ZPackage pkg);
    ZPackage Recv();
    int GetSendQueueSize();
    void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec);
    string GetHostName();
    void Close();
}

// Par de sockets en el mismo proceso: lo enviado queda en la cola de salida y llega al otro extremo
// a razón de m_bandwidth bytes por segundo (Deliver, una vez por frame).
public sealed class LoopbackSocket : ISocket
{
    readonly Queue<byte[]> m_sendQueue = new Queue<byte[]>();
    readonly Queue<ZPackage> m_received = new Queue<ZPackage>();
    LoopbackSocket m_other;
    bool m_connected = true;
    float m_allowance;
    public string m_hostName;
    public float m_bandwidth = 256 * 1024;
    public int m_ping = 20;

    public static (LoopbackSocket server, LoopbackSocket client) Pair(string clientHost, string serverHost = "127.0.0.1:2456")
    {
        var s = new LoopbackSocket { m_hostName = clientHost };
        var c = new LoopbackSocket { m_hostName = serverHost };
        s.m_other = c;
        c.m_other = s;
        return (s, c);
    }

    public bool IsConnected() => m_connected && m_other.m_connected;
    public void Send(ZPackage pkg)
    {
        if (IsConnected())
            m_sendQueue.Enqueue(pkg.GetArray());
    }
    public ZPackage Recv() => m_received.Count > 0 ? m_received.Dequeue() : null;
    public int GetSendQueueSize() => m_sendQueue.Sum(p => p.Length);
    public void GetConnectionQuality(out float localQuality, out float remoteQuality, out int ping, out float outByteSec, out float inByteSec)
    {
        localQuality = remoteQuality = 1f;
        ping = m_ping;
        outByteSec = inByteSec = m_bandwidth;
    }
    public string GetHostName() => m_hostName;
    public void Close() => m_connected = false;

    // Entrega lo que cabe en el ancho de banda de este frame.
    public void Deliver()
    {
        m_allowance += m_bandwidth * Time.deltaTime;
        while (m_sendQueue.Count > 0 && IsConnected() && m_allowance > 0f)
        {
            byte[] data = m_sendQueue.Dequeue();
            m_allowance -= data.Length;
            m_other.m_received.Enqueue(new ZPackage(data));
        }
        if (m_sendQueue.Count == 0 && m_allowance > 0f)
            m_allowance = 0f;
    }
}

public struct ZDOID : IEquatable<ZDOID>
{
    public static ZDOID None = new ZDOID(0L, 0u);
    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID o && this == o;
    public override int GetHashCode() => HashCode.Combine(UserID, ID);
    public override string ToString() => UserID + ":" + ID;
}

// Llamadas por nombre sobre un socket: los argumentos viajan en un ZPackage y el otro extremo los
// entrega al manejador registrado con ese nombre.
public class ZRpc
{
    readonly Dictionary<int, (Delegate handler, Type[] types)> m_functions = new Dictionary<int, (Delegate, Type[])>();
    readonly ISocket m_socket;

    public ZRpc(ISocket socket) { m_socket = socket; }
    public ISocket GetSocket() => m_socket;
    public bool IsConnected() => m_socket.IsConnected();

    public void Register(string name, Action<ZRpc> f) => Add(name, f);
    public void Register<T>(string name, Action<ZRpc, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<ZRpc, T, U, V> f) => Add(name, f);
    public void Unregister(string name) => m_functions.Remove(name.GetStableHashCode());

    void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = (f, ZRpcArgs.ParamTypes(f));

    public void Invoke(string method, params object[] parameters)
    {
        if (!IsConnected())
            return;
        var pkg = new ZPackage();
        pkg.Write(method.GetStableHashCode());
        foreach (object p in parameters)
            ZRpcArgs.Write(pkg, p);
        m_socket.Send(pkg);
    }

    // Lee lo recibido y lo entrega a los manejadores.
    public bool Update(float dt)
    {
        ZPackage pkg;
        while ((pkg = m_socket.Recv()) != null)
        {
            int hash = pkg.ReadInt();
            if (m_functions.TryGetValue(hash, out var f))
                ZRpcArgs.Call(f.handler, f.types, this, pkg);
        }
        return IsConnected();
    }
}

public static class ZRpcArgs
{
    // Lee los argumentos del paquete y llama al manejador con el primero dado (el ZRpc o el remitente).
    public static void Call(Delegate handler, Type[] types, object first, ZPackage pkg)
    {
        var args = new List<object> { first };
        foreach (Type t in types)
            args.Add(Read(pkg, t));
        try
        {
            handler.DynamicInvoke(args.ToArray());
        }
        catch (TargetInvocationException e)
        {
            Debug.LogException(e.InnerException ?? e);
        }
    }

    // Tipos de los argumentos de un manejador, sin el primero (el ZRpc o el remitente).
    public static Type[] ParamTypes(Delegate f) => f.GetType().GetMethod("Invoke").GetParameters().Skip(1).Select(p => p.ParameterType).ToArray();

    public static void Write(ZPackage pkg, object p)
    {
        switch (p)
        {
            case int i: pkg.Write(i); break;
            case uint u: pkg.Write(u); break;
            case long l: pkg.Write(l); break;
            case ulong ul: pkg.Write(ul); break;
            case float f: pkg.Write(f); break;
            case double d: pkg.Write(d); break;
            case bool b: pkg.Write(b); break;
            case string s: pkg.Write(s); break;
            case byte[] a: pkg.Write(a); break;
            case ZPackage z: pkg.Write(z); break;
            case Vector3 v: pkg.Write(v); break;
            case ZDOID id: pkg.Write(id.UserID); pkg.Write(id.ID); break;
            default: throw new ArgumentException("RPC: tipo no admitido " + p?.GetType());
        }
    }

    public static object Read(ZPackage pkg, Type t)
    {
        if (t == typeof(int)) return pkg.ReadInt();
        if (t == typeof(uint)) return pkg.ReadUInt();
        if (t == typeof(long)) return pkg.ReadLong();
        if (t == typeof(ulong)) return pkg.ReadULong();
        if (t == typeof(float)) return pkg.ReadSingle();
        if (t == typeof(double)) return pkg.ReadDouble();
        if (t == typeof(bool)) return pkg.ReadBool();
        if (t == typeof(string)) return pkg.ReadString();
        if (t == typeof(byte[])) return pkg.ReadByteArray();
        if (t == typeof(ZPackage)) return pkg.ReadPackage();
        if (t == typeof(Vector3)) return pkg.ReadVector3();
        if (t == typeof(ZDOID)) return new ZDOID(pkg.ReadLong(), pkg.ReadUInt());
        throw new ArgumentException("RPC: tipo no admitido " + t);
    }
}

public static class StringExtensionMethods
{
    // Hash estable entre procesos (el de string.GetHashCode cambia en cada ejecución).
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int h1 = 5381, h2 = h1;
            for (int i = 0; i < str.Length; i += 2)
            {
                h1 = ((h1 << 5) + h1) ^ str[i];
                if (i == str.Length - 1)
                    break;
                h2 = ((h2 << 5) + h2) ^ str[i + 1];
            }
            return h1 + h2 * 1566083941;
        }
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public ISocket m_socket;
    public long m_uid;
    public string m_playerName = string.Empty;
    public bool m_server;
    public Vector3 m_refPos;
    public ZDOID m_characterID = ZDOID.None;

    public ZNetPeer(ISocket socket, bool server)
    {
        m_socket = socket;
        m_rpc = new ZRpc(socket);
        m_server = server;
    }

    public bool IsReady() => m_uid != 0L;
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion, ErrorDisconnected, ErrorConnectFailed, ErrorPassword, ErrorAlreadyConnected, ErrorBanned, ErrorFull, ErrorPlatformExcluded, ErrorCrossplayPrivilege, ErrorKicked }

    public static ZNet instance;
    public static ConnectionStatus m_connectionStatus = ConnectionStatus.None;
    public bool m_isServer = true;
    public bool m_isDedicated;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public ZDOMan m_zdoMan;
    public ZRoutedRpc m_routedRpc;
    public string m_playerName = "Jugador";
    public string m_serverName = string.Empty;
    public RectTransform m_passwordDialog;
    public static string m_serverHost = string.Empty;
    public static int m_serverHostPort;
    public static string m_serverString = string.Empty;
    /// <summary>The servers of this process, by the address a client joins them with.</summary>
    public static readonly Dictionary<string, ZNet> s_listening = new Dictionary<string, ZNet>();

    public void Awake()
    {
        instance = this;
        m_routedRpc = new ZRoutedRpc(this);
        m_zdoMan = new ZDOMan(this);
    }

    // Este proceso pasa a ser este lado de la conexión (un servidor y un cliente pueden vivir en él).
    public void MakeCurrent()
    {
        instance = this;
        m_zdoMan.MakeCurrent();
        ZRoutedRpc.instance = m_routedRpc;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) => m_peers.FirstOrDefault(p => p.m_uid == uid);
    public ZNetPeer GetServerPeer() => m_isServer ? null : m_peers.FirstOrDefault(p => p.m_server);
    public long GetUID() => m_zdoMan.m_sessionID;
    /// <summary>
    /// includeBackend is ignored, and the string comes back exactly as JoinServer stored it in
    /// m_serverString.
    /// </summary>
    public static string GetServerString(bool includeBackend = true) => m_serverString;
    public static World World { get; set; } = new World();
    /// <summary>Ids of the server's admins (the adminlist).</summary>
    public List<string> m_adminList = new List<string>();
    public bool IsAdmin(string hostName) => m_adminList.Contains(hostName);
    public string GetWorldName() => World?.m_name;
    public int m_saveCount;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false) => m_saveCount++;
    public bool InPasswordDialog() => m_passwordDialog != null && m_passwordDialog.gameObject.activeSelf;

    // Este servidor acepta conexiones en la dirección dada.
    public void Listen(string address, string serverName)
    {
        m_serverName = serverName;
        s_listening[address] = this;
    }

    // El cliente se conecta a la dirección de m_serverString; sin servidor allí, falla la conexión.
    public void ConnectToServerString()
    {
        // Opens no network connection: it only looks the address up in s_listening, so a server
        // must have called Listen with that exact string first, or the status becomes
        // ErrorConnectFailed.
        if (s_listening.TryGetValue(m_serverString, out ZNet server) && server != null)
            Connect(server);
        else
            m_connectionStatus = ConnectionStatus.ErrorConnectFailed;
    }

    public static ConnectionStatus GetConnectionStatus() => instance != null && instance.m_isServer ? ConnectionStatus.Connected : m_connectionStatus;

    public void Update()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
        {
            (peer.m_socket as LoopbackSocket)?.Deliver();
            if (!peer.m_rpc.Update(Time.deltaTime))
                Disconnect(peer);
        }
        m_zdoMan.Update(Time.deltaTime);
    }

    // Conecta este cliente con un servidor del mismo proceso: un par de sockets y el apretón de manos.
    public ZNetPeer Connect(ZNet server, string clientHost = "127.0.0.1:50000")
    {
        var (serverSocket, clientSocket) = LoopbackSocket.Pair(clientHost);
        m_connectionStatus = ConnectionStatus.Connecting;
        var toServer = new ZNetPeer(clientSocket, true);
        OnNewConnection(toServer);
        server.OnNewConnection(new ZNetPeer(serverSocket, false));
        return toServer;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
        peer.m_rpc.Register<int>("Disconnect", (rpc, _) => Disconnect(peer));
        peer.m_rpc.Register<int>("Error", (rpc, error) => m_connectionStatus = (ConnectionStatus)error);
        if (m_isServer)
            peer.m_rpc.Register("ServerHandshake", rpc => RPC_ServerHandshake(rpc, string.Empty));
        else
        {
            peer.m_rpc.Register<bool, string>("ClientHandshake", RPC_ClientHandshake);
            peer.m_rpc.Invoke("ServerHandshake");
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ServerHandshake(ZRpc rpc, string serverPasswordSalt)
    {
        if (GetPeer(rpc) == null)
            return;
        rpc.Invoke("ClientHandshake", false, serverPasswordSalt ?? string.Empty);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ClientHandshake(ZRpc rpc, bool needPassword, string serverPasswordSalt)
    {
        if (needPassword && m_passwordDialog != null)
            m_passwordDialog.gameObject.SetActive(true);
        else
            SendPeerInfo(rpc, string.Empty);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPasswordEntered(string pwd)
    {
        m_passwordDialog?.gameObject.SetActive(false);
        ZNetPeer server = GetServerPeer();
        if (server != null)
            SendPeerInfo(server.m_rpc, pwd);
    }

    public void SendPeerInfo(ZRpc rpc, string password)
    {
        var pkg = new ZPackage();
        pkg.Write(GetUID());
        pkg.Write(global::Version.CurrentVersion.ToString());
        pkg.Write(global::Version.m_networkVersion);
        pkg.Write(m_playerName);
        pkg.Write(password ?? string.Empty);
        rpc.Invoke("PeerInfo", pkg);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_PeerInfo(ZRpc rpc, ZPackage pkg)
    {
        ZNetPeer peer = GetPeer(rpc);
        if (peer == null)
            return;
        long uid = pkg.ReadLong();
        string version = pkg.ReadString();
        uint networkVersion = pkg.ReadUInt();
        string name = pkg.ReadString();
        if (m_isServer)
        {
            // Checks only the version string and network version; the password the client sends is
            // read by nobody here, so no connection is refused for a wrong password.
            if (version != global::Version.CurrentVersion.ToString() || networkVersion != global::Version.m_networkVersion)
            {
                rpc.Invoke("Error", (int)ConnectionStatus.ErrorVersion);
                return;
            }
            SendPeerInfo(rpc, string.Empty);
        }
        else
            m_connectionStatus = ConnectionStatus.Connected;
        peer.m_uid = uid;
        peer.m_playerName = name;
        m_zdoMan.AddPeer(peer);
        m_routedRpc.AddPeer(peer);
    }

    public ZNetPeer GetPeer(ZRpc rpc) => m_peers.FirstOrDefault(p => p.m_rpc == rpc);

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer))
            return;
        peer.m_rpc.Invoke("Disconnect", 0);
        (peer.m_socket as LoopbackSocket)?.Deliver();
        peer.m_socket.Close();
        m_zdoMan.RemovePeer(peer);
        m_routedRpc.RemovePeer(peer);
        if (peer.m_server)
            m_connectionStatus = ConnectionStatus.ErrorDisconnected;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        foreach (ZNetPeer peer in m_peers.ToArray())
            Disconnect(peer);
        if (instance == this)
            instance = null;
    }
}

// RPC enrutadas por uid de peer; Everybody llega a todos, también a este proceso.
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    readonly ZNet m_net;
    readonly Dictionary<int, (Delegate handler, Type[] types)> m_functions = new Dictionary<int, (Delegate, Type[])>();

    public ZRoutedRpc(ZNet net)
    {
        m_net = net;
        instance = this;
    }

    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    void Add(string name, Delegate f) => m_functions[name.GetStableHashCode()] = (f, ZRpcArgs.ParamTypes(f));

    public long GetServerPeerID() => m_net.m_isServer ? m_net.m_zdoMan.m_sessionID : m_net.GetServerPeer()?.m_uid ?? 0L;

    public void AddPeer(ZNetPeer peer) => peer.m_rpc.Register<ZPackage>("RoutedRPC", (rpc, pkg) => Handle(pkg));
    public void RemovePeer(ZNetPeer peer) => peer.m_rpc.Unregister("RoutedRPC");

    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        var pkg = new ZPackage();
        pkg.Write(m_net.m_zdoMan.m_sessionID);
        pkg.Write(targetPeerID);
        pkg.Write(methodName.GetStableHashCode());
        var args = new ZPackage();
        foreach (object p in parameters)
            ZRpcArgs.Write(args, p);
        pkg.Write(args);
        pkg.SetPos(0);
        Route(pkg);
    }

    void Route(ZPackage pkg)
    {
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        pkg.SetPos(0);
        foreach (ZNetPeer peer in m_net.m_peers.ToArray())
        {
            if (!peer.IsReady() || peer.m_uid == sender)
                continue;
            // El servidor reenvía a quien toque; un cliente solo habla con el servidor.
            if (target == Everybody || target == peer.m_uid || !m_net.m_isServer)
                peer.m_rpc.Invoke("RoutedRPC", new ZPackage(pkg.GetArray()));
        }
        if (target == Everybody || target == m_net.m_zdoMan.m_sessionID)
            Deliver(new ZPackage(pkg.GetArray()));
    }

    void Handle(ZPackage pkg)
    {
        long sender = pkg.ReadLong();
        long target = pkg.ReadLong();
        pkg.SetPos(0);
        if (m_net.m_isServer && target != m_net.m_zdoMan.m_sessionID)
        {
            foreach (ZNetPeer peer in m_net.m_peers.ToArray())
                if (peer.IsReady() && peer.m_uid != sender && (target == Everybody || target == peer.m_uid))
                    peer.m_rpc.Invoke("RoutedRPC", new ZPackage(pkg.GetArray()));
            if (target != Everybody)
                return;
        }
        Deliver(pkg);
    }

    void Deliver(ZPackage pkg)
    {
        long sender = pkg.ReadLong();
        pkg.ReadLong();
        int hash = pkg.ReadInt();
        ZPackage args = pkg.ReadPackage();
        if (m_functions.TryGetValue(hash, out var f))
            ZRpcArgs.Call(f.handler, f.types, sender, args);
    }
}

// Stand-in of the game's main menu and joining: the join data of each backend, profiles, and the
// start of a join that loads the game scene and connects to a server of this process.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.UI;

public enum ServerJoinDataType { Invalid, Dedicated, SteamUser, PlayFabUser }

public class ServerJoinDataDedicated
{
    public string m_host;
    public ushort m_port;
    public ServerJoinDataDedicated(string host, ushort port) { m_host = host; m_port = port; }
}

public class ServerJoinDataSteamUser
{
    public ulong m_joinUserID;
    public ServerJoinDataSteamUser(ulong joinUserID) { m_joinUserID = joinUserID; }
}

public class ServerJoinDataPlayFabUser
{
    public string m_remotePlayerId;
    public ServerJoinDataPlayFabUser(string remotePlayerId) { m_remotePlayerId = remotePlayerId; }
}

public class ServerJoinData
{
    public ServerJoinDataType m_type;
    public ServerJoinDataDedicated Dedicated { get; }
    public ServerJoinDataSteamUser SteamUser { get; }
    public ServerJoinDataPlayFabUser PlayFabUser { get; }

    public ServerJoinData(ServerJoinDataDedicated data) { m_type = ServerJoinDataType.Dedicated; Dedicated = data; }
    public ServerJoinData(ServerJoinDataSteamUser data) { m_type = ServerJoinDataType.SteamUser; SteamUser = data; }
    public ServerJoinData(ServerJoinDataPlayFabUser data) { m_type = ServerJoinDataType.PlayFabUser; PlayFabUser = data; }

    public bool IsValid =>
        m_type == ServerJoinDataType.Dedicated ? !string.IsNullOrEmpty(Dedicated?.m_host) && Dedicated.m_port > 0
        : m_type == ServerJoinDataType.SteamUser ? SteamUser != null && SteamUser.m_joinUserID != 0UL
        : m_type == ServerJoinDataType.PlayFabUser && !string.IsNullOrEmpty(PlayFabUser?.m_remotePlayerId);

    // La dirección con la que escucha un servidor de este proceso.
    public string Address =>
        m_type == ServerJoinDataType.Dedicated ? Dedicated.m_host + ":" + Dedicated.m_port
        : m_type == ServerJoinDataType.SteamUser ? SteamUser.m_joinUserID.ToString()
        : PlayFabUser?.m_remotePlayerId;
}

public static class MultiBackendMatchmaking
{
    public static bool TryGetServerName(ServerJoinData data, out string name)
    {
        name = data != null && data.IsValid && ZNet.s_listening.TryGetValue(data.Address, out ZNet server) ? server.m_serverName : null;
        return name != null;
    }
}

public static class FileHelpers
{
    public enum FileSource { Auto, Local, Legacy, Cloud }
}

public class PlayerProfile
{
    // Estadísticas de un personaje: contadores por tipo, muertes de enemigos por nombre (0: todas;
    // 1..4: desarmado, magia, distancia, cuerpo a cuerpo) y segundos jugados por mundo.
    public class PlayerStats
    {
        public Dictionary<PlayerStatType, float> m_stats = new Dictionary<PlayerStatType, float>();
        public Dictionary<string, float>[] m_enemyStats = { new Dictionary<string, float>(), new Dictionary<string, float>(), new Dictionary<string, float>(), new Dictionary<string, float>(), new Dictionary<string, float>() };
        public Dictionary<string, float> m_knownWorlds = new Dictionary<string, float>();
    }

    public PlayerStats[] m_playerStats = { new PlayerStats() };
    public System.DateTime m_lastSaveLoad = System.DateTime.Now;
    public string m_filename;
    public FileHelpers.FileSource m_fileSource;
    public string m_playerName;

    public PlayerProfile(string filename, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Local)
    {
        m_filename = filename;
        m_fileSource = fileSource;
        m_playerName = filename;
    }

    public string GetFilename() => m_filename;
    public string GetName() => m_playerName;
}

public static class SaveSystem
{
    /// <summary>The profiles on disk (the host or a test brings them).</summary>
    public static List<PlayerProfile> s_playerProfiles = new List<PlayerProfile>();
    /// <summary>
    /// Returns a copy of s_playerProfiles and reads no files, unlike the game's save system, which
    /// loads the profiles from disk; a profile added to s_playerProfiles after Start is not in
    /// m_profiles.
    /// </summary>
    public static List<PlayerProfile> GetAllPlayerProfiles() => new List<PlayerProfile>(s_playerProfiles);
}

public class Localize : MonoBehaviour { }

public class UIGamePad : MonoBehaviour
{
    public GameObject m_hint;
}

public class FejdStartup : MonoBehaviour
{
    public static FejdStartup instance;
    public GameObject m_mainMenu;
    public GameObject m_menuList;
    public GameObject m_characterSelectScreen;
    public Button[] m_menuButtons;
    public List<PlayerProfile> m_profiles;
    public int m_profileIndex;
    public ServerJoinData m_joinServer;
    public ServerJoinData m_queuedJoinServer;
    public GameObject m_connectionFailedPanel;
    public TMPro.TMP_Text m_connectionFailedError;

    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        m_profiles = SaveSystem.GetAllPlayerProfiles();
    }

    public void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    // De vuelta al menú tras una conexión fallida: el panel con el motivo.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShowConnectError(ZNet.ConnectionStatus statusOverride = ZNet.ConnectionStatus.None)
    {
        ZNet.ConnectionStatus status = statusOverride != ZNet.ConnectionStatus.None ? statusOverride : ZNet.GetConnectionStatus();
        m_connectionFailedPanel?.SetActive(true);
        if (m_connectionFailedError != null)
            m_connectionFailedError.text = status == ZNet.ConnectionStatus.ErrorVersion ? Localization.instance.Localize("$error_incompatibleversion") : status.ToString();
    }

    public void OnStartGame()
    {
        m_mainMenu?.SetActive(false);
        m_characterSelectScreen?.SetActive(true);
    }

    // Personaje elegido: si hay un servidor en cola se entra a él.
    public void OnCharacterStart()
    {
        if (m_queuedJoinServer == null)
            return;
        m_joinServer = m_queuedJoinServer;
        m_queuedJoinServer = null;
        JoinServer();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void JoinServer()
    {
        if (m_joinServer == null || !m_joinServer.IsValid)
            return;
        ZNet.m_serverHost = m_joinServer.m_type == ServerJoinDataType.Dedicated ? m_joinServer.Dedicated.m_host : string.Empty;
        ZNet.m_serverHostPort = m_joinServer.m_type == ServerJoinDataType.Dedicated ? m_joinServer.Dedicated.m_port : 0;
        ZNet.m_serverString = m_joinServer.Address;
        Invoke("LoadMainSceneIfBackendSelected", 0f);
    }

    // La escena del juego: un ZNet cliente que se conecta al servidor elegido.
    public void LoadMainSceneIfBackendSelected()
    {
        // Loads no scene, unlike the game's menu: it builds a client ZNet on a new object and
        // connects it to a server of this process at once, then hides the menu.
        ZNet net = new GameObject("_NetScene").AddComponent<ZNet>();
        net.m_isServer = false;
        net.m_playerName = m_profiles != null && m_profileIndex >= 0 && m_profileIndex < m_profiles.Count ? m_profiles[m_profileIndex].GetName() : "Jugador";
        net.ConnectToServerString();
        gameObject.SetActive(false);
    }
}

// Stand-in of the game's world state: global keys, events, the world's player history, platform ids.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Splatform
{
    public struct PlatformUserID : IEquatable<PlatformUserID>
    {
        public string m_platform, m_userID;
        public PlatformUserID(string platform, string userID) { m_platform = platform; m_userID = userID; }
        public static bool operator ==(PlatformUserID a, PlatformUserID b) => a.Equals(b);
        public static bool operator !=(PlatformUserID a, PlatformUserID b) => !a.Equals(b);
        public bool Equals(PlatformUserID o) => m_platform == o.m_platform && m_userID == o.m_userID;
        public override bool Equals(object o) => o is PlatformUserID p && Equals(p);
        public override int GetHashCode() => HashCode.Combine(m_platform, m_userID);
        public override string ToString() => m_platform + "_" + m_userID;
    }
}

public class UserInfo
{
    public Splatform.PlatformUserID UserId;
    /// <summary>The user playing in this process.</summary>
    public static UserInfo s_localUser = new UserInfo { UserId = new Splatform.PlatformUserID("Steam", "1") };
    /// <summary>
    /// The local user is the fixed id set in s_localUser in this stub, where the game gets it from
    /// the platform it runs on.
    /// </summary>
    public static UserInfo GetLocalUser() => s_localUser;
}

public class PlayerHistoryEntry
{
    public Splatform.PlatformUserID m_id;
    public PlayerHistoryEntry(Splatform.PlatformUserID id) { m_id = id; }
}

public class World
{
    public string m_name = "mundo";
    public List<PlayerHistoryEntry> m_playerHistory = new List<PlayerHistoryEntry>();
}

public enum GlobalKeys { noportals, portals_blocked, NoMap }

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    readonly Dictionary<GlobalKeys, float> m_globalKeys = new Dictionary<GlobalKeys, float>();
    /// <summary>The world is flat ground at this height; the sea is at m_waterLevel.</summary>
    public float m_groundHeight;
    public float m_waterLevel = -10000f;

    public bool GetGroundHeight(Vector3 p, out float height)
    {
        height = m_groundHeight;
        return true;
    }

    public void Awake() => instance = this;

    public void SetGlobalKey(GlobalKeys key, float value = 0f) => m_globalKeys[key] = value;
    public void RemoveGlobalKey(GlobalKeys key) => m_globalKeys.Remove(key);
    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.ContainsKey(key);
    public bool GetGlobalKey(GlobalKeys key, out float value) => m_globalKeys.TryGetValue(key, out value);
}

public class RandomEvent
{
    public string m_name;
}

public class RandEventSystem : MonoBehaviour
{
    public static RandEventSystem instance;
    public RandomEvent m_bossEvent;

    public void Awake() => instance = this;
    public RandomEvent GetBossEvent() => m_bossEvent;
}

public static class Utils
{
    /// <summary>Where the game keeps its saves (the host sets it).</summary>
    public static string s_saveDataPath = Application.persistentDataPath;
    /// <summary>
    /// fileSource is ignored in this stub, so every source gives the one s_saveDataPath, where the
    /// game picks the folder by the file's source.
    /// </summary>
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) => s_saveDataPath;

    public static byte[] Compress(byte[] data)
    {
        using (var output = new System.IO.MemoryStream())
        {
            using (var gz = new System.IO.Compression.GZipStream(output, System.IO.Compression.CompressionLevel.Optimal))
                gz.Write(data, 0, data.Length);
            return output.ToArray();
        }
    }

    public static byte[] Decompress(byte[] data)
    {
        using (var input = new System.IO.Compression.GZipStream(new System.IO.MemoryStream(data), System.IO.Compression.CompressionMode.Decompress))
        using (var output = new System.IO.MemoryStream())
        {
            input.CopyTo(output);
            return output.ToArray();
        }
    }

    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name)
    {
        int i = name.IndexOf('(');
        return (i >= 0 ? name.Substring(0, i) : name).Trim();
    }
}

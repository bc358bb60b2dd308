// Stand-in of the game's portals and pieces: a portal's ZDO connection, pairing of portals by tag,
// the rename prompt and placing a piece.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Hashed ZDO keys identify stored values. A ZNetView is valid only while it holds a ZDO. TextInput
/// keeps the requesting receiver and hands it the entered text, which for a portal becomes its tag.
/// Game.ConnectPortals links each unlinked portal both ways with a random unlinked portal of the
/// same tag, and Teleport then places the player just in front of the linked portal.
/// </summary>
public static class ZDOVars
{
    public static readonly int s_creatorIndex = "creatorIndex".GetStableHashCode();
    public static readonly int s_tag = "tag".GetStableHashCode();
    public static readonly int s_type = "type".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
}

public static class ZDOExtraData
{
    public enum ConnectionType { None, Portal }
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.IsOwner();
}

public interface TextReceiver
{
    string GetText();
    void SetText(string text);
}

public class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public TextReceiver m_queuedSign;
    public string m_topic;

    public void Awake() => instance = this;

    /// <summary>
    /// The character limit is ignored and nothing is shown on screen; the receiver is only queued
    /// until OnEnter. The game instead opens a text field that accepts at most charLimit
    /// characters.
    /// </summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = topic;
    }

    public static bool IsVisible() => instance != null && instance.m_queuedSign != null;

    // El jugador escribe y acepta.
    public void OnEnter(string text)
    {
        TextReceiver sign = m_queuedSign;
        m_queuedSign = null;
        sign?.SetText(text);
    }
}

public class Piece : MonoBehaviour
{
    public enum PieceCategory { Misc, Crafting, BuildingWorkbench, BuildingStonecutter, Furniture }

    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }

    public string m_name = string.Empty;
    public string m_description = string.Empty;
    public PieceCategory m_category;
    public Requirement[] m_resources = new Requirement[0];
}

public class TeleportWorld : MonoBehaviour, TextReceiver
{
    public ZNetView m_nview;
    public bool m_allowAllItems;
    public float m_exitDistance = 1f;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    ZDO Target() => m_nview.GetZDO() is ZDO zdo ? ZDOMan.instance.GetZDO(zdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal)) : null;
    public bool HaveTarget() => m_nview.IsValid() && !m_nview.GetZDO().GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone();
    public bool TargetFound() => Target() != null;
    public string GetText() => m_nview.GetZDO().GetString(ZDOVars.s_tag);
    public void SetText(string text) => m_nview.GetZDO().Set(ZDOVars.s_tag, text);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => "Portal \"" + GetText() + "\"";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(Humanoid human, bool hold, bool alt)
    {
        if (hold)
            return false;
        TextInput.instance.RequestText(this, "$piece_portal_tag", 10);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Teleport(Player player)
    {
        ZDO target = Target();
        if (target == null)
            return;
        if (!player.IsTeleportable(m_allowAllItems))
        {
            player.Message(MessageHud.MessageType.Center, "$msg_noteleport");
            return;
        }
        Quaternion rot = target.GetRotation();
        player.TeleportTo(target.GetPosition() + rot * Vector3.forward * m_exitDistance + Vector3.up, rot, true);
    }
}

public enum PlayerStatType
{
    Deaths, CraftsOrUpgrades, Builds, Jumps, Cheats, EnemyHits, EnemyKills, EnemyKillsLastHits, PlayerHits, PlayerKills, HitsTakenEnemies, ItemsPickedUp, Crafts, Upgrades,
    PortalsUsed, DistanceTraveled, DistanceWalk, DistanceRun, DistanceSail, DistanceAir, TimeInBase, TimeOutOfBase, Sleep, ArrowsShot, BossKills, CreatureTamed, FoodEaten,
    ConsecutiveDaysSurvived, ConsecutiveDaysSurvivedMax, Logs, Mines, HarvestBerry, HarvestCrop, HarvestMushroom, HarvestVine, BeesHarvested, SapHarvested,
    DeathByUndefined, DeathByEnemyHit, DeathByPlayerHit, DeathByFall, DeathByDrowning, DeathByBurning, DeathByFreezing, DeathByPoisoned, DeathByWater, DeathBySmoke,
    DeathByEdgeOfWorld, DeathByImpact, DeathByCart, DeathByTree, DeathBySelf, DeathByStructural, DeathByTurret, DeathByBoat, DeathByStalagtite, DeathByCatapult,
    DeathByCinderFire, DeathByAshlandsOcean, DeathByAshlandsLava, DeathByIncinerator, DeathByDrawBridge,
    TreeFir = 193, TreeOak, TreePine, TreeAshlands, TreeYggdrasilShoot, TreeSwamp, TreeBeech, TreeBirch, TreeSnowFir, TreeSnowPine
}

public class Game : MonoBehaviour
{
    public static Game instance;
    public HashSet<int> PortalPrefabHash = new HashSet<int>();
    readonly HashSet<ZDOID> m_connecting = new HashSet<ZDOID>();
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    /// <summary>The world's Resources modifier.</summary>
    public static float m_resourceRate = 1f;
    /// <summary>The world's level (world modifiers).</summary>
    public static int m_worldLevel;
    public List<ItemDrop.ItemData.ItemType> m_nonScaledDropTypes = new List<ItemDrop.ItemData.ItemType> { ItemDrop.ItemData.ItemType.Trophy, ItemDrop.ItemData.ItemType.Fish };

    // Cantidad de un drop con el modificador de Recursos del mundo.
    public static int ScaleByResourceRate(int amount, bool dontScale) => dontScale ? amount : Mathf.RoundToInt(amount * m_resourceRate);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int ScaleDrops(ItemDrop.ItemData data, int amount)
    {
        bool nonScaled = instance != null && instance.m_nonScaledDropTypes.Contains(data.m_shared.m_itemType);
        return ScaleByResourceRate(amount, nonScaled);
    }

    /// <summary>The profile of the character being played.</summary>
    public PlayerProfile m_playerProfile;

    public void Awake() => instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    public PlayerProfile GetPlayerProfile() => m_playerProfile;

    // El jugador local aparece en el mundo.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        var go = new GameObject("Player");
        go.AddComponent<ZNetView>().m_zdo = ZDOMan.instance?.CreateNewZDO(spawnPoint, "Player".GetStableHashCode());
        Player player = go.AddComponent<Player>();
        player.transform.position = spawnPoint;
        player.SetLocalPlayer();
        player.OnSpawned(true);
        return player;
    }

    public void IncrementPlayerStat(PlayerStatType stat, float amount = 1f)
    {
        m_playerStats.TryGetValue(stat, out float v);
        m_playerStats[stat] = v + amount;
        if (m_playerProfile != null)
        {
            m_playerProfile.m_playerStats[0].m_stats.TryGetValue(stat, out float p);
            m_playerProfile.m_playerStats[0].m_stats[stat] = p + amount;
        }
    }

    public bool IsCurrentlyConnectingPortal(ZDO portal) => m_connecting.Contains(portal.m_uid);

    public void SetConnection(ZDO portal, ZDOID target, bool connecting)
    {
        portal.SetConnection(ZDOExtraData.ConnectionType.Portal, target);
        if (connecting)
            m_connecting.Add(portal.m_uid);
        else
            m_connecting.Remove(portal.m_uid);
    }

    // Empareja los portales libres con otro libre del mismo nombre.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConnectPortals()
    {
        List<ZDO> portals = ZDOMan.instance.GetPortalList();
        foreach (ZDO portal in portals)
        {
            if (!portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone())
                continue;
            ZDO other = FindRandomUnconnectedPortal(portals, portal, portal.GetString(ZDOVars.s_tag));
            if (other == null)
                continue;
            SetConnection(portal, other.m_uid, false);
            SetConnection(other, portal.m_uid, false);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO FindRandomUnconnectedPortal(List<ZDO> portals, ZDO skip, string tag)
    {
        var candidates = portals.FindAll(p => p != skip && p.GetString(ZDOVars.s_tag) == tag
            && p.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal).IsNone() && !IsCurrentlyConnectingPortal(p));
        return candidates.Count == 0 ? null : candidates[Random.Range(0, candidates.Count)];
    }
}

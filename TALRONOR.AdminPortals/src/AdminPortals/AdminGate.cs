using System;
using System.Collections.Generic;
using HarmonyLib;
using TALRONOR.Core.Net;

namespace TALRONOR.AdminPortals;

/// <summary>
/// Reglas puras (sin Unity/red) del emparejado administrador ↔ administrador de talronor.adminportals 0.1.2.
/// </summary>
public static class Gate
{
    /// <summary>
    /// El índice de creador es válido en la historia de jugadores del mundo y ese jugador es administrador.
    /// Un índice fuera de rango o un predicado nulo dan false.
    /// </summary>
    public static bool IsAdminIndex(int creatorIndex, int historyCount, Func<int, bool> isAdminAt)
    {
        // Negative indices, including the -1 read when a portal has no creator index, are rejected
        // before the predicate runs.
        if (creatorIndex < 0 || creatorIndex >= historyCount)
            return false;
        // The predicate is called only for an index inside [0, historyCount).
        return isAdminAt != null && isAdminAt(creatorIndex);
    }

    /// <summary>
    /// Un par se mantiene conectado solo si el origen y su destino existen y son portales de administrador.
    /// </summary>
    public static bool KeepPair(bool sourceIsAdmin, bool targetExists, bool targetIsAdmin)
        => sourceIsAdmin && targetExists && targetIsAdmin;

    /// <summary>
    /// Se rechaza la colocación si el modificador está activo, el bloqueo está configurado, la pieza es un
    /// portal y el jugador local no es administrador.
    /// </summary>
    public static bool RefusePlacement(bool gateActive, bool blockNonAdmins, bool isPortalPiece, bool localIsAdmin)
        => gateActive && blockNonAdmins && isPortalPiece && !localIsAdmin;
}

/// <summary>Parches de servidor de talronor.adminportals 0.1.2: emparejado y revisión de conexiones de portales.</summary>
internal static class ServerPatches
{
    /// <summary>
    /// Server patches act only on the server with the gate active; otherwise vanilla pairing and
    /// connections apply.
    /// </summary>
    static bool Applies => ZNet.instance != null && ZNet.instance.IsServer() && AdminPortalsPlugin.Active;

    /// <summary>
    /// Caché del veredicto por índice de creador; se vacía al comenzar cada <c>ConnectPortals</c>.
    /// </summary>
    static readonly Dictionary<int, bool> s_adminByIndex = new();

    /// <summary>
    /// Veredicto del portal: <c>ZDOVars.s_creatorIndex</c> señala al creador en <c>World.m_playerHistory</c>;
    /// el portal es de administrador si ese jugador es administrador del servidor o el anfitrión local de un
    /// servidor no dedicado.
    /// </summary>
    internal static bool IsAdminPortal(ZDO portal)
    {
        if (portal is null) return false;
        World world = ZNet.World;
        if (world is null || world.m_playerHistory is null) return false;
        // -1 when the ZDO has no creator index; IsAdminIndex then yields false.
        int creatorIndex = portal.GetInt(ZDOVars.s_creatorIndex, -1);
        // Cached verdicts may be stale once admin lists change, which is why ConnectPortals clears
        // the cache first.
        if (s_adminByIndex.TryGetValue(creatorIndex, out bool cached))
            return cached;
        bool isAdmin = Gate.IsAdminIndex(creatorIndex, world.m_playerHistory.Count, i => IsAdminId(world.m_playerHistory[i].m_id));
        s_adminByIndex[creatorIndex] = isAdmin;
        return isAdmin;
    }

    static bool IsAdminId(Splatform.PlatformUserID id)
    {
        // On a non-dedicated server the host player is treated as admin even if absent from the
        // admin list.
        if (!ZNet.instance.IsDedicated() && UserInfo.GetLocalUser().UserId == id)
            return true;
        return ZNet.instance.IsAdmin(id.ToString());
    }

    /// <summary>Sustituye el emparejado vanilla: un portal de administrador solo se empareja con otro portal de
    /// administrador libre con el mismo nombre; un portal que no lo es no se empareja nunca.</summary>
    [HarmonyPatch(typeof(Game), nameof(Game.FindRandomUnconnectedPortal), typeof(List<ZDO>), typeof(ZDO), typeof(string))]
    internal static class FindRandomUnconnectedPortalPatch
    {
        [HarmonyPrefix]
        static bool Prefix(Game __instance, List<ZDO> portals, ZDO skip, string tag, ref ZDO __result)
        {
            if (!Applies) return true;

            try
            {
                __result = null;
                // A non-admin portal returns null and skips the original, so it never pairs.
                if (!IsAdminPortal(skip)) return false;       // no es un portal de administrador: nada con que emparejarlo
                var candidates = new List<ZDO>();
                foreach (var portal in portals)
                {
                    if (portal == skip) continue;
                    if (portal.GetString(ZDOVars.s_tag, "") != tag) continue;
                    // Only unconnected portals with the same tag that are not mid-connection are
                    // candidates, as in vanilla.
                    if (portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) != ZDOID.None) continue;
                    if (__instance.IsCurrentlyConnectingPortal(portal)) continue;
                    if (!IsAdminPortal(portal)) continue;
                    candidates.Add(portal);
                }
                if (candidates.Count > 0)
                {
                    // Range with int bounds excludes the maximum, so the index stays within the
                    // list.
                    __result = candidates[UnityEngine.Random.Range(0, candidates.Count)];
                    AdminPortalsPlugin.Verbose($"empareja portales de admin con nombre '{tag}'");
                }
                return false;
            }
            catch (System.Exception ex)
            {
                AdminPortalsPlugin.Log.LogError($"{AdminPortalsPlugin.PluginGuid}: emparejar: {ex.Message}");
                __result = null;
                // On error returns no partner and skips vanilla pairing, so a failure never pairs
                // non-admin portals.
                return false;
            }
        }
    }

    // Revisión: tras ConnectPortals se desconecta todo par que no sea administrador ↔ administrador.
    [HarmonyPatch(typeof(Game), nameof(Game.ConnectPortals), new Type[0])]
    internal static class ConnectPortalsPatch
    {
        [HarmonyPrefix]
        static void Prefix() => s_adminByIndex.Clear();   // el veredicto solo vale por pasada

        [HarmonyPostfix]
        static void Postfix(Game __instance)
        {
            if (!Applies || ZDOMan.instance is null) return;

            try
            {
                int disconnected = 0;
                // Portales ya tratados en esta pasada (ambos lados de un par desconectado).
                var handled = new HashSet<ZDOID>();
                foreach (var portal in ZDOMan.instance.GetPortalList())
                {
                    if (handled.Contains(portal.m_uid)) continue;
                    var pairId = portal.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
                    if (pairId.IsNone()) continue;                                                                  // sin conexión que revisar
                    var pair = ZDOMan.instance.GetZDO(pairId);
                    if (Gate.KeepPair(IsAdminPortal(portal), pair is not null, pair is not null && IsAdminPortal(pair)))
                        continue;                                                                                    // admin ↔ admin: no se toca
                    __instance.SetConnection(portal, ZDOID.None, false);
                    handled.Add(portal.m_uid);
                    // The far side is cleared only if it still points back here, so a target
                    // connected elsewhere keeps that link.
                    if (pair is not null && pair.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal) == portal.m_uid)
                    {
                        __instance.SetConnection(pair, ZDOID.None, false);
                        handled.Add(pair.m_uid);
                    }
                    // Counts pairs, or one-sided links, not individual portals.
                    ++disconnected;
                }
                if (disconnected > 0)
                    AdminPortalsPlugin.Verbose($"desconectados {disconnected} portales que no son admin↔admin");
            }
            catch (System.Exception ex)
            {
                AdminPortalsPlugin.Log.LogError($"{AdminPortalsPlugin.PluginGuid}: revisar pares: {ex.Message}");
            }
        }
    }

    // Publica el estado del parcheo de servidor al arrancar el juego
    [HarmonyPatch(typeof(Game), nameof(Game.Start))]
    internal static class GameStartPatch
    {
        [HarmonyPostfix]
        static void Postfix() => AdminPortalsPlugin.PublishGate();
    }
}

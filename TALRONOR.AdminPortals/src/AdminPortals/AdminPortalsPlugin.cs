using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using ConditionalConfigSync;
using HarmonyLib;
using UnityEngine;
using TALRONOR.Core;
using TALRONOR.Core.Config;
using TALRONOR.Core.Harmony;
using TALRONOR.Core.Localization;
using TALRONOR.Core.Reflection;
using TALRONOR.Core.Runtime;

namespace TALRONOR.AdminPortals;

/// <summary>talronor.adminportals 0.1.2 — portales de administrador con el modificador noportals de Valheim.
/// Servidor: solo se emparejan y se mantienen conectados los portales cuyo constructor es administrador del
/// servidor; el resto se desconecta tras <c>ConnectPortals</c>.
/// Cliente: bloquea la colocación de portales por jugadores que no son administradores, teleporta por los
/// portales de administrador, opcionalmente solo para administradores, y puede bloquear el cambio de nombre.
/// La configuración se sincroniza desde el servidor.</summary>
[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
[BepInDependency("_shudnal.ConditionalConfigSync", BepInDependency.DependencyFlags.HardDependency)]
public sealed class AdminPortalsPlugin : BaseUnityPlugin
{
    internal const string PluginGuid = "talronor.adminportals";
    internal const string PluginName = "TELDEBEX AdminPortals";
    internal const string PluginVersion = "0.1.2";

    internal static ManualLogSource Log;

    static readonly Dictionary<string, string> s_spanish = new()
    {
        ["talronor_adminportals_onlyadmin"] = "Solo un administrador puede construir portales en este servidor",
        ["talronor_adminportals_hover_off"] = "Portales desactivados: solo funcionan los que construye un administrador",
        ["talronor_adminportals_travel_adminonly"] = "Solo los administradores pueden usar los portales en este servidor",
        ["talronor_adminportals_tag_locked"] = "Solo un administrador puede cambiar el nombre de los portales",
    };

    static ConfigSync s_sync;
    static CustomSyncedValue<bool> s_gateOk;
    Harmony _harmony;

    public static ConfigEntry<bool> Enabled;
    public static ConfigEntry<bool> BlockNonAdminPlacement;
    public static ConfigEntry<bool> AdminOnlyTravel;
    public static ConfigEntry<bool> LockTagsForNonAdmins;
    public static ConfigEntry<bool> ServerLock;
    public static ConfigEntry<bool> VerboseLog;

    /// <summary>El parcheo del servidor se aplicó íntegro (publicado como bandera sincronizada).</summary>
    internal static bool ServerPatchesOk;

    /// <summary>
    /// Config values count only once this process is the sync authority (server) or has received
    /// the first sync; before that the local file values may differ from the server's.
    /// </summary>
    public static bool IsConfigReady => s_sync != null && (s_sync.IsSourceOfTruth || s_sync.InitialSyncDone);

    /// <summary>El modificador de portales de Valheim está activo y la mitad servidor está funcionando.</summary>
    public static bool Active =>
        Enabled is { Value: true } && IsConfigReady && s_gateOk is { Value: true } && ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.noportals);

    /// <summary>
    /// The server process counts as admin by itself; a remote client relies on the admin status
    /// reported by ConfigSync.
    /// </summary>
    public static bool LocalIsAdmin => ZNet.instance != null && ZNet.instance.IsServer() || (s_sync is not null && s_sync.IsAdmin);

    void Awake()
    {
        Log = Logger;
        // Minimum and current version are equal, so client and server must run exactly this plugin
        // version; ModRequired rejects clients without it.
        s_sync = new ConfigSync(PluginGuid) { DisplayName = PluginName, CurrentVersion = PluginVersion, MinimumRequiredVersion = PluginVersion, ModRequired = true };

        Enabled = Synced(Bind("1. General", nameof(Enabled), true, "Con el modificador de portales de Valheim activo (noportals), funcionan los portales construidos por un administrador. Con false, los portales quedan como en vanilla.", 100));
        BlockNonAdminPlacement = Synced(Bind("1. General", nameof(BlockNonAdminPlacement), true, "Con noportals activo, un jugador que no es administrador no puede colocar portales (aviso, sin gastar materiales). Con false puede colocarlos, pero nunca se conectan.", 99));
        AdminOnlyTravel = Synced(Bind("1. General", nameof(AdminOnlyTravel), false, "Solo los administradores pueden cruzar los portales de administrador. Con false (por defecto) los cruza cualquiera.", 98));
        LockTagsForNonAdmins = Synced(Bind("1. General", nameof(LockTagsForNonAdmins), false, "Solo los administradores pueden cambiar el nombre de un portal mientras noportals esté activo (evita reenlazar portales de admin).", 97));
        // ServerLock is not synced itself; it is registered as the locking entry so only admins
        // can change the synced values.
        ServerLock = Bind("1. General", nameof(ServerLock), true, "Bloquea la configuración sincronizada: solo los administradores del servidor pueden cambiarla.", 96);
        s_sync.AddLockingConfigEntry(ServerLock);

        // Not synced: each process keeps its own debug logging setting.
        VerboseLog = Bind("2. Depuración", nameof(VerboseLog), false, "Registro detallado de conexiones y desconexiones de portales (local).", 90);

        // Publicada por el servidor: indica que su parcheo se aplicó íntegro.
        s_gateOk = new CustomSyncedValue<bool>(s_sync, PluginGuid + ".gate", false);

        Log.LogInfo($"{PluginGuid} {PluginVersion} | Valheim {GameConstants.GameVersionString} | headless={Headless.IsHeadless}");
        // En el servidor dedicado no se registran traducciones.
        if (!Headless.IsHeadless)
            TalronorLocalization.Register(Log, Path.GetDirectoryName(Info.Location), s_spanish);

        _harmony = new Harmony(PluginGuid);
        // Non-short-circuit & so all three server patch classes are attempted even if an earlier
        // one fails; ServerPatchesOk is true only if all succeed.
        ServerPatchesOk = PatchUtil.PatchClassSafely(Log, _harmony, typeof(ServerPatches.FindRandomUnconnectedPortalPatch))
                        & PatchUtil.PatchClassSafely(Log, _harmony, typeof(ServerPatches.ConnectPortalsPatch))
                        & PatchUtil.PatchClassSafely(Log, _harmony, typeof(ServerPatches.GameStartPatch));
        // Client patch results are not part of the gate; a failure here only shows in IsDegraded.
        PatchUtil.PatchClassSafely(Log, _harmony, typeof(ClientPatches.TeleportPatch));
        PatchUtil.PatchClassSafely(Log, _harmony, typeof(ClientPatches.TryPlacePiecePatch));
        PatchUtil.PatchClassSafely(Log, _harmony, typeof(ClientPatches.HoverPatch));
        PatchUtil.PatchClassSafely(Log, _harmony, typeof(ClientPatches.InteractPatch));
        if (PatchUtil.IsDegraded)
            Log.LogError($"{PluginGuid}: hay parches sin aplicar (ver arriba). Con noportals, los portales quedan bloqueados como en vanilla.");
    }

    /// <summary>Publica el estado del parcheo de servidor como valor sincronizado por el servidor (solo en el servidor).</summary>
    internal static void PublishGate()
    {
        // Only the server may write the synced value; clients and calls before Awake return here.
        if (ZNet.instance == null || !ZNet.instance.IsServer() || s_gateOk is null)
            return;

        // Writes only on change to avoid resending an identical value to clients.
        if (s_gateOk.Value != ServerPatchesOk)
            s_gateOk.Value = ServerPatchesOk;

        if (!ServerPatchesOk)
            Log.LogError($"{PluginGuid}: faltan parches de servidor: con noportals ningún portal se conectará.");
    }

    ConfigEntry<T> Bind<T>(string section, string key, T value, string description, int order)
        => Config.Bind(section, key, value, new ConfigDescription(description, null, new ConfigurationManagerAttributes { Order = order }));

    static ConfigEntry<T> Synced<T>(ConfigEntry<T> entry)
    {
        s_sync.AddConfigEntry(entry);
        return entry;
    }

    void OnDestroy()
    {
        // Removes only the patches made under this plugin's Harmony id.
        if (_harmony is not null) _harmony.UnpatchSelf();
    }

    internal static void Verbose(string message)
    {
        // Null-safe so it can be called before Awake has bound the entry and set the logger.
        if (VerboseLog is { Value: true } && Log is not null)
            Log.LogInfo($"{PluginGuid}: {message}");
    }
}

/// <summary>Cliente: colocar, teleportar, texto flotante y nombre del portal.</summary>
internal static class ClientPatches
{
    static bool IsPortalPiece(Piece piece)
    {
        if (piece == null) return false;
        // Un TeleportWorld en la pieza, o su prefab en el catálogo de portales del juego.
        if (piece.GetComponentInChildren<TeleportWorld>(true) != null) return true;
        // Fallback when the piece carries no TeleportWorld: matches the prefab name hash against
        // the game's portal prefab list.
        return Game.instance != null && Game.instance.PortalPrefabHash.Contains(Utils.GetPrefabName(piece.gameObject).GetStableHashCode());
    }

    /// <summary>Con noportals activo, teleporta por un portal enlazado hacia la posición y rotación del destino
    /// en la red ZDO, con las comprobaciones de administrador, eventos de jefe y objetos no teleportables.</summary>
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Teleport), typeof(Player))]
    internal static class TeleportPatch
    {
        /// <summary>
        /// Runs first so other prefixes see the teleport already handled while the gate is active.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        static bool Prefix(TeleportWorld __instance, Player player)
        {
            // Inactive gate or no player: the original method runs unchanged.
            if (!AdminPortalsPlugin.Active || player == null) return true;

            try
            {
                if (!__instance.TargetFound()) return true;      // sin destino: lo trata el original

                if (AdminPortalsPlugin.AdminOnlyTravel.Value && !AdminPortalsPlugin.LocalIsAdmin)
                {
                    player.Message(MessageHud.MessageType.Center, "$talronor_adminportals_travel_adminonly");
                    return false;
                }

                // Mirrors the boss-event block: with portals_blocked set, travel stops during a
                // boss event or while a positive NoMap time key is set.
                if (ZoneSystem.instance.GetGlobalKey(GlobalKeys.portals_blocked) && (RandEventSystem.instance.GetBossEvent() is not null || (ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoMap, out var time) && time > 0f)))
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_blockedbyboss"); return false;
                }

                if (!player.IsTeleportable(__instance.m_allowAllItems))
                {
                    player.Message(MessageHud.MessageType.Center, "$msg_noteleport"); return false;
                }

                // Destino enlazado en la red ZDO.
                var ownZdo = __instance.m_nview.GetZDO();
                // The destination is read from the portal's ZDO connection, not from the local
                // scene, so it works when the target is outside loaded zones.
                var target = ZDOMan.instance.GetZDO(ownZdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal));
                // A connection id that resolves to no ZDO cancels the teleport rather than handing
                // it to the original.
                if (target is null) return false;                 // sin destino en la red ZDO: no

                var pos = target.GetPosition();
                var rot = target.GetRotation();
                // Exit point sits m_exitDistance in front of the target's facing and one unit up,
                // so the player does not land inside the portal.
                player.TeleportTo(pos + rot * Vector3.forward * __instance.m_exitDistance + Vector3.up, rot, true);
                Game.instance.IncrementPlayerStat(PlayerStatType.PortalsUsed);
                AdminPortalsPlugin.Verbose($"cruza un portal de admin hacia {pos}");
                return false;
            }
            catch (Exception ex)
            {
                AdminPortalsPlugin.Log.LogError($"{AdminPortalsPlugin.PluginGuid}: Teleport: {ex.Message}");
                // On any error the original method runs, so a failure here does not leave the
                // portal unusable.
                return true;
            }
        }
    }

    // Colocación: el cliente rechaza portales de jugadores que no son administradores, sin gastar materiales
    [HarmonyPatch(typeof(Player), nameof(Player.TryPlacePiece), typeof(Piece))]
    internal static class TryPlacePiecePatch
    {
        [HarmonyPrefix]
        static bool Prefix(Player __instance, Piece piece, ref bool __result)
        {
            try
            {
                // Only the local player is checked; the refusal happens before placement, so no
                // materials are spent.
                if (__instance != Player.m_localPlayer || !Gate.RefusePlacement(AdminPortalsPlugin.Active, AdminPortalsPlugin.BlockNonAdminPlacement.Value, IsPortalPiece(piece), AdminPortalsPlugin.LocalIsAdmin))
                    return true;

                __instance.Message(MessageHud.MessageType.Center, "$talronor_adminportals_onlyadmin");
                // Placement reports failure to the caller as well as being skipped.
                __result = false;
                return false;
            }
            catch (Exception ex)
            {
                AdminPortalsPlugin.Log.LogError($"{AdminPortalsPlugin.PluginGuid}: colocar: {ex.Message}");
                return true;
            }
        }
    }

    // Texto flotante del portal: con noportals activo, un portal sin destino explica la mecánica
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.GetHoverText), new Type[0])]
    internal static class HoverPatch
    {
        [HarmonyPostfix]
        static void Postfix(TeleportWorld __instance, ref string __result)
        {
            try
            {
                // Only portals without a target get the hint; connected admin portals keep the
                // vanilla text.
                if (AdminPortalsPlugin.Active && !__instance.HaveTarget())
                    __result = __result + "\n" + Localization.instance.Localize("$talronor_adminportals_hover_off");
            }
            catch (Exception) { }
        }
    }

    // Opcional: el nombre de los portales, solo para administradores (evita reenlazarlos)
    [HarmonyPatch(typeof(TeleportWorld), nameof(TeleportWorld.Interact), typeof(Humanoid), typeof(bool), typeof(bool))]
    internal static class InteractPatch
    {
        [HarmonyPrefix]
        static bool Prefix(Humanoid human, bool hold, ref bool __result)
        {
            // Hold interactions and admins pass through; only the plain interact that renames is
            // blocked for others.
            if (hold || !AdminPortalsPlugin.Active || !AdminPortalsPlugin.LockTagsForNonAdmins.Value || AdminPortalsPlugin.LocalIsAdmin)
                return true;

            if (human != null) human.Message(MessageHud.MessageType.Center, "$talronor_adminportals_tag_locked");
            // Reports the interaction as handled so the game does not try other actions.
            __result = true;
            return false;
        }
    }
}

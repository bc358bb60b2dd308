using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using TALRONOR.Slots.Core;

namespace TALRONOR.Slots.Runtime
{
    /// <summary>
    /// Tope de filas propio: si el jugador tiene más filas de las permitidas, se recortan
    /// y se avisa al servidor.
    /// </summary>
    internal static class RowCap
    {
        public const string TrimmedRpc = "TALRONOR_Slots_RowsTrimmed";

        /// <summary>El máximo que tiene derecho a tener ese jugador con la config actual.</summary>
        public static int MaxRows(Player p)
        {
            if (!SlotsPlugin.IsConfigReady || p == null)
            {
                // With config not ready or no player, SlotLayout.MaxRows rows are allowed.
                return SlotLayout.MaxRows;
            }

            switch (SlotsPlugin.RowsCap.Value)
            {
                case RowsCapMode.Legal:
                    int keys = 0;
                    // Keys are split on commas and trimmed, empty entries are skipped, and each
                    // unique key the player holds adds to the count.
                    foreach (string key in (SlotsPlugin.RowsLegalKeys.Value ?? string.Empty).Split(','))
                    {
                        string k = key.Trim();
                        if (k.Length > 0 && p.HaveUniqueKey(k))
                        {
                            keys++;
                        }
                    }

                    return SlotMath.LegalRows(SlotsPlugin.RowsBase.Value, keys);

                case RowsCapMode.Fijo:
                    return SlotLayout.ClampRows(SlotsPlugin.RowsFixedMax.Value);

                default:
                    return SlotLayout.MaxRows;
            }
        }

        /// <summary>
        /// Aplica el tope al jugador local: sólo si tiene más filas visibles de las
        /// permitidas, avisa (OnTrimmed) y reduce el tamaño.
        /// </summary>
        public static void Enforce(Player p, string when)
        {
            if (p == null || !SlotState.IsLocal(p) || !SlotsPlugin.IsConfigReady)
            {
                return;
            }

            int cap = MaxRows(p);
            int have = SlotState.VisibleRows(p);
            if (have > cap)                                     // sólo entonces el aviso
            {
                SlotsPlugin.Log.LogInfo("talronor.slots: aplicando el tope de filas (" + when + ").");
                // Notification comes before SetInventorySize so the message reports the row count
                // the player had before the cut.
                OnTrimmed(p, have, cap);                        // sólo el recorte real cuenta y avisa
                p.SetInventorySize(cap);
            }
        }

        public static void OnTrimmed(Player p, int requested, int cap)
        {
            SlotsPlugin.Log.LogWarning("talronor.slots: " + p.GetPlayerName() + " pidió " + requested
                + " filas y el servidor permite " + cap + ": se recorta.");

            // aviso al log del servidor
            try
            {
                // Only a client sends the notice; on a host or server it stays in the local log.
                if (ZRoutedRpc.instance != null && ZNet.instance != null && !ZNet.instance.IsServer())
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(), TrimmedRpc,
                        p.GetPlayerName(), requested, cap);
                }
            }
            catch (Exception e)
            {
                SlotsPlugin.Log.LogWarning("talronor.slots: no se pudo avisar al servidor del recorte: " + e.Message);
            }

            SlotsPlugin.Message(p, "$talronor_slots_rows_trimmed", requested, cap);
        }

        public static void RPC_RowsTrimmed(long sender, string playerName, int from, int to)
        {
            // Only the server writes the log, so a client that receives the RPC does nothing.
            if (ZNet.instance == null || !ZNet.instance.IsServer())
            {
                return;
            }

            ZNetPeer peer = ZNet.instance.GetPeer(sender);
            string who = peer != null && peer.m_socket != null ? peer.m_socket.GetHostName() : "?";
            SlotsPlugin.Log.LogWarning("talronor.slots: [inventario] " + playerName + " (" + who
                + ") tenía o pidió " + from + " filas; recortado a " + to + ".");
        }
    }
}

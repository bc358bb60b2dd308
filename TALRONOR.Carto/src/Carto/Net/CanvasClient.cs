using System.Collections.Generic;
using UnityEngine;
using TALRONOR.Carto.Canvas;

namespace TALRONOR.Carto.Net
{
    /// <summary>
    /// The client half of the shared canvas: one open session with one table.
    ///
    /// Local changes go to the model at once (instant feedback — an own stroke
    /// is never echoed back) and to the server batched and paced. Remote ones
    /// arrive as operations and are applied the same way. The server's snapshot
    /// at open is the one source of truth: a resync replaces the model outright.
    /// </summary>
    internal static class CanvasClient
    {
        /// <summary>
        /// ZDOID.None means no open session. Active derives from it.
        /// </summary>
        public static ZDOID Table = ZDOID.None;
        public static CanvasModel Model;
        public static bool Waiting;                // joined, snapshot not here yet
        public static string Drawers = string.Empty;
        public static System.Action OnSnapshot;

        private const float SendInterval = 0.08f;  // ~12 messages a second, at most

        private static readonly List<Op> s_outbox = new List<Op>();
        private static float s_nextSend;

        public static bool Active => Table != ZDOID.None;

        // ---- lifecycle ----------------------------------------------------

        public static void Begin(ZDOID table)
        {
            // Switching tables closes the old session first, so the server drops this peer from
            // that canvas.
            if (Active && Table != table) End();
            Table = table;
            Model = null;
            Drawers = string.Empty;
            Waiting = true;
            s_outbox.Clear();
            CartoNet.ToServer(CartoNet.Open, table);
        }

        public static void End()
        {
            if (!Active) return;
            Flush();
            CartoNet.ToServer(CartoNet.Close, Table);
            Table = ZDOID.None;
            Model = null;
            Waiting = false;
            s_outbox.Clear();
        }

        // ---- drawing --------------------------------------------------------

        /// <summary>A finished gesture of the local player.</summary>
        public static void Submit(Op op)
        {
            if (!Active || Model == null) return;
            // Applied locally right away. The server forwards it to others but never back to the
            // sender.
            op.Apply(Model, wantUndo: false);
            s_outbox.Add(op);
            // A batch is flushed early at 32 ops so one message stays bounded; the server rejects
            // more than 64.
            if (s_outbox.Count >= 32) Flush();
        }

        public static void RequestUndo()
        {
            if (!Active) return;
            Flush();                               // order first: our ops, then the undo
            CartoNet.ToServer(CartoNet.Undo, Table);
        }

        public static void Tick()
        {
            // Paced by SendInterval after the previous flush, so bursts of gestures share one
            // message.
            if (Active && s_outbox.Count > 0 && Time.unscaledTime >= s_nextSend) Flush();
        }

        public static void Flush()
        {
            if (!Active || s_outbox.Count == 0) return;
            s_nextSend = Time.unscaledTime + SendInterval;
            var pkg = new ZPackage();
            pkg.Write(Op.Serialize(s_outbox));     // never cut mid-gesture
            s_outbox.Clear();
            CartoNet.ToServer(CartoNet.Ops, Table, pkg);
        }

        // ---- from the server ----------------------------------------------

        public static void RPC_Snapshot(long sender, ZDOID table, ZPackage pkg)
        {
            // Replies for a table this client has since left are ignored.
            if (!table.Equals(Table)) return;
            try
            {
                Model = CanvasModel.Unpack(global::Utils.Decompress(pkg.ReadByteArray()));
                Waiting = false;
                OnSnapshot?.Invoke();
            }
            catch (System.Exception ex)
            {
                CartoPlugin.Log.LogError("talronor.carto: lienzo recibido dañado: " + ex.Message);
                End();                             // better dead than corrupt
            }
        }

        public static void RPC_Apply(long sender, ZDOID table, ZPackage pkg)
        {
            if (!table.Equals(Table) || Model == null) return;
            try
            {
                // No op count limit here, because the bytes were already validated by the server.
                IReadOnlyList<Op> ops = Op.Deserialize(pkg.ReadByteArray(), int.MaxValue);
                foreach (Op op in ops) op.Apply(Model, wantUndo: false);
            }
            catch (System.Exception ex)
            {
                CartoPlugin.Log.LogWarning("talronor.carto: trazo remoto descartado: " + ex.Message);
            }
        }

        public static void RPC_Drawers(long sender, ZDOID table, string names)
        {
            if (table.Equals(Table)) Drawers = names ?? string.Empty;
        }

        public static void RPC_Denied(long sender, ZDOID table, string token)
        {
            if (!table.Equals(Table)) return;
            Waiting = false;
            if (Player.m_localPlayer != null)
            {
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, TALRONOR.Core.Localization.TalronorLocalization.Localize(token));
            }
            CartoWindow.Close();
        }
    }
}

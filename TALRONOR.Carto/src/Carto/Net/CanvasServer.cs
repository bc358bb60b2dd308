/*
 * Keeps one shared canvas per map table in server memory, stored as compressed files beside the
 * world. RPC_Open resolves or loads a canvas by the table's position, subscribes the caller, sends
 * it a compressed snapshot and broadcasts the drawer names. RPC_Ops applies client batches,
 * records per-sender undo data and forwards what was applied to the other live subscribers.
 * RPC_Undo reverts the sender's latest batch for every subscriber. Tick runs about once a second:
 * it saves canvases that have been quiet for five seconds and unloads idle ones.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using TALRONOR.Carto.Canvas;

namespace TALRONOR.Carto.Net
{
    /// <summary>
    /// The shared canvas lives here, not on any one client: one canvas per Display
    /// Table, kept in memory while anyone draws on it, saved beside the world as
    /// .vsmc files. Clients send small operation batches; the server validates
    /// them, applies them, remembers who did what for undo, and forwards them to
    /// whoever else is looking.
    ///
    /// A canvas is identified by where its table stands, quantized to a quarter
    /// meter; the server confirms the table's ZDO exists and is a map table.
    /// Two tables within a quarter meter of each other share a canvas.
    /// </summary>
    internal static class CanvasServer
    {
        /// <summary>
        /// One loaded canvas. Subscribers are peers that opened it and have not closed it or
        /// disconnected.
        /// </summary>
        private sealed class State
        {
            public string Key;
            public CanvasModel Model;
            public bool Dirty;
            /// <summary>
            /// LastChange sets when Tick saves; LastUse sets when an idle canvas unloads.
            /// </summary>
            public float LastChange;
            public float LastUse;
            public readonly HashSet<long> Subscribers = new HashSet<long>();
            /// <summary>
            /// Undo is kept per sender, so a player can only revert their own operations. A stack
            /// is created on that player's first batch and dropped in Live when they disconnect.
            /// </summary>
            public readonly Dictionary<long, UndoStack> Undo = new Dictionary<long, UndoStack>();
        }

        private const float SaveDelay = 5f;
        private const float UnloadAfter = 120f;
        /// <summary>
        /// Deserialize is given this count as its bound, so one message cannot carry an unbounded
        /// batch.
        /// </summary>
        private const int MaxOpsPerMessage = 64;
        /// <summary>
        /// If an undo's inverse serializes larger than this, a full snapshot is sent instead.
        /// </summary>
        private const int MaxMessageBytes = 300 * 1024;   // under Valheim's RPC package limit

        /// <summary>
        /// Keyed by the KeyFor string, so tables resolving to the same key share one State.
        /// </summary>
        private static readonly Dictionary<string, State> s_states = new Dictionary<string, State>(StringComparer.Ordinal);
        /// <summary>
        /// Stable hashes of prefab names, compared with zdo.GetPrefab() in Resolve. While this set
        /// is empty, any existing ZDO is accepted as a table.
        /// </summary>
        private static readonly HashSet<int> s_tableHashes = new HashSet<int>();
        private static float s_nextTick;

        public static bool IsServer => ZNet.instance != null && ZNet.instance.IsServer();

        // ---- what counts as a table: canvases are only created for the ZDOs
        //    of known map table prefabs.

        public static void SetTablePrefabs(IEnumerable<GameObject> prefabs)
        {
            // Each call replaces the set; it does not add to it.
            s_tableHashes.Clear();
            foreach (GameObject g in prefabs)
            {
                if (g != null && g.GetComponent<MapTable>() != null)
                {
                    s_tableHashes.Add(g.name.GetStableHashCode());
                }
            }
        }

        public static int TablePrefabCount => s_tableHashes.Count;

        /// <summary>
        /// Quarter-meter grid key. For example, (10.13, 0, -3.3) scales to (40.52, 0, -13.2) and
        /// gives "41_0_-13". A table at x=10.2 (40.8) rounds to the same cell.
        /// </summary>
        public static string KeyFor(Vector3 p) =>
            Mathf.RoundToInt(p.x * 4f) + "_" + Mathf.RoundToInt(p.y * 4f) + "_" + Mathf.RoundToInt(p.z * 4f);

        private static string Folder()
        {
            string world = ZNet.instance != null ? ZNet.instance.GetWorldName() : "world";
            // The world name becomes a directory name, so characters invalid in file names become
            // '_'.
            foreach (char c in Path.GetInvalidFileNameChars()) world = world.Replace(c, '_');
            return Path.Combine(Path.Combine(Path.Combine(
                global::Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds_local"),
                "talronor_carto"), world);
        }

        private static string FileFor(string key) => Path.Combine(Folder(), key + ".vsmc");

        // ---- the table must exist (its ZDO readable from here) and, when the
        //    table prefabs are known, be one of them.

        private static State Resolve(long sender, ZDOID table, bool create)
        {
            // When this is not the server or the plugin is disabled, it returns null without
            // sending Denied, so the client gets no answer.
            if (!IsServer || !CartoPlugin.Enabled.Value) return null;
            ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(table) : null;
            if (zdo == null || (s_tableHashes.Count > 0 && !s_tableHashes.Contains(zdo.GetPrefab())))
            {
                CartoNet.ToPeer(sender, CartoNet.Denied, table, "talronor_carto_err_notable");
                return null;
            }
            // The key comes from the ZDO's current position, so a table that is moved resolves to
            // a different canvas.
            string key = KeyFor(zdo.GetPosition());
            if (!s_states.TryGetValue(key, out State st))
            {
                // Only RPC_Open passes create: true. Close, Ops and Undo never load a canvas from
                // disk.
                if (!create) return null;
                st = new State { Key = key, Model = Load(key) };
                s_states[key] = st;
            }
            // Every successful resolve, including Close, postpones unloading.
            st.LastUse = Time.time;
            return st;
        }

        // ---- persistence ----

        private static CanvasModel Load(string key)
        {
            string path = FileFor(key);
            try
            {
                if (File.Exists(path))
                {
                    return CanvasModel.Unpack(global::Utils.Decompress(File.ReadAllBytes(path)));
                }
            }
            catch (Exception ex)
            {
                CartoPlugin.Log.LogError("talronor.carto: no se pudo leer " + path + " (" + ex.Message +
                    "); se conserva el archivo y se empieza en blanco.");
                // A copy of the unreadable file is kept under a timestamped name before falling
                // through to a blank canvas. Errors from the copy are ignored. The blank canvas is
                // not dirty, so the original file stays until the first change is saved.
                try { File.Copy(path, path + ".dañado-" + DateTime.Now.ToString("yyyyMMddHHmmss"), true); }
                catch (Exception) { }
            }
            // New canvases are square; the configured side is clamped to 128..MaxSize.
            int size = Mathf.Clamp(CartoPlugin.CanvasSize.Value, 128, CanvasModel.MaxSize);
            return new CanvasModel(size, size);
        }

        private static void Save(State st)
        {
            try
            {
                string path = FileFor(st.Key);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Writing to a temporary file first means the existing file is replaced only after
                // the new bytes are fully written.
                string tmp = path + ".tmp";
                File.WriteAllBytes(tmp, global::Utils.Compress(st.Model.Pack()));
                if (File.Exists(path)) File.Replace(tmp, path, null);
                else File.Move(tmp, path);
                // Dirty is cleared only on success. After a failed save, Tick tries again every
                // second, and such a canvas is never unloaded.
                st.Dirty = false;
            }
            catch (Exception ex)
            {
                CartoPlugin.Log.LogError("talronor.carto: no se pudo guardar el lienzo " + st.Key + ": " + ex.Message);
            }
        }

        public static void SaveAll()
        {
            foreach (State st in s_states.Values)
            {
                if (st.Dirty) Save(st);
            }
        }

        /// <summary>
        /// Saves dirty canvases, then forgets all of them, including subscribers and undo stacks.
        /// </summary>
        public static void Reset()
        {
            SaveAll();
            s_states.Clear();
        }

        // ---- RPC handlers ----

        public static void RPC_Open(long sender, ZDOID table)
        {
            try
            {
                State st = Resolve(sender, table, create: true);
                if (st == null) return;
                // Subscribers is a set, so opening twice from one peer subscribes it once.
                st.Subscribers.Add(sender);
                var pkg = new ZPackage();
                pkg.Write(global::Utils.Compress(st.Model.Pack()));
                CartoNet.ToPeer(sender, CartoNet.Snapshot, table, pkg);
                // Runs after the snapshot, so the opener is included in the names it receives.
                BroadcastDrawers(st, table);
            }
            catch (Exception ex)
            {
                CartoPlugin.Log.LogError("talronor.carto: error al abrir un lienzo: " + ex);
            }
        }

        public static void RPC_Close(long sender, ZDOID table)
        {
            State st = Resolve(sender, table, create: false);
            // Names are rebroadcast only when the sender was actually subscribed.
            if (st != null && st.Subscribers.Remove(sender)) BroadcastDrawers(st, table);
        }

        public static void RPC_Ops(long sender, ZDOID table, ZPackage pkg)
        {
            try
            {
                State st = Resolve(sender, table, create: false);
                // Batches from peers that have not opened this canvas are dropped silently.
                if (st == null || !st.Subscribers.Contains(sender)) return;
                byte[] data = pkg.ReadByteArray();
                IReadOnlyList<Op> ops = Op.Deserialize(data, MaxOpsPerMessage);

                if (!st.Undo.TryGetValue(sender, out UndoStack stack))
                {
                    stack = new UndoStack();
                    st.Undo[sender] = stack;
                }
                var applied = new List<Op>();
                foreach (Op op in ops)
                {
                    // Patch ops are skipped from clients, and Clear only when allowed. Skipped ops
                    // are not forwarded either, so peers apply what the server applied.
                    if (op.Type == OpType.Patch) continue;
                    if (op.Type == OpType.Clear && !CartoPlugin.AllowClear.Value) continue;
                    // Apply with wantUndo: true returns the changes that the sender's undo stack
                    // needs.
                    stack.Push(op.Apply(st.Model, wantUndo: true));
                    applied.Add(op);
                }
                MarkChanged(st);

                // Forward the very same bytes — already validated as a whole — unless an op was
                // skipped.
                var copy = new ZPackage();
                // If nothing was skipped, the received bytes are forwarded as they are. Otherwise
                // only the applied ops are serialized again. For example, a batch of three with
                // one Patch is forwarded as two ops.
                copy.Write(applied.Count == ops.Count ? data : Op.Serialize(applied));
                foreach (long peer in Live(st))
                {
                    if (peer == sender) continue;            // it already has them
                    // One package is built once and sent to every other live peer.
                    CartoNet.ToPeer(peer, CartoNet.Apply, table, copy);
                }
            }
            catch (Exception ex)
            {
                CartoPlugin.Log.LogWarning("talronor.carto: operación de dibujo descartada de " + sender + ": " + ex.Message);
            }
        }

        public static void RPC_Undo(long sender, ZDOID table)
        {
            try
            {
                State st = Resolve(sender, table, create: false);
                // A sender without a stack has never had a batch applied here, or was pruned by
                // Live.
                if (st == null || !st.Undo.TryGetValue(sender, out UndoStack stack)) return;
                Changes popped = stack.Pop();
                if (popped == null) return;
                Op inverse = Op.Inverse(popped);
                inverse.Apply(st.Model, wantUndo: false);
                MarkChanged(st);

                var pkg = new ZPackage();
                // The inverse may carry a large area of pixels. When it is too large for one
                // message, every live peer, the sender included, gets the whole canvas as a
                // snapshot.
                byte[] data = Op.Serialize(new[] { inverse });
                if (data.Length > MaxMessageBytes)
                {
                    pkg.Write(global::Utils.Compress(st.Model.Pack()));
                    foreach (long peer in Live(st)) CartoNet.ToPeer(peer, CartoNet.Snapshot, table, pkg);
                    return;
                }
                pkg.Write(data);
                // The sender is included because the client does not revert anything locally when
                // it asks for an undo.
                foreach (long peer in Live(st)) CartoNet.ToPeer(peer, CartoNet.Apply, table, pkg);
            }
            catch (Exception ex)
            {
                CartoPlugin.Log.LogWarning("talronor.carto: no se pudo deshacer: " + ex.Message);
            }
        }

        /// <summary>
        /// Each change pushes LastChange forward, so a steady stream of strokes delays saving until
        /// five seconds pass without one.
        /// </summary>
        private static void MarkChanged(State st)
        {
            st.Dirty = true;
            st.LastChange = Time.time;
            st.LastUse = Time.time;
        }

        /// <summary>Subscribers that are still connected; others are forgotten.</summary>
        private static List<long> Live(State st)
        {
            var live = new List<long>();
            List<long> gone = null;
            foreach (long peer in st.Subscribers)
            {
                // The server's own session counts as alive even though it has no ZNetPeer, so a
                // hosting player stays subscribed.
                bool alive = peer == ZDOMan.GetSessionID() ||
                             (ZNet.instance != null && ZNet.instance.GetPeer(peer) != null);
                if (alive) live.Add(peer);
                else (gone ?? (gone = new List<long>())).Add(peer);
            }
            // Removal waits until after the loop because a HashSet cannot be changed while it is
            // enumerated.
            if (gone != null)
            {
                foreach (long peer in gone)
                {
                    st.Subscribers.Remove(peer);
                    st.Undo.Remove(peer);
                }
            }
            return live;
        }

        private static void BroadcastDrawers(State st, ZDOID table)
        {
            var names = new List<string>();
            List<long> live = Live(st);
            foreach (long peer in live)
            {
                string n = null;
                if (ZNet.instance != null)
                {
                    ZNetPeer p = ZNet.instance.GetPeer(peer);
                    // The host's own session has no peer entry, so its name comes from the local
                    // player.
                    n = p != null ? p.m_playerName
                        : (Player.m_localPlayer != null && peer == ZDOMan.GetSessionID() ? Player.m_localPlayer.GetPlayerName() : null);
                }
                // Commas inside names become spaces so the comma-joined list splits back
                // correctly; an unknown name shows as "?".
                names.Add(string.IsNullOrEmpty(n) ? "?" : n.Replace(",", " "));
            }
            string text = string.Join(",", names);
            foreach (long peer in live)
            {
                CartoNet.ToPeer(peer, CartoNet.Drawers, table, text);
            }
        }

        // ---- periodic: save the quiet, unload the forgotten ----

        public static void Tick()
        {
            if (!IsServer || Time.time < s_nextTick) return;
            s_nextTick = Time.time + 1f;

            List<string> drop = null;
            foreach (State st in s_states.Values)
            {
                if (st.Dirty && Time.time - st.LastChange >= SaveDelay) Save(st);
                // Live also prunes disconnected peers here. A canvas unloads only with no live
                // subscribers, nothing unsaved and more than 120 s since its last use.
                if (Live(st).Count == 0 && !st.Dirty && Time.time - st.LastUse > UnloadAfter)
                {
                    (drop ?? (drop = new List<string>())).Add(st.Key);
                }
            }
            if (drop != null)
            {
                // Keys are removed after the loop, since a dictionary cannot change while it is
                // enumerated.
                foreach (string key in drop) s_states.Remove(key);
            }
        }

        // ---- for the debug command ----

        public static IEnumerable<string> Status()
        {
            // Text for the debug command: one summary line, then one line per loaded canvas.
            yield return "talronor.carto servidor: " + s_states.Count + " lienzos en memoria, mesas reconocidas=" +
                         s_tableHashes.Count + ", carpeta=" + (ZNet.instance != null ? Folder() : "?");
            foreach (State st in s_states.Values)
            {
                yield return "  " + st.Key + ": " + st.Model.Width + "x" + st.Model.Height +
                             " dibujantes=" + st.Subscribers.Count + (st.Dirty ? " (sin guardar)" : string.Empty);
            }
        }
    }
}

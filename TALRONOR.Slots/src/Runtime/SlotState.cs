using TALRONOR.Slots.Core;

namespace TALRONOR.Slots.Runtime
{
    /// <summary>
    /// Runtime flags the patches share.
    /// </summary>
    internal static class SlotState
    {
        /// <summary>
        /// Clave con la que se sella un ítem equipado con el PlayerID de su dueño.
        /// </summary>
        public const string GraveSealKey = "talronor.slots.grave";

        /// <summary>Clave única del personaje con sus filas visibles.</summary>
        private const string RowsKey = "invrows";

        // Caché de una sola entrada; -1 obliga a releer.
        private static Player s_rowsFor;
        /// <summary>
        /// -1 means no value is cached.
        /// </summary>
        private static int s_rows = -1;

        public static Player Local => Player.m_localPlayer;

        /// <summary>
        /// Returns false when there is no local player.
        /// </summary>
        public static bool IsLocal(Humanoid h)
        {
            var me = Player.m_localPlayer;
            return me != null && h == me;
        }

        /// <summary>True si es el inventario del jugador local.</summary>
        public static bool IsPlayerInventory(Inventory inv)
        {
            var me = Player.m_localPlayer;
            return inv != null && me != null && inv == me.m_inventory;
        }

        /// <summary>Filas visibles del personaje, leídas de su clave única y cacheadas.</summary>
        public static int VisibleRows(Player p)
        {
            // Falls back to 4 rows for a null player; 4 is also used when the key is missing or
            // does not parse.
            if (p == null)
            {
                return 4;
            }

            // A single-entry cache keyed by the player reference; call InvalidateRows whenever the
            // stored row count may have changed.
            if (p == s_rowsFor && s_rows >= 0)
            {
                return s_rows;
            }

            int rows = 4;
            if (p.TryGetUniqueKeyValue(RowsKey, out string value) && int.TryParse(value, out int parsed))
            {
                // The stored value is clamped to 0..MaxRows.
                rows = SlotLayout.ClampRows(parsed);
            }

            s_rowsFor = p;
            s_rows = rows;
            return rows;
        }

        public static void InvalidateRows()
        {
            s_rowsFor = null;
            s_rows = -1;
        }

        /// <summary>La fila oculta del jugador local está viva: es el «modo de ranuras».</summary>
        public static bool HiddenRowActive(Inventory inv, out int visibleRows)
        {
            // Uses the local player's rows whatever inv is, so callers first check that inv is the
            // player inventory.
            visibleRows = VisibleRows(Player.m_localPlayer);
            // Slot mode holds exactly when the height is one more than the visible rows, e.g. 4
            // rows give a height of 5.
            return inv.m_height == visibleRows + 1;
        }

        /// <summary>Devuelve el estado que dejaría recién cargado el mod.</summary>
        public static void Reset()
        {
            InvalidateRows();
            Suspended = false;
            Internal = false;
            UpgradeCell = new Vector2i(-1, -1);
            PendingOldRows = PendingNewRows = -1;
        }

        /// <summary>
        /// Suspende el trabajo del mod sobre el inventario del jugador local.
        /// </summary>
        public static bool Suspended;

        /// <summary>
        /// Marca una pasada interna del mod, que la fila oculta deja pasar siempre.
        /// </summary>
        public static bool Internal;

        /// <summary>
        /// Celda de la fila oculta reservada para la mejora en curso, o (-1,-1).
        /// </summary>
        public static Vector2i UpgradeCell = new Vector2i(-1, -1);

        /// <summary>
        /// Filas visibles antes y después del cambio de tamaño en curso, o -1.
        /// </summary>
        public static int PendingOldRows = -1;
        public static int PendingNewRows = -1;
    }
}

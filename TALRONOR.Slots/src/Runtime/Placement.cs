using System.Collections.Generic;
using UnityEngine;
using TALRONOR.Slots.Core;

namespace TALRONOR.Slots.Runtime
{
    /// <summary>
    /// Colocar y reordenar ítems en la mochila: alto completo, recolocación de filas,
    /// búsqueda de huecos visibles, mover e intercambiar.
    /// </summary>
    internal static class Placement
    {
        /// <summary>
        /// Asegura que el alto de la mochila incluye las filas visibles y la fila oculta.
        /// </summary>
        public static void EnsureFullHeight(Player p)
        {
            if (p == null || p.m_inventory == null)
            {
                return;
            }

            // The height is recalculated from the visible rows every time; any other value is
            // overwritten and Changed is raised.
            int need = SlotLayout.FullHeight(SlotState.VisibleRows(p));
            if (p.m_inventory.m_height != need)
            {
                p.m_inventory.m_height = need;
                p.m_inventory.Changed();
            }
        }

        // ── Cambio de filas: recoloca y cuenta lo que cae ──

        /// <summary>
        /// Reordena la mochila al cambiar el número de filas visibles. Primero los ítems
        /// equipados y después el resto; los que tienen ranura prometida la conservan. Lo que
        /// no cabe se saca del alto de la mochila y se cuenta como caído.
        /// </summary>
        public static int Rebase(Player p, int oldRows, int newRows)
        {
            Inventory inv = p.m_inventory;
            List<ItemDrop.ItemData> system = inv.m_inventory;

            List<RebaseEntry> entries = new List<RebaseEntry>(system.Count);
            // Pass 0 adds equipped items and pass 1 the rest, so the planner sees equipped items
            // first, and entry Id keeps the index into m_inventory.
            for (int pass = 0; pass < 2; pass++)
            {
                for (int i = 0; i < system.Count; i++)
                {
                    ItemDrop.ItemData item = system[i];
                    if (item.m_equipped != (pass == 0))
                    {
                        continue;
                    }

                    // The position is read before any move, because the plan later rewrites
                    // m_gridPos for every item.
                    Vector2i g = item.m_gridPos;                // antes de mudarle la coordenada
                    // Prometido si su ranura está activa, lo acepta y está equipado o ya
                    // ocupaba esa misma ranura en la fila oculta.
                    SlotDefinition prom = SlotLayout.ForType(item.m_shared.m_itemType);
                    bool promised = prom != null && SlotLayout.IsEnabled(prom) && prom.Accepts(item)
                                    && (item.m_equipped || (g.y == oldRows && g.x == prom.Order));
                    entries.Add(new RebaseEntry
                    {
                        Id = i, X = g.x, Y = g.y,
                        SlotOrder = promised ? prom.Order : -1,
                        WasHidden = g.y == oldRows
                    });
                }
            }

            List<RebaseMove> plan = RebasePlanner.Plan(entries, inv.m_width, newRows);
            if (plan.Count == 0)
            {
                return 0;
            }

            int dropped = 0;
            foreach (RebaseMove m in plan)
            {
                ItemDrop.ItemData item = system[m.Id];
                if (m.Drop)
                {
                    // Dropped items get a row one below the full height, outside the grid, so the
                    // game no longer shows them in the inventory.
                    item.m_gridPos = new Vector2i(item.m_gridPos.x, SlotLayout.FullHeight(newRows) + 1);
                    dropped++;
                    SlotsPlugin.Log.LogWarning("talronor.slots: sin sitio para " + item.m_shared.m_name + " x" + item.m_stack
                        + " al pasar de " + oldRows + " a " + newRows + " filas; cae al suelo.");
                }
                else
                {
                    item.m_gridPos = new Vector2i(m.X, m.Y);
                }
            }

            inv.Changed();
            return dropped;
        }

        /// <summary>
        /// Una celda visible libre para ese ítem: desde arriba si el juego lo pone arriba,
        /// desde abajo en otro caso. (-1,-1) si todas las visibles están ocupadas.
        /// </summary>
        public static Vector2i FreeVisibleCell(Inventory inv, int visibleRows, ItemDrop.ItemData forItem)
        {
            // A null forItem searches from the bottom up.
            bool top = forItem != null && inv.TopFirst(forItem);
            if (top)
            {
                for (int y = 0; y < visibleRows; y++)
                {
                    for (int x = 0; x < inv.m_width; x++)
                    {
                        if (inv.GetItemAt(x, y) == null)
                        {
                            return new Vector2i(x, y);
                        }
                    }
                }
            }
            else
            {
                // The bottom-up search still scans each row left to right.
                for (int y = visibleRows - 1; y >= 0; y--)
                {
                    for (int x = 0; x < inv.m_width; x++)
                    {
                        if (inv.GetItemAt(x, y) == null)
                        {
                            return new Vector2i(x, y);
                        }
                    }
                }
            }

            return new Vector2i(-1, -1);
        }

        // ─────── Movimientos dentro de la mochila ───────

        /// <summary>
        /// Mueve un ítem a otra celda y avisa a la mochila del cambio.
        /// </summary>
        public static void Move(Inventory inv, ItemDrop.ItemData item, Vector2i to)
        {
            // The cell is not checked; callers must make sure it is free or within the grid.
            item.m_gridPos = to;
            inv.Changed();
        }

        /// <summary>Intercambio de celdas entre dos ítems, avisando del cambio.</summary>
        public static void Swap(Inventory inv, ItemDrop.ItemData a, ItemDrop.ItemData b)
        {
            Vector2i posA = a.m_gridPos;
            a.m_gridPos = b.m_gridPos;
            b.m_gridPos = posA;
            inv.Changed();
        }
    }
}

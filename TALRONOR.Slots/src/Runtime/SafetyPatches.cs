using HarmonyLib;
using TALRONOR.Core.Ui;
using TALRONOR.Slots.Core;

namespace TALRONOR.Slots.Runtime
{
    /// <summary>
    /// Harmony patches that keep the hidden row of the local player's inventory holding only slot
    /// items, and keep that row from being lost when the grid height changes.
    /// </summary>
    internal static class SafetyPatches
    {
        /// <summary>
        /// The set of patch classes to apply; a patch class left out of this list is not applied
        /// through it.
        /// </summary>
        public static readonly System.Type[] Classes =
        {
            typeof(SetInventorySizePatch), typeof(DropInvalidItemsPatch),
            typeof(OnSpawnedPatch), typeof(LoadPatch), typeof(TombStonePatch),
            typeof(FindEmptySlotPatch), typeof(GetEmptySlotsPatch), typeof(HaveEmptySlotPatch),
            typeof(CanAddItemPatch), typeof(AddItemAtPatch), typeof(AddItemPosPatch),
            typeof(GridDropGuard), typeof(UpgradeInHiddenRow)
        };

        // --- Tamaño del inventario ------------------------------------------------

        /// <summary>
        /// Ítems en filas visibles.
        /// </summary>
        private static int VisibleCount(Inventory inv, int visibleRows)
        {
            // Only items above the hidden row are counted. Example: with 4 visible rows, items at
            // y=0, 3 and 4 give 2.
            int count = 0;
            var grid = inv.m_inventory;
            for (int i = 0; i < grid.Count; i++)
            {
                if (grid[i].m_gridPos.y < visibleRows)
                {
                    count++;
                }
            }
            return count;
        }

        /// <summary>
        /// Decides whether an item may be placed at (x,y). It returns true, letting the game
        /// proceed, for other inventories, when slot mode is off, and for every row except the
        /// hidden one.
        /// </summary>
        internal static bool AllowHiddenRow(Inventory inv, ItemDrop.ItemData item, int x, int y, bool skip)
        {
            if (!SlotState.IsPlayerInventory(inv) || !SlotState.HiddenRowActive(inv, out int vis) || y != vis)
            {
                return true;
            }

            // Las pasadas internas (cambio de tamaño, borrado) pasan siempre.
            if (skip || SlotState.Internal)
            {
                return true;
            }

            // Una celda ocupada de la fila oculta no admite otro ítem.
            if (inv.GetItemAt(x, y) != null)
            {
                return false;
            }

            // La celda reservada para la mejora en curso queda libre para ella.
            if (SlotState.UpgradeCell.x == x && SlotState.UpgradeCell.y == y)
            {
                return true;
            }

            // Only an enabled slot whose type matches the item may take the cell, so disabled
            // columns and wrong types are refused.
            var slot = SlotLayout.SlotAt(new Vector2i(x, y), vis);
            if (slot == null || !slot.Accepts(item))
            {
                return false;
            }

            // Solo entra en una ranura un ítem sellado con el PlayerID del jugador local.
            if (item.m_customData != null
                && item.m_customData.TryGetValue(SlotState.GraveSealKey, out string graveOwner))
            {
                // With no local player, a sealed item is refused.
                var me = Player.m_localPlayer;
                return me != null && graveOwner == me.GetPlayerID().ToString();
            }

            // An unsealed item is refused here even when its type fits the slot.
            return false;
        }

        /// <summary>
        /// Clave de la copia de las ranuras que se borra al cargar el personaje.
        /// </summary>
        private const string BackupKey = "talronor.slots.backup";

        // --- Tamaño del inventario ------------------------------------------------

        /// <summary>
        /// Limita las filas a <c>RowCap.MaxRows</c> y anota el alto anterior y el nuevo
        /// para <see cref="DropInvalidItemsPatch"/>.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.SetInventorySize), new System.Type[] { typeof(int) })]
        internal static class SetInventorySizePatch
        {
            // Runs first so the cap and the pending rows are set before any other prefix sees the
            // row count.
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance, ref int rows)
            {
                if (!SlotState.IsLocal(__instance))
                {
                    return;
                }

                // Example: with a cap of 6 and a request for 8 rows, OnTrimmed gets (8, 6) and the
                // call goes on with 6.
                int cap = RowCap.MaxRows(__instance);
                if (rows > cap)
                {
                    RowCap.OnTrimmed(__instance, rows, cap);
                    rows = cap;
                }

                // Old and new visible rows are kept for DropInvalidItemsPatch while the resize
                // runs; both are -1 at any other time.
                SlotState.PendingOldRows = SlotState.VisibleRows(__instance);
                SlotState.PendingNewRows = SlotLayout.ClampRows(rows);
            }

            // A finalizer runs even if SetInventorySize throws, so the pending rows are always
            // cleared and the cache dropped.
            [HarmonyFinalizer]
            private static void Finalizer(Player __instance)
            {
                if (!SlotState.IsLocal(__instance))
                {
                    return;
                }

                SlotState.PendingOldRows = SlotState.PendingNewRows = -1;
                SlotState.InvalidateRows();

                // Rehacer el alto también aquí.
                Placement.EnsureFullHeight(__instance);
            }
        }

        // --- Soltar lo que no cabe ------------------------------------------------

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropInvalidItems))]
        internal static class DropInvalidItemsPatch
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Humanoid __instance)
            {
                // Only the local player's inventory is rebased.
                var p = __instance as Player;
                if (p == null || !SlotState.IsLocal(p))
                {
                    return;
                }

                // Los ítems se recolocan en la nueva retícula antes de que vanilla suelte
                // lo que queda fuera.
                int to = SlotState.PendingNewRows >= 0 ? SlotState.PendingNewRows : SlotState.VisibleRows(p);
                // With no resize in progress both ends equal the current rows, so Rebase only
                // repacks in place.
                int from = SlotState.PendingOldRows >= 0 ? SlotState.PendingOldRows : to;
                int missing = Placement.Rebase(p, from, to);

                // El alto vuelve a incluir la fila oculta.
                p.m_inventory.m_height = to + 1;

                // A positive result from Rebase is reported to the player.
                if (missing > 0)
                {
                    SlotsPlugin.Message(p, "$talronor_slots_rows_dropped", missing);
                }
            }
        }

        // --- Carga tardía del personaje -------------------------------------------

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned), new System.Type[] { typeof(bool) })]
        internal static class OnSpawnedPatch
        {
            [HarmonyPostfix]
            private static void Postfix(Player __instance)
            {
                if (!SlotState.IsLocal(__instance))
                {
                    return;
                }

                // The cache is dropped so VisibleRows rereads the character's key after spawning.
                SlotState.InvalidateRows();
                // Lifts the suspension set by LoadPatch.
                SlotState.Suspended = false;
                RowCap.Enforce(__instance, "aparición");
                Placement.EnsureFullHeight(__instance);
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Load), new System.Type[] { typeof(ZPackage) })]
        internal static class LoadPatch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance)
            {
                if (SlotState.IsLocal(__instance))
                {
                    // Suspended stays set until OnSpawned clears it.
                    SlotState.Suspended = true;
                    SlotState.InvalidateRows();
                }
            }

            // A finalizer, so the height is rebuilt and the backup removed even if Load throws.
            [HarmonyFinalizer]
            private static void Finalizer(Player __instance)
            {
                if (!SlotState.IsLocal(__instance))
                {
                    return;
                }

                SlotState.InvalidateRows();
                Placement.EnsureFullHeight(__instance);

                // La copia se borra en cuanto el personaje se carga, leída o no.
                __instance.m_customData.Remove(BackupKey);
            }
        }

        // --- Tumbas ---------------------------------------------------------------

        /// <summary>
        /// Suspende el mod mientras se crea la tumba y sella antes los ítems equipados
        /// en las ranuras con el PlayerID de su dueño.
        /// </summary>
        [HarmonyPatch(typeof(Player), nameof(Player.CreateTombStone))]
        internal static class TombStonePatch
        {
            [HarmonyPrefix]
            private static void Prefix(Player __instance)
            {
                if (!SlotState.IsLocal(__instance))
                {
                    return;
                }

                // Nada del mod puede correr mientras se crea la tumba.
                SlotState.Suspended = true;

                // The PlayerID is stored as a decimal string; AllowHiddenRow compares it in the
                // same form.
                string me = __instance.GetPlayerID().ToString();

                // El sello decide después qué ítem puede volver a una ranura.
                foreach (var slot in SlotLayout.All)
                {
                    var item = slot.Equipped(__instance);
                    // An item with no custom data is not sealed, so it will later be refused by
                    // the hidden row.
                    if (item != null && item.m_customData != null)
                    {
                        item.m_customData[SlotState.GraveSealKey] = me;
                    }
                }
            }

            [HarmonyFinalizer]
            private static void Finalizer(Player __instance)
            {
                // Cleared in a finalizer so a throw in CreateTombStone cannot leave the mod
                // suspended.
                if (SlotState.IsLocal(__instance))
                {
                    SlotState.Suspended = false;
                }
            }
        }

        // --- La fila oculta no es un hueco real -----------------------------------
        //
        // Con la fila oculta activa, FindEmptySlot solo busca en las filas visibles.
        // Si no encuentra hueco y hay una celda de mejora reservada y libre, la ofrece.

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.FindEmptySlot), new System.Type[] { typeof(bool) })]
        internal static class FindEmptySlotPatch
        {
            // __state holds the original height, or -1 when the height was not changed.
            [HarmonyPrefix]
            private static void Prefix(Inventory __instance, out int __state)
            {
                __state = -1;
                if (SlotState.IsPlayerInventory(__instance) && SlotState.HiddenRowActive(__instance, out var vis))
                {
                    __state = __instance.m_height;
                    // Lowering the height to vis makes the game's search skip the hidden row.
                    __instance.m_height = vis;
                }
            }

            [HarmonyPostfix]
            private static void Postfix(Inventory __instance, int __state, ref Vector2i __result)
            {
                Vector2i cell = SlotState.UpgradeCell;
                // The reserved upgrade cell is offered only when the game found nothing (x < 0)
                // and that cell is still empty.
                if (__state >= 0 && __result.x < 0 && cell.x >= 0 && __instance.GetItemAt(cell.x, cell.y) == null)
                {
                    __result = cell;
                }
            }

            [HarmonyFinalizer]
            private static void Finalizer(Inventory __instance, int __state)
            {
                // Restores the height even if FindEmptySlot throws; without this the hidden row
                // would stay cut off.
                if (__state >= 0)
                {
                    __instance.m_height = __state;
                }
            }
        }

        // Al mejorar un ítem que está en la fila oculta, su celda queda reservada
        // (UpgradeCell) mientras dura DoCrafting para que el resultado pueda ocuparla.
        // Si el ítem estaba equipado, el resultado se vuelve a equipar al terminar.
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        internal static class UpgradeInHiddenRow
        {
            [HarmonyPrefix]
            private static void Prefix(InventoryGui __instance, Player player, out bool __state)
            {
                __state = false;

                // A null m_craftUpgradeItem means a plain craft, not an upgrade.
                ItemDrop.ItemData source = __instance.m_craftUpgradeItem;
                if (source == null || !SlotState.IsLocal(player)) return;

                if (!SlotState.HiddenRowActive(player.m_inventory, out int vis)) return;

                // Only an item still sitting in this inventory's hidden row reserves its cell.
                if (source.m_gridPos.y == vis && player.m_inventory.ContainsItem(source))
                {
                    SlotState.UpgradeCell = source.m_gridPos;
                    // __state records whether the source item was equipped.
                    __state = source.m_equipped;
                }
            }

            [HarmonyFinalizer]
            private static void Finalizer(Player player, bool __state)
            {
                Vector2i cell = SlotState.UpgradeCell;
                // The reservation is cleared before any early return, so it never outlives the
                // craft.
                SlotState.UpgradeCell = new Vector2i(-1, -1);
                if (cell.x < 0 || !SlotState.IsLocal(player)) return;

                var item = player.m_inventory.GetItemAt(cell.x, cell.y);
                // The result is re-equipped only if the source was equipped and the result is not
                // already equipped.
                if (item != null && __state && !item.m_equipped)
                {
                    player.EquipItem(item, false);
                }
            }
        }

        // Ningún ítem se suelta con el ratón en la fila oculta ni se arrastra desde ella.
        [HarmonyPatch(typeof(InventoryGrid), nameof(InventoryGrid.DropItem))]
        internal static class GridDropGuard
        {
            [HarmonyPrefix]
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(InventoryGrid __instance, Inventory fromInventory,
                                       ItemDrop.ItemData item, Vector2i pos, ref bool __result)
            {
                Player player = Player.m_localPlayer;
                if (player == null || SlotState.Internal || item == null
                    || !SlotState.HiddenRowActive(player.m_inventory, out int vis))
                {
                    return true;
                }

                // Se rechaza si el destino o el origen está en la fila oculta.
                bool toSlot = __instance.GetInventory() == player.m_inventory && pos.y == vis;
                bool fromSlot = fromInventory == player.m_inventory && item.m_gridPos.y == vis;
                // Drags that stay within the visible rows are left to the game.
                if (!toSlot && !fromSlot)
                {
                    return true;
                }

                // Reports failure and skips the game's DropItem.
                __result = false;
                return false;
            }
        }

        // --- Hueco en la fila oculta y cabida visible -----------------------------

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.GetEmptySlots))]
        internal static class GetEmptySlotsPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Inventory __instance, ref int __result)
            {
                if (!SlotState.IsPlayerInventory(__instance) || !SlotState.HiddenRowActive(__instance, out int vis))
                {
                    return true;
                }

                // Example: width 8, 4 visible rows and 30 visible items give 2 empty cells.
                __result = SlotMath.EmptyVisible(__instance.m_width, vis, VisibleCount(__instance, vis));
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.HaveEmptySlot))]
        internal static class HaveEmptySlotPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Inventory __instance, ref bool __result)
            {
                if (!SlotState.IsPlayerInventory(__instance) || !SlotState.HiddenRowActive(__instance, out int vis))
                {
                    return true;
                }

                // Hidden-row cells never count as empty space.
                __result = SlotMath.EmptyVisible(__instance.m_width, vis, VisibleCount(__instance, vis)) > 0;
                return false;
            }
        }

        /// <summary>Cabida contando solo las filas visibles.</summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.CanAddItem), new System.Type[] { typeof(ItemDrop.ItemData), typeof(int) })]
        internal static class CanAddItemPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, int stack, ref bool __result)
            {
                if (item == null || !SlotState.IsPlayerInventory(__instance)
                    || !SlotState.HiddenRowActive(__instance, out int vis))
                {
                    return true;
                }

                // A stack of zero or less means the item's whole stack.
                if (stack <= 0)
                {
                    stack = item.m_stack;
                }

                // Capacity counts free stack space plus empty visible cells only.
                int empty = SlotMath.EmptyVisible(__instance.m_width, vis, VisibleCount(__instance, vis));
                __result = SlotMath.CanAdd(
                    __instance.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel),
                    empty, item.m_shared.m_maxStackSize, stack);
                return false;
            }
        }

        // --- Posicionamiento en la fila oculta ------------------------------------

        /// <summary>
        /// Toda inserción en una celda de la fila oculta pasa por <see cref="AllowHiddenRow"/>.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new System.Type[]
        {
            typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int), typeof(bool)
        })]
        internal static class AddItemAtPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item,
                                       int x, int y, bool skipValidPositionCheck, ref bool __result)
            {
                // A null item is passed on to the game unchecked.
                if (item == null || AllowHiddenRow(__instance, item, x, y, skipValidPositionCheck))
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.AddItem), new System.Type[] { typeof(ItemDrop.ItemData), typeof(Vector2i) })]
        internal static class AddItemPosPatch
        {
            [HarmonyPrefix]
            private static bool Prefix(Inventory __instance, ItemDrop.ItemData item, Vector2i pos, ref bool __result)
            {
                // This overload has no skip flag, so the hidden-row check always applies.
                if (item == null || AllowHiddenRow(__instance, item, pos.x, pos.y, false))
                {
                    return true;
                }

                __result = false;
                return false;
            }
        }
    }
}

using System;
using HarmonyLib;
using UnityEngine;
using TALRONOR.Slots.Core;

namespace TALRONOR.Slots.Runtime
{
    /// <summary>
    /// Resolución del arrastre hacia y desde la fila oculta de ranuras. El prefijo va a
    /// prioridad 600 y sólo interviene cuando el destino o el origen es una celda de esa
    /// fila en la mochila del jugador local; en cualquier otro caso deja hacer al juego.
    ///
    /// Las operaciones llevan el bit interno para que los parches generales las ignoren.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), nameof(InventoryGui.OnSelectedItem))]
    internal static class DragResolver
    {
        /// <summary>
        /// Priority 600 puts this prefix before lower-priority prefixes on the same method, so
        /// those never see a drag this one handles and cancels by returning false.
        /// </summary>
        [HarmonyPrefix, HarmonyPriority(600)]
        private static bool Prefix(InventoryGui __instance, InventoryGrid grid, Vector2i pos)
        {
            // Nothing being dragged, or no target grid, means this is a pick-up click rather than
            // a drop, so the game keeps it.
            if (__instance.m_dragGo == null || grid == null)
            {
                return true;
            }

            Player player = Player.m_localPlayer;
            if (player == null || player.IsTeleporting())
            {
                return true;
            }

            Inventory playerInv = player.m_inventory;
            // playerRows is the index of the hidden row, which also equals the count of visible
            // rows above it.
            if (!SlotState.HiddenRowActive(playerInv, out int playerRows))
            {
                return true;
            }

            ItemDrop.ItemData drag = __instance.m_dragItem;
            Inventory from = __instance.m_dragInventory;
            if (drag == null || from == null)
            {
                return true;
            }

            Inventory to = grid.GetInventory();
            // Both checks are by reference, so a drop onto a chest grid with the same row number
            // is never taken for a slot.
            bool intoPlayer = ReferenceEquals(to, playerInv) && pos.y == playerRows;
            bool outOfPlayer = ReferenceEquals(from, playerInv) && drag.m_gridPos.y == playerRows;

            // Ni destino ni origen en la fila de ranuras: lo hace el juego.
            if (!intoPlayer && !outOfPlayer)
            {
                return true;
            }

            // The dragged item may have left its inventory while held; the drag is cleared and the
            // click consumed so that the game never acts on an item that is gone.
            if (!from.ContainsItem(drag))
            {
                __instance.SetupDragItem(null, null, 1);
                return false;
            }

            bool placed;
            try
            {
                // When both intoPlayer and outOfPlayer hold, the drag runs from slot to slot and
                // IntoSlot handles it.
                placed = intoPlayer
                    ? IntoSlot(player, playerInv, playerRows, from, drag, pos)
                    : OutOfSlot(player, playerInv, playerRows, to, drag, pos);
            }
            catch (Exception e)
            {
                SlotsPlugin.Log.LogError("talronor.slots: error al mover " + drag.m_shared.m_name + ": " + e);
                placed = false;
            }
            finally
            {
                // Resetting the internal flag in finally stops an exception raised inside a
                // flagged move from leaving general patches muted for later operations.
                SlotState.Internal = false;
            }

            if (placed)
            {
                __instance.m_moveItemEffects.Create(__instance.transform.position, Quaternion.identity);
                __instance.SetupDragItem(null, null, 1);
                __instance.UpdateCraftingPanel(false);
            }

            // False is returned even when nothing was placed, so a rejected drop leaves the item
            // on the cursor instead of letting the game place it in the hidden row.
            return false;
        }

        // ── hueco → ranura ──

        /// <summary>
        /// Suelta un ítem de cualquier sitio sobre una ranura propia. Si la ranura no
        /// acepta el ítem no se toca nada y se avisa.
        /// </summary>
        private static bool IntoSlot(Player p, Inventory pinv, int v, Inventory from,
                                     ItemDrop.ItemData drag, Vector2i pos)
        {
            // Null means the target cell is a reserved gap in the row, not a slot.
            SlotDefinition slot = SlotLayout.SlotAt(pos, v);
            if (ReferenceEquals(from, pinv) && drag.m_gridPos.x == pos.x && drag.m_gridPos.y == pos.y)
            {
                return true;                                    // el mismo hueco
            }

            if (slot == null)                                   // hueco reservado
            {
                return false;
            }

            if (!slot.Accepts(drag))
            {
                SlotsPlugin.Message(p, "$talronor_slots_wrong_type", slot.NameToken);
                return false;
            }

            ItemDrop.ItemData cell = pinv.GetItemAt(pos.x, pos.y);

            if (ReferenceEquals(from, pinv))
            {
                // A drag from one slot to another is refused because each slot accepts its own
                // type.
                if (drag.m_gridPos.y == v)                      // de otra ranura
                {
                    return false;
                }

                if (cell == null)
                {
                    Placement.Move(pinv, drag, pos);
                }
                else
                {
                    // The item swapped out of the slot drops any pending equip action so that it
                    // is not equipped again after it leaves.
                    p.RemoveEquipAction(cell);
                    Placement.Swap(pinv, drag, cell);
                }

                Equip(p, drag);
                return true;
            }

            if (cell == null)
            {
                // The internal flag is set only around MoveItemToThis, so the general patches let
                // this move through to a hidden-row cell.
                SlotState.Internal = true;
                bool ok = pinv.MoveItemToThis(from, drag, drag.m_stack, pos.x, pos.y);
                SlotState.Internal = false;
                if (!ok)
                {
                    return false;
                }

                // The item is read back from the cell because MoveItemToThis may place a different
                // instance than drag.
                Equip(p, pinv.GetItemAt(pos.x, pos.y));
                return true;
            }

            // Source is a chest and the slot holds an item, so the slot item goes to the chest
            // cell and drag enters the slot.
            return CrossSwap(p, pinv, from, cell, drag, pos, drag.m_gridPos);
        }

        // ── ranura → hueco o contenedor ──

        private static bool OutOfSlot(Player p, Inventory pinv, int v, Inventory to,
                                      ItemDrop.ItemData drag, Vector2i pos)
        {
            SlotDefinition slot = SlotLayout.SlotAt(drag.m_gridPos, v);
            ItemDrop.ItemData under = to.GetItemAt(pos.x, pos.y);

            // Lo que haya en el hueco de destino entra en la ranura: si no la acepta, no se toca nada.
            if (under != null && (slot == null || !slot.Accepts(under)))
            {
                SlotsPlugin.Message(p, "$talronor_slots_swap_blocked", under.m_shared.m_name,
                    slot != null ? slot.NameToken : "?");
                return false;
            }

            if (ReferenceEquals(to, pinv))                      // bajar a la parte visible de la mochila
            {
                // Only visible cells are valid targets; a drop onto another hidden-row cell is
                // refused here.
                if (pos.y >= v || pos.x < 0 || pos.x >= pinv.m_width)
                {
                    return false;
                }

                if (under == null)
                {
                    p.RemoveEquipAction(drag);
                    p.UnequipItem(drag, false);
                    Placement.Move(pinv, drag, pos);
                }
                else
                {
                    p.RemoveEquipAction(drag);
                    p.RemoveEquipAction(under);
                    Placement.Swap(pinv, drag, under);
                    Equip(p, under);
                }

                return true;
            }

            // Fuera de la mochila
            if (under == null)
            {
                // Unequip must run before the item leaves the inventory; if the move then fails,
                // the earlier equip state is put back.
                bool wasEquipped = drag.m_equipped;
                p.RemoveEquipAction(drag);
                p.UnequipItem(drag, false);
                if (to.MoveItemToThis(pinv, drag, drag.m_stack, pos.x, pos.y))
                {
                    return true;
                }

                if (wasEquipped)
                {
                    p.EquipItem(drag, false);
                }

                return false;
            }

            return CrossSwap(p, pinv, to, drag, under, drag.m_gridPos, pos);
        }

        // ── intercambio entre la mochila y otro contenedor ──

        /// <summary>
        /// Intercambia un ítem de ranura con uno de otro contenedor: primero se saca el
        /// entrante del contenedor y, si algún paso falla, cada ítem vuelve a donde estaba.
        /// </summary>
        private static bool CrossSwap(Player p, Inventory pinv, Inventory chest,
                                      ItemDrop.ItemData leaving, ItemDrop.ItemData entering,
                                      Vector2i slotPos, Vector2i chestPos)
        {
            // The leaving item is unequipped first so it can be moved into the chest; Restore
            // re-equips it only if it is still in the player inventory.
            bool wasEquipped = leaving.m_equipped;
            p.RemoveEquipAction(leaving);
            p.UnequipItem(leaving, false);

            // Taking the entering item out of the chest first frees chestPos to receive the
            // leaving item.
            if (!chest.RemoveItem(entering))
            {
                Restore(p, leaving, wasEquipped);
                return false;
            }

            if (!chest.MoveItemToThis(pinv, leaving, leaving.m_stack, chestPos.x, chestPos.y))
            {
                PutBack(p, chest, entering, chestPos);
                Restore(p, leaving, wasEquipped);
                return false;
            }

            SlotState.Internal = true;
            // The flag is required because slotPos lies in the hidden row.
            bool ok = pinv.AddItem(entering, entering.m_stack, slotPos.x, slotPos.y);
            SlotState.Internal = false;
            if (!ok)
            {
                SlotsPlugin.Log.LogWarning("talronor.slots: no se pudo poner " + entering.m_shared.m_name + " en la ranura; se devuelve.");
                // The leaving item has already gone into the chest, so the exchange is reported as
                // done and the entering item only needs a home; (-1,-1) skips trying a fixed cell.
                PutBack(p, chest, entering, new Vector2i(-1, -1));
                return true;
            }

            Equip(p, pinv.GetItemAt(slotPos.x, slotPos.y));
            return true;
        }

        private static void Restore(Player p, ItemDrop.ItemData item, bool wasEquipped)
        {
            if (wasEquipped && p.m_inventory.ContainsItem(item))
            {
                p.EquipItem(item, false);
            }
        }

        private static void PutBack(Player p, Inventory chest, ItemDrop.ItemData item, Vector2i cell)
        {
            // A stack of zero or less is not put back anywhere and is not dropped.
            if (item.m_stack <= 0)
            {
                return;
            }

            if (cell.x >= 0 && chest.AddItem(item, item.m_stack, cell.x, cell.y))
            {
                return;
            }

            // Fallback order is any free chest cell, then any free player cell, then the ground in
            // front of the player.
            if (chest.AddItem(item) || p.m_inventory.AddItem(item))
            {
                return;
            }

            SlotsPlugin.Log.LogWarning("talronor.slots: " + item.m_shared.m_name + " no cabía en ningún sitio; se deja en el suelo.");
            ItemDrop.DropItem(item, item.m_stack, p.transform.position + p.transform.forward + Vector3.up, p.transform.rotation);
        }

        /// <summary>
        /// Un ítem sin tiempo de equipo se equipa al momento; uno con espera se encola
        /// como acción de equipo, salvo que ya lo esté.
        /// </summary>
        internal static void Equip(Player p, ItemDrop.ItemData item)
        {
            if (item == null || p.IsItemEquiped(item))
            {
                return;
            }

            // A duration of zero or less equips at once; otherwise the equip is queued, and a
            // check against queuing twice prevents duplicate actions.
            if (item.m_shared.m_equipDuration <= 0f)
            {
                p.EquipItem(item, true);
            }
            else if (!p.IsEquipActionQueued(item))
            {
                p.QueueEquipAction(item);
            }
        }
    }
}

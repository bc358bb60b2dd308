using System.Collections.Generic;
using UnityEngine;
using TALRONOR.Slots.Core;

namespace TALRONOR.Slots.Runtime
{
    /// <summary>
    /// Vigilante barato: devuelve a su ranura el ítem equipado que se ha descolocado y saca
    /// a la parte visible lo que haya caído en una ranura que no le toca o en un hueco
    /// reservado. Si no hay sitio, avisa.
    /// </summary>
    internal static class Reconciler
    {
        /// <summary>
        /// Keys are item references, so an item is tracked only for as long as the same instance
        /// exists.
        /// </summary>
        private static readonly Dictionary<ItemDrop.ItemData, float> s_cooldown =
            new Dictionary<ItemDrop.ItemData, float>();
        private static float s_nextStuckWarning;

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            if (p == null || SlotState.Suspended || p.IsDead() || p.m_isLoading
                || !SlotsPlugin.IsConfigReady)
            {
                return;
            }

            Inventory inv = p.m_inventory;
            if (!SlotState.HiddenRowActive(inv, out int v))
            {
                // The height may have been lowered elsewhere, which hides the row; it is restored
                // once and checked again before giving up.
                Placement.EnsureFullHeight(p);              // ¿alguien ha bajado el alto?
                if (!SlotState.HiddenRowActive(inv, out v))
                {
                    return;
                }
            }

            // Hasta tres pasadas en el mismo tick, mientras alguna cambie algo.
            for (int pass = 0; pass < 3; pass++)
            {
                if (!Pass(p, inv, v))
                {
                    break;
                }
            }
        }

        public static void Forget()
        {
            s_cooldown.Clear();
        }

        private static bool Pass(Player p, Inventory inv, int v)
        {
            bool changed = false;

            // Cada ranura: que su ítem equipado esté en ella.
            foreach (SlotDefinition slot in SlotLayout.All)
            {
                Vector2i cell = SlotLayout.CellOf(slot, v);
                ItemDrop.ItemData under = inv.GetItemAt(cell.x, cell.y);

                // Una ranura apagada en el .cfg no vigila nada: lo que haya allí se
                // recoloca como cualquier otro oculto.
                if (!SlotLayout.IsEnabled(slot))
                {
                    changed |= under != null && Evict(p, inv, v, under, false);
                    continue;
                }

                ItemDrop.ItemData worn = slot.Equipped(p);
                // The seal is removed once the item is worn in its slot, because it has reached
                // its goal.
                if (under != null && ReferenceEquals(worn, under))
                {
                    ClearSeal(under);
                    continue;
                }

                if (under != null && p.IsEquipActionQueued(under))   // acción de equipo pendiente: no nos metamos
                {
                    continue;
                }

                // Only a worn item sitting in the visible area is pulled into its slot; one worn
                // from a different row or absent from the inventory stays put.
                if (worn != null && inv.ContainsItem(worn) && worn.m_gridPos.y < v)
                {
                    if (under == null)
                    {
                        Placement.Move(inv, worn, cell);
                    }
                    else
                    {
                        Placement.Swap(inv, worn, under);           // el otro pasa al hueco del equipado
                    }

                    changed = true;
                    continue;
                }

                if (under == null || OnCooldown(under))
                {
                    continue;
                }

                if (!slot.Accepts(under))                           // no le corresponde: fuera
                {
                    changed |= Evict(p, inv, v, under, false);
                    continue;
                }

                // Ítem sellado de la propia tumba en su ranura: se equipa y se quita el sello.
                if (IsOwnGraveSeal(p, under))
                {
                    if (p.EquipItem(under, false))
                    {
                        ClearSeal(under);
                        changed = true;
                    }
                    else if (NeverEquipable(under))
                    {
                        ClearSeal(under);                            // no equipable nunca
                        changed = true;
                    }
                    else
                    {
                        Cooldown(under);                             // se reintenta más tarde
                    }

                    continue;
                }

                // An accepted but unequipped, unsealed item does not stay in the slot; if no room
                // exists it may be equipped to keep it there.
                changed |= Evict(p, inv, v, under, true);
            }

            // Los huecos reservados no acogen: lo que caiga ahí va al área visible.
            for (int x = 0; x < inv.m_width; x++)
            {
                if (!SlotLayout.IsReservedCell(new Vector2i(x, v), v))
                {
                    continue;
                }

                ItemDrop.ItemData item = inv.GetItemAt(x, v);
                if (item != null && !OnCooldown(item))
                {
                    changed |= Evict(p, inv, v, item, false);
                }
            }

            return changed;
        }

        /// <summary>
        /// Lleva el ítem a una celda visible libre. Si no hay, lo pone en cooldown y, si se
        /// pide, intenta equiparlo; si no, avisa (como mucho cada 30 segundos).
        /// </summary>
        private static bool Evict(Player p, Inventory inv, int v, ItemDrop.ItemData item, bool reequipIfFull)
        {
            Vector2i a = Placement.FreeVisibleCell(inv, v, item);
            if (a.x >= 0)
            {
                Placement.Move(inv, item, a);
                return true;
            }

            Cooldown(item);
            // Equipping keeps the item lawfully in its slot when the visible area has no free
            // cell.
            if (reequipIfFull && !item.m_equipped && p.EquipItem(item, false))
            {
                SlotsPlugin.Message(p, "$talronor_slots_inventory_full");
                return true;
            }

            // The warning is shared by all items, so at most one message appears every 30 seconds.
            if (Time.unscaledTime >= s_nextStuckWarning)
            {
                s_nextStuckWarning = Time.unscaledTime + 30f;
                SlotsPlugin.Message(p, "$talronor_slots_stuck", item.m_shared.m_name);
            }

            return false;
        }

        /// <summary>
        /// Un ítem que no se puede equipar jamás —roto del todo, de un contenido no
        /// instalado, o de un nivel de mundo más bajo— no debe dar vueltas por las ranuras.
        /// </summary>
        private static bool NeverEquipable(ItemDrop.ItemData item)
        {
            ItemDrop.ItemData.SharedData s = item.m_shared;
            if (s.m_useDurability && item.m_durability <= 0f)
            {
                return true;
            }

            if (!string.IsNullOrEmpty(s.m_dlc)
                && (DLCMan.instance == null || !DLCMan.instance.IsDLCInstalled(s.m_dlc)))
            {
                return true;
            }

            // The world-level rule applies only to Utility and Trinket items, and only when the
            // world level is above zero.
            return Game.m_worldLevel > 0
                && item.m_worldLevel < Game.m_worldLevel
                && (s.m_itemType == ItemDrop.ItemData.ItemType.Utility
                    || s.m_itemType == ItemDrop.ItemData.ItemType.Trinket);
        }

        private static bool IsOwnGraveSeal(Player p, ItemDrop.ItemData item)
        {
            return item.m_customData != null
                   && item.m_customData.TryGetValue(SlotState.GraveSealKey, out string id)
                   && id == p.GetPlayerID().ToString();
        }

        private static void ClearSeal(ItemDrop.ItemData item)
        {
            if (item.m_customData != null)
            {
                item.m_customData.Remove(SlotState.GraveSealKey);
            }
        }

        private static bool OnCooldown(ItemDrop.ItemData item)
        {
            if (!s_cooldown.TryGetValue(item, out float until))
            {
                return false;
            }

            if (Time.unscaledTime < until)
            {
                return true;
            }

            s_cooldown.Remove(item);
            return false;
        }

        private static void Cooldown(ItemDrop.ItemData item)
        {
            // Once it exceeds 64 entries the map is cleared, so items lost without Forget cannot
            // make it grow without limit.
            if (s_cooldown.Count > 64)
            {
                s_cooldown.Clear();
            }

            s_cooldown[item] = Time.unscaledTime + 3f;
        }
    }
}

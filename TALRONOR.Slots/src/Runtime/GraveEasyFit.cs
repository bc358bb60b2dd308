using HarmonyLib;
using UnityEngine;
using TALRONOR.Slots.Core;

namespace TALRONOR.Slots.Runtime
{
    /// <summary>
    /// EasyFitInInventory no cuenta con la fila oculta de ranuras. Si la tumba guarda ítems
    /// sellados por este jugador que vuelven a su ranura libre, el resto cabe en la mochila
    /// y el peso total no pasa del máximo, la tumba se puede recoger.
    /// </summary>
    [HarmonyPatch(typeof(TombStone), nameof(TombStone.EasyFitInInventory))]
    internal static class GraveEasyFit
    {
        [HarmonyPostfix]
        private static void Postfix(TombStone __instance, Player player, ref bool __result)
        {
            // The patch only widens a negative answer and never overrides a positive one from the
            // game.
            if (__result || player == null || !SlotState.IsLocal(player)
                || __instance.m_container == null)
            {
                return;
            }

            if (!SlotState.HiddenRowActive(player.m_inventory, out int v))
            {
                return;
            }

            Inventory inv = player.m_inventory;
            Inventory container = __instance.m_container.GetInventory();
            string me = player.GetPlayerID().ToString();

            int seals = 0, plainStacks = 0, plainFits = 0;
            foreach (ItemDrop.ItemData item in container.GetAllItems())
            {
                SlotDefinition slot = SlotLayout.SlotAt(item.m_gridPos, v);
                // An item counts as returning to a slot only if its grave position maps to an
                // enabled-type slot that accepts it, that slot cell is empty now, and the seal
                // equals this player's ID.
                bool returnsToSlot = slot != null && slot.Accepts(item)
                             && inv.GetItemAt(item.m_gridPos.x, item.m_gridPos.y) == null
                             && item.m_customData != null
                             && item.m_customData.TryGetValue(SlotState.GraveSealKey, out string seal)
                             && seal == me;
                if (returnsToSlot)
                {
                    seals++;                                    // vuelve a su ranura libre
                    continue;
                }

                plainStacks++;
                // A stack can still fit with no free cell if existing stacks of the same name and
                // world level have room for all of it.
                if (inv.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) >= item.m_stack)
                {
                    plainFits++;
                }
            }

            if (seals == 0)
            {
                return;                                         // nada sellado: vale la cuenta del juego
            }

            // Example: 3 empty cells, 5 stacks left over, 2 of them merge into existing stacks →
            // freeBelow = -2, -2 + 2 = 0, so they fit.
            int freeBelow = inv.GetEmptySlots() - plainStacks;
            if (freeBelow < 0 && freeBelow + plainFits < 0)
            {
                return;                                         // el resto no cabe
            }

            // El resto cabe: decide el peso.
            __result = inv.GetTotalWeight() + container.GetTotalWeight() <= player.GetMaxCarryWeight();
        }
    }
}

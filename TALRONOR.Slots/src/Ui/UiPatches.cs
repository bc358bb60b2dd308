/*
 * Hooks the inventory GUI so the equipment panel is laid out after each player-grid update, the
 * transmog panel closes when the inventory hides, and both panels are torn down before the GUI is
 * destroyed. Classes lists the three patch classes.
 */
using System;
using HarmonyLib;
using Type = System.Type;

namespace TALRONOR.Slots.Ui
{
    internal static class UiPatches
    {
        public static readonly Type[] Classes = { typeof(GridLayoutPatch), typeof(HidePatch), typeof(DestroyPatch) };

        [HarmonyPatch(typeof(InventoryGrid), "UpdateGui")]
        internal static class GridLayoutPatch
        {
            [HarmonyPostfix]
            private static void Postfix(InventoryGrid __instance)
            {
                var gui = InventoryGui.instance;
                // The postfix runs for every InventoryGrid, but only the player's grid drives
                // layout. Errors are logged once under the layout key.
                if (gui == null || __instance != gui.m_playerGrid)
                {
                    return;
                }
                try
                {
                    EquipmentPanel.Layout(gui, __instance);
                }
                catch (Exception e)
                {
                    SlotsPlugin.LogOnce("layout", "talronor.slots: panel de equipo: " + e);
                }
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "Hide")]
        internal static class HidePatch
        {
            [HarmonyPostfix]
            private static void Postfix()
            {
                TransmogPanel.Close();
            }
        }

        [HarmonyPatch(typeof(InventoryGui), "OnDestroy")]
        internal static class DestroyPatch
        {
            /// <summary>
            /// A prefix runs before the GUI's own teardown, while its objects still exist.
            /// </summary>
            [HarmonyPrefix]
            private static void Prefix()
            {
                TransmogPanel.Destroy();
                EquipmentPanel.Destroy();
            }
        }
    }
}

/*
 * Turns the game's cartography table into a shared drawing canvas and makes printed maps behave as
 * items, using Harmony patches. At MapTable.Start the table's two switches are rewired. The read
 * switch opens the drawing window. The write switch opens the same window and arms a one-shot
 * callback that starts printing once the canvas client delivers its snapshot. Whenever Disabled()
 * is true, the captured original callbacks run instead. Scene and object-database patches register
 * the cloned prefabs and items, while save and shutdown patches persist or reset canvas state.
 * While the window is open, input patches free the cursor and suppress movement, camera look,
 * combat and the pause menu.
 */
using System;
using HarmonyLib;
using UnityEngine;
using TALRONOR.Carto.Canvas;
using TALRONOR.Carto.Net;
using TALRONOR.Core.Localization;

namespace TALRONOR.Carto
{
    static class CartoPatches
    {
        /// <summary>
        /// Returns true only after config is ready and Enabled is false. Before the first sync it
        /// returns false, so the mod's handlers run and show the waiting message instead of handing
        /// control to the original behaviour.
        /// </summary>
        static bool Disabled() { return CartoPlugin.IsConfigReady && !CartoPlugin.Enabled.Value; }

        // ---- la mesa es el lienzo ----
        static string Hover(MapTable table, string actionToken)
        {
            // The checks run in a fixed order: first the waiting text while the mod is not Active,
            // then the ward check when RespectWards is on, and only then the use prompt. The
            // action token is appended after a "$" so Localize resolves it as a key.
            if (!CartoPlugin.Active) return Localization.instance.Localize(table.m_name + "\n$talronor_carto_waiting");
            if (CartoPlugin.RespectWards.Value && !PrivateArea.CheckAccess(table.transform.position)) return Localization.instance.Localize(table.m_name + "\n$piece_noaccess");
            return Localization.instance.Localize(table.m_name + "\n[<color=yellow><b>$KEY_Use</b></color>] $" + actionToken);
        }

        static bool OnDraw(MapTable table, Humanoid user, ItemDrop.ItemData item)
        {
            // Returning false for an item use or for any character other than the local player
            // reports the switch use as not handled.
            if (item != null || user != Player.m_localPlayer) return false;
            if (!CartoPlugin.Active) { user.Message(MessageHud.MessageType.Center, "talronor_carto_waiting".Localize()); return true; }
            // Clearing the flag means a snapshot callback left armed by an earlier print request
            // will skip printing when it fires.
            PrintFlow.PendingFromTable = false;
            CartoWindow.OpenDraw(table);
            return true;
        }

        static bool OnPrint(MapTable table, Humanoid user, ItemDrop.ItemData item)
        {
            if (item != null || user != Player.m_localPlayer) return false;
            if (!CartoPlugin.Active) { user.Message(MessageHud.MessageType.Center, "talronor_carto_waiting".Localize()); return true; }
            PrintFlow.PendingFromTable = true;
            // The callback removes itself before anything else, so it fires at most once. It then
            // prints from the client model only if the pending flag is still set, so opening the
            // table to draw in the meantime cancels the print.
            CanvasClient.OnSnapshot = delegate
            {
                CanvasClient.OnSnapshot = null;
                if (PrintFlow.PendingFromTable) { PrintFlow.PendingFromTable = false; PrintFlow.Begin(CanvasClient.Model); }
            };
            CartoWindow.OpenDraw(table);
            return true;
        }

        // ---- soportes de mapa ----
        static bool IsMapStand(ItemStand stand)
        {
            // Counts as a map stand only if it is removable, has no guardian power, does not
            // auto-attach, and sits under a built Piece.
            return stand != null && stand.m_canBeRemoved && stand.m_guardianPower == null && !stand.m_autoAttach && stand.GetComponentInParent<Piece>() != null;
        }

        /// <summary>
        /// A stand holds a map when its attached item equals CartoPrefabs.MapItemHash; a null stand
        /// yields false.
        /// </summary>
        static bool HasMap(ItemStand stand) { return stand != null && stand.GetAttachedItem() == CartoPrefabs.MapItemHash; }

        // ---------------- prefabs y red ----------------

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class ZNetSceneAwakePatch
        {
            /// <summary>
            /// Priority.Last runs this postfix after other Awake postfixes. Clones are ensured
            /// before they are registered, and items are registered here only when ObjectDB already
            /// exists, because its own Awake and CopyOtherDB patches cover the other order.
            /// </summary>
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void Postfix(ZNetScene __instance)
            {
                CartoPrefabs.EnsureClones();
                CartoPrefabs.Register(__instance);
                CanvasServer.SetTablePrefabs(__instance.m_prefabs);
                if (ObjectDB.instance != null) CartoPrefabs.RegisterItems(ObjectDB.instance);
                CartoPlugin.Log.LogInfo("talronor.carto: prefabs listos=" + CartoPrefabs.Ready + ", mesas de cartografía reconocidas=" + CanvasServer.TablePrefabCount);
            }
        }

        /// <summary>
        /// Each ObjectDB path calls EnsureClones first, so the items exist whichever of ZNetScene
        /// or ObjectDB wakes first.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class ObjectDbAwakePatch
        {
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void Postfix(ObjectDB __instance) { CartoPrefabs.EnsureClones(); CartoPrefabs.RegisterItems(__instance); }
        }

        /// <summary>
        /// CopyOtherDB refills the database, so the map items are registered again after the copy.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB", new[] { typeof(ObjectDB) })]
        static class ObjectDbCopyPatch
        {
            [HarmonyPostfix, HarmonyPriority(Priority.Last)]
            static void Postfix(ObjectDB __instance) { CartoPrefabs.EnsureClones(); CartoPrefabs.RegisterItems(__instance); }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        static class GameStartPatch
        {
            /// <summary>
            /// Network handlers are registered once the game session starts.
            /// </summary>
            [HarmonyPostfix]
            static void Postfix() { CartoNet.Register(); }
        }

        [HarmonyPatch(typeof(ZNet), "Save", new[] { typeof(bool), typeof(bool), typeof(bool) })]
        static class ZNetSavePatch
        {
            // Canvases are written only on the server, right after every world save.
            [HarmonyPostfix]
            static void Postfix() { if (CanvasServer.IsServer) CanvasServer.SaveAll(); }
        }

        [HarmonyPatch(typeof(ZNet), "OnDestroy")]
        static class ZNetDestroyPatch
        {
            /// <summary>
            /// As a prefix this runs before ZNet is torn down: it clears server canvas state and
            /// ends any live client session.
            /// </summary>
            [HarmonyPrefix]
            static void Prefix()
            {
                CanvasServer.Reset();
                if (CanvasClient.Active) CanvasClient.End();
            }
        }

        // ---------------- la mesa como lienzo ----------------

        [HarmonyPatch(typeof(MapTable), "Start")]
        static class MapTableStartPatch
        {
            [HarmonyPostfix]
            static void Postfix(MapTable __instance)
            {
                // The local copy is captured by the delegates below, so each table's callbacks
                // refer to that table.
                MapTable table = __instance;
                if (table.m_readSwitch != null)
                {
                    // The existing callbacks are kept per switch so the replacement can fall back
                    // to them. Disabled() is evaluated on every use, so toggling Enabled changes
                    // behaviour without rebuilding the table.
                    Switch.Callback vanillaUse = table.m_readSwitch.m_onUse;
                    Switch.TooltipCallback vanillaHover = table.m_readSwitch.m_onHover;
                    table.m_readSwitch.m_onUse = delegate(Switch caller, Humanoid user, ItemDrop.ItemData item)
                    {
                        // When disabled and no original callback exists, the use returns false.
                        return Disabled() ? vanillaUse != null && vanillaUse(caller, user, item) : OnDraw(table, user, item);
                    };
                    // The original hover text is used only when disabled and an original hover
                    // exists; in every other case the canvas prompt is shown.
                    table.m_readSwitch.m_onHover = delegate { return Disabled() && vanillaHover != null ? vanillaHover() : Hover(table, "talronor_carto_draw"); };
                }
                if (table.m_writeSwitch != null)
                {
                    Switch.Callback vanillaUse = table.m_writeSwitch.m_onUse;
                    Switch.TooltipCallback vanillaHover = table.m_writeSwitch.m_onHover;
                    table.m_writeSwitch.m_onUse = delegate(Switch caller, Humanoid user, ItemDrop.ItemData item)
                    {
                        return Disabled() ? vanillaUse != null && vanillaUse(caller, user, item) : OnPrint(table, user, item);
                    };
                    // The print prompt uses its own token; OnPrint shares the same window but arms
                    // the print.
                    table.m_writeSwitch.m_onHover = delegate { return Disabled() && vanillaHover != null ? vanillaHover() : Hover(table, "talronor_carto_print_hover"); };
                }
            }
        }

        // ---------------- bloqueo de entrada con la ventana abierta ----------------

        // Valheim pone el cursor en captura al hacer clic: el pincel tiene que seguir
        // moviéndose libremente sobre el lienzo.
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        static class MouseCapturePatch
        {
            [HarmonyPostfix]
            static void Postfix()
            {
                // This postfix runs after the game sets the capture state, so while the window is
                // open it overrides that state.
                if (!CartoWindow.IsOpen) return;
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
            }
        }

        [HarmonyPatch(typeof(Player), "TakeInput")]
        static class TakeInputPatch
        {
            [HarmonyPostfix]
            static void Postfix(ref bool __result)
            {
                // Reporting that the player takes no input keeps game controls from acting while
                // the window is open.
                if (CartoWindow.IsOpen) __result = false;
            }
        }

        [HarmonyPatch(typeof(Player), "SetMouseLook", new[] { typeof(Vector2) })]
        static class MouseLookPatch
        {
            [HarmonyPrefix]
            static bool Prefix(Player __instance)
            {
                // Skipping SetMouseLook only for the local player stops the camera from turning
                // while the brush moves.
                return !(CartoWindow.IsOpen && __instance == Player.m_localPlayer);
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls", new[] { typeof(Vector3), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool), typeof(bool) })]
        static class SetControlsPatch
        {
            [HarmonyPrefix]
            static void Prefix(Player __instance, ref Vector3 movedir, ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold, ref bool block, ref bool blockHold, ref bool jump, ref bool crouch, ref bool run, ref bool autoRun, ref bool dodge)
            {
                if (!CartoWindow.IsOpen || __instance != Player.m_localPlayer) return;
                // The stored auto-run flag is cleared along with this frame's inputs, so the
                // player is not carried forward while drawing.
                __instance.m_autoRun = false;
                movedir = Vector3.zero;
                attack = attackHold = secondaryAttack = secondaryAttackHold = block = blockHold = jump = crouch = run = autoRun = dodge = false;
            }
        }

        [HarmonyPatch(typeof(Menu), "Update")]
        static class MenuUpdatePatch
        {
            /// <summary>
            /// Returning false skips the original Menu.Update for as long as BlocksMenu is true.
            /// </summary>
            [HarmonyPrefix]
            static bool Prefix()
            {
                // Skipping Menu.Update keeps Escape from opening the pause menu while the window
                // is open or has just been closed by it.
                return !CartoWindow.BlocksMenu;
            }
        }

        // ---------------- mapas como objeto ----------------

        [HarmonyPatch(typeof(Humanoid), "UseItem", new[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(bool) })]
        static class UseItemPatch
        {
            [HarmonyPrefix]
            static bool Prefix(Humanoid __instance, ItemDrop.ItemData item, bool fromInventoryGui)
            {
                // Only map items used by the local player are intercepted; everything else goes to
                // the original UseItem.
                if (__instance != Player.m_localPlayer || !MapData.IsMap(item)) return true;

                // When the use does not come from the inventory GUI and the player is looking at a
                // map frame or item stand, the original UseItem runs so the map can be hung there
                // instead of opened.
                if (!fromInventoryGui)
                {
                    GameObject hover = __instance.GetHoverObject();
                    if (hover != null && (hover.GetComponentInParent<MapFrame>() != null || hover.GetComponentInParent<ItemStand>() != null)) return true;
                }

                // TryGetValue leaves author null when the key is missing; the viewer receives it
                // as is.
                CartoPlugin.LastViewedMap = item;
                string author;
                item.m_customData.TryGetValue(MapData.KeyAuthor, out author);
                CartoWindow.OpenView(MapData.FromItem(item), MapData.Title(item), author);
                // Returning false keeps the original use from running after the viewer opens.
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetTooltip", new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
        static class TooltipPatch
        {
            [HarmonyPostfix]
            static void Postfix(ItemDrop.ItemData item, ref string __result)
            {
                try
                {
                    // Non-map items keep their tooltip unchanged.
                    if (!MapData.IsMap(item)) return;
                    string author;
                    item.m_customData.TryGetValue(MapData.KeyAuthor, out author);
                    // Prepends an orange title line, adds the author in parentheses only when one
                    // is set, and keeps the original tooltip below it.
                    __result = "<color=orange>" + MapData.Title(item) + "</color>" + (string.IsNullOrEmpty(author) ? string.Empty : "  (" + author + ")") + "\n" + __result;
                }
                catch (Exception)
                {
                    // Parche de presentación: nunca debe tumbar el tooltip.
                }
            }
        }

        [HarmonyPatch(typeof(ItemStand), "CanAttach")]
        static class CanAttachPatch
        {
            [HarmonyPrefix]
            static bool Prefix(ItemStand __instance, ItemDrop.ItemData item, ref bool __result)
            {
                // Non-map items, or any item while the mod is inactive, fall through to the
                // original CanAttach.
                if (item == null || !MapData.IsMap(item) || !CartoPlugin.Active) return true;
                // A map attaches only to a map stand, and only when its drop prefab has an attach
                // prefab; the original check is skipped by returning false.
                __result = IsMapStand(__instance) && item.m_dropPrefab != null && ItemStand.GetAttachPrefab(item.m_dropPrefab) != null;
                return false;
            }
        }

        [HarmonyPatch(typeof(ItemStand), "GetHoverText")]
        static class StandHoverPatch
        {
            [HarmonyPostfix]
            static void Postfix(ItemStand __instance, ref string __result)
            {
                try
                {
                    // Without a map, a local player, or ward access, the original hover text is
                    // left untouched.
                    if (!HasMap(__instance) || Player.m_localPlayer == null) return;
                    if (!PrivateArea.CheckAccess(__instance.transform.position)) return;
                    MapStandVisual visual = __instance.m_visualItem != null ? __instance.m_visualItem.GetComponent<MapStandVisual>() : null;
                    string title = visual != null && !string.IsNullOrEmpty(visual.Title) ? visual.Title : "$talronor_carto_mapitem".Localize();
                    string author = visual != null && !string.IsNullOrEmpty(visual.Author) ? " <color=#bbbbbb>(" + visual.Author + ")</color>" : string.Empty;
                    // With no visual component, the title falls back to the generic map name and
                    // the size falls back to the first entry of Sizes.
                    float size = visual != null ? visual.SizeMeters : MapStandVisual.Sizes[0];
                    // A whole size prints without decimals and any other size with up to two,
                    // using Spanish formatting: 2 gives "2" and 1.5 gives "1,5".
                    string sizeText = size.ToString(size % 1f == 0f ? "0" : "0.##", System.Globalization.CultureInfo.GetCultureInfo("es-ES"));
                    // The prompt and the size line are localized separately so that sizeText is
                    // passed as the argument of the size key.
                    __result = Localization.instance.Localize("<color=orange>" + title + "</color>" + author + "\n[<color=yellow><b>$ui_hold $KEY_Use</b></color>] $talronor_carto_stand_take\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>] ")
                        + "$talronor_carto_stand_size".Localize(sizeText);
                }
                catch (Exception)
                {
                    // Parche de presentación: nunca debe tumbar el texto del hover.
                }
            }
        }

        // ---------------- comando de consola ----------------

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static class TerminalInitPatch
        {
            /// <summary>
            /// The flag keeps the command from being created again on later InitTerminal calls.
            /// </summary>
            static bool s_registered;

            [HarmonyPostfix]
            static void Postfix()
            {
                if (s_registered) return;
                s_registered = true;
                new Terminal.ConsoleCommand("talronor_carto", "Estado de los lienzos de cartografía (talronor.carto)", delegate(Terminal.ConsoleEventArgs args)
                {
                    // Prints one summary line with a fixed version string and the plugin, prefab,
                    // window and session state, then one line per server status entry.
                    args.Context.AddString("talronor.carto 0.1.2 | activo=" + CartoPlugin.Active + " | prefabs=" + CartoPrefabs.Ready
                        + " | ventana=" + CartoWindow.IsOpen + " | sesión=" + CanvasClient.Active);
                    foreach (string line in CanvasServer.Status()) args.Context.AddString(line);
                });
            }
        }
    }
}

/*
 * Tests equipment slots kept in a hidden fifth inventory row below the four visible rows of eight.
 * The constructor builds the item prefabs once into a static dictionary, registers them in a fresh
 * ObjectDB and spawns a local player. It then runs Later so notice debouncing does not swallow the
 * first message. Give clones a prefab into a chosen cell, Cell maps a slot id to its cell in row
 * 4, and FillVisible packs the visible rows with stones. The tests cover layout, pickup refusal,
 * reconciling worn items, dragging, the side panel, appearance overrides, the row cap, graves and
 * upgrades.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using TALRONOR.Slots;
using TALRONOR.Slots.Core;
using TalronorHost;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using ItemType = ItemDrop.ItemData.ItemType;

namespace TALRONOR.Tests
{
    public sealed class SlotsTests : IDisposable
    {
        readonly Loaded L = Loaded.Instance;
        /// <summary>
        /// Static, so the prefabs are built once and shared; each test gets a new ObjectDB pointing
        /// at them.
        /// </summary>
        static readonly Dictionary<string, GameObject> s_items = new Dictionary<string, GameObject>();
        // La cuadrícula del jugador en la pantalla de inventario del juego.
        static InventoryGrid Grid => InventoryGui.instance.m_playerGrid;
        readonly Player P;
        Inventory Inv => P.m_inventory;

        public SlotsTests()
        {
            GameHost.Server.MakeCurrent();
            if (s_items.Count == 0)
                BuildWorld();
            var db = new GameObject("ObjectDB");
            // Kept inactive until its item list is set, so activation happens with the list
            // already in place.
            db.SetActive(false);
            db.AddComponent<ObjectDB>().m_items = s_items.Values.ToList();
            db.SetActive(true);
            P = World.LocalPlayer();
            P.m_playerName = "Ana";
            P.OnSpawned(true);
            Later();
        }

        public void Dispose()
        {
            // Restores all six slots and the Legal row cap, which some tests change.
            SlotsPlugin.EnabledSlots.Value = "helmet,chest,legs,shoulder,utility,trinket";
            SlotsPlugin.RowsCap.Value = RowsCapMode.Legal;
            InventoryGui.instance.Hide();
            GameHost.Server.MakeCurrent();
            UnityEngine.Object.Destroy(P.gameObject);
            Frames.Run();
        }

        // El reloj pasa del antirrebote de los avisos (1 s).
        static void Later()
        {
            // One 1.2 s frame moves the clock past the 1 s debounce, then normal 60 fps frames
            // resume.
            Time.deltaTime = 1.2f;
            Frames.Run();
            Time.deltaTime = 1f / 60f;
        }

        static GameObject Item(string name, ItemType type, int stack = 1, string attach = "attach_skin")
        {
            var go = new GameObject(name);
            var drop = go.AddComponent<ItemDrop>();
            var shared = drop.m_itemData.m_shared;
            // For example, HelmetLeather becomes $item_helmetleather, the token the transmog test
            // adds as known.
            shared.m_name = "$item_" + name.ToLowerInvariant();
            shared.m_itemType = type;
            shared.m_maxStackSize = stack;
            // A single 2x2 sprite so the inventory UI has an icon to draw.
            shared.m_icons = new[] { Sprite.Create(new Texture2D(2, 2), new Rect(0, 0, 2, 2), Vector2.zero) };
            new GameObject(attach).transform.SetParent(go.transform, false);
            s_items[name] = go;
            return go;
        }

        // Los ítems del mundo (entrada de las pruebas).
        static void BuildWorld()
        {
            Item("HelmetBronze", ItemType.Helmet, attach: "attach");
            Item("HelmetLeather", ItemType.Helmet, attach: "attach");
            Item("ArmorBronzeChest", ItemType.Chest);
            Item("ArmorBronzeLegs", ItemType.Legs);
            Item("CapeDeerHide", ItemType.Shoulder);
            Item("BeltStrength", ItemType.Utility);
            Item("Club", ItemType.OneHandedWeapon);
            Item("Stone", ItemType.Material, 50);
        }

        ItemDrop.ItemData Give(string prefab, int x, int y)
        {
            // Clones the prefab's item data and links the drop prefab back. The add must succeed
            // at exactly x, y.
            ItemDrop.ItemData item = s_items[prefab].GetComponent<ItemDrop>().m_itemData.Clone();
            item.m_dropPrefab = s_items[prefab];
            Assert.True(Inv.AddItem(item, item.m_stack, x, y));
            return item;
        }

        /// <summary>
        /// Slot cell for an inventory with 4 visible rows; helmet maps to (0,4) and trinket to
        /// (5,4).
        /// </summary>
        static Vector2i Cell(string slot) => SlotLayout.CellOf(SlotLayout.ById(slot), 4);

        void FillVisible()
        {
            // Fills every empty cell of the 8x4 visible area with stones and leaves the slot row
            // alone.
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 8; x++)
                    if (Inv.GetItemAt(x, y) == null)
                        Give("Stone", x, y);
        }

        [Fact]
        public void HiddenEquipmentRowBelowTheVisibleRows()
        {
            // Eight columns and a height of five: four visible rows plus the slot row.
            Assert.Equal((8, 5), (Inv.m_width, Inv.m_height));
            Assert.Equal(new[] { "helmet", "chest", "legs", "shoulder", "utility", "trinket" }, SlotLayout.All.Select(s => s.Id));
            // Slots take cells 0 to 5 of row 4, in order.
            Assert.Equal(Enumerable.Range(0, 6).Select(x => new Vector2i(x, 4)), SlotLayout.All.Select(s => SlotLayout.CellOf(s, 4)));
            List<string> dump = GameHost.Run("talronor_slots_dump");
            Assert.StartsWith("talronor.slots 0.1.2 | filas visibles=4 (tope 4, Legal) | altura=5", dump[0]);
            Assert.Equal("  helmet @0,4: - | puesto: - | apariencia: -", dump[1]);
            // The dump ends with a count of items stuck in reserved cells; a fresh player has
            // none.
            Assert.Equal("Objetos atascados en celdas reservadas: 0", dump.Last());
        }

        [Fact]
        public void HiddenRowIsNotRoomForPickups()
        {
            FillVisible();
            // With the visible rows full, every room query reports none even though row 4 has
            // empty cells. An explicit add into (0,4) is refused as well.
            Assert.Equal(new Vector2i(-1, -1), Inv.FindEmptySlot(false));
            Assert.False(Inv.HaveEmptySlot());
            Assert.Equal(0, Inv.GetEmptySlots());
            ItemDrop.ItemData club = s_items["Club"].GetComponent<ItemDrop>().m_itemData.Clone();
            Assert.False(Inv.CanAddItem(club));
            Assert.False(Inv.AddItem(club));
            Assert.False(Inv.AddItem(club, 1, 0, 4));
            Assert.Null(Inv.GetItemAt(0, 4));
        }

        [Fact]
        public void ReconcilerMovesWornItemsInAndOthersOut()
        {
            // Equipping a helmet held at (2,1) moves it into the helmet cell after one frame.
            ItemDrop.ItemData helmet = Give("HelmetBronze", 2, 1);
            P.EquipItem(helmet);
            Frames.Run();
            Assert.Equal(Cell("helmet"), helmet.m_gridPos);
            Assert.True(helmet.m_equipped);

            // Lo que no va: de otro tipo, en una ranura apagada o sin llevar puesto.
            ItemDrop.ItemData club = s_items["Club"].GetComponent<ItemDrop>().m_itemData.Clone();
            // A club put straight into the chest cell, bypassing AddItem, is moved to a visible
            // row on the next frame.
            club.m_gridPos = Cell("chest");
            Inv.m_inventory.Add(club);
            Frames.Run();
            Assert.True(club.m_gridPos.y < 4);
            // Unequipping moves the helmet out, and equipping it again moves it back in.
            P.UnequipItem(helmet);
            Frames.Run();
            Assert.True(helmet.m_gridPos.y < 4);
            P.EquipItem(helmet);
            Frames.Run();
            Assert.Equal(Cell("helmet"), helmet.m_gridPos);
            // Turning the helmet slot off also moves a worn helmet out.
            SlotsPlugin.EnabledSlots.Value = "chest,legs";
            Frames.Run();
            Assert.True(helmet.m_gridPos.y < 4);

            // Sin sitio fuera, se queda puesto y avisa.
            SlotsPlugin.EnabledSlots.Value = "helmet,chest,legs,shoulder,utility,trinket";
            Frames.Run();
            Assert.Equal(Cell("helmet"), helmet.m_gridPos);
            // With every visible cell full, unequipping has nowhere to move the helmet. It stays
            // in its slot, still equipped, and the player gets the full-inventory message.
            FillVisible();
            P.UnequipItem(helmet);
            Later();
            Frames.Run();
            Assert.Equal(Cell("helmet"), helmet.m_gridPos);
            Assert.True(helmet.m_equipped);
            Assert.Equal("Inventario lleno: no hay sitio para quitártelo", World.LastMessage());
        }

        [Fact]
        public void DragIntoAndOutOfASlot()
        {
            InventoryGui gui = InventoryGui.instance;
            // Tab opens the inventory so the drag handlers act on the shown grid.
            World.Key(KeyCode.Tab);
            ItemDrop.ItemData helmet = Give("HelmetBronze", 3, 0);
            // Two clicks: pick up the helmet, then drop it on the empty helmet cell.
            gui.OnSelectedItem(Grid, helmet, helmet.m_gridPos, InventoryGrid.Modifier.Select);
            gui.OnSelectedItem(Grid, null, Cell("helmet"), InventoryGrid.Modifier.Select);
            // Ponerse el casco lleva su segundo de equipo.
            Frames.Run(70);
            // Single also proves there is exactly one helmet, now worn and in its slot.
            ItemDrop.ItemData inSlot = Inv.GetAllItems().Single(i => i.m_shared.m_itemType == ItemType.Helmet);
            Assert.Equal(Cell("helmet"), inSlot.m_gridPos);
            Assert.True(inSlot.m_equipped);
            Assert.Null(gui.m_dragItem);

            ItemDrop.ItemData stone = Give("Stone", 0, 0);
            gui.OnSelectedItem(Grid, stone, stone.m_gridPos, InventoryGrid.Modifier.Select);
            // A stone dropped on the chest cell is refused and stays on the cursor. The message
            // names the slot by its caption.
            gui.OnSelectedItem(Grid, null, Cell("chest"), InventoryGrid.Modifier.Select);
            Assert.Same(stone, gui.m_dragItem);
            Assert.Equal("Eso no va en la ranura de Pecho", World.LastMessage());
            // Clears the cursor item before the next drag.
            gui.SetupDragItem(null, null, 1);

            ItemDrop.ItemData worn = Inv.GetItemAt(Cell("helmet").x, Cell("helmet").y);
            gui.OnSelectedItem(Grid, worn, worn.m_gridPos, InventoryGrid.Modifier.Select);
            // Dragging the worn helmet out to (7,3) also unequips it.
            gui.OnSelectedItem(Grid, null, new Vector2i(7, 3), InventoryGrid.Modifier.Select);
            ItemDrop.ItemData moved = Inv.GetItemAt(7, 3);
            Assert.Equal(ItemType.Helmet, moved.m_shared.m_itemType);
            Assert.False(moved.m_equipped);
            Assert.Null(P.m_helmetItem);
        }

        [Fact]
        public void EquipmentPanelBesideTheInventory()
        {
            World.Key(KeyCode.Tab);
            Assert.True(InventoryGui.IsVisible());
            RectTransform panel = InventoryGui.instance.m_player.Find("talronor_slots_panel") as RectTransform;
            Assert.NotNull(panel);
            List<string> texts = panel.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).ToList();
            foreach (string caption in new[] { "Casco", "Pecho", "Piernas", "Capa", "Cinturón", "Trinket" })
                Assert.Contains(caption, texts);
            Assert.Contains("Equipo", texts);
            Assert.Contains("Transfigurar", texts);
            // The element for (0,4) in the 8-wide grid is active, so the slot row is drawn.
            Assert.True(Grid.GetElement(0, 4, 8).gameObject.activeSelf);

            // Offset, gap and labels take effect on the next frame. The finally block restores the
            // defaults even when an assertion fails.
            SlotsPlugin.PanelOffsetY.Value = -25f;
            SlotsPlugin.PanelGapX.Value = 12f;
            SlotsPlugin.ShowSlotLabels.Value = false;
            try
            {
                Frames.Run();
                Assert.Equal(-25f, panel.anchoredPosition.y);
                Assert.True(panel.anchoredPosition.x >= 12f);
                Assert.DoesNotContain("Casco", panel.GetComponentsInChildren<TMP_Text>().Select(t => t.text));
            }
            finally
            {
                SlotsPlugin.ShowSlotLabels.Value = true;
                SlotsPlugin.PanelOffsetY.Value = (float)SlotsPlugin.PanelOffsetY.DefaultValue;
                SlotsPlugin.PanelGapX.Value = (float)SlotsPlugin.PanelGapX.DefaultValue;
            }
        }

        [Fact]
        public void TransmogChangesTheLookOfTheWornItem()
        {
            InventoryGui gui = InventoryGui.instance;
            ItemDrop.ItemData helmet = Give("HelmetBronze", 0, 0);
            P.EquipItem(helmet);
            // Lets the test read the helmet hash that is actually shown.
            P.m_visEquipment = P.gameObject.AddComponent<VisEquipment>();
            P.m_knownMaterial.Add("$item_helmetleather");
            World.Key(KeyCode.Tab);
            Button Labelled(Transform root, string label) => root.GetComponentsInChildren<TMP_Text>(true).First(t => t.text == label).GetComponentInParent<Button>();
            Labelled(gui.m_player, "Transfigurar").onClick.Invoke();
            Frames.Run();
            Transform panel = gui.m_crafting.Find("talronor_slots_transmog");
            List<InventoryElement> cells = panel.GetComponentsInChildren<InventoryElement>(true).Where(c => c.name == "talronor_look").ToList();
            // Three looks are offered. The third applies the leather helmet, and the second clears
            // the shown helmet to 0.
            Assert.Equal(3, cells.Count);
            cells[2].GetComponent<Button>().onClick.Invoke();
            Frames.Run();
            // The choice is stored in the player's custom data, and the shown helmet becomes the
            // stable hash of the chosen prefab name.
            Assert.Contains("HelmetLeather", P.m_customData["talronor.slots.transmog"]);
            Assert.Equal("HelmetLeather".GetStableHashCode(), P.m_visEquipment.m_helmetItem);

            panel.GetComponentsInChildren<InventoryElement>(true).Where(c => c.name == "talronor_look").ElementAt(1).GetComponent<Button>().onClick.Invoke();
            Frames.Run();
            Assert.Equal(0, P.m_visEquipment.m_helmetItem);

            // Reset removes the overrides, so the worn bronze helmet shows again.
            Assert.Equal("Apariencias quitadas.", GameHost.Run("talronor_slots_transmog_reset").Single());
            Assert.Equal("HelmetBronze".GetStableHashCode(), P.m_visEquipment.m_helmetItem);
        }

        [Fact]
        public void RowCapTrimsRepacksAndDrops()
        {
            // The player claims 7 rows of 8, all filled with stones: 56 items.
            P.m_uniques["invrows"] = "7";
            Inv.m_height = 8;
            for (int y = 0; y < 7; y++)
                for (int x = 0; x < 8; x++)
                    Give("Stone", x, y);
            // The server uses a fixed cap of 5 rows.
            SlotsPlugin.RowsCap.Value = RowsCapMode.Fijo;
            SlotsPlugin.RowsFixedMax.Value = 5;
            ZNet client = Net.ConnectClient("Ana");
            int mark = L.Mark;
            // El personaje aparece en un cliente con el tope del servidor.
            client.MakeCurrent();
            Later();
            P.OnSpawned(false);
            GameHost.Server.MakeCurrent();
            Frames.Run(8);
            try
            {
                // A cap of 5 gives height 6: five visible rows plus the slot row. 40 stones fill
                // rows 0 to 4, 8 sit hidden in row 5 and the remaining 8 of the 56 drop to the
                // ground.
                Assert.Equal(6, Inv.m_height);
                Assert.Equal(40, Inv.GetAllItems().Count(i => i.m_gridPos.y < 5));
                // Lo que no cabe en las filas visibles se queda, escondido, en la fila oculta; el resto cae.
                Assert.Equal(8, Inv.GetAllItems().Count(i => i.m_gridPos.y == 5));
                Assert.Equal(48, Inv.GetAllItems().Count);
                Assert.Equal(8, UnityEngine.Object.FindObjectsOfType<ItemDrop>().Count(d => d.name == "Stone(Clone)"));
                Assert.Contains(L.LogsSince(mark, LogLevel.Warning), l => l.StartsWith("talronor.slots: [inventario] Ana (127.0.0.1:50000) tenía o pidió 7 filas; recortado a 5."));
                // Accepts either the cap notice or the dropped-items notice as the last message.
                Assert.Contains(World.LastMessage(), new[] { "El servidor permite 5 filas de inventario (tenías 7). Lo que no cupo quedó en el suelo junto a ti.", "No cabía todo: 8 objetos quedaron en el suelo junto a ti" });
            }
            finally
            {
                UnityEngine.Object.Destroy(client.gameObject);
                foreach (ItemDrop d in UnityEngine.Object.FindObjectsOfType<ItemDrop>().Where(d => d.name == "Stone(Clone)"))
                    UnityEngine.Object.Destroy(d.gameObject);
                // Puts the fixed maximum back to 6 for later tests.
                SlotsPlugin.RowsFixedMax.Value = 6;
            }
        }

        [Fact]
        public void GraveGivesWornItemsBackToTheirSlots()
        {
            P.EquipItem(Give("HelmetBronze", 1, 1));
            P.EquipItem(Give("ArmorBronzeChest", 2, 1));
            Frames.Run();
            Give("Stone", 5, 2);
            // 500 damage kills the player; the inventory empties into a grave owned by that
            // player.
            P.RPC_Damage(0L, new HitData(500f));
            TombStone grave = UnityEngine.Object.FindObjectsOfType<TombStone>().Single(t => t.m_ownerID == P.GetPlayerID());
            Assert.Empty(Inv.GetAllItems());
            // The grave holds the helmet at (0,4), tagged with the owner's id in its custom data.
            Assert.Equal(P.GetPlayerID().ToString(), grave.m_container.GetInventory().GetItemAt(0, 4).m_customData["talronor.slots.grave"]);
            P.m_health = 100f;
            P.OnSpawned(false);

            // Lleno salvo las ranuras: la tumba cuenta como que cabe.
            for (int y = 0; y < 4; y++)
                for (int x = 0; x < 8; x++)
                    Give("Stone", x, y);
            // The grave counts as fitting even with every visible cell full, because the worn
            // items go back to their slots.
            Assert.True(grave.EasyFitInInventory(P));
            Assert.True(grave.Interact(P, false, false));
            Frames.Run(2);
            // The helmet is back at (0,4), worn and without its grave tag; the chest is at (1,4),
            // also worn.
            ItemDrop.ItemData back = Inv.GetItemAt(0, 4);
            Assert.Equal(ItemType.Helmet, back.m_shared.m_itemType);
            Assert.True(back.m_equipped);
            Assert.Same(back, P.m_helmetItem);
            Assert.False(back.m_customData.ContainsKey("talronor.slots.grave"));
            Assert.Same(Inv.GetItemAt(1, 4), P.m_chestItem);
            Assert.True(P.m_chestItem.m_equipped);
        }

        [Fact]
        public void UpgradingAWornSlotItemKeepsItWorn()
        {
            ItemDrop.ItemData helmet = Give("HelmetBronze", 1, 1);
            P.EquipItem(helmet);
            Frames.Run();
            FillVisible();
            // Upgrades the helmet in its slot while the visible rows are full.
            InventoryGui.instance.m_craftUpgradeItem = Inv.GetItemAt(0, 4);
            InventoryGui.instance.DoCrafting(P);
            Frames.Run();
            ItemDrop.ItemData upgraded = Inv.GetItemAt(0, 4);
            // Quality rises to 2, and the upgraded item stays equipped as the player's helmet.
            Assert.Equal(2, upgraded.m_quality);
            Assert.True(upgraded.m_equipped);
            Assert.Same(upgraded, P.m_helmetItem);
        }
    }
}

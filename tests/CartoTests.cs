/*
 * Tests the cartography plugin end to end. It covers drawing on a table's shared canvas, the
 * server saving and loading canvas files, printing a canvas into a map item, viewing and hanging
 * map items, and the console status. BuildWorld runs once, guarded by s_world, to create the sign
 * piece, an item database with the hammer and cost items, and the scene prefabs, then restarts the
 * game. Each test takes fresh tables from NewTable, stands the player beside one with Near, and
 * drives the editor window with simulated mouse, keys and buttons. It reads results back through
 * Saved, the server's file, and Shown, the client's texture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using TALRONOR.Carto;
using TALRONOR.Carto.Canvas;
using TalronorHost;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TALRONOR.Tests
{
    public sealed class CartoTests : IDisposable
    {
        readonly Loaded L = Loaded.Instance;
        /// <summary>
        /// Static, so the world from BuildWorld is built once and reused by every later test of the
        /// class.
        /// </summary>
        static bool s_world;
        /// <summary>
        /// Each new table goes 10 units further along x than the last, so no two tables share a
        /// canvas key or file.
        /// </summary>
        static int s_nextTable;
        readonly Player P;
        readonly List<GameObject> m_objects = new List<GameObject>();

        public CartoTests()
        {
            GameHost.Server.MakeCurrent();
            if (!s_world)
                BuildWorld();
            P = World.LocalPlayer();
            // The player is destroyed in Dispose along with the other objects.
            m_objects.Add(P.gameObject);
            Frames.Run();
        }

        public void Dispose()
        {
            foreach (KeyCode k in new[] { KeyCode.Mouse0, KeyCode.LeftControl, KeyCode.W })
                Input.Release(k);
            Input.SetAxis("Mouse ScrollWheel", 0f);
            // A window left open by a test is closed through its own Close button.
            if (IsOpen)
                CloseWindow();
            // Restores the menu flag, the pending text prompt, the config and the 1/60 s time step
            // that tests change.
            global::Menu.s_visible = false;
            TextInput.instance.m_queuedSign = null;
            CartoPlugin.MaxPrintKB.Value = 160;
            CartoPlugin.AllowClear.Value = true;
            CartoPlugin.CanvasSize.Value = 512;
            Time.deltaTime = 1f / 60f;
            foreach (GameObject go in m_objects)
                UnityEngine.Object.Destroy(go);
            Frames.Run();
        }

        /// <summary>
        /// Builds an item prefab whose shared name is $item_ plus the lowercased name, so DeerHide
        /// becomes $item_deerhide, the name that the print cost message and CountItems use later.
        /// </summary>
        static GameObject Item(string name, ItemDrop.ItemData.ItemType type, int stack = 20)
        {
            var go = new GameObject(name);
            var drop = go.AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_itemType = type;
            drop.m_itemData.m_shared.m_maxStackSize = stack;
            var model = new GameObject("model");
            model.transform.SetParent(go.transform, false);
            model.AddComponent<MeshFilter>().sharedMesh = new Mesh();
            model.AddComponent<MeshRenderer>();
            return go;
        }

        // Un mundo con la mesa de cartografía, el letrero del martillo y los ítems de los costes.
        static void BuildWorld()
        {
            s_world = true;
            var sign = new GameObject("sign");
            // The prefab is kept inactive, so the components added to it do not run Awake.
            sign.SetActive(false);
            sign.AddComponent<ZNetView>();
            sign.AddComponent<Piece>();
            var board = new GameObject("board");
            board.transform.SetParent(sign.transform, false);
            // Two vertices give the board bounds of 1 by 0.8 by 0.05 once they are recalculated.
            board.AddComponent<MeshFilter>().sharedMesh = new Mesh { vertices = new[] { Vector3.zero, new Vector3(1f, 0.8f, 0.05f) } };
            board.GetComponent<MeshFilter>().sharedMesh.RecalculateBounds();
            board.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            var canvas = new GameObject("canvas").AddComponent<Canvas>();
            canvas.transform.SetParent(sign.transform, false);
            sign.AddComponent<Sign>().m_textWidget = new GameObject("text").AddComponent<TextMeshProUGUI>();
            sign.GetComponent<Sign>().m_textWidget.transform.SetParent(canvas.transform, false);

            GameObject hammer = Item("Hammer", ItemDrop.ItemData.ItemType.Tool, 1);
            // The hammer's piece table holds only the sign.
            hammer.GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces = new PieceTable { m_pieces = { sign } };
            var items = new List<GameObject> { Item("DeerHide", ItemDrop.ItemData.ItemType.Material), Item("Wood", ItemDrop.ItemData.ItemType.Material), Item("Stone", ItemDrop.ItemData.ItemType.Material), hammer };
            var db = new GameObject("ObjectDB");
            // ObjectDB is added while its object is inactive, so m_items is filled before
            // activation wakes it.
            db.SetActive(false);
            db.AddComponent<ObjectDB>().m_items = items;
            db.SetActive(true);

            var table = new GameObject("piece_cartographytable");
            table.SetActive(false);
            table.AddComponent<MapTable>();
            var scene = new GameObject("ZNetScene");
            scene.SetActive(false);
            // As with ObjectDB, the prefab list is set before the scene object is activated.
            scene.AddComponent<ZNetScene>().m_prefabs = new List<GameObject> { table, sign };
            scene.SetActive(true);
            // Restarting the game lets the plugin set itself up against the database and scene
            // just created.
            Game.instance.Start();
        }

        // Una mesa puesta en el mundo (su ZDO y sus dos interruptores).
        MapTable Table(Vector3 pos)
        {
            var go = new GameObject("piece_cartographytable(Clone)");
            go.transform.position = pos;
            // The ZDO uses the hash of the table prefab name.
            go.AddComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(pos, "piece_cartographytable".GetStableHashCode());
            var table = go.AddComponent<MapTable>();
            // The read switch opens the editor, as in Open; the write switch starts a print, as in
            // Print.
            table.m_readSwitch = new GameObject("read").AddComponent<Switch>();
            table.m_writeSwitch = new GameObject("write").AddComponent<Switch>();
            table.m_readSwitch.transform.SetParent(go.transform, false);
            table.m_writeSwitch.transform.SetParent(go.transform, false);
            m_objects.Add(go);
            // One frame so the new table's components start before the test uses it.
            Frames.Run();
            return table;
        }

        /// <summary>
        /// The first call puts a table at x 1000, the next at 1010, and so on.
        /// </summary>
        MapTable NewTable() => Table(new Vector3(1000f + 10f * s_nextTable++, 0f, 0f));

        MapTable Near(MapTable table)
        {
            // One unit forward of the table, within reach of its switches; the drawing test later
            // moves the player 10 units away to close the window.
            P.transform.position = table.transform.position + Vector3.forward;
            return table;
        }

        void Open(MapTable table)
        {
            Assert.True(Near(table).m_readSwitch.Interact(P, false, false));
            Frames.Run(2);
        }

        static void Key(KeyCode key) => World.Key(key);

        /// <summary>
        /// Searched among all canvases, inactive ones included, so a hidden window is still found;
        /// IsOpen also needs it to be active.
        /// </summary>
        static GameObject Window => UnityEngine.Object.FindObjectsOfType<Canvas>(true).FirstOrDefault(c => c.name == "talronor_carto_window")?.gameObject;
        static bool IsOpen => Window != null && Window.activeSelf;
        static RawImage Image => Window.GetComponentsInChildren<RawImage>(true).Single(i => i.name == "image");
        static string StatusText => Window.GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == "status").text;
        // El botón Cerrar de la ventana.
        static void CloseWindow()
        {
            ButtonLabelled("Cerrar").onClick.Invoke();
            Frames.Run();
        }

        /// <summary>
        /// Finds the first TMP label with this exact text and returns the Button on it or on a
        /// parent.
        /// </summary>
        static Button ButtonLabelled(string label) => Window.GetComponentsInChildren<TMP_Text>(true).First(t => t.text == label).GetComponentInParent<Button>();

        // Color en pantalla (textura del cliente) del píxel del modelo.
        static Color32 Shown(int x, int y)
        {
            // Texture rows run bottom up, so model row y is read at height minus 1 minus y; on 512
            // rows, y 100 reads texture row 411.
            var tex = (Texture2D)Image.texture;
            return tex.GetPixel32(x, tex.height - 1 - y);
        }

        static Vector3 Screen(int x, int y, int size = 512)
        {
            var c = new Vector3[4];
            Image.rectTransform.GetWorldCorners(c);
            // Aims at the pixel's center as a fraction of the image. Screen y grows upward, so v
            // is flipped. For pixel 100, 100 on 512, u is 100.5/512, about 0.196, and v is about
            // 0.804.
            float u = (x + 0.5f) / size, v = 1f - (y + 0.5f) / size;
            return new Vector3(c[0].x + u * (c[2].x - c[0].x), c[0].y + v * (c[2].y - c[0].y), 0f);
        }

        // Un trazo del ratón de un píxel a otro.
        static void Drag(int x0, int y0, int x1, int y1)
        {
            Input.mousePosition = Screen(x0, y0);
            Input.Press(KeyCode.Mouse0);
            Frames.Run();
            // Eight steps with integer division: from 100 to 200, step 1 gives 100 + 100*1/8,
            // which is 112 once 12.5 is rounded down.
            for (int i = 1; i <= 8; i++)
            {
                Input.mousePosition = Screen(x0 + (x1 - x0) * i / 8, y0 + (y1 - y0) * i / 8);
                Frames.Run();
            }
            Input.Release(KeyCode.Mouse0);
            // Frames after the release give the stroke time to be sent and applied.
            Frames.Run(3);
        }

        /// <summary>
        /// Opaque color of palette entry i; in these tests entry 0 is what a blank or erased pixel
        /// shows.
        /// </summary>
        static Color32 Ink(int i) => new Color32(Palette.Rgb[i][0], Palette.Rgb[i][1], Palette.Rgb[i][2], 255);
        /// <summary>
        /// Reverses how a map item stores its image: Base64 text, then decompression, then
        /// CanvasModel.Unpack.
        /// </summary>
        static CanvasModel Decode(string data) => CanvasModel.Unpack(global::Utils.Decompress(Convert.FromBase64String(data)));

        /// <summary>
        /// Under the save data path, the folders are worlds_local, talronor_carto and the world's
        /// name, and the file is named by the canvas key with the .vsmc extension.
        /// </summary>
        static string FileOf(MapTable table) =>
            Path.Combine(global::Utils.s_saveDataPath, "worlds_local", "talronor_carto", ZNet.World.m_name, CanvasKey(table.transform.position) + ".vsmc");

        /// <summary>
        /// Each coordinate is multiplied by 4 and rounded, so a table at 1000, 0, 0 gets key
        /// 4000_0_0.
        /// </summary>
        static string CanvasKey(Vector3 p) => Mathf.RoundToInt(p.x * 4f) + "_" + Mathf.RoundToInt(p.y * 4f) + "_" + Mathf.RoundToInt(p.z * 4f);

        static CanvasModel Saved(MapTable table)
        {
            // The server saves first, so the file read next holds the latest drawing.
            GameHost.Server.Save(false);
            return CanvasModel.Unpack(global::Utils.Decompress(File.ReadAllBytes(FileOf(table))));
        }

        [Fact]
        public void DrawOnTheSharedCanvasWithUndoClearWardsAndDistance()
        {
            MapTable table = NewTable();
            // Otro jugador mira la misma mesa: recibe lo que se dibuja.
            ZNet other = Net.ConnectClient("Bea");
            m_objects.Add(other.gameObject);
            int applied = 0;
            other.m_routedRpc.Register<ZDOID, ZPackage>("TALRONOR_Carto_Apply", (s, t, p) => applied++);
            other.m_routedRpc.Register<ZDOID, ZPackage>("TALRONOR_Carto_Snapshot", (s, t, p) => { });
            other.m_routedRpc.Register<ZDOID, string>("TALRONOR_Carto_Drawers", (s, t, n) => { });
            other.MakeCurrent();
            ZRoutedRpc.instance.InvokeRoutedRPC("TALRONOR_Carto_Open", table.GetComponent<ZNetView>().GetZDO().m_uid);
            GameHost.Server.MakeCurrent();
            Frames.Run(10);

            Open(table);
            Assert.True(IsOpen);
            Assert.Contains("Dibujando: ", StatusText);
            Drag(100, 100, 200, 100);
            Frames.Run(10);
            // The horizontal stroke from 100 to 200 on row 100 covers pixel 150 with ink 1.
            Assert.Equal(1, Saved(table).Get(150, 100));
            Assert.Equal(Ink(1), Shown(150, 100));
            Assert.True(applied > 0);

            // Con el borrado prohibido, un lote de otro jugador que lo lleva solo aplica y reenvía el resto.
            CartoPlugin.AllowClear.Value = false;
            var batch = new ZPackage();
            // The ClearAll is dropped and the stroke is applied, so ink 2 shows at 300, 50 while
            // the earlier ink at 150 survives.
            batch.Write(Op.Serialize(new[] { Op.ClearAll(0), Op.Stroke(2, 2, new[] { 300 }, new[] { 50 }) }));
            other.MakeCurrent();
            ZRoutedRpc.instance.InvokeRoutedRPC("TALRONOR_Carto_Ops", table.GetComponent<ZNetView>().GetZDO().m_uid, batch);
            GameHost.Server.MakeCurrent();
            Frames.Run(10);
            Assert.Equal(1, Saved(table).Get(150, 100));
            Assert.Equal(Ink(1), Shown(150, 100));
            Assert.Equal(Ink(2), Shown(300, 50));
            CartoPlugin.AllowClear.Value = true;

            // A bucket fill at 10, 10 fills the blank region, which includes 400, 400. Ctrl+Z then
            // undoes the fill but not the earlier stroke.
            ButtonLabelled("Cubo").onClick.Invoke();
            Input.mousePosition = Screen(10, 10);
            Key(KeyCode.Mouse0);
            Frames.Run(3);
            Assert.Equal(1, Saved(table).Get(400, 400));
            Input.Press(KeyCode.LeftControl);
            Key(KeyCode.Z);
            Input.Release(KeyCode.LeftControl);
            Frames.Run(3);
            Assert.Equal(0, Saved(table).Get(400, 400));
            Assert.Equal(1, Saved(table).Get(150, 100));
            Assert.Equal(Ink(0), Shown(400, 400));

            // La doble confirmación mide 3 s desde el primer clic: el reloj del juego ya pasó de ahí.
            while (Time.unscaledTime < 4f)
                Frames.Run(20);
            // The first click only arms the clear and shows the warning; the second click clears
            // the canvas.
            ButtonLabelled("Borrar todo").onClick.Invoke();
            Frames.Run();
            Assert.StartsWith("<color=#FFC95C>Pulsa otra vez", StatusText);
            Assert.Equal(1, Saved(table).Get(150, 100));
            ButtonLabelled("Borrar todo").onClick.Invoke();
            Frames.Run(3);
            Assert.True(Saved(table).IsBlank());

            // Una guarda ajena impide dibujar.
            var ward = new GameObject("guard_stone").AddComponent<PrivateArea>();
            ward.transform.position = table.transform.position;
            m_objects.Add(ward.gameObject);
            ButtonLabelled("Pincel").onClick.Invoke();
            Drag(300, 300, 310, 300);
            Assert.Contains("No tienes permiso para dibujar aquí", StatusText);
            Assert.True(Saved(table).IsBlank());
            // Expected hover: the table name above the no-access line, with each token in
            // brackets.
            Assert.Equal("$piece_cartographytable\n$piece_noaccess".Replace("$piece_cartographytable", "[$piece_cartographytable]").Replace("$piece_noaccess", "[$piece_noaccess]"), table.m_readSwitch.GetHoverText());
            UnityEngine.Object.Destroy(ward.gameObject);

            // Ten units away is out of range, which closes the window within one frame.
            P.transform.position = table.transform.position + Vector3.forward * 10f;
            Frames.Run();
            Assert.False(IsOpen);
        }

        [Fact]
        public void ServerSavesLoadsAndSetsAsideBrokenCanvases()
        {
            MapTable table = NewTable();
            Open(table);
            Drag(50, 50, 60, 50);
            CloseWindow();
            Assert.False(IsOpen);
            // With one-second frames, the closed canvas is on disk after 7 and has left the
            // console's loaded list after 130 more.
            Time.deltaTime = 1f;
            Frames.Run(7);
            Assert.True(File.Exists(FileOf(table)));
            Frames.Run(130);
            Assert.DoesNotContain(GameHost.Run("talronor_carto"), l => l.StartsWith("  " + CanvasKey(table.transform.position) + ":"));
            Time.deltaTime = 1f / 60f;
            Open(table);
            // Reopening reads the file back, so the stroke from 50 to 60 on row 50 shows at 55.
            Assert.Equal(Ink(1), Shown(55, 50));
            CloseWindow();

            // A table opened after the size change gets a 256-pixel texture.
            CartoPlugin.CanvasSize.Value = 256;
            MapTable small = NewTable();
            Open(small);
            Assert.Equal(256, Image.texture.width);
            CloseWindow();

            MapTable broken = NewTable();
            Directory.CreateDirectory(Path.GetDirectoryName(FileOf(broken)));
            // The file does not unpack. Opening logs an error, keeps the file under a name with a
            // .dañado- suffix and starts the canvas blank.
            File.WriteAllText(FileOf(broken), "esto no es un lienzo");
            int mark = L.Mark;
            Open(broken);
            Assert.Contains(L.LogsSince(mark, LogLevel.Error), l => l.Contains("se conserva el archivo y se empieza en blanco"));
            Assert.Single(Directory.GetFiles(Path.GetDirectoryName(FileOf(broken)), Path.GetFileName(FileOf(broken)) + ".dañado-*"));
            Assert.Equal(Ink(0), Shown(10, 10));
        }

        /// <summary>
        /// Uses the write switch. It returns null if no title prompt appeared, meaning the print
        /// was refused. Otherwise it enters the title and returns the last inventory item that
        /// holds an image.
        /// </summary>
        ItemDrop.ItemData Print(MapTable table, string title)
        {
            Assert.True(Near(table).m_writeSwitch.Interact(P, false, false));
            Frames.Run(3);
            if (TextInput.instance.m_queuedSign == null)
                return null;
            Assert.Equal("$talronor_carto_print_title", TextInput.instance.m_topic);
            TextInput.instance.OnEnter(title);
            return P.m_inventory.GetAllItems().LastOrDefault(i => i.m_customData.ContainsKey("talronor_carto_img"));
        }

        [Fact]
        public void PrintAMapScroll()
        {
            MapTable table = NewTable();
            // A blank canvas is refused before any title is asked for.
            Assert.Null(Print(table, "nada"));
            Assert.Contains("El lienzo está en blanco", StatusText);
            // The refused print left the editor open, so this stroke goes onto the table's canvas.
            Drag(100, 100, 200, 200);
            CloseWindow();
            Assert.False(IsOpen, "abierta");
            Assert.Equal(1, Saved(table).Get(150, 150));
            Assert.Null(Print(table, "sin piel"));
            // The cost is one deer hide; without it the print is refused and the missing item is
            // named.
            Assert.Contains("Te falta 1 [$item_deerhide] para imprimir", StatusText);
            CloseWindow();

            // Two hides go in, and one is left after printing, as asserted below.
            P.m_inventory.AddItem("DeerHide", 2, 1, 0, 0L, "");
            ItemDrop.ItemData map = Print(table, "Mi mapa");
            Assert.NotNull(map);
            Assert.Equal("talronor_MapScroll", map.m_dropPrefab.name);
            Assert.Equal("Mi mapa", map.m_customData["talronor_carto_title"]);
            Assert.Equal("Jugador", map.m_customData["talronor_carto_author"]);
            Assert.Equal(1, Decode(map.m_customData["talronor_carto_img"]).Get(150, 150));
            Assert.Equal(1, P.m_inventory.CountItems("$item_deerhide"));
            Assert.Equal("Mapa impreso: Mi mapa", World.LastMessage());
            CloseWindow();

            // Un lienzo de ruido no cabe en 16 KB.
            MapTable noisy = NewTable();
            var model = new CanvasModel(512, 512);
            var rnd = new System.Random(1);
            // Values from 0 to 15 on every pixel compress poorly, so the packed image exceeds the
            // 16 KB limit set next.
            for (int i = 0; i < model.Pixels.Length; i++) model.Pixels[i] = (byte)rnd.Next(16);
            Directory.CreateDirectory(Path.GetDirectoryName(FileOf(noisy)));
            File.WriteAllBytes(FileOf(noisy), global::Utils.Compress(model.Pack()));
            CartoPlugin.MaxPrintKB.Value = 16;
            Assert.Null(Print(noisy, "ruido"));
            Assert.Contains("El mapa es demasiado grande", StatusText);
        }

        /// <summary>
        /// Adds a 256 by 128 map item filled with ink 3 from 0, 0. The image is stored the way
        /// prints store it: packed, compressed, then Base64.
        /// </summary>
        ItemDrop.ItemData MapItem(string title)
        {
            var model = new CanvasModel(256, 128);
            model.Fill(0, 0, 3, null);
            ItemDrop.ItemData item = P.m_inventory.AddItem("talronor_MapScroll", 1, 1, 0, 0L, "");
            item.m_customData["talronor_carto_img"] = Convert.ToBase64String(global::Utils.Compress(model.Pack()));
            item.m_customData["talronor_carto_title"] = title;
            item.m_customData["talronor_carto_author"] = "Ana";
            return item;
        }

        [Fact]
        public void ViewAMapItemAndItsTooltip()
        {
            ItemDrop.ItemData map = MapItem("Costa");
            // Using the item opens a view-only window with the title and author, no tools and a
            // zoom hint.
            P.UseItem(P.m_inventory, map, true);
            Frames.Run();
            Assert.True(IsOpen);
            Assert.Equal("Costa  <size=70%>por Ana</size>", Window.GetComponentsInChildren<TextMeshProUGUI>(true).Single(t => t.name == "title").text);
            Assert.False(Window.GetComponentsInChildren<RectTransform>(true).Single(t => t.name == "tools").gameObject.activeSelf);
            Assert.Contains("Rueda: zoom", StatusText);
            Input.mousePosition = Screen(128, 64, 256);
            // One wheel step of 0.2 over the image gives zoom 1.3, and the shown UV rectangle
            // narrows below full width.
            Input.SetAxis("Mouse ScrollWheel", 0.2f);
            Frames.Run();
            Input.SetAxis("Mouse ScrollWheel", 0f);
            Frames.Run();
            Assert.EndsWith("zoom x1.3", StatusText);
            Assert.True(Image.uvRect.width < 1f);
            Assert.StartsWith("<color=orange>Costa</color>  (Ana)\n", ItemDrop.ItemData.GetTooltip(map, 1, false, 0f));
        }

        [Fact]
        public void MapsHangOnRemovablePlayerBuiltStands()
        {
            // Otro jugador conectado: su copia de los ZDO no pisa la del servidor.
            ZNet client = Net.ConnectClient("Bea");
            m_objects.Add(client.gameObject);
            GameHost.Server.MakeCurrent();
            ItemDrop.ItemData map = MapItem("Costa");
            ItemStand Stand(bool removable)
            {
                var piece = new GameObject("itemstand").AddComponent<Piece>();
                var stand = new GameObject("stand").AddComponent<ItemStand>();
                stand.transform.SetParent(piece.transform, false);
                // Only a stand with m_canBeRemoved true takes a map; the fixed one refuses with
                // the game's cant-attach message and the map stays in the inventory.
                stand.m_canBeRemoved = removable;
                stand.m_nview = stand.gameObject.AddComponent<ZNetView>();
                stand.m_nview.m_zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, 1);
                m_objects.Add(piece.gameObject);
                return stand;
            }
            ItemStand fixedStand = Stand(false);
            P.m_hovering = fixedStand.gameObject;
            P.UseItem(P.m_inventory, map, false);
            Assert.Equal("[$piece_itemstand_cantattach]", World.LastMessage());
            Assert.Contains(map, P.m_inventory.GetAllItems());

            ItemStand stand = Stand(true);
            P.m_hovering = stand.gameObject;
            P.UseItem(P.m_inventory, map, false);
            Assert.DoesNotContain(map, P.m_inventory.GetAllItems());
            Frames.Run(60);
            Transform sheet = stand.GetComponentsInChildren<Transform>(true).Single(t => t.name == "talronor_carto_sheet");
            // The sheet scale is width by height: 1 by 0.5 for the 256 by 128 map at 1 m, and 2 by
            // 1 after two size steps at 2 m.
            Assert.Equal(new Vector3(1f, 0.5f, 1f), sheet.localScale);
            Assert.StartsWith("<color=orange>Costa</color> <color=#bbbbbb>(Ana)</color>", stand.GetHoverText());
            Assert.EndsWith("Tamaño 1 m", stand.GetHoverText());
            // Mayús+E dos veces seguidas: dos pasos de tamaño.
            Assert.True(stand.Interact(P, false, true));
            Frames.Run();
            Assert.True(stand.Interact(P, false, true));
            Frames.Run(20);
            Assert.Equal(new Vector3(2f, 1f, 1f), sheet.localScale);
            Assert.EndsWith("Tamaño 2 m", stand.GetHoverText());
            // The client's copy of the stand's ZDO must carry the same type value after resizing,
            // and itemHash 0 after the map is taken down.
            ZDO seen = client.m_zdoMan.GetZDO(stand.m_nview.GetZDO().m_uid);
            Assert.Equal(stand.m_nview.GetZDO().GetInt(ZDOVars.s_type), seen.GetInt(ZDOVars.s_type));
            // An interact with the first flag set takes the map back into the inventory and
            // empties the stand.
            Assert.True(stand.Interact(P, true, false));
            Frames.Run(20);
            Assert.Contains(P.m_inventory.GetAllItems(), i => i.m_customData["talronor_carto_title"] == "Costa");
            Assert.False(stand.HaveAttachment());
            Assert.Equal(0, seen.GetInt("itemHash"));
        }

        [Fact]
        public void PrefabsAreRegisteredAndTheFrameHangsAMap()
        {
            GameObject item = ZNetScene.instance.GetPrefab("talronor_MapScroll");
            Assert.NotNull(item);
            Assert.Same(item, ObjectDB.instance.GetItemPrefab("talronor_MapScroll"));
            Assert.Equal("$talronor_carto_mapitem", item.GetComponent<ItemDrop>().m_itemData.m_shared.m_name);
            GameObject framePrefab = ZNetScene.instance.GetPrefab("talronor_MapFrame");
            Assert.NotNull(framePrefab);
            // The default frame cost is a single entry of 4 Wood. Setting Stone:2;Wood:1 rebuilds
            // the list in that order, and the finally puts the default back.
            Piece.Requirement cost = framePrefab.GetComponent<Piece>().m_resources.Single();
            Assert.Equal(("Wood", 4), (cost.m_resItem.name, cost.m_amount));
            CartoPlugin.FrameCost.Value = "Stone:2;Wood:1";
            try
            {
                Assert.Equal(new[] { "Stone", "Wood" }, framePrefab.GetComponent<Piece>().m_resources.Select(r => r.m_resItem.name));
            }
            finally { CartoPlugin.FrameCost.Value = "Wood:4"; }

            // An instance of the frame prefab with its own ZDO; its map quad stays hidden until a
            // map is hung on it.
            GameObject frame = UnityEngine.Object.Instantiate(framePrefab);
            frame.SetActive(true);
            frame.GetComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(Vector3.zero, 2);
            m_objects.Add(frame);
            Frames.Run();
            MeshRenderer quad = frame.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "talronor_map");
            Assert.False(quad.enabled);
            ItemDrop.ItemData map = MapItem("Valle");
            P.m_hovering = frame;
            P.UseItem(P.m_inventory, map, false);
            Frames.Run();
            Assert.True(quad.enabled);
            Assert.DoesNotContain(map, P.m_inventory.GetAllItems());
            // The frame has exactly one Interactable, and using it takes the map down and hides
            // the quad again.
            Interactable hung = frame.GetComponentsInChildren<MonoBehaviour>().OfType<Interactable>().Single();
            Assert.True(hung.Interact(P, false, false));
            Frames.Run();
            Assert.False(quad.enabled);
            Assert.Contains(P.m_inventory.GetAllItems(), i => i.m_customData["talronor_carto_title"] == "Valle");
        }

        [Fact]
        public void ConsoleAndInputLockedWhileTheEditorIsOpen()
        {
            MapTable table = NewTable();
            Open(table);
            // While the editor is open the player takes no input, the cursor is unlocked and W
            // does not move them.
            Assert.False(P.TakeInput());
            Assert.Equal(CursorLockMode.None, ZCursor.LockState);
            Vector3 at = P.transform.position;
            Input.Press(KeyCode.W);
            Frames.Run(10);
            Input.Release(KeyCode.W);
            Assert.Equal(at, P.transform.position);
            List<string> status = GameHost.Run("talronor_carto");
            Assert.Equal("talronor.carto 0.1.2 | activo=True | prefabs=True | ventana=True | sesión=True", status[0]);
            Assert.StartsWith("talronor.carto servidor: ", status[1]);
            // This table lists one drawer, the local player with the editor open.
            Assert.Contains(status, l => l.StartsWith("  " + CanvasKey(table.transform.position) + ": 512x512 dibujantes=1"));
            // Escape closes the editor without opening the game menu, and input returns to the
            // player.
            Key(KeyCode.Escape);
            Assert.False(IsOpen);
            Assert.False(global::Menu.IsVisible());
            Assert.True(P.TakeInput());
        }
    }
}

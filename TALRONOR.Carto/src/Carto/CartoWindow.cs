/*
 * Builds a fullscreen uGUI editor the first time it is opened, then hides and reuses it, and shows
 * either the shared table canvas from CanvasClient or a separately supplied read-only model.
 * OpenDraw or OpenView runs Ensure to build the UI, sets the mode and model source, then calls
 * Show. The host must call Tick every frame. Tick closes the window when its conditions fail,
 * copies the current model into a texture, applies pan and zoom through the RawImage uvRect, and
 * turns mouse input into ops for CanvasClient. All state is static and shared by both modes; Close
 * ends any draw session, and Destroy also releases the UI and texture.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TALRONOR.Carto.Canvas;
using TALRONOR.Carto.Net;
using TALRONOR.Core.Localization;
using TALRONOR.Core.Ui;
using Object = UnityEngine.Object;

namespace TALRONOR.Carto
{
    // Fullscreen canvas editor with two modes. A table's editing session drives the draw mode (the
    // shared model from CanvasClient), while opening a map item switches to that item's own model
    // in view mode (pan/zoom only) with the tool panel hidden. Freehand drags are turned into
    // small Stroke ops streamed at ~20 Hz while the button is held.
    internal static class CartoWindow
    {
        /// <summary>
        /// Draw reads CanvasClient.Model and shows the tool panel; View reads s_viewModel and only
        /// pans and zooms.
        /// </summary>
        private enum Mode { Draw, View }

        /// <summary>
        /// Brush and Eraser stream freehand segments, Eraser painting ink 0. Fill submits one
        /// FillAt on press. Line sends a single two-point stroke on release.
        /// </summary>
        private enum Tool { Brush, Eraser, Fill, Line }

        // Brush radii; the size buttons show the resulting width (2r+1).
        private static readonly int[] Sizes = { 0, 1, 2, 4, 8 };

        /// <summary>
        /// Zoom is clamped to 1..MaxZoom; at 8 the visible UV window covers one eighth of each
        /// axis.
        /// </summary>
        private const float MaxZoom = 8f;
        /// <summary>
        /// Seconds between freehand segment submits: 0.05 s gives about 20 per second.
        /// </summary>
        private const float StrokeFlush = 0.05f;
        /// <summary>
        /// Layout sizes are in canvas units at the scaler's 1920x1080 reference resolution.
        /// </summary>
        private const float WindowW = 1340f;
        private const float WindowH = 900f;
        private const float PanelW = 270f;
        private const float ImageSize = 790f;
        private const float ViewTop = 58f;
        private const float StatusH = 24f;

        /// <summary>
        /// Null until Ensure builds the UI; IsOpen and Ensure both key off it.
        /// </summary>
        private static GameObject s_root;
        private static UnityEngine.Canvas s_canvas;
        private static RectTransform s_imageRect;
        private static RawImage s_image;
        private static TextMeshProUGUI s_title;
        private static TextMeshProUGUI s_status;
        private static GameObject s_tools;
        /// <summary>
        /// Rebuilt by UpdateTexture whenever s_texFor, the model size or the texture itself no
        /// longer match.
        /// </summary>
        private static Texture2D s_tex;
        /// <summary>
        /// Pixel buffer handed back to MapData.Upload each frame so it can be reused; it is nulled
        /// whenever the texture is replaced.
        /// </summary>
        private static Color32[] s_buffer;
        /// <summary>
        /// Model the texture was built for; ResetView nulls it to force a rebuild on the next Tick.
        /// </summary>
        private static CanvasModel s_texFor;
        private static Mode s_mode;
        private static CanvasModel s_viewModel;
        private static MapTable s_table;
        private static Tool s_tool = Tool.Brush;
        /// <summary>
        /// Palette index of the active ink; ink 0 is what the eraser paints.
        /// </summary>
        private static byte s_color = 1;
        /// <summary>
        /// Index into Sizes; the default 1 means radius 1, which is a width of 3.
        /// </summary>
        private static int s_sizeIndex = 1;
        private static float s_zoom = 1f;
        /// <summary>
        /// Centre of the visible window in UV space (0..1); UpdateTexture clamps it so the window
        /// stays inside the texture.
        /// </summary>
        private static Vector2 s_center = new Vector2(0.5f, 0.5f);

        /// <summary>
        /// True from a brush, eraser or line press until release; a fill never sets it.
        /// </summary>
        private static bool s_drawing;
        /// <summary>
        /// Last recorded pixel of a freehand stroke, or the current end point of a line.
        /// </summary>
        private static int s_lastX;
        private static int s_lastY;
        /// <summary>
        /// Line anchor, fixed at the pixel where the button was pressed.
        /// </summary>
        private static int s_lineX;
        private static int s_lineY;
        // Committed pixels of the current freehand stroke, flushed at ~20 Hz so collaborators
        // watch it grow instead of seeing nothing until the button is released.
        private static readonly List<int> s_xs = new List<int>();
        /// <summary>
        /// Parallel to s_xs: index i of both lists is one pixel.
        /// </summary>
        private static readonly List<int> s_ys = new List<int>();
        /// <summary>
        /// Time of the last segment submit, compared against StrokeFlush.
        /// </summary>
        private static float s_lastFlush;
        /// <summary>
        /// True while a right- or middle-button drag is panning; s_panFrom holds the previous
        /// frame's pointer.
        /// </summary>
        private static bool s_panning;
        private static Vector2 s_panFrom;
        /// <summary>
        /// Unscaled time of the first Clear click; 0 after a confirmed clear.
        /// </summary>
        private static float s_clearArmed;

        /// <summary>
        /// Kept so RefreshSelection can tint the current choice; swatch outline i belongs to
        /// palette ink i.
        /// </summary>
        private static readonly Dictionary<Tool, Button> s_toolButtons = new Dictionary<Tool, Button>();
        private static readonly List<Button> s_sizeButtons = new List<Button>();
        private static readonly List<Outline> s_swatchOutlines = new List<Outline>();
        private static Button s_clearButton;

        /// <summary>
        /// Message shown before the status line until s_toastUntil passes.
        /// </summary>
        private static string s_toast;
        private static float s_toastUntil;

        public static bool IsOpen => s_root != null && s_root.activeSelf;

        /// <summary>Frame on which Escape closed the window.</summary>
        private static int s_closedFrame = -1;

        /// <summary>Open, or closed by Escape on this very frame, so that the same Escape does
        /// not also open the pause menu.</summary>
        public static bool BlocksMenu => IsOpen || Time.frameCount == s_closedFrame;

        public static bool IsDrawing => IsOpen && s_mode == Mode.Draw;

        /// <summary>
        /// Can be null in draw mode while CanvasClient has no model yet; UpdateTexture and Tick
        /// handle that.
        /// </summary>
        public static CanvasModel CurrentModel => s_mode == Mode.Draw ? CanvasClient.Model : s_viewModel;

        public static MapTable CurrentTable => s_mode == Mode.Draw ? s_table : null;

        // Opens the editor for a table the caller just began to draw on. Does nothing if unavailable.
        public static void OpenDraw(MapTable table)
        {
            // Draw mode needs a networked table with a valid ZNetView, because its ZDO id is what
            // CanvasClient.Begin receives.
            ZNetView view = table != null ? table.GetComponent<ZNetView>() : null;
            if (view == null || !view.IsValid()) return;
            // Ensure fails while InventoryGui has no instance, leaving the window closed.
            if (!Ensure()) return;

            s_mode = Mode.Draw;
            s_table = table;
            s_viewModel = null;
            CanvasClient.Begin(view.GetZDO().m_uid);
            s_tools.SetActive(true);
            s_title.text = L("talronor_carto_table_title");
            // ResetView also clears s_texFor, so the first Tick after opening builds a texture for
            // the new model.
            ResetView();
            Show();
        }

        // Opens a map item read-only: pan/zoom only.
        public static void OpenView(CanvasModel model, string title, string author)
        {
            if (model == null) return;
            if (!Ensure()) return;

            // Close only ends sessions in draw mode, so a live draw session is ended here before
            // the mode changes, which would otherwise leave it running.
            if (s_mode == Mode.Draw && CanvasClient.Active) CanvasClient.End();
            s_mode = Mode.View;
            s_table = null;
            s_viewModel = model;
            s_tools.SetActive(false);
            // The author suffix uses TMP rich text to render smaller than the title.
            s_title.text = (string.IsNullOrEmpty(title) ? L("talronor_carto_map") : title)
                + (string.IsNullOrEmpty(author) ? "" : "  <size=70%>" + L("talronor_carto_by", author) + "</size>");
            ResetView();
            Show();
        }

        private static void Show()
        {
            // The inventory is hidden so its panel does not stay open under the editor.
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
                InventoryGui.instance.Hide();
            // Clears stroke and pan flags so nothing from a previous opening carries over.
            s_drawing = false;
            s_panning = false;
            // Starts hidden if a text dialog or the console is up; Tick shows the canvas again
            // once they close.
            if (s_canvas != null) s_canvas.enabled = !TextInput.IsVisible() && !Console.IsVisible();
            s_root.SetActive(true);
        }

        public static void Close()
        {
            if (s_mode == Mode.Draw)
            {
                // Sends the pending freehand segment and flushes queued ops before the session
                // ends.
                FinishStroke();
                CanvasClient.End();
            }
            s_table = null;
            s_viewModel = null;
            // Only deactivated, so reopening reuses the built UI.
            if (s_root != null) s_root.SetActive(false);
        }

        // Called on mod unload.
        public static void Destroy()
        {
            // Close runs first so an active draw session is ended before the UI goes away.
            Close();
            if (s_root != null) Object.Destroy(s_root);
            s_root = null;
            if (s_tex != null) Object.Destroy(s_tex);
            s_tex = null;
            s_texFor = null;
            s_buffer = null;
            // Emptied because a later Ensure rebuild adds fresh buttons; otherwise these lists
            // would still hold destroyed ones.
            s_toolButtons.Clear();
            s_sizeButtons.Clear();
            s_swatchOutlines.Clear();
        }

        private static void ResetView()
        {
            s_zoom = 1f;
            s_center = new Vector2(0.5f, 0.5f);
            s_texFor = null;
        }

        private static bool Ensure()
        {
            // The UI is built once and reused.
            if (s_root != null) return true;
            // Building needs InventoryGui for the background style and the button prefab.
            if (InventoryGui.instance == null) return false;

            s_root = new GameObject("talronor_carto_window", typeof(RectTransform));
            Object.DontDestroyOnLoad(s_root);
            s_canvas = s_root.AddComponent<UnityEngine.Canvas>();
            s_canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above overlay canvases with lower orders.
            s_canvas.sortingOrder = 31000;
            CanvasScaler scaler = s_root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            // MatchWidthOrHeight scales the fixed-size window with the screen relative to
            // 1920x1080.
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            s_root.AddComponent<GraphicRaycaster>();

            RectTransform window = Rect("window", s_root.transform, new Vector2(WindowW, WindowH));
            Image background = window.gameObject.AddComponent<Image>();
            VanillaStyle.CopyImage(VanillaStyle.InventoryBackground(), background);

            s_title = VanillaStyle.NewText(window, "title", VanillaStyle.TitleFont, 30f, TextAlignmentOptions.Center);
            Place(s_title.rectTransform, 20f, 14f, WindowW - 40f, 40f);

            s_status = VanillaStyle.NewText(window, "status", VanillaStyle.BodyFont, 16f, TextAlignmentOptions.Left);
            // The status line sits under the viewport, sharing its left edge at PanelW + 50.
            Place(s_status.rectTransform, PanelW + 50f, WindowH - 48f, WindowW - PanelW - 74f, StatusH);
            s_status.overflowMode = TextOverflowModes.Ellipsis;

            // The viewport masks to its own rect over a flat dark backing.
            RectTransform viewport = Rect("viewport", window, new Vector2(ImageSize, ImageSize));
            Place(viewport, PanelW + 50f, ViewTop, ImageSize, ImageSize);
            viewport.gameObject.AddComponent<RectMask2D>();
            Image backing = viewport.gameObject.AddComponent<Image>();
            backing.color = new Color(0f, 0f, 0f, 0.35f);

            // The image stretches over the viewport with a 6-unit inset, so the dark backing shows
            // as a frame.
            s_image = new GameObject("image", typeof(RectTransform)).AddComponent<RawImage>();
            s_imageRect = s_image.rectTransform;
            s_imageRect.SetParent(viewport, false);
            s_imageRect.anchorMin = Vector2.zero;
            s_imageRect.anchorMax = Vector2.one;
            s_imageRect.offsetMin = new Vector2(6f, 6f);
            s_imageRect.offsetMax = new Vector2(-6f, -6f);

            RectTransform tools = Rect("tools", window, new Vector2(PanelW, ImageSize + 30f));
            Place(tools, 24f, ViewTop, PanelW, ImageSize + 30f);
            s_tools = tools.gameObject;
            // Running y cursor: Header advances it, while AddTool does not, so rows are spaced by
            // hand below.
            float y = 0f;
            Header(tools, L("talronor_carto_tools"), ref y);
            AddTool(tools, Tool.Brush, L("talronor_carto_brush"), 0, ref y);
            AddTool(tools, Tool.Eraser, L("talronor_carto_eraser"), 1, ref y);
            // Brush and Eraser share one row in columns 0 and 1; this skips to the Fill/Line row.
            y += 44f;
            AddTool(tools, Tool.Fill, L("talronor_carto_fill"), 0, ref y);
            AddTool(tools, Tool.Line, L("talronor_carto_line"), 1, ref y);
            y += 52f;

            Header(tools, L("talronor_carto_size"), ref y);
            for (int i = 0; i < Sizes.Length; i++)
            {
                // Copied so each lambda captures its own index rather than the loop variable.
                int index = i;
                // The caption is the brush width, 2r+1; for example radius 4 shows "9".
                Button button = MakeButton(tools, (Sizes[i] * 2 + 1).ToString(), () => { s_sizeIndex = index; RefreshSelection(); });
                Place(button.GetComponent<RectTransform>(), i * 53f, y, 48f, 38f);
                s_sizeButtons.Add(button);
            }
            y += 50f;

            Header(tools, L("talronor_carto_inks"), ref y);
            for (int i = 0; i < Palette.Count; i++)
            {
                // Captured per iteration, like index above.
                byte ink = (byte)i;
                GameObject tile = new GameObject("ink" + i, typeof(RectTransform));
                tile.transform.SetParent(tools, false);
                Image swatch = tile.AddComponent<Image>();
                swatch.color = MapData.Colors[i];
                Button button = tile.AddComponent<Button>();
                button.targetGraphic = swatch;
                button.onClick.AddListener(() =>
                {
                    s_color = ink;
                    // Choosing an ink while erasing switches to Brush so the choice has a visible
                    // effect.
                    if (s_tool == Tool.Eraser) s_tool = Tool.Brush;
                    RefreshSelection();
                });
                Outline outline = tile.AddComponent<Outline>();
                outline.effectColor = new Color(1f, 0.85f, 0.4f, 1f);
                outline.effectDistance = new Vector2(3f, -3f);
                s_swatchOutlines.Add(outline);
                // Four swatches per row; ink 5 lands in column 1, row 1, at x 66 and y + 50.
                Place(tile.GetComponent<RectTransform>(), (i % 4) * 66f, y + (i / 4) * 50f, 58f, 42f);
            }
            // Space reserved for the swatch rows before the action buttons.
            y += 214f;

            Button undo = MakeButton(tools, L("talronor_carto_undo"), CanvasClient.RequestUndo);
            Place(undo.GetComponent<RectTransform>(), 0f, y, 128f, 40f);
            // Print always uses the shared table model, which matches the panel only being visible
            // in draw mode.
            Button print = MakeButton(tools, L("talronor_carto_print"), () => PrintFlow.Begin(CanvasClient.Model));
            Place(print.GetComponent<RectTransform>(), 136f, y, 128f, 40f);
            y += 48f;

            s_clearButton = MakeButton(tools, L("talronor_carto_clear"), OnClear);
            Place(s_clearButton.GetComponent<RectTransform>(), 0f, y, 264f, 40f);

            Button close = MakeButton(window, L("talronor_carto_close"), Close);
            Place(close.GetComponent<RectTransform>(), 24f, WindowH - 58f, PanelW, 40f);
            // Moved last so the status text renders above its sibling elements.
            s_status.transform.SetAsLastSibling();

            RefreshSelection();
            // Built hidden; Show activates it.
            s_root.SetActive(false);
            return true;
        }

        private static RectTransform Rect(string name, Transform parent, Vector2 size)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            RectTransform rt = go.GetComponent<RectTransform>();
            rt.sizeDelta = size;
            return rt;
        }

        // Top-left anchored placement so the layout reads in plain pixel coordinates.
        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            // With anchor and pivot at top-left, x grows right and y grows down; y is negated
            // because Unity's anchored y grows upward.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, -y);
        }

        private static void Header(RectTransform parent, string text, ref float y)
        {
            TextMeshProUGUI label = VanillaStyle.NewText(parent, "header", VanillaStyle.TitleFont, 19f, TextAlignmentOptions.Left);
            Place(label.rectTransform, 0f, y, PanelW, 26f);
            label.text = text;
            y += 30f;
        }

        private static void AddTool(RectTransform parent, Tool tool, string label, int column, ref float y)
        {
            Button button = MakeButton(parent, label, () => { s_tool = tool; RefreshSelection(); });
            Place(button.GetComponent<RectTransform>(), column * 136f, y, 128f, 40f);
            s_toolButtons[tool] = button;
        }

        private static Button MakeButton(Transform parent, string label, Action onClick)
        {
            // The craft button is cloned for its look when it exists; otherwise a plain dark
            // button is built.
            Button source = InventoryGui.instance != null ? InventoryGui.instance.m_craftButton : null;
            GameObject go;
            if (source != null)
            {
                go = Object.Instantiate(source.gameObject, parent, false);
                // Strips the UIGamePad components copied with the prefab.
                foreach (UIGamePad pad in go.GetComponentsInChildren<UIGamePad>(true))
                    Object.Destroy(pad);
            }
            else
            {
                go = new GameObject("button", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                go.AddComponent<Image>().color = new Color(0.2f, 0.15f, 0.1f, 0.9f);
                go.AddComponent<Button>();
            }
            go.name = "talronor_btn";
            go.SetActive(true);

            // Sharing the vanilla button prefab keeps its whole color set; only the click target
            // and the caption are swapped over.
            Button button = go.GetComponent<Button>();
            // A new event replaces every listener copied from the craft button, persistent ones
            // included, so only onClick runs.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => onClick());
            button.interactable = true;

            // The prefab's own caption is reused; only a bare fallback button gets a new label
            // stretched over it.
            TMP_Text text = go.GetComponentInChildren<TMP_Text>(true);
            if (text == null)
            {
                text = VanillaStyle.NewText(go.transform, "label", VanillaStyle.BodyFont, 18f, TextAlignmentOptions.Center);
                RectTransform rt = text.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
            }
            text.text = label;
            // Auto-sizing between 12 and 20 lets longer localized captions fit the fixed button
            // widths.
            text.enableAutoSizing = true;
            text.fontSizeMin = 12f;
            text.fontSizeMax = 20f;
            return button;
        }

        private static void RefreshSelection()
        {
            foreach (var entry in s_toolButtons)
                Tint(entry.Value, entry.Key == s_tool);
            for (int i = 0; i < s_sizeButtons.Count; i++) Tint(s_sizeButtons[i], i == s_sizeIndex);
            for (int i = 0; i < s_swatchOutlines.Count; i++)
                s_swatchOutlines[i].enabled = i == s_color && s_tool != Tool.Eraser;
        }

        // The prefab button's own colors stay authoritative for hover and press; selection just
        // gets a constant warm tint to mark it while idle.
        private static void Tint(Button b, bool selected)
        {
            if (b != null && b.targetGraphic != null)
                b.targetGraphic.color = selected ? new Color(1f, 0.8f, 0.45f) : Color.white;
        }

        private static void OnClear()
        {
            // A config switch can disable clearing, which then only shows a toast.
            if (!CartoPlugin.AllowClear.Value)
            {
                Toast(L("talronor_carto_clear_disabled"));
                return;
            }
            // Two clicks within three seconds to confirm.
            if (Time.unscaledTime - s_clearArmed > 3f)
            {
                // The first click, or one more than 3 s after the last, arms the clear and asks
                // for confirmation.
                s_clearArmed = Time.unscaledTime;
                Toast(L("talronor_carto_clear_confirm"));
                return;
            }
            // Disarmed so a third click has to arm again.
            s_clearArmed = 0f;
            CanvasClient.Submit(Op.ClearAll(0));
        }

        public static void Toast(string text)
        {
            s_toast = text;
            // Kept for 3 s of unscaled time; UpdateStatus shows it in front of the status text.
            s_toastUntil = Time.unscaledTime + 3f;
        }

        public static void Tick()
        {
            if (!IsOpen) return;

            Player player = Player.m_localPlayer;
            // The window closes with no local player, on death or when the pause menu opens.
            if (player == null || player.IsDead() || Menu.IsVisible())
            {
                Close();
                return;
            }
            // In draw mode, walking away or losing the table ends the session.
            if (s_mode == Mode.Draw && (s_table == null ||
                Vector3.Distance(player.transform.position, s_table.transform.position) > CartoPlugin.MaxDrawDistance.Value))
            {
                Close();
                return;
            }
            // Escape counts only while the canvas is visible and no text input is open; the frame
            // is recorded so BlocksMenu stays true for the rest of it.
            if (ZInput.GetKeyDown(KeyCode.Escape) && (s_canvas == null || s_canvas.enabled) && !TextInput.IsVisible())
            {
                s_closedFrame = Time.frameCount;
                Close();
                return;
            }

            // Order per frame: texture and uv window first, then input against that window, then
            // CanvasClient.Tick, then the status line.
            CanvasModel model = CurrentModel;
            UpdateTexture(model);

            // While a text dialog or the console is open, the window is hidden and takes no input.
            bool typing = TextInput.IsVisible() || Console.IsVisible();
            // enabled is only written when it differs from the wanted value.
            if (s_canvas != null && s_canvas.enabled == typing) s_canvas.enabled = !typing;

            // Input is also skipped while chat has focus and when there is no model yet.
            if (!typing && (Chat.instance == null || !Chat.instance.HasFocus()) && model != null)
            {
                HandleView(model);
                if (s_mode == Mode.Draw)
                {
                    HandleDrawing(model);
                    HandleShortcuts();
                }
            }

            // CanvasClient.Tick runs in view mode too, whenever the window is open.
            CanvasClient.Tick();
            UpdateStatus(model);
        }

        private static void UpdateTexture(CanvasModel model)
        {
            if (model == null) { s_image.texture = null; return; }

            // Rebuilds on a new model, a missing texture or a changed size.
            if (s_texFor != model || s_tex == null || s_tex.width != model.Width || s_tex.height != model.Height)
            {
                if (s_tex != null) Object.Destroy(s_tex);
                s_tex = MapData.NewTexture(model);
                s_buffer = null;
                s_texFor = model;
                s_image.texture = s_tex;
            }

            // Upload returns the buffer to pass in on the next call.
            s_buffer = MapData.Upload(model, s_tex, s_buffer);

            // The visible window is 1/zoom of each axis. At zoom 2 it is 0.5 wide, and the centre
            // is clamped to 0.25..0.75 so the window never leaves 0..1; at zoom 1 the centre is
            // pinned to 0.5.
            float scale = 1f / s_zoom;
            s_center.x = Mathf.Clamp(s_center.x, scale / 2f, 1f - scale / 2f);
            s_center.y = Mathf.Clamp(s_center.y, scale / 2f, 1f - scale / 2f);
            s_image.uvRect = new Rect(s_center.x - scale / 2f, s_center.y - scale / 2f, scale, scale);
        }

        // Pointer position inside the image as a 0..1 UV through the current pan/zoom window.
        private static bool PointerUv(out Vector2 uv)
        {
            uv = Vector2.zero;
            // A null camera is what screen-space overlay canvases take.
            if (!RectTransformUtility.ScreenPointToLocalPointInRectangle(s_imageRect, ZInput.pointerPosition, null, out Vector2 local))
                return false;
            Rect r = s_imageRect.rect;
            // Fraction across the image rect, with 0..1 inside; a point outside counts as not over
            // the image.
            Vector2 frac = new Vector2((local.x - r.xMin) / r.width, (local.y - r.yMin) / r.height);
            if (frac.x < 0f || frac.y < 0f || frac.x > 1f || frac.y > 1f)
                return false;
            Rect u = s_image.uvRect;
            // The fraction is mapped into the uvRect window: with uvRect x 0.25 and width 0.5, a
            // pointer at frac 0.5 gives u 0.5.
            uv = new Vector2(u.x + frac.x * u.width, u.y + frac.y * u.height);
            return true;
        }

        private static bool PointerPixel(CanvasModel model, out int x, out int y)
        {
            x = y = 0;
            if (!PointerUv(out Vector2 uv)) return false;
            // Pixel rows run top-down while v runs bottom-up, so v is flipped.
            x = Mathf.Clamp(Mathf.FloorToInt(uv.x * model.Width), 0, model.Width - 1);
            // With height 256, v 0.999 floors to 255 and gives row 0; v exactly 1 gives -1, which
            // the clamp returns to row 0.
            y = Mathf.Clamp((model.Height - 1) - Mathf.FloorToInt(uv.y * model.Height), 0, model.Height - 1);
            return true;
        }

        private static void HandleView(CanvasModel model)
        {
            bool over = PointerUv(out Vector2 uv);

            float scroll = ZInput.GetMouseScrollWheel();
            // Each scroll step multiplies zoom by 1.25 or 0.8, and only while the pointer is over
            // the image.
            if (over && Mathf.Abs(scroll) > 0.0001f)
            {
                float before = s_zoom;
                s_zoom = Mathf.Clamp(s_zoom * (scroll > 0f ? 1.25f : 0.8f), 1f, MaxZoom);
                // Keeps the point under the pointer fixed: zooming 1 to 1.25 with u 0.8 and centre
                // 0.5 gives 0.8 + (-0.3 × 0.8) = 0.56. UpdateTexture clamps the result.
                s_center = uv + (s_center - uv) * (before / s_zoom);
            }

            bool dragging = ZInput.GetMouseButton(1) || ZInput.GetMouseButton(2);
            Vector2 pointer = ZInput.pointerPosition;
            // Once started, a pan continues while the button is held, even after the pointer
            // leaves the image.
            if ((s_panning || over) && dragging)
            {
                if (s_panning)
                {
                    Vector2 delta = pointer - s_panFrom;
                    // Screen pixels per UV unit are the image width times zoom times the root's
                    // scale; dividing the pointer delta by this and subtracting it makes the
                    // content follow the pointer.
                    float scale = s_imageRect.rect.width * s_zoom * s_root.transform.lossyScale.x;
                    if (scale > 0f) s_center -= delta / scale;
                }
                s_panning = true;
                // Stored every frame, so each delta is the movement since the last frame.
                s_panFrom = pointer;
            }
            else
            {
                s_panning = false;
            }
        }

        private static void HandleDrawing(CanvasModel model)
        {
            bool over = PointerPixel(model, out int x, out int y);
            bool down = ZInput.GetMouseButtonDown(0);
            bool hold = ZInput.GetMouseButton(0);

            if (!s_drawing)
            {
                // A stroke starts only on the press frame, over the image and not during a pan.
                if (!down || !over || s_panning) return;
                if (!CanDraw()) return;

                // Fill is sent at once and leaves s_drawing false, so the release does nothing
                // further.
                if (s_tool == Tool.Fill)
                    CanvasClient.Submit(Op.FillAt(s_color, x, y));
                else
                {
                    s_drawing = true;
                    s_lastX = x;
                    s_lastY = y;
                    s_lineX = x;
                    s_lineY = y;
                    s_xs.Clear();
                    s_ys.Clear();
                    s_xs.Add(x);
                    s_ys.Add(y);
                    s_lastFlush = Time.unscaledTime;
                }
            }
            else if (!hold)
            {
                if (s_tool == Tool.Line)
                {
                    if (over) { s_lastX = x; s_lastY = y; }
                    // The line is one two-point stroke in s_color; released outside the image, it
                    // ends at the last in-image point.
                    CanvasClient.Submit(Op.Stroke(s_color, Sizes[s_sizeIndex], new[] { s_lineX, s_lastX }, new[] { s_lineY, s_lastY }));
                }
                // For Line, FinishStroke sends nothing more; it clears state and flushes the
                // stroke just queued.
                FinishStroke();
            }
            else if (s_tool == Tool.Line)
            {
                if (over) { s_lastX = x; s_lastY = y; }
            }
            else
            {
                // Freehand: record pixels while the button is held so the whole path shows up as
                // one stroke instead of a dot at the press and a dot at the release. Repeats of
                // the same pixel are skipped to reduce traffic.
                if (over && (x != s_lastX || y != s_lastY))
                {
                    s_xs.Add(x);
                    s_ys.Add(y);
                    s_lastX = x;
                    s_lastY = y;
                }
                // A segment is sent once 256 points pile up or StrokeFlush has passed, whichever
                // comes first.
                if (s_xs.Count >= 256 || Time.unscaledTime - s_lastFlush >= StrokeFlush)
                    SubmitStrokeSegment();
            }
        }

        /// <summary>
        /// The eraser paints ink 0; every other tool paints the selected ink.
        /// </summary>
        private static byte BrushColor => s_tool == Tool.Eraser ? (byte)0 : s_color;

        // Sends the committed pixels and starts the next segment at the last of them, so adjacent
        // ops overlap by one pixel and the drawn path stays continuous.
        private static void SubmitStrokeSegment()
        {
            // With no points, only the timer restarts.
            if (s_xs.Count > 0)
            {
                CanvasClient.Submit(Op.Stroke(BrushColor, Sizes[s_sizeIndex], s_xs, s_ys));
                int lastX = s_xs[s_xs.Count - 1];
                int lastY = s_ys[s_ys.Count - 1];
                s_xs.Clear();
                s_ys.Clear();
                s_xs.Add(lastX);
                s_ys.Add(lastY);
            }
            s_lastFlush = Time.unscaledTime;
        }

        private static void FinishStroke()
        {
            // Line tools send their own op on release, so only freehand strokes flush remaining
            // points here.
            if (s_drawing && s_tool != Tool.Line && s_xs.Count > 0)
                SubmitStrokeSegment();
            s_drawing = false;
            s_xs.Clear();
            s_ys.Clear();
            // Pushes any queued ops out to CanvasClient's peers without waiting for its own
            // timing.
            CanvasClient.Flush();
        }

        // Same ward protection rules vanilla signs apply.
        private static bool CanDraw()
        {
            // Checked only for a table and only when RespectWards is on, using access at the
            // table's position.
            if (s_table != null && CartoPlugin.RespectWards.Value &&
                !PrivateArea.CheckAccess(s_table.transform.position, 0f, true, false))
            {
                Toast(L("talronor_carto_noaccess"));
                return false;
            }
            return true;
        }

        private static void HandleShortcuts()
        {
            bool ctrl = ZInput.GetKey(KeyCode.LeftControl) || ZInput.GetKey(KeyCode.RightControl);
            // Ctrl+Z asks CanvasClient for an undo, the same as the Undo button.
            if (ctrl && ZInput.GetKeyDown(KeyCode.Z))
                CanvasClient.RequestUndo();
            // The bracket keys step the size, clamped to indices 0..Sizes.Length-1.
            if (ZInput.GetKeyDown(KeyCode.LeftBracket)) { s_sizeIndex = Mathf.Max(0, s_sizeIndex - 1); RefreshSelection(); }
            if (ZInput.GetKeyDown(KeyCode.RightBracket)) { s_sizeIndex = Mathf.Min(Sizes.Length - 1, s_sizeIndex + 1); RefreshSelection(); }
        }

        private static void UpdateStatus(CanvasModel model)
        {
            string status;
            // With no model in draw mode, the status reads loading while CanvasClient is still
            // waiting, and unavailable otherwise.
            if (s_mode == Mode.Draw && model == null)
                status = L(CanvasClient.Waiting ? "talronor_carto_loading" : "talronor_carto_unavailable");
            else if (s_mode == Mode.Draw)
                status = L("talronor_carto_drawing_now", string.IsNullOrEmpty(CanvasClient.Drawers) ? "-" : CanvasClient.Drawers.Replace(",", ", "))
                    + "   ·   zoom x" + s_zoom.ToString("0.#");
            else
                status = L("talronor_carto_view_help") + "   ·   zoom x" + s_zoom.ToString("0.#");
            if (Time.unscaledTime < s_toastUntil && !string.IsNullOrEmpty(s_toast))
                status = "<color=#FFC95C>" + s_toast + "</color>   ·   " + status;
            s_status.text = status;
        }

        /// <summary>
        /// Shorthand that passes tokens and arguments to TalronorLocalization.Localize.
        /// </summary>
        private static string L(string token, params object[] args) => TalronorLocalization.Localize(token, args);
    }
}

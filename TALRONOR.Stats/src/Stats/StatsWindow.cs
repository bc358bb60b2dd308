/*
 * Shows a three-tab statistics window (summary, bestiary, deaths) on its own screen-space overlay
 * canvas, built lazily the first time it opens and kept across scene loads until Destroy runs.
 * Show builds the UI through Ensure and then calls Refresh, which takes a StatsPlugin snapshot and
 * either lays out the sections in three columns or fills a fixed pool of bestiary table rows. Tick
 * is driven each frame from outside: it closes the window when menus, the map, the inventory or
 * Esc take over, handles bestiary scrolling, and refreshes about once a second. All state lives in
 * static fields, so only one window exists at a time.
 */
using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TALRONOR.Core.Localization;
using Object = UnityEngine.Object;

namespace TALRONOR.Stats
{
    /// <summary>
    /// The stats window, drawn on its own overlay canvas over vanilla's
    /// inventory background (see <see cref="TALRONOR.Core.Ui.VanillaStyle"/>).
    /// Built with raw <b>Canvas + RectTransform</b> and TMP text.
    /// </summary>
    internal static class StatsWindow
    {
        /// <summary>
        /// Cast to and from int to index s_tabButtons and the localization names, so the order must
        /// match those three-element arrays.
        /// </summary>
        private enum Tab
        {
            Summary,
            Bestiary,
            Deaths,
        }

        // --- Geometry ------------------------------------------------------------
        private const float Width = 1100f;

        /// <summary>
        /// Window size in reference-resolution units; the CanvasScaler and the WindowScale setting
        /// both scale it afterwards.
        /// </summary>
        private const float Height = 760f;
        /// <summary>
        /// Height of one data row, shared by the columns and by the bestiary table.
        /// </summary>
        private const float RowHeight = 23f;
        /// <summary>
        /// Vertical gap inserted before a section only when its column already holds something.
        /// </summary>
        private const float SectionGap = 12f;
        private const float TitleRowHeight = 30f;
        private const float FontSize = 16f;

        /// <summary>Share of a column's width given to the value.</summary>
        private const float ValueWidthFraction = 0.34f;

        /// <summary>
        /// Every offset below is in window coordinates measured down from the top-left corner, as
        /// Place expects.
        /// </summary>
        private const float Pad = 26f;
        private const float TitleHeight = 40f;
        private const float TabsTop = 68f;
        private const float TabHeight = 38f;
        private const float TabWidth = 180f;
        /// <summary>
        /// The columns root and the table root both start at this offset, so the two views occupy
        /// the same space.
        /// </summary>
        private const float ContentTop = 120f;
        private const float FooterHeight = 20f;
        /// <summary>
        /// Bottom limit for column layout and the total height of the table; 120 + 586 = 706 sits
        /// just above the footer at 716.
        /// </summary>
        private const float ContentHeight = 586f;

        private const float TableHeaderHeight = 30f;
        /// <summary>
        /// Table rows begin at this offset inside the table, below the 30-unit header and the
        /// separator at 32.
        /// </summary>
        private const float TableRowsTop = 38f;
        private const float TableFooterHeight = 26f;
        private const int Columns = 3;
        /// <summary>
        /// Rows moved per mouse-wheel notch; PageUp and PageDown move a full page instead.
        /// </summary>
        private const int ScrollStep = 3;

        /// <summary>
        /// Floor of (586 - 38 - 26) / 23 = 522 / 23, which gives 22 rows; BuildTable creates
        /// exactly this many row widgets, so s_rowNames.Count equals it.
        /// </summary>
        private static int VisibleRows =>
            Mathf.Max(1, Mathf.FloorToInt((ContentHeight - TableRowsTop - TableFooterHeight) / RowHeight));

        // --- State ---------------------------------------------------------------
        private static GameObject s_canvas;
        /// <summary>
        /// Child of the canvas holding the background image; Show rescales it.
        /// </summary>
        private static RectTransform s_window;
        private static TextMeshProUGUI s_title;
        private static TextMeshProUGUI s_footer;
        /// <summary>
        /// Body font style passed to every NewText call; it must be set before BuildColumns,
        /// BuildTable and MakeButton run.
        /// </summary>
        private static TMP_Text s_bodyStyle;
        private static RectTransform s_columnsRoot;
        private static RectTransform s_tableRoot;
        private static TextMeshProUGUI s_tableRange;
        private static TextMeshProUGUI s_tableEmpty;
        /// <summary>
        /// One button per Tab value, filled in Ensure and tinted by UpdateTabs.
        /// </summary>
        private static readonly Button[] s_tabButtons = new Button[3];
        private static readonly RectTransform[] s_columns = new RectTransform[Columns];
        /// <summary>
        /// Per-column pools of label and value texts, grown on demand by SetRow and never shrunk;
        /// unused entries are hidden instead of destroyed.
        /// </summary>
        private static readonly List<TextMeshProUGUI>[] s_labels = new List<TextMeshProUGUI>[Columns];
        private static readonly List<TextMeshProUGUI>[] s_values = new List<TextMeshProUGUI>[Columns];
        /// <summary>
        /// These four lists run in parallel: entry i of each is table row i on screen, not row i of
        /// the data.
        /// </summary>
        private static readonly List<TextMeshProUGUI> s_rowNames = new List<TextMeshProUGUI>();
        private static readonly List<TextMeshProUGUI> s_rowKills = new List<TextMeshProUGUI>();
        private static readonly List<TextMeshProUGUI> s_rowDeaths = new List<TextMeshProUGUI>();
        private static readonly List<Image> s_rowShades = new List<Image>();
        /// <summary>
        /// Bestiary rows rebuilt on every bestiary refresh; the table shows the
        /// s_scroll..s_scroll+21 slice of it.
        /// </summary>
        private static List<BestiaryRow> s_rows = new List<BestiaryRow>();
        private static Tab s_tab = Tab.Summary;
        /// <summary>
        /// Index of the first data row shown. Switching tabs keeps it, and RenderTable clamps it
        /// again against the current row count.
        /// </summary>
        private static int s_scroll;
        /// <summary>
        /// Unscaled time at which Tick will next call Refresh; setting it to 0 forces the next
        /// refresh.
        /// </summary>
        private static float s_nextRefresh;
        /// <summary>
        /// Frame when Show last ran, used in Tick as a short grace period for the inventory check.
        /// </summary>
        private static int s_shownFrame;

        /// <summary>Frame on which the window was closed.</summary>
        private static int s_closedFrame = -1;

        /// <summary>
        /// Also false before the first Ensure and after Destroy, because the canvas is null then.
        /// </summary>
        public static bool Visible => s_canvas != null && s_canvas.activeSelf;

        /// <summary>Whether the window is on screen <i>or</i> was closed by Esc on this
        /// very frame, so that the same Esc does not also open the pause menu.</summary>
        public static bool BlocksMenu => Visible || Time.frameCount == s_closedFrame;

        // --- Lifecycle -----------------------------------------------------------

        /// <summary>Opens or closes.</summary>
        public static void Toggle()
        {
            // Show may do nothing when the UI cannot be built yet, so Toggle can leave the window
            // closed.
            if (Visible) Hide(); else Show();
        }

        public static void Show()
        {
            // Ensure returns false when there is no InventoryGui instance to copy style from;
            // nothing opens in that case.
            if (!Ensure()) return;
            // Closing the inventory first keeps the two windows from competing for the mouse.
            if (InventoryGui.instance != null && InventoryGui.IsVisible())
                InventoryGui.instance.Hide();

            // The configured scale is held to 0.5–2; for example 3 becomes 2 and the window covers
            // 2200 × 1520 reference units.
            s_window.localScale = Vector3.one * Mathf.Clamp(StatsPlugin.WindowScale.Value, 0.5f, 2f);
            s_canvas.SetActive(true);
            s_shownFrame = Time.frameCount;
            // Sets up an immediate refresh so the content matches the current state instead of the
            // last one shown.
            s_nextRefresh = 0f;
            Refresh();
        }

        public static void Hide()
        {
            // Only deactivates the canvas; every built widget and all pooled rows stay for the
            // next Show.
            if (s_canvas != null) s_canvas.SetActive(false);
        }

        /// <summary>Tears the window down (plugin unload). The canvas is a
        /// <c>DontDestroyOnLoad</c> root, so it would outlive the plugin otherwise.</summary>
        public static void Destroy()
        {
            // Destroying the root takes every child widget with it, so the cached references must
            // be dropped as well.
            if (s_canvas != null) Object.Destroy(s_canvas);
            s_canvas = null;
            s_window = null;
            for (var i = 0; i < Columns; i++)
            {
                // Nulling these entries, and clearing the row lists below, matters because
                // BuildColumns and BuildTable append to them when Ensure rebuilds after a new
                // Show.
                s_columns[i] = null;
                s_labels[i] = null;
                s_values[i] = null;
            }

            s_rowNames.Clear();
            s_rowKills.Clear();
            s_rowDeaths.Clear();
            s_rowShades.Clear();
            s_rows = new List<BestiaryRow>();
        }

        /// <summary>Called every frame while we are in game; cheap when closed.</summary>
        public static void Tick()
        {
            // The rest only runs while the canvas is active.
            if (!Visible) return;
            // Never fight the menu for the mouse.
            var menu = InventoryGui.IsVisible() && Time.frameCount - s_shownFrame > 3;
            // The inventory counts only after three frames from Show, so the inventory Show has
            // just hidden cannot close the window again in the same instant.
            if (Player.m_localPlayer == null || Menu.IsVisible() || menu || Minimap.IsOpen())
            {
                Hide();
                return;
            }

            // While any text field holds focus, Esc and PageUp/PageDown belong to that field, so
            // those keys are ignored here.
            var typing = Console.IsVisible() || TextInput.IsVisible()
                         || Chat.instance != null && Chat.instance.HasFocus();
            // Passing false to ZInput.GetKeyDown follows the same call pattern used for PageUp and
            // PageDown in HandleScroll.
            if (!typing && ZInput.GetKeyDown(KeyCode.Escape, false))
            {
                // Remembered so that this same Esc does not open the pause screen - see BlocksMenu.
                s_closedFrame = Time.frameCount;
                Hide();
                return;
            }

            // Scroll input is read only on the bestiary tab, the only tab whose content can
            // scroll.
            if (s_tab == Tab.Bestiary  && !typing) HandleScroll();
            // Uses unscaled time, so the once-a-second refresh keeps going even when the time
            // scale is zero.
            if (Time.unscaledTime >= s_nextRefresh) Refresh();
        }

        // --- Construction --------------------------------------------------------

        private static bool Ensure()
        {
            // Built once; later calls reuse the existing hierarchy.
            if (s_canvas != null) return true;

            // Never build without `InventoryGui`.
            if (InventoryGui.instance == null) return false;

            // A root GameObject with a RectTransform becomes the overlay canvas; DontDestroyOnLoad
            // keeps it alive across scene changes, which is why Destroy has to remove it.
            s_canvas = new GameObject("talronor_stats_window", typeof(RectTransform));
            Object.DontDestroyOnLoad(s_canvas);
            var canvas = s_canvas.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay on top of lower-ordered canvases.
            canvas.sortingOrder = 30900;

            var scaler = s_canvas.AddComponent<CanvasScaler>();
            // Scales against 1920×1080 and weighs width and height equally, so the 1100×760 window
            // keeps about the same share of the screen at other resolutions.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            // A GraphicRaycaster is required for the tab buttons to receive clicks.
            s_canvas.AddComponent<GraphicRaycaster>();

            var winGo = new GameObject("window", typeof(RectTransform));
            s_window = winGo.GetComponent<RectTransform>();
            s_window.SetParent(s_canvas.transform, false);
            s_window.anchorMin = s_window.anchorMax = new Vector2(0.5f, 0.5f);
            s_window.pivot = new Vector2(0.5f, 0.5f);
            s_window.sizeDelta = new Vector2(Width, Height);
            s_window.anchoredPosition = Vector2.zero;

            var background = winGo.AddComponent<Image>();
            // When the vanilla inventory background cannot be copied, the Image keeps its default
            // look and only a warning is logged.
            if (!TALRONOR.Core.Ui.VanillaStyle.CopyImage(
                    TALRONOR.Core.Ui.VanillaStyle.InventoryBackground(null), background))
                StatsPlugin.Log.LogWarning(
                    "talronor.stats: no se encontró el fondo del inventario vanilla; se usa uno liso.");

            s_bodyStyle = TALRONOR.Core.Ui.VanillaStyle.BodyFont;
            s_title = TALRONOR.Core.Ui.VanillaStyle.NewText(s_window, "title",
                TALRONOR.Core.Ui.VanillaStyle.TitleFont, 28f,
                TextAlignmentOptions.Center);
            // The title spans the full inner width, starting 20 units down and 40 units tall.
            Place(s_title.rectTransform, Pad, FooterHeight, Width - 2f * Pad, TitleHeight);

            string[] names = { "talronor_stats_tab_summary", "talronor_stats_tab_bestiary", "talronor_stats_tab_deaths" };
            // Centers the three 180-wide tabs with 10-unit gaps: 550 − (540 + 20) / 2 = 270,
            // giving tabs at x 270, 460 and 650.
            const float tabsX = Width / 2f - (3f * TabWidth + 2f * 10f) / 2f;
            for (var i = 0; i < 3; i++)
            {
                // Copying the loop index into a local gives each click lambda its own tab value;
                // capturing i directly would make all three see the final value 3.
                var tab = (Tab)i;
                var button = MakeButton(s_window, L(names[i]), () => SelectTab(tab));
                Place(button.GetComponent<RectTransform>(), tabsX + i * (TabWidth + 10f),
                    TabsTop, TabWidth, TabHeight);
                s_tabButtons[i] = button;
            }

            // Both views are built up front, and UpdateTabs shows whichever one matches the
            // current tab.
            BuildColumns();
            BuildTable();

            s_footer = TALRONOR.Core.Ui.VanillaStyle.NewText(s_window, "footer",
                s_bodyStyle, 13f, TextAlignmentOptions.Center);
            // Keeps the style's color but sets alpha 0.6 to fade the footer.
            s_footer.color = new Color(s_footer.color.r, s_footer.color.g, s_footer.color.b, 0.6f);
            // 760 − 44 = 716 from the top, below the content area that ends at 706.
            Place(s_footer.rectTransform, Pad, Height - 44f, Width - 2f * Pad, FooterHeight);

            // Built hidden; Show activates it.
            s_canvas.SetActive(false);
            return true;
        }

        private static void BuildColumns()
        {
            // The columns root covers the content area; each column is an empty rect that SetRow
            // fills with pooled texts.
            s_columnsRoot = NewRect("columns", s_window);
            Place(s_columnsRoot, Pad, ContentTop, Width - 2f * Pad, ContentHeight);

            // Three equal columns.
            var columnWidth = (Width - 2f * Pad) / Columns;
            for (var c = 0; c < Columns; c++)
            {
                var column = NewRect("column" + c, s_columnsRoot);
                // Each column is inset 10 units and 30 units narrower than its slot: slots are
                // 1048 / 3 ≈ 349.3 wide, so columns are ≈ 319.3 wide with a 20-unit gutter on the
                // right.
                Place(column, c * columnWidth + 10f, 0f, columnWidth - 30f, ContentHeight);
                s_columns[c] = column;
                s_labels[c] = new List<TextMeshProUGUI>();
                s_values[c] = new List<TextMeshProUGUI>();
            }
        }

        private static void BuildTable()
        {
            // The table is inset 60 units beyond the padding on each side: 1100 − 2 × 86 = 928
            // wide, starting at x 86.
            const float width = Width - 2f * (Pad + 60f);
            s_tableRoot = NewRect("bestiary", s_window);
            Place(s_tableRoot, Pad + 60f, ContentTop, width, ContentHeight);

            var accent = Accent();
            var header = TALRONOR.Core.Ui.VanillaStyle.NewText(s_tableRoot, "head_name", s_bodyStyle,
                19f, TextAlignmentOptions.Left);
            header.text = "<color=" + accent + ">" + L("talronor_stats_col_creature") + "</color>";
            // Column split used by the header and by every row: name 0–50%, kills 50–80%, deaths
            // 80–100% minus a 10-unit right margin (464, 278.4 and 165.6 units here).
            Place(header.rectTransform, 10f, 0f, width * 0.5f, TableHeaderHeight);

            var kills = TALRONOR.Core.Ui.VanillaStyle.NewText(s_tableRoot, "head_kills", s_bodyStyle,
                19f, TextAlignmentOptions.Right);
            kills.text = "<color=" + accent + ">" + L("talronor_stats_col_kills") + "</color>";
            Place(kills.rectTransform, width * 0.5f, 0f, width * 0.3f,
                TableHeaderHeight);

            var deaths = TALRONOR.Core.Ui.VanillaStyle.NewText(s_tableRoot, "head_deaths", s_bodyStyle,
                19f, TextAlignmentOptions.Right);
            deaths.text = "<color=" + accent + ">" + L("talronor_stats_col_killedyou") + "</color>";
            Place(deaths.rectTransform, width * 0.8f, 0f,
                width * 0.2f - 10f, TableHeaderHeight);

            // Separator under the header.
            var separator = new GameObject("separator", typeof(RectTransform));
            separator.transform.SetParent(s_tableRoot, false);
            var line = separator.AddComponent<Image>();
            line.color = new Color(1f, 0.79f, 0.36f, 0.35f);
            line.raycastTarget = false;
            Place(separator.GetComponent<RectTransform>(), 0f, TableHeaderHeight + 2f, width, 2f);

            // A fixed pool of VisibleRows rows is built once; scrolling only rewrites their text
            // in RenderTable.
            for (var row = 0; row < VisibleRows; row++)
            {
                var y = TableRowsTop + row * RowHeight;
                var shadeGo = new GameObject("shade" + row, typeof(RectTransform));
                shadeGo.transform.SetParent(s_tableRoot, false);
                var shade = shadeGo.AddComponent<Image>();
                // Nearly transparent white band; RenderTable enables it on alternate data rows to
                // make stripes.
                shade.color = new Color(1f, 1f, 1f, 0.045f);
                shade.raycastTarget = false;
                Place(shadeGo.GetComponent<RectTransform>(), 0f, y, width, RowHeight);
                s_rowShades.Add(shade);

                var name = TALRONOR.Core.Ui.VanillaStyle.NewText(s_tableRoot, "name" + row, s_bodyStyle,
                    FontSize, TextAlignmentOptions.Left);
                // Long creature names are cut with an ellipsis, so a row never spills into the
                // kills column.
                name.overflowMode = TextOverflowModes.Ellipsis;
                Place(name.rectTransform, 10f, y,
                    width * 0.5f - 20f, RowHeight);
                var killsCell = TALRONOR.Core.Ui.VanillaStyle.NewText(s_tableRoot, "kills" + row, s_bodyStyle,
                    FontSize, TextAlignmentOptions.Right);
                Place(killsCell.rectTransform, width * 0.5f, y, width * 0.3f, RowHeight);
                var deathsCell = TALRONOR.Core.Ui.VanillaStyle.NewText(s_tableRoot, "deaths" + row, s_bodyStyle,
                    FontSize, TextAlignmentOptions.Right);
                Place(deathsCell.rectTransform, width * 0.8f, y,
                    width * 0.2f - 10f, RowHeight);
                s_rowNames.Add(name);
                s_rowKills.Add(killsCell);
                s_rowDeaths.Add(deathsCell);
            }

            s_tableEmpty = TALRONOR.Core.Ui.VanillaStyle.NewText(s_tableRoot, "empty", s_bodyStyle,
                FontSize, TextAlignmentOptions.Center);
            // The empty-table message sits one row below the first row slot and is two rows tall;
            // RenderTable shows it only when there are no rows.
            Place(s_tableEmpty.rectTransform, 0f, TableRowsTop + RowHeight, width, 2f * RowHeight);
            s_tableEmpty.text = L("talronor_stats_bestiary_empty");

            s_tableRange = TALRONOR.Core.Ui.VanillaStyle.NewText(s_tableRoot, "range", s_bodyStyle,
                13f, TextAlignmentOptions.Center);
            s_tableRange.color = new Color(s_tableRange.color.r, s_tableRange.color.g, s_tableRange.color.b, 0.7f);
            // The range line ("x–y of n") occupies the last 22 units of the table area, inside the
            // 26-unit footer reserved by VisibleRows.
            Place(s_tableRange.rectTransform, 0f, ContentHeight - 22f,
                width, 22f);
            // The default tab is Summary, so the table starts hidden.
            s_tableRoot.gameObject.SetActive(false);
        }

        /// <summary>Replicates vanilla's button (bkg + UIGamePad + tooltip).</summary>
        private static Button MakeButton(Transform parent, string label, Action onClick)
        {
            // Cloning the inventory's craft button reuses its vanilla look; when the button cannot
            // be found, a plain dark Image with a Button is made instead.
            Button source = InventoryGui.instance != null ? InventoryGui.instance.m_craftButton : null;
            GameObject go;
            if (source != null)
            {
                go = Object.Instantiate(source.gameObject, parent, false);
                // Gamepad hint and tooltip components copied with the clone are removed, passing
                // true so inactive children are included.
                foreach (var pad in go.GetComponentsInChildren<UIGamePad>(true)) Object.Destroy(pad);
                foreach (var tip in go.GetComponentsInChildren<UITooltip>(true)) Object.Destroy(tip);
            }
            else
            {
                go = new GameObject("button", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                var bg = go.AddComponent<Image>();
                bg.color = new Color(0.2f, 0.15f, 0.1f, 0.9f);
                go.AddComponent<Button>();
            }

            go.name = "talronor_stats_tab";
            go.SetActive(true);

            var button = go.GetComponent<Button>();
            // A fresh event replaces the listeners copied with the clone, so a click only runs the
            // tab callback.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => onClick());
            button.interactable = true;

            // Finds the clone's existing label, inactive ones included; the fallback button has
            // none, so a label stretched over the whole button is created.
            var text = go.GetComponentInChildren<TMP_Text>(true);
            if (text == null)
            {
                text = TALRONOR.Core.Ui.VanillaStyle.NewText(go.transform, "label", s_bodyStyle,
                    18f, TextAlignmentOptions.Center);
                var rt = text.rectTransform;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = rt.offsetMax = Vector2.zero;
            }

            text.text = label;
            // Tab labels shrink to fit the button.
            text.enableAutoSizing = true;
            text.fontSizeMin = 12f;
            text.fontSizeMax = 20f;
            return button;
        }

        private static RectTransform NewRect(string name, Transform parent)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        /// <summary>Sizes a rect in window coordinates: (x, y) is its top-left corner.</summary>
        private static void Place(RectTransform rt, float x, float y, float w, float h)
        {
            // Anchor and pivot both sit at the parent's top-left, so x moves right and y, negated
            // here, moves down; for example Place(rt, 26, 20, 1048, 40) puts the title 26 right
            // and 20 down.
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.sizeDelta = new Vector2(w, h);
            rt.anchoredPosition = new Vector2(x, -y);
        }

        // --- Navigation ----------------------------------------------------------

        private static void SelectTab(Tab tab)
        {
            s_tab = tab;
            // Forces an immediate refresh so the new tab fills in at once, not up to a second
            // later.
            s_nextRefresh = 0f;
            Refresh();
        }

        /// <summary>The active tab button takes the accent.</summary>
        private static void UpdateTabs()
        {
            for (var i = 0; i < s_tabButtons.Length; i++)
            {
                var button = s_tabButtons[i];
                if (button == null) continue;
                // Tints the button's target graphic: the active tab gets a warm accent and the
                // others return to white.
                if (button.targetGraphic != null)
                    button.targetGraphic.color = (int)s_tab == i
                        ? new Color(1.0f, 0.8f, 0.45f, 1f)
                        : Color.white;
            }

            // Summary and Deaths share the column view, and Bestiary uses the table; exactly one
            // of the two is active.
            s_columnsRoot.gameObject.SetActive(s_tab != Tab.Bestiary);
            s_tableRoot.gameObject.SetActive(s_tab == Tab.Bestiary);
        }

        // --- Content -------------------------------------------------------------

        private static void Refresh()
        {
            // The next refresh is scheduled before any work, so a null snapshot still waits a
            // second before trying again.
            s_nextRefresh = Time.unscaledTime + 1f;

            try
            {
                // When the snapshot is null nothing is updated and the previous content stays on
                // screen.
                var snap = StatsPlugin.TakeSnapshot();
                if (snap == null) return;

                s_title.text = L("talronor_stats_title", snap.Character);
                UpdateTabs();

                switch (s_tab)
                {
                    case Tab.Bestiary:
                        // Replaces the row list; RenderTable and HandleScroll both read its Count
                        // to clamp scrolling.
                        s_rows = Bestiary.Build(snap.EnemyKills, snap.Nemesis, snap.Localize);
                        RenderTable();
                        break;
                    case Tab.Deaths:
                        RenderSections(StatsReport.BuildDeaths(snap));
                        break;
                    default:
                        RenderSections(StatsReport.Build(snap, StatsPlugin.TopMobs.Value));
                        break;
                }

                var since = AliveTracker.SinceText(Player.m_localPlayer);
                var sinceNews = AliveTracker.NemesisSinceText(Player.m_localPlayer);
                var toggle = StatsPlugin.ToggleKey.Value.ToString();
                // One time string is shown when both texts match exactly; otherwise the split
                // footer lists both.
                s_footer.text = string.Equals(since, sinceNews, StringComparison.Ordinal)
                    ? L("talronor_stats_footer", snap.World, since, toggle)
                    : L("talronor_stats_footer_split", snap.World, since, toggle, sinceNews);
            }
            catch (Exception e)
            {
                StatsPlugin.Log.LogError("talronor.stats: error al actualizar la ventana: " + e);
                // After an exception the next attempt waits 10 seconds instead of 1, so the error
                // is logged less often.
                s_nextRefresh = Time.unscaledTime + 10f;
            }
        }

        private static void RenderSections(List<Section> sections)
        {
            var accent = Accent();
            // used counts the pooled rows written in each column; taken is the height filled so
            // far in that column.
            var used = new int[Columns];
            // Every column has its own height, so one long section does not push
            // another off.
            var taken = new float[Columns];
            foreach (var s in sections)
            {
                // An out-of-range column number falls into the nearest valid column, so for
                // example 5 lands in column 2.
                var c = Mathf.Clamp(s.Column, 0, Columns - 1);
                if (taken[c] > 0f) taken[c] += SectionGap;

                // Header only when its first row fits too.
                if (taken[c] + TitleRowHeight + RowHeight > ContentHeight) continue;

                SetRow(c, used[c]++, taken[c], TitleRowHeight, "<color=" + accent + ">" + s.Title + "</color>",
                    string.Empty, 19f);
                taken[c] += TitleRowHeight;

                foreach (var row in s.Rows)
                {
                    // Rows that would cross the bottom are cut off, and the rest of that section
                    // is skipped.
                    if (taken[c] + RowHeight > ContentHeight) break;
                    SetRow(c, used[c]++, taken[c], RowHeight, row.Key, row.Value, FontSize);
                    taken[c] += RowHeight;
                }
            }

            // Hide the rows each column no longer uses.
            for (var c = 0; c < Columns; c++)
                for (var l = used[c]; l < s_labels[c].Count; l++)
                {
                    s_labels[c][l].gameObject.SetActive(false);
                    s_values[c][l].gameObject.SetActive(false);
                }
        }

        private static void SetRow(int column, int index, float y, float height,
            string label, string value, float size)
        {
            var col = s_columns[column];
            // Reads the laid-out column width (≈ 319.3); the value takes 34% of it (≈ 108.6) and
            // the label the rest minus an 8-unit gap (≈ 202.7).
            var w = col.rect.width;
            var valueWidth = w * ValueWidthFraction;
            // Grows the pool until the index exists; since indexes rise by one from 0 in
            // RenderSections, at most one pair is added per call.
            while (s_labels[column].Count <= index)
            {
                var label2 = TALRONOR.Core.Ui.VanillaStyle.NewText(col, "label", s_bodyStyle,
                    FontSize, TextAlignmentOptions.Left);
                label2.overflowMode = TextOverflowModes.Ellipsis;
                var value2 = TALRONOR.Core.Ui.VanillaStyle.NewText(col, "value", s_bodyStyle,
                    FontSize, TextAlignmentOptions.Right);
                value2.overflowMode = TextOverflowModes.Ellipsis;
                s_labels[column].Add(label2);
                s_values[column].Add(value2);
            }

            var l = s_labels[column][index];
            var v = s_values[column][index];
            // A row without a value, such as a section header, gives the label the full width and
            // hides the value text.
            var noValue = string.IsNullOrEmpty(value);
            Place(l.rectTransform, 0f, y,
                noValue ? w : w - valueWidth - 8f, height);
            Place(v.rectTransform, w - valueWidth, y, valueWidth, height);

            // Size is set on every call because pooled texts alternate between 19-point headers
            // and 16-point rows.
            l.fontSize = size;
            v.fontSize = size;
            l.text = label;
            v.text = value;
            l.gameObject.SetActive(true);
            v.gameObject.SetActive(!noValue);
        }

        private static void RenderTable()
        {
            var visible = s_rowNames.Count;
            var total = s_rows.Count;
            // Keeps the first shown row between 0 and total − 22; for example 30 rows allow 0–8,
            // and fewer than 22 rows force 0.
            s_scroll = Mathf.Clamp(s_scroll, 0, Mathf.Max(0, total - visible));

            for (var row = 0; row < visible; row++)
            {
                var index = s_scroll + row;
                var present = index < total;
                s_rowNames[row].gameObject.SetActive(present);
                s_rowKills[row].gameObject.SetActive(present);
                s_rowDeaths[row].gameObject.SetActive(present);
                // Stripes follow the data index, not the screen slot, so a given creature keeps
                // its shade as the list scrolls.
                s_rowShades[row].enabled = present && index % 2 == 0;
                if (!present) continue;

                var r = s_rows[index];
                s_rowNames[row].text = r.Name;
                // Kills below 0.5 show "-"; deaths show "-" only when zero or less.
                s_rowKills[row].text = r.Kills >= 0.5f ? StatsReport.Count(r.Kills) : "-";
                s_rowDeaths[row].text = r.Deaths > 0 ? StatsReport.Count(r.Deaths) : "-";
            }

            s_tableEmpty.gameObject.SetActive(total == 0);
            s_tableRange.gameObject.SetActive(total > 0);
            // Shows a 1-based range: scroll 8 with 30 rows reads 9 to 30 of 30.
            if (total > 0)
                s_tableRange.text = L("talronor_stats_bestiary_range", s_scroll + 1,
                    Mathf.Min(total, s_scroll + visible), total);
        }

        private static void HandleScroll()
        {
            var step = 0;
            // Wheel up moves 3 rows toward the top, wheel down 3 toward the bottom; the small
            // threshold ignores near-zero wheel noise.
            var wheel = ZInput.GetMouseScrollWheel();
            if (wheel > 0.0001f) step -= ScrollStep;
            else if (wheel < -0.0001f) step += ScrollStep;

            // Page keys move by one page, the 22 pooled rows; both pressed on the same frame
            // cancel out.
            if (ZInput.GetKeyDown(KeyCode.PageDown, false)) step += s_rowNames.Count;
            if (ZInput.GetKeyDown(KeyCode.PageUp, false)) step -= s_rowNames.Count;
            if (step == 0) return;

            // The same bound as RenderTable: scroll 6 plus PageDown (22) with 30 rows clamps to 8,
            // and nothing redraws when the clamped value does not change.
            var max = Mathf.Max(0, s_rows.Count - s_rowNames.Count);
            var next = Mathf.Clamp(s_scroll + step, 0, max);
            if (next == s_scroll) return;
            s_scroll = next;
            RenderTable();
        }

        private static string Accent()
        {
            // Gives a #RRGGBB string without alpha, for TextMeshPro color tags around titles and
            // headers.
            return "#" + ColorUtility.ToHtmlStringRGB(StatsPlugin.AccentColor);
        }

        private static string L(string token, params object[] args)
        {
            // Looks up the token and passes the arguments on for formatting, such as the character
            // name in the title or the range numbers.
            return TalronorLocalization.Localize(token, args);
        }
    }
}

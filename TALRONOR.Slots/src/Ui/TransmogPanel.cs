/*
 * Runs the transmog window, which is laid over the crafting area and holds one tab per slot, an
 * info line, a scrolling grid of look cells, and reset and close buttons. Ensure builds the window
 * once and leaves it hidden. Open shows it and picks an enabled slot. Tick receives the
 * inventory's visibility from EquipmentPanel.Tick and closes the window when the inventory hides
 * or transmog turns off. Otherwise it rebuilds the cells only when a signature string changes;
 * that string covers the slot, the equipped item, the known materials, the saved transmog data and
 * two settings. A cell click writes through TransmogRuntime and clears the stored signature, so
 * the next Tick redraws the grid.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TALRONOR.Core.Localization;
using TALRONOR.Core.Ui;
using TALRONOR.Slots.Core;
using TALRONOR.Slots.Transmog;

namespace TALRONOR.Slots.Ui
{
    /// <summary>
    /// The transmog window: pick a slot, then pick which look to show for it.
    ///
    /// Built once and layered over the crafting area while open. Each option is a copy of the
    /// vanilla inventory element, so icons, borders and slot textures look the same as everywhere else.
    /// </summary>
    internal static class TransmogPanel
    {
        private const string PanelName = "talronor_slots_transmog";

        private const float Pad = 14f;
        private const float Cell = 64f;
        private const float CellGap = 6f;

        /// <summary>
        /// Root of the window. It is null until Ensure builds it and becomes null again after
        /// Destroy, and its activeSelf is the open state.
        /// </summary>
        private static RectTransform s_panel;
        /// <summary>
        /// Rect inside the scroll viewport. Cells are parented here so the GridLayoutGroup arranges
        /// them and the ScrollRect moves them.
        /// </summary>
        private static RectTransform s_content;
        private static readonly Dictionary<string, Button> s_tabs = new Dictionary<string, Button>();
        private static readonly List<CellView> s_cells = new List<CellView>();
        private static TMP_Text s_info;
        private static TMP_Text s_empty;

        /// <summary>
        /// Slot whose looks are listed. It survives Close and Destroy, so reopening returns to the
        /// same tab unless that slot has since been disabled.
        /// </summary>
        private static SlotDefinition s_slot;
        /// <summary>
        /// Signature from the last Rebuild. Setting it to null makes the next Tick rebuild whether
        /// or not anything changed.
        /// </summary>
        private static string s_signature;

        public static bool IsOpen => s_panel != null && s_panel.gameObject.activeSelf;

        public static void Toggle(InventoryGui gui)
        {
            // IsOpen reads activeSelf rather than activeInHierarchy, so a window left active under
            // a hidden parent still counts as open and Toggle closes it.
            if (IsOpen) Close();
            else Open(gui);
        }

        public static void Close()
        {
            // Only hides the window; the built objects and the chosen slot stay for the next Open.
            if (s_panel != null) s_panel.gameObject.SetActive(false);
        }

        public static void Destroy()
        {
            if (s_panel != null) Object.Destroy(s_panel.gameObject);
            // All references are dropped so Ensure rebuilds from scratch instead of touching
            // destroyed objects.
            s_panel = null;
            s_content = null;
            s_info = null;
            s_empty = null;
            s_tabs.Clear();
            s_cells.Clear();
            s_signature = null;
        }

        private static void Open(InventoryGui gui)
        {
            if (!TransmogRuntime.Active || Player.m_localPlayer == null) return;
            if (!Ensure(gui)) return;

            // Falls back to the first enabled slot. This can still be null when no slot is
            // enabled, in which case the next Tick closes the window again.
            if (s_slot == null || !SlotLayout.IsEnabled(s_slot)) s_slot = FirstEnabled();

            s_panel.gameObject.SetActive(true);
            // Moving the window to the last sibling draws it above the crafting area's other
            // children.
            s_panel.SetAsLastSibling();
            // Forces the first Tick after opening to rebuild, even if nothing changed while the
            // window was closed.
            s_signature = null;
        }

        public static void Tick(bool inventoryVisible)
        {
            if (!IsOpen) return;

            Player p = Player.m_localPlayer;
            // The window cannot outlive the inventory or a transmog feature that has been switched
            // off.
            if (!inventoryVisible || p == null || !TransmogRuntime.Active)
            {
                Close();
                return;
            }
            if (s_slot == null || !SlotLayout.IsEnabled(s_slot))
            {
                s_slot = FirstEnabled();
                if (s_slot == null) { Close(); return; }
            }

            ItemDrop.ItemData real = s_slot.Equipped(p);
            p.m_customData.TryGetValue(TransmogData.Key, out string raw);
            // The equipped item contributes its prefab name, its shared name when it has no
            // prefab, or "-" when the slot is empty; a null raw value adds nothing between its
            // separators. For slot "x" with nothing equipped, 12 known materials, no saved data
            // and both settings on, the signature is "x|-|12||True|True". Learning a material
            // changes the count, which refreshes the list when known looks are required.
            string signature = s_slot.Id + "|" + (real != null && real.m_dropPrefab != null ? real.m_dropPrefab.name : (real != null ? real.m_shared.m_name : "-"))
                + "|" + p.m_knownMaterial.Count + "|" + raw + "|" + SlotsPlugin.TransmogAllowHide.Value + "|" + SlotsPlugin.TransmogRequireKnown.Value;
            // An unchanged signature skips the rebuild, so cells are not destroyed and recreated
            // on every call.
            if (signature == s_signature) return;
            s_signature = signature;

            Rebuild(p, real);
        }

        private static SlotDefinition FirstEnabled()
        {
            foreach (SlotDefinition slot in SlotLayout.All)
            {
                if (SlotLayout.IsEnabled(slot)) return slot;
            }
            return null;
        }

        // ------------------------------------------------------------------ building

        private static bool Ensure(InventoryGui gui)
        {
            if (s_panel != null) return true;
            if (gui == null || gui.m_crafting == null) return false;

            // A stale copy can sit under the crafting panel while the cache is null; it is removed
            // rather than duplicated.
            Transform orphan = gui.m_crafting.Find(PanelName);
            if (orphan != null) Object.Destroy(orphan.gameObject);

            // Fills the crafting area and stays there while open.
            RectTransform panel = UiKit.NewRect(gui.m_crafting, PanelName);
            UiKit.Stretch(panel);
            UiKit.VanillaBackground(gui.m_crafting, panel);

            // The size is read once at build time, and every later position in this method is
            // derived from it.
            float width = gui.m_crafting.rect.width;
            float height = gui.m_crafting.rect.height;

            // ---------------- title ----------------
            TMP_Text title = UiKit.Text(panel, "title", VanillaStyle.TitleFont, 26, TextAlignmentOptions.Center);
            title.text = TalronorLocalization.Localize("$talronor_slots_transmog_title");
            UiKit.TopLeft(title.rectTransform, Pad, -14f, width - Pad * 2f, 34f);

            // ---------------- tabs ----------------
            float tabTop = -54f;
            float tabHeight = 34f;
            // The width is sized for six tabs in one row. For example, a 560-wide area gives (560
            // − 28 − 20) / 6 ≈ 85.3 per tab, so each tab steps about 89.3 including the 4-unit
            // gap.
            float tabWidth = (width - Pad * 2f - 20f) / 6f;
            float x = Pad;
            foreach (SlotDefinition slot in SlotLayout.All)
            {
                SlotDefinition captured = slot;
                // A click selects that tab's slot and clears the signature, so the next Tick lists
                // its looks.
                Button tab = UiKit.MakeButton(panel, TalronorLocalization.Localize(slot.NameToken), () => { s_slot = captured; s_signature = null; });
                RectTransform rt = tab.GetComponent<RectTransform>();
                UiKit.TopLeft(rt, x, tabTop, tabWidth, tabHeight);
                s_tabs[slot.Id] = tab;
                x += tabWidth + 4f;
            }

            s_info = UiKit.Text(panel, "info", VanillaStyle.BodyFont, 16, TextAlignmentOptions.Center);
            s_info.enableWordWrapping = true;
            UiKit.TopLeft(s_info.rectTransform, Pad, -94f, width - Pad * 2f, 44f);

            // ---------------- options ----------------
            float optionsTop = -144f;
            float footerHeight = 50f;
            RectTransform viewport = UiKit.NewRect(panel, "viewport");
            // The viewport height is what remains below the title, tabs and info and above the
            // footer. For example, height 600 gives 600 − 144 − 50 − 14 = 392.
            UiKit.TopLeft(viewport, Pad, optionsTop, width - Pad * 2f, height - (-optionsTop) - footerHeight - Pad);
            // RectMask2D clips cells that are scrolled outside the viewport.
            viewport.gameObject.AddComponent<RectMask2D>();
            Image viewportBg = viewport.gameObject.AddComponent<Image>();
            viewportBg.color = new Color(0f, 0f, 0f, 0.25f);

            s_content = UiKit.NewRect(viewport, "content");
            s_content.anchorMin = new Vector2(0f, 1f);
            s_content.anchorMax = new Vector2(1f, 1f);
            s_content.pivot = new Vector2(0.5f, 1f);
            s_content.anchoredPosition = Vector2.zero;
            s_content.sizeDelta = new Vector2(0f, 0f);

            GridLayoutGroup grid = s_content.gameObject.AddComponent<GridLayoutGroup>();
            grid.cellSize = new Vector2(Cell, Cell);
            grid.spacing = new Vector2(CellGap, CellGap);
            grid.padding = new RectOffset(8, 8, 8, 8);
            grid.childAlignment = TextAnchor.UpperCenter;
            grid.constraint = GridLayoutGroup.Constraint.FixedColumnCount;
            // Counts how many 64-wide cells fit in the inner width minus the grid's 16 of padding;
            // one CellGap is added because n cells need only n − 1 gaps. For example, width 560
            // gives (560 − 28 − 16 + 6) / 70 ≈ 7.46, which floors to 7 columns, and the result is
            // never less than 1.
            grid.constraintCount = Mathf.Max(1, Mathf.FloorToInt((width - Pad * 2f - 16f + CellGap) / (Cell + CellGap)));
            ContentSizeFitter fitter = s_content.gameObject.AddComponent<ContentSizeFitter>();
            // The content grows with its rows, which gives the ScrollRect a height to scroll
            // through.
            fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

            ScrollRect scroll = viewport.gameObject.AddComponent<ScrollRect>();
            scroll.content = s_content;
            scroll.viewport = viewport;
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 40f;

            // Empty-list message laid over the viewport; Rebuild toggles it.
            s_empty = UiKit.Text(viewport, "empty", VanillaStyle.BodyFont, 16, TextAlignmentOptions.Center);
            s_empty.enableWordWrapping = true;
            UiKit.Stretch(s_empty.rectTransform);
            s_empty.rectTransform.offsetMin = new Vector2(20f, 20f);
            s_empty.rectTransform.offsetMax = new Vector2(-20f, -20f);

            // ---------------- footer buttons ----------------
            float footerY = -(height - footerHeight);
            float buttonWidth = (width - Pad * 2f - 8f) / 2f;
            Button reset = UiKit.MakeButton(panel, TalronorLocalization.Localize("$talronor_slots_transmog_reset_all"),
                () => { Player p = Player.m_localPlayer; if (p != null) TransmogRuntime.ClearAll(p); });
            UiKit.TopLeft(reset.GetComponent<RectTransform>(), Pad, footerY, buttonWidth, 38f);
            Button close = UiKit.MakeButton(panel, TalronorLocalization.Localize("$talronor_slots_close"), Close);
            UiKit.TopLeft(close.GetComponent<RectTransform>(), Pad + buttonWidth + 8f, footerY, buttonWidth, 38f);

            s_panel = panel;
            // Built hidden; Open is what shows it.
            panel.gameObject.SetActive(false);
            return true;
        }

        private static void Rebuild(Player p, ItemDrop.ItemData real)
        {
            // Tab availability and selection.
            foreach (KeyValuePair<string, Button> tab in s_tabs)
            {
                SlotDefinition slot = SlotLayout.ById(tab.Key);
                tab.Value.gameObject.SetActive(slot != null && SlotLayout.IsEnabled(slot));
                // Disabled slots hide their tab, and the current tab is made non-interactable,
                // which marks it as selected.
                tab.Value.interactable = slot != s_slot;
            }

            foreach (CellView cell in s_cells)
            {
                if (cell.Element != null) Object.Destroy(cell.Element.gameObject);
            }
            // Cells are rebuilt from nothing each time rather than updated in place.
            s_cells.Clear();

            string slotName = TalronorLocalization.Localize(s_slot.NameToken);
            s_info.text = real != null
                ? TalronorLocalization.Localize("$talronor_slots_transmog_wearing", slotName, TalronorLocalization.Localize(real.m_shared.m_name))
                : TalronorLocalization.Localize("$talronor_slots_transmog_nothing", slotName);

            TransmogData data = TransmogRuntime.Get(p);
            // TryGet reports whether a look is saved for this slot; the value in active is only
            // read when changed is true.
            bool changed = data.TryGet(s_slot.Id, out Appearance active);

            List<LookOption> options = TransmogCatalog.For(s_slot.Type,
                SlotsPlugin.TransmogRequireKnown.Value ? p : null);

            // The message shows whenever the catalog is empty, even when Original and Hide cells
            // still follow because a look is saved.
            s_empty.gameObject.SetActive(options.Count == 0);
            s_empty.text = TalronorLocalization.Localize("$talronor_slots_transmog_none_known", slotName);

            // With no options and no saved look there is nothing to pick. With a saved look,
            // Original (and Hide) still appear so the look can be cleared.
            if (options.Count == 0 && !changed) return;

            // The Original cell shows the equipped item's icon and is marked when no look is
            // saved.
            AddCell(CellKind.Original, null, real != null ? real.GetIcon() : null, !changed,
                TalronorLocalization.Localize("$talronor_slots_transmog_original"),
                TalronorLocalization.Localize("$talronor_slots_transmog_original_tip"));

            if (SlotsPlugin.TransmogAllowHide.Value)
            {
                AddCell(CellKind.Hide, null, null, changed && active.Hidden,
                    TalronorLocalization.Localize("$talronor_slots_transmog_hide"),
                    TalronorLocalization.Localize("$talronor_slots_transmog_hide_tip"));
            }

            foreach (LookOption option in options)
            {
                // A look is marked only when both its prefab and its variant match the saved,
                // non-hidden appearance.
                bool selected = changed && !active.Hidden && active.Prefab == option.Prefab && active.Variant == option.Variant;
                string name = TalronorLocalization.Localize(option.Shared.m_name);
                // Variants are numbered from one for display, so variant 0 of an item with 3
                // variants reads "Name (1)".
                if (option.Shared.m_variants > 1) name = name + " (" + (option.Variant + 1) + ")";
                AddCell(CellKind.Look, option, option.Icon, selected, null, name);
            }
        }

        private static void AddCell(CellKind kind, LookOption option, Sprite icon, bool selected, string caption, string tooltip)
        {
            InventoryGui gui = InventoryGui.instance;
            GameObject prefab = gui != null && gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
            // Cells copy the player grid's element prefab, so nothing is added while that prefab
            // is unavailable.
            if (prefab == null) return;

            GameObject go = Object.Instantiate(prefab, s_content, false);
            go.name = "talronor_look";
            InventoryElement element = go.GetComponent<InventoryElement>();
            if (element == null) { Object.Destroy(go); return; }

            element.Initialize(-1, -1);
            element.m_icon.enabled = icon != null;
            element.m_icon.sprite = icon;
            // The Original cell's icon is drawn at 55% alpha to set it apart from the look icons.
            element.m_icon.color = kind == CellKind.Original ? new Color(1f, 1f, 1f, 0.55f) : Color.white;
            element.m_amount.enabled = false;
            element.m_quality.enabled = false;
            element.m_queued.enabled = false;
            element.m_noteleport.enabled = false;
            element.m_food.enabled = false;
            element.m_durability.gameObject.SetActive(false);
            element.m_selected.SetActive(false);
            // The element's equipped marker is reused to show the current selection.
            element.m_equiped.enabled = selected;

            Transform binding = go.transform.Find("binding");
            // The element's "binding" child is hidden on these cells.
            if (binding != null) binding.gameObject.SetActive(false);

            if (!string.IsNullOrEmpty(caption))
            {
                TMP_Text text = UiKit.Text(go.transform, "caption", VanillaStyle.BodyFont, 13, TextAlignmentOptions.Center);
                UiKit.Stretch(text.rectTransform);
                text.enableWordWrapping = true;
                text.text = caption;
            }

            if (element.m_tooltip != null)
            {
                // A null tooltip becomes an empty string.
                element.m_tooltip.Set(tooltip ?? string.Empty, string.Empty, null, default(Vector2));
            }

            Button button = go.GetComponent<Button>();
            if (button != null)
            {
                // Replacing the click event removes any listeners copied from the prefab, so a
                // click runs only OnCellClicked.
                button.onClick = new Button.ButtonClickedEvent();
                button.onClick.AddListener(() => OnCellClicked(kind, option));
            }

            // The cell is tracked so the next Rebuild can destroy it.
            s_cells.Add(new CellView { Element = element, Kind = kind, Option = option });
        }

        private static void OnCellClicked(CellKind kind, LookOption option)
        {
            Player p = Player.m_localPlayer;
            if (p == null || s_slot == null) return;

            switch (kind)
            {
                case CellKind.Original:
                    TransmogRuntime.Clear(p, s_slot);
                    break;
                case CellKind.Hide:
                    // Hide stores a hidden appearance rather than clearing the saved look.
                    TransmogRuntime.Set(p, s_slot, Appearance.HiddenLook);
                    break;
                default:
                    if (option != null) TransmogRuntime.Set(p, s_slot, new Appearance { Prefab = option.Prefab, Variant = option.Variant });
                    break;
            }

            // Nothing is equipped in the slot: tell the player the look was saved for later.
            if (s_slot.Equipped(p) == null)
            {
                // When the slot is empty the look is still saved, and the message says it will
                // apply later.
                SlotsPlugin.Message(p, "$talronor_slots_transmog_saved_empty", s_slot.NameToken);
            }
            // Forces a redraw on the next Tick so the new selection is marked.
            s_signature = null;
        }

        private enum CellKind
        {
            Original,
            Hide,
            Look
        }

        /// <summary>
        /// Record of one built cell; Rebuild uses its Element to destroy the old cells.
        /// </summary>
        private sealed class CellView
        {
            public InventoryElement Element;
            public CellKind Kind;
            public LookOption Option;
        }
    }
}

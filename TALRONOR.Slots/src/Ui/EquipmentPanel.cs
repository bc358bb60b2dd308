using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TALRONOR.Core.Localization;
using TALRONOR.Core.Ui;
using TALRONOR.Slots.Core;
using TALRONOR.Slots.Runtime;
using TALRONOR.Slots.Transmog;

namespace TALRONOR.Slots.Ui
{
    /// <summary>
    /// The Slots panel: a vanilla-styled window to the right of the character panel, holding the
    /// hidden row's slots with their captions and the button that opens the transmog window.
    ///
    /// Placement is adaptive: when another panel on the right (crafting or info) is open, the
    /// window is scaled down so it fits in front of it.
    ///
    /// Everything here is built once as a child of the player panel and then just re-sized and
    /// toggled, which keeps the per-frame cost down.
    /// </summary>
    internal static class EquipmentPanel
    {
        /// <summary>
        /// Name of the panel's root under the player panel; Ensure looks it up by this name to
        /// remove a stale copy, so it must stay unique there.
        /// </summary>
        private const string PanelName = "talronor_slots_panel";

        private const float Pad = 12f;
        private const float TitleHeight = 28f;
        private const float LabelHeight = 14f;
        private const float ColumnGap = 10f;
        private const float ButtonHeight = 32f;

        private static RectTransform s_panel;
        /// <summary>
        /// Caption labels keyed by slot id, created lazily by PlaceLabel and reused on every layout
        /// pass; cleared only by Destroy.
        /// </summary>
        private static readonly Dictionary<string, TMP_Text> s_labels = new Dictionary<string, TMP_Text>();
        private static readonly Color LabelColor = new Color(0.85f, 0.8f, 0.7f, 1f);
        private static readonly Color LabelTransmogColor = new Color(1f, 0.68f, 0.2f, 1f);

        private static Button s_transmogButton;
        private static TMP_Text s_title;

        public static bool Built => s_panel != null;

        /// <summary>
        /// Releases the whole panel and drops every cached reference, so the next Ensure rebuilds
        /// from scratch instead of touching destroyed objects. The hidden row's cells belong to the
        /// player grid and go back under its root first.
        /// </summary>
        public static void Destroy()
        {
            if (s_panel != null)
            {
                InventoryGrid grid = InventoryGui.instance != null ? InventoryGui.instance.m_playerGrid : null;
                if (grid != null && grid.m_gridRoot != null)
                {
                    foreach (InventoryElement e in s_panel.GetComponentsInChildren<InventoryElement>(true))
                        e.transform.SetParent(grid.m_gridRoot, false);
                }
                Object.Destroy(s_panel.gameObject);
            }
            s_panel = null;
            s_transmogButton = null;
            s_title = null;
            s_labels.Clear();
        }

        /// <summary>Cell spacing of the player grid, with a fallback when it is not set.</summary>
        private static float Space(InventoryGrid grid)
        {
            // Spacing of 1 or less is treated as unset; 70 then serves as both column and row
            // stride.
            return grid != null && grid.m_elementSpace > 1f ? grid.m_elementSpace : 70f;
        }

        private static RectTransform Ensure(InventoryGui gui)
        {
            // Built once; later calls return the cached root without touching the hierarchy.
            if (s_panel != null) return s_panel;
            if (gui == null || gui.m_player == null) return null;

            // A stale copy can be left under the player panel with a null cache.
            // Clear it rather than duplicating.
            Transform orphan = gui.m_player.Find(PanelName);
            if (orphan != null) Object.Destroy(orphan.gameObject);

            // One root: background, title and button are children of it,
            // so the whole assembly follows the panel when its anchoring changes.
            RectTransform panel = UiKit.NewRect(gui.m_player, PanelName);
            UiKit.VanillaBackground(gui.m_player, panel);

            s_title = UiKit.Text(panel, "talronor_slots_title", VanillaStyle.TitleFont, 22, TextAlignmentOptions.Center);
            s_title.text = TalronorLocalization.Localize("$talronor_slots_title");
            s_title.rectTransform.anchorMin = new Vector2(0f, 1f);
            s_title.rectTransform.anchorMax = new Vector2(1f, 1f);
            s_title.rectTransform.pivot = new Vector2(0.5f, 1f);
            s_title.rectTransform.anchoredPosition = new Vector2(0f, -6f);
            s_title.rectTransform.sizeDelta = new Vector2(-24f, TitleHeight);

            // The lambda captures this gui instance, so the button keeps toggling the transmog
            // window against the gui it was built with.
            s_transmogButton = UiKit.MakeButton(panel, TalronorLocalization.Localize("$talronor_slots_transmog_button"),
                () => TransmogPanel.Toggle(gui));

            s_panel = panel;
            return panel;
        }

        public static void Layout(InventoryGui gui, InventoryGrid grid)
        {
            Player p = Player.m_localPlayer;
            if (gui == null || grid == null || grid != gui.m_playerGrid || p == null) return;
            // Without an active hidden row there are no extra slots to show, so the panel is
            // neither built nor moved.
            if (!SlotState.HiddenRowActive(p.m_inventory, out int hiddenY)) return;

            RectTransform panel = Ensure(gui);
            if (panel == null) return;

            float space = Space(grid);           // column stride
            // Each row reserves room for a caption under the cell; with the default 70 spacing a
            // row is 84 units tall.
            float row = space + LabelHeight;     // row stride, label included

            float top = 40f;                                     // below the title
            float slotsHeight = 3f * row;
            // Two columns plus padding and gap; with spacing 70 the width is 12*2 + 2*70 + 10 =
            // 174.
            float width = Pad * 2f + 2f * space + ColumnGap;
            bool transmogActive = TransmogRuntime.Active;
            // The 38 units make room for the 32-high transmog button plus a small margin, and only
            // when transmog is active; with spacing 70 and transmog on, 40 + 252 + 38 + 12 = 342.
            float height = top + slotsHeight + (transmogActive ? 38f : 0f) + Pad;

            panel.sizeDelta = new Vector2(width, height);
            Place(gui, panel, width);

            float columnLeft = Pad;
            float columnRight = Pad + space + ColumnGap;

            if (s_transmogButton != null)
            {
                s_transmogButton.gameObject.SetActive(transmogActive);
                UiKit.TopLeft(s_transmogButton.GetComponent<RectTransform>(), Pad, -(top + slotsHeight + 2f), width - Pad * 2f, ButtonHeight);
            }

            TransmogData transmog = transmogActive ? TransmogRuntime.Get(p) : null;

            // The hidden row holds eight cells; columns without a slot definition are hidden
            // together with their caption.
            for (int slotX = 0; slotX < SlotLayout.Width; slotX++)
            {
                InventoryElement element = grid.GetElement(slotX, hiddenY, SlotLayout.Width);
                if (element == null) continue;

                SlotDefinition slot = SlotLayout.SlotAt(new Vector2i(slotX, hiddenY), hiddenY);
                RectTransform rt = element.GetElementRectTransform();

                if (slot == null)
                {
                    element.gameObject.SetActive(false);
                    HideLabel(slotX);
                    continue;
                }
                element.gameObject.SetActive(true);

                // Cells are moved out of the inventory grid into this panel, so their anchor and
                // pivot are reset to top-left before positioning.
                if (rt.parent != panel) rt.SetParent(panel, false);
                // Centres the cell horizontally inside its column when the element is narrower
                // than the stride.
                float cellX = (slot.Column == 0 ? columnLeft : columnRight) + (space - rt.sizeDelta.x) * 0.5f;
                float cellY = -(top + slot.Row * row);
                rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
                rt.pivot = new Vector2(0f, 1f);
                rt.anchoredPosition = new Vector2(cellX, cellY);

                bool isTransmog = transmog != null && transmog.TryGet(slot.Id, out _);
                // The caption sits one unit under the cell's bottom edge.
                PlaceLabel(element, slot, panel, slot.Column == 0 ? columnLeft : columnRight, cellY - rt.sizeDelta.y - 1f, space, isTransmog);
            }

            // Shrinks the grid root to the visible rows only, so the hidden row's height no longer
            // counts toward the inventory grid.
            grid.m_gridRoot.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, hiddenY * space);
        }

        public static void Tick()
        {
            // The transmog window is told the inventory is hidden when the panel is missing or
            // inactive, which makes it close itself.
            bool visible = s_panel != null && InventoryGui.IsVisible() && s_panel.gameObject.activeInHierarchy;
            TransmogPanel.Tick(visible);
        }

        // ------------------------------------------------------------------ placement

        /// <summary>
        /// Anchors the panel to the right of the inventory panel and scales it down when the space
        /// before the next open panel on the right is too narrow, so it does not cover that panel.
        /// </summary>
        private static void Place(InventoryGui gui, RectTransform panel, float width)
        {
            RectTransform player = gui.m_player;

            // The configured gap is applied as a magnitude and added to the counters' overhang, so
            // the panel never starts on top of the armour or weight readout.
            float gap = Mathf.Abs(SlotsPlugin.PanelGapX.Value) + OverhangRight(gui);
            float scale = Mathf.Clamp(SlotsPlugin.PanelScale.Value, 0.5f, 2f);

            float rightBudget = RightPanelsLeftEdge(gui);
            if (!float.IsInfinity(rightBudget))
            {
                // Available width between the panel's left edge and the nearest right-hand panel,
                // minus an 8-unit margin.
                float maxWidth = rightBudget - (player.rect.xMax + gap) - 8f;
                if (maxWidth > 0f && width * scale > maxWidth)
                {
                    // Shrinking stops at 0.6, so in a very narrow space the panel can still
                    // overlap the neighbour; a non-positive budget leaves the configured scale
                    // alone.
                    scale = Mathf.Max(0.6f, maxWidth / width);
                }
            }

            // Anchored at the player panel's top-right corner with a top-left pivot, so the panel
            // grows rightward and downward from that corner.
            panel.anchorMin = panel.anchorMax = new Vector2(1f, 1f);
            panel.pivot = new Vector2(0f, 1f);
            panel.localScale = new Vector3(scale, scale, 1f);
            panel.anchoredPosition = new Vector2(gap, SlotsPlugin.PanelOffsetY.Value);
        }

        /// <summary>
        /// How far the inventory panel's own visuals stick out to the right of it - the armour rating
        /// and weight counters - so the gap is measured from the outermost of them.
        /// </summary>
        private static float OverhangRight(InventoryGui gui)
        {
            RectTransform player = gui.m_player;
            float panelRight = player.rect.xMax;
            float overhang = 0f;
            // The counters sit inside small wrapper objects with their own rects, so walk a few
            // parents up rather than just the counter itself.
            foreach (TMP_Text t in new[] { gui.m_armor, gui.m_weight })
            {
                if (t == null) continue;
                Transform walk = t.transform;
                // At most three levels up, and never the player panel itself, whose own right edge
                // would otherwise count as overhang.
                for (int i = 0; i < 3 && walk != null && walk != player; i++, walk = walk.parent)
                {
                    if (!(walk is RectTransform rt)) continue;
                    rt.GetWorldCorners(s_corners);
                    foreach (Vector3 c in s_corners)
                    {
                        overhang = Mathf.Max(overhang, player.InverseTransformPoint(c).x - panelRight);
                    }
                }
            }
            // The result is never negative and never above 400, whatever the counters' rects
            // report.
            return Mathf.Clamp(overhang, 0f, 400f);
        }

        /// <summary>
        /// Left edge of the closest panel to the right that is currently on screen (info or
        /// crafting), in the player panel's local coordinates. Infinity when nothing competes
        /// for the space.
        /// </summary>
        private static float RightPanelsLeftEdge(InventoryGui gui)
        {
            float left = float.PositiveInfinity;
            foreach (RectTransform other in new[] { gui.m_info, gui.m_crafting })
            {
                if (other == null || !other.gameObject.activeInHierarchy) continue;
                other.GetWorldCorners(s_corners);
                for (int i = 0; i < 4; i++)
                {
                    Vector3 local = gui.m_player.InverseTransformPoint(s_corners[i]);
                    if (local.x < left) left = local.x;
                }
            }
            return left;
        }

        /// <summary>
        /// Shared scratch buffer for GetWorldCorners; both placement helpers overwrite it, so
        /// neither may keep its contents across calls.
        /// </summary>
        private static readonly Vector3[] s_corners = new Vector3[4];

        /// <summary>Caption under a slot, highlighted when the slot has a transmog look.</summary>
        private static void PlaceLabel(InventoryElement element, SlotDefinition slot, RectTransform panel, float x, float y, float width, bool transmog)
        {
            // A cached label is also rebuilt when Unity has destroyed it, which a null check on
            // the stored reference detects.
            if (!s_labels.TryGetValue(slot.Id, out TMP_Text label) || label == null)
            {
                label = UiKit.Text(panel, "talronor_slots_label_" + slot.Id, VanillaStyle.BodyFont, 12f, TextAlignmentOptions.Center);
                s_labels[slot.Id] = label;
            }

            bool showCaptions = SlotsPlugin.ShowSlotLabels.Value;
            label.gameObject.SetActive(showCaptions);
            // With captions off, position, text and colour are left as they were until the option
            // is turned back on.
            if (!showCaptions) return;

            UiKit.TopLeft(label.rectTransform, x, y, width, LabelHeight);
            label.text = TalronorLocalization.Localize(slot.NameToken);
            label.color = transmog ? LabelTransmogColor : LabelColor;
        }

        /// <summary>
        /// The argument is a hidden-row column, matched against each slot's Order, so every slot
        /// sharing that order loses its caption.
        /// </summary>
        private static void HideLabel(int order)
        {
            foreach (SlotDefinition slot in SlotLayout.All)
            {
                if (slot.Order == order && s_labels.TryGetValue(slot.Id, out TMP_Text label) && label != null)
                {
                    label.gameObject.SetActive(false);
                }
            }
        }
    }
}

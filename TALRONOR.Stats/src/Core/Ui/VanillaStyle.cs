/*
 * Copies the look of the vanilla inventory onto mod UI. InventoryBackground finds the largest
 * sprite Image under the player panel, leaving out the item grid and one caller subtree, and
 * CopyImage transfers its sprite settings. TitleFont and BodyFont expose the panel's own labels,
 * and NewText builds a label styled from one of them. Every step returns null or does nothing when
 * the inventory GUI does not exist yet.
 */
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TALRONOR.Core.Ui
{
    /// <summary>
    /// Reads the vanilla inventory panel's OWN background and font and hands them back so a mod
    /// panel wears the same look. The background is the largest sprite-bearing <c>Image</c> under the
    /// player panel (excluding the item grid); the fonts come from the panel's own labels.
    /// </summary>
    internal static class VanillaStyle
    {
        /// <summary>
        /// Inactive children are searched too. Each candidate's area comes from its RectTransform
        /// rect.
        /// </summary>
        public static Image FindBackground(Transform root, Transform exclude1, Transform exclude2)
        {
            if (root == null)
            {
                return null;
            }

            Image best = null;
            float bestArea = 0f;
            foreach (Image img in root.GetComponentsInChildren<Image>(true))
            {
                if (img == null || img.sprite == null)
                {
                    continue;
                }

                Transform t = img.transform;
                // IsChildOf also matches the excluded transform itself, so that whole subtree is
                // left out.
                if ((exclude1 != null && t.IsChildOf(exclude1)) || (exclude2 != null && t.IsChildOf(exclude2)))
                {
                    continue;
                }

                Rect r = img.rectTransform.rect;
                float area = Mathf.Abs(r.width * r.height);
                // The comparison is strict, so a tie keeps the first image found, and a zero-area
                // image is never picked.
                if (area > bestArea)
                {
                    bestArea = area;
                    best = img;
                }
            }

            return best;
        }

        /// <summary>
        /// Copies sprite, type, material, color and fill settings; without a source the target falls back
        /// to a translucent black.
        /// </summary>
        public static bool CopyImage(Image source, Image target)
        {
            if (target == null)
            {
                return false;
            }

            if (source == null)
            {
                // Without a source, the target keeps its own sprite and only its color becomes 60%
                // opaque black.
                target.color = new Color(0f, 0f, 0f, 0.6f);
                return false;
            }

            target.sprite = source.sprite;
            target.type = source.type;
            target.material = source.material;
            target.color = source.color;
            target.fillCenter = source.fillCenter;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            // This is forced off so the copied background stretches to fill the target rect.
            target.preserveAspect = false;
            return true;
        }

        public static Image InventoryBackground(Transform exclude)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null)
            {
                return null;
            }

            // The item grid is excluded, so its slot images can never be picked as the panel
            // background.
            Transform grid = gui.m_playerGrid != null ? gui.m_playerGrid.m_gridRoot : null;
            return FindBackground(gui.m_player, grid, exclude);
        }

        public static void CopyFont(TMP_Text source, TMP_Text target)
        {
            if (source == null || target == null)
            {
                return;
            }

            target.font = source.font;
            target.fontSharedMaterial = source.fontSharedMaterial;
            target.color = source.color;
            target.fontStyle = source.fontStyle;
        }

        public static TMP_Text TitleFont => InventoryGui.instance != null ? InventoryGui.instance.m_playerName : null;

        /// <summary>
        /// Uses the armor label when it exists and falls back to the player-name label otherwise.
        /// </summary>
        public static TMP_Text BodyFont =>
            InventoryGui.instance != null
                ? (InventoryGui.instance.m_armor != null ? InventoryGui.instance.m_armor : InventoryGui.instance.m_playerName)
                : null;

        public static TextMeshProUGUI NewText(Transform parent, string name, TMP_Text style, float size, TextAlignmentOptions align)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // Passing false keeps the new object's local layout values instead of preserving its
            // world position.
            go.transform.SetParent(parent, false);
            TextMeshProUGUI txt = go.AddComponent<TextMeshProUGUI>();
            CopyFont(style, txt);
            txt.fontSize = size;
            txt.alignment = align;
            // With raycastTarget off, the label does not take UI pointer hits, so clicks reach the
            // elements beneath it.
            txt.raycastTarget = false;
            txt.enableWordWrapping = false;
            txt.richText = true;
            return txt;
        }
    }
}

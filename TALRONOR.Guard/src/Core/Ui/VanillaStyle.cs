/*
 * Borrows the look of the game's inventory panel for new UI. It picks the panel's largest sprite
 * image as a background and copies image and font settings onto target components. It also builds
 * TextMeshPro labels styled from the inventory's name or armor text. The inventory lookups return
 * null when that UI is absent.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TALRONOR.Core.Ui
{
    internal static class VanillaStyle
    {
        // Background of a vanilla panel: its largest Image, excluding UI templates.
        public static Image FindBackground(Transform root, Transform exclude1, Transform exclude2)
        {
            if (root == null) return null;
            Image best = null;
            float bestArea = 0f;
            // Passing true includes inactive children, so images under hidden objects still
            // compete.
            Image[] images = root.GetComponentsInChildren<Image>(true);
            for (int i = 0; i < images.Length; i++)
            {
                Image image = images[i];
                if (image == null || image.sprite == null) continue;
                Transform tr = image.transform;
                if (exclude1 != null && tr.IsChildOf(exclude1)) continue;
                if (exclude2 != null && tr.IsChildOf(exclude2)) continue;
                Rect r = image.rectTransform.rect;
                // Area comes from the rect size, with Abs against negative dimensions. Example: a
                // 400x300 image (120000) beats a 200x500 one (100000). Because the comparison is
                // strict, a tie keeps the image found first.
                float area = Mathf.Abs(r.width * r.height);
                if (area > bestArea) { bestArea = area; best = image; }
            }
            return best;
        }

        public static bool CopyImage(Image source, Image target)
        {
            if (target == null) return false;
            if (source == null)
            {
                // With no source, the target still gets a translucent black fill so it stays
                // visible, and false tells the caller nothing was copied.
                target.color = new Color(0f, 0f, 0f, 0.6f);
                return false;
            }
            target.sprite = source.sprite;
            target.type = source.type;
            target.material = source.material;
            target.color = source.color;
            target.fillCenter = source.fillCenter;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            target.preserveAspect = false;
            return true;
        }

        public static Image InventoryBackground(Transform exclude)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null) return null;
            // Excluding the grid root keeps its images out of the area contest; a missing grid
            // just drops that exclusion.
            Transform grid = gui.m_playerGrid != null ? gui.m_playerGrid.m_gridRoot : null;
            return FindBackground(gui.m_player, grid, exclude);
        }

        public static void CopyFont(TMP_Text source, TMP_Text target)
        {
            if (source == null || target == null) return;
            target.font = source.font;
            target.fontSharedMaterial = source.fontSharedMaterial;
            target.color = source.color;
            target.fontStyle = source.fontStyle;
        }

        public static TMP_Text TitleFont { get { return InventoryGui.instance != null ? InventoryGui.instance.m_playerName : null; } }
        /// <summary>
        /// Body text prefers the armor label and falls back to the player-name label when the armor
        /// label is missing.
        /// </summary>
        public static TMP_Text BodyFont { get { return InventoryGui.instance != null ? (InventoryGui.instance.m_armor != null ? InventoryGui.instance.m_armor : InventoryGui.instance.m_playerName) : null; } }

        public static TextMeshProUGUI NewText(Transform parent, string name, TMP_Text style, float size, TextAlignmentOptions align)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            TextMeshProUGUI label = go.AddComponent<TextMeshProUGUI>();
            CopyFont(style, label);
            label.fontSize = size;
            label.alignment = align;
            // Labels ignore raycasts so they never block clicks on elements beneath them, and word
            // wrapping is off so each label stays on one line.
            label.raycastTarget = false;
            label.enableWordWrapping = false;
            label.richText = true;
            return label;
        }
    }
}

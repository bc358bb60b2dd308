using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TALRONOR.Core.Ui
{
    /// <summary>
    /// Copies the game's own look (backgrounds, fonts) onto the mod's UI elements.
    /// </summary>
    internal static class VanillaStyle
    {
        /// <summary>
        /// Picks the largest-area image with a sprite under root, inactive objects included; on a
        /// tie the first one found wins.
        /// </summary>
        public static Image FindBackground(Transform root, Transform exclude1, Transform exclude2)
        {
            if (root == null)
            {
                return null;
            }

            Image best = null;
            float bestArea = 0f;
            foreach (var img in root.GetComponentsInChildren<Image>(true))
            {
                if (img == null || img.sprite == null)
                {
                    continue;
                }

                var t = img.transform;
                // exclude1 = the grid to avoid, exclude2 = one of our own overlays.
                if ((exclude1 != null && t.IsChildOf(exclude1)) || (exclude2 != null && t.IsChildOf(exclude2)))
                {
                    continue;
                }

                var r = img.rectTransform.rect;
                // Abs because a rect can have a negative size.
                float area = Mathf.Abs(r.width * r.height);
                if (area > bestArea)
                {
                    bestArea = area;
                    best = img;
                }
            }
            return best;
        }

        /// <summary>
        /// Copies sprite, slicing, material, colour and fill of the source image onto the target.
        /// </summary>
        public static bool CopyImage(Image source, Image target)
        {
            if (target == null)
            {
                return false;
            }

            if (source == null)
            {
                // Nothing to copy: at least draw a dark fill so the panel
                // does not render as a hole in the backdrop.
                target.color = new Color(0f, 0f, 0f, 0.6f);
                // False tells the caller that nothing was copied.
                return false;
            }

            target.sprite = source.sprite;
            target.type = source.type;
            target.material = source.material;
            target.color = source.color;
            target.fillCenter = source.fillCenter;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;

            // Stretch to fill the target.
            target.preserveAspect = false;
            return true;
        }

        /// <summary>
        /// The largest sprite background under the player panel of <see cref="InventoryGui"/>,
        /// skipping the player grid and <paramref name="exclude"/>.
        /// </summary>
        public static Image InventoryBackground(Transform exclude)
        {
            var gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null)
            {
                return null;
            }
            // With no grid, nothing is excluded on that side.
            var grid = gui.m_playerGrid != null ? gui.m_playerGrid.m_gridRoot : null;
            return FindBackground(gui.m_player, grid, exclude);
        }

        /// <summary>
        /// Copies font, material, colour and style from one text to another.
        /// </summary>
        public static void CopyFont(TMP_Text source, TMP_Text target)
        {
            if (source == null || target == null)
            {
                return;
            }

            // Assigns the shared material, so no per-text material instance is created.
            target.font = source.font;
            target.fontSharedMaterial = source.fontSharedMaterial;
            target.color = source.color;
            target.fontStyle = source.fontStyle;
        }

        /// <summary>The game's title text style: the player name of the inventory panel.</summary>
        public static TMP_Text TitleFont =>
            InventoryGui.instance != null ? InventoryGui.instance.m_playerName : null;

        /// <summary>
        /// The game's body text style: the armor text of the inventory panel, or the
        /// player name when there is none.
        /// </summary>
        public static TMP_Text BodyFont
        {
            get
            {
                var gui = InventoryGui.instance;
                if (gui == null)
                {
                    return null;
                }
                return gui.m_armor != null ? gui.m_armor : gui.m_playerName;
            }
        }

        /// <summary>
        /// Creates a non-interactive, non-wrapping rich text under <paramref name="parent"/>
        /// in the given style, size and alignment.
        /// </summary>
        public static TextMeshProUGUI NewText(Transform parent, string name, TMP_Text style, float size, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // SetParent with false keeps the local layout instead of the world position.
            go.transform.SetParent(parent, false);

            var text = go.AddComponent<TextMeshProUGUI>();
            CopyFont(style, text);
            text.fontSize = size;
            text.alignment = align;
            // Not a raycast target, so the text never blocks clicks on the slots below it.
            text.raycastTarget = false;
            text.enableWordWrapping = false;
            text.richText = true;
            return text;
        }
    }
}

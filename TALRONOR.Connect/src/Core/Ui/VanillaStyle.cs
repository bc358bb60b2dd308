using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TALRONOR.Core.Ui
{
    /// <summary>Hereda del propio juego el marco y la fuente: se toman del inventario
    /// (<see cref="InventoryGui.instance"/>).</summary>
    internal static class VanillaStyle
    {
        /// <summary>El marco del panel "vanilla": la imagen con sprite de área
        /// mayor bajo <paramref name="root"/>, ignorando lo que cuelgue de
        /// <paramref name="exclude1"/>/<paramref name="exclude2"/>.</summary>
        public static Image FindBackground(Transform root, Transform exclude1, Transform exclude2)
        {
            // Returns null when nothing qualifies, including images that have no sprite.
            if (root == null) { return null; }
            Image best = null;
            // Starting from 0 excludes images with zero area.
            float bestArea = 0f;
            foreach (Image image in root.GetComponentsInChildren<Image>(true))
            {
                if (image == null || image.sprite == null) { continue; }
                Transform t = image.transform;
                if (exclude1 != null && t.IsChildOf(exclude1)) { continue; }
                if (exclude2 != null && t.IsChildOf(exclude2)) { continue; }
                Rect r = image.rectTransform.rect;
                // Abs guards against negative rect sizes.
                float area = Mathf.Abs(r.width * r.height);
                // A strict comparison means that on a tie the first image found wins.
                if (area > bestArea) { bestArea = area; best = image; }
            }
            return best;
        }

        /// <summary>Copia sprite, tipo, material y color de otra imagen. Si falta el
        /// origen, deja un rectángulo oscuro semiopaco.</summary>
        /// <returns>true si copió; false si se aplicó el respaldo oscuro.</returns>
        public static bool CopyImage(Image source, Image target)
        {
            if (target == null) { return false; }
            if (source == null)
            {
                // Fallback: black at 60% opacity.
                target.color = new Color(0f, 0f, 0.0f, 0.6f);
                return false;
            }
            target.sprite = source.sprite;
            target.type = source.type;
            target.material = source.material;
            target.color = source.color;
            target.fillCenter = source.fillCenter;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            // La caja puede tener otra proporción que la del inventario.
            target.preserveAspect = false;
            return true;
        }

        /// <summary>El marco del inventario (fondo del panel del jugador), para copiarlo.
        /// La rejilla del jugador y <paramref name="exclude"/> se excluyen.</summary>
        public static Image InventoryBackground(Transform exclude)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null) { return null; }
            // The player grid is excluded so a slot sprite cannot win as the largest image.
            Transform playerGrid = gui.m_playerGrid != null ? gui.m_playerGrid.m_gridRoot : null;
            return FindBackground(gui.m_player, playerGrid, exclude);
        }

        /// <summary>Copia la fuente (TTF + material), el color y el estilo.</summary>
        public static void CopyFont(TMP_Text source, TMP_Text target)
        {
            if (source == null || target == null) { return; }
            target.font = source.font;
            // The shared material is assigned so the font's outline and face settings match the
            // source.
            target.fontSharedMaterial = source.fontSharedMaterial;
            target.color = source.color;
            target.fontStyle = source.fontStyle;
        }

        /// <summary>Modelo de estilo para títulos: el nombre de jugador del inventario.</summary>
        public static TMP_Text TitleFont
        {
            get { return InventoryGui.instance != null ? InventoryGui.instance.m_playerName : null; }
        }

        /// <summary>Modelo de estilo para cuerpo: el texto de armadura (o el título si falta).</summary>
        public static TMP_Text BodyFont
        {
            get
            {
                InventoryGui gui = InventoryGui.instance;
                if (gui == null) { return null; }
                // Falls back to the title style when the armor text is missing.
                return gui.m_armor != null ? gui.m_armor : gui.m_playerName;
            }
        }

        /// <summary>Crea un TextMeshProUGUI con la fuente heredada de <paramref name="style"/>.</summary>
        public static TextMeshProUGUI NewText(Transform parent, string name, TMP_Text style,
                                              float size, TextAlignmentOptions align)
        {
            GameObject obj = new GameObject(name, typeof(RectTransform));
            obj.transform.SetParent(parent, false);
            TextMeshProUGUI text = obj.AddComponent<TextMeshProUGUI>();
            CopyFont(style, text);
            text.fontSize = size;
            text.alignment = align;
            // Display text only; it never catches clicks.
            text.raycastTarget = false;
            text.enableWordWrapping = false;
            text.richText = true;
            return text;
        }
    }
}

using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TALRONOR.Core.Ui
{
    // Vocabulario visual del juego (el gran inventario) para los paneles que crea un mod.
    // La skin sale del propio jugador: el mayor fondo con sprite dentro del inventario.
    internal static class VanillaStyle
    {
        // El mayor Image con sprite bajo root.
        // exclude: no toma ese árbol (la cuadrícula del inventario tiene el mismo look y muchos slots).
        public static Image FindBackground(Transform root, Transform exclude1, Transform exclude2)
        {
            // Returns null when root is null, or when no sprite-bearing Image remains outside the
            // excluded trees.
            if (root == null)
                return null;
            Image best = null;
            float bestArea = 0f;
            // The true argument includes inactive children, so a hidden inventory is still
            // searched.
            Image[] images = root.GetComponentsInChildren<Image>(true);
            foreach (Image image in images)
            {
                if (image == null || image.sprite == null)
                    continue;
                Transform t = image.transform;
                if (exclude1 != null && t.IsChildOf(exclude1))
                    continue;
                if (exclude2 != null && t.IsChildOf(exclude2))
                    continue;
                Rect r = image.rectTransform.rect;
                // Abs guards against negative sizes from stretched anchors. Images with zero area
                // never win, because the comparison is strictly greater than.
                float area = Mathf.Abs(r.width * r.height);
                if (area > bestArea)
                {
                    bestArea = area;
                    best = image;
                }
            }
            return best;
        }

        // Copia la skin (sprite, tipo, material, color, relleno y píxeles por unidad); sin origen, fondo negro translúcido.
        public static bool CopyImage(Image source, Image target)
        {
            if (target == null)
                return false;
            if (source == null)
            {
                // The fallback is black at 60% opacity, so the panel stays readable when no skin
                // is found. It returns false so callers can tell.
                target.color = new Color(0f, 0f, 0f, 0.6f);
                return false;
            }
            target.sprite = source.sprite;
            target.type = source.type;
            target.material = source.material;
            target.color = source.color;
            target.fillCenter = source.fillCenter;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            // Forced off so the sprite stretches to fill the target panel instead of keeping the
            // source's aspect ratio.
            target.preserveAspect = false;
            return true;
        }

        // La placa de fondo del inventario del jugador (fuera de la cuadrícula).
        public static Image InventoryBackground(Transform exclude)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null)
                return null;
            // The player grid is excluded because its slot images share the inventory look.
            Transform grid = gui.m_playerGrid != null ? gui.m_playerGrid.m_gridRoot : null;
            return FindBackground(gui.m_player, grid, exclude);
        }

        // Copia fuente, material, color y estilo de un texto del juego para que el panel se vea igual que vanilla.
        public static void CopyFont(TMP_Text source, TMP_Text target)
        {
            if (source == null || target == null)
                return;
            target.font = source.font;
            target.fontSharedMaterial = source.fontSharedMaterial;
            target.color = source.color;
            target.fontStyle = source.fontStyle;
        }

        // Estilos típicos sacados del propio gran inventario: el título (el nombre del jugador, m_playerName)
        // y el cuerpo (m_armor; si no está, el nombre).
        public static TMP_Text TitleFont =>
            InventoryGui.instance != null ? InventoryGui.instance.m_playerName : null;

        /// <summary>
        /// Falls back to the player-name text when m_armor is missing. Returns null when the
        /// inventory GUI does not exist yet.
        /// </summary>
        public static TMP_Text BodyFont =>
            InventoryGui.instance != null ? (InventoryGui.instance.m_armor != null ? InventoryGui.instance.m_armor : InventoryGui.instance.m_playerName) : null;

        // Un TMP con el estilo del texto dado (color/fuente), listo para colocarse.
        public static TextMeshProUGUI NewText(Transform parent, string name, TMP_Text style, float size, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            CopyFont(style, tmp);
            tmp.fontSize = size;
            tmp.alignment = align;
            // Text labels should not block clicks meant for the controls underneath them.
            tmp.raycastTarget = false;
            tmp.enableWordWrapping = false;
            tmp.richText = true;
            return tmp;
        }
    }
}

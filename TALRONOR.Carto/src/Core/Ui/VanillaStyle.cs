using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TALRONOR.Core.Ui
{
    internal static class VanillaStyle
    {
        /// <summary>La Image con sprite de mayor área bajo root, sin contar las que cuelgan de los dos excluidos.</summary>
        public static Image FindBackground(Transform root, Transform exclude1, Transform exclude2)
        {
            if (root == null) return null;
            Image best = null;
            float bestArea = 0f;
            foreach (Image img in root.GetComponentsInChildren<Image>(true))
            {
                // Only images with a sprite count as candidate backgrounds.
                if (img == null || img.sprite == null) continue;
                Transform t = img.transform;
                // IsChildOf is also true for the excluded transform itself.
                if (exclude1 != null && t.IsChildOf(exclude1)) continue;
                if (exclude2 != null && t.IsChildOf(exclude2)) continue;
                Rect r = img.rectTransform.rect;
                // Abs so a rect with negative size still compares by magnitude. Strict > keeps the
                // first image found on ties.
                float area = Mathf.Abs(r.width * r.height);
                if (area > bestArea)
                {
                    bestArea = area;
                    best = img;
                }
            }
            return best;
        }

        /// <summary>Copia sprite, tipo, material, color y relleno de una imagen del juego a otra; sin origen, deja un fondo negro translúcido.</summary>
        public static bool CopyImage(Image source, Image target)
        {
            if (target == null) return false;
            if (source == null)
            {
                // Fallback look: 60% opaque black. Returns false so the caller knows no game style
                // was copied.
                target.color = new Color(0f, 0f, 0f, 0.6f);
                return false;
            }
            target.sprite = source.sprite;
            target.type = source.type;
            target.material = source.material;
            target.color = source.color;
            target.fillCenter = source.fillCenter;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            // Forced off so the copied sprite stretches over the target's own rect.
            target.preserveAspect = false;
            return true;
        }

        public static Image InventoryBackground(Transform exclude = null)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null) return null;
            Transform grid = gui.m_playerGrid != null ? gui.m_playerGrid.m_gridRoot : null;
            // Excluding the grid keeps slot images from winning on area; a null grid just drops
            // that exclusion.
            return FindBackground(gui.m_player, grid, exclude);
        }

        /// <summary>Fuente/color/estilo de un TMP del juego sobre otro TMP nuestro.</summary>
        public static void CopyFont(TMP_Text source, TMP_Text target)
        {
            // Does nothing if either is null, so the target keeps its default font.
            if (source == null || target == null) return;
            target.font = source.font;
            target.fontSharedMaterial = source.fontSharedMaterial;
            target.color = source.color;
            target.fontStyle = source.fontStyle;
        }

        /// <summary>Texto del inventario: el nombre del jugador y el de la armadura (o el nombre si falta).</summary>
        public static TMP_Text TitleFont => InventoryGui.instance != null ? InventoryGui.instance.m_playerName : null;
        public static TMP_Text BodyFont => InventoryGui.instance != null
            ? (InventoryGui.instance.m_armor != null ? InventoryGui.instance.m_armor : InventoryGui.instance.m_playerName)
            : null;

        /// <summary>Texto propio con la fuente copiada de un TMP del juego.</summary>
        public static TextMeshProUGUI NewText(Transform parent, string name, TMP_Text style, float size, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var tmp = go.AddComponent<TextMeshProUGUI>();
            CopyFont(style, tmp);
            tmp.fontSize = size;
            tmp.alignment = align;
            // Labels do not take raycasts, so clicks reach the controls beneath.
            tmp.raycastTarget = false;
            tmp.enableWordWrapping = false;
            tmp.richText = true;
            return tmp;
        }
    }
}

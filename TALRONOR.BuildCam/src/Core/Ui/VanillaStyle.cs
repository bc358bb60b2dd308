using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TALRONOR.Core.Ui
{
    /// <summary>
    /// Fondos y textos de estilo vanilla, copiados del InventoryGui vivo del
    /// propio jugador.
    /// </summary>
    internal static class VanillaStyle
    {
        // La imagen con mayor área dentro del árbol, descontando los
        // subárboles dados (la rejilla, en el inventario) y lo que se cuelgue debajo.
        public static Image FindBackground(Transform root, Transform exclude1, Transform exclude2)
        {
            if (root == null) return null;
            Image best = null;
            float bestArea = 0f;
            // Inactive children are included, so a hidden image can still be picked.
            foreach (Image img in root.GetComponentsInChildren<Image>(true))
            {
                // Images without a sprite are skipped, since a plain colour gives no vanilla look
                // to copy.
                if (img == null || img.sprite == null) continue;
                Transform t = img.transform;
                if (exclude1 != null && t.IsChildOf(exclude1)) continue;
                if (exclude2 != null && t.IsChildOf(exclude2)) continue;
                Rect r = img.rectTransform.rect;
                // Abs guards against negative rect sizes; on equal areas the first image found is
                // kept.
                float area = Mathf.Abs(r.width * r.height);
                if (area > bestArea) { bestArea = area; best = img; }
            }
            return best;
        }

        // Copia el estilo visual de la imagen viva; si la fuente no está, color genérico.
        public static bool CopyImage(Image source, Image target)
        {
            if (target == null) return false;
            if (source == null)
            {
                // Fallback is a translucent black background, and the false return tells the
                // caller no style was copied.
                target.color = new Color(0f, 0f, 0f, 0.6f);
                return false;
            }
            target.sprite = source.sprite;
            target.type = source.type;
            target.material = source.material;
            target.color = source.color;
            target.fillCenter = source.fillCenter;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            // Forced off because the target panel may stretch to a different aspect than the
            // source.
            target.preserveAspect = false;
            return true;
        }

        // Fondo del panel de inventario del jugador: la imagen de mayor área
        // debajo del panel, sin la rejilla.
        public static Image InventoryBackground(Transform exclude)
        {
            InventoryGui igui = InventoryGui.instance;
            if (igui == null || igui.m_player == null) return null;
            Transform rejilla = igui.m_playerGrid != null ? igui.m_playerGrid.m_gridRoot : null;
            return FindBackground(igui.m_player, rejilla, exclude);
        }

        public static void CopyFont(TMP_Text source, TMP_Text target)
        {
            if (source == null || target == null) return;
            target.font = source.font;
            target.fontSharedMaterial = source.fontSharedMaterial;
            target.color = source.color;
            target.fontStyle = source.fontStyle;
        }

        // Título y cuerpo, copiados de este mismo InventoryGui vivo.
        public static TMP_Text TitleFont
        {
            get { return InventoryGui.instance != null ? InventoryGui.instance.m_playerName : null; }
        }

        public static TMP_Text BodyFont
        {
            get
            {
                InventoryGui igui = InventoryGui.instance;
                if (igui == null) return null;
                // Falls back to the name text when the armour text is absent.
                return igui.m_armor != null ? igui.m_armor : igui.m_playerName;
            }
        }

        public static TextMeshProUGUI NewText(Transform parent, string name, TMP_Text style,
                                              float size, TextAlignmentOptions align)
        {
            GameObject go = new GameObject(name, typeof(RectTransform));
            // worldPositionStays false keeps the new RectTransform's local layout relative to the
            // parent.
            go.transform.SetParent(parent, false);
            TextMeshProUGUI t = go.AddComponent<TextMeshProUGUI>();
            CopyFont(style, t);
            t.fontSize = size;
            t.alignment = align;
            t.raycastTarget = false;
            t.enableWordWrapping = false;
            t.richText = true;
            return t;
        }
    }
}

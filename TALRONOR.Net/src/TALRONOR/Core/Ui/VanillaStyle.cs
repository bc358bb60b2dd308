using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TALRONOR.Core.Ui
{
    /// <summary>
    /// Copia el estilo del inventario vanilla para que un mod nunca tenga UI propia distinta a la del juego (EDD-008).
    /// Todo lo que una interfaz reutiliza del juego se toma de aquí, del <c>InventoryGui</c> ya construido:
    /// los sprites, materiales y fuentes son referencias a los propios del juego.
    /// </summary>
    internal static class VanillaStyle
    {
        /// <summary>
        /// Fondo del panel: el <c>Image</c> con sprite de mayor área bajo <paramref name="root"/>, ignorando
        /// los subárboles <paramref name="exclude1"/> y <paramref name="exclude2"/>. No se guarda la
        /// referencia: se resuelve cada vez. Devuelve null si no hay ninguno.
        /// </summary>
        public static Image FindBackground(Transform root, Transform exclude1, Transform exclude2)
        {
            // The search includes inactive children. The first image with the largest area wins,
            // and an image with zero area is never chosen.
            if (root == null) return null;
            Image best = null;
            float score = 0f;
            foreach (Image image in root.GetComponentsInChildren<Image>(true))
            {
                if (image == null || image.sprite == null) continue;
                Transform t = image.transform;
                // IsChildOf is also true for the excluded root itself, so it is skipped too.
                if (exclude1 != null && t.IsChildOf(exclude1)) continue;
                if (exclude2 != null && t.IsChildOf(exclude2)) continue;
                Rect r = image.rectTransform.rect;
                // The area is taken as an absolute value because the rect can have a negative
                // width or height depending on its anchors.
                float area = Mathf.Abs(r.width * r.height);
                if (area > score)
                {
                    score = area;
                    best = image;
                }
            }
            return best;
        }

        /// <summary>
        /// Copia sprite, material y color. El sprite es una referencia al del juego y
        /// el material compartido no duplica textura. Si falta el origen deja un negro translúcido y no rompe.
        /// </summary>
        public static bool CopyImage(Image source, Image target)
        {
            if (target == null) return false;
            if (source == null)
            {
                // With no source, only the color changes: a black at 0.6 alpha so the panel stays
                // readable.
                target.color = new Color(0f, 0f, 0f, 0.6f);
                return false;
            }
            target.sprite = source.sprite;
            target.type = source.type;
            target.material = source.material;
            target.color = source.color;
            target.fillCenter = source.fillCenter;
            target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
            // Aspect preservation is always turned off so the sprite fills the whole target rect.
            target.preserveAspect = false;
            return true;
        }

        /// <summary>Fondo vanilla de <see cref="FindBackground"/> usando el <see cref="InventoryGui"/> vivo.
        /// <paramref name="exclude"/> es el subárbol propio de la ventana (cajillas, título): sin él un panel
        /// montado dentro de <c>InventoryGui.m_player</c> sería el hijo más grande del árbol, o sea yo mismo.</summary>
        public static Image InventoryBackground(Transform exclude)
        {
            InventoryGui gui = InventoryGui.instance;
            if (gui == null || gui.m_player == null) return null;
            // The player grid is excluded so its slots cannot count as the background.
            Transform gridRoot = gui.m_playerGrid != null ? gui.m_playerGrid.m_gridRoot : null;
            return FindBackground(gui.m_player, gridRoot, exclude);
        }

        /// <summary>Copia fuente, material compartido, color y estilo. El destino sigue siendo independiente del original
        /// para cambiar tamaño/negrita sin tocar el texto vanilla.</summary>
        public static void CopyFont(TMP_Text source, TMP_Text target)
        {
            if (source == null || target == null) return;
            target.font = source.font;
            // fontSharedMaterial assigns the shared material rather than an instance.
            target.fontSharedMaterial = source.fontSharedMaterial;
            target.color = source.color;
            target.fontStyle = source.fontStyle;
        }

        /// <summary>Fuente del título: el <c>m_playerName</c> (nombre del jugador) del <see cref="InventoryGui"/>.</summary>
        public static TMP_Text TitleFont => InventoryGui.instance != null ? InventoryGui.instance.m_playerName : null;

        /// <summary>Fuente de cuerpo: el <c>m_armor</c> o, de respaldo, el nombre del jugador.</summary>
        public static TMP_Text BodyFont => InventoryGui.instance != null
            ? (InventoryGui.instance.m_armor != null ? InventoryGui.instance.m_armor : InventoryGui.instance.m_playerName)
            : null;

        /// <summary>Crea un <c>TextMeshProUGUI</c> vanilla: fuente y material de <paramref name="style"/>, color,
        /// tamaño y alineación dados. Ancla por defecto; el llamante fija posición y tamaño en su rect.</summary>
        public static TextMeshProUGUI NewText(Transform parent, string name, TMP_Text style, float size, TextAlignmentOptions align)
        {
            var go = new GameObject(name, typeof(RectTransform));
            // worldPositionStays false keeps the local layout relative to the parent.
            go.transform.SetParent(parent, false);
            var text = go.AddComponent<TextMeshProUGUI>();
            CopyFont(style, text);
            text.fontSize = size;
            text.alignment = align;
            // The text does not intercept clicks and does not wrap lines.
            text.raycastTarget = false;
            text.enableWordWrapping = false;
            text.richText = true;
            return text;
        }
    }
}

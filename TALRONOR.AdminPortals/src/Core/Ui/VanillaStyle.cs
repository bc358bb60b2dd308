using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace TALRONOR.Core.Ui;

/// <summary>Estilo nativo de la interfaz de Valheim, tomado de la que ya está en memoria
/// (<see cref="InventoryGui.instance"/>): fondos, imágenes y tipografías.</summary>
internal static class VanillaStyle
{
    /// <summary>La <see cref="Image"/> con sprite y área más grande bajo <paramref name="root"/>, descontando
    /// las que cuelgan de <paramref name="exclude1"/> o <paramref name="exclude2"/>.</summary>
    public static Image FindBackground(Transform root, Transform exclude1, Transform exclude2)
    {
        if (root == null) return null;
        Image best = null;
        var bestSize = 0f;
        foreach (var image in root.GetComponentsInChildren<Image>(true))
        {
            // Images without a sprite are skipped, so plain colour blocks never count as the
            // background.
            if (image == null || image.sprite == null) continue;
            var tr = image.transform;
            if (exclude1 != null && tr.IsChildOf(exclude1)) continue;
            if (exclude2 != null && tr.IsChildOf(exclude2)) continue;
            var r = image.rectTransform.rect;
            // Abs keeps negative rect sizes from scaling to a negative area.
            var size = Mathf.Abs(r.width * r.height);
            // Strict comparison keeps the first image found among equal areas.
            if (size > bestSize)
            {
                bestSize = size;
                best = image;
            }
        }
        return best;
    }

    /// <summary>Copia sprite, tipo de dibujado, material, color, centrado y escala de píxeles. Sin origen,
    /// deja un fondo semioscuro y devuelve false.</summary>
    public static bool CopyImage(Image source, Image target)
    {
        if (target == null) return false;
        if (source == null)
        {
            // Fallback is black at 60% opacity so the panel stays readable without a source.
            target.color = new Color(0f, 0f, 0f, 0.6f);
            return false;
        }
        target.sprite = source.sprite;
        target.type = source.type;
        target.material = source.material;
        target.color = source.color;
        target.fillCenter = source.fillCenter;
        target.pixelsPerUnitMultiplier = source.pixelsPerUnitMultiplier;
        // Forced off regardless of the source so the copied sprite fills the target rect.
        target.preserveAspect = false;
        return true;
    }

    /// <summary>El fondo del panel del jugador en el inventario, sin la cuadrícula ni lo que cuelga de
    /// <paramref name="exclude"/>.</summary>
    public static Image InventoryBackground(Transform exclude)
    {
        InventoryGui inv = InventoryGui.instance;
        if (inv == null || inv.m_player == null) return null;
        // The inventory grid is always excluded so its cells are not taken as the panel
        // background.
        Transform grid = inv.m_playerGrid != null ? inv.m_playerGrid.m_gridRoot : null;
        return FindBackground(inv.m_player, grid, exclude);
    }

    /// <summary>Copia fuente, material compartido, color y estilo de <paramref name="source"/> en
    /// <paramref name="target"/>.</summary>
    public static void CopyFont(TMP_Text source, TMP_Text target)
    {
        if (source == null || target == null) return;
        target.font = source.font;
        target.fontSharedMaterial = source.fontSharedMaterial;
        target.color = source.color;
        target.fontStyle = source.fontStyle;
    }

    /// <summary>Referencias de tipografía de la vanilla en la hoja de inventario: el <c>m_playerName</c>
    /// tiene el estilo de los títulos; <c>m_armor</c> el del cuerpo.</summary>
    public static TMP_Text TitleFont => InventoryGui.instance != null ? InventoryGui.instance.m_playerName : null;

    public static TMP_Text BodyFont
        => InventoryGui.instance != null
            ? (InventoryGui.instance.m_armor != null ? InventoryGui.instance.m_armor : InventoryGui.instance.m_playerName)
            : null;

    /// <summary>Nuevo texto con la tipografía de <paramref name="style"/>, sin raycast ni ajuste de línea y con
    /// texto enriquecido.</summary>
    public static TextMeshProUGUI NewText(Transform parent, string name, TMP_Text style, float size, TextAlignmentOptions align)
    {
        var go = new GameObject(name, typeof(RectTransform));
        // worldPositionStays false keeps the new rect in the parent's local layout space.
        go.transform.SetParent(parent, false);
        var t = go.AddComponent<TextMeshProUGUI>();
        CopyFont(style, t);
        t.fontSize = size;
        t.alignment = align;
        // No raycast so the label never blocks clicks on elements beneath it.
        t.raycastTarget = false;
        t.enableWordWrapping = false;
        t.richText = true;
        return t;
    }
}

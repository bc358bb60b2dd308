/*
 * Makes mod UI match the game's inventory panel by copying sprites and fonts from InventoryGui.
 * InventoryBackground picks the player panel's largest image through FindBackground, CopyImage
 * applies it to a target, and NewText creates a TextMeshPro label styled from a borrowed font.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TALRONOR.Core.Ui;

/// <summary>Borrows the look of the game's own inventory panels.</summary>
internal static class VanillaStyle
{
    /// <summary>The largest sprite image under <paramref name="root"/>, skipping the two excluded subtrees.</summary>
    public static Image FindBackground(Transform root, Transform exclude1, Transform exclude2)
    {
        if (root == null)
        {
            return null;
        }

        Image best = null;
        float bestArea = 0f;

        // The true argument includes inactive children.
        foreach (Image image in root.GetComponentsInChildren<Image>(true))
        {
            if (image == null || image.sprite == null)
            {
                continue;
            }

            Transform transform = image.transform;
            if ((exclude1 != null && transform.IsChildOf(exclude1)) || (exclude2 != null && transform.IsChildOf(exclude2)))
            {
                continue;
            }

            Rect rect = image.rectTransform.rect;
            float area = Mathf.Abs(rect.width * rect.height);
            // Strict greater-than keeps the first of equal areas and never selects a zero-area
            // image. Example: a 400x300 panel (120000) beats a 64x64 image (4096).
            if (area > bestArea)
            {
                bestArea = area;
                best = image;
            }
        }

        return best;
    }

    public static bool CopyImage(Image source, Image target)
    {
        if (target == null)
        {
            return false;
        }

        if (source == null)
        {
            // Without a source the target still gets a translucent black fill, but false tells the
            // caller nothing was copied.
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
        if (gui == null || gui.m_player == null)
        {
            return null;
        }

        Transform gridRoot = gui.m_playerGrid != null ? gui.m_playerGrid.m_gridRoot : null;
        // Images under the item grid are excluded so they cannot win, and the caller's own panel
        // is excluded so an image already copied there is not picked up.
        return FindBackground(gui.m_player, gridRoot, exclude);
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

    public static TMP_Text BodyFont => InventoryGui.instance != null
        ? (InventoryGui.instance.m_armor != null ? InventoryGui.instance.m_armor : InventoryGui.instance.m_playerName)
        : null;

    public static TextMeshProUGUI NewText(Transform parent, string name, TMP_Text style, float size, TextAlignmentOptions align)
    {
        GameObject go = new GameObject(name, typeof(RectTransform));
        // false keeps the new object's local transform instead of adjusting it for the parent.
        go.transform.SetParent(parent, false);

        TextMeshProUGUI text = go.AddComponent<TextMeshProUGUI>();
        // CopyFont sets only font, material, color and style, so the size and alignment set after
        // it are kept.
        CopyFont(style, text);
        text.fontSize = size;
        text.alignment = align;
        // The label takes no raycasts, so it does not block clicks on elements beneath it.
        text.raycastTarget = false;
        text.enableWordWrapping = false;
        text.richText = true;
        return text;
    }
}

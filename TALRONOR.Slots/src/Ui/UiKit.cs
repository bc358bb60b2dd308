/*
 * Helpers that build this mod's UI from the game's own inventory widgets, with plain fallbacks
 * when those widgets are missing. CloneChild copies a named child of a vanilla panel as a bare
 * graphic, and VanillaBackground uses it to place the vanilla backdrop behind a panel. MakeButton
 * clones the craft button and gives it a new click handler. The remaining helpers create text and
 * rects and set anchors.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using TALRONOR.Core.Ui;
using TMPro;

namespace TALRONOR.Slots.Ui
{
    internal static class UiKit
    {
        /// <summary>
        /// Returns null when the panel or the child is missing. The copy loses its children and
        /// every component except Graphic ones, so it carries no vanilla behaviour, and its name
        /// gets the talronor_ prefix.
        /// </summary>
        public static RectTransform CloneChild(Transform vanillaPanel, string childName, RectTransform parent)
        {
            var source = vanillaPanel != null ? vanillaPanel.Find(childName) : null;
            if (source == null)
            {
                return null;
            }

            var go = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
            go.name = "talronor_" + childName;
            for (var i = go.transform.childCount - 1; i >= 0; i--)
            {
                UnityEngine.Object.Destroy(go.transform.GetChild(i).gameObject);
            }
            foreach (var mb in go.GetComponents<MonoBehaviour>())
            {
                if (!(mb is Graphic))
                {
                    UnityEngine.Object.Destroy(mb);
                }
            }
            go.SetActive(true);
            return go.transform as RectTransform;
        }

        /// <summary>
        /// Bkg is moved first and Darken after it, so Darken ends up rearmost. Bkg catches raycasts
        /// so clicks stop at the panel, while Darken does not. Without Bkg, a dark translucent
        /// Image is added to the panel itself.
        /// </summary>
        public static void VanillaBackground(Transform vanillaPanel, RectTransform panel)
        {
            var darken = CloneChild(vanillaPanel, "Darken", panel);
            var bkg = CloneChild(vanillaPanel, "Bkg", panel);
            if (bkg != null)
            {
                bkg.SetAsFirstSibling();
                var img = bkg.GetComponent<Image>();
                if (img != null)
                {
                    img.raycastTarget = true;
                }
            }
            else
            {
                var img = panel.gameObject.AddComponent<Image>();
                img.color = new Color(0.10f, 0.08f, 0.06f, 0.92f);
            }

            if (darken != null)
            {
                darken.SetAsFirstSibling();
                var img = darken.GetComponent<Image>();
                if (img != null)
                {
                    img.raycastTarget = false;
                }
            }
        }

        /// <summary>
        /// The cloned craft button loses its gamepad hints along with their hint objects. Replacing
        /// onClick drops its vanilla listeners. Without a template, a plain Image and Button are
        /// built. A stretched label is created when no text exists.
        /// </summary>
        public static Button MakeButton(Transform parent, string label, Action onClick)
        {
            var template = InventoryGui.instance != null ? InventoryGui.instance.m_craftButton : null;
            GameObject go;
            if (template != null)
            {
                go = UnityEngine.Object.Instantiate(template.gameObject, parent, false);
                foreach (var hint in go.GetComponentsInChildren<UIGamePad>(true))
                {
                    if (hint.m_hint != null)
                    {
                        UnityEngine.Object.Destroy(hint.m_hint);
                    }
                    UnityEngine.Object.Destroy(hint);
                }
            }
            else
            {
                go = new GameObject("button", typeof(RectTransform));
                go.transform.SetParent(parent, false);
                var image = go.AddComponent<Image>();
                image.color = new Color(0.20f, 0.15f, 0.10f, 0.9f);
                go.AddComponent<Button>();
            }
            go.name = "talronor_slots_btn";
            go.SetActive(true);

            var button = go.GetComponent<Button>();
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(() => onClick());
            button.interactable = true;

            var text = go.GetComponentInChildren<TMP_Text>(true);
            if (text == null)
            {
                text = VanillaStyle.NewText(go.transform, "label", VanillaStyle.BodyFont, 16, TextAlignmentOptions.Center);
                Stretch(text.rectTransform);
            }
            text.text = label;
            text.enableAutoSizing = true;
            text.fontSizeMin = 10;
            text.fontSizeMax = 18;
            text.gameObject.SetActive(true);
            return button;
        }

        /// <summary>
        /// Uses the same first-text lookup, inactive objects included, that MakeButton labelled.
        /// </summary>
        public static void SetLabel(Button b, string label)
        {
            var text = b != null ? b.GetComponentInChildren<TMP_Text>(true) : null;
            if (text != null)
            {
                text.text = label;
            }
        }

        /// <summary>
        /// Auto-sizes between size minus 6, but never below 8, and size, then truncates with an
        /// ellipsis. For example, size 12 gives 8 to 12.
        /// </summary>
        public static TextMeshProUGUI Text(Transform parent, string name, TMP_Text style, float size, TextAlignmentOptions align)
        {
            var t = VanillaStyle.NewText(parent, name, style, size, align);
            t.enableAutoSizing = true;
            t.fontSizeMin = Mathf.Max(8, size - 6);
            t.fontSizeMax = size;
            t.overflowMode = TextOverflowModes.Ellipsis;
            return t;
        }

        public static RectTransform NewRect(Transform parent, string name)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            return go.GetComponent<RectTransform>();
        }

        /// <summary>
        /// Anchor and pivot sit at the parent's top-left, so y grows upward and items lower down
        /// need negative y.
        /// </summary>
        public static void TopLeft(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
        }

        public static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }
    }
}

/*
 * Builds, on first use, one screen-space overlay canvas that holds a rule-of-thirds grid, a help
 * panel and a timed toast line, and keeps it in static fields for the whole session. Ensure
 * creates everything hidden, SetActive shows or hides the canvas, and Refresh works out the
 * visibility of each of the three parts from the public flags, the suppression switch and the
 * toast deadline. Nothing here runs every frame, so callers must call Refresh after changing
 * GridVisible or HelpVisible, and an expired toast only disappears on the next Refresh. Destroy
 * drops the canvas so the next Ensure builds a new one.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TALRONOR.Core.Ui;

namespace TALRONOR.Photo
{
    /// <summary>
    /// La rejilla de tercios, el panel de ayuda y los avisos del modo foto. Viven en un
    /// canvas propio, por encima de todo.
    /// </summary>
    internal static class PhotoOverlay
    {
        /// <summary>
        /// Null means the overlay is not built; Ensure, Refresh and Destroy all check this field.
        /// </summary>
        private static Canvas s_canvas;
        private static GameObject s_grid;
        private static GameObject s_help;
        private static TextMeshProUGUI s_helpText;
        private static TextMeshProUGUI s_toast;
        /// <summary>
        /// Deadline in unscaled time; zero means no toast is pending.
        /// </summary>
        private static float s_toastUntil;
        private static bool s_suppressed;

        /// <summary>
        /// These flags are read only by Refresh, so changing them does nothing until Refresh runs.
        /// </summary>
        public static bool GridVisible;
        public static bool HelpVisible;

        public static Canvas Canvas => s_canvas;

        public static void Ensure()
        {
            // Repeated calls return here, so the overlay is built at most once while it exists.
            if (s_canvas != null) return;

            var go = new GameObject("talronor_photo_overlay", typeof(RectTransform));
            Object.DontDestroyOnLoad(go);
            s_canvas = go.AddComponent<Canvas>();
            s_canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // The very high sorting order draws this canvas above overlay canvases that use lower
            // orders.
            s_canvas.sortingOrder = 32000;
            var scaler = go.AddComponent<CanvasScaler>();
            // Layout sizes are given for 1920x1080 and scaled, with width and height weighted
            // equally; at 3840x2160 every size doubles.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 0.5f;

            s_grid = new GameObject("grid", typeof(RectTransform));
            s_grid.transform.SetParent(go.transform, false);
            Stretch(s_grid.GetComponent<RectTransform>());
            // For i = 1 and 2 this places one vertical and one horizontal line at 1/3 and 2/3,
            // four lines in all.
            for (int i = 1; i <= 2; i++) { Line(s_grid.transform, true, i / 3f); Line(s_grid.transform, false, i / 3f); }

            s_help = new GameObject("help", typeof(RectTransform));
            s_help.transform.SetParent(go.transform, false);
            var helpRt = s_help.GetComponent<RectTransform>();
            // The help panel is pinned to the bottom-left corner, 24 units in, at 430 by 420.
            helpRt.anchorMin = helpRt.anchorMax = new Vector2(0f, 0f);
            helpRt.pivot = new Vector2(0f, 0f);
            helpRt.anchoredPosition = new Vector2(24, 24);
            helpRt.sizeDelta = new Vector2(430, 420);
            var helpBg = s_help.AddComponent<Image>();
            // The panel does not catch raycasts, so it never blocks clicks on anything beneath it.
            helpBg.raycastTarget = false;
            VanillaStyle.CopyImage(VanillaStyle.InventoryBackground(), helpBg);
            s_helpText = VanillaStyle.NewText(s_help.transform, "text", VanillaStyle.BodyFont, 16, TextAlignmentOptions.TopLeft);
            var helpTextRt = s_helpText.rectTransform;
            helpTextRt.anchorMin = Vector2.zero; helpTextRt.anchorMax = Vector2.one;
            helpTextRt.offsetMin = new Vector2(22, 18); helpTextRt.offsetMax = new Vector2(-22, -18);
            s_helpText.enableWordWrapping = true;

            s_toast = VanillaStyle.NewText(go.transform, "toast", VanillaStyle.TitleFont, 24, TextAlignmentOptions.Center);
            var toastRt = s_toast.rectTransform;
            // The toast is centred at the top, 60 units below the edge, in a 1200 by 40 strip.
            toastRt.anchorMin = toastRt.anchorMax = new Vector2(0.5f, 1f);
            toastRt.pivot = new Vector2(0.5f, 1f);
            toastRt.anchoredPosition = new Vector2(0, -60);
            toastRt.sizeDelta = new Vector2(1200, 40);

            // The canvas starts hidden; SetActive(true) is what shows it.
            go.SetActive(false);
        }

        private static void Stretch(RectTransform rt)
        {
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = rt.offsetMax = Vector2.zero;
        }

        /// <summary>
        /// Pins both anchors at one fraction on one axis and spans the other axis fully; the 2-unit
        /// sizeDelta is the thickness, so a vertical line at 1/3 is 2 units wide and as tall as the
        /// screen.
        /// </summary>
        private static void Line(Transform parent, bool vertical, float at)
        {
            var go = new GameObject(vertical ? "v" : "h", typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            rt.anchorMin = vertical ? new Vector2(at, 0f) : new Vector2(0f, at);
            rt.anchorMax = vertical ? new Vector2(at, 1f) : new Vector2(1f, at);
            rt.sizeDelta = vertical ? new Vector2(2, 0) : new Vector2(0, 2);
            rt.anchoredPosition = Vector2.zero;
            var img = go.AddComponent<Image>();
            img.raycastTarget = false;
            img.color = new Color(1f, 1f, 1f, 0.35f);
        }

        public static void SetActive(bool active)
        {
            Ensure();
            s_canvas.gameObject.SetActive(active);
            // Clearing the deadline on hide stops an old toast from coming back when the canvas is
            // shown again.
            if (!active) s_toastUntil = 0f;
        }

        /// <summary>
        /// Oculta la rejilla, la ayuda y el aviso mientras dure la supresión.
        /// </summary>
        public static void Suppress(bool suppress)
        {
            s_suppressed = suppress;
            Refresh();
        }

        public static void Toast(string text, float seconds = 2.5f)
        {
            Ensure();
            // Unscaled time keeps the toast duration unaffected by the game's time scale; the
            // toast is still only seen while the canvas is active.
            s_toast.text = text; s_toastUntil = Time.unscaledTime + seconds;
            Refresh();
        }

        public static void SetHelp(string text)
        {
            Ensure();
            s_helpText.text = text;
        }

        public static void Refresh()
        {
            // Before Ensure or after Destroy there is nothing to update.
            if (s_canvas == null) return;
            s_grid.SetActive(GridVisible && !s_suppressed);
            s_help.SetActive(HelpVisible && !s_suppressed);
            s_toast.gameObject.SetActive(!s_suppressed && Time.unscaledTime < s_toastUntil);
        }

        public static void Destroy()
        {
            // Object.Destroy takes effect later in the frame, so the field is nulled at once to
            // make the next Ensure rebuild instead of reusing the dying canvas.
            if (s_canvas != null) Object.Destroy(s_canvas.gameObject);
            s_canvas = null;
        }
    }
}

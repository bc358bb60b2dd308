using System.Collections.Generic;
using UnityEngine;

namespace TALRONOR.Photo
{
    /// <summary>
    /// Esconde la interfaz del juego para las capturas apagando cada Canvas de
    /// pantalla, salvo el de la propia foto (<c>keep</c>) y los que cuelgan de él.
    /// Los Canvas en el mundo no se tocan.
    /// </summary>
    internal static class UiHider
    {
        private static readonly List<Canvas> s_hidden = new List<Canvas>();
        private static float s_nextScan;

        public static bool Hidden { get; private set; }

        /// <summary>
        /// Apaga cada Canvas visible de pantalla salvo el de la propia foto.
        /// </summary>
        public static void Hide(Canvas keep)
        {
            Hidden = true;
            s_nextScan = 0f;
            Tick(keep);
        }

        /// <summary>
        /// Escaneo periódico: los Canvas que aparezcan o se vuelvan a encender mientras
        /// dura la foto se apagan también.
        /// </summary>
        public static void Tick(Canvas keep)
        {
            if (!Hidden || Time.unscaledTime < s_nextScan) return;
            // A full scene search is costly, so it runs at most twice a second unless forced by
            // Rescan.
            s_nextScan = Time.unscaledTime + 0.5f;

            Transform keepT = keep != null ? keep.transform : null;
            Canvas[] canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
            foreach (Canvas c in canvases)
            {
                // Canvases already off are skipped so Show never turns on one the game had
                // disabled itself.
                if (c == null || !c.enabled) continue;          // ya apagados
                if (c == keep) continue;                        // el de la propia foto
                if (keepT != null && c.transform.IsChildOf(keepT)) continue;

                Canvas root = c.rootCanvas;
                // Judged by the root canvas so nested canvases under a world canvas are left alone
                // too.
                if ((root != null ? root.renderMode : c.renderMode) == RenderMode.WorldSpace)
                    continue; // mundo, no estorba

                c.enabled = false;
                // Only canvases this class turned off are listed, so Show re-enables exactly
                // those.
                s_hidden.Add(c);
            }
        }

        /// <summary>
        /// Fuerza el escaneo en este mismo fotograma.
        /// </summary>
        public static void Rescan(Canvas keep)
        {
            if (!Hidden) return;
            s_nextScan = 0f;
            Tick(keep);
        }


        // --- Salida --------------------------------------------------------------

        public static void Show()
        {
            Hidden = false;
            foreach (Canvas c in s_hidden)
                if (c != null) c.enabled = true;
            s_hidden.Clear();
        }
    }
}

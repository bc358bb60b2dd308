using System.Collections.Generic;
using UnityEngine;

namespace TALRONOR.Core.Camera
{
    /// <summary>
    /// Oculta el cuerpo del jugador mientras la cámara cartográfica le sigue y
    /// restaura los renderizadores que apagó. Vuelve a recorrer la jerarquía como
    /// mucho cada medio segundo.
    /// </summary>
    internal sealed class BodyHider
    {
        private readonly List<Renderer> _hidden = new List<Renderer>();
        private float _nextScan;

        public void Update(Player player, bool hide)
        {
            if (!hide || player == null)
            {
                Restore();
                return;
            }
            // Rescans are throttled to every 0.5 s of unscaled time.
            if (Time.unscaledTime < _nextScan)
            {
                return;
            }
            _nextScan = Time.unscaledTime + 0.5f;

            // Solo mallas y mallas con esqueleto: se apagan y se recuerdan para restaurarlas.
            var renderers = player.GetComponentsInChildren<Renderer>(false);
            for (var i = 0; i < renderers.Length; i++)
            {
                var renderer = renderers[i];
                // Renderers that are already disabled are skipped. Ones the game hid stay hidden
                // after Restore, and a rescan does not add a renderer twice.
                if (renderer == null || !renderer.enabled ||
                    !(renderer is SkinnedMeshRenderer || renderer is MeshRenderer))
                {
                    continue;
                }
                renderer.enabled = false;
                _hidden.Add(renderer);
            }
        }

        public void Restore()
        {
            for (var j = 0; j < _hidden.Count; j++)
            {
                var renderer = _hidden[j];
                // A renderer destroyed in the meantime compares equal to null and is skipped.
                if (renderer != null)
                {
                    renderer.enabled = true;
                }
            }
            _hidden.Clear();
            // The next Update with hide set scans again at once.
            _nextScan = 0f;
        }
    }
}

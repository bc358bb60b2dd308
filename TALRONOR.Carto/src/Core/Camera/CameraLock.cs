using UnityEngine;

namespace TALRONOR.Core.Camera
{
    /// <summary>
    /// Propiedad compartida de la cámara mediante un nodo hijo de la cámara del juego llamado
    /// <c>talronor_camera_lock:&lt;propietario&gt;</c>. Quien lo cuelga primero es el propietario; los demás declinan.
    /// </summary>
    internal static class CameraLock
    {
        /// <summary>
        /// Other owners find the lock only by this prefix, so it must stay identical everywhere it
        /// is used.
        /// </summary>
        private const string Prefix = "talronor_camera_lock:";

        /// <summary>El propietario del nodo colgado de la cámara, o null.</summary>
        public static string Holder()
        {
            var gc = GameCamera.instance;
            if (gc == null) return null;
            var t = gc.transform;
            for (var i = 0; i < t.childCount; i++)
            {
                var name = t.GetChild(i).name;
                if (name.StartsWith(Prefix, System.StringComparison.Ordinal))
                {
                    // The first matching child wins, and TryAcquire never adds a second one.
                    return name.Substring(Prefix.Length);
                }
            }
            return null;
        }

        /// <summary>
        /// Toma la propiedad colgando el nodo, salvo que ya lo tenga otro. Devuelve si la poseemos.
        /// </summary>
        public static bool TryAcquire(string owner)
        {
            var gc = GameCamera.instance;
            if (gc == null) return false;
            var holder = Holder();
            // Calling again with the same owner returns true without adding another node.
            if (holder != null) return holder == owner;
            var node = new GameObject(Prefix + owner);
            node.transform.SetParent(gc.transform, false);
            return true;
        }

        /// <summary>Suelta el nodo si es nuestro: Object.Destroy es diferido, y renombrarlo al instante es lo que deja la cámara disponible ya.</summary>
        public static void Release(string owner)
        {
            var gc = GameCamera.instance;
            if (gc == null) return;
            var t = gc.transform;
            for (var i = t.childCount - 1; i >= 0; i--)
            {
                var child = t.GetChild(i);
                if (child.name == Prefix + owner)
                {
                    // Destroy takes effect only at end of frame. The immediate rename stops Holder
                    // from still seeing this owner.
                    Object.Destroy(child.gameObject);
                    child.name = "talronor_camera_lock_released";
                }
            }
        }
    }
}

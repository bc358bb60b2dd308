using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace TALRONOR.Core.Runtime
{
    /// <summary>
    /// Lectura de teclas a través de <c>ZInput</c>.
    /// </summary>
    internal static class Keys
    {
        /// <summary>
        /// Atajo pulsado: la tecla principal baja en este frame y todos los modificadores están mantenidos.
        /// </summary>
        public static bool Pressed(KeyboardShortcut shortcut)
        {
            KeyCode key = shortcut.MainKey;
            // A shortcut with no main key is never counted as pressed.
            if (key == KeyCode.None || !ZInput.GetKeyDown(key, false)) return false;
            // Extra modifiers that are held but not in the shortcut do not block it.
            return shortcut.Modifiers.All(m => ZInput.GetKey(m, false));
        }
    }
}

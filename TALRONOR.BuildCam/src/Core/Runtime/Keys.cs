using System.Linq;
using UnityEngine;
using BepInEx.Configuration;

namespace TALRONOR.Core.Runtime
{
    /// <summary>
    /// Consultas de pulsación de atajos sobre ZInput.
    /// Todas las consultas de teclado usan ZInput.GetKeyDown/GetKey
    /// con el segundo parámetro a false.
    /// </summary>
    internal static class Keys
    {
        /// <summary>
        /// Comprueba si el atajo fue recién pulsado este frame:
        /// la tecla principal baja este frame, todos los modificadores están pulsados
        /// y no está configurado en KeyCode.None.
        /// </summary>
        public static bool Pressed(KeyboardShortcut shortcut)
        {
            KeyCode main = shortcut.MainKey;
            // A shortcut set to None never fires. Extra held keys outside Modifiers are not
            // checked, so they do not block the shortcut.
            return main != KeyCode.None
                && ZInput.GetKeyDown(main, false)
                && shortcut.Modifiers.All(m => ZInput.GetKey(m, false));
        }
    }
}

using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace TALRONOR.Core.Runtime
{
    internal static class Keys
    {
        /// <summary>Comprueba un <see cref="KeyboardShortcut"/>: tecla principal pulsada en
        /// este frame y todos los modificadores mantenidos.</summary>
        public static bool Pressed(KeyboardShortcut shortcut)
        {
            KeyCode key = shortcut.MainKey;
            // KeyCode.None means no shortcut is set, so nothing ever fires for it.
            return key != KeyCode.None
                   && ZInput.GetKeyDown(key)
                   && shortcut.Modifiers.All(m => ZInput.GetKey(m));
        }
    }
}

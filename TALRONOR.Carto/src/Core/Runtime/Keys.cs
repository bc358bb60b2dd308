using System.Linq;
using UnityEngine;
using BepInEx.Configuration;

namespace TALRONOR.Core.Runtime
{
    /// <summary>
    /// Pulso de tecla: GetKeyDown de la tecla principal + GetKey de cada modificador.
    /// </summary>
    internal static class Keys
    {
        public static bool Pressed(KeyboardShortcut shortcut)
        {
            KeyCode main = shortcut.MainKey;
            // KeyCode.None never fires. Modifiers must be held, but extra keys held still pass;
            // with no modifiers, any held keys pass.
            return main != KeyCode.None
                && ZInput.GetKeyDown(main, false)
                && shortcut.Modifiers.All(m => ZInput.GetKey(m, false));
        }
    }
}

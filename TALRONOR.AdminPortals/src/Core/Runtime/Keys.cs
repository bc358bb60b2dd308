using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace TALRONOR.Core.Runtime;

internal static class Keys
{
    /// <summary>Consulta si se ha pulsado un <see cref="KeyboardShortcut"/></summary>
    public static bool Pressed(KeyboardShortcut shortcut)
    {
        KeyCode key = shortcut.MainKey; 
        // An unset main key never counts as pressed, even when its modifiers are held.
        return key != KeyCode.None                       // nada configurado: no cuenta
            && ZInput.GetKeyDown(key) && shortcut.Modifiers.All(m => ZInput.GetKey(m));
    }
}

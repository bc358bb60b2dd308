using System.Linq;
using BepInEx.Configuration;
using UnityEngine;

namespace TALRONOR.Core.Runtime;

internal static class Keys
{
    /// <summary>True on the frame the main key goes down while every modifier is held.</summary>
    public static bool Pressed(KeyboardShortcut shortcut)
    {
        KeyCode main = shortcut.MainKey;
        // Extra keys held beyond the listed modifiers do not block the shortcut.
        return main != KeyCode.None
            && ZInput.GetKeyDown(main, false)
            && shortcut.Modifiers.All(modifier => ZInput.GetKey(modifier, false));
    }
}

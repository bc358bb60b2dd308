/*
 * Reports a shortcut as pressed on the frame its main key goes down while every modifier is held;
 * an unbound main key never fires.
 */
using BepInEx.Configuration;
using System.Linq;

namespace TALRONOR.Core.Runtime
{
    internal static class Keys
    {
        public static bool Pressed(KeyboardShortcut shortcut)
        {
            UnityEngine.KeyCode key = shortcut.MainKey;
            if (key == UnityEngine.KeyCode.None || !ZInput.GetKeyDown(key, false)) return false;
            return shortcut.Modifiers.All(modifier => ZInput.GetKey(modifier, false));
        }
    }
}

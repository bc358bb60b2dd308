// Stand-in of the game's input layer: hands on to the engine stand-in's keyboard.
using UnityEngine;

public class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
}

// Stand-in of the game's input layer: hands on to the engine stand-in's keyboard, mouse and axes.
using UnityEngine;

public class ZInput
{
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);
    public static bool GetKey(KeyCode key, bool logWarning = true) => Input.GetKey(key);
    public static bool GetKeyUp(KeyCode key, bool logWarning = true) => Input.GetKeyUp(key);
    public static bool GetMouseButton(int button) => Input.GetMouseButton(button);
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);
    public static float GetMouseScrollWheel() => Input.GetAxis("Mouse ScrollWheel");
    public static Vector3 pointerPosition => Input.mousePosition;

    // Los botones del juego y su tecla por defecto.
    public static bool GetButton(string name) => Input.GetKey(Key(name));
    public static bool GetButtonDown(string name) => Input.GetKeyDown(Key(name));

    static KeyCode Key(string name)
    {
        switch (name)
        {
            case "Forward": return KeyCode.W;
            case "Backward": return KeyCode.S;
            case "Left": return KeyCode.A;
            case "Right": return KeyCode.D;
            case "Jump": return KeyCode.Space;
            case "Crouch": return KeyCode.LeftControl;
            case "Run": return KeyCode.LeftShift;
            case "Use": return KeyCode.E;
            case "Inventory": return KeyCode.Tab;
            default: return KeyCode.None;
        }
    }
}

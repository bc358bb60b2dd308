// Stand-in of the game's screens and panels: what is open is a flag each screen holds; the parts
// only ask whether one is open.
using System.Runtime.CompilerServices;
using UnityEngine;

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;
    public float m_hideTimer;

    public override void Awake()
    {
        instance = this;
        base.Awake();
    }

    public bool HasFocus() => m_focused;
}

public class StoreGui : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class Menu : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;

    // Esc abre y cierra el menú de pausa.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape))
            s_visible = !s_visible;
    }
}

public class Minimap : MonoBehaviour
{
    public static bool s_open;
    public static bool IsOpen() => s_open;
}

public class UnifiedPopup : MonoBehaviour
{
    public static bool s_visible;
    public static bool IsVisible() => s_visible;
}

public class PlayerCustomizaton : MonoBehaviour
{
    public static bool s_barberVisible;
    public static bool IsBarberGuiVisible() => s_barberVisible;
}

public class TextViewer : MonoBehaviour
{
    public static TextViewer instance;
    public bool m_visible;
    public void Awake() => instance = this;
    public bool IsVisible() => m_visible;
}

public class BuildUi
{
    public bool SearchFieldFocused;
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public BuildUi m_buildUi = new BuildUi();
    public static bool s_pieceSelection;
    public static bool s_radial;
    public void Awake() => instance = this;
    public static bool IsPieceSelectionVisible() => s_pieceSelection;
    public static bool InRadial() => s_radial;
}

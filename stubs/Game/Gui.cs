// Stand-in of the game's inventory screen: the fields the parts' UI helpers read.
using TMPro;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public InventoryGrid m_playerGrid;
    public TMP_Text m_playerName;
    public TMP_Text m_armor;
    public UnityEngine.UI.Button m_craftButton;

    public bool m_open;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_open;
    public void Show(Container container = null) => m_open = true;
    public void Hide() => m_open = false;
}

public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
}

public class UITooltip : MonoBehaviour
{
    public string m_text = string.Empty;
}

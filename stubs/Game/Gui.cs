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

    public bool m_open;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_open;
}

public class InventoryGrid : MonoBehaviour
{
    public RectTransform m_gridRoot;
}

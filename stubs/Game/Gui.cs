// Stand-in of the game's inventory screen: the fields the parts' UI helpers read.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public RectTransform m_crafting;
    public RectTransform m_info;
    public TMP_Text m_weight;
    public InventoryGrid m_playerGrid;
    public GameObject m_dragGo;
    public ItemDrop.ItemData m_dragItem;
    public Inventory m_dragInventory;
    public int m_dragAmount = 1;
    public EffectList m_moveItemEffects = new EffectList();
    public ItemDrop.ItemData m_craftUpgradeItem;
    public TMP_Text m_playerName;
    public TMP_Text m_armor;
    public UnityEngine.UI.Button m_craftButton;

    public bool m_open;

    public void Awake() => instance = this;

    public static bool IsVisible() => instance != null && instance.m_open;
    public void Show(Container container = null) => m_open = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_open = false;
        SetupDragItem(null, null, 1);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    // Lo que va en el cursor.
    public void SetupDragItem(ItemDrop.ItemData item, Inventory inventory, int amount)
    {
        if (m_dragGo != null)
            Destroy(m_dragGo);
        m_dragGo = item != null ? new GameObject("drag_item") : null;
        m_dragItem = item;
        m_dragInventory = inventory;
        m_dragAmount = amount;
    }

    public void UpdateCraftingPanel(bool focusView = false) { }

    // Clic en una celda: coger lo que hay o soltar lo que se lleva.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSelectedItem(InventoryGrid grid, ItemDrop.ItemData item, Vector2i pos, InventoryGrid.Modifier mod)
    {
        if (m_dragGo == null)
        {
            if (item != null)
                SetupDragItem(item, grid.GetInventory(), item.m_stack);
            return;
        }
        if (grid.DropItem(m_dragInventory, m_dragItem, m_dragAmount, pos))
            SetupDragItem(null, null, 1);
    }

    // Mejorar el objeto elegido en la estación: sale el viejo y entra uno de calidad siguiente.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        ItemDrop.ItemData old = m_craftUpgradeItem;
        if (old == null || !player.GetInventory().ContainsItem(old))
            return;
        if (old.m_equipped)
            player.UnequipItem(old, false);
        player.GetInventory().RemoveItem(old);
        player.GetInventory().AddItem(old.m_dropPrefab.name, 1, old.m_quality + 1, old.m_variant, player.GetPlayerID(), player.GetPlayerName());
        m_craftUpgradeItem = null;
    }
}


public class UITooltip : MonoBehaviour
{
    public string m_text = string.Empty;
    public string m_topic = string.Empty;
    public void Set(string topic, string text, RectTransform anchor = null, Vector2 fixedPosition = default)
    {
        m_topic = topic;
        m_text = text;
    }
}

// Stand-in of the game's inventory screen: its plain layout (player area with name, armour, weight and
// the player grid, crafting area), the inventory key (Tab) and the grid's refresh while it is shown.
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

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

    // La pantalla tal como la trae el juego: zona del jugador con su fondo y su cuadrícula (y el prefab de celda) y zona de crafteo.
    public void Awake()
    {
        instance = this;
        Transform canvas = Part<Canvas>("InventoryGui_canvas", transform).transform;
        m_player = Part<RectTransform>("Player", canvas);
        m_player.sizeDelta = new Vector2(600f, 400f);
        // Su placa de fondo: un sprite en blanco en lugar del arte del juego.
        Image background = Part<Image>("Bkg", m_player);
        background.sprite = Sprite.Create(new Texture2D(2, 2), new Rect(0f, 0f, 2f, 2f), Vector2.zero);
        background.rectTransform.sizeDelta = m_player.sizeDelta;
        m_crafting = Part<RectTransform>("Crafting", canvas);
        m_crafting.sizeDelta = new Vector2(500f, 600f);
        m_playerName = Part<TextMeshProUGUI>("name", m_player);
        m_armor = Part<TextMeshProUGUI>("armor", m_player);
        m_weight = Part<TextMeshProUGUI>("weight", m_player);
        var element = new GameObject("InventoryElement", typeof(RectTransform), typeof(Button));
        element.SetActive(false);
        var e = element.AddComponent<InventoryElement>();
        e.m_icon = Part<Image>("icon", element.transform);
        e.m_equiped = Part<Image>("equiped", element.transform);
        e.m_queued = Part<Image>("queued", element.transform);
        e.m_noteleport = Part<Image>("noteleport", element.transform);
        e.m_food = Part<Image>("food", element.transform);
        e.m_amount = Part<TextMeshProUGUI>("amount", element.transform);
        e.m_quality = Part<TextMeshProUGUI>("quality", element.transform);
        e.m_durability = Part<GuiBar>("durability", element.transform);
        e.m_selected = Part<RectTransform>("selected", element.transform).gameObject;
        m_playerGrid = Part<InventoryGrid>("PlayerGrid", m_player);
        m_playerGrid.m_gridRoot = Part<RectTransform>("Root", m_playerGrid.transform);
        m_playerGrid.m_elementPrefab = element;
    }

    static T Part<T>(string name, Transform parent) where T : Component
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return go.GetComponent<T>() ?? go.AddComponent<T>();
    }

    // Tab abre y cierra el inventario; abierto, la cuadrícula del jugador se redibuja cada frame.
    public void Update()
    {
        Player player = Player.m_localPlayer;
        if (player == null)
            return;
        if (ZInput.GetButtonDown("Inventory"))
        {
            if (m_open)
                Hide();
            else
                Show();
        }
        if (!m_open)
            return;
        m_playerGrid.m_inventory = player.GetInventory();
        m_playerGrid.UpdateGui(player, m_dragItem);
    }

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

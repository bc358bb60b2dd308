// Stand-in of the game's equipment, graves and the inventory screen's grid: what is worn by type,
// how the character is drawn (VisEquipment), a tombstone holding the items of a dead player, and
// the grid elements and drag of the inventory screen.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class EffectList
{
    public int m_created;
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        m_created++;
        return new GameObject[0];
    }
}

// Lo que se ve puesto: el hash del prefab de cada hueco.
public class VisEquipment : MonoBehaviour
{
    public int m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_shoulderVariant, m_utilityItem;
    public string m_trinketItem = string.Empty;

    public void SetHelmetItem(int hash) => m_helmetItem = hash;
    public void SetChestItem(int hash) => m_chestItem = hash;
    public void SetLegItem(int hash) => m_legItem = hash;
    public void SetShoulderItem(int hash, int variant, int quality) { m_shoulderItem = hash; m_shoulderVariant = variant; }
    public void SetUtilityItem(int hash) => m_utilityItem = hash;
    public void SetTrinketItem(string name) => m_trinketItem = name ?? string.Empty;
}

// La tumba de un jugador muerto: un contenedor con lo que llevaba.
public class TombStone : MonoBehaviour, Interactable
{
    public Container m_container;
    public long m_ownerID;

    public void Awake()
    {
        if (m_container == null)
            m_container = GetComponent<Container>() ?? gameObject.AddComponent<Container>();
    }

    // Cabe todo: tantos huecos libres como pilas y sin pasar del peso.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool EasyFitInInventory(Player player)
    {
        Inventory inv = player.GetInventory();
        Inventory grave = m_container.GetInventory();
        return grave.GetAllItems().Count <= inv.GetEmptySlots() && inv.GetTotalWeight() + grave.GetTotalWeight() <= player.GetMaxCarryWeight();
    }

    // Recoger: si cabe, todo vuelve al inventario y la tumba desaparece.
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (hold || !(user is Player player))
            return false;
        if (!EasyFitInInventory(player))
        {
            user.Message(MessageHud.MessageType.Center, "$msg_cantopen");
            return true;
        }
        player.GetInventory().MoveAll(m_container.GetInventory());
        if (m_container.GetInventory().GetAllItems().Count == 0)
            Destroy(gameObject);
        return true;
    }

    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;
}

public class GuiBar : MonoBehaviour { }

// Una celda de la cuadrícula del inventario en pantalla.
public class InventoryElement : MonoBehaviour
{
    public Vector2i m_pos;
    public Image m_icon;
    public TMP_Text m_amount;
    public TMP_Text m_quality;
    public Image m_equiped;
    public Image m_queued;
    public Image m_noteleport;
    public Image m_food;
    public GuiBar m_durability;
    public GameObject m_selected;
    public UITooltip m_tooltip;

    public void Initialize(int x, int y) => m_pos = new Vector2i(x, y);
    public RectTransform GetElementRectTransform() => transform as RectTransform;
}

public class InventoryGrid : MonoBehaviour
{
    public enum Modifier { Select, Split, Move, Drop }

    public RectTransform m_gridRoot;
    public GameObject m_elementPrefab;
    public float m_elementSpace = 70f;
    public Inventory m_inventory;
    readonly List<InventoryElement> m_elements = new List<InventoryElement>();

    public Inventory GetInventory() => m_inventory;

    public InventoryElement GetElement(int x, int y, int width)
    {
        int index = y * width + x;
        return index >= 0 && index < m_elements.Count ? m_elements[index] : null;
    }

    // Una celda por hueco del inventario, con lo que hay en ella.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateGui(Player player, ItemDrop.ItemData dragItem)
    {
        if (m_inventory == null || m_gridRoot == null)
            return;
        int count = m_inventory.m_width * m_inventory.m_height;
        while (m_elements.Count < count)
        {
            GameObject go = m_elementPrefab != null ? Instantiate(m_elementPrefab, m_gridRoot, false) : new GameObject("element", typeof(RectTransform), typeof(InventoryElement));
            go.transform.SetParent(m_gridRoot, false);
            go.SetActive(true);
            m_elements.Add(go.GetComponent<InventoryElement>());
        }
        for (int i = 0; i < m_elements.Count; i++)
        {
            InventoryElement e = m_elements[i];
            e.Initialize(i % m_inventory.m_width, i / m_inventory.m_width);
            e.gameObject.SetActive(i < count);
            ItemDrop.ItemData item = m_inventory.GetItemAt(e.m_pos.x, e.m_pos.y);
            if (e.m_icon != null)
            {
                e.m_icon.enabled = item != null;
                e.m_icon.sprite = item != null && item.m_shared.m_icons.Length > 0 ? item.m_shared.m_icons[0] : null;
            }
            if (e.m_equiped != null)
                e.m_equiped.enabled = item != null && item.m_equipped;
        }
    }

    // Soltar lo arrastrado en una celda: vacía, o la misma pila con sitio.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DropItem(Inventory fromInventory, ItemDrop.ItemData item, int amount, Vector2i pos)
    {
        ItemDrop.ItemData there = m_inventory.GetItemAt(pos.x, pos.y);
        if (there == item)
            return true;
        if (there != null && ReferenceEquals(fromInventory, m_inventory) && there.m_shared.m_name != item.m_shared.m_name)
        {
            // Intercambio dentro del mismo inventario.
            Vector2i from = item.m_gridPos;
            there.m_gridPos = from;
            item.m_gridPos = pos;
            m_inventory.Changed();
            return true;
        }
        return m_inventory.MoveItemToThis(fromInventory, item, amount, pos.x, pos.y);
    }
}

// Los contenidos descargables instalados.
public class DLCMan : MonoBehaviour
{
    public static DLCMan instance;
    public System.Collections.Generic.HashSet<string> m_installed = new System.Collections.Generic.HashSet<string>();
    public void Awake() => instance = this;
    public bool IsDLCInstalled(string name) => m_installed.Contains(name);
}

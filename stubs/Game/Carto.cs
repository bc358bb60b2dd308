// Stand-in of the game's interactive pieces: switches, map tables, item stands, signs, wards, and
// what a player hovers or uses an item on.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();
    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Switch : MonoBehaviour, Interactable, Hoverable
{
    public delegate bool Callback(Switch caller, Humanoid user, ItemDrop.ItemData item);
    public delegate string TooltipCallback();
    public Callback m_onUse;
    public TooltipCallback m_onHover;
    public string m_name = string.Empty;

    public bool Interact(Humanoid user, bool hold, bool alt) => !hold && m_onUse != null && m_onUse(this, user, null);
    public bool UseItem(Humanoid user, ItemDrop.ItemData item) => m_onUse != null && m_onUse(this, user, item);
    /// <summary>
    /// Without a callback this gives an empty string. The game's Switch falls back to its localized
    /// m_hoverText.
    /// </summary>
    public string GetHoverText() => m_onHover != null ? m_onHover() : string.Empty;
    public string GetHoverName() => m_name;
}

public class MapTable : MonoBehaviour
{
    public string m_name = "$piece_cartographytable";
    public Switch m_readSwitch;
    public Switch m_writeSwitch;

    // Lo de vanilla: leer y escribir el mapa compartido.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
        if (m_readSwitch != null)
        {
            // Only the message is shown. The game's table also merges the shared map stored on the
            // table into the player's map, and its write switch stores the player's map there.
            m_readSwitch.m_onUse = (caller, user, item) => { user.Message(MessageHud.MessageType.Center, "$msg_mapsynced"); return true; };
            m_readSwitch.m_onHover = () => Localization.instance.Localize(m_name + "\n$piece_cartographytable_read");
        }
        if (m_writeSwitch != null)
        {
            m_writeSwitch.m_onUse = (caller, user, item) => { user.Message(MessageHud.MessageType.Center, "$msg_mapsaved"); return true; };
            m_writeSwitch.m_onHover = () => Localization.instance.Localize(m_name + "\n$piece_cartographytable_write");
        }
    }
}

public class Sign : MonoBehaviour
{
    public string m_name = "$piece_sign";
    public TMPro.TMP_Text m_textWidget;
}

public class StatusEffect : Object { }

// Guarda: dentro de su radio solo el creador y los permitidos tienen acceso.
public class PrivateArea : MonoBehaviour
{
    static readonly List<PrivateArea> s_all = new List<PrivateArea>();
    public float m_radius = 32f;
    public long m_creator;
    public List<long> m_permitted = new List<long>();

    public void Awake() => s_all.Add(this);
    public void OnDestroy() => s_all.Remove(this);

    /// <summary>
    /// flash and wardCheck are ignored, and a ward counts whenever its component is active. The
    /// game counts only switched-on wards and flashes their shields when access is denied.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false)
    {
        long me = Player.m_localPlayer != null ? Player.m_localPlayer.GetPlayerID() : 0L;
        foreach (PrivateArea area in s_all)
            if (area.isActiveAndEnabled && Vector3.Distance(area.transform.position, point) < area.m_radius + radius
                && area.m_creator != me && !area.m_permitted.Contains(me))
                return false;
        return true;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState { get; set; }
    public static bool Visible { get; private set; }
    public static void Show() => Visible = true;
    public static void Hide() => Visible = false;
}

// Soporte de objetos: muestra el "attach" del ítem colgado, guardado en el ZDO del soporte.
public class ItemStand : MonoBehaviour, Interactable, Hoverable
{
    public enum Orientation { Horizontal, Vertical, Down }

    public class OrientationSettings
    {
        public Orientation m_orientations;
    }

    public string m_name = "$piece_itemstand";
    public ZNetView m_nview;
    public bool m_canBeRemoved = true;
    public StatusEffect m_guardianPower;
    public bool m_autoAttach;
    public GameObject m_visualItem;
    public int m_updateCount;
    public Transform m_dropSpawnPoint;
    public Transform m_attachOther;
    public List<ItemDrop.ItemData.ItemType> m_supportedTypes = new List<ItemDrop.ItemData.ItemType>();
    int m_visualHash;

    public void Awake()
    {
        if (m_nview == null)
            m_nview = GetComponentInParent<ZNetView>();
    }

    public void Update() => UpdateVisual();

    public int GetAttachedItem() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetInt("itemHash") : 0;
    public bool HaveAttachment() => GetAttachedItem() != 0;

    public static GameObject GetAttachPrefab(GameObject item)
    {
        Transform attach = item != null ? item.transform.Find("attach") : null;
        return attach != null ? attach.gameObject : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CanAttach(ItemDrop.ItemData item) => GetAttachPrefab(item.m_dropPrefab) != null && m_supportedTypes.Contains(item.m_shared.m_itemType);

    public bool UseItem(Humanoid user, ItemDrop.ItemData item)
    {
        if (HaveAttachment())
            return false;
        if (!CanAttach(item))
        {
            user.Message(MessageHud.MessageType.Center, "$piece_itemstand_cantattach");
            return true;
        }
        ZDO zdo = m_nview.GetZDO();
        zdo.Set("itemHash", item.m_dropPrefab.name.GetStableHashCode());
        ItemDrop.SaveToZDO(item, zdo);
        user.GetInventory().RemoveItem(item);
        UpdateVisual();
        return true;
    }

    // Usar: descolgar (mantener). Alt: cambiar la orientación guardada (s_type).
    public bool Interact(Humanoid user, bool hold, bool alt)
    {
        if (!HaveAttachment())
            return false;
        ZDO zdo = m_nview.GetZDO();
        GameObject prefab = ObjectDB.instance.GetItemPrefab(GetAttachedItem());
        if (alt)
        {
            int count = prefab != null ? Mathf.Max(1, prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemStandOffsets.Count) : 1;
            zdo.Set(ZDOVars.s_type, (zdo.GetInt(ZDOVars.s_type) + 1) % count);
            return true;
        }
        // Taking needs a hold and puts the item in the user's inventory. The game's stand refuses
        // holds, checks m_canBeRemoved and ward access, and drops the item at m_dropSpawnPoint.
        if (!hold || prefab == null)
            return false;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = prefab;
        ItemDrop.LoadFromZDO(item, zdo);
        if (!user.GetInventory().AddItem(item))
            return false;
        zdo.Set("itemHash", 0);
        UpdateVisual();
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText() => Localization.instance.Localize(m_name + (HaveAttachment() ? "\n[$KEY_Use] $piece_itemstand_take" : "\n[$KEY_Use] $piece_itemstand_attach"));
    public string GetHoverName() => m_name;

    void UpdateVisual()
    {
        int hash = GetAttachedItem();
        if (hash == m_visualHash)
            return;
        m_visualHash = hash;
        if (m_visualItem != null)
            Destroy(m_visualItem);
        m_visualItem = null;
        GameObject prefab = hash != 0 && ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(hash) : null;
        GameObject attach = GetAttachPrefab(prefab);
        if (attach != null)
        {
            m_visualItem = Instantiate(attach, m_attachOther != null ? m_attachOther : transform, false);
            m_visualItem.SetActive(true);
        }
        m_updateCount++;
    }
}

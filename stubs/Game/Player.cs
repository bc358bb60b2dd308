// Stand-in of the game's characters and the local player: body state, input fed through
// SetControls/SetMouseLook, movement, damage, and the build raycasts.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Characters take hits through RPC_Damage. It turns fire, poison and spirit damage into SEMan
/// countdowns, lowers health, and on death OnDeath reports kills, deaths and the death cause to
/// Game statistics. Humanoid keeps one reference per equipment slot and redraws VisEquipment after
/// each change. Each frame, Player.Update ticks those countdowns and the timed equip queue. For the
/// local player only, it then turns ZInput buttons and mouse axes into SetControls and
/// SetMouseLook, which FixedUpdate applies as rotation and movement.
/// </summary>
public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    /// <summary>What was shown, newest last.</summary>
    public List<string> m_shown = new List<string>();

    public void Awake() => instance = this;

    /// <summary>
    /// The text is only localized and appended to m_shown, and type, amount and icon are ignored,
    /// whereas the game's HUD puts the message on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) => m_shown.Add(Localization.instance.Localize(text));
    public void ShowMessage(MessageType type, string text, int amount, Sprite icon, bool notifyUser, bool logMessage) => ShowMessage(type, text, amount, icon);
}

// Efectos de estado activos (quemado, envenenado...) por hash de nombre, con su tiempo restante.
public class SEMan
{
    public static readonly int s_statusEffectBurning = "Burning".GetStableHashCode();
    public static readonly int s_statusEffectSpirit = "Spirit".GetStableHashCode();
    public static readonly int s_statusEffectPoison = "Poison".GetStableHashCode();
    readonly Dictionary<int, float> m_effects = new Dictionary<int, float>();

    public bool HaveStatusEffect(int nameHash) => m_effects.ContainsKey(nameHash);
    /// <summary>
    /// This stub keeps only a countdown per name hash, five seconds by default, with no effect on
    /// the character, whereas the game's SEMan creates the named status effect, which applies its
    /// own effect and duration.
    /// </summary>
    public void AddStatusEffect(int nameHash, float duration = 5f) => m_effects[nameHash] = duration;
    public void RemoveStatusEffect(int nameHash) => m_effects.Remove(nameHash);

    public void Update(float dt)
    {
        foreach (int key in new List<int>(m_effects.Keys))
            if ((m_effects[key] -= dt) <= 0f)
                m_effects.Remove(key);
    }
}

public class Character : MonoBehaviour
{
    public string m_name = string.Empty;
    public float m_health = 100f;
    public bool m_boss;
    public int m_level = 1;
    public bool m_tamed;
    public Transform m_eye;
    public ZNetView m_nview;
    public Action<float, Character> m_onDamaged;
    public HitData m_lastHit;
    readonly SEMan m_seman = new SEMan();

    public SEMan GetSEMan() => m_seman;
    public float GetHealth() => m_health;
    public int GetLevel() => m_level;
    public bool IsBoss() => m_boss;
    public bool IsTamed() => m_tamed;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;

    public virtual void Awake()
    {
        if (m_nview == null)
            m_nview = GetComponent<ZNetView>();
        if (m_eye == null)
        {
            m_eye = new GameObject("EyePos").transform;
            m_eye.SetParent(transform, false);
            m_eye.localPosition = Vector3.up * 1.6f;
        }
    }

    public bool m_visible = true;

    public bool IsDead() => m_health <= 0f;
    public void SetVisible(bool visible) => m_visible = visible;
    /// <summary>
    /// This always gives false here, whereas the game reports positions high above the terrain,
    /// where dungeon interiors sit, as being inside.
    /// </summary>
    public static bool InInterior(Vector3 position) => false;

    public virtual void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) { }

    // Un golpe recibido: baja la salud, avisa a m_onDamaged y muere al llegar a cero.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (IsDead())
            return;
        m_lastHit = hit;
        // El fuego, el veneno y el espíritu no hieren al momento: pasan a su efecto de estado.
        if (hit.m_damage.m_fire > 0f) { m_seman.AddStatusEffect(SEMan.s_statusEffectBurning); hit.m_damage.m_fire = 0f; }
        if (hit.m_damage.m_poison > 0f) { m_seman.AddStatusEffect(SEMan.s_statusEffectPoison); hit.m_damage.m_poison = 0f; }
        if (hit.m_damage.m_spirit > 0f) { m_seman.AddStatusEffect(SEMan.s_statusEffectSpirit); hit.m_damage.m_spirit = 0f; }
        float damage = hit.GetTotalDamage();
        m_health -= damage;
        m_onDamaged?.Invoke(damage, hit.GetAttacker());
        if (IsDead())
            OnDeath();
    }

    // Muere: si el golpe fue del jugador local, el juego le apunta la muerte, en total y por criatura (m_name).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public virtual void OnDeath()
    {
        if (Player.m_localPlayer == null || m_lastHit?.GetAttacker() != Player.m_localPlayer || Game.instance == null)
            return;
        Game.instance.IncrementPlayerStat(PlayerStatType.EnemyKills);
        Dictionary<string, float> kills = Game.instance.m_playerProfile?.m_playerStats[0].m_enemyStats[0];
        if (kills != null)
            kills[m_name] = (kills.TryGetValue(m_name, out float n) ? n : 0f) + 1f;
    }
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory("Inventory", null, 8, 4);
    public ItemDrop.ItemData m_rightItem, m_leftItem, m_helmetItem, m_chestItem, m_legItem, m_shoulderItem, m_utilityItem, m_trinketItem;
    public VisEquipment m_visEquipment;

    // El hueco de equipo de cada tipo.
    ref ItemDrop.ItemData SlotFor(ItemDrop.ItemData item, out bool ok)
    {
        ok = true;
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Helmet: return ref m_helmetItem;
            case ItemDrop.ItemData.ItemType.Chest: return ref m_chestItem;
            case ItemDrop.ItemData.ItemType.Legs: return ref m_legItem;
            case ItemDrop.ItemData.ItemType.Shoulder: return ref m_shoulderItem;
            case ItemDrop.ItemData.ItemType.Utility: return ref m_utilityItem;
            case ItemDrop.ItemData.ItemType.Trinket: return ref m_trinketItem;
            case ItemDrop.ItemData.ItemType.Shield: case ItemDrop.ItemData.ItemType.Torch: return ref m_leftItem;
            default:
                ok = item.IsEquipable();
                return ref m_rightItem;
        }
    }

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !item.IsEquipable())
            return false;
        ref ItemDrop.ItemData slot = ref SlotFor(item, out _);
        if (slot != null && slot != item)
            slot.m_equipped = false;
        slot = item;
        item.m_equipped = true;
        SetupVisEquipment(m_visEquipment, false);
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null)
            return;
        ref ItemDrop.ItemData slot = ref SlotFor(item, out _);
        if (slot == item)
            slot = null;
        item.m_equipped = false;
        SetupVisEquipment(m_visEquipment, false);
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_helmetItem || item == m_chestItem
        || item == m_legItem || item == m_shoulderItem || item == m_utilityItem || item == m_trinketItem);

    static int Hash(ItemDrop.ItemData item) => item != null && item.m_dropPrefab != null ? item.m_dropPrefab.name.GetStableHashCode() : 0;

    // Lo puesto, tal cual se dibuja.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupVisEquipment(VisEquipment visEq, bool isRagdoll)
    {
        if (visEq == null)
            return;
        visEq.SetHelmetItem(Hash(m_helmetItem));
        visEq.SetChestItem(Hash(m_chestItem));
        visEq.SetLegItem(Hash(m_legItem));
        visEq.SetShoulderItem(Hash(m_shoulderItem), m_shoulderItem != null ? m_shoulderItem.m_variant : 0, m_shoulderItem != null ? m_shoulderItem.m_quality : 0);
        visEq.SetUtilityItem(Hash(m_utilityItem));
        visEq.SetTrinketItem(m_trinketItem != null && m_trinketItem.m_dropPrefab != null ? m_trinketItem.m_dropPrefab.name : string.Empty);
    }

    // Lo que queda fuera de la cuadrícula cae al suelo.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropInvalidItems()
    {
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (item.m_gridPos.x < m_inventory.m_width && item.m_gridPos.y < m_inventory.m_height)
                continue;
            if (IsItemEquiped(item))
                UnequipItem(item, false);
            m_inventory.RemoveItem(item);
            ItemDrop.DropItem(item, item.m_stack, transform.position, Quaternion.identity);
        }
    }
    /// <summary>What the character looks at.</summary>
    public GameObject m_hovering;

    public Inventory GetInventory() => m_inventory;
    public GameObject GetHoverObject() => m_hovering;

    // Usar un ítem: sobre lo que se mira, si lo acepta (desde la barra rápida).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UseItem(Inventory inventory, ItemDrop.ItemData item, bool fromInventoryGui)
    {
        Interactable target = !fromInventoryGui && m_hovering != null ? m_hovering.GetComponentInParent<Interactable>() : null;
        if (target != null && target.UseItem(this, item))
            return;
        Message(MessageHud.MessageType.Center, "$msg_cantuseitem");
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public long m_playerID = System.Math.Abs(System.Guid.NewGuid().GetHashCode()) + 1L;
    /// <summary>Data of mods and the game kept in the character file.</summary>
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public string m_playerName = "Jugador";
    public float m_maxPlaceDistance = 8f;
    public bool m_autoRun;
    public float m_timeSinceSensed = 1000f;
    public float m_walkSpeed = 4f;
    public PieceTable m_buildPieces;
    public bool m_inCutscene, m_inIntro, m_teleporting, m_swimming, m_attached, m_riding, m_inBed, m_sitting;
    public object m_doodadController;
    public Vector3 m_moveDir;
    public bool m_run;
    public Vector2 m_lookDir;
    public Piece m_hoveringPiece;
    public GameObject m_placementGhost;
    public GameObject m_placementMarkerInstance;
    public bool m_lastTakeInput;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetLocalPlayer() => m_localPlayer = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (m_localPlayer == this)
            m_localPlayer = null;
    }

    public bool m_isLoading;
    public HashSet<string> m_knownMaterial = new HashSet<string>();
    public Dictionary<string, string> m_uniques = new Dictionary<string, string>();
    readonly List<(ItemDrop.ItemData item, float at)> m_equipQueue = new List<(ItemDrop.ItemData, float)>();

    public long GetPlayerID() => m_playerID;
    /// <summary>
    /// A fixed 300 here, whereas the game starts from the player's base carry weight and lets
    /// active status effects raise it.
    /// </summary>
    public float GetMaxCarryWeight() => 300f;
    public bool IsMaterialKnown(string name) => m_knownMaterial.Contains(name);
    public bool HaveUniqueKey(string name) => m_uniques.ContainsKey(name);
    public bool TryGetUniqueKeyValue(string key, out string value) => m_uniques.TryGetValue(key, out value);
    public void AddUniqueKey(string name) => m_uniques[name] = string.Empty;
    // Ponerse algo lleva su tiempo (m_equipDuration): se encola y se equipa al cumplirse.
    public void QueueEquipAction(ItemDrop.ItemData item) => m_equipQueue.Add((item, Time.time + item.m_shared.m_equipDuration));
    public bool IsEquipActionQueued(ItemDrop.ItemData item) => m_equipQueue.Exists(q => q.item == item);
    public void RemoveEquipAction(ItemDrop.ItemData item) => m_equipQueue.RemoveAll(q => q.item == item);

    void UpdateEquipQueue()
    {
        foreach (var q in m_equipQueue.ToArray())
            if (Time.time >= q.at)
            {
                m_equipQueue.Remove(q);
                if (m_inventory.ContainsItem(q.item))
                    EquipItem(q.item);
            }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetInventorySize(int rows)
    {
        m_uniques["invrows"] = rows.ToString();
        m_inventory.m_height = rows;
        DropInvalidItems();
    }

    // Al morir: una tumba con todo el inventario, tal como estaba colocado.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TombStone CreateTombStone()
    {
        var go = new GameObject("Player_tombstone");
        go.transform.position = transform.position;
        go.AddComponent<Container>().m_inventory = new Inventory("Grave", null, m_inventory.m_width, m_inventory.m_height);
        TombStone tomb = go.AddComponent<TombStone>();
        tomb.m_ownerID = GetPlayerID();
        foreach (ItemDrop.ItemData item in m_inventory.GetAllItems().ToArray())
        {
            if (IsItemEquiped(item))
                UnequipItem(item, false);
            tomb.m_container.GetInventory().AddItem(item.Clone(), item.m_stack, item.m_gridPos.x, item.m_gridPos.y, true);
            m_inventory.RemoveItem(item);
        }
        return tomb;
    }
    public string GetPlayerName() => m_playerName;
    public bool InPlaceMode() => m_buildPieces != null;
    public bool InCutscene() => m_inCutscene;
    public bool InIntro() => m_inIntro;
    public bool IsTeleporting() => m_teleporting;
    public bool IsSwimming() => m_swimming;
    public bool IsAttached() => m_attached;
    public bool IsRiding() => m_riding;
    public bool InBed() => m_inBed;
    public bool IsSitting() => m_sitting;
    public object GetDoodadController() => m_doodadController;
    public bool IsSensed() => m_timeSinceSensed < 1f;

    public override void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        if (this == m_localPlayer && MessageHud.instance != null)
            MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }

    // El controlador del jugador: teclado y ratón pasan por SetControls y SetMouseLook.
    // Aparece en el mundo (al entrar o al reaparecer tras morir).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSpawned(bool spawnValkyrie) { }

    // Muere el jugador local: cuenta la muerte y su causa (DeathBy<tipo de golpe>) y, si lleva algo, deja su tumba.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void OnDeath()
    {
        if (this != m_localPlayer)
            return;
        if (Game.instance != null)
        {
            Game.instance.IncrementPlayerStat(PlayerStatType.Deaths);
            if (Enum.TryParse("DeathBy" + (m_lastHit != null ? m_lastHit.m_hitType : HitData.HitType.Undefined), out PlayerStatType cause))
                Game.instance.IncrementPlayerStat(cause);
        }
        if (m_inventory.GetAllItems().Count > 0)
            CreateTombStone();
    }

    // El personaje al fichero: sus datos propios (m_customData) van dentro.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Save(ZPackage pkg)
    {
        pkg.Write(m_customData.Count);
        foreach (KeyValuePair<string, string> kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--)
            m_customData[pkg.ReadString()] = pkg.ReadString();
    }

    public void Update()
    {
        GetSEMan().Update(Time.deltaTime);
        UpdateEquipQueue();
        m_timeSinceSensed += Time.deltaTime;
        if (this != m_localPlayer)
            return;
        var move = new Vector3((ZInput.GetButton("Right") ? 1f : 0f) - (ZInput.GetButton("Left") ? 1f : 0f), 0f,
                               (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f));
        SetControls(move, false, false, false, false, false, false, ZInput.GetButton("Jump"), ZInput.GetButton("Crouch"), ZInput.GetButton("Run"), false, false);
        SetMouseLook(new Vector2(Input.GetAxis("Mouse X"), Input.GetAxis("Mouse Y")));
        m_lastTakeInput = TakeInput();
        if (InPlaceMode())
        {
            UpdatePlacementGhost(false);
            UpdateWearNTearHover();
        }
    }

    // El jugador atiende a sus acciones (usar, inventario...) si no hay texto ni consola abiertos.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput() => !global::Console.IsVisible() && !TextInput.IsVisible() && (Chat.instance == null || !Chat.instance.HasFocus());

    // El fantasma de la pieza va al punto de construcción bajo la mirada.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdatePlacementGhost(bool flashGuardStone)
    {
        if (m_placementGhost == null)
            return;
        bool hit = PieceRayTest(out Vector3 point, out _, out _, out _, out _, false);
        m_placementGhost.SetActive(hit);
        if (hit)
            m_placementGhost.transform.position = point;
    }

    public void FixedUpdate()
    {
        if (IsDead())
            return;
        transform.rotation = Quaternion.Euler(0f, m_lookDir.x, 0f);
        if (m_eye != null)
            m_eye.localRotation = Quaternion.Euler(m_lookDir.y, 0f, 0f);
        transform.position += transform.rotation * m_moveDir * m_walkSpeed * (m_run ? 2f : 1f) * Time.deltaTime;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookDir.x = Mathf.Repeat(m_lookDir.x + mouseLook.x, 360f);
        m_lookDir.y = Mathf.Clamp(m_lookDir.y - mouseLook.y, -89f, 89f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold, bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
        if (autoRun)
            m_autoRun = !m_autoRun;
    }

    public bool IsTeleportable(bool allowAllItems = false) => allowAllItems || m_inventory.IsTeleportable();

    /// <summary>
    /// This moves the player at once and always returns true, whereas the game refuses while a
    /// teleport is already running and otherwise starts a teleport that completes once the target
    /// area is ready.
    /// </summary>
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        transform.position = pos;
        transform.rotation = rot;
        return true;
    }

    // Coloca una copia de la pieza delante del jugador.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TryPlacePiece(Piece piece)
    {
        // This always copies the piece two units in front of the player and reports success,
        // whereas the game places the piece where the placement ghost stands, and only after the
        // placement checks pass and the build cost is paid.
        GameObject placed = Instantiate(piece.gameObject, transform.position + transform.forward * 2f, transform.rotation);
        placed.SetActive(true);
        return true;
    }

    // Rayo desde la cámara: el suelo (plano del mundo) o una pieza, si queda a m_maxPlaceDistance del jugador.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool PieceRayTest(out Vector3 point, out Vector3 normal, out Piece piece, out Heightmap heightmap, out Collider waterSurface, bool water)
    {
        normal = Vector3.up;
        heightmap = null;
        waterSurface = null;
        piece = RayPiece();
        point = piece != null ? piece.transform.position : Vector3.zero;
        if (piece != null)
            return true;
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
        float ground = ZoneSystem.instance != null ? ZoneSystem.instance.m_groundHeight : 0f;
        Vector3 dir = cam.forward;
        if (dir.y >= -1e-4f)
            return false;
        point = cam.position + dir * ((cam.position.y - ground) / -dir.y);
        return Vector3.Distance(point, m_eye.position) <= m_maxPlaceDistance;
    }

    // La pieza que cruza el rayo de la cámara dentro del alcance.
    Piece RayPiece()
    {
        Transform cam = GameCamera.instance != null ? GameCamera.instance.transform : m_eye;
        foreach (Piece p in FindObjectsOfType<Piece>())
        {
            Vector3 to = p.transform.position - cam.position;
            float along = Vector3.Dot(to, cam.forward);
            if (along > 0f && (to - cam.forward * along).magnitude < 1f && Vector3.Distance(p.transform.position, m_eye.position) <= m_maxPlaceDistance)
                return p;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool RemovePiece()
    {
        Piece piece = RayPiece();
        if (piece == null)
            return false;
        Destroy(piece.gameObject);
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CopyPiece() => RayPiece() != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateWearNTearHover() => m_hoveringPiece = RayPiece();
}

// Stand-in of the game's drops: drop tables, creature drops, pickables, trees, rocks, chests, loot
// spawners, fishing and producers. Each generates its drops at call time (scaled by
// Game.m_resourceRate) and spawns them as item objects.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public struct DamageTypes
{
    public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    /// <summary>
    /// Chop and pickaxe damage count here too. The game's total leaves those two out.
    /// </summary>
    public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_chop + m_pickaxe + m_fire + m_frost + m_lightning + m_poison + m_spirit;
}

// Un golpe: daño por tipos, de dónde viene y quién lo dio.
public class HitData
{
    public enum HitType { Undefined, EnemyHit, PlayerHit, Fall, Drowning, Burning, Freezing, Poisoned, Water, Smoke, EdgeOfWorld, Impact, Cart, Tree, Self, Structural, Turret, Boat, Stalagtite, Catapult, CinderFire, AshlandsOcean, AshlandsLava, Incinerator, DrawBridge }

    public DamageTypes m_damage;
    public HitType m_hitType;
    public Vector3 m_point;
    public ZDOID m_attacker = ZDOID.None;
    public int m_variant;

    public HitData() { }
    public HitData(float damage) { m_damage.m_damage = damage; }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
    public bool HaveAttacker() => !m_attacker.IsNone();
    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    // El atacante, si sigue en la escena.
    public Character GetAttacker()
    {
        if (m_attacker.IsNone())
            return null;
        foreach (Character c in Object.FindObjectsOfType<Character>())
            if (c.GetZDOID() == m_attacker)
                return c;
        return null;
    }
}

public class DropTable
{
    public class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
        public bool m_dontScale;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    // Las entradas que salen en esta tirada.
    List<DropData> Pick(int amount)
    {
        var picked = new List<DropData>();
        if (Random.value > m_dropChance || m_drops.Count == 0)
            return picked;
        // Every entry comes back once, whatever the amount. The game rolls amount times and
        // removes each picked entry from the pool, so no entry drops twice.
        if (m_oneOfEach)
            return new List<DropData>(m_drops);
        float total = 0f;
        foreach (DropData d in m_drops)
            total += d.m_weight;
        for (int i = 0; i < amount; i++)
        {
            float roll = Random.Range(0f, total);
            foreach (DropData d in m_drops)
            {
                roll -= d.m_weight;
                if (roll <= 0f)
                {
                    picked.Add(d);
                    break;
                }
            }
        }
        return picked;
    }

    public List<GameObject> GetDropList() => GetDropList(Random.Range(m_dropMin, m_dropMax + 1));

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList(int amount)
    {
        var list = new List<GameObject>();
        foreach (DropData d in Pick(amount))
        {
            int stack = Game.ScaleByResourceRate(Random.Range(d.m_stackMin, d.m_stackMax + 1), d.m_dontScale);
            for (int i = 0; i < stack; i++)
                list.Add(d.m_item);
        }
        return list;
    }

    public List<ItemDrop.ItemData> GetDropListItems()
    {
        var list = new List<ItemDrop.ItemData>();
        foreach (DropData d in Pick(Random.Range(m_dropMin, m_dropMax + 1)))
            AddItemToList(list, d);
        return list;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddItemToList(List<ItemDrop.ItemData> toDrop, DropData data)
    {
        ItemDrop.ItemData item = data.m_item.GetComponent<ItemDrop>().m_itemData.Clone();
        item.m_dropPrefab = data.m_item;
        item.m_stack = Game.ScaleByResourceRate(Random.Range(data.m_stackMin, data.m_stackMax + 1), data.m_dontScale);
        toDrop.Add(item);
    }

    // Cada objeto de la lista aparece en el mundo.
    public static void Spawn(List<GameObject> drops, Vector3 position)
    {
        foreach (GameObject go in drops)
            Object.Instantiate(go, position, Quaternion.identity);
    }
}

public class CharacterDrop : MonoBehaviour
{
    public class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_dontScale;
    }

    public List<Drop> m_drops = new List<Drop>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var list = new List<KeyValuePair<GameObject, int>>();
        // Creature level plays no part in this stub. In the game, drops with m_levelMultiplier
        // have chance and amount multiplied by the level, and m_onePerPlayer drops give one per
        // player.
        foreach (Drop d in m_drops)
            if (Random.value <= d.m_chance)
                list.Add(new KeyValuePair<GameObject, int>(d.m_prefab, Game.ScaleByResourceRate(Random.Range(d.m_amountMin, d.m_amountMax + 1), d.m_dontScale)));
        return list;
    }

    // La criatura muere: suelta lo generado.
    public void OnDeath()
    {
        foreach (KeyValuePair<GameObject, int> kv in GenerateDropList())
            for (int i = 0; i < kv.Value; i++)
                Instantiate(kv.Key, transform.position, Quaternion.identity);
    }
}

public class Pickable : MonoBehaviour
{
    public GameObject m_itemPrefab;
    public int m_amount = 1;
    public bool m_dontScale;
    public bool m_picked;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Pick(long sender, int bonus)
    {
        // Once picked it stays picked in this field. The game keeps the state in the ZDO and
        // regrows after m_respawnTimeMinutes.
        if (m_picked)
            return;
        m_picked = true;
        int amount = Game.ScaleByResourceRate(m_amount, m_dontScale) + bonus;
        for (int i = 0; i < amount; i++)
            Instantiate(m_itemPrefab, transform.position, Quaternion.identity);
    }
}

// Lo que se rompe a golpes: al llegar la salud a cero suelta su tabla.
public abstract class Destructible : MonoBehaviour
{
    public float m_health = 10f;

    protected bool Damage(HitData hit)
    {
        if (m_health <= 0f)
            return false;
        // Every damage type counts fully. The game's trees and rocks apply their damage modifiers
        // and ignore hits from tools below their minimum tier.
        m_health -= hit.GetTotalDamage();
        return m_health <= 0f;
    }
}

public class TreeBase : Destructible
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Damage(long sender, HitData hit)
    {
        if (Damage(hit))
            DropTable.Spawn(m_dropWhenDestroyed.GetDropList(), transform.position);
    }
}

public class TreeLog : Destructible
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy(HitData hitData, bool destroyLog)
    {
        DropTable.Spawn(m_dropWhenDestroyed.GetDropList(), transform.position);
    }
}

public class MineRock : Destructible
{
    public DropTable m_dropItems = new DropTable();

    /// <summary>
    /// hitAreaIndex is ignored and one health pool serves the whole rock. In the game, MineRock and
    /// MineRock5 keep health per hit area and drop when an area breaks.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        if (Damage(hit))
            DropTable.Spawn(m_dropItems.GetDropList(), transform.position);
    }
}

public class MineRock5 : Destructible
{
    public DropTable m_dropItems = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool DamageArea(int hitAreaIndex, HitData hit)
    {
        if (!Damage(hit))
            return false;
        DropTable.Spawn(m_dropItems.GetDropList(), transform.position);
        return true;
    }
}

public class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroyed() => DropTable.Spawn(m_dropWhenDestroyed.GetDropList(), transform.position);
}

public class LootSpawner : MonoBehaviour
{
    public DropTable m_items = new DropTable();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSpawner() => DropTable.Spawn(m_items.GetDropList(), transform.position);
}

public class Container : MonoBehaviour
{
    public DropTable m_defaultItems = new DropTable();
    public Inventory m_inventory = new Inventory("Container", null, 4, 2);

    public Inventory GetInventory() => m_inventory;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddDefaultItems()
    {
        foreach (ItemDrop.ItemData item in m_defaultItems.GetDropListItems())
            m_inventory.m_inventory.Add(item);
    }
}

public class Fish : MonoBehaviour
{
    public DropTable m_extraDrops = new DropTable();
}

public class FishingFloat : MonoBehaviour
{
    // Pez capturado: el pez y sus extras van al inventario de quien pesca.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Catch(Fish fish, Character owner)
    {
        Inventory inventory = (owner as Humanoid)?.GetInventory();
        if (inventory == null)
            return;
        inventory.m_inventory.Add(fish.GetComponent<ItemDrop>().m_itemData.Clone());
        inventory.m_inventory.AddRange(fish.m_extraDrops.GetDropListItems());
    }
}

// Panales y extractores: lo acumulado sale escalado por Game.ScaleDrops.
public abstract class Producer : MonoBehaviour
{
    public int m_level;

    protected void Extract(ItemDrop item)
    {
        int amount = Game.ScaleDrops(item.m_itemData, m_level);
        m_level = 0;
        for (int i = 0; i < amount; i++)
            Instantiate(item.gameObject, transform.position, Quaternion.identity);
    }
}

public class Beehive : Producer
{
    public ItemDrop m_honeyItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Extract(long caller) => Extract(m_honeyItem);
}

public class SapCollector : Producer
{
    public ItemDrop m_spawnItem;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_Extract(long caller) => Extract(m_spawnItem);
}

// Catálogo de ítems del juego.
public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        UpdateRegisters();
    }

    // Índice de los ítems por hash de nombre.
    public void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (GameObject go in m_items)
            if (go != null)
                m_itemByHash[go.name.GetStableHashCode()] = go;
    }

    public GameObject GetItemPrefab(string name) => GetItemPrefab(name.GetStableHashCode());
    public GameObject GetItemPrefab(int hash) => m_itemByHash.TryGetValue(hash, out GameObject go) ? go : null;
}

// Catálogo de prefabs de red de la escena.
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject go in m_prefabs)
            if (go != null)
                m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
}

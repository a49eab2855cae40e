// Stand-in for the game's world objects (global namespace): items, drops and the inventory,
// networked views, hits, the mineable deposits, wards, localization and the components that
// mark what is not a deposit.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;

public static class Skills
{
    public enum SkillType { None, Pickaxes }
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
        public enum ItemType { Material, Tool, Helmet, Shoulder }

        public class SharedData
        {
            public string m_name;
            public float m_weight;
            public int m_maxStackSize = 1;
            public ItemType m_itemType;
            public Skills.SkillType m_skillType;
            public GameObject m_attach;
        }

        public SharedData m_shared;
        public int m_stack = 1;
        public ItemData Clone() => (ItemData)MemberwiseClone();
        public float GetWeight(int stack = -1) => m_shared.m_weight * (stack < 0 ? m_stack : stack);
    }

    public ItemData m_itemData;

    // Each dropped stack is a new networked object, announced as the game announces new drops.
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        var go = new GameObject(item.m_shared.m_name) { layer = LayerMask.NameToLayer("item") };
        go.transform.SetPositionAndRotation(position, rotation);
        go.AddComponent<ZNetView>();
        go.AddComponent<Rigidbody>();
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        OnCreateNew(drop, false);
        drop.Save();
        return drop;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void OnCreateNew(ItemDrop item, bool fromSpawner) { }

    public void Save()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view && view.IsValid()) view.GetZDO().Set("stack", m_itemData.m_stack);
    }
}

// Slots of width x height; stacks of one item name hold up to its stack size.
public class Inventory
{
    /// <summary>
    /// Only the slot count is kept here and items get no grid position, unlike the game's
    /// inventory, which puts each item at a cell of its width by height grid.
    /// </summary>
    private readonly int m_slots;
    private readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();
    public Inventory(int width, int height) { m_slots = width * height; }

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;
    public float GetTotalWeight() => m_inventory.Sum(item => item.GetWeight());

    private int Room(ItemDrop.ItemData item) =>
        m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name).Sum(i => i.m_shared.m_maxStackSize - i.m_stack) +
        (m_slots - m_inventory.Count) * item.m_shared.m_maxStackSize;

    public bool CanAddItem(ItemDrop.ItemData item, int stack = -1) => Room(item) >= (stack < 0 ? item.m_stack : stack);

    public bool AddItem(ItemDrop.ItemData item)
    {
        if (!CanAddItem(item)) return false;
        int left = item.m_stack;
        foreach (ItemDrop.ItemData stack in m_inventory.Where(i => i.m_shared.m_name == item.m_shared.m_name))
        {
            int moved = System.Math.Min(left, stack.m_shared.m_maxStackSize - stack.m_stack);
            stack.m_stack += moved;
            left -= moved;
        }
        while (left > 0)
        {
            ItemDrop.ItemData stack = item.Clone();
            stack.m_stack = System.Math.Min(left, item.m_shared.m_maxStackSize);
            m_inventory.Add(stack);
            left -= stack.m_stack;
        }
        return true;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_sessionId = 1;
    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }
    public static long GetSessionID() => instance ? instance.m_sessionId : 0L;
}

public class ZDO
{
    public long m_owner;
    public Vector3 m_position;
    private readonly Dictionary<string, int> m_ints = new Dictionary<string, int>();
    public void SetPosition(Vector3 position) => m_position = position;
    public void Set(string name, int value) => m_ints[name] = value;
    public int GetInt(string name) => m_ints.TryGetValue(name, out int value) ? value : 0;
}

// Valid once awake and owned by the session that created it.
public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake() => m_zdo = new ZDO { m_owner = ZNet.GetSessionID(), m_position = transform.position };

    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => IsValid() && m_zdo.m_owner == ZNet.GetSessionID();
    public void ClaimOwnership() { if (IsValid()) m_zdo.m_owner = ZNet.GetSessionID(); }
    public ZDO GetZDO() => m_zdo;

    public void Destroy()
    {
        m_zdo = null;
        Destroy(gameObject);
    }
}

public struct DamageTypes { public float m_damage; }

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point, m_dir;
    public Collider m_hitCollider;
    public int m_toolTier;
    private Character m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
    public Character GetAttacker() => m_attacker;
}

public class DropTable
{
    public ItemDrop.ItemData m_item;
    public int m_amount;
    public void Drop(Vector3 position)
    {
        if (m_item != null) ItemDrop.DropItem(m_item, m_amount, position, Quaternion.identity);
    }
}

// A deposit of hit areas, one per child collider, each with its own health.
public class MineRock5 : MonoBehaviour
{
    private class HitArea
    {
        public Collider m_collider;
        public float m_health;
    }

    public string m_name;
    public float m_health = 100f;
    public DropTable m_dropItems;
    private List<HitArea> m_hitAreas;

    private void Awake() => m_hitAreas = GetComponentsInChildren<Collider>().Select(c => new HitArea { m_collider = c, m_health = m_health }).ToList();

    // Only the owner applies a hit: the area loses its damage, and at zero its collider goes and
    // its drops spawn there; with no area left the deposit is destroyed.
    public void RPC_Damage(long sender, HitData hit, int hitAreaIndex)
    {
        ZNetView view = GetComponent<ZNetView>();
        // The hit's tool tier is never checked in this stub, whereas the game's deposits take no
        // damage from a tool below their minimum tier.
        if (!view.IsOwner() || m_hitAreas == null || hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Count) return;
        HitArea area = m_hitAreas[hitAreaIndex];
        if (area.m_health <= 0f) return;
        area.m_health -= hit.m_damage.m_damage;
        if (area.m_health > 0f) return;
        area.m_collider.enabled = false;
        m_dropItems.Drop(area.m_collider.bounds.center);
        if (m_hitAreas.All(a => a.m_health <= 0f)) view.Destroy();
    }
}

// The older deposit kind: hit areas are plain colliders, each taking one hit.
public class MineRock : MonoBehaviour
{
    public string m_name;
    public DropTable m_dropItems;
    public Collider[] m_hitAreas;

    private void Awake() => m_hitAreas = GetComponentsInChildren<Collider>();

    public void RPC_Hit(long sender, HitData hit, int hitAreaIndex)
    {
        ZNetView view = GetComponent<ZNetView>();
        if (!view.IsOwner() || hitAreaIndex < 0 || hitAreaIndex >= m_hitAreas.Length || !m_hitAreas[hitAreaIndex].enabled) return;
        m_hitAreas[hitAreaIndex].enabled = false;
        m_dropItems.Drop(m_hitAreas[hitAreaIndex].bounds.center);
        if (m_hitAreas.All(c => !c.enabled)) view.Destroy();
    }
}

// Destroyed by one hit: its drops spawn, then the fragment it splits into takes its place.
public class Destructible : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed;
    public GameObject m_spawnWhenDestroyed;

    public void Destroy(HitData hit)
    {
        m_dropWhenDestroyed?.Drop(transform.position + Vector3.up);
        if (m_spawnWhenDestroyed) Instantiate(m_spawnWhenDestroyed, transform.position, transform.rotation);
        GetComponent<ZNetView>().Destroy();
    }
}

// A ward: inside its radius only the permitted may act.
public class PrivateArea : MonoBehaviour
{
    public float m_radius = 8f;
    public bool m_enabled = true;
    public readonly List<Player> m_permitted = new List<Player>();

    /// <summary>
    /// flash and wardCheck are ignored in this stub; in the game, flash makes a ward that denies
    /// access light up.
    /// </summary>
    public static bool CheckAccess(Vector3 point, float radius = 0f, bool flash = true, bool wardCheck = false) =>
        !FindObjectsOfType<PrivateArea>().Any(area => area.m_enabled && !area.m_permitted.Contains(Player.m_localPlayer) &&
            Vector3.Distance(area.transform.position, point) < area.m_radius + radius);
}

public class Localization
{
    public static Localization instance;
    public readonly Dictionary<string, string> m_words = new Dictionary<string, string>();
    public string Localize(string text) => Regex.Replace(text, @"\$(\w+)", m => m_words.TryGetValue(m.Groups[1].Value, out string word) ? word : m.Value);
}

public class Container : MonoBehaviour { }
public class Piece : MonoBehaviour { }
public class WearNTear : MonoBehaviour { }
public class TreeBase : MonoBehaviour { }
public class TreeLog : MonoBehaviour { }

// Stand-in for the game's humanoids: equipped items (hands, chest, legs), their wear, and an inventory.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Humanoid : Character
{
    public ItemDrop.ItemData m_rightItem;
    public ItemDrop.ItemData m_leftItem;
    public ItemDrop.ItemData m_chestItem;
    public ItemDrop.ItemData m_legItem;
    protected Inventory m_inventory;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
    }

    protected override void Update()
    {
        base.Update();
        if (m_rightItem != null && m_rightItem.m_shared.m_durabilityDrain > 0f) DrainEquipedItemDurability(m_rightItem, Time.deltaTime);
        if (m_leftItem != null && m_leftItem.m_shared.m_durabilityDrain > 0f) DrainEquipedItemDurability(m_leftItem, Time.deltaTime);
    }

    public Inventory GetInventory() { return m_inventory; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DrainEquipedItemDurability(ItemDrop.ItemData item, float dt)
    {
        if (!item.m_shared.m_useDurability) return;
        item.m_durability = Mathf.Max(0f, item.m_durability - item.m_shared.m_durabilityDrain * dt);
    }

    /// <summary>
    /// Here the slot's previous item is replaced without being unequipped, so it keeps m_equipped
    /// true; the game's EquipItem unequips it first.
    /// </summary>
    public bool EquipItem(ItemDrop.ItemData item)
    {
        switch (item.m_shared.m_itemType)
        {
            case ItemDrop.ItemData.ItemType.Chest: m_chestItem = item; break;
            case ItemDrop.ItemData.ItemType.Legs: m_legItem = item; break;
            case ItemDrop.ItemData.ItemType.Shield: m_leftItem = item; break;
            case ItemDrop.ItemData.ItemType.Torch:
            case ItemDrop.ItemData.ItemType.OneHandedWeapon: m_rightItem = item; break;
            default: return false;
        }
        item.m_equipped = true;
        return true;
    }

    public void UnequipItem(ItemDrop.ItemData item)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_chestItem == item) m_chestItem = null;
        if (m_legItem == item) m_legItem = null;
        item.m_equipped = false;
    }
}

/// <summary>The items a humanoid carries, stacked by name.</summary>
public class Inventory
{
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// <summary>
    /// Here one stack per name grows without limit and never runs out of room; the game's inventory
    /// is a grid of slots whose stacks stop at m_maxStackSize.
    /// </summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        ItemDrop.ItemData have = m_inventory.Find(i => i.m_shared.m_name == drop.m_itemData.m_shared.m_name);
        if (have != null)
        {
            have.m_stack += amount;
            return true;
        }
        ItemDrop.ItemData item = drop.m_itemData.Clone();
        item.m_dropPrefab = prefab;
        item.m_stack = amount;
        m_inventory.Add(item);
        return true;
    }

    /// <summary>How many of an item (by its name or its prefab's name) are carried.</summary>
    public int CountItems(string name)
    {
        int n = 0;
        foreach (ItemDrop.ItemData i in m_inventory)
        {
            if (i.m_shared.m_name == name || (i.m_dropPrefab != null && i.m_dropPrefab.name == name)) n += i.m_stack;
        }
        return n;
    }

    public List<ItemDrop.ItemData> GetAllItems() { return m_inventory; }
}

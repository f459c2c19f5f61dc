// Stand-in for the game's items: the item prefab and the data of one item (its kind, durability, food).
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    // A copy of the prefab's item data: each item in the world is its own.
    private void Awake() { m_itemData = m_itemData.Clone(); }

    public class ItemData
    {
        public enum ItemType
        {
            None,
            Material,
            Consumable,
            OneHandedWeapon,
            Shield,
            Chest,
            Legs,
            Torch
        }

        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
        public float m_durability = 100f;
        public int m_stack = 1;
        public int m_quality = 1;
        public bool m_equipped;

        /// <summary>A new item of the same kind (the shared data stays shared).</summary>
        public ItemData Clone() { return (ItemData)MemberwiseClone(); }

        public class SharedData
        {
            public string m_name = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_value;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            /// <summary>Durability lost per second while equipped.</summary>
            public float m_durabilityDrain;
            public float m_food;
            public float m_foodStamina;
            /// <summary>Seconds a food lasts.</summary>
            public float m_foodBurnTime;
        }
    }
}

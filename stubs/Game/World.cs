// Stand-in for the game's main scene: host-facing World.Load() builds the world as the game loads it (network,
// prefabs, items, world generator, zones, environment, HUD, camera, console, language, terrain, content, then the
// game session, which spawns the local player on its first frame); World.Unload() closes it again.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;
using ItemType = ItemDrop.ItemData.ItemType;

public static partial class World
{
    private static readonly HashSet<int> s_before = new HashSet<int>();
    private static readonly List<Object> s_assets = new List<Object>();

    /// <summary>Filled by the world's content (World.Content.cs): traders, plants, creatures, water...</summary>
    static partial void BuildContent();

    public static void Load()
    {
        s_before.Clear();
        foreach (GameObject go in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None)) s_before.Add(go.GetInstanceID());
        SceneManager.LoadScene("main");
        ZNet znet = new GameObject("ZNet").AddComponent<ZNet>();
        ZNetScene scene = new GameObject("ZNetScene").AddComponent<ZNetScene>();
        ObjectDB db = new GameObject("ObjectDB").AddComponent<ObjectDB>();
        Items(db);
        foreach (string se in new[] { "Cold", "Freezing", "Wet", "CampFire", "Resting", "Warm" })
        {
            StatusEffect e = ScriptableObject.CreateInstance<StatusEffect>();
            e.name = se;
            e.m_name = se;
            e.m_ttl = se == "Wet" ? 120f : 0f;
            db.m_StatusEffects.Add(e);
            s_assets.Add(e);
        }
        scene.m_prefabs.AddRange(db.m_items);
        scene.m_prefabs.Add(PlayerPrefab());
        WorldGenerator.instance = new WorldGenerator(znet.m_world);
        new GameObject("ZoneSystem").AddComponent<ZoneSystem>();
        new GameObject("EnvMan").AddComponent<EnvMan>();
        new GameObject("Hud").AddComponent<MessageHud>().gameObject.AddComponent<Hud>();
        new GameObject("GameCamera").AddComponent<GameCamera>();
        new GameObject("Console").AddComponent<Console>();
        if (Localization.m_instance == null) Localization.instance.SetupLanguage(Localization.instance.GetSelectedLanguage());
        foreach (Vector3 p in new[] { new Vector3(0, 35, 0), new Vector3(600, 40, 0), new Vector3(-600, 30.5f, 0), new Vector3(0, 36, 600),
                                      new Vector3(0, 120, -600), new Vector3(600, 45, 600), new Vector3(1500, -10, 0) })
        {
            new GameObject("Heightmap").AddComponent<Heightmap>().transform.position = p;
        }
        BuildContent();
        new GameObject("Game").AddComponent<Game>();
    }

    /// <summary>Closes the world: the game session first, then every scene object made since Load (at the frame's end).</summary>
    public static void Unload()
    {
        if (Game.instance != null) Object.Destroy(Game.instance.gameObject);
        foreach (GameObject go in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
        {
            if (go.transform.parent == null && !s_before.Contains(go.GetInstanceID())) Object.Destroy(go);
        }
        foreach (Object a in s_assets) Object.Destroy(a);
        s_assets.Clear();
        SceneManager.LoadScene("start");
    }

    private static GameObject Prefab(string name)
    {
        GameObject go = GameObject.CreateAsset(name);
        s_assets.Add(go);
        return go;
    }

    private static GameObject PlayerPrefab()
    {
        GameObject go = Prefab("Player");
        go.AddComponent<ZNetView>();
        CapsuleCollider col = go.AddComponent<CapsuleCollider>();
        col.center = new Vector3(0f, 1f, 0f);
        col.radius = 0.4f;
        GameObject breath = new GameObject("BreathParticles");
        breath.transform.SetParent(go.transform, false);
        breath.transform.localPosition = new Vector3(0f, 1.7f, 0.2f);
        Player player = go.AddComponent<Player>();
        player.m_name = "Human";
        player.m_breathParticles = breath.AddComponent<ParticleSystem>();
        // Breath puffs come only from UpdateBreathParticles' Emit.
        var puffs = player.m_breathParticles.emission;
        puffs.rateOverTime = 0f;
        player.m_seasonalItemGroups.Add(Group("Yule", 12, 1, 1, 10, "HelmetYule", "piece_xmastree"));
        player.m_seasonalItemGroups.Add(Group("Midsummer", 6, 1, 6, 30, "HelmetMidsummerCrown", "piece_maypole"));
        player.m_seasonalItemGroups.Add(Group("Halloween", 10, 1, 10, 31, "HelmetPointyHat", "piece_jackoturnip"));
        return go;
    }

    private static SeasonalItemGroup Group(string name, int m0, int d0, int m1, int d1, string recipe, string piece)
    {
        SeasonalItemGroup g = ScriptableObject.CreateInstance<SeasonalItemGroup>();
        g.name = name;
        g.m_startMonth = m0;
        g.m_startDay = d0;
        g.m_endMonth = m1;
        g.m_endDay = d1;
        g.m_recipes.Add(recipe);
        g.m_pieces.Add(piece);
        s_assets.Add(g);
        return g;
    }

    private static void Items(ObjectDB db)
    {
        foreach (string food in new[] { "CookedMeat", "CookedDeerMeat", "BoarJerky", "QueensJam", "Honey", "Raspberry", "Blueberries",
                                        "Cloudberry", "Mushroom", "MushroomJotunPuffs", "MushroomMagecap" })
        {
            Item(db, food, ItemType.Consumable).m_food = food.StartsWith("Cooked") || food == "BoarJerky" ? 30f : 10f;
        }
        Item(db, "Pukeberries", ItemType.Consumable);
        foreach (string m in new[] { "Carrot", "Turnip", "Onion", "Barley", "Flax", "CarrotSeeds", "TurnipSeeds", "OnionSeeds",
                                     "RawMeat", "DeerHide", "LeatherScraps", "Stone", "Wood", "Thistle" })
        {
            Item(db, m, ItemType.Material);
        }
        ItemDrop.ItemData.SharedData torch = Item(db, "Torch", ItemType.Torch);
        torch.m_useDurability = true;
        torch.m_durabilityDrain = 0.1f;
        Item(db, "ArmorLeatherChest", ItemType.Chest);
        Item(db, "ArmorLeatherLegs", ItemType.Legs);
    }

    private static ItemDrop.ItemData.SharedData Item(ObjectDB db, string name, ItemType type)
    {
        GameObject go = Prefab(name);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = "$item_" + name.ToLowerInvariant();
        s.m_itemType = type;
        s.m_maxStackSize = type == ItemType.Consumable || type == ItemType.Material ? 50 : 1;
        // Every item gets the same fixed 1200 s burn time, and its stack size (50 or 1) comes from
        // its type alone, not from data kept for each item as in the game.
        s.m_foodBurnTime = 1200f;
        drop.m_itemData.m_dropPrefab = go;
        db.m_items.Add(go);
        return s;
    }
}

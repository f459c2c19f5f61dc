// Stand-in for the game's world content: the prefabs of creatures, plants, pickables, the ship, ice and effects, the
// vegetation with its materials, and what stands in the world (traders, water, spawn lists, events, clutter, mist,
// trees, a shelter, crops, a beehive, tamed animals, a ruin). Places are those of the shared world layout.
using System.Collections.Generic;
using UnityEngine;
using Biome = Heightmap.Biome;
using Ground = FootStep.GroundMaterial;

public static partial class World
{
    static partial void BuildContent()
    {
        ZNetScene scene = ZNetScene.instance;
        ObjectDB db = ObjectDB.instance;

        // Effects: step sounds, the snow footprint mark, the sounds of breaking ice and rock.
        GameObject step = Effect(scene, "sfx_footstep", 0.5f);
        GameObject mark = Effect(scene, "vfx_footprint_snow", 5f);
        ParticleSystem ps = mark.AddComponent<ParticleSystem>();
        var main = ps.main;
        main.loop = false;
        main.duration = 0.1f;
        main.startSpeed = 0f;
        main.gravityModifier = 0f;
        main.startLifetime = 5f;
        var emission = ps.emission;
        emission.rateOverTime = 0f;
        emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 1) });
        Ground walk = Ground.Default | Ground.Grass | Ground.GenericGround | Ground.Mud | Ground.Stone | Ground.Wood;
        FootStep.MotionType moving = FootStep.MotionType.Jog | FootStep.MotionType.Run | FootStep.MotionType.Walk | FootStep.MotionType.Sneak;
        FootStep fs = scene.GetPrefab("Player").AddComponent<FootStep>();
        fs.m_effects.Add(new FootStep.StepEffect { m_name = "step", m_material = walk, m_motionType = moving, m_effectPrefabs = new[] { step } });
        fs.m_effects.Add(new FootStep.StepEffect { m_name = "snow", m_material = Ground.Snow, m_motionType = moving, m_effectPrefabs = new[] { step, mark } });

        // Materials of the vegetation (names from the plugin's default list), of a building piece, of rock and ice.
        Material leaf = Mat("beech_leaf", "Custom/Vegetation", new Color32(70, 140, 45, 255), true);
        Material bark = Mat("beech_bark", "Custom/Vegetation", new Color32(95, 120, 60, 255), false);
        Material pine = Mat("Pine_tree", "Custom/Vegetation", new Color32(40, 100, 50, 255), true);
        Material bush = Mat("Bush01", "Custom/Vegetation", new Color32(60, 130, 40, 255), true);
        Material rasp = Mat("Bush01_raspberry", "Custom/Vegetation", new Color32(60, 125, 45, 255), true, new Color32(200, 30, 40, 255));
        Material blue = Mat("Bush01_blueberry", "Custom/Vegetation", new Color32(55, 120, 50, 255), true, new Color32(40, 50, 160, 255));
        Material wood = Mat("woodwall", "Custom/Piece", new Color32(120, 90, 60, 255), false);
        Material ice = Mat("ice", "Custom/Ice", new Color32(200, 225, 245, 255), false);
        Material rock = Mat("rock1_moss", "Custom/Rock", new Color32(120, 120, 115, 255), false);
        // Textures here are patterns drawn in code at 64x64 pixels, where the game loads painted
        // texture assets.
        rock.SetTexture("_MossTex", Tex("rock1_moss_d", new Color32(70, 120, 50, 255), false, default));
        Material stone = Mat("stonewall_ruin", "Custom/Piece", new Color32(110, 105, 100, 255), false);

        // Effects of breaking ice and rock, and the ice prefabs that carry them: an iceberg and two small floes.
        Ice(scene, "IceBlocker", ice, Effect(scene, "sfx_iceblocker_destroyed", 2f), 12f);
        Ice(scene, "ice_rock1", ice, Effect(scene, "sfx_rock_destroyed", 2f), 4f);
        Ice(scene, "ice1", ice, Effect(scene, "sfx_ice_destroyed", 2f), 3f);

        // Creatures.
        Creature(scene, "Wolf", 80f, 2.5f, 9f, step, Drop(db, "RawMeat"));
        Creature(scene, "Deer", 20f, 2f, 9f, step, Drop(db, "DeerHide"), Drop(db, "RawMeat"));
        GameObject boar = Creature(scene, "Boar", 20f, 2f, 6f, step, Drop(db, "RawMeat"), Drop(db, "LeatherScraps"));
        Procreation breed = boar.AddComponent<Procreation>();
        // The offspring is the adult Boar prefab itself; in the game, boars give birth to a
        // separate young prefab that grows up.
        breed.m_offspring = boar;
        Creature(scene, "Neck", 5f, 2f, 5f, step);
        Creature(scene, "Troll", 600f, 4f, 8f, step, Drop(db, "Wood"));
        Creature(scene, "Greydwarf", 40f, 2f, 5f, step, Drop(db, "Stone"), Drop(db, "Wood"));
        Creature(scene, "Greyling", 20f, 2f, 4f, step, Drop(db, "Wood"));
        Creature(scene, "Fenring", 150f, 3f, 10f, step);
        Creature(scene, "Deathsquito", 10f, 8f, 12f, null);
        Creature(scene, "Eikthyr", 500f, 3f, 8f, step).GetComponent<Character>().m_boss = true;
        // Creatures of the other biomes that the default settings name; fish and birds are plain prefabs.
        foreach (string name in new[] { "Hare", "Goblin", "SeekerBrood", "SeekerBrute", "Tick", "Blob", "Leech", "Dverger" })
            Creature(scene, name, 50f, 2f, 6f, step);
        Creature(scene, "Gjall", 1500f, 3f, 6f, null);
        foreach (string name in new[] { "Fish1", "Seagal", "Crow" })
        {
            GameObject go = Prefab(name);
            go.AddComponent<ZNetView>();
            scene.m_prefabs.Add(go);
        }

        // The ship: body, net view, hull and collider first, an impact effect below, the Ship last.
        GameObject ship = Prefab("Karve");
        ship.layer = LayerMask.NameToLayer("vehicle");
        ship.AddComponent<Rigidbody>().useGravity = false;
        ship.AddComponent<ZNetView>();
        ship.AddComponent<WearNTear>().m_health = 1000f;
        BoxCollider hull = ship.AddComponent<BoxCollider>();
        hull.center = new Vector3(0f, 0.5f, 0f);
        hull.size = new Vector3(3f, 2f, 10f);
        Child(ship, "ImpactEffect", Vector3.zero).AddComponent<ImpactEffect>().m_triggerMask = LayerMask.GetMask("Default", "static_solid", "terrain");
        ship.AddComponent<Ship>();
        scene.m_prefabs.Add(ship);

        // Trees, bushes and a mossy rock.
        GameObject beech = Tree(scene, "Beech1", bark, leaf);
        GameObject pineTree = Tree(scene, "Pinetree_01", pine, pine);
        GameObject bush01 = Prefab("Bush01");
        bush01.AddComponent<ZNetView>();
        Look(bush01, new Vector3(0f, 0.8f, 0f), new Vector3(2f, 1.6f, 2f), bush);
        bush01.AddComponent<Destructible>();
        scene.m_prefabs.Add(bush01);
        GameObject rock1 = Prefab("rock1");
        rock1.layer = LayerMask.NameToLayer("static_solid");
        rock1.AddComponent<ZNetView>();
        Look(rock1, new Vector3(0f, 1f, 0f), new Vector3(3f, 2f, 3f), rock);
        BoxCollider rc = rock1.AddComponent<BoxCollider>();
        rc.center = new Vector3(0f, 1f, 0f);
        rc.size = new Vector3(3f, 2f, 3f);
        rock1.AddComponent<MineRock>();
        scene.m_prefabs.Add(rock1);

        // Pickables and crops.
        GameObject raspberry = Forage(scene, db, "RaspberryBush", "Raspberry", 300f, bush, rasp);
        GameObject blueberry = Forage(scene, db, "BlueberryBush", "Blueberries", 300f, bush, blue);
        GameObject mushroom = Forage(scene, db, "Pickable_Mushroom", "Mushroom", 240f, null, null);
        GameObject thistle = Forage(scene, db, "Pickable_Thistle", "Thistle", 240f, null, null);
        GameObject carrot = Forage(scene, db, "Pickable_Carrot", "Carrot", 0f, null, null);
        GameObject seedCarrot = Forage(scene, db, "Pickable_SeedCarrot", "CarrotSeeds", 0f, null, null);
        GameObject stonePick = Forage(scene, db, "Pickable_Stone", "Stone", 0f, null, null);
        GameObject saplingCarrot = Sapling(scene, "sapling_carrot", "Carrot sapling", 4000f, carrot);
        GameObject saplingBeech = Sapling(scene, "Beech_Sapling", "Beech sapling", 3000f, beech);

        // A beehive and a building piece (a roof) with its own material.
        GameObject hive = Prefab("Beehive");
        hive.AddComponent<ZNetView>();
        hive.AddComponent<Piece>().m_name = "$piece_beehive";
        hive.AddComponent<WearNTear>();
        hive.AddComponent<Beehive>().m_honeyItem = db.GetItemPrefab("Honey");
        scene.m_prefabs.Add(hive);
        GameObject roof = Prefab("wood_roof");
        roof.layer = LayerMask.NameToLayer("piece");
        roof.AddComponent<ZNetView>();
        Look(roof, new Vector3(0f, 3f, 0f), new Vector3(6f, 0.3f, 6f), wood);
        BoxCollider roofCol = roof.AddComponent<BoxCollider>();
        roofCol.center = new Vector3(0f, 3f, 0f);
        roofCol.size = new Vector3(6f, 0.3f, 6f);
        roof.AddComponent<Piece>().m_name = "$piece_woodroof";
        roof.AddComponent<WearNTear>();
        scene.m_prefabs.Add(roof);

        // The vegetation the zones place.
        ZoneSystem zs = ZoneSystem.instance;
        foreach (var v in new (GameObject, Biome)[]
                 {
                     (beech, Biome.Meadows), (pineTree, Biome.BlackForest), (bush01, Biome.Meadows | Biome.BlackForest),
                     (raspberry, Biome.Meadows), (blueberry, Biome.BlackForest), (mushroom, Biome.Meadows | Biome.BlackForest),
                     (thistle, Biome.BlackForest), (rock1, Biome.Meadows | Biome.BlackForest)
                 })
        {
            zs.m_vegetation.Add(new ZoneVegetation { m_name = v.Item1.name, m_prefab = v.Item1, m_biome = v.Item2 });
        }

        // Traders.
        TraderAt("Haldor", "$npc_haldor", new Vector3(-20f, 35f, 20f), "Welcome, traveller! Take a look.", "Buy something or move along.",
            Ware(db, "Honey", 20, 1), Ware(db, "CarrotSeeds", 30, 10), Ware(db, "TurnipSeeds", 50, 10, "defeated_gdking"), Ware(db, "Torch", 40, 1));
        TraderAt("Hildir", "$npc_hildir", new Vector3(-25f, 35f, 25f), "Hello there, friend!", "Clothes for every weather.",
            Ware(db, "ArmorLeatherChest", 300, 1), Ware(db, "ArmorLeatherLegs", 300, 1));
        TraderAt("BogWitch", "$npc_bogwitch", new Vector3(-600f, 31f, 80f), "Come closer, dear...", "The bog gives, the bog takes.",
            Ware(db, "Pukeberries", 35, 5), Ware(db, "MushroomJotunPuffs", 60, 5));

        // Water: the sea, a Deep North sea, an Ashlands sea and the shallow lake.
        Water("WaterVolume_sea", new Vector3(1500f, 30f, 0f), 400f);
        Water("WaterVolume_deepnorth", new Vector3(0f, 30f, 7000f), 400f);
        Water("WaterVolume_ashlands", new Vector3(300f, 30f, -6600f), 400f);
        Water("WaterVolume_lake", new Vector3(150f, 30f, 150f), 60f);

        // The spawn system and its list.
        GameObject spawner = new GameObject("SpawnSystem");
        SpawnSystemList list = spawner.AddComponent<SpawnSystemList>();
        spawner.AddComponent<SpawnSystem>().m_spawnLists.Add(list);
        foreach (var s in new (string, Biome, float, int)[]
                 {
                     ("Deer", Biome.Meadows, 50f, 2), ("Boar", Biome.Meadows, 30f, 2), ("Neck", Biome.Meadows, 20f, 2),
                     ("Greyling", Biome.Meadows, 20f, 2), ("Greydwarf", Biome.BlackForest, 50f, 3), ("Troll", Biome.BlackForest, 5f, 1),
                     ("Deathsquito", Biome.Plains, 15f, 2), ("Wolf", Biome.Mountain, 30f, 3), ("Fenring", Biome.Mountain, 10f, 1)
                 })
        {
            list.m_spawners.Add(new SpawnSystem.SpawnData
            {
                m_name = s.Item1, m_prefab = scene.GetPrefab(s.Item1), m_biome = s.Item2, m_spawnChance = s.Item3, m_maxSpawned = s.Item4,
                m_spawnInterval = 300f, m_spawnDistance = 40f, m_groupSizeMax = s.Item4, m_maxLevel = 3, m_spawnAtDay = s.Item1 != "Fenring"
            });
        }

        // Random events, clutter and the misty biome's mist.
        RandEventSystem events = new GameObject("RandEventSystem").AddComponent<RandEventSystem>();
        // These events carry only a name and biomes; the game's events also list their spawns,
        // their duration and the keys they require.
        events.m_events.Add(new RandomEvent { m_name = "wolves", m_biome = Biome.Meadows | Biome.BlackForest | Biome.Swamp | Biome.Plains | Biome.Mountain });
        events.m_events.Add(new RandomEvent { m_name = "army_eikthyr", m_biome = Biome.Meadows | Biome.BlackForest });
        events.m_events.Add(new RandomEvent { m_name = "foresttrolls", m_biome = Biome.BlackForest });
        ClutterSystem clutter = new GameObject("ClutterSystem").AddComponent<ClutterSystem>();
        clutter.m_clutter.Add(Clutter("meadows grass", "grasscross_meadows", "Custom/Grass", new Color32(80, 150, 50, 255), Biome.Meadows, 30));
        clutter.m_clutter.Add(Clutter("heath grass", "grasscross_heath", "Custom/Grass", new Color32(150, 150, 60, 255), Biome.Plains, 30));
        clutter.m_clutter.Add(Clutter("heath flowers", "grasscross_heath_flower", "Custom/Grass", new Color32(130, 150, 60, 255), Biome.Plains, 15));
        clutter.m_clutter.Add(Clutter("fern", "ormbunke", "Custom/Grass", new Color32(50, 110, 40, 255), Biome.BlackForest, 10));
        GameObject mist = new GameObject("Mist");
        // A single mist object at a fixed point, where the game's mist fills the misty biome
        // around the player.
        mist.transform.position = new Vector3(600f, 45f, 600f);
        mist.AddComponent<ParticleMist>();

        // Trees, bushes and a rock east of the spawn.
        for (int i = 0; i < 7; i++)
            for (int j = 0; j < 7; j++)
                Place((i + j) % 4 == 2 ? pineTree : (i + j) % 4 == 3 ? bush01 : beech, 40f + i * 12f, -36f + j * 12f);
        Place(rock1, 80f, 0f);

        // Near the spawn: a shelter, pickables, crops, a beehive, a tamed wolf and boar; a raspberry bush on the Mountain.
        Place(roof, 30f, 0f);
        float x = 5f;
        foreach (GameObject p in new[] { raspberry, blueberry, mushroom, thistle, carrot, seedCarrot, stonePick }) Place(p, x += 2f, 5f);
        Place(saplingCarrot, 8f, -8f);
        Place(saplingBeech, 12f, -8f);
        Place(hive, -10f, -10f);
        Place(scene.GetPrefab("Wolf"), -5f, -5f).GetComponent<Character>().m_tamed = true;
        Place(boar, -8f, -5f).GetComponent<Character>().m_tamed = true;
        Place(raspberry, 0f, -600f);

        // A ruin: a location with a stone wall.
        GameObject ruin = new GameObject("Ruin");
        // A single wall on a bare Location; the game's ruins are location prefabs of many pieces,
        // placed when the world is generated.
        ruin.transform.position = new Vector3(-100f, zs.GetGroundHeight(new Vector3(-100f, 0f, -100f)), -100f);
        Look(ruin, new Vector3(0f, 1.5f, 0f), new Vector3(6f, 3f, 1f), stone);
        ruin.AddComponent<Location>();
    }

    private static GameObject Place(GameObject prefab, float x, float z)
    {
        var p = new Vector3(x, 0f, z);
        p.y = ZoneSystem.instance.GetGroundHeight(p);
        return Object.Instantiate(prefab, p, Quaternion.identity);
    }

    // A child of a prefab (parented before any component is added, so it stays part of the asset).
    private static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    // A visible part: a renderer whose box is `size` around `local`.
    private static GameObject Look(GameObject parent, Vector3 local, Vector3 size, params Material[] mats)
    {
        GameObject go = Child(parent, "visual", local);
        MeshRenderer r = go.AddComponent<MeshRenderer>();
        r.sharedMaterials = mats;
        r.localBounds = new Bounds(Vector3.zero, size);
        return go;
    }

    // 64x64 pixels of one colour with some light and dark, a few transparent holes and, if given, dots of a second colour.
    private static Texture2D Tex(string name, Color32 c, bool holes, Color32 dots)
    {
        var px = new Color32[64 * 64];
        for (int y = 0; y < 64; y++)
            for (int x = 0; x < 64; x++)
            {
                float k = 0.8f + 0.4f * (((x * 7 + y * 13) % 11) / 10f);
                var p = new Color32((byte)Mathf.Min(255f, c.r * k), (byte)Mathf.Min(255f, c.g * k), (byte)Mathf.Min(255f, c.b * k), 255);
                if (dots.a > 0 && x % 8 == 3 && y % 8 == 5) p = dots;
                if (holes && (x < 4 || y < 4 || (x * 3 + y * 5) % 17 == 0)) p.a = 0;
                px[y * 64 + x] = p;
            }
        var tex = new Texture2D(64, 64, TextureFormat.RGBA32, true) { name = name };
        tex.SetPixels32(px);
        tex.Apply(true);
        s_assets.Add(tex);
        return tex;
    }

    private static Material Mat(string name, string shader, Color32 c, bool holes, Color32 dots = default)
    {
        var m = new Material(Shader.Find(shader)) { name = name };
        m.SetTexture("_MainTex", Tex(name + "_d", c, holes, dots));
        m.SetColor("_Color", Color.white);
        s_assets.Add(m);
        return m;
    }

    // An effect prefab that removes itself after `life` seconds.
    private static GameObject Effect(ZNetScene scene, string name, float life)
    {
        GameObject go = Prefab(name);
        go.AddComponent<TimedDestruction>().m_timeout = life;
        scene.m_prefabs.Add(go);
        return go;
    }

    private static void Ice(ZNetScene scene, string name, Material ice, GameObject fx, float size)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("static_solid");
        go.AddComponent<ZNetView>();
        Vector3 box = new Vector3(size, 1f, size);
        Look(go, Vector3.zero, box, ice).AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name, bounds = new Bounds(Vector3.zero, box) };
        go.AddComponent<BoxCollider>().size = box;
        go.AddComponent<Destructible>().m_destroyedEffect.m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = fx } };
        scene.m_prefabs.Add(go);
        // The Deep North's sea ice: vegetation floating on the water, up to twice its size.
        ZoneSystem.instance.m_vegetation.Add(new ZoneVegetation { m_name = name, m_prefab = go, m_biome = Biome.DeepNorth, m_snapToWater = true, m_scaleMax = 2f });
    }

    private static CharacterDrop.Drop Drop(ObjectDB db, string item) => new CharacterDrop.Drop { m_prefab = db.GetItemPrefab(item) };

    // A creature: net view, body, AI, drops and footsteps (none for fliers: step is null).
    private static GameObject Creature(ZNetScene scene, string name, float health, float walk, float run, GameObject step,
        params CharacterDrop.Drop[] drops)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>();
        CapsuleCollider col = go.AddComponent<CapsuleCollider>();
        col.center = new Vector3(0f, 0.8f, 0f);
        Character c = go.AddComponent<Character>();
        c.m_name = "$enemy_" + name.ToLowerInvariant();
        c.m_health = health;
        c.m_speed = c.m_walkSpeed = walk;
        c.m_runSpeed = run;
        c.m_crouchSpeed = walk * 0.5f;
        c.m_swimSpeed = walk;
        go.AddComponent<BaseAI>();
        go.AddComponent<CharacterDrop>().m_drops.AddRange(drops);
        if (step != null)
        {
            FootStep fs = go.AddComponent<FootStep>();
            fs.m_effects.Add(new FootStep.StepEffect
            {
                m_name = "step", m_effectPrefabs = new[] { step },
                m_material = Ground.Default | Ground.Grass | Ground.GenericGround | Ground.Mud | Ground.Stone | Ground.Wood,
                m_motionType = FootStep.MotionType.Jog | FootStep.MotionType.Run | FootStep.MotionType.Walk
            });
        }
        scene.m_prefabs.Add(go);
        return go;
    }

    // A tree: a trunk collider ten metres high, bark below and leaves above.
    private static GameObject Tree(ZNetScene scene, string name, Material bark, Material leaves)
    {
        GameObject go = Prefab(name);
        go.layer = LayerMask.NameToLayer("static_solid");
        go.AddComponent<ZNetView>();
        Look(go, new Vector3(0f, 4f, 0f), new Vector3(0.8f, 8f, 0.8f), bark);
        Look(go, new Vector3(0f, 8f, 0f), new Vector3(6f, 5f, 6f), leaves);
        CapsuleCollider col = go.AddComponent<CapsuleCollider>();
        col.center = new Vector3(0f, 5f, 0f);
        col.height = 10f;
        go.AddComponent<TreeBase>();
        scene.m_prefabs.Add(go);
        return go;
    }

    // A pickable whose fruit (a child hidden once picked) shows `fruit` over a `body` (both optional).
    private static GameObject Forage(ZNetScene scene, ObjectDB db, string name, string item, float respawnMinutes, Material body, Material fruit)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        if (body != null) Look(go, new Vector3(0f, 0.6f, 0f), new Vector3(1.5f, 1.2f, 1.5f), body);
        GameObject shown = fruit != null ? Look(go, new Vector3(0f, 0.8f, 0f), new Vector3(1.4f, 1f, 1.4f), fruit) : Child(go, "visual", Vector3.zero);
        Pickable p = go.AddComponent<Pickable>();
        p.m_itemPrefab = db.GetItemPrefab(item);
        p.m_respawnTimeMinutes = respawnMinutes;
        p.m_hideWhenPicked = shown;
        scene.m_prefabs.Add(go);
        return go;
    }

    // A sapling that can be planted as a piece and grows into `grown`.
    private static GameObject Sapling(ZNetScene scene, string name, string display, float growTime, GameObject grown)
    {
        GameObject go = Prefab(name);
        go.AddComponent<ZNetView>();
        go.AddComponent<Piece>().m_name = display;
        Plant plant = go.AddComponent<Plant>();
        plant.m_name = display;
        plant.m_growTime = growTime;
        plant.m_grownPrefabs = new[] { grown };
        scene.m_prefabs.Add(go);
        return go;
    }

    private static Trader.TradeItem Ware(ObjectDB db, string item, int price, int stack, string key = "") =>
        new Trader.TradeItem { m_prefab = db.GetItemPrefab(item).GetComponent<ItemDrop>(), m_price = price, m_stack = stack, m_requiredGlobalKey = key };

    private static void TraderAt(string name, string npc, Vector3 pos, string greet, string talk, params Trader.TradeItem[] items)
    {
        var go = new GameObject(name);
        go.transform.position = pos;
        Trader t = go.AddComponent<Trader>();
        t.m_name = npc;
        t.m_items.AddRange(items);
        t.m_randomGreets.Add(greet);
        t.m_randomTalk.Add(talk);
    }

    // A water volume whose surface is a size x size square at the water level.
    private static void Water(string name, Vector3 center, float size)
    {
        var go = new GameObject(name);
        go.transform.position = center;
        var surface = new GameObject("WaterSurface");
        surface.transform.SetParent(go.transform, false);
        MeshRenderer r = surface.AddComponent<MeshRenderer>();
        r.localBounds = new Bounds(Vector3.zero, new Vector3(size, 0.1f, size));
        go.AddComponent<WaterVolume>().m_waterSurface = r;
    }

    private static ClutterSystem.Clutter Clutter(string name, string prefab, string shader, Color32 c, Biome biome, int amount)
    {
        GameObject go = Prefab(prefab);
        Look(go, new Vector3(0f, 0.3f, 0f), new Vector3(0.8f, 0.6f, 0.8f), Mat(prefab, shader, c, true));
        return new ClutterSystem.Clutter { m_name = name, m_prefab = go, m_biome = biome, m_amount = amount, m_minAlt = 0.5f };
    }
}

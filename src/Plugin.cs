/*
 * Starts the seasons mod under BepInEx. It moves the config file into its own folder, binds every
 * setting with descriptions translated through Lang, hooks setting changes to the refresh routines
 * of the visual and server classes, and applies the Harmony patches. After that, Unity's per-frame
 * Update runs the whole mod by calling a fixed list of subsystem ticks in order. Each tick has its
 * own try/catch, so one failing subsystem does not stop the rest. Config entries are static fields
 * that other classes read directly, and they stay null until Awake has bound them; OnDestroy
 * undoes the visuals and the patches.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons
{
    /// <summary>
    /// BepInEx loads the class as a plugin from this attribute. The same Guid names the Harmony
    /// instance created in Awake, so UnpatchSelf in OnDestroy removes only the patches made under
    /// that id.
    /// </summary>
    [BepInPlugin(Guid, Name, Version)]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "ixnodor.valheimseasons";
        /// <summary>
        /// Name is also the folder under the BepInEx config path that MoveConfigIntoFolder creates
        /// and writes ValheimSeasons.cfg into.
        /// </summary>
        public const string Name = "ValheimSeasons";
        public const string Version = "1.8.1";

        /// <summary>
        /// Set from the plugin's own logger at the start of Awake; any static code that reads it
        /// before then sees null.
        /// </summary>
        internal static BepInEx.Logging.ManualLogSource Log;
        /// <summary>
        /// Set to the running plugin in Awake, before any config entry is bound.
        /// </summary>
        internal static Plugin Instance;

        // ---------------- configuration ----------------
        // how many ms per frame the mod may spend swapping textures/terrain
        internal static ConfigEntry<float> FrameBudgetMs;

        /// <summary>
        /// Every setting is bound to this file. It is the relocated ValheimSeasons.cfg returned by
        /// MoveConfigIntoFolder, which can differ from the inherited Config if redirecting that
        /// property fails.
        /// </summary>
        internal static ConfigFile Cfg;

        // 1 - General
        internal static ConfigEntry<int> DaysPerSeason;
        /// <summary>
        /// Its bind has no acceptable-value range, so any integer is kept, negative ones included.
        /// </summary>
        internal static ConfigEntry<int> DayOffset;
        /// <summary>
        /// WinterCold is bound under the "3 - Cold and heat" section of the file, not under
        /// General, even though it is declared with the general entries.
        /// </summary>
        internal static ConfigEntry<bool> WinterCold, SeasonalWeather;
        internal static ConfigEntry<bool> SeasonalEffects;
        internal static ConfigEntry<bool> FreezeWater;
        /// <summary>
        /// Both are clamped by their ranges: TransitionDays from 0 to 30, where 0 means an instant
        /// change, and TransitionSteps from 1 to 24.
        /// </summary>
        internal static ConfigEntry<int> TransitionDays, TransitionSteps;
        /// <summary>
        /// Each is ranged 1 to 24 on its own, and nothing here keeps it at or below
        /// TransitionSteps. With the defaults of 6 steps, grass finishes at stage 3 and bushes at
        /// stage 6, the last one.
        /// </summary>
        internal static ConfigEntry<int> GrassStep, BushStep;
        internal static ConfigEntry<bool> SwapAtNight;

        // plants growth (6 - Plants and harvest)
        internal static ConfigEntry<float> GrowSpring, GrowSummer, GrowFall, GrowWinter;

        // 2 - Visual
        internal static ConfigEntry<string> Materials, AutoMaterials;
        internal static ConfigEntry<bool> SwampSeasonTint;
        internal static ConfigEntry<bool> AllVegetationColdSeasons;
        internal static ConfigEntry<bool> MistlandsCliffMoss;
        /// <summary>
        /// Ranged 0 to 1 like most visual intensities below; BepInEx clamps an out-of-range value
        /// from the file into that range.
        /// </summary>
        internal static ConfigEntry<float> SnowCoverage;
        /// <summary>
        /// Bound as a UnityEngine.Color; a change invalidates and repaints through SeasonPainter
        /// like the other painting parameters.
        /// </summary>
        internal static ConfigEntry<Color> SnowColor;
        internal static ConfigEntry<float> FallIntensity, FallConiferYellow;
        internal static ConfigEntry<bool> WinterBareTrees;
        internal static ConfigEntry<float> WinterDryBranches, SummerDarkness;
        internal static ConfigEntry<bool> SpringBlossoms;
        /// <summary>
        /// Both are ranged 0 to 1. A SpringColorMix of 0 adds no clusters, and both have change
        /// handlers that repaint.
        /// </summary>
        internal static ConfigEntry<float> BlossomAmount, SpringColorMix;
        /// <summary>
        /// Only 256, 512, 1024 or 2048 are accepted; BepInEx's list check replaces any other value
        /// with the first listed one, 256.
        /// </summary>
        internal static ConfigEntry<int> MaxTextureSize;
        /// <summary>
        /// Three independent toggles. Only SnowOnRocks (SeasonVisuals.Refresh) and SeasonalTerrain
        /// (SeasonVisuals.RefreshTerrain) get an immediate handler in Awake.
        /// </summary>
        internal static ConfigEntry<bool> CacheToDisk, SnowOnRocks, SeasonalTerrain;
        internal static ConfigEntry<bool> SnowFootprints;
        /// <summary>
        /// Ranged 1 to 600 seconds; a change calls Footprints.Tune right away.
        /// </summary>
        internal static ConfigEntry<float> FootprintSeconds;
        internal static ConfigEntry<bool> SpringParticlesOn;
        internal static ConfigEntry<string> SpringParticlesBiomes;
        internal static ConfigEntry<int> SpringParticlesCount;
        internal static ConfigEntry<bool> SpringMeadowFlowers;
        /// <summary>
        /// A comma-separated biome list. The Plains are absent from the default because they
        /// already have the patches.
        /// </summary>
        internal static ConfigEntry<string> SpringFlowerBiomes;
        /// <summary>
        /// Ranged 1 to 4, where 1 is the vanilla Plains amount, and it applies to the Plains as
        /// well.
        /// </summary>
        internal static ConfigEntry<float> SpringFlowerDensity;
        internal static ConfigEntry<bool> SummerFlowers;
        internal static ConfigEntry<float> SummerGoldenGrass;
        internal static ConfigEntry<bool> SummerParticlesOn;
        internal static ConfigEntry<string> SummerParticlesBiomes;
        internal static ConfigEntry<bool> SummerClearSky;
        /// <summary>
        /// Both are ranged 0 to 15 groups, and 0 turns them off.
        /// </summary>
        internal static ConfigEntry<int> SummerButterflies, SpringButterflies;
        internal static ConfigEntry<string> SpringButterflyBiomes;
        internal static ConfigEntry<bool> SwampSummerOn, PlainsSummerOn, MistlandsSummerOn, MistlandsSpringOn;
        internal static ConfigEntry<bool> FallAmbience, WinterAmbience, WinterBreath, WinterAurora, WinterHideGrass;
        internal static ConfigEntry<bool> SmoothTransition;
        internal static ConfigEntry<bool> TransitionAmbience;
        internal static ConfigEntry<int> FallLeaves;      // amount of falling-leaf groups around the player
        internal static ConfigEntry<bool> FallBirds;
        internal static ConfigEntry<bool> FallFlowers;
        internal static ConfigEntry<float> FallGrassColor;
        internal static ConfigEntry<float> FallGrassGreen;     // how much of the fall grass stays green
        internal static ConfigEntry<float> PlainsGoldenGrass;  // how golden/straw the plains grass gets in summer

        // 9 - Other
        internal static ConfigEntry<bool> ShowMessages;
        /// <summary>
        /// Free text, "ice" by default or "generated" for the mod's own ice. A change calls
        /// FrozenWater.ResetMaterial.
        /// </summary>
        internal static ConfigEntry<string> IceMaterial;
        internal static ConfigEntry<bool> DumpMaterials;
        /// <summary>
        /// Checked every frame in Update; a MainKey of None turns the test cycle off.
        /// </summary>
        internal static ConfigEntry<KeyboardShortcut> TestKey;

        // ---------------- language (0 - top of config) ----------------
        internal static ConfigEntry<string> Language;  // read in Awake so all the Bind calls already translate

        /// <summary>
        /// The subsystem updates Update calls once per frame, in this order. The array runs
        /// parallel to TickNames: entry i here must match name i there, because error logs, the
        /// effect mask IsFx and the clutter index FlowersTick are all looked up by position. A new
        /// tick needs its name added at the same index.
        /// </summary>
        private static readonly Action<float>[] Ticks =
        {
            SeasonServer.Tick,
            SeasonClient.Tick,
            FrozenWater.Tick,
            SeasonPhase.Tick,
            WolfPacks.Tick,
            Survival.Tick,
            TorchHeat.Tick,
            WinterForage.Tick,
            CreatureSeasons.Tick,
            TraderSeasons.Tick,
            SpringParticles.Tick,
            SpringClutter.Tick,
            SwampSummer.Tick,
            PlainsSummer.Tick,
            MistSummer.Tick,
            FallEffects.Tick,
            WinterEffects.Tick,
            Hurricane.Tick,
            SeasonalItems.Tick,
            ConfigWatcher.Tick,
        };
        /// <summary>
        /// Labels used in error logs and passed to PerfProbe.EndFrame. The masks below are built by
        /// matching these exact strings, so renaming one silently drops it from those masks.
        /// </summary>
        private static readonly string[] TickNames =
            { "Servidor", "Cliente", "Gelo", "Transição", "Lobos", "Sobrevivência", "Tocha", "Colheita",
              "Criaturas", "Comerciantes", "Partículas", "Flores", "Pântano", "Planície", "Mistlands",
              "Outono", "Inverno", "Furacões", "Itens sazonais", "Config" };
        /// <summary>
        /// Error counters, one per tick, sized from Ticks. Static initializers run in textual
        /// order, so this line must stay below Ticks.
        /// </summary>
        private static readonly int[] _errors = new int[Ticks.Length];
        /// <summary>
        /// Index of the clutter tick, 11 with the current list. If the name were missing, IndexOf
        /// would give -1 and the NoClutter skip in Update would never match.
        /// </summary>
        private static readonly int FlowersTick = Array.IndexOf(TickNames, "Flores");
        /// <summary>
        /// True for the six visual-effect ticks, indexes 10 and 12 to 16 in the current list, so
        /// PerfProbe.NoEffects can skip them. It is built from TickNames, which must already be
        /// initialized above it.
        /// </summary>
        private static readonly bool[] IsFx = Array.ConvertAll(TickNames, n =>
            n == "Partículas" || n == "Pântano" || n == "Planície" || n == "Mistlands"
            || n == "Outono" || n == "Inverno");
        /// <summary>
        /// The number of ticks, 20 with the current list.
        /// </summary>
        internal static int TickCount => Ticks.Length;
        /// <summary>
        /// True when Unity runs with no graphics device, as in batch mode without graphics; it is
        /// evaluated once, when the class is initialized.
        /// </summary>
        internal static readonly bool Headless = SystemInfo.graphicsDeviceType == UnityEngine.Rendering.GraphicsDeviceType.Null;

        /// <summary>
        /// Kept so OnDestroy can unpatch; it stays null if Awake fails before creating it.
        /// </summary>
        private Harmony _harmony;

        /// <summary>
        /// Runs once when BepInEx loads the plugin, and its order matters. Logger and instance come
        /// first, then the relocated config file, then Language ahead of every other bind, then all
        /// binds, then change handlers, cleanup and the watcher. Harmony patching comes last, so
        /// patched game code always finds the entries bound.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;

            // Must come before any Bind, because every entry is bound to this relocated file
            // rather than to the inherited Config.
            Cfg = MoveConfigIntoFolder();

            // 0 - Language. Has to be before the other Binds so their descriptions get translated.
            Language = Cfg.Bind("0 - Language (each player)", "Language", "auto",
                "Language of the mod texts and of these config descriptions. auto = the language chosen in the game. Or the name of a file in config/ValheimSeasons/translations (e.g. English, Portuguese_Brazilian, or your own German.txt -> German). To translate the mod: copy English.txt in that folder, rename it to your language and translate the right side of each line. Config descriptions switch too.");
            // Lang.Cfg in the binds below returns translated descriptions, so the language has to
            // be loaded before them. A later change of the setting goes through Lang.Reload
            // instead.
            Lang.Init(Language.Value);
            Language.SettingChanged += (_, __) => { Lang.Reload(Language.Value); };

            // Ranged 1 to 365 days; BepInEx clamps values outside that range.
            DaysPerSeason = Cfg.Bind("1 - General (server)", "DaysPerSeason", 10,
                new ConfigDescription(Lang.Cfg("DaysPerSeason", "In-game days each season lasts"), new AcceptableValueRange<int>(1, 365)));
            DayOffset = Cfg.Bind("1 - General (server)", "DayOffset", 0,
                Lang.Cfg("DayOffset", "Shifts the cycle (e.g. DaysPerSeason*3 = the world starts in winter)"));
            WinterCold = Cfg.Bind("3 - Cold and heat (server)", "WinterCold", true,
                Lang.Cfg("WinterCold", "Winter: cold in every biome with seasons (campfire, shelter and cold-resistant clothes fix it)"));
            SeasonalWeather = Cfg.Bind("1 - General (server)", "SeasonalWeather", true,
                Lang.Cfg("SeasonalWeather", "Weather follows the season (snow in winter, more rain in fall...)"));
            TransitionDays = Cfg.Bind("1 - General (server)", "TransitionDays", 3,
                new ConfigDescription(Lang.Cfg("TransitionDays", "Last days of each season in which the weather and the ground gradually shift to the next one (stages). 0 = instant change"), new AcceptableValueRange<int>(0, 30)));
            TransitionSteps = Cfg.Bind("1 - General (server)", "TransitionSteps", 6,
                new ConfigDescription(Lang.Cfg("TransitionSteps", "How many stages the transition is split into (spread across TransitionDays)"), new AcceptableValueRange<int>(1, 24)));
            GrassStep = Cfg.Bind("1 - General (server)", "GrassStep", 3,
                new ConfigDescription(Lang.Cfg("GrassStep", "Stage at which grass, small plants and moss finish turning into the next season (with SmoothTransition they change little by little from stage 1; going into or out of winter the snow comes a few stages later)"), new AcceptableValueRange<int>(1, 24)));
            BushStep = Cfg.Bind("1 - General (server)", "BushStep", 6,
                new ConfigDescription(Lang.Cfg("BushStep", "Stage at which bushes finish turning (they start after the grass). Trees change during the whole transition and finish when the season starts"), new AcceptableValueRange<int>(1, 24)));
            SwapAtNight = Cfg.Bind("1 - General (server)", "SwapAtNight", true,
                Lang.Cfg("SwapAtNight", "Each vegetation stage waits for the next in-game night to apply (less noticeable). Skipping time (sleeping) applies it right away"));
            FreezeWater = Cfg.Bind("4 - Sea ice (server)", "FreezeWater", true,
                Lang.Cfg("FreezeWater", "Winter: ice floes floating on the sea, lakes and rivers (you can walk on them). The water itself stays normal. Not in Ashlands and Deep North. Ships bump into the floes and break the small ones."));
            SeasonalEffects = Cfg.Bind("1 - General (server)", "SeasonalEffects", true,
                Lang.Cfg("SeasonalEffects", "Season buff/debuff on players"));
            // These multiply growth time, so below 1 speeds growth and above 1 slows it. With the
            // defaults a sapling takes 0.8 times as long in spring and 3 times as long in winter.
            GrowSpring = Cfg.Bind("6 - Plants and harvest (server)", "GrowTimeSpring", 0.8f, Lang.Cfg("GrowTimeSpring", "Spring: growth time multiplier for things not in the crop calendar (tree saplings etc.). Lower = grows faster"));
            GrowSummer = Cfg.Bind("6 - Plants and harvest (server)", "GrowTimeSummer", 1f, Lang.Cfg("GrowTimeSummer", "Summer: same multiplier (1 = normal)"));
            GrowFall = Cfg.Bind("6 - Plants and harvest (server)", "GrowTimeFall", 1.25f, Lang.Cfg("GrowTimeFall", "Fall: same multiplier"));
            GrowWinter = Cfg.Bind("6 - Plants and harvest (server)", "GrowTimeWinter", 3f, Lang.Cfg("GrowTimeWinter", "Winter: same multiplier (with the crop calendar on, nothing grows in winter anyway)"));
            // Exact material names, comma separated. A change triggers SeasonVisuals.Refresh
            // through the handler further down.
            Materials = Cfg.Bind("2 - Visual (each player)", "Materials",
                "Pine_tree, Pine_tree_small, Pine_tree_small_dead, PineTree_01, branch_particle, branch_dead_particle, " +
                "beech_leaf, beech_leaf_small, beech_bark, beech_particle, " +
                "birch_leaf, birch_leaf_aut, birch_particle, oak_leaf, oak_particle, swamptree1_branch, " +
                "Shoot_Leaf_mat, shoot_leaf_particle, yggdrasil_branch_leafs, " +
                "grasscross_forest, grasscross_heath, grasscross_heath_flower, grasscross_meadows, grasscross_meadows_short, grasscross_mistlands_short, " +
                "clutter_shrub, clutter_waterlilies, mistlands_rockplants, ormbunke, ormbunke_yellow, vass, " +
                "Bush01, Bush01_blueberry, Bush01_raspberry, Bush02_en, Vines_Mat, cloudberry, shrub, shrub2_leafparticle, shrub_heath",
                Lang.Cfg("Materials", "Materials (exact name, comma separated) that get the seasonal painting"));
            // Wildcard patterns that are also wired to SeasonVisuals.Refresh when changed.
            AutoMaterials = Cfg.Bind("2 - Visual (each player)", "AutoMaterials", "*swamp*, *bog*, *ormbunke*, *vass*",
                Lang.Cfg("AutoMaterials", "Patterns with * (case insensitive): any VEGETATION/GRASS material whose name matches is painted too. Catches swamp vegetation without listing each one. Stone/building pieces are never included."));
            MistlandsCliffMoss = Cfg.Bind("2 - Visual (each player)", "MistlandsCliffMoss", true,
                Lang.Cfg("MistlandsCliffMoss", "Fall/Winter: the lime-green moss painted on Mistlands cliffs turns golden/snowy (only the green part, the rock stays the same)"));
            AllVegetationColdSeasons = Cfg.Bind("2 - Visual (each player)", "AllVegetationColdSeasons", true,
                Lang.Cfg("AllVegetationColdSeasons", "Fall/Winter: ANY vegetation (vegetation shader) not in the lists changes too — Plains bushes, loose small plants etc. turn white in winter and golden in fall."));
            SwampSeasonTint = Cfg.Bind("2 - Visual (each player)", "SwampSeasonTint", true,
                Lang.Cfg("SwampSeasonTint", "Swamp: fog/ambience changes tone with the season (green spring, amber fall). Winter doesn't change."));
            SnowCoverage = Cfg.Bind("2 - Visual (each player)", "SnowCoverage", 0.6f,
                new ConfigDescription(Lang.Cfg("SnowCoverage", "How much snow on leaves/grass"), new AcceptableValueRange<float>(0f, 1f)));
            SnowColor = Cfg.Bind("2 - Visual (each player)", "SnowColor", new Color(0.93f, 0.96f, 1f), Lang.Cfg("SnowColor", "Snow color"));
            FallIntensity = Cfg.Bind("2 - Visual (each player)", "FallIntensity", 0.85f,
                new ConfigDescription(Lang.Cfg("FallIntensity", "How much the green turns orange/red in fall"), new AcceptableValueRange<float>(0f, 1f)));
            FallConiferYellow = Cfg.Bind("2 - Visual (each player)", "FallConiferYellow", 0.85f,
                new ConfigDescription(Lang.Cfg("FallConiferYellow", "Fall: how yellow the Black Forest pines get"), new AcceptableValueRange<float>(0f, 1f)));
            WinterBareTrees = Cfg.Bind("2 - Visual (each player)", "WinterBareTrees", true,
                Lang.Cfg("WinterBareTrees", "Winter: trees (fir, pine, beech, birch, oak) and bushes lose their leaves; trunk and branches keep the vanilla color"));
            WinterDryBranches = Cfg.Bind("2 - Visual (each player)", "WinterDryBranches", 0.5f,
                new ConfigDescription(Lang.Cfg("WinterDryBranches", "Winter: firs and pines keep some dry gray-brown branches (with a little snow on top) instead of only the trunk. 0 = only the trunk"), new AcceptableValueRange<float>(0f, 1f)));
            // Some entries get their change handler right after binding. BepInEx does not raise
            // SettingChanged during Bind, so attaching here or in the block further down behaves
            // the same.
            WinterDryBranches.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            SummerDarkness = Cfg.Bind("2 - Visual (each player)", "SummerDarkness", 0.6f,
                new ConfigDescription(Lang.Cfg("SummerDarkness", "Summer: how much darker the tree leaves get"), new AcceptableValueRange<float>(0f, 1f)));
            SummerGoldenGrass = Cfg.Bind("2 - Visual (each player)", "SummerGoldenGrass", 0.6f,
                new ConfigDescription(Lang.Cfg("SummerGoldenGrass", "Summer: grass tips leaning golden (0 = off)"), new AcceptableValueRange<float>(0f, 1f)));
            SummerFlowers = Cfg.Bind("2 - Visual (each player)", "SummerFlowers", true,
                Lang.Cfg("SummerFlowers", "Summer: yellow/orange flower patches on the ground (same biomes and amount as spring)"));
            SummerParticlesOn = Cfg.Bind("2 - Visual (each player)", "SummerParticles", true,
                Lang.Cfg("SummerParticles", "Summer: pollen and little seeds floating by day, fireflies at night"));
            SummerParticlesBiomes = Cfg.Bind("2 - Visual (each player)", "SummerParticlesBiomes", "Meadows, BlackForest, Swamp, Mistlands, Plains",
                Lang.Cfg("SummerParticlesBiomes", "Biomes with the summer particles: Meadows, BlackForest, Swamp, Mistlands, Plains"));
            SpringButterflies = Cfg.Bind("2 - Visual (each player)", "SpringButterflies", 5,
                new ConfigDescription(Lang.Cfg("SpringButterflies", "Spring: groups of butterflies around the player by day (0 = off)"), new AcceptableValueRange<int>(0, 15)));
            SpringButterflyBiomes = Cfg.Bind("2 - Visual (each player)", "SpringButterflyBiomes", "Meadows, BlackForest, Swamp, Mistlands, Plains",
                Lang.Cfg("SpringButterflyBiomes", "Biomes with butterflies in spring: Meadows, BlackForest, Swamp, Mistlands, Plains"));
            SummerButterflies = Cfg.Bind("2 - Visual (each player)", "SummerButterflies", 5,
                new ConfigDescription(Lang.Cfg("SummerButterflies", "Summer: groups of butterflies around the player by day, in the particle biomes (0 = off)"), new AcceptableValueRange<int>(0, 15)));
            SwampSummerOn = Cfg.Bind("2 - Visual (each player)", "SwampSummer", true,
                Lang.Cfg("SwampSummer", "Summer in the Swamp: dragonflies and gnats over the water, low mist in the morning and late afternoon, twice the fireflies at night and bright green moss"));
            SwampSummerOn.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            PlainsSummerOn = Cfg.Bind("2 - Visual (each player)", "PlainsSummer", true,
                Lang.Cfg("PlainsSummer", "Summer in the Plains: dust gusts and whirlwinds in the wind and golden heat haze on the horizon"));
            MistlandsSummerOn = Cfg.Bind("2 - Visual (each player)", "MistlandsSummer", true,
                Lang.Cfg("MistlandsSummer", "Summer in the Mistlands: thinner mist by day, glowing spores, blue fireflies at night, moths instead of butterflies, grasshoppers and gnats over the water"));
            WinterAmbience = Cfg.Bind("2 - Visual (each player)", "WinterAmbience", true,
                Lang.Cfg("WinterAmbience", "Winter: sparkling ice crystals, snow falling from branches, crows, icy fog in the Swamp and crystals in the Mistlands"));
            WinterBreath = Cfg.Bind("2 - Visual (each player)", "WinterBreath", true,
                Lang.Cfg("WinterBreath", "Winter: the game's own cold breath coming out of players' mouths outdoors (even when warm)"));
            WinterAurora = Cfg.Bind("2 - Visual (each player)", "WinterAurora", true,
                Lang.Cfg("WinterAurora", "Winter: northern lights in the sky on clear nights"));
            SmoothTransition = Cfg.Bind("2 - Visual (each player)", "SmoothTransition", true,
                Lang.Cfg("SmoothTransition", "Smooth transition: at each transition stage leaves, bushes and grass change little by little, in patches (some leaves already yellow, others still green; snow arriving bit by bit). Off = changes all at once, like before"));
            TransitionAmbience = Cfg.Bind("2 - Visual (each player)", "TransitionAmbience", true,
                Lang.Cfg("TransitionAmbience", "Smooth effect transition: at the end of each season its effects thin out and the next season's start to show (falling leaves at the end of summer, snowflakes at the end of fall, a faint aurora...)"));
            WinterHideGrass = Cfg.Bind("2 - Visual (each player)", "WinterHideGrass", true,
                Lang.Cfg("WinterHideGrass", "Winter: grass, flowers and ferns on the ground disappear (everything is under the snow)"));
            FallAmbience = Cfg.Bind("2 - Visual (each player)", "FallAmbience", true,
                Lang.Cfg("FallAmbience", "Fall: falling leaves, gusts of dry leaves, morning fog, migrating flocks and each biome's critters"));
            FallLeaves = Cfg.Bind("2 - Visual (each player)", "FallLeaves", 6,
                new ConfigDescription(Lang.Cfg("FallLeaves", "Fall: groups of falling leaves around the player (0 = off)"), new AcceptableValueRange<int>(0, 15)));
            FallFlowers = Cfg.Bind("2 - Visual (each player)", "FallFlowers", true,
                Lang.Cfg("FallFlowers", "Fall: red flower patches on the ground (same biomes and amount as spring)"));
            FallBirds = Cfg.Bind("2 - Visual (each player)", "FallBirds", true,
                Lang.Cfg("FallBirds", "Fall: now and then a V-shaped flock of birds crosses the sky heading south"));
            FallGrassColor = Cfg.Bind("2 - Visual (each player)", "FallGrassColor", 0.6f,
                new ConfigDescription(Lang.Cfg("FallGrassColor", "Fall: orange/red grass tips and brown patches (0 = off)"), new AcceptableValueRange<float>(0f, 1f)));
            FallGrassColor.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            FallGrassGreen = Cfg.Bind("2 - Visual (each player)", "FallGrassGreen", 0.25f,
                new ConfigDescription(Lang.Cfg("FallGrassGreen", "Fall: how much of the grass stays green, in patches mixed with the straw-colored grass (0 = all straw, 1 = all green)"), new AcceptableValueRange<float>(0f, 1f)));
            // Unlike the painter-based handlers, this one calls SeasonVisuals.ClearFallGround and
            // then SeasonVisuals.Refresh, in that order.
            FallGrassGreen.SettingChanged += (_, __) => { SeasonVisuals.ClearFallGround(); SeasonVisuals.Refresh(); };
            MistlandsSpringOn = Cfg.Bind("2 - Visual (each player)", "MistlandsSpring", true,
                Lang.Cfg("MistlandsSpring", "Spring in the Mistlands: dragonflies by day (preferably near water)"));
            PlainsGoldenGrass = Cfg.Bind("2 - Visual (each player)", "PlainsGoldenGrass", 0.7f,
                new ConfigDescription(Lang.Cfg("PlainsGoldenGrass", "Summer in the Plains: how golden/straw-colored the grass gets (0 = just a bit drier, like before)"), new AcceptableValueRange<float>(0f, 1f)));
            PlainsGoldenGrass.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            SummerClearSky = Cfg.Bind("2 - Visual (each player)", "SummerClearSky", true,
                Lang.Cfg("SummerClearSky", "Summer: clearer sky (much less rain and thinner fog). Doesn't change the light color"));
            SpringBlossoms = Cfg.Bind("2 - Visual (each player)", "SpringBlossoms", true,
                Lang.Cfg("SpringBlossoms", "Spring: flowers on leafy trees, bushes and grass"));
            BlossomAmount = Cfg.Bind("2 - Visual (each player)", "BlossomAmount", 0.35f,
                new ConfigDescription(Lang.Cfg("BlossomAmount", "Amount of flowers in spring"), new AcceptableValueRange<float>(0f, 1f)));
            SpringColorMix = Cfg.Bind("2 - Visual (each player)", "SpringColorMix", 0.4f,
                new ConfigDescription(Lang.Cfg("SpringColorMix", "Spring: crimson/magenta flower clusters on the tips of tree and bush branches. 0 = none"), new AcceptableValueRange<float>(0f, 1f)));
            MaxTextureSize = Cfg.Bind("2 - Visual (each player)", "MaxTextureSize", 1024,
                new ConfigDescription(Lang.Cfg("MaxTextureSize", "Maximum resolution of the generated textures"), new AcceptableValueList<int>(256, 512, 1024, 2048)));
            CacheToDisk = Cfg.Bind("2 - Visual (each player)", "CacheToDisk", true,
                Lang.Cfg("CacheToDisk", "Saves the generated textures in config/ValheimSeasons/cache"));
            SnowOnRocks = Cfg.Bind("2 - Visual (each player)", "SnowOnRocks", true,
                Lang.Cfg("SnowOnRocks", "Winter: moss on rocks turns into snow"));
            SeasonalTerrain = Cfg.Bind("2 - Visual (each player)", "SeasonalTerrain", true,
                Lang.Cfg("SeasonalTerrain", "Winter: snowy ground | Fall: golden Meadows"));
            SnowFootprints = Cfg.Bind("2 - Visual (each player)", "SnowFootprints", true,
                Lang.Cfg("SnowFootprints", "Winter: the snowy ground counts as snow for the game's own footsteps (snow sound, puff and the dark footprint mark, like in the Deep North). Creatures leave the mark too"));
            FootprintSeconds = Cfg.Bind("2 - Visual (each player)", "FootprintSeconds", 60f,
                new ConfigDescription(Lang.Cfg("FootprintSeconds", "How many seconds the footprint mark on the snow lasts (Deep North included)"),
                    new AcceptableValueRange<float>(1f, 600f)));
            FootprintSeconds.SettingChanged += (_, __) => Footprints.Tune();
            // Bound under section 9 although it is declared at the top of the fields; ranged 1 to
            // 20 ms.
            FrameBudgetMs = Cfg.Bind("9 - Other (each player)", "FrameBudgetMs", 3f,
                new ConfigDescription(Lang.Cfg("FrameBudgetMs", "How many ms per frame the mod may use swapping textures/terrain (lower = smoother, swaps more slowly)"), new AcceptableValueRange<float>(1f, 20f)));
            SpringMeadowFlowers = Cfg.Bind("2 - Visual (each player)", "SpringMeadowFlowers", true,
                Lang.Cfg("SpringMeadowFlowers", "Spring: the Plains flower patches also show up on the ground of the listed biomes"));
            SpringFlowerBiomes = Cfg.Bind("2 - Visual (each player)", "SpringFlowerBiomes", "Meadows, BlackForest, Swamp, Mistlands",
                Lang.Cfg("SpringFlowerBiomes", "Biomes that get the flower patches in spring (the Plains already have them): Meadows, BlackForest, Swamp, Mistlands"));
            SpringFlowerDensity = Cfg.Bind("2 - Visual (each player)", "SpringFlowerDensity", 2f,
                new ConfigDescription(Lang.Cfg("SpringFlowerDensity", "Amount of flower patches in spring (1 = same as vanilla Plains). Applies to the Plains too"), new AcceptableValueRange<float>(1f, 4f)));
            SpringParticlesOn = Cfg.Bind("2 - Visual (each player)", "SpringParticles", true,
                Lang.Cfg("SpringParticles", "Spring: fireflies around the player at night in the listed biomes"));
            SpringParticlesCount = Cfg.Bind("2 - Visual (each player)", "SpringParticlesCount", 8,
                new ConfigDescription(Lang.Cfg("SpringParticlesCount", "How many groups of fireflies around the player"), new AcceptableValueRange<int>(0, 40)));
            SpringParticlesBiomes = Cfg.Bind("2 - Visual (each player)", "SpringParticlesBiomes", "Meadows, BlackForest, Swamp, Mistlands",
                Lang.Cfg("SpringParticlesBiomes", "Biomes with the spring particles: Meadows, BlackForest, Swamp, Mistlands, Plains"));
            IceMaterial = Cfg.Bind("2 - Visual (each player)", "IceMaterial", "ice",
                Lang.Cfg("IceMaterial", "Game material used for the winter ice (default: 'ice', the frozen ocean of the Deep North). Find others with 'season material'. 'generated' = ice drawn by the mod"));
            ShowMessages = Cfg.Bind("9 - Other (each player)", "ShowMessages", true,
                Lang.Cfg("ShowMessages", "On-screen message when the season changes"));
            DumpMaterials = Cfg.Bind("9 - Other (each player)", "DumpMaterials", false,
                Lang.Cfg("DumpMaterials", "Logs the painted materials and all textured ones (to build the list)"));
            // Defaults to F8. Update also requires a local player and that chat, console and menu
            // are closed.
            TestKey = Cfg.Bind("9 - Other (each player)", "TestKey", new KeyboardShortcut(KeyCode.F8),
                Lang.Cfg("TestKey", "TEST (only on your client, needs devcommands on): each press switches Spring > Summer > Fall > Winter > off. Empty = disabled"));

            // SeasonMechanics binds its own entries into the same file. It has to run before
            // MarkConfigWritten, which is meant to follow every bind.
            SeasonMechanics.Bind(Cfg);
            Lang.MarkConfigWritten();   // after all binds

            // setting changes apply immediately
            IceMaterial.SettingChanged += (_, __) => FrozenWater.ResetMaterial();
            // Material-list and coverage toggles call SeasonVisuals.Refresh, the terrain toggle
            // calls RefreshTerrain, and the painting parameters below call
            // SeasonPainter.InvalidateAndRefresh.
            Materials.SettingChanged += (_, __) => SeasonVisuals.Refresh();
            AutoMaterials.SettingChanged += (_, __) => SeasonVisuals.Refresh();
            AllVegetationColdSeasons.SettingChanged += (_, __) => SeasonVisuals.Refresh();
            MistlandsCliffMoss.SettingChanged += (_, __) => SeasonVisuals.Refresh();
            SnowOnRocks.SettingChanged += (_, __) => SeasonVisuals.Refresh();
            SeasonalTerrain.SettingChanged += (_, __) => SeasonVisuals.RefreshTerrain();
            SnowCoverage.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            SnowColor.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            FallIntensity.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            FallConiferYellow.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            WinterBareTrees.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            SummerDarkness.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            SummerGoldenGrass.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            SummerFlowers.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            WinterHideGrass.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            SpringBlossoms.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            BlossomAmount.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            SpringColorMix.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            MaxTextureSize.SettingChanged += (_, __) => SeasonPainter.InvalidateAndRefresh();
            // These file-level events fire for any entry change and for a full reload from disk.
            // SeasonServer.ConfigChanged therefore sees every setting, including entries this
            // class gives no handler of their own, such as DaysPerSeason.
            Cfg.SettingChanged += (_, __) => SeasonServer.ConfigChanged();
            Cfg.ConfigReloaded += (_, __) => SeasonServer.ConfigChanged();
            // remove obsolete entries from old versions so stale settings don't linger in the file
            OrphanCleanup.Run(Cfg);
            SeasonMechanics.DropMeatRules();
            SeasonMechanics.UpdateOldDefaults();
            // Started only after every bind and cleanup step; ConfigWatcher's Tick is the last
            // entry in the per-frame list.
            ConfigWatcher.Init();

            // The Harmony id is the plugin Guid, and PatchAll applies every patch class in this
            // assembly.
            _harmony = new Harmony(Guid);
            _harmony.PatchAll();
        }

        /// <summary>
        /// Runs every frame. Every tick gets the same frame delta and its own try/catch. Only a
        /// tick's first three exceptions are logged with its name, so a tick that throws every
        /// frame logs on frames 1, 2 and 3 (counter 0, 1 and 2 before the increment) and stays
        /// silent after that. The outer catch covers PerfProbe and the test key and logs with no
        /// limit.
        /// </summary>
        private void Update()
        {
            try
            {
                // Read once, so every tick in this frame sees the same delta.
                float dt = Time.deltaTime;
                // Read once before the loop, so every tick in a frame is run the same way, either
                // measured or direct.
                bool measuring = PerfProbe.Measuring;
                for (int i = 0; i < Ticks.Length; i++)
                {
                    // The check comes before any call, so PerfProbe.Run is never given a tick that
                    // is switched off.
                    if (PerfProbe.NoEffects && IsFx[i]) continue;
                    if (PerfProbe.NoClutter && i == FlowersTick) continue;
                    try
                    {
                        // When measuring, PerfProbe.Run receives the index, the tick and the delta
                        // in place of a direct call.
                        if (measuring) PerfProbe.Run(i, Ticks[i], dt);
                        else Ticks[i](dt);
                    }
                    catch (Exception e) { if (_errors[i]++ < 3) Log.LogError($"[{TickNames[i]}] {e}"); }
                }
                // Called every frame after all ticks, whether measuring is on or not, and even
                // when some ticks threw.
                PerfProbe.EndFrame(TickNames);

                // The test cycle needs a local player, a bound key pressed this frame with its
                // modifiers, and no focused chat, open console or open menu, so typing the key in
                // chat does not switch seasons.
                if (Player.m_localPlayer != null && TestKey.Value.MainKey != KeyCode.None && TestKey.Value.IsDown()
                    && !(Chat.instance != null && Chat.instance.HasFocus()) && !Console.IsVisible() && !Menu.IsVisible())
                    SeasonClient.CycleTest();
            }
            catch (Exception e) { Log.LogError(e); }
        }

        /// <summary>
        /// Restores the seasonal visuals first, while the patches are still applied, then removes
        /// this plugin's Harmony patches. The null check covers an Awake that threw before creating
        /// Harmony.
        /// </summary>
        private void OnDestroy()
        {
            SeasonVisuals.Restore();
            _harmony?.UnpatchSelf();
        }

        // Copies the config and world files of the old IxnodorSeasons folder into the ValheimSeasons folder.
        private void MigrateFromOldName(string dir, string newPath)
        {
            try
            {
                // Looks for the IxnodorSeasons folder under the same BepInEx config path; without
                // it the method does nothing.
                string oldDir = System.IO.Path.Combine(Paths.ConfigPath, "IxnodorSeasons");
                if (!System.IO.Directory.Exists(oldDir)) return;
                System.IO.Directory.CreateDirectory(dir);

                string oldCfg = System.IO.Path.Combine(oldDir, "IxnodorSeasons.cfg");
                // The config is copied only when no ValheimSeasons.cfg exists yet, so an existing
                // one is never overwritten, and the source file is left in place.
                if (System.IO.File.Exists(oldCfg) && !System.IO.File.Exists(newPath))
                    System.IO.File.Copy(oldCfg, newPath);

                string oldWorlds = System.IO.Path.Combine(oldDir, "worlds");
                string newWorlds = System.IO.Path.Combine(dir, "worlds");
                // Only the top-level files of worlds are copied, since GetFiles does not recurse.
                // Each one is skipped if a file of that name is already in the new worlds folder.
                if (System.IO.Directory.Exists(oldWorlds))
                {
                    System.IO.Directory.CreateDirectory(newWorlds);
                    foreach (string f in System.IO.Directory.GetFiles(oldWorlds))
                    {
                        string dest = System.IO.Path.Combine(newWorlds, System.IO.Path.GetFileName(f));
                        if (!System.IO.File.Exists(dest)) System.IO.File.Copy(f, dest);
                    }
                }
                // Logged whenever the IxnodorSeasons folder exists, even if every copy was
                // skipped. An exception partway through leaves the files already copied in place
                // and only logs a warning.
                Log.LogInfo("Config/estado do IxnodorSeasons copiados pra ValheimSeasons (pode apagar a pasta config/IxnodorSeasons).");
            }
            catch (Exception e) { Log.LogWarning("Não migrou do IxnodorSeasons: " + e.Message); }
        }

        // The config ends up in BepInEx/config/ValheimSeasons/ValheimSeasons.cfg (instead of directly in config/).
        private ConfigFile MoveConfigIntoFolder()
        {
            // The target is config/ValheimSeasons/ValheimSeasons.cfg, and original is BepInEx's
            // default path for this plugin's file, taken from the inherited Config.
            string dir = System.IO.Path.Combine(Paths.ConfigPath, Name);
            string target = System.IO.Path.Combine(dir, "ValheimSeasons.cfg");
            string original = Config.ConfigFilePath;
            // Runs before the move, so a config copied from the IxnodorSeasons folder takes
            // precedence: once target exists, the file at original is deleted instead of moved.
            MigrateFromOldName(dir, target);
            try
            {
                System.IO.Directory.CreateDirectory(dir);
                // Three cases: with no file at original there is nothing to do; with no target the
                // file is moved; when both exist the one at original is deleted and target is
                // kept. Failures only log a warning, and the ConfigFile below is still created.
                if (System.IO.File.Exists(original))
                {
                    if (!System.IO.File.Exists(target)) System.IO.File.Move(original, target);
                    else System.IO.File.Delete(original);
                }
            }
            catch (Exception e) { Log.LogWarning("Não moveu a config antiga: " + e.Message); }

            // Passing true for saveOnInit writes the file when it is created, so target exists
            // afterwards even on a first run; the plugin metadata goes into the file's header.
            var f = new ConfigFile(target, true, Info.Metadata);
            // Uses reflection to set the field behind the inherited Config property, so code that
            // reads this plugin's Config gets the relocated file. If the field is not found, the
            // null-conditional skips the assignment, and any other error is logged only at debug
            // level while Cfg still uses the new file.
            try { AccessTools.Field(typeof(BaseUnityPlugin), "<Config>k__BackingField")?.SetValue(this, f); }
            catch (Exception e) { Log.LogDebug("Config do plugin não redirecionada: " + e.Message); }
            return f;
        }
    }
}

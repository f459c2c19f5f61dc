/*
 * Holds the server-controlled seasonal settings as plain public fields, and handles them all
 * generically through reflection over one cached field array sorted by metadata token. Bind
 * creates one BepInEx config entry per field, in a section chosen from the field's name. After
 * that, UpdateOldDefaults and DropMeatRules can rewrite stale saved strings, and FromConfig copies
 * every entry into a fresh instance. Write and Read serialize that instance field by field in the
 * same order, so both peers need the same field list, which Schema fingerprints, and SameAs
 * compares two instances value by value. The static parsers turn the comma-separated string fields
 * into cached arrays, pairs and lists for the code that applies the mechanics.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx.Configuration;

namespace ValheimSeasons
{
    /// <summary>
    /// Mecânicas por estação controladas pelo servidor, sincronizadas pros clientes e editáveis no
    /// .cfg. Os campos são listados via reflection, de uma vez só: o nome do campo vira a chave do
    /// cfg, a descrição vem do dicionário abaixo, e o leitor/escritor de pacote é genérico
    /// (bool/int/float/string). Pra adicionar uma opção nova: declara o campo na classe + uma linha
    /// no dicionário de descrições.
    /// </summary>
    internal class SeasonMechanics
    {
        // ---- campos (cada um vira uma chave do .cfg com o MESMO nome) ----
        public bool WolfPacks = true;
        public float WolfChance = 0.12f;
        public int WolfCheckSeconds = 30;
        public int PackMin = 3;
        public int PackMax = 5;
        public int WolfMaxStars = 1;
        /// <summary>
        /// Its value goes to the config as a plain string; nothing in this class splits it or
        /// checks the keys.
        /// </summary>
        public string WolfRequiredKey = "defeated_bonemass";
        /// <summary>
        /// No initializer, so it defaults to false and the config entry starts as false.
        /// </summary>
        public bool WolfDay;

        public bool NightFreeze = true;
        public bool FreezeAllDay = true;
        /// <summary>
        /// Left at 0 by default, so the extra damage is off until the config sets a value.
        /// </summary>
        public float FreezeDamage;
        public bool DayFreezeNoClothes = true;
        public bool ShelterNoFreeze = true;
        public bool HotFood = true;
        public int HotFoodMinutes = 10;
        /// <summary>
        /// Parsed elsewhere as a comma list; ParseList would give lowercase, trimmed parts such as
        /// "soup" and "mead_warm".
        /// </summary>
        public string HotFoodNames = "soup,stew,broth,cooked,grilled,roast,pie,kebab,porridge,sausage,mead_warm";

        public bool WinterNoForage = true;
        public string ForageNames = "raspberrybush,blueberrybush,cloudberrybush,pickable_mushroom";
        public string WinterNoPickNames = "pickable_thistle,pickable_dandelion,pickable_seed,barley_wild,flax_wild,pickable_fiddlehead,pickable_smokepuff,vineberry";
        public bool CropCalendar = true;
        /// <summary>
        /// Entries are crop:seasons joined with '+'; nothing in this class parses this format.
        /// </summary>
        public string CropSeasons = "carrot:spring+fall,turnip:fall,onion:spring,barley:summer,flax:summer,jotunpuff:fall,magecap:spring";
        public float CropGoodSeason = 0.7f;
        public float CropOffSeason = 1.6f;
        public int EarlySpringDays = 2;
        public float EarlySpringBonus = 0.6f;

        public bool TorchHeat = true;
        public float TorchWinterDrain = 3f;
        public bool LavaHeat = true;
        public float LavaHeatRadius = 6f;

        /// <summary>
        /// A float rather than a bool, so the amount can be scaled (0, 1, 2) and not just switched
        /// on or off.
        /// </summary>
        public float IceFloes = 1f;
        public string IceFloePrefabs = "auto";
        public float IceFloeShipDamage = 12f;

        public bool WinterChill = true;
        public float WinterChillMinutes = 1f;
        public float WinterChillSpeed = 0.8f;

        public bool SummerRefresh = true;
        public float SummerRefreshMinutes = 3f;
        public float SummerRefreshStamina = 1.15f;

        public bool SummerHeat = true;
        /// <summary>
        /// Kept as a string so it can list several phases, e.g. "2,3".
        /// </summary>
        public string SummerHeatPhases = "3";

        public int HarvestBonus = 1;
        public string HarvestCrops = "carrot,turnip,onion,barley,flax,jotunpuff,magecap";
        public float SpringBreed = 1.6f;
        /// <summary>
        /// Four values read by position through ParseFour; missing or unreadable slots become 1.
        /// </summary>
        public string PickableRegrow = "0.5,1,1,3";
        public string MushroomRegrow = "1,1,0.5,3";
        public string BeeTime = "0.7,0.8,1,4";
        public bool WinterNoHoney = true;
        public string SpawnSpring = "Deer:1.3,Boar:1.4,Neck:1.3";
        public string SpawnSummer = "Deer:1.4,Boar:1.4,Neck:1.3,Fish*:1.5,Seagal:1.5";
        public string SpawnFall = "Greyling:2.5,Greydwarf:1.5,Troll:2";
        public string SpawnWinter = "Deer:0.4,Boar:0.4,Neck:0.4,Fish*:0.6,Seagal:0.3,Crow:0.5";
        public string EventSeasons = "wolves:winter";
        public bool VanillaSeasonalItems = true;
        /// <summary>
        /// Compared as free text; no value is checked here.
        /// </summary>
        public string SeasonTimer = "hours";       // dias que faltam | horas reais que faltam | imersivo
        public bool CreatureSeasons = true;
        public float TamedFallDrop = 2f;

        /// <summary>
        /// Entries split by commas, with effects split by spaces; DropMeatRules uses the same
        /// layout when it edits saved values.
        /// </summary>
        public string CreatureSpring = "Troll:spd0.9, Boar:dmg1.2, Deer:spd1.1, SeekerBrood:spawn1.5, Hare:spawn1.5";
        public string CreatureSummer = "Deathsquito:spd1.15 spawn1.5, Goblin:spd0.9 day, Seeker:spd1.1, Tick:spawn1.5";
        public string CreatureFall = "Troll:dmg1.15, Greydwarf:dmg1.15, SeekerBrute:dmg1.15, Gjall:spawn1.3";
        public string CreatureWinter = "Wolf:dmg1.2 spd1.1, Fenring:dmg1.2 spd1.1, Greydwarf:spd0.85, Greyling:spd0.85, Neck:spd0.85, Blob:spd0.8, Leech:spd0.8, Deathsquito:spawn0.1, Seeker:spd0.85, Tick:spawn0.2, Dverger:hp1.1";

        public bool TraderSeasons = true;
        public bool TraderTalk = true;
        public string TraderPriceSpring = "*seeds:0";
        public string TraderPriceSummer = "*seeds:0";
        public string TraderPriceFall = "honey:0.75, raspberry:0.75, blueberries:0.75, cloudberry:0.75, mushroom*:0.75, carrot:0.75, turnip:0.75, onion:0.75, barley:0.75, flax:0.75, queensjam:0.75, boarjerky:0.75, *seeds:0";
        public string TraderPriceWinter = "honey:2, raspberry:2, blueberries:2, cloudberry:2, mushroom*:2, carrot:2, turnip:2, onion:2, barley:2, flax:2, pukeberries:2, queensjam:1.5, boarjerky:1.5, *seeds:0";
        /// <summary>
        /// Empty by default, so spring has no extra stock unless the config adds some.
        /// </summary>
        public string TraderStockSpring = "";
        public string TraderStockSummer = "";
        public string TraderStockFall = "";
        public string TraderStockWinter = "Haldor:Honey=20x5, Haldor:QueensJam=40x5@defeated_eikthyr, Haldor:BoarJerky=30x5, BogWitch:Raspberry=8x10, BogWitch:Blueberries=8x10@defeated_eikthyr, BogWitch:Mushroom=10x10, BogWitch:Cloudberry=15x10@defeated_dragon, Haldor:Carrot=15x10@defeated_eikthyr, BogWitch:Turnip=25x10@defeated_gdking, Haldor:Onion=35x10@defeated_bonemass, Haldor:Barley=40x10@defeated_dragon, Haldor:Flax=40x10@defeated_dragon, Haldor:MushroomJotunPuffs=60x5@defeated_goblinking, Haldor:MushroomMagecap=60x5@defeated_goblinking";

        public bool Hurricanes = true;
        public string HurricaneCount = "2,3,4,0";
        public float HurricaneMinutes = 10f;
        public float HurricanePull = 2.2f;
        public float HurricaneShipDamage = 35f;
        public float HurricanePlayerDamage = 6f;
        public bool HurricaneStormSky = true;

        // ---- descrições/seção dos campos (a chave do dicionário é o nome do campo) ----
        private static Dictionary<string, string> Descriptions => new Dictionary<string, string>
        {
            ["WolfPacks"] = "Winter: wolf packs show up at night across the map (uses the game's own spawn system; not in Mountain/Ashlands/Deep North)",
            ["WolfChance"] = "Chance (0 to 1) for each loaded area to try spawning a pack, every WolfCheckSeconds",
            ["WolfCheckSeconds"] = "Wolf pack spawn interval, in seconds (minimum 30)",
            ["PackMin"] = "Wolves per pack (minimum)",
            ["PackMax"] = "Wolves per pack (maximum) — also the limit of winter wolves per area",
            ["WolfMaxStars"] = "Maximum stars for the wolves (0, 1 or 2)",
            ["WolfRequiredKey"] = "Global key that unlocks the winter wolf packs (default: defeated_bonemass = after killing Bonemass). Empty = from the start. Several, comma separated = needs all of them. E.g.: defeated_eikthyr, defeated_gdking, defeated_bonemass, defeated_dragon",
            ["WolfDay"] = "Wolf packs during the day too",
            ["NightFreeze"] = "Winter: without cold-resistant clothes and away from heat you freeze (like the Mountain). Torch, campfire and hot food save you",
            ["FreezeAllDay"] = "Freezing all day long. false = only at night (during the day you're just cold)",
            ["FreezeDamage"] = "EXTRA damage (on top of vanilla freezing) every 3s while freezing. Stops at 10% health",
            ["DayFreezeNoClothes"] = "Winter, during the day: you only freeze without clothes (no chest and no leg armor); dressed you're just Cold. At night you need cold-resistant gear (or heat) not to freeze",
            ["ShelterNoFreeze"] = "Winter: under a roof (sheltered) or inside a dungeon you don't freeze",
            ["HotFood"] = "Winter: eating hot food keeps you warm (no cold/freezing)",
            ["HotFoodMinutes"] = "Minutes of the Warmed effect",
            ["HotFoodNames"] = "Name parts of the hot foods (comma separated)",
            ["WinterNoForage"] = "Winter: wild plants can't be picked (berries, mushrooms, thistle, seeds...) and nothing respawns. Everything goes back to normal in spring",
            ["ForageNames"] = "Wild berries/mushrooms that have NO FRUIT in winter (name parts, comma separated)",
            ["WinterNoPickNames"] = "Other WILD plants that can't be picked in winter (thistle, dandelion, seeds, wild barley/flax...). The player's ripe crops are harvested normally. Stones, branches and ores are never affected",
            ["CropCalendar"] = "Crop calendar: each crop grows better in its seasons. In winter nothing grows (crops and tree saplings freeze until spring) and you can't plant; whatever was already ripe can still be harvested",
            ["CropSeasons"] = "Crop:good seasons (spring/summer/fall/winter, join with +)",
            ["CropGoodSeason"] = "Growth time multiplier in the good season (lower = faster)",
            ["CropOffSeason"] = "Growth time multiplier out of season",
            ["EarlySpringDays"] = "Planting in the first X days of spring = bonus",
            ["EarlySpringBonus"] = "Growth time multiplier for crops planted early in spring (lower = faster)",
            ["TorchHeat"] = "A torch in hand warms you like a campfire",
            ["TorchWinterDrain"] = "In winter the torch wears out X times faster",
            ["LavaHeat"] = "Being near lava counts as a campfire: warms you and dries you if wet (doesn't give Rested)",
            ["LavaHeatRadius"] = "Distance (m) from lava to count as a campfire",
            ["IceFloePrefabs"] = "Which ice floes to use: auto = the game's own Deep North sea floes | prefab name parts, comma separated | generated = floe drawn by the mod",
            ["IceFloeShipDamage"] = "Ship hitting ice: damage per m/s of speed. Small floes are pushed aside (damage above ~1.5 m/s) and break when hit fast; big icebergs don't move and stop the ship (damage above ~1 m/s). 0 = no damage",
            ["IceFloes"] = "Winter: amount of ice floes floating on the sea, lakes and rivers (0 = none, 1 = normal, 2 = double)",
            ["WinterChill"] = "Winter: getting wet doesn't give the Wet debuff but Chilled (slowness). Mountain/Ashlands/Deep North keep vanilla",
            ["WinterChillMinutes"] = "How many minutes Chilled lasts after leaving the water",
            ["WinterChillSpeed"] = "Speed while Chilled (0.8 = 20% slower, 1 = no slowness)",
            ["SummerRefresh"] = "Summer in the Plains: getting wet doesn't give the Wet debuff but the Refreshed buff (protects from the heat)",
            ["SummerRefreshMinutes"] = "How many minutes Refreshed lasts after leaving the water/rain",
            ["SummerRefreshStamina"] = "Stamina regen while Refreshed (1.15 = +15%)",
            ["SummerHeatPhases"] = "In which summer phases Heat shows up: 1 Rising, 2 Growth, 3 Peak, 4 Waning (comma separated). Default: 3 = only at the peak of summer",
            ["SummerHeat"] = "Summer: in the Plains by day, when not wet or in the shade, stamina lasts less",
            ["HarvestBonus"] = "Fall: extra items when harvesting crops",
            ["HarvestCrops"] = "Name parts of the crops that get the bonus",
            ["SpringBreed"] = "Spring: tamed animals have offspring X times faster",
            ["MushroomRegrow"] = "Same as PickableRegrow, but for mushrooms (default: they come back fast in fall): spring,summer,fall,winter",
            ["PickableRegrow"] = "TIME multiplier for berries/pickable plants to respawn (mushrooms use MushroomRegrow) (lower = comes back faster, you can pick more often): spring,summer,fall,winter",
            ["BeeTime"] = "Time multiplier for beehives to make honey: spring,summer,fall,winter",
            ["WinterNoHoney"] = "Winter: beehives don't make honey and can't be harvested (the bees hibernate)",
            ["SpawnSpring"] = "Spawns in spring: Prefab:multiplier (accepts *)",
            ["SpawnSummer"] = "Spawns in summer",
            ["SpawnFall"] = "Spawns in fall",
            ["SpawnWinter"] = "Spawns in winter",
            ["TamedFallDrop"] = "Fall: tamed animals (e.g. boar, wolf, Lox) drop X times more when they die, regardless of stars. 2 = double, 1 = off",
            ["CreatureSeasons"] = "Creatures get stronger/weaker with the season (bosses, tamed ones and Mountain/Ashlands/Deep North are left out)",
            ["CreatureSpring"] = "Creatures in spring. Prefab:effects separated by spaces. dmg1.2 = +20% damage | spd0.85 = 15% slower | hp1.1 = +10% health | spawn1.5 = +50% spawns | day = daytime only. Part of the name works (Seeker matches SeekerBrood); the most specific wins",
            ["CreatureSummer"] = "Creatures in summer (same format)",
            ["CreatureFall"] = "Creatures in fall (same format)",
            ["CreatureWinter"] = "Creatures in winter (same format)",
            ["SeasonTimer"] = "How players see the next season change (icon, icon tooltip and messages): hours = REAL-LIFE time left (e.g. 2h 30min; sleeping speeds it up) | days = in-game days left | immersive = only the phase name and line (Awakening, Harvest, Silence...), 4 phases per season, no countdown. With devcommands on, the 'season' command always shows the real time",
            ["TraderSeasons"] = "Traders (Haldor, Hildir and the Bog Witch) change prices and stock with the season",
            ["TraderTalk"] = "Traders get seasonal lines (e.g. Haldor complaining about prices in winter)",
            ["TraderPriceSpring"] = "Trader prices in spring: item:multiplier (prefab name, accepts *). 0 = out of stock. E.g.: honey:2 = honey at double price",
            ["TraderPriceSummer"] = "Trader prices in summer (same format)",
            ["TraderPriceFall"] = "Trader prices in fall (same format)",
            ["TraderPriceWinter"] = "Trader prices in winter (same format). Also applies to the season's extra items",
            ["TraderStockSpring"] = "Extra items for sale in spring: Trader:Item=price xAmount @globalkey (amount and key are optional). Trader: Haldor, Hildir or BogWitch. E.g.: Haldor:Honey=20x5",
            ["TraderStockSummer"] = "Extra items for sale in summer (same format)",
            ["TraderStockFall"] = "Extra items for sale in fall (same format)",
            ["TraderStockWinter"] = "Extra items for sale in winter (same format). The final price goes through TraderPriceWinter (honey 20 x2 = 40)",
            ["Hurricanes"] = "Hurricanes roaming the ocean (far from the coast, not in the Ashlands/Deep North seas). They pull ships toward the center (you can escape with full sail) and in the eye they damage the ship and whoever is on board. Everyone sees the same hurricane in the same place",
            ["HurricaneCount"] = "How many hurricanes at the same time in the world's ocean, far apart from each other: spring,summer,fall,winter (0 = none)",
            ["HurricaneMinutes"] = "How long each hurricane lasts, in minutes (then it fades and another one forms somewhere else)",
            ["HurricanePull"] = "Pull strength at the center (m/s²). Full sail escapes up to about 3; more than that is hard to escape",
            ["HurricaneShipDamage"] = "Damage to the ship every 2s in the eye of the hurricane (a Karve lasts about 30s at 35)",
            ["HurricanePlayerDamage"] = "Damage to whoever is in the eye of the hurricane (on a ship or swimming), every 2s",
            ["HurricaneStormSky"] = "Near a hurricane the sky turns stormy (only for players close to it)",
            ["EventSeasons"] = "Events/raids that only happen in certain seasons. event:season+season (e.g. wolves:winter, army_eikthyr:spring+summer)",
            ["VanillaSeasonalItems"] = "The game's own seasonal items (Yule, Midsummer... recipes and pieces) are unlocked by the mod's season instead of the real-life calendar: each one in the season of its month (Dec-Feb winter, Mar-May spring, Jun-Aug summer, Sep-Nov fall). false = real-life calendar, like vanilla",
        };

        // Entradas do .cfg por nome de campo (preenchidas no Bind).
        private static readonly Dictionary<string, ConfigEntryBase> _entries = new Dictionary<string, ConfigEntryBase>();

        // ---- campos coletados (ordem estável por token) ----
        private static FieldInfo[] _fields;
        /// <summary>
        /// Reflection's GetFields does not promise declaration order, so sorting by MetadataToken
        /// gives one fixed order shared by Bind, Write, Read, SameAs and Schema. Adding a field
        /// moves the wire position of every field after it, which Schema then shows.
        /// </summary>
        private static FieldInfo[] Fields => _fields ?? (_fields = typeof(SeasonMechanics)
            .GetFields(BindingFlags.Public | BindingFlags.Instance)
            .OrderBy(f => f.MetadataToken).ToArray());

        // Fingerprint dos nomes+tipos dos campos: muda quando os campos mudam. Vai no
        // handshake e na tela de OutOfDate, pra avisar "mods diferentes" em vez de só "versão errada".
        private static int _schema;
        /// <summary>
        /// Builds a string such as "WolfPacks:Boolean;WolfChance:Single;..." from each field's name
        /// and CLR type name, then hashes it. The result is memoized in _schema.
        /// </summary>
        internal static int Schema
        {
            get
            {
                // 0 is the "not computed yet" marker, which is why a real hash of 0 is stored as 1
                // below.
                if (_schema != 0) return _schema;
                StringBuilder sb = new StringBuilder();
                foreach (FieldInfo f in Fields) sb.Append(f.Name).Append(':').Append(f.FieldType.Name).Append(';');
                // unchecked lets the multiply-and-add wrap on overflow instead of throwing when
                // the project checks arithmetic.
                unchecked
                {
                    int h = 23;
                    string s = sb.ToString();
                    // Starting from 23, a single character 'A' (65) would give 23*31+65 = 778;
                    // each further character multiplies the running value by 31 and adds its code.
                    for (int i = 0; i < s.Length; i++) h = h * 31 + s[i];
                    return _schema = h == 0 ? 1 : h;
                }
            }
        }

        // Seção do .cfg de cada campo, por prefixo/nome de campo; o que não casa com nenhuma
        // vai pra "Plants and harvest". Assim a tela de opções não vira uma coluna só.
        private static string SectionOf(string field)
        {
            // Exact names are checked first, then prefixes in a fixed order, and then the switch.
            // WolfChance and PackMax go to wolf packs, IceFloes to sea ice, and SpawnFall and
            // SpringBreed to animals.
            if (field == "SeasonTimer" || field == "EventSeasons" || field == "VanillaSeasonalItems") return "1 - General (server)";
            if (field.StartsWith("Wolf") || field.StartsWith("Pack")) return "5 - Wolf packs (server)";
            if (field.StartsWith("IceFloe")) return "4 - Sea ice (server)";
            if (field.StartsWith("Trader")) return "8 - Traders (server)";
            if (field.StartsWith("Hurricane")) return "10 - Hurricanes (server)";
            // A new field that begins with Spawn or Creature lands here automatically, with no
            // change to the switch.
            if (field.StartsWith("Spawn") || field.StartsWith("Creature") || field == "TamedFallDrop" || field == "SpringBreed") return "7 - Animals and creatures (server)";
            // Cold/heat fields share no common prefix, so they are listed one by one; a new field
            // of this kind must be added here or it falls to the default.
            switch (field)
            {
                case "NightFreeze": case "WinterChill": case "FreezeAllDay": case "FreezeDamage":
                case "HotFoodNames": case "DayFreezeNoClothes": case "WinterChillMinutes": case "ShelterNoFreeze":
                case "HotFood": case "HotFoodMinutes": case "LavaHeatRadius": case "TorchHeat": case "TorchWinterDrain":
                case "WinterChillSpeed": case "SummerHeatPhases": case "LavaHeat":
                case "SummerRefresh": case "SummerRefreshMinutes": case "SummerRefreshStamina": case "SummerHeat":
                    return "3 - Cold and heat (server)";
            }
            // Anything unmatched lands here, e.g. CropSeasons, WinterNoForage, HarvestBonus,
            // PickableRegrow and BeeTime.
            return "6 - Plants and harvest (server)";
        }

        /// <summary>
        /// Must run before UpdateOldDefaults, DropMeatRules and FromConfig, because they only see
        /// fields that have an entry in _entries. Each default comes from the initializer of a
        /// fresh instance.
        /// </summary>
        internal static void Bind(ConfigFile cfg)
        {
            SeasonMechanics d = new SeasonMechanics();
            foreach (FieldInfo f in Fields)
            {
                string section = SectionOf(f.Name);
                // A field with no key in Descriptions gets an empty description; one that has a
                // key is passed through Lang.Cfg along with the field name.
                string desc = Descriptions.TryGetValue(f.Name, out string s) ? Lang.Cfg(f.Name, s) : "";
                ConfigEntryBase e;
                // Dispatches on the field's type. Anything that isn't bool, int or float takes the
                // string branch and is cast to string, so new fields must use one of these four
                // types.
                if (f.FieldType == typeof(bool)) e = cfg.Bind(section, f.Name, (bool)f.GetValue(d), desc);
                else if (f.FieldType == typeof(int)) e = cfg.Bind(section, f.Name, (int)f.GetValue(d), desc);
                else if (f.FieldType == typeof(float)) e = cfg.Bind(section, f.Name, (float)f.GetValue(d), desc);
                else e = cfg.Bind(section, f.Name, (string)f.GetValue(d), desc);
                // The indexer overwrites, so binding twice keeps the entry from the last call.
                _entries[f.Name] = e;
            }
        }

        // Configs antigas gravadas com o padrão antigo de algum campo (que nunca foi tocado na
        // config) são atualizadas pro padrão novo; o que o player mudou na mão é mantido.
        private const string OldFall = "honey:0.75, raspberry:0.75, blueberries:0.75, cloudberry:0.75, mushroom*:0.75, carrot:0.75, turnip:0.75, onion:0.75, *seeds:0.75, queensjam:0.75, boarjerky:0.75";
        /// <summary>
        /// Matched only by exact text after trimming, so a single extra space inside the saved
        /// string stops the match.
        /// </summary>
        private const string OldWinterPrice = "honey:2, raspberry:2, blueberries:2, cloudberry:2, mushroom*:2, carrot:2, turnip:2, onion:2, pukeberries:2, queensjam:1.5, boarjerky:1.5, *seeds:0";
        /// <summary>
        /// Used below as a past default of TraderStockSpring; in the current defaults these harvest
        /// items sit at the end of TraderStockWinter.
        /// </summary>
        private const string Harvest = "Haldor:Carrot=15x10@defeated_eikthyr, BogWitch:Turnip=25x10@defeated_gdking, Haldor:Onion=35x10@defeated_bonemass, Haldor:Barley=40x10@defeated_dragon, Haldor:Flax=40x10@defeated_dragon, Haldor:MushroomJotunPuffs=60x5@defeated_goblinking, Haldor:MushroomMagecap=60x5@defeated_goblinking";

        /// <summary>
        /// Each row is a field name and one earlier default of it. A field may appear in several
        /// rows, and each row is checked on its own against the saved value.
        /// </summary>
        private static readonly string[][] OldTraderDefaults = new string[][]
        {
            new[] { "TraderPriceSpring", "*seeds:0.75" },
            new[] { "TraderPriceSummer", "" },
            new[] { "TraderPriceFall", OldFall },
            new[] { "TraderPriceWinter", OldWinterPrice },
            new[] { "TraderStockSpring", "Haldor:CarrotSeeds=30x10, Haldor:TurnipSeeds=50x10@defeated_gdking, Haldor:OnionSeeds=80x10@defeated_dragon" },
            new[] { "TraderStockSpring", Harvest },
            new[] { "TraderStockWinter", "Haldor:Honey=20x5, Haldor:QueensJam=40x5@defeated_gdking, Haldor:BoarJerky=30x5@defeated_gdking, BogWitch:Raspberry=8x10, BogWitch:Blueberries=8x10, BogWitch:Mushroom=10x10, BogWitch:Cloudberry=15x10@defeated_dragon, Hildir:CapeWolf=600@defeated_bonemass" },
            new[] { "TraderStockWinter", "Haldor:Honey=20x5, Haldor:QueensJam=40x5@defeated_eikthyr, Haldor:BoarJerky=30x5, BogWitch:Raspberry=8x10, BogWitch:Blueberries=8x10@defeated_eikthyr, BogWitch:Mushroom=10x10, BogWitch:Cloudberry=15x10@defeated_dragon" },
        };

        /// <summary>
        /// Needs Bind first, and skips rows whose field has no entry. Example: a saved
        /// TraderPriceSpring of "*seeds:0.75" becomes "*seeds:0". A saved value the player edited
        /// keeps its text unless it happens to equal one of the rows.
        /// </summary>
        internal static void UpdateOldDefaults()
        {
            SeasonMechanics d = new SeasonMechanics();
            foreach (string[] pair in OldTraderDefaults)
            {
                if (!_entries.TryGetValue(pair[0], out ConfigEntryBase e)) continue;
                string val = e.BoxedValue as string;
                // Only string entries are checked, and the saved value is trimmed before the exact
                // comparison. An empty TraderPriceSummer therefore counts as the old default and
                // is replaced with "*seeds:0".
                if (val == null || val.Trim() != pair[1]) continue;
                // The new value is read by field name from a fresh instance, so it is always the
                // current initializer, whatever it is.
                e.BoxedValue = (string)typeof(SeasonMechanics).GetField(pair[0]).GetValue(d);
                Plugin.Log.LogInfo("Config: " + pair[0] + " estava no padrão antigo e foi atualizado pro novo.");
            }
        }

        // Carne saiu das regras dos animais: tira bônus carne/meat gravados em config antiga de cada
        // campo de estação, mantém o resto.
        internal static void DropMeatRules()
        {
            // Example: "Boar:dmg1.2 meat2, Deer:meat1.5" becomes "Boar:dmg1.2". Deer disappears
            // because no effect is left after the meat entry is removed.
            foreach (string field in new[] { "CreatureSpring", "CreatureSummer", "CreatureFall", "CreatureWinter" })
            {
                if (!_entries.TryGetValue(field, out ConfigEntryBase e)) continue;
                string val = e.BoxedValue as string;
                if (val == null) continue;
                List<string> defs = new List<string>();
                bool changed = false;
                foreach (string chunk in val.Split(','))
                {
                    string c = chunk.Trim();
                    int colon = c.IndexOf(':');
                    // A chunk with no colon, or with one at position 0, is kept as is (if not
                    // empty); it never counts as a change.
                    if (colon <= 0) { if (c.Length > 0) defs.Add(c); continue; }
                    List<string> effs = new List<string>();
                    // Effects may be separated by spaces, ';' or '|'. When the value is written
                    // back they are joined with single spaces.
                    foreach (string eff in c.Substring(colon + 1).Split(new[] { ' ', ';', '|' }, StringSplitOptions.RemoveEmptyEntries))
                    {
                        string low = eff.ToLowerInvariant();
                        // The prefix check works on the lowercased text, so "Meat2" and "CARNE1.5"
                        // are both removed.
                        if (low.StartsWith("carne") || low.StartsWith("meat")) changed = true;
                        else effs.Add(eff);
                    }
                    // A creature whose only effects were meat bonuses is dropped from the list
                    // rather than kept with an empty effect part.
                    if (effs.Count > 0) defs.Add(c.Substring(0, colon).Trim() + ":" + string.Join(" ", effs.ToArray()));
                }
                // The value is written back only when a meat effect was found. Otherwise the saved
                // text, with its separators and spacing, stays untouched.
                if (!changed) continue;
                // Entries are joined with ", ", so the saved text is normalized once it is
                // rewritten.
                e.BoxedValue = string.Join(", ", defs.ToArray());
                Plugin.Log.LogInfo("Config: '" + field + "' sem os bônus de carne (agora só domesticados dropam mais no outono).");
            }
        }

        /// <summary>
        /// Fields with no config entry keep their initializer values. BoxedValue already has the
        /// field's type, because Bind created the entry with that same type.
        /// </summary>
        internal static SeasonMechanics FromConfig()
        {
            SeasonMechanics d = new SeasonMechanics();
            foreach (FieldInfo f in Fields)
                if (_entries.TryGetValue(f.Name, out ConfigEntryBase e)) f.SetValue(d, e.BoxedValue);
            return d;
        }

        /// <summary>
        /// Writes exactly one value per field in Fields order, with no count or names, so the
        /// reader has to know the layout. A null string is sent as "" so the packet stays in step.
        /// </summary>
        internal void Write(ZPackage p)
        {
            foreach (FieldInfo f in Fields)
            {
                object v = f.GetValue(this);
                if (f.FieldType == typeof(bool)) p.Write((bool)v);
                else if (f.FieldType == typeof(int)) p.Write((int)v);
                else if (f.FieldType == typeof(float)) p.Write((float)v);
                else p.Write((string)v ?? "");
            }
        }

        /// <summary>
        /// Must mirror Write: same Fields order and the same per-type read. If the sender has a
        /// different field list, every value after the first difference is read into the wrong
        /// field, which Schema exists to catch.
        /// </summary>
        internal static SeasonMechanics Read(ZPackage p)
        {
            SeasonMechanics d = new SeasonMechanics();
            foreach (FieldInfo f in Fields)
            {
                if (f.FieldType == typeof(bool)) f.SetValue(d, p.ReadBool());
                else if (f.FieldType == typeof(int)) f.SetValue(d, p.ReadInt());
                else if (f.FieldType == typeof(float)) f.SetValue(d, p.ReadSingle());
                else f.SetValue(d, p.ReadString());
            }
            return d;
        }

        /// <summary>
        /// Returns false for null. Values are compared with object.Equals on the boxed values, so
        /// numbers compare by value and strings by content; the first difference stops the loop.
        /// </summary>
        internal bool SameAs(SeasonMechanics o)
        {
            if (o == null) return false;
            foreach (FieldInfo f in Fields)
                if (!object.Equals(f.GetValue(this), f.GetValue(o))) return false;
            return true;
        }

        // ---- parsers (CSV invariant), usados pelos mecanismos ----
        // Caches (resultado parseado por CSV); cada um é esvaziado quando passa de 64 entradas.
        private static readonly Dictionary<string, float[]> _fourCache = new Dictionary<string, float[]>();
        /// <summary>
        /// Stores parsed lists per exact raw string; callers receive the cached list itself, not a
        /// copy.
        /// </summary>
        private static readonly Dictionary<string, List<KeyValuePair<string, float>>> _pairsCache = new Dictionary<string, List<KeyValuePair<string, float>>>();
        private static readonly Dictionary<string, List<string>> _listCache = new Dictionary<string, List<string>>();

        // ParseFour guarda também o último valor (hot paths: CropGrowPatch a cada crescimento,
        // SetWinterPickableState a cada berry/cogumelo ao carregar área), além do cache por CSV —
        // a config de quem joga muda poucas vezes, então o conjunto de entradas é pequeno.
        private static string _lastFourKey;
        /// <summary>
        /// Holds the result for the most recent key, so repeated calls with the same string skip
        /// even the dictionary lookup.
        /// </summary>
        private static float[] _lastFour;
        /// <summary>
        /// Null is treated as the empty string, which parses to four 1s. Results are cached per raw
        /// string, and the last one is also kept in _lastFourKey/_lastFour.
        /// </summary>
        internal static float[] ParseFour(string csv)
        {
            string key = csv ?? "";
            // The key is compared by string content, so an equal string from another source still
            // hits.
            if (key == _lastFourKey && _lastFour != null) return _lastFour;
            if (!_fourCache.TryGetValue(key, out float[] r))
            {
                // The whole cache is cleared, not trimmed; a miss while it holds more than 64 keys
                // empties it before the new key is added.
                if (_fourCache.Count > 64) _fourCache.Clear();
                // The default of 1 means every slot that is missing or can't be parsed leaves
                // timing unchanged.
                _fourCache[key] = r = ParseFourRaw(key, 1f);
            }
            _lastFourKey = key; _lastFour = r;
            return r;
        }

        /// <summary>
        /// Reads at most the first four comma parts with the invariant culture, so "0.5" always
        /// uses a dot. Example: "0,1.5" gives [0.01, 1.5, 1, 1]; parts after the fourth are
        /// ignored.
        /// </summary>
        private static float[] ParseFourRaw(string csv, float def)
        {
            float[] arr = { def, def, def, def };
            string[] parts = (csv ?? "").Split(',');
            for (int i = 0; i < 4 && i < parts.Length; i++)
            {
                // Values are clamped to at least 0.01, so a 0 or a negative never produces a zero
                // or negative multiplier.
                if (float.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) arr[i] = Math.Max(0.01f, v);
            }
            return arr;
        }

        /// <summary>
        /// Same cache-and-clear rule as ParseFour, with no last-value shortcut; the list returned
        /// is shared by every caller that passes the same string.
        /// </summary>
        internal static List<KeyValuePair<string, float>> ParsePairs(string csv)
        {
            string key = csv ?? "";
            // A cache hit returns the same list instance every time.
            if (_pairsCache.TryGetValue(key, out List<KeyValuePair<string, float>> r)) return r;
            if (_pairsCache.Count > 64) _pairsCache.Clear();
            return _pairsCache[key] = ParsePairsRaw(csv);
        }

        /// <summary>
        /// Example: "Deer:1.3, Fish*:1.5, bad, :2" gives [("deer",1.3), ("fish*",1.5)]. "bad" has
        /// no colon and ":2" has an empty name, so both are skipped.
        /// </summary>
        private static List<KeyValuePair<string, float>> ParsePairsRaw(string csv)
        {
            List<KeyValuePair<string, float>> list = new List<KeyValuePair<string, float>>();
            foreach (string chunk in (csv ?? "").Split(','))
            {
                int colon = chunk.IndexOf(':');
                // A colon at index 0 means an empty name, so such chunks are skipped like those
                // with no colon.
                if (colon <= 0) continue;
                // Names are lowercased and keep any '*', so matching is left to the caller;
                // duplicate names are all kept, in input order.
                string name = chunk.Substring(0, colon).Trim().ToLowerInvariant();
                // A value that can't be parsed drops the pair; parsed values are clamped to 0 or
                // more, so 0 stays usable.
                if (float.TryParse(chunk.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v))
                    list.Add(new KeyValuePair<string, float>(name, Math.Max(0f, v)));
            }
            return list;
        }

        /// <summary>
        /// Cached the same way as ParsePairs; the list returned is shared.
        /// </summary>
        internal static List<string> ParseList(string csv)
        {
            string key = csv ?? "";
            if (_listCache.TryGetValue(key, out List<string> r)) return r;
            if (_listCache.Count > 64) _listCache.Clear();
            return _listCache[key] = ParseListRaw(csv);
        }

        /// <summary>
        /// Example: " Soup, ,Stew " gives ["soup", "stew"]; null or empty input gives an empty
        /// list.
        /// </summary>
        private static List<string> ParseListRaw(string csv)
        {
            List<string> list = new List<string>();
            foreach (string chunk in (csv ?? "").Split(','))
            {
                string x = chunk.Trim().ToLowerInvariant();
                // Empty chunks are dropped, so a trailing or doubled comma adds nothing.
                if (x.Length > 0) list.Add(x);
            }
            return list;
        }
    }
}

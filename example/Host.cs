using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace Example
{
    /// <summary>The host's part, as the loader and the game do it: loads the plugin, starts the world,
    /// runs frames and types lines into the game's console.</summary>
    public static class Host
    {
        private static GameObject _manager;

        /// <summary>Loads the plugin as the chainloader does (once per process).</summary>
        public static void LoadPlugin(string configPath)
        {
            if (_manager != null) return;
            Directory.CreateDirectory(configPath);
            Paths.ConfigPath = configPath;
            _manager = new GameObject("BepInEx_Manager");
            Chainloader.LoadPlugin(typeof(ValheimSeasons.Plugin), _manager);
        }

        /// <summary>Another plugin assembly, as the chainloader finds it in the plugins folder: each plugin in it is loaded.</summary>
        public static void LoadPlugins(string assemblyPath)
        {
            foreach (System.Type t in System.Reflection.Assembly.LoadFrom(assemblyPath).GetTypes())
                if (t.IsSubclassOf(typeof(BaseUnityPlugin)) && t.IsDefined(typeof(BepInPlugin), false))
                    Chainloader.LoadPlugin(t, _manager);
        }

        /// <summary>Loads the world and lets it run until the local player is in and the season came.</summary>
        public static void StartWorld()
        {
            World.Load();
            Engine.Run(3f);
        }

        public static void StopWorld()
        {
            World.Unload();
            Engine.Frame();
        }

        public static void UnloadPlugin()
        {
            Object.Destroy(_manager);
            Engine.Frame();
            _manager = null;
        }

        /// <summary>One line of input: a player's action, or a console line; then frames pass.</summary>
        public static void Type(string line, float seconds = 3f)
        {
            string[] w = line.Trim().Split(' ', System.StringSplitOptions.RemoveEmptyEntries);
            if (w.Length == 0) return;
            switch (w[0])
            {
                case "wait":
                    Engine.Run(float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture));
                    return;
                case "key":
                    Input.Press(System.Enum.Parse<KeyCode>(w[1], true));
                    break;
                case "language":
                    global::Localization.SetLanguage(w[1]);
                    break;
                case "interact":
                    Vector3 me = global::Player.m_localPlayer.transform.position;
                    GameObject near = null;
                    foreach (GameObject go in Object.FindObjectsByType<GameObject>(FindObjectsSortMode.None))
                        if (go.name.StartsWith(w[1]) && (go.GetComponent<global::Interactable>() != null || go.GetComponent<global::Hoverable>() != null)
                            && (near == null || Vector3.Distance(me, go.transform.position) < Vector3.Distance(me, near.transform.position)))
                            near = go;
                    if (near == null) break;
                    // What the player sees looking at it, then the use key.
                    if (near.GetComponent<global::Hoverable>() != null) System.Console.WriteLine("[Hover] " + near.GetComponent<global::Hoverable>().GetHoverText());
                    near.GetComponent<global::Interactable>()?.Interact(global::Player.m_localPlayer, false, false);
                    break;
                case "place":
                    global::Player.m_localPlayer.TryPlacePiece(global::ZNetScene.instance.GetPrefab(w[1]).GetComponent<global::Piece>());
                    break;
                case "use":
                    Use(w[1]);
                    break;
                case "unequip":
                    Player p = Player.m_localPlayer;
                    p.UnequipItem(w[1] == "chest" ? p.m_chestItem : w[1] == "legs" ? p.m_legItem : w[1] == "left" ? p.m_leftItem : p.m_rightItem);
                    break;
                case "ship":
                    // The player's ship: the one nearest to the player sets its sail.
                    Ship ship = null;
                    Vector3 at = Player.m_localPlayer.transform.position;
                    foreach (Ship s in Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
                        if (ship == null || (s.transform.position - at).sqrMagnitude < (ship.transform.position - at).sqrMagnitude) ship = s;
                    ship?.Sail(float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture));
                    break;
                default:
                    global::Console.instance.TryRunCommand(line);
                    break;
            }
            Engine.Run(seconds);
        }

        /// <summary>The player eats a food or equips an item, from the inventory or else a new one (by prefab name).</summary>
        private static void Use(string name)
        {
            Player p = Player.m_localPlayer;
            ItemDrop.ItemData item = p.GetInventory().GetAllItems().Find(i => i.m_dropPrefab != null && i.m_dropPrefab.name == name)
                ?? ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>().m_itemData.Clone();
            if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Consumable) p.EatFood(item);
            else p.EquipItem(item);
        }
    }
}

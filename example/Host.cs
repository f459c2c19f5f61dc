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
                case "ship":
                    // The player's ship: the one nearest to the player sets its sail.
                    Ship ship = null;
                    Vector3 me = Player.m_localPlayer.transform.position;
                    foreach (Ship s in Object.FindObjectsByType<Ship>(FindObjectsSortMode.None))
                        if (ship == null || (s.transform.position - me).sqrMagnitude < (ship.transform.position - me).sqrMagnitude) ship = s;
                    ship?.Sail(float.Parse(w[1], System.Globalization.CultureInfo.InvariantCulture));
                    break;
                default:
                    global::Console.instance.TryRunCommand(line);
                    break;
            }
            Engine.Run(seconds);
        }
    }
}

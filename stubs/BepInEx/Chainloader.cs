// Stand-in for the loader (BepInEx): the chainloader's plugin list and its loading of one plugin.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();

        // Registers the plugin's info, then adds it to the manager object (its constructor and Awake run).
        public static BaseUnityPlugin LoadPlugin(Type pluginType, GameObject manager)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(pluginType, typeof(BepInPlugin));
            var info = new PluginInfo { Metadata = meta, Location = pluginType.Assembly.Location };
            PluginInfos[meta.GUID] = info;
            info.Instance = (BaseUnityPlugin)manager.AddComponent(pluginType);
            return info.Instance;
        }
    }
}

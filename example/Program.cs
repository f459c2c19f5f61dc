using System.IO;

namespace Example
{
    /// <summary>Starts the plugin in the stand-in host and types each line of standard input into the
    /// game's console. Arguments: the config folder (default ./BepInEx/config), then any other plugin
    /// assemblies to load beside it.</summary>
    public static class Program
    {
        public static void Main(string[] args)
        {
            Host.LoadPlugin(Path.GetFullPath(args.Length > 0 ? args[0] : "./BepInEx/config"));
            for (int i = 1; i < args.Length; i++) Host.LoadPlugins(Path.GetFullPath(args[i]));
            Host.StartWorld();
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                System.Console.WriteLine("> " + line);
                Host.Type(line);
            }
            Host.StopWorld();
            Host.UnloadPlugin();
        }
    }
}

/*
 * Registers two console commands, "estacao" and "season", when the game's terminal initializes,
 * and sends both to one handler. The handler lowercases the first argument and matches Portuguese
 * and English aliases. It passes each subcommand to the mod's season, performance, hurricane,
 * wolf-pack or diagnostic helpers and prints the results to the calling console. Only "set" leaves
 * the client, as a routed RPC to the server peer. A static flag limits registration to the first
 * terminal initialization.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace ValheimSeasons
{
    // Chamado ao inicializar o console.
    [HarmonyPatch(typeof(Terminal), "InitTerminal")]
    internal static class Terminal_InitTerminal_Patch
    {
        /// <summary>
        /// Set on the first Postfix run and never cleared, so it holds for the rest of the process.
        /// </summary>
        private static bool _done;

        /// <summary>
        /// Harmony runs this after every Terminal.InitTerminal call. The guard makes every call
        /// after the first do nothing, so the commands are not created twice.
        /// </summary>
        private static void Postfix()
        {
            if (_done) return;
            _done = true;
            // Both command names share the same help text and the same Run handler, so the
            // Portuguese and English names behave the same.
            new Terminal.ConsoleCommand("estacao", Lang.T("cmd.help", "[info | test <season|off> | test transition <stage> | perf [textures|flowers|particles|all] | hurricane [where|off] | wolves | material | weather | set <spring|summer|fall|winter|auto>] - ValheimSeasons"),
                args => Run(args));
            new Terminal.ConsoleCommand("season", Lang.T("cmd.help", "[info | test <season|off> | test transition <stage> | perf [textures|flowers|particles|all] | hurricane [where|off] | wolves | material | weather | set <spring|summer|fall|winter|auto>] - ValheimSeasons"),
                args => Run(args));
        }

        /// <summary>
        /// Args[0] is the command name itself, so the subcommand sits at index 1 and its arguments
        /// at 2 and 3. A missing position becomes an empty string.
        /// </summary>
        private static void Run(Terminal.ConsoleEventArgs args)
        {
            string[] a = args.Args;
            // With no subcommand or with "info", the result of CanTest is passed to Describe and
            // the returned text is printed.
            if (a.Length < 2 || a[1].ToLowerInvariant() == "info")
            {
                args.Context.AddString(SeasonClient.Describe(SeasonClient.CanTest()));
                return;
            }

            string cmd = a[1].ToLowerInvariant();
            // sub keeps the case the user typed. Each branch lowercases it where needed, and "set"
            // forwards it as typed.
            string sub = a.Length > 2 ? a[2] : "";
            string third = a.Length > 3 ? a[3] : "";

            if (cmd == "teste" || cmd == "test")
            {
                string s2 = sub.ToLowerInvariant();
                if (s2 == "transicao" || s2 == "transição" || s2 == "camada" || s2 == "transition" || s2 == "stage")
                {
                    // A failed parse leaves stage at 0. For example, "season test transition abc"
                    // or a missing number calls SetTestStage(0).
                    int stage; int.TryParse(third, out stage); SeasonClient.SetTestStage(stage); return;
                }
                // "off" or no word at all calls SetTest with false, along with Season.Summer for
                // the season parameter.
                if (s2 == "off" || s2 == "")
                {
                    SeasonClient.SetTest(false, Season.Summer); return;
                }
                // Any other word goes to SeasonText.TryParse. If it does not parse, the usage line
                // is printed.
                Season tsn; if (SeasonText.TryParse(s2, out tsn)) { SeasonClient.SetTest(true, tsn); return; }
                args.Context.AddString(Lang.T("cmd.usage_test", "Usage: season test <spring|summer|fall|winter|off> | season test transition <0-stages>"));
                return;
            }
            if (cmd == "clima" || cmd == "env" || cmd == "weather")
            {
                EnvMan em = EnvMan.instance;
                if (em == null) { args.Context.AddString(Lang.T("ui.enter_world", "Enter a world first.")); return; }
                EnvSetup env = null;
                // The current environment and the active particle systems are read by reflection.
                // If the method is missing or throws, env stays null and "?" is shown. If the
                // field is missing, ps is null and "none" is shown.
                try { env = AccessTools.Method(typeof(EnvMan), "GetCurrentEnvironment")?.Invoke(em, null) as EnvSetup; } catch { }
                GameObject[] ps = AccessTools.Field(typeof(EnvMan), "m_currentPSystems")?.GetValue(em) as GameObject[];
                List<string> names = new List<string>();
                if (ps != null) foreach (GameObject p in ps) if (p != null) names.Add(p.name);
                string biome = Player.m_localPlayer != null ? Player.m_localPlayer.GetCurrentBiome().ToString() : "?";
                args.Context.AddString(Lang.F("cmd.weather", "{0} weather: {1} | biome: {2} | particles: {3}", Lang.Tag, env?.m_name ?? "?", biome, names.Count > 0 ? string.Join(", ", names.ToArray()) : Lang.T("ui.none", "none")));
                return;
            }
            if (cmd == "perf" || cmd == "desempenho")
            {
                if (Plugin.Headless) { args.Context.AddString(Lang.T("ui.client_only", "Client only.")); return; }
                // "perf" sozinho inicia a medição; "perf <grupo>" alterna um grupo.
                if (sub.Length == 0)
                {
                    // "perf" on its own passes the console context and Plugin.TickCount to the
                    // probe.
                    PerfProbe.Start(args.Context, Plugin.TickCount);
                    return;
                }
                PerfProbe.Toggle(args.Context, sub.ToLowerInvariant());
                return;
            }
            if (cmd == "material")
            {
                // Diagnóstico: descobre de que material é o piso onde o jogador está
                // e o que está à frente.
                Player player = Player.m_localPlayer;
                if (player == null) { args.Context.AddString(Lang.T("ui.enter_world", "Enter a world first.")); return; }
                Vector3 origin = player.transform.position + Vector3.up * 1.5f;
                HashSet<string> seen = new HashSet<string>();
                // o piso abaixo e o que está à frente da câmera (ou do jogador)
                Vector3[] dirs = new Vector3[] { Vector3.down, GameCamera.instance != null ? GameCamera.instance.transform.forward : player.transform.forward };
                foreach (Vector3 dir in dirs)
                {
                    RaycastHit hit;
                    // Each ray reaches 30 units, tests every layer (~0) and ignores trigger
                    // colliders. A direction that hits nothing is skipped.
                    if (!Physics.Raycast(origin, dir, out hit, 30f, ~0, QueryTriggerInteraction.Ignore)) continue;
                    // Renderers are gathered from both the parents and the children of the hit
                    // collider, so a mesh elsewhere in the hierarchy is still found. The seen set
                    // removes duplicate material names, so each name prints only once across both
                    // rays.
                    List<Renderer> renderers = new List<Renderer>(hit.collider.GetComponentsInParent<Renderer>());
                    renderers.AddRange(hit.collider.GetComponentsInChildren<Renderer>());
                    foreach (Renderer rr in renderers)
                        foreach (Material m in rr.sharedMaterials)
                            if (m != null && seen.Add(m.name))
                                args.Context.AddString(Lang.F("cmd.material", "{0} {1}: {2} -> material '{3}' | shader {4}", Lang.Tag, dir == Vector3.down ? Lang.T("cmd.below", "below") : Lang.T("cmd.ahead", "ahead"), hit.collider.name, m.name.Replace(" (Instance)", ""), m.shader != null ? m.shader.name : null));
                }
                // An empty set means neither ray reached a renderer with a non-null material.
                if (seen.Count == 0) args.Context.AddString(Lang.F("cmd.material_none", "{0} no material found (look at something or stand on it)", Lang.Tag));
                return;
            }
            if (cmd == "furacao" || cmd == "furacão" || cmd == "hurricane")
            {
                // Every hurricane subcommand, including "off" and "where", requires CanTest.
                if (!SeasonClient.CanTest()) { args.Context.AddString(Lang.F("cmd.need_dev_hurricane", "{0} You need devcommands on to call the hurricane.", Lang.Tag)); return; }
                if (sub.ToLowerInvariant() == "off") { Hurricane.Remove(); args.Context.AddString(Lang.F("cmd.hurricane_removed", "{0} test hurricane removed", Lang.Tag)); return; }
                if (sub.ToLowerInvariant() == "onde" || sub.ToLowerInvariant() == "where")
                {
                    // Where returns one string with newline separators. Each line is printed
                    // separately with the tag in front.
                    string[] lines = Hurricane.Where(Player.m_localPlayer).Split('\n');
                    foreach (string line in lines) args.Context.AddString(Lang.Tag + " " + line);
                    return;
                }
                // Any other word, or no word at all, spawns the hurricane at the local player and
                // prints the returned text.
                args.Context.AddString(Lang.Tag + " " + Hurricane.Spawn(Player.m_localPlayer));
                return;
            }
            if (cmd == "lobos" || cmd == "wolves")
            {
                if (!SeasonClient.CanTest()) { args.Context.AddString(Lang.F("cmd.need_dev_wolves", "{0} You need devcommands on to call wolves.", Lang.Tag)); return; }
                if (Player.m_localPlayer == null) { args.Context.AddString(Lang.T("ui.enter_world", "Enter a world first.")); return; }
                if (!SeasonClient.Active) { args.Context.AddString(Lang.T("ui.not_loaded", "Seasons haven't loaded yet.")); return; }
                args.Context.AddString(Lang.Tag + " " + WolfPacks.Spawn(Player.m_localPlayer, true));
                return;
            }
            if (cmd == "set")
            {
                if (sub.Length == 0) { args.Context.AddString(Lang.T("cmd.usage_set", "Usage: season set <spring|summer|fall|winter|auto>")); return; }
                // This is the only branch that reaches the server. The season word is not checked
                // here and is sent as typed.
                Send("set", sub);
                return;
            }

            // Any unrecognized subcommand falls through to here.
            args.Context.AddString(Lang.T("cmd.usage", "Usage: season [info | test <season|off> | test transition <stage> | perf | hurricane [where|off] | set <season|auto>]"));
        }

        private static void Send(string cmd, string arg)
        {
            // Without a routed RPC instance or a network instance, the message goes to
            // Console.instance rather than the calling context, and nothing is sent.
            if (ZRoutedRpc.instance == null || ZNet.instance == null)
            { Console.instance?.Print(Lang.T("ui.enter_world", "Enter a world first.")); return; }
            // The server must handle an RPC registered under this same name, which receives the
            // command and the argument in this order.
            ZRoutedRpc.instance.InvokeRoutedRPC(Compat.ServerPeerId(), "ValheimSeasons_Admin", new object[] { cmd, arg });
        }
    }
}

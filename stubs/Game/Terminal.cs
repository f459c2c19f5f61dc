// Stand-in for the game's console: commands kept by name, output lines, and the few dev commands of its own
// that a player uses to drive the world (devcommands, skiptime, tod, goto, setkey, spawn).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);

    public class ConsoleEventArgs
    {
        public string[] Args;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public string Command;
        public string Description;
        public bool IsCheat;
        public ConsoleEvent Action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command;
            Description = description;
            Action = action;
            IsCheat = isCheat;
            commands[command.ToLowerInvariant()] = this;
        }
    }

    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();
    /// <summary>Every line the consoles printed, in order.</summary>
    public static readonly List<string> Lines = new List<string>();
    /// <summary>The cheat switch (devcommands).</summary>
    public static bool m_cheat;
    private static bool s_devCommands;

    /// <summary>The game calls this when a console is set up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void InitTerminal()
    {
        if (s_devCommands) return;
        s_devCommands = true;
        Dev("devcommands", "", a =>
        {
            m_cheat = !m_cheat;
            a.Context.AddString("Dev commands: " + m_cheat);
        }, false);
        Dev("skiptime", "<seconds>", a =>
        {
            double s = a.Args.Length > 1 ? Num(a.Args[1]) : 240;
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + s);
            a.Context.AddString("Skipping " + s.ToString(CultureInfo.InvariantCulture) + "s, day " + EnvMan.instance.GetCurrentDay());
        });
        Dev("tod", "<day fraction 0-1>", a =>
        {
            double len = EnvMan.instance.m_dayLengthSec;
            ZNet.instance.SetNetTime((Math.Floor(ZNet.instance.GetTimeSeconds() / len) + Num(a.Args[1])) * len);
            a.Context.AddString("Time of day " + a.Args[1]);
        });
        Dev("goto", "<x> <z> [y]", a =>
        {
            Vector3 p = new Vector3(Num(a.Args[1]), 0f, Num(a.Args[2]));
            p.y = a.Args.Length > 3 ? Num(a.Args[3]) : Ground(p);
            Player.m_localPlayer.transform.position = p;
            a.Context.AddString("Teleported to " + p);
        });
        Dev("setkey", "<global key>", a =>
        {
            ZoneSystem.instance.SetGlobalKey(a.Args[1]);
            a.Context.AddString("Setting global key " + a.Args[1]);
        }, false);
        Dev("spawn", "<prefab> [count]", a =>
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(a.Args[1]);
            if (prefab == null)
            {
                a.Context.AddString("Missing object " + a.Args[1]);
                return;
            }
            int count = a.Args.Length > 2 ? (int)Num(a.Args[2]) : 1;
            Transform pt = Player.m_localPlayer.transform;
            for (int i = 0; i < count; i++)
            {
                float ang = i * 2f * Mathf.PI / count;
                Vector3 pos = pt.position + pt.forward * 3f + (count > 1 ? new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * 1.5f : Vector3.zero);
                pos.y = Ground(pos);
                Instantiate(prefab, pos, Quaternion.identity);
            }
            a.Context.AddString("Spawning object " + a.Args[1]);
        });
    }

    private static void Dev(string name, string usage, ConsoleEvent action, bool cheat = true)
    {
        new ConsoleCommand(name, usage, a =>
        {
            try
            {
                action(a);
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
            {
                a.Context.AddString("Usage: " + name + " " + usage);
            }
        }, cheat);
    }

    private static float Num(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    /// <summary>Ground height, or the water surface where the ground is under water.</summary>
    private static float Ground(Vector3 p)
    {
        return Mathf.Max(ZoneSystem.instance.GetGroundHeight(p), ZoneSystem.instance.m_waterLevel);
    }

    public virtual void AddString(string text)
    {
        // Writes to standard output and the static Lines list rather than to an on-screen console
        // window, as the game's Terminal does.
        System.Console.WriteLine(text);
        Lines.Add(text);
    }

    /// <summary>Host-facing: runs one typed line (the command word and its arguments).</summary>
    public void TryRunCommand(string line)
    {
        string[] args = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        if (!commands.TryGetValue(args[0].ToLowerInvariant(), out ConsoleCommand cmd))
        {
            AddString("Unknown command: " + args[0]);
            return;
        }
        if (cmd.IsCheat && !m_cheat)
        {
            AddString("Cheats are not enabled (devcommands)");
            return;
        }
        cmd.Action(new ConsoleEventArgs { Args = args, Context = this });
    }
}

public class Console : Terminal
{
    public static Console instance;

    private void Awake()
    {
        instance = this;
        InitTerminal();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    /// <summary>
    /// Always false here, even when a Console exists; in the game it reports whether the console
    /// window is open.
    /// </summary>
    public static bool IsVisible() { return false; }
    public void Print(string text) { AddString(text); }
}

public class Chat : Terminal
{
    public static Chat instance;
    /// <summary>
    /// Always false here; the game's Chat reports whether its input field has focus.
    /// </summary>
    public bool HasFocus() { return false; }
}

public class Menu : MonoBehaviour
{
    /// <summary>
    /// Always false here; the game's Menu reports whether the pause menu is shown.
    /// </summary>
    public static bool IsVisible() { return false; }
}

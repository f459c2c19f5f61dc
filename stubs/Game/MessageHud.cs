// Stand-in for the game's on-screen messages: each message is printed and kept.
using System.Collections.Generic;
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    public enum MessageType
    {
        TopLeft = 1,
        Center = 2
    }

    public static MessageHud instance;
    /// <summary>Every message shown, as "[Center] text" / "[TopLeft] text".</summary>
    public static readonly List<string> Shown = new List<string>();

    private void Awake() { instance = this; }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool insertFront = false)
    {
        string line = "[" + type + "] " + text + (amount > 0 ? " x" + amount : "");
        System.Console.WriteLine(line);
        Shown.Add(line);
    }
}

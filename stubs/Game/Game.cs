// Stand-in for the game's own types (global namespace, as the game's are). Nothing is simulated: each
// answers from state that the example host sets. The methods the plugin patches are kept from
// inlining, so a Harmony patch always runs.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Player
{
    public static Player m_localPlayer;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return true;
    }
}

public class PlayerController
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TakeInput()
    {
        return true;
    }
}

public static class ZCursor
{
    public static CursorLockMode LockState = CursorLockMode.None;
    public static bool Visible = true;

    public static void Show()
    {
        Visible = true;
    }
}

public class GameCamera
{
    /// <summary>In play the game keeps the cursor locked and hidden.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateMouseCapture()
    {
        ZCursor.LockState = CursorLockMode.Locked;
        ZCursor.Visible = false;
    }
}

/// <summary>The game's input, answering from the keys the host presses in this frame.</summary>
public static class ZInput
{
    public static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
    public static readonly HashSet<KeyCode> Up = new HashSet<KeyCode>();
    public static float Scroll;
    public static Vector2 MouseDelta;

    private static readonly Dictionary<string, KeyCode> Buttons = new Dictionary<string, KeyCode>
    {
        { "Forward", KeyCode.W }, { "Backward", KeyCode.S }, { "Left", KeyCode.A }, { "Right", KeyCode.D },
        { "Jump", KeyCode.Space }, { "Use", KeyCode.E },
    };

    /// <summary>The keys pressed this frame are released in the next one.</summary>
    public static void EndFrame()
    {
        Up.Clear();
        Up.UnionWith(Down);
        Down.Clear();
        Scroll = 0f;
        MouseDelta = Vector2.zero;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKey(KeyCode key) => Down.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key) => Down.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyUp(KeyCode key) => Up.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) => Buttons.TryGetValue(name, out KeyCode key) && Down.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) => Buttons.TryGetValue(name, out KeyCode key) && Down.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonUp(string name) => Buttons.TryGetValue(name, out KeyCode key) && Up.Contains(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetMouseScrollWheel() => Scroll;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static Vector2 GetMouseDelta() => MouseDelta;
}

/// <summary>The game's network object: null outside a world.</summary>
public class ZNet
{
    public static ZNet instance;

    public string m_worldName = "";
    public bool m_isServer;
    public bool m_isDedicated;
    /// <summary>Whether other players may join this server.</summary>
    public bool m_openServer;
    /// <summary>A client's admin rights on the server it joined.</summary>
    public bool m_admin;

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_isDedicated;
    public string GetWorldName() => m_worldName;
}

/// <summary>The game's console: registered commands, and running a typed line.</summary>
public class Terminal
{
    public delegate object ConsoleEventFailable(ConsoleEventArgs args);

    private static readonly Dictionary<string, ConsoleCommand> Commands = new Dictionary<string, ConsoleCommand>();

    public Component m_chatWindow = new Component();

    public class ConsoleEventArgs
    {
        public Terminal Context;
        public string[] Args;
    }

    public class ConsoleCommand
    {
        public readonly ConsoleEventFailable Action;

        /// <summary>Constructing a command registers it by name.</summary>
        public ConsoleCommand(string command, string description, ConsoleEventFailable action)
        {
            Action = action;
            Commands[command] = this;
        }
    }

    /// <summary>The game's terminal set-up, run when a terminal starts.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        new ConsoleCommand("help", "lists the commands", args => string.Join(", ", Commands.Keys));
    }

    /// <summary>Runs a typed line; a string answer is the console's reply, else null.</summary>
    public string TryRunCommand(string line)
    {
        string[] words = (line ?? "").Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0) return null;
        if (!Commands.TryGetValue(words[0], out ConsoleCommand command)) return "Unknown command " + words[0];
        return command.Action(new ConsoleEventArgs { Context = this, Args = words }) as string;
    }
}

public class Console : Terminal
{
    public static Console instance;

    public static bool IsVisible() => instance != null && instance.m_chatWindow.gameObject.activeSelf;
}

public class Chat : Terminal
{
    public static Chat instance;
    public bool m_focused;

    public bool HasFocus() => m_focused;
}

public static class TextInput
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class Menu
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class Minimap
{
    public static bool Open;
    public static bool IsOpen() => Open;
}

public static class InventoryGui
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

public static class StoreGui
{
    public static bool Visible;
    public static bool IsVisible() => Visible;
}

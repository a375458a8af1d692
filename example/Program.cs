// The example host. It plays BepInEx and the game, so the plugin can be started and used from the
// command line: it loads the plugins, then reads one command a line from standard input and runs
// one frame after each. See the README for the commands.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using SampleMods;
using UnityEngine;
using UnityEngine.Rendering;

namespace PeldeBex.Althing.Example
{
    /// <summary>
    /// All state is static and lives across frames: a command sets flags or fields in Run, and the
    /// Frame that follows it reads them and clears the one-shot ones.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// Plugins in load order; SendAll calls each message on them in this order.
        /// </summary>
        private static readonly List<BaseUnityPlugin> Plugins = new List<BaseUnityPlugin>();
        /// <summary>
        /// The mouse position given to every event of a pass; Aim moves it and it stays there for
        /// later frames.
        /// </summary>
        private static Vector2 _mouse;
        private static bool _probe;
        /// <summary>The text a click aims at, found in the frame's Layout pass, and which of several.</summary>
        private static string _clickText;
        /// <summary>
        /// The 1-based place among the matches for the click's text; Aim skips _clickNth - 1 of
        /// them.
        /// </summary>
        private static int _clickNth;
        private static bool _show;
        /// <summary>What the last Repaint pass drew, for texts that only Repaint draws.</summary>
        private static List<KeyValuePair<string, Rect>> _painted = new List<KeyValuePair<string, Rect>>();

        private static int Main(string[] args)
        {
            // The default is set before the arguments are read, so a --config argument replaces
            // it.
            Paths.ConfigPath = Path.Combine(Environment.CurrentDirectory, "BepInEx", "config");
            for (int i = 0; i < args.Length; i++)
            {
                // --config takes the next argument as its value and skips over it; a --config with
                // nothing after it is ignored.
                if (args[i] == "-batchmode") Application.isBatchMode = true;
                else if (args[i] == "-nographics") SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
                else if (args[i] == "--config" && i + 1 < args.Length) Paths.ConfigPath = args[++i];
            }

            // Each plugin's constructor opens its config file under Paths.ConfigPath, so the path
            // must be final before this line.
            foreach (Type type in new[] { typeof(Plugin), typeof(ExampleMod), typeof(Lanterns) }) Plugins.Add(Chainloader.Load(type));
            // Awake runs on every plugin before any plugin gets Start.
            SendAll("Awake");
            SendAll("Start");
            // The game's console, closed, and its chat; setting up the terminal is where the
            // plugin's command patch adds its command.
            Console.instance = new Console();
            Console.instance.m_chatWindow.gameObject.SetActive(false);
            Chat.instance = new Chat();
            Console.instance.InitTerminal();

            string line;
            // Input ends at end of stream or at a "quit" line, with spaces around it ignored.
            while ((line = System.Console.ReadLine()) != null && line.Trim() != "quit")
            {
                // Blank lines run no frame; every other line runs one, unknown commands included.
                if (line.Trim().Length > 0) Frame(Run(line.Trim()));
            }

            SendAll("OnDestroy");
            Out("Quit. Textures left: " + Texture2D.Alive);
            return 0;
        }

        private static void Out(string text)
        {
            System.Console.WriteLine(text);
        }

        /// <summary>
        /// SendMessage invokes through reflection, so a plugin's exception arrives wrapped; it is
        /// printed with the plugin's name and the loop goes on to the remaining plugins.
        /// </summary>
        private static void SendAll(string message)
        {
            foreach (BaseUnityPlugin plugin in Plugins)
            {
                try { plugin.SendMessage(message); }
                catch (System.Reflection.TargetInvocationException e) { Out("[Error] " + plugin.Info.Metadata.Name + ": " + e.InnerException); }
            }
        }

        /// <summary>
        /// One frame: Update, then OnGUI for Layout, each input event and Repaint. A click is aimed
        /// at where its text is in this frame's Layout pass.
        /// </summary>
        private static void Frame(List<Event> events)
        {
            // The clock moves by 0.1 seconds a frame, so ten frames make one second.
            Time.frameCount++;
            Time.unscaledTime += 0.1f;
            SendAll("Update");
            // Runs after Update and before EndFrame, while the keys, scroll and mouse delta from
            // the input command are still held.
            if (_probe) Probe();
            // Layout comes first so that GUI.Shown holds what it drew when Aim searches it.
            Pass(new Event { type = EventType.Layout });
            // Aim appends the click's MouseDown and MouseUp to this frame's events before they are
            // passed.
            if (_clickText != null) Aim(events);
            foreach (Event ev in events) Pass(ev);
            Pass(new Event { type = EventType.Repaint });
            // Pass clears GUI.Shown, so Repaint's texts are copied here for the next frame's Aim
            // to fall back on.
            _painted = GUI.Shown.ToList();
            // The keys pressed this frame become released keys for the next frame.
            ZInput.EndFrame();
            if (_show) Show();
        }

        /// <summary>An exact match first, else the first text that holds it; this frame's layout first.</summary>
        private static void Aim(List<Event> events)
        {
            // Cleared at once, so a click is aimed only once, even when nothing matches.
            string text = _clickText;
            _clickText = null;
            // For each list, exact matches come before texts that only contain the text, then the
            // first _clickNth - 1 are skipped. Example: "click 2 Save" with Layout showing "Save"
            // and "Save all" picks "Save all"; if Layout shows only "Save", its list is empty
            // after the skip and the last Repaint list is searched.
            var found = new[] { GUI.Shown, _painted }
                .Select(drawn => drawn.Where(t => t.Key == text).Concat(drawn.Where(t => t.Key != text && t.Key.Contains(text))).Skip(_clickNth - 1))
                .SelectMany(matches => matches).ToList();
            if (found.Count == 0)
            {
                Out("Nothing drawn shows \"" + text + "\".");
                return;
            }
            // Both click events take this centre as their mouse position in Pass.
            _mouse = found[0].Value.center;
            events.Add(new Event { type = EventType.MouseDown });
            events.Add(new Event { type = EventType.MouseUp });
        }

        /// <summary>What the window drew in this frame, one text a line.</summary>
        private static void Show()
        {
            _show = false;
            if (!AlthingControl.IsOpen)
            {
                Out("The window is closed.");
                return;
            }
            // The window's rect is in GUI units and m00 is taken as the scale to pixels: at scale
            // 1.5, x 100 prints as 150.
            float scale = GUI.LastMatrix.m00;
            Rect w = GUI.LastWindow;
            Out(string.Format(CultureInfo.InvariantCulture, "Window at {0:F0},{1:F0}, {2:F0} x {3:F0} on a {4} x {5} screen",
                w.x * scale, w.y * scale, w.width * scale, w.height * scale, Screen.width, Screen.height));
            // Texts that are empty are left out.
            foreach (var text in GUI.Shown.Where(t => t.Key.Length > 0)) Out("  " + text.Key);
        }

        private static void Pass(Event ev)
        {
            // rawType always mirrors type, because the host makes no other distinction.
            ev.rawType = ev.type;
            ev.mousePosition = _mouse;
            Event.current = ev;
            GUI.Shown.Clear();
            SendAll("OnGUI");
        }

        /// <summary>What the game gets in a frame with W held, the mouse wheel turned and the mouse moved.</summary>
        private static void Probe()
        {
            // One report per input command.
            _probe = false;
            new GameCamera().UpdateMouseCapture();
            // Outside a world there is no local player, so a fresh Player answers instead.
            Out("Player.TakeInput " + (Player.m_localPlayer ?? new Player()).TakeInput()
                + ", PlayerController.TakeInput " + new PlayerController().TakeInput()
                + ", GetKey(W) " + ZInput.GetKey(KeyCode.W) + ", GetButton(Forward) " + ZInput.GetButton("Forward")
                + ", scroll " + ZInput.GetMouseScrollWheel().ToString(CultureInfo.InvariantCulture)
                + ", mouse " + ZInput.GetMouseDelta().x.ToString(CultureInfo.InvariantCulture)
                + ", cursor " + ZCursor.LockState);
        }

        /// <summary>Runs one command and returns the input events it gives the next frame.</summary>
        private static List<Event> Run(string line)
        {
            var events = new List<Event>();
            int space = line.IndexOf(' ');
            // The command is the text up to the first space; rest is everything after it, trimmed,
            // and words is rest split on spaces with empty entries dropped.
            string command = space < 0 ? line : line.Substring(0, space);
            string rest = space < 0 ? "" : line.Substring(space + 1).Trim();
            string[] words = rest.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            switch (command)
            {
                case "start":
                    // "start Home host" makes an open server; "solo" makes a server nobody may
                    // join; "admin" makes a client with admin rights; any other role makes a plain
                    // client.
                    string role = words.Length > 1 ? words[1] : "solo";
                    ZNet.instance = new ZNet
                    {
                        m_worldName = words.Length > 0 ? words[0] : "World",
                        m_isServer = role == "solo" || role == "host",
                        m_openServer = role == "host",
                        m_admin = role == "admin",
                    };
                    Player.m_localPlayer = new Player();
                    Out("In world " + ZNet.instance.m_worldName + " (" + role + ").");
                    break;
                case "leave":
                    ZNet.instance = null;
                    Player.m_localPlayer = null;
                    Out("Back at the main menu.");
                    break;
                case "key":
                    // The key name is matched without regard to case, so "key f1" gives
                    // KeyCode.F1.
                    KeyCode key = (KeyCode)Enum.Parse(typeof(KeyCode), rest, true);
                    // The key is held for the game's ZInput reads and is also sent to OnGUI as a
                    // KeyDown event.
                    ZInput.Down.Add(key);
                    events.Add(new Event { type = EventType.KeyDown, keyCode = key });
                    break;
                case "click":
                    // A leading number counts only when text follows it: "click 2 Save" aims at
                    // the second "Save", while "click 2" aims at the text "2". TryParse writes 0
                    // on failure, so the value is reset to 1.
                    bool numbered = words.Length > 1 && int.TryParse(words[0], out _clickNth);
                    if (!numbered) _clickNth = 1;
                    // rest is trimmed, so words[0] starts it and cutting its length off leaves the
                    // text.
                    _clickText = numbered ? rest.Substring(words[0].Length).Trim() : rest;
                    break;
                case "type":
                    // The typed text is left in GUI.Typed, and a KeyDown event with no key
                    // delivers it.
                    GUI.Typed = rest;
                    events.Add(new Event { type = EventType.KeyDown });
                    break;
                case "console":
                    // The reply is null for an empty line or when the command's action returns
                    // something other than a string.
                    string reply = Console.instance.TryRunCommand(rest);
                    if (reply != null) Out("console: " + reply);
                    break;
                case "panel":
                    Out(rest + (Panel(rest) ? " is in front." : " is closed."));
                    break;
                case "screen":
                    Screen.width = int.Parse(words[0]);
                    Screen.height = int.Parse(words[1]);
                    break;
                case "show":
                    _show = true;
                    break;
                case "input":
                    ZInput.Down.Add(KeyCode.W);
                    ZInput.Scroll = 1f;
                    ZInput.MouseDelta = new Vector2(3f, 2f);
                    _probe = true;
                    break;
                case "mods":
                    Out(string.Join("\n", AlthingControl.ModGuids()));
                    break;
                case "keys":
                    Out(string.Join("\n", AlthingControl.SettingKeys(rest)));
                    break;
                case "get":
                    Out(AlthingControl.GetValue(words[0], words[1]) ?? "(no such setting)");
                    break;
                case "source":
                    Out(AlthingControl.GetSource(words[0], words[1]) ?? "(no such setting)");
                    break;
                case "set":
                    // The value is everything between the key and the scope, so it may hold spaces.
                    string value = words.Length > 3 ? string.Join(" ", words.Skip(2).Take(words.Length - 3)) : "";
                    // The scope is always the last word: "set mod key a b local" gives value "a b"
                    // and scope "local"; with only three words the value is "".
                    bool done = AlthingControl.RequestSet(words[0], words[1], value, words[words.Length - 1]);
                    Out((done ? "accepted: " : "refused: ") + AlthingControl.LastResult);
                    break;
                case "layout":
                    Out(string.Join("\n", AlthingControl.LayoutReport()));
                    break;
                case "canserver":
                    Out(AlthingControl.CanChangeServerSettings.ToString());
                    break;
                case "open":
                case "close":
                    // SetOpen is told whether the command was open, and IsOpen is printed back.
                    AlthingControl.SetOpen(command == "open");
                    Out(AlthingControl.IsOpen ? "open" : "closed");
                    break;
                default:
                    Out("Unknown command " + command + ".");
                    break;
            }
            return events;
        }

        /// <summary>Shows or hides one of the game's panels; true when it is now in front.</summary>
        private static bool Panel(string name)
        {
            // Each case flips its panel and returns the new state through the assignment.
            switch (name)
            {
                case "console":
                    // The console's panel is its chat window object, closed in Main when the host
                    // starts.
                    GameObject window = Console.instance.m_chatWindow.gameObject;
                    window.SetActive(!window.activeSelf);
                    return window.activeSelf;
                case "chat": return Chat.instance.m_focused = !Chat.instance.m_focused;
                case "menu": return Menu.Visible = !Menu.Visible;
                case "map": return Minimap.Open = !Minimap.Open;
                case "inventory": return InventoryGui.Visible = !InventoryGui.Visible;
                case "store": return StoreGui.Visible = !StoreGui.Visible;
                case "textinput": return TextInput.Visible = !TextInput.Visible;
                // An unknown name changes nothing and is reported as closed.
                default: return false;
            }
        }
    }
}

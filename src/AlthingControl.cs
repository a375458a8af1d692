using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PeldeBex.Core;

namespace PeldeBex.Althing
{
    // The part everything else talks to: open and close the window, ask whether
    // it is busy, and read or change a mod's settings through it.
    internal static class AlthingControl
    {
        private static bool _ready;
        private static bool _open;
        /// <summary>
        /// Starts well in the past so Blocking is false until the window has been closed once; at
        /// frame 0, 0 &lt;= -9 is false.
        /// </summary>
        private static int _closedFrame = -10;

        internal static void Init()
        {
            _ready = true;
            // The label is ignored; every reported result replaces the window's last result text.
            ModCatalog.ResultListener = (label, accepted, message) =>
                AlthingWindow.LastResultText = ViewModel.ResultText(accepted, message);
        }

        internal static void Shutdown()
        {
            // Close while still ready, so Closed runs and the close frame is recorded before the
            // listener is dropped.
            if (_open)
            {
                SetOpen(false);
            }

            _ready = false;
            ModCatalog.ResultListener = null;
            AlthingWindow.Shutdown();
        }

        internal static bool IsOpen
        {
            get { return _open; }
        }

        // The window is up, or it was closed this frame or the last one, so the
        // key that closed it is not read again by the game.
        internal static bool Blocking
        {
            get { return _open || Time.frameCount <= _closedFrame + 1; }
        }

        internal static void SetOpen(bool open)
        {
            // Setting the same state again does nothing, so Opened and Closed never run twice in a
            // row.
            if (open == _open)
            {
                return;
            }

            if (open)
            {
                // Opening is silently refused before Init or without a local player.
                if (!_ready || Player.m_localPlayer == null)
                {
                    return;
                }

                _open = true;
                AlthingWindow.Opened();
                Log.Debug("Window opened.");
            }
            else
            {
                _open = false;
                // Blocking reads this frame number. Closed at frame 100, the game is kept off
                // input through frame 101.
                _closedFrame = Time.frameCount;
                AlthingWindow.Closed();
                Log.Debug("Window closed.");
            }
        }

        internal static void Update(float now)
        {
            if (!_ready)
            {
                return;
            }

            try
            {
                // Closes the window once the local player or the network object is gone, as when
                // leaving a world.
                if (_open && (Player.m_localPlayer == null || ZNet.instance == null))
                {
                    SetOpen(false);
                    return;
                }

                KeyCode key = Plugin.Cfg.OpenKey.Value;
                if (key != KeyCode.None && AlthingInput.KeyDown(key))
                {
                    if (_open)
                    {
                        // While a text box is being typed into, only a function
                        // key is taken as the key to close with.
                        bool functionKey = key >= KeyCode.F1 && key <= KeyCode.F15;
                        // While a key binding is being captured, the open key is never taken as
                        // the close key, even a function key.
                        if (!(AlthingWindow.TextFocused && !functionKey) && !AlthingWindow.CapturingKey)
                        {
                            SetOpen(false);
                        }
                    }
                    else if (!GameUiBusy())
                    {
                        SetOpen(true);
                    }
                }

                if (_open)
                {
                    // Escape does not close the window while a key is being captured. Tick is
                    // skipped on the frame the window closes.
                    if (!AlthingWindow.CapturingKey && AlthingInput.KeyDown(KeyCode.Escape))
                    {
                        SetOpen(false);
                    }
                    else
                    {
                        AlthingWindow.Tick(now);
                    }
                }
            }
            catch (Exception e)
            {
                // Only the message is logged, and the update runs again next frame.
                Log.Warning("Althing update failed: " + e.Message);
            }
        }

        // The open key is never acted on while the console, a text input, the
        // chat, a game menu, the map, the inventory or a store is in front.
        private static bool GameUiBusy()
        {
            if (Console.IsVisible() || TextInput.IsVisible())
            {
                return true;
            }

            if (Chat.instance != null && Chat.instance.HasFocus())
            {
                return true;
            }

            return Menu.IsVisible() || Minimap.IsOpen() || InventoryGui.IsVisible() || StoreGui.IsVisible();
        }

        internal static void OnGui()
        {
            if (_ready && _open)
            {
                AlthingWindow.Draw();
            }
        }

        internal static void RegisterCommand()
        {
            try
            {
                new Terminal.ConsoleCommand("althing", "opens and closes the Althing settings window",
                    new Terminal.ConsoleEventFailable(args => RunCommand(args)));
            }
            catch (Exception e)
            {
                Log.Error("Could not add the althing command: " + e);
            }
        }

        private static object RunCommand(Terminal.ConsoleEventArgs args)
        {
            if (!_ready)
            {
                return "Althing is off.";
            }

            if (Player.m_localPlayer == null)
            {
                return "Load into a world first.";
            }

            // If opening is refused, _open stays false and the console window is left alone.
            SetOpen(!_open);
            if (_open)
            {
                // Hide the console's window so the two do not overlap.
                try
                {
                    if (args.Context != null && args.Context.m_chatWindow != null)
                    {
                        args.Context.m_chatWindow.gameObject.SetActive(false);
                    }
                }
                catch (Exception)
                {
                    // It was only tidying up the console window.
                }
            }

            // Returns true even when the window could not be opened.
            return true;
        }

        // The mods the window lists, in the same order.
        internal static string[] ModGuids()
        {
            List<ModDescription> mods = ModCatalog.Build();
            SessionDescription session = ModCatalog.Session();
            // ShowOtherMods follows Window.ShowOtherMods, as in the window's own options.
            bool showOtherMods = Plugin.Cfg == null || Plugin.Cfg.ShowOtherMods.Value;
            List<ModRow> rows = ViewModel.BuildModRows(mods, session, new ViewOptions { ShowOtherMods = showOtherMods });
            return rows.Select(r => r.Mod.Guid).ToArray();
        }

        // The setting keys one mod has, as the window names them.
        internal static string[] SettingKeys(string guid)
        {
            ModDescription mod = Find(guid);
            return mod == null ? new string[0] : mod.Settings.Select(s => s.FullKey).ToArray();
        }

        // The value of one setting as the window shows it, and null when there
        // is no such setting.
        internal static string GetValue(string guid, string key)
        {
            SettingDescription setting = FindSetting(guid, key);
            if (setting == null)
            {
                return null;
            }

            // A synced setting shows the value in effect, not the local one.
            return setting.IsSynced ? setting.EffectiveText : setting.LocalText;
        }

        // "local" for a setting that is not synced, otherwise where its value
        // comes from.
        internal static string GetSource(string guid, string key)
        {
            SettingDescription setting = FindSetting(guid, key);
            if (setting == null)
            {
                return null;
            }

            return !setting.IsSynced ? "local" : setting.SourceWord;
        }

        // Asks for a new value under the same rules as changing one in the
        // window. scope is one of world, server, local, or clearworld. The
        // outcome is also left in LastResult.
        internal static bool RequestSet(string guid, string key, string valueText, string scope)
        {
            try
            {
                SettingDescription setting = FindSetting(guid, key);
                if (setting == null)
                {
                    AlthingWindow.LastResultText = ViewModel.ResultText(false, "no such mod or setting.");
                    return false;
                }

                // A null value is sent as an empty string.
                return Apply(guid, setting, valueText ?? "", scope);
            }
            catch (Exception e)
            {
                AlthingWindow.LastResultText = ViewModel.ResultText(false, e.Message);
                return false;
            }
        }

        internal static string LastResult
        {
            get { return AlthingWindow.LastResultText; }
        }

        // The first three entries are the rows checked, the key names cut and
        // the pane width; the problems found with the window's layout follow.
        internal static string[] LayoutReport()
        {
            int rowsChecked, namesCut;
            float paneWidth;
            List<string> problems = AlthingWindow.LayoutProblems(out rowsChecked, out namesCut, out paneWidth);
            // "F0" gives the pane width in whole units, so 710.4 shows as "710".
            List<string> messages = new List<string> { rowsChecked.ToString(), namesCut.ToString(), paneWidth.ToString("F0") };
            messages.AddRange(problems);
            return messages.ToArray();
        }

        // Whether server-scoped changes are allowed right now.
        internal static bool CanChangeServerSettings
        {
            get
            {
                try
                {
                    // Build runs before Session is read, in the same order as ModGuids.
                    ModCatalog.Build();
                    return ModCatalog.Session().CanChangeServer;
                }
                catch (Exception)
                {
                    return false;
                }
            }
        }

        // Sends a change the way the window would, under the same rules, and
        // leaves what happened in LastResult. world, server, local, and
        // clearworld are the only scopes.
        internal static bool Apply(string guid, SettingDescription setting, string text, string scope)
        {
            // Null becomes "", and " World " becomes "world". An empty scope on a synced setting
            // fails the check below.
            scope = (scope ?? "").Trim().ToLowerInvariant();
            // A setting that is not synced is always set locally, whatever scope is passed, except
            // clearworld. So "world" on such a setting changes the local value.
            if (scope == "local" || !setting.IsSynced)
            {
                if (scope == "clearworld")
                {
                    AlthingWindow.LastResultText =
                        ViewModel.ResultText(false, "this setting has no world value to clear.");
                    return false;
                }

                string msg;
                bool done = ModCatalog.TrySetLocal(guid, setting.FullKey, text, out msg);
                AlthingWindow.LastResultText = ViewModel.ResultText(done, msg);
                return done;
            }

            if (scope != "world" && scope != "server" && scope != "clearworld")
            {
                AlthingWindow.LastResultText =
                    ViewModel.ResultText(false, "the scope must be world, server, local, or clearworld.");
                return false;
            }

            SyncedApi api = ModCatalog.ApiFor(guid);
            if (api == null)
            {
                AlthingWindow.LastResultText = ViewModel.ResultText(false, "this mod's settings are not available.");
                return false;
            }

            bool accepted = api.Request(setting.FullKey, text, scope);
            if (!accepted)
            {
                string[] last = api.LastResult;
                AlthingWindow.LastResultText = ViewModel.ResultText(false,
                    last != null && last.Length > 4 ? last[4] : "the request could not be sent.");
            }
            else if (ConfigApiHost.Role() == "client")
            {
                AlthingWindow.LastResultText = "Sending to the server...";
            }

            return accepted;
        }

        private static ModDescription Find(string guid)
        {
            // Rebuilds the catalog on every lookup. The guid must match exactly.
            return ModCatalog.Build().FirstOrDefault(m => m.Guid == guid);
        }

        private static SettingDescription FindSetting(string guid, string key)
        {
            ModDescription mod = Find(guid);
            if (mod == null)
            {
                return null;
            }

            // If two settings share a key, the first one is used.
            return mod.Settings.FirstOrDefault(s => s.FullKey == key);
        }
    }
}

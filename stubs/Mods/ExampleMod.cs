// A sample mod of the PeldeBex suite, standing in for one that a player has installed. It publishes
// its synced settings through the suite's shared settings API and plays the server's part in memory:
// the server defaults and each world's values live here, and a client's request is answered a frame
// later, as a server's answer would be.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SampleMods
{
    /// <summary>
    /// Awake binds the settings, keeps the shared ones in a map under "Section.Key", and stores a
    /// table of delegates in the AppDomain under ApiKey, so another assembly can read and change
    /// them by name without referencing this one. A Request is checked first, then either queued in
    /// _sent for Update to apply on the next frame, when ZNet says this machine is not the server,
    /// or applied at once by Change. Change writes the text into the server defaults or into the
    /// map for the current world's name, bumps the change count, and Answer keeps the outcome as
    /// the last result and calls each listener. Values puts a world value ahead of the server
    /// default, and that ahead of the local one.
    /// </summary>
    public enum Difficulty
    {
        Easy,
        Normal,
        Hard,
    }

    [BepInPlugin("com.garletor.peldebex.example", "PeldeBex Example", "0.3.0")]
    public sealed class ExampleMod : BaseUnityPlugin
    {
        /// <summary>The same string as the suite's ConfigApiContract.DataKey for this guid.</summary>
        private const string ApiKey = "PeldeBex.ConfigApi.com.garletor.peldebex.example";

        private readonly Dictionary<string, ConfigEntryBase> _published = new Dictionary<string, ConfigEntryBase>();
        private readonly Dictionary<string, string> _server = new Dictionary<string, string>();
        private readonly Dictionary<string, Dictionary<string, string>> _worlds = new Dictionary<string, Dictionary<string, string>>();
        private readonly List<Action<string, string, string, bool, string>> _listeners = new List<Action<string, string, string, bool, string>>();
        private readonly List<string[]> _sent = new List<string[]>();
        private string[] _last;
        private int _changes;
        private bool _active;

        private void Awake()
        {
            ConfigEntry<bool> enabled = Config.Bind("General", "Enabled", true, "Switches the example mod on. Read when the game starts.");
            _active = enabled.Value;
            Publish(enabled);
            Publish(Config.Bind("Rules", "CarryWeight", 300,
                new ConfigDescription("How much a player can carry.", new AcceptableValueRange<int>(100, 1000))));
            Publish(Config.Bind("Rules", "DayLength", 1f,
                new ConfigDescription("The length of a day, as a multiple of the usual one.", new AcceptableValueRange<float>(0.5f, 4f))));
            Publish(Config.Bind("Rules", "Difficulty", Difficulty.Normal, "How hard the creatures hit."));
            Publish(Config.Bind("Keys", "DodgeKey", KeyCode.LeftAlt, "The key that dodges."));
            // Not published, so it stays a setting of this machine alone.
            Config.Bind("Local", "ShowHints", true, "Shows hints on screen.");

            AppDomain.CurrentDomain.SetData(ApiKey, new Dictionary<string, Delegate>
            {
                { "ApiVersion", (Func<int>)(() => 1) },
                { "Keys", (Func<string[]>)(() => _published.Keys.ToArray()) },
                { "Describe", (Func<string, string[]>)Describe },
                { "Options", (Func<string, string[]>)(key => _published.TryGetValue(key, out var e) && e.SettingType.IsEnum ? Enum.GetNames(e.SettingType) : new string[0]) },
                { "Values", (Func<string, string[]>)Values },
                { "Request", (Func<string, string, string, bool>)Request },
                { "LastResult", (Func<string[]>)(() => _last) },
                { "OnResult", (Action<Action<string, string, string, bool, string>>)(listener => _listeners.Add(listener)) },
                { "Active", (Func<bool>)(() => _active) },
                { "CanChangeServer", (Func<bool>)CanChangeServer },
                { "Connected", (Func<bool>)(() => ZNet.instance != null) },
                { "ChangeCounter", (Func<int>)(() => _changes) },
            });
        }

        private void Update()
        {
            // A client's requests come back from the server a frame after they were sent.
            string[][] answered = _sent.ToArray();
            _sent.Clear();
            foreach (string[] request in answered) Change(request[0], request[1], request[2]);
        }

        private void Publish(ConfigEntryBase entry)
        {
            _published[entry.Definition.Section + "." + entry.Definition.Key] = entry;
        }

        private string[] Describe(string key)
        {
            if (!_published.TryGetValue(key, out ConfigEntryBase entry)) return null;
            AcceptableValueBase acceptable = entry.Description.AcceptableValues;
            string min = "", max = "";
            if (acceptable != null && acceptable.GetType().Name.StartsWith("AcceptableValueRange", StringComparison.Ordinal))
            {
                min = Text(entry, acceptable.GetType().GetProperty("MinValue").GetValue(acceptable));
                max = Text(entry, acceptable.GetType().GetProperty("MaxValue").GetValue(acceptable));
            }
            return new[]
            {
                entry.SettingType.Name, Text(entry, entry.DefaultValue), entry.Description.Description,
                acceptable == null ? "" : acceptable.ToDescriptionString(), min, max,
            };
        }

        /// <summary>Local, server default, this world's value or null, effective, and where it comes from.</summary>
        private string[] Values(string key)
        {
            if (!_published.TryGetValue(key, out ConfigEntryBase entry)) return null;
            string local = entry.GetSerializedValue();
            if (ZNet.instance == null) return new[] { local, null, null, local, "local" };
            string server = _server.TryGetValue(key, out string set) ? set : local;
            World().TryGetValue(key, out string world);
            return new[] { local, server, world, world ?? server, world != null ? "world" : "server" };
        }

        private bool CanChangeServer()
        {
            ZNet net = ZNet.instance;
            return net != null && (net.IsServer() || net.m_admin);
        }

        private Dictionary<string, string> World()
        {
            string name = ZNet.instance.GetWorldName();
            if (!_worlds.TryGetValue(name, out var values)) _worlds[name] = values = new Dictionary<string, string>();
            return values;
        }

        private bool Request(string key, string valueText, string scope)
        {
            string refused = Check(key, ref valueText, scope);
            if (refused != null) return Answer(key, scope, valueText, false, refused);

            if (!ZNet.instance.IsServer())
            {
                _sent.Add(new[] { key, valueText, scope });
                _last = new[] { key, scope, valueText, "true", "sent to the server." };
                return true;
            }
            return Change(key, valueText, scope);
        }

        /// <summary>Why a request is refused, or null; a good value comes back in its file form.</summary>
        private string Check(string key, ref string valueText, string scope)
        {
            if (ZNet.instance == null) return "load a world first.";
            if (!CanChangeServer()) return "only the host or an admin may change this.";
            if (!_published.TryGetValue(key, out ConfigEntryBase entry)) return "there is no setting named " + key + ".";
            if (scope == "clearworld") return null;
            if (scope != "world" && scope != "server") return "the scope must be world, server or clearworld.";

            object value;
            try { value = TomlTypeConverter.ConvertToValue(valueText, entry.SettingType); }
            catch (Exception) { return "'" + valueText + "' is not a valid " + entry.SettingType.Name + "."; }
            AcceptableValueBase acceptable = entry.Description.AcceptableValues;
            if (acceptable != null && !acceptable.IsValid(value))
                return "'" + valueText + "' is outside what this setting allows (" + acceptable.ToDescriptionString().TrimStart('#', ' ') + ").";
            valueText = Text(entry, value);
            return null;
        }

        private bool Change(string key, string valueText, string scope)
        {
            string message;
            if (scope == "clearworld")
            {
                World().Remove(key);
                message = key + ": this world follows the server default again.";
            }
            else if (scope == "world")
            {
                World()[key] = valueText;
                message = key + " is " + valueText + " in this world.";
            }
            else
            {
                _server[key] = valueText;
                message = key + " is " + valueText + " by default on this server.";
            }
            _changes++;
            return Answer(key, scope, valueText, true, message);
        }

        private bool Answer(string key, string scope, string value, bool accepted, string message)
        {
            _last = new[] { key, scope, value, accepted ? "true" : "false", message };
            foreach (var listener in _listeners.ToArray()) listener(key, scope, value, accepted, message);
            return accepted;
        }

        private static string Text(ConfigEntryBase entry, object value)
        {
            return TomlTypeConverter.ConvertToString(value, entry.SettingType);
        }
    }
}

/*
 * Builds the settings window's picture of every loaded BepInEx plugin and its settings, and writes
 * edits back to a plugin's local config file. Build walks Chainloader.PluginInfos, looks up each
 * plugin's shared API with SyncedApi.Find, and registers a result callback on it once. Settings
 * the API offers are described from the API through DescribeSynced; all others are described from
 * the plugin's ConfigFile through DescribeLocal. The APIs found are kept in _apis, which Session,
 * ChangeCounterSum and ApiFor read, so those answers follow the most recent Build. TrySetLocal
 * converts text with TomlTypeConverter, checks it against the entry's acceptable values, sets the
 * entry and saves its file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Core = PeldeBex.Core;

namespace PeldeBex.Althing
{
    /// <summary>
    /// Which mods to show and what they offer.
    ///
    /// The plugin list comes from BepInEx.Bootstrap.Chainloader.PluginInfos. Each plugin's Config lists
    /// its settings with their descriptions and acceptable values. Settings that the mod exposes through
    /// the shared API are described by that API; the rest come from the local config.
    /// </summary>
    internal static class ModCatalog
    {
        /// <summary>
        /// Cache of each API's Describe answer, keyed "guid|Section.Key". It is filled on the first
        /// successful read and not refreshed afterwards, so later builds reuse it.
        /// </summary>
        private static readonly Dictionary<string, string[]> Described = new Dictionary<string, string[]>();
        private static readonly Dictionary<string, string[]> OptionLists = new Dictionary<string, string[]>();
        /// <summary>
        /// Enum names per type, so Enum.GetNames runs once per enum type.
        /// </summary>
        private static readonly Dictionary<Type, string[]> EnumNames = new Dictionary<Type, string[]>();
        /// <summary>
        /// Guids whose result callback is already registered. Without this, every Build or ApiFor
        /// would register another callback, and each answer would reach ResultListener once per
        /// registration.
        /// </summary>
        private static readonly HashSet<string> Hooked = new HashSet<string>();
        /// <summary>
        /// Empty until the first Build, then replaced as a whole at the end of each Build.
        /// </summary>
        private static List<SyncedApi> _apis = new List<SyncedApi>();

        /// <summary>Receives the answers the mods report for settings requests.</summary>
        internal static Action<string, bool, string> ResultListener;

        public static List<ModDescription> Build()
        {
            var result = new List<ModDescription>();
            var apis = new List<SyncedApi>();

            Dictionary<string, PluginInfo> infos;
            // If the plugin list cannot be read, the window gets an empty list instead of an
            // exception.
            try { infos = Chainloader.PluginInfos; }
            catch (Exception e)
            {
                Core.Log.Warning($"Could not list the loaded mods: {e.Message}");
                return result;
            }
            if (infos == null) return result;

            // The plugin values are copied first, so the loop does not iterate the live
            // dictionary.
            foreach (var info in infos.Values.ToList())
            {
                // A plugin that throws while being described is logged and left out. The rest are
                // still listed.
                try
                {
                    var api = SyncedApi.Find(info.Metadata.GUID);
                    // The callback is hooked before Describe, so answers arrive even if describing
                    // this plugin then throws.
                    if (api != null) { apis.Add(api); Hook(api); }

                    result.Add(Describe(info, api));
                }
                catch (Exception e)
                {
                    Core.Log.Warning($"Could not read the settings of {info?.Metadata?.GUID}: {e.Message}");
                }
            }

            // Only the APIs found in this build stay. A mod whose API has disappeared drops out of
            // Session and ChangeCounterSum.
            _apis = apis;
            return result;
        }

        public static SessionDescription Session()
        {
            var session = new SessionDescription
            {
                Role = Core.ConfigApiHost.Role(),
                WorldName = Core.ConfigApiHost.WorldName()
            };

            // When any API was found, the server can be changed if at least one API is active and
            // says so. Without APIs the role decides: solo and host give true, while client,
            // dedicated and none give false.
            session.CanChangeServer = _apis.Count > 0
                ? _apis.Any(a => a.Active && a.CanChangeServer)
                : session.Role == SessionDescription.RoleSolo || session.Role == SessionDescription.RoleHost;

            return session;
        }

        /// <summary>
        /// Adds every API's counter, with a missing counter counting as 0. A change in any mod's
        /// counter changes the sum, so a caller can compare it with the previous sum.
        /// </summary>
        public static int ChangeCounterSum()
        {
            int sum = 0;
            foreach (var api in _apis) sum += api.ChangeCounter;
            return sum;
        }

        /// <summary>
        /// Prefers the API from the last Build. Otherwise it asks the AppDomain directly and hooks
        /// the result, but it does not add it to _apis.
        /// </summary>
        public static SyncedApi ApiFor(string guid)
        {
            var found = _apis.FirstOrDefault(a => a.Guid == guid);
            if (found != null) return found;

            found = SyncedApi.Find(guid);
            if (found != null) Hook(found);
            return found;
        }

        private static void Hook(SyncedApi api)
        {
            // HashSet.Add returns false for a guid already hooked, so the callback is registered
            // at most once per guid.
            if (!Hooked.Add(api.Guid)) return;

            // The guid is copied into a local so the closure does not read the property later.
            string guid = api.Guid;
            // Answers are forwarded as "guid key", separated by a space, and the scope and value
            // are dropped. ResultListener is read when each answer arrives, so it may be set after
            // hooking.
            api.OnResult((key, scope, value, accepted, message) =>
                ResultListener?.Invoke(guid + " " + key, accepted, message));
        }

        private static ModDescription Describe(PluginInfo info, SyncedApi api)
        {
            var mod = new ModDescription
            {
                Guid = info.Metadata.GUID,
                Name = info.Metadata.Name,
                Version = info.Metadata.Version?.ToString() ?? ""
            };

            // Keys a reachable API offers. Used to keep settings the local config does not carry
            // and to tell the two halves apart.
            var syncedKeys = new HashSet<string>(StringComparer.Ordinal);
            // A mod with an API still reports its flags even when the settings come from the local
            // copy.
            if (api != null)
            {
                mod.HasSyncedApi = true;
                mod.Active = api.Active;
                mod.CanChangeServer = api.CanChangeServer;

                // On a client that is not connected the synced description is skipped and the
                // settings are shown from the local copy.
                bool offersNothing = Core.ConfigApiHost.Role() == SessionDescription.RoleClient && !api.Connected;

                // When the mod offers nothing, syncedKeys stays empty, and every entry below goes
                // through DescribeLocal.
                if (!offersNothing)
                    foreach (var key in api.Keys) syncedKeys.Add(key);
            }
            // Keys already described from the API. A synced key whose API answer fails is not
            // added here and is not shown from the local file either. The second loop tries it
            // again.
            var handled = new HashSet<string>(StringComparer.Ordinal);

            // Without a plugin instance there is no local config, so only the API's keys can be
            // listed.
            var config = info.Instance != null ? info.Instance.Config : null;
            if (config != null)
            {
                foreach (var pair in config.ToList())
                {
                    var entry = pair.Value;
                    // Uses the same "Section.Key" form as the API's keys, so the two can be
                    // compared directly.
                    string full = entry.Definition.Section + "." + entry.Definition.Key;

                    if (syncedKeys.Contains(full))
                    {
                        var described = DescribeSynced(api, full, entry.Definition.Section, entry.Definition.Key);
                        if (described != null)
                        {
                            mod.Settings.Add(described);
                            handled.Add(full);
                        }
                    }
                    else
                    {
                        mod.Settings.Add(DescribeLocal(entry));
                    }
                }
            }

            // Settings the mod only serves through the API and that are not in the local config file.
            foreach (var key in syncedKeys)
            {
                if (handled.Contains(key)) continue;
                // The key is split at its first dot. "General.Enabled" gives section "General" and
                // key "Enabled", "A.B.C" gives "A" and "B.C", and a key with no dot gets an empty
                // section.
                int dot = key.IndexOf('.');
                var described = DescribeSynced(api, key, dot < 0 ? "" : key.Substring(0, dot), dot < 0 ? key : key.Substring(dot + 1));
                if (described != null) mod.Settings.Add(described);
            }

            return mod;
        }

        private static SettingDescription DescribeSynced(SyncedApi api, string full, string section, string key)
        {
            string cacheKey = api.Guid + "|" + full;
            // Description and options are fetched only the first time for each guid and key.
            if (!Described.TryGetValue(cacheKey, out var described))
            {
                described = api.Describe(full);
                // Laid out as DescribeIndex gives it. Shorter answers drop the setting.
                if (described == null || described.Length < Core.DescribeIndex.Length) return null;
                Described[cacheKey] = described;

                // KeyCode gets the same single "KeyCode" marker that DescribeLocal uses, instead
                // of an option list from the API.
                string[] options = described[Core.DescribeIndex.TypeName] == "KeyCode"
                    ? new[] { "KeyCode" }
                    : api.Options(full);
                OptionLists[cacheKey] = options;
            }

            // Values are fetched on every call. They must hold local, server default, world
            // override, effective value and source word, in that order, at indexes 0 to 4.
            string[] values = api.Values(full);
            if (values == null || values.Length < 5) return null;
            string[] optionsNow = OptionLists[cacheKey];

            var setting = new SettingDescription
            {
                Section = section,
                Key = key,
                IsSynced = true,
                Description = described[Core.DescribeIndex.Description],
                TypeName = described[Core.DescribeIndex.TypeName],
                DefaultText = described[Core.DescribeIndex.Default],
                Options = optionsNow,
                LocalText = values[0],
                ServerDefaultText = values[1],
                WorldOverrideText = values[2],
                EffectiveText = values[3],
                SourceWord = values[4]
            };
            // The last argument is true because the API takes the value as text.
            setting.Kind = ValueRules.Classify(setting.TypeName, optionsNow.Length > 0, true);
            // A bound that does not parse leaves Min or Max null. HasRange then stays false.
            if (ValueRules.TryParseDouble(described[Core.DescribeIndex.Min], out double lowLimit)) setting.Min = lowLimit;
            if (ValueRules.TryParseDouble(described[Core.DescribeIndex.Max], out double highLimit)) setting.Max = highLimit;
            return setting;
        }

        private static SettingDescription DescribeLocal(ConfigEntryBase entry)
        {
            Type type = entry.SettingType;
            bool convertible = false;
            // If CanConvert throws, the setting is treated as not convertible.
            try { convertible = TomlTypeConverter.CanConvert(type); }
            catch (Exception) { }

            string[] options = Array.Empty<string>();
            // KeyCode is checked first, then non-flags enums, then a configured value list. Flags
            // enums get no options, because a combined value is not one of the names.
            if (type == typeof(UnityEngine.KeyCode)) options = new[] { "KeyCode" };
            else if (type.IsEnum && !type.IsDefined(typeof(FlagsAttribute), false)) options = NamesOf(type);
            else
            {
                var list = ListOptions(entry);
                if (list != null) options = list;
            }

            var setting = new SettingDescription
            {
                Section = entry.Definition.Section,
                Key = entry.Definition.Key,
                IsSynced = false,
                Description = entry.Description?.Description ?? "",
                TypeName = type.Name,
                Options = options
            };
            setting.Kind = ValueRules.Classify(type.Name, options.Length > 0, convertible);

            // An unreadable value shows as "". EffectiveText equals LocalText here, and SourceWord
            // keeps its default "local".
            setting.LocalText = SafeText(() => entry.GetSerializedValue());
            setting.EffectiveText = setting.LocalText;
            setting.DefaultText = SafeText(() => TomlTypeConverter.ConvertToString(entry.DefaultValue, type));

            var acceptable = entry.Description?.AcceptableValues;
            if (acceptable != null)
            {
                Type t = acceptable.GetType();
                // The range type is matched by the name of its generic definition, so any
                // AcceptableValueRange<T> qualifies. Its bounds are formatted with the setting's
                // type and then parsed as doubles: for the Scale setting, 0.6 and 2 become Min and
                // Max.
                if (t.IsGenericType && t.GetGenericTypeDefinition().Name.StartsWith("AcceptableValueRange", StringComparison.Ordinal))
                {
                    if (ValueRules.TryParseDouble(PropertyText(acceptable, "MinValue", type), out double lowLimit)) setting.Min = lowLimit;
                    if (ValueRules.TryParseDouble(PropertyText(acceptable, "MaxValue", type), out double highLimit)) setting.Max = highLimit;
                }
            }
            return setting;
        }

        private static string[] NamesOf(Type type)
        {
            // The names array is shared between callers through the cache.
            if (!EnumNames.TryGetValue(type, out var names)) { names = Enum.GetNames(type); EnumNames[type] = names; }
            return names;
        }

        /// <summary>Only the configured value lists have a fixed set of legal values on the local file.</summary>
        private static string[] ListOptions(ConfigEntryBase entry)
        {
            // Returns null for anything that is not an AcceptableValueList, and also when any step
            // throws. The legal values are turned into text in the list's own order.
            try
            {
                var acceptable = entry.Description?.AcceptableValues;
                if (acceptable == null) return null;

                Type type = acceptable.GetType();
                if (!type.IsGenericType || !type.GetGenericTypeDefinition().Name.StartsWith("AcceptableValueList", StringComparison.Ordinal)) return null;

                var values = type.GetProperty("AcceptableValues", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                    ?.GetValue(acceptable, null) as Array;
                if (values == null) return null;

                var names = new List<string>();
                foreach (object value in values) names.Add(TomlTypeConverter.ConvertToString(value, entry.SettingType));
                return names.ToArray();
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Returns "" when the property is missing, is null, or fails to convert.
        /// </summary>
        private static string PropertyText(object target, string name, Type type)
        {
            try
            {
                object value = target.GetType()
                    .GetProperty(name, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public)
                    ?.GetValue(target, null);
                return value == null ? "" : TomlTypeConverter.ConvertToString(value, type);
            }
            catch (Exception) { return ""; }
        }

        /// <summary>
        /// Both a null result and an exception become "".
        /// </summary>
        private static string SafeText(Func<string> read)
        {
            try { return read() ?? ""; } catch (Exception) { return ""; }
        }

        public static ConfigEntryBase FindEntry(string guid, string fullKey)
        {
            // Scans the entries one by one, matching the same "Section.Key" form that Describe
            // builds. Returns null for an unknown guid or a plugin with no instance.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out var info) || info.Instance == null) return null;

            foreach (var pair in info.Instance.Config.ToList())
                if (pair.Key.Section + "." + pair.Key.Key == fullKey) return pair.Value;
            return null;
        }

        /// <summary>
        /// Writes a setting on the local copy: it goes through the entry's own setter and then the
        /// file's Save, never a hand-made serializer.
        /// </summary>
        public static bool TrySetLocal(string guid, string fullKey, string text, out string message)
        {
            // Every path sets message. True is returned only after the setter succeeded.
            message = "";

            ConfigEntryBase entry;
            try { entry = FindEntry(guid, fullKey); }
            catch (Exception e) { message = "could not find the setting: " + e.Message; return false; }
            if (entry == null) { message = "that mod has no setting named " + fullKey + "."; return false; }

            object value;
            try { value = TomlTypeConverter.ConvertToValue(text, entry.SettingType); }
            catch (Exception) { message = "'" + text + "' is not a valid " + entry.SettingType.Name + "."; return false; }

            // Values outside the acceptable ones are refused with the setting's own description of
            // what it allows.
            var acceptable = entry.Description?.AcceptableValues;
            if (acceptable != null)
            {
                bool legal;
                // A checker that throws counts as refusing the value.
                try { legal = acceptable.IsValid(value); } catch (Exception) { legal = false; }
                if (!legal)
                {
                    // Leading "#" marks and line breaks are removed so the description fits on one
                    // line inside the parentheses: "## Allowed: A, B" becomes "Allowed: A, B".
                    string why = (acceptable.ToDescriptionString() ?? "").Trim();
                    while (why.StartsWith("#")) why = why.Substring(1).TrimStart();
                    message = "'" + text + "' is outside what this setting allows ("
                            + why.Replace('\n', ' ').Replace('\r', ' ') + ").";
                    return false;
                }
            }

            // The BoxedValue setter also runs the entry's change handlers, so an exception here
            // may come from the mod's own code.
            try { entry.BoxedValue = value; }
            catch (Exception e)
            {
                // The value may already be in memory when a later change handler throws; then it is
                // saved and only the reply reports the failure.
                bool applied = false;
                // Compares the serialized forms to tell whether the new value took hold before the
                // handler threw.
                try { applied = entry.GetSerializedValue() == TomlTypeConverter.ConvertToString(value, entry.SettingType); }
                catch (Exception) { }
                message = (applied ? "the value changed, but the mod's own handler threw "
                                   : "the mod refused it and threw ") + e.GetType().Name + ": " + e.Message;
                // An applied value is saved, yet false is still returned so that the message
                // reaches the user.
                if (applied) TrySave(entry);
                return false;
            }

            string saved = TrySave(entry);
            // The message names the file when Save worked. If there was no file or Save failed, it
            // is just "Saved".
            message = saved == null ? "Saved" : "Saved to " + saved;
            return true;
        }

        /// <summary>
        /// Returns the saved file's name, or null when there is no file or saving throws.
        /// </summary>
        private static string TrySave(ConfigEntryBase entry)
        {
            try
            {
                ConfigFile file = entry.ConfigFile;
                if (file == null) return null;
                file.Save();
                return Path.GetFileName(file.ConfigFilePath);
            }
            catch (Exception) { return null; }
        }
    }
}

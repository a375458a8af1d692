using System;
using System.Collections.Generic;
using System.Linq;

namespace PeldeBex.Althing
{
    /// <summary>How the two lists are filtered, sorted, and grouped. Pure of Unity.</summary>
    internal sealed class ViewOptions
    {
        public Scope Scope;
        public string Search = "";
        public bool ShowOtherMods = true;
    }

    /// <summary>One mod in the left list, with the read-through of its master switch.</summary>
    internal sealed class ModRow
    {
        public ModDescription Mod;
        public bool IsSuite;
        public SettingDescription MasterSwitch;
        public bool MasterOn;
        public bool MasterEditable;
        public string MasterSource = "";
        public string MasterNote = "";
    }

    /// <summary>One setting, decided against the scope it is shown for.</summary>
    internal sealed class SettingRow
    {
        public ModDescription Mod;
        public SettingDescription Setting;
        public bool Editable;
        public bool CanClearWorld;
        public bool CanReset;
        /// <summary>
        /// Joins guid and key with "|", so the same key in two mods gives two ids.
        /// </summary>
        public string Id { get { return Mod.Guid + "|" + Setting.FullKey; } }
        public string LockedReason = "";
        public string ShownText = "";
        public string SourceText = "";
    }

    internal sealed class SectionRows
    {
        public string Name = "";
        public List<SettingRow> Rows = new List<SettingRow>();
    }

    /// <summary>Everything the right pane draws, decided once per change not per repaint.</summary>
    internal sealed class PaneModel
    {
        public ModDescription Mod;
        public bool ShowScope;
        public List<SectionRows> Sections = new List<SectionRows>();
        public List<string> Notes = new List<string>();
        public int HiddenBySearch;
    }

    /// <summary>
    /// What the window shows, worked out from the game's read-only state. Pure: no Unity types,
    /// no window, so the rules the suite lives by can be tested without starting the game.
    /// </summary>
    internal static class ViewModel
    {
        public const string OtherModsNote = "Changes are written to the mod's own config file. " +
                                            "Some mods only read their settings at startup, so a change may " +
                                            "need a restart. The PeldeBex suite has only been tested with its own mods.";

        public const string ReadOnlyServerNote = "The host or an admin sets these. You see the server's values.";

        // Suite mods share this prefix in their names; the list drops it so the rest fits.
        public const string SuiteNamePrefix = "PeldeBex ";

        public static string ListName(string name, bool isSuite)
        {
            if (name == null) return "";
            // Length must exceed the prefix, so a name that is only "PeldeBex " is never cut to an
            // empty string.
            if (isSuite && name.Length > SuiteNamePrefix.Length && name.StartsWith(SuiteNamePrefix, StringComparison.Ordinal))
                return name.Substring(SuiteNamePrefix.Length);
            return name;
        }

        /// <summary>
        /// Cut a string down to the width it is drawn in, with "..." where it has to stop.
        /// IMGUI draws whatever it is given in one line, so a label is fitted here, against the
        /// same measurement the cell is drawn with, instead of left to overdraw its neighbour.
        /// A string with no spaces still cuts cleanly, mid-word, where a word boundary would not.
        /// </summary>
        public static string FitToWidth(string text, Func<string, float> measure, float width)
        {
            if (string.IsNullOrEmpty(text) || measure(text) <= width) return text ?? "";
            int low = 0;
            int high = text.Length;
            // Binary search for the longest prefix that fits with "...". Mid rounds up, so low
            // always grows or high shrinks and the loop ends. If even "..." is too wide, the
            // result is "...".
            while (low < high)
            {
                int mid = (low + high + 1) / 2;
                // TrimEnd keeps a cut from leaving a space before the dots, as in "word ...".
                if (measure(text.Substring(0, mid).TrimEnd() + "...") <= width) low = mid;
                else high = mid - 1;
            }
            return text.Substring(0, low).TrimEnd() + "...";
        }

        // The key column, so every mod's settings read with their controls in one straight
        // line down the window instead of each section starting wherever its own longest key
        // ends. One width for all of them is what makes that line; clamping it is what stops
        // one long key from pushing every mod's controls across the screen.
        public const float KeyColumnMin = 160f;
        public const float KeyColumnMax = 260f;

        /// <summary>Breathing room between the key column and the widest key in it.</summary>
        public const float ControlMargin = 4f;

        public static float KeyColumnWidth(IEnumerable<string> keys, Func<string, float> measure)
        {
            float widest = 0f;
            if (keys != null)
            {
                foreach (string key in keys)
                {
                    if (!string.IsNullOrEmpty(key)) widest = Math.Max(widest, measure(key));
                }
            }
            // Adds 8 to the widest key, then clamps: a widest key of 100 gives 160, 200 gives 208,
            // 300 gives 260.
            return Math.Max(KeyColumnMin, Math.Min(KeyColumnMax, widest + 8f));
        }

        // A control takes what is left, never less than this, and never more than it asked for.
        public static float ControlWidth(float paneWidth, float keyColumn, float tail, float preferred)
        {
            // Example: pane 600, key 200, tail 80 leaves 304, so a preferred width of 250 gets
            // 250. In a narrow pane the 60 floor wins even when it does not fit.
            float leftForControls = paneWidth - keyColumn - tail - 16f;
            return Math.Max(60f, Math.Min(preferred, leftForControls));
        }

        public static List<ModRow> BuildModRows(IEnumerable<ModDescription> mods, SessionDescription session, ViewOptions options)
        {
            // No tokens means no search filter.
            string[] tokens = SearchMatcher.Tokens(options.Search);
            List<ModRow> rows = new List<ModRow>();
            foreach (ModDescription mod in mods)
            {
                if (!mod.IsSuite && !options.ShowOtherMods) continue;
                if (tokens.Length > 0 && !ModMatches(mod, tokens)) continue;
                rows.Add(BuildModRow(mod, session, options.Scope));
            }
            // Suite mods first, then by name.
            return rows.OrderBy(r => r.IsSuite ? 0 : 1).ThenBy(r => r.Mod.Name ?? "", StringComparer.OrdinalIgnoreCase).ThenBy(r => r.Mod.Guid ?? "", StringComparer.Ordinal).ToList();
        }

        public static ModRow BuildModRow(ModDescription mod, SessionDescription session, Scope scope)
        {
            ModRow row = new ModRow { Mod = mod, IsSuite = mod.IsSuite };
            if (!mod.IsSuite) return row;
            row.MasterSwitch = FindMasterSwitch(mod);
            if (row.MasterSwitch == null) return row;
            // Only the text "true", in any case, reads as on. Anything else, including null, reads
            // as off.
            row.MasterOn = string.Equals(ShownText(row.MasterSwitch, scope), "true", StringComparison.OrdinalIgnoreCase);
            row.MasterSource = SourceText(row.MasterSwitch, scope);
            string locked = SyncedLockedReason(mod, session, scope);
            row.MasterEditable = locked == null;
            row.MasterNote = locked ?? "";
            return row;
        }

        public static SettingDescription FindMasterSwitch(ModDescription mod)
        {
            foreach (SettingDescription setting in mod.Settings)
            {
                // The first synced Bool whose key ends in ".Enabled", case-sensitive. With
                // several, the order of mod.Settings decides which one.
                if (setting.IsSynced && setting.Kind == ValueKind.Bool && setting.FullKey.EndsWith(".Enabled", StringComparison.Ordinal))
                {
                    return setting;
                }
            }
            return null;
        }

        private static bool ModMatches(ModDescription mod, string[] tokens)
        {
            // A mod stays listed when only one of its settings matches, so the search can lead
            // into its pane.
            if (SearchMatcher.Matches(mod.Name + " " + mod.Guid, tokens)) return true;
            return mod.Settings.Any(s => SearchMatcher.Matches(SettingText(s), tokens));
        }

        private static string SettingText(SettingDescription s)
        {
            return s.FullKey + " " + s.Description;
        }

        public static PaneModel BuildPane(ModDescription mod, SessionDescription session, ViewOptions options)
        {
            PaneModel model = new PaneModel { Mod = mod };
            List<SettingDescription> synced = mod.Settings.Where(s => s.IsSynced).ToList();
            model.ShowScope = synced.Count > 0;

            if (!mod.IsSuite) model.Notes.Add(OtherModsNote);
            if (synced.Count > 0)
            {
                // Same order as SyncedLockedReason: switched off, then rights, then no world. Only
                // the first reason gets a note.
                if (!mod.Active)
                {
                    model.Notes.Add("This mod is switched off in its own config file, so its settings cannot change until the game restarts with it on.");
                }
                else if (!session.CanChangeServer || !mod.CanChangeServer)
                {
                    model.Notes.Add(session.InWorld || session.Role == "client" ? ReadOnlyServerNote : "Load a world to change these. Until then they show the values in your config file.");
                }
                else if (options.Scope == Scope.World && !session.InWorld)
                {
                    model.Notes.Add("No world is loaded, so there is no world to set these for. Pick Server default, or load a world.");
                }
            }

            string[] tokens = SearchMatcher.Tokens(options.Search);
            // When the mod itself matches, every setting is shown. Otherwise each is filtered, and
            // the hidden ones are counted.
            bool modMatch = tokens.Length == 0 || SearchMatcher.Matches(mod.Name + " " + mod.Guid, tokens);

            List<SectionRows> sections = new List<SectionRows>();
            foreach (SettingDescription setting in mod.Settings)
            {
                if (!modMatch && !SearchMatcher.Matches(SettingText(setting), tokens))
                {
                    model.HiddenBySearch++;
                    continue;
                }
                // Sections keep the order in which their first setting appears.
                SectionRows section = sections.FirstOrDefault(s => s.Name == setting.Section);
                if (section == null)
                {
                    section = new SectionRows { Name = setting.Section };
                    sections.Add(section);
                }
                section.Rows.Add(BuildRow(mod, setting, session, options.Scope));
            }
            // OrderBy is stable, so "General" moves to the top and the rest keep first-seen order.
            model.Sections = sections.OrderBy(s => SectionRank(s.Name)).ToList();
            return model;
        }

        private static int SectionRank(string name)
        {
            return name == "General" ? 0 : 1;
        }

        public static SettingRow BuildRow(ModDescription mod, SettingDescription setting, SessionDescription session, Scope scope)
        {
            SettingRow row = new SettingRow { Mod = mod, Setting = setting };
            if (setting.IsSynced)
            {
                string locked = SyncedLockedReason(mod, session, scope);
                row.Editable = locked == null;
                row.LockedReason = locked ?? "";
                row.ShownText = ShownText(setting, scope);
                row.SourceText = SourceText(setting, scope);
                // Clearing applies only in World scope, only to an existing override, and only
                // when editable.
                row.CanClearWorld = scope == Scope.World && setting.HasWorldOverride && row.Editable;
                // Compared against the value shown, so in Server scope reset means the server
                // default differs from the default.
                row.CanReset = row.Editable && !ValueRules.SameValue(row.ShownText, setting.DefaultText);
            }
            else
            {
                // Unsynced settings skip the session and scope rules; only a ReadOnly kind locks
                // them.
                row.Editable = setting.Kind != ValueKind.ReadOnly;
                row.LockedReason = row.Editable ? "" : "This setting's type cannot be edited here.";
                row.ShownText = setting.LocalText;
                row.SourceText = mod.IsSuite ? "Your setting, this install only" : "This mod's config file";
                row.CanReset = row.Editable && !ValueRules.SameValue(setting.LocalText, setting.DefaultText);
            }
            return row;
        }

        /// <summary>
        /// Why a synced setting cannot be changed right now, or null if it can. The mod's own
        /// switch is checked first.
        /// </summary>
        public static string SyncedLockedReason(ModDescription mod, SessionDescription session, Scope scope)
        {
            // The mod's own switch wins, so a switched-off mod says so even to someone without
            // rights.
            if (!mod.Active) return "This mod is switched off in its config; restart the game with it on.";
            if (!session.CanChangeServer || !mod.CanChangeServer)
            {
                return session.Role == "none" ? "Load a world to change this." : "The host or an admin sets this.";
            }
            if (scope == Scope.World && !session.InWorld) return "No world is loaded.";
            return null;
        }

        /// <summary>
        /// Which value a synced setting shows. In the server scope it is the server default,
        /// falling back to your config file when none is known; otherwise the effective value.
        /// </summary>
        public static string ShownText(SettingDescription setting, Scope scope)
        {
            if (!setting.IsSynced) return setting.LocalText;
            // With no known server default, Server scope shows the local config value.
            if (scope == Scope.Server) return setting.ServerDefaultText ?? setting.LocalText;
            return setting.EffectiveText;
        }

        public static string SourceText(SettingDescription setting, Scope scope)
        {
            if (!setting.IsSynced) return "This mod's config file";
            // Checked before the scope, so a purely local synced setting reads the same in both
            // scopes.
            if (setting.SourceWord == "local") return "Your config file (no server involved)";
            if (scope == Scope.Server)
            {
                if (!setting.HasWorldOverride) return "Server default";
                return "Server default. This world uses " + setting.WorldOverrideText + " instead.";
            }
            if (!setting.HasWorldOverride) return "Server default";
            return "This world";
        }

        public static string StatusLine(SessionDescription session, string lastResult)
        {
            string world = session.InWorld ? "World: " + session.WorldName : "No world loaded";
            string role;
            switch (session.Role)
            {
                case "solo": role = "solo"; break;
                case "host": role = "hosting"; break;
                case "dedicated": role = "dedicated server"; break;
                case "client": role = "client"; break;
                default: role = "not in a game"; break;
            }
            string admin = session.CanChangeServer
                ? (session.Role == "client" ? "you are an admin" : "you may change server settings")
                : (session.Role == "none" ? "" : "you are not an admin");
            string line = world + "  |  " + role + (admin.Length > 0 ? "  |  " + admin : "");
            if (!string.IsNullOrEmpty(lastResult)) line += "  |  " + lastResult;
            return line;
        }

        public static string ResultText(bool accepted, string message)
        {
            if (accepted) return string.IsNullOrEmpty(message) ? "Saved" : message;
            return "Refused: " + (string.IsNullOrEmpty(message) ? "no reason given." : message);
        }
    }
}

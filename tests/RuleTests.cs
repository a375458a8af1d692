/*
 * Unit tests for pure helpers: ValueRules, which classifies a type name into a ValueKind, parses
 * and range-checks typed input, snaps slider values and compares values; SearchMatcher, which
 * splits a query into tokens; and the ViewModel functions that turn mod, setting and session
 * descriptions into list rows, panes, notes and status text. No host or process state is involved;
 * small factory methods build each input so that one test changes only the fields it cares about.
 */
using System;
using System.Globalization;
using System.Linq;
using Xunit;

namespace PeldeBex.Althing.Tests
{
    public class ValueRulesTests
    {
        [Fact]
        public void Classify_ReadOnlyBeatsOptionsAndOptionsBeatTheTypeName()
        {
            // A false third argument gives ReadOnly even when options exist, and with options a
            // String becomes Enum while a KeyCode stays KeyCode.
            Assert.Equal(ValueKind.ReadOnly, ValueRules.Classify("String", true, false));
            Assert.Equal(ValueKind.Enum, ValueRules.Classify("String", true));
            Assert.Equal(ValueKind.KeyCode, ValueRules.Classify("KeyCode", true));
            // Without options the type name decides: every integer width is Int, Decimal is Float,
            // and an unknown name such as Color falls back to Text.
            Assert.Equal(ValueKind.Int, ValueRules.Classify("UInt16", false));
            Assert.Equal(ValueKind.Float, ValueRules.Classify("Decimal", false));
            Assert.Equal(ValueKind.Bool, ValueRules.Classify("Boolean", false));
            Assert.Equal(ValueKind.Text, ValueRules.Classify("Color", false));
        }

        [Fact]
        public void TryParseInt_RefusesFractionsAndChecksTheRange()
        {
            // "5.0" is refused even though its value is whole; null bounds mean no range check.
            Assert.False(ValueRules.TryParseInt("5.0", null, null, out _, out string error));
            Assert.Equal("Enter a whole number.", error);
            Assert.False(ValueRules.TryParseInt("-3", 0, 10, out _, out error));
            Assert.Equal("The smallest allowed is 0.", error);
            Assert.False(ValueRules.TryParseInt("11", 0, 10, out _, out error));
            Assert.Equal("The largest allowed is 10.", error);
            // Surrounding spaces are trimmed before parsing.
            Assert.True(ValueRules.TryParseInt(" 7 ", 0, 10, out long value, out _));
            Assert.Equal(7, value);
        }

        [Fact]
        public void TryParseFloat_TakesOnlyAFiniteNumberWithADot()
        {
            // A comma decimal is refused whatever the current culture; NaN is refused as not
            // finite.
            Assert.False(ValueRules.TryParseFloat("0,5", null, null, out _, out string error));
            Assert.Equal("Enter a number, with a dot for decimals.", error);
            Assert.False(ValueRules.TryParseFloat("NaN", null, null, out _, out _));
            Assert.False(ValueRules.TryParseFloat("2.5", 0, 2, out _, out error));
            Assert.Equal("The largest allowed is 2.", error);
            Assert.True(ValueRules.TryParseFloat("0.5", 0, 2, out double value, out _));
            Assert.Equal(0.5, value);
        }

        [Fact]
        public void SliderValue_SnapsToAStepFromTheRange()
        {
            // The step follows the range width: 0..2 snaps 1.2345 to 1.23 and 0..50 snaps 12.34 to
            // 12.3. With the last argument true, 2.5 stays at the top of 0..2.5 and -4 is clamped
            // to 0.
            Assert.Equal(1.23, ValueRules.SliderValue(1.2345, 0, 2, false));
            Assert.Equal(12.3, ValueRules.SliderValue(12.34, 0, 50, false));
            Assert.Equal(2.5, ValueRules.SliderValue(2.5, 0, 2.5, true));
            Assert.Equal(0, ValueRules.SliderValue(-4, 0, 2, true));
            // A zero-width range gets a step of 1; Step(5000) is compared to 10 within 9 decimal
            // places because it comes from a floating computation.
            Assert.Equal(1, ValueRules.Step(0));
            Assert.Equal(10, ValueRules.Step(5000), 9);
        }

        [Fact]
        public void SameValue_ComparesNumbersByValueAndOnlyBooleansWithoutCase()
        {
            // "50" equals "50.0" as numbers, boolean text ignores case, other text does not, and
            // null never matches a value.
            Assert.True(ValueRules.SameValue("50", "50.0"));
            Assert.True(ValueRules.SameValue("True", "true"));
            Assert.False(ValueRules.SameValue("Abc", "abc"));
            Assert.False(ValueRules.SameValue("1", null));
        }
    }

    public class SearchMatcherTests
    {
        [Fact]
        public void Matches_NeedsEveryTokenAnywhereInAnyOrder()
        {
            // Tokens lowercases, splits on any whitespace including tabs, and drops empty parts,
            // so a blank query gives no tokens.
            Assert.Equal(new[] { "carry", "weight" }, SearchMatcher.Tokens("  Carry\tWEIGHT "));
            Assert.Empty(SearchMatcher.Tokens(" "));
            Assert.True(SearchMatcher.Matches("Rules.CarryWeight How much", "weight carry"));
            Assert.False(SearchMatcher.Matches("Rules.CarryWeight How much", "weight speed"));
            // Empty text cannot hold a token, yet a blank query matches anything because it has no
            // tokens to require.
            Assert.False(SearchMatcher.Matches("", "x"));
            Assert.True(SearchMatcher.Matches("", " "));
        }

        [Fact]
        public void Matches_LowersInTheInvariantCulture()
        {
            CultureInfo prior = CultureInfo.CurrentCulture;
            // Under tr-TR, ordinary lowercasing turns "I" into a dotless i, so "ID" would not
            // match "id"; the finally block restores the culture for the other tests.
            CultureInfo.CurrentCulture = new CultureInfo("tr-TR");
            try
            {
                Assert.True(SearchMatcher.Matches("Player id", "ID"));
            }
            finally
            {
                CultureInfo.CurrentCulture = prior;
            }
        }
    }

    public class ViewModelTests
    {
        private static ModDescription Mod(string guid, string name, params SettingDescription[] settings)
        {
            return new ModDescription { Guid = guid, Name = name, Settings = settings.ToList() };
        }

        /// <summary>
        /// DefaultText is fixed at "1" and value fills the local, effective and server-default
        /// texts together; tests that need them to differ overwrite fields afterwards.
        /// </summary>
        private static SettingDescription Setting(string section, string key, bool synced = false, ValueKind kind = ValueKind.Int, string value = "1")
        {
            return new SettingDescription
            {
                Section = section, Key = key, IsSynced = synced, Kind = kind, DefaultText = "1",
                LocalText = value, EffectiveText = value, ServerDefaultText = value, SourceWord = synced ? "server" : "local",
            };
        }

        private static SessionDescription Session(string role, string world = "Midgard", bool canChange = true)
        {
            return new SessionDescription { Role = role, WorldName = world, CanChangeServer = canChange };
        }

        /// <summary>
        /// Guids starting with this prefix count as suite mods, which are listed first.
        /// </summary>
        private const string Suite = ModDescription.SuitePrefix;

        [Fact]
        public void BuildModRows_PutsSuiteModsFirstAndFilters()
        {
            var mods = new[]
            {
                Mod("com.x.alpha", "Alpha", Setting("World", "Gravity")),
                Mod(Suite + "zed", "PeldeBex Zed"),
                Mod(Suite + "arc", "PeldeBex Arc"),
            };

            // Suite mods come first sorted by name, so Arc precedes Zed despite input order;
            // hiding other mods leaves 2; "gravity" finds Alpha through its setting key, not its
            // name.
            Assert.Equal(new[] { "PeldeBex Arc", "PeldeBex Zed", "Alpha" },
                ViewModel.BuildModRows(mods, Session("solo"), new ViewOptions()).Select(r => r.Mod.Name));
            Assert.Equal(2, ViewModel.BuildModRows(mods, Session("solo"), new ViewOptions { ShowOtherMods = false }).Count);
            Assert.Equal(new[] { "Alpha" },
                ViewModel.BuildModRows(mods, Session("solo"), new ViewOptions { Search = "gravity" }).Select(r => r.Mod.Name));
        }

        [Fact]
        public void BuildModRow_ReadsOnlyASyncedEnabledSwitch()
        {
            // Enabled reads True locally but false as the server default, so the shown state
            // depends on the scope asked for.
            SettingDescription enabled = Setting("General", "Enabled", true, ValueKind.Bool, "True");
            enabled.ServerDefaultText = "false";
            ModRow row = ViewModel.BuildModRow(Mod(Suite + "a", "A", enabled), Session("solo"), Scope.World);
            ModRow server = ViewModel.BuildModRow(Mod(Suite + "a", "A", enabled), Session("solo"), Scope.Server);
            ModRow locked = ViewModel.BuildModRow(Mod(Suite + "a", "A", enabled), Session("client", canChange: false), Scope.World);
            ModRow local = ViewModel.BuildModRow(Mod(Suite + "b", "B", Setting("General", "Enabled", false, ValueKind.Bool)), Session("solo"), Scope.World);

            // World scope reads True and is editable; Server scope reads the false default; a
            // client without rights gets a locked switch with its note; a non-synced
            // General.Enabled yields no master switch at all.
            Assert.True(row.MasterOn && row.MasterEditable);
            Assert.False(server.MasterOn);
            Assert.False(locked.MasterEditable);
            Assert.Equal("The host or an admin sets this.", locked.MasterNote);
            Assert.Null(local.MasterSwitch);
        }

        [Fact]
        public void BuildPane_NotesOnlyTheFirstReason()
        {
            var off = Mod(Suite + "a", "A", Setting("General", "Speed", true));
            off.Active = false;
            var on = Mod(Suite + "a", "A", Setting("General", "Speed", true));
            var options = new ViewOptions();

            // Only one note is kept, checked in this order: not a suite mod, mod switched off,
            // read-only for a client without rights, no session, no world name.
            Assert.Equal(new[] { ViewModel.OtherModsNote }, ViewModel.BuildPane(Mod("com.x", "X", Setting("A", "B")), Session("solo"), options).Notes);
            Assert.StartsWith("This mod is switched off", ViewModel.BuildPane(off, Session("client", canChange: false), options).Notes.Single());
            Assert.Equal(ViewModel.ReadOnlyServerNote, ViewModel.BuildPane(on, Session("client", canChange: false), options).Notes.Single());
            Assert.StartsWith("Load a world", ViewModel.BuildPane(on, Session("none", "", false), options).Notes.Single());
            Assert.StartsWith("No world is loaded", ViewModel.BuildPane(on, Session("solo", ""), options).Notes.Single());
            // The same worldless session in Server scope needs no note.
            Assert.Empty(ViewModel.BuildPane(on, Session("solo", ""), new ViewOptions { Scope = Scope.Server }).Notes);
        }

        [Fact]
        public void BuildPane_PutsGeneralFirstAndCountsWhatTheSearchHides()
        {
            // Settings are given out of order (Rules, Keys, General, Rules) to test that sections
            // are regrouped.
            var mod = Mod(Suite + "a", "PeldeBex A", Setting("Rules", "Speed"), Setting("Keys", "Jump"), Setting("General", "Enabled"), Setting("Rules", "Jumps"));

            PaneModel pane = ViewModel.BuildPane(mod, Session("solo"), new ViewOptions());
            PaneModel searched = ViewModel.BuildPane(mod, Session("solo"), new ViewOptions { Search = "jump" });

            // General goes first; the other sections follow the position of their first shown
            // setting, with rows in input order.
            Assert.Equal(new[] { "General", "Rules", "Keys" }, pane.Sections.Select(s => s.Name));
            Assert.Equal(new[] { "Speed", "Jumps" }, pane.Sections[1].Rows.Select(r => r.Setting.Key));
            // Searching "jump" hides Speed and Enabled, a count of 2, and Keys (Jump, second) now
            // comes before Rules (Jumps, fourth).
            Assert.Equal(2, searched.HiddenBySearch);
            Assert.Equal(new[] { "Keys", "Rules" }, searched.Sections.Select(s => s.Name));
            // "peldebex" matches the mod's own name, so no setting is hidden.
            Assert.Equal(0, ViewModel.BuildPane(mod, Session("solo"), new ViewOptions { Search = "peldebex" }).HiddenBySearch);
        }

        [Fact]
        public void BuildRow_ShowsTheValueAndSourceOfItsScope()
        {
            SettingDescription s = Setting("Rules", "Speed", true, value: "5");
            s.ServerDefaultText = "3";
            s.WorldOverrideText = "5";
            ModDescription mod = Mod(Suite + "a", "A", s);

            SettingRow world = ViewModel.BuildRow(mod, s, Session("solo"), Scope.World);
            SettingRow server = ViewModel.BuildRow(mod, s, Session("solo"), Scope.Server);
            mod.Active = false;
            SettingRow off = ViewModel.BuildRow(mod, s, Session("none", "", false), Scope.World);

            // World scope shows the world value 5, which can be cleared or reset; Server scope
            // shows the default 3 and mentions the world's 5.
            Assert.Equal(("5", "This world", true, true), (world.ShownText, world.SourceText, world.CanClearWorld, world.CanReset));
            Assert.Equal(("3", "Server default. This world uses 5 instead.", false), (server.ShownText, server.SourceText, server.CanClearWorld));
            // An inactive mod locks the row with the restart reason, whatever the session.
            Assert.Equal("This mod is switched off in its config; restart the game with it on.", off.LockedReason);
            Assert.False(off.Editable || off.CanReset);

            s.ServerDefaultText = null;
            s.SourceWord = "local";
            // With no server default, Server scope falls back to LocalText.
            Assert.Equal("1", ViewModel.ShownText(new SettingDescription { IsSynced = true, LocalText = "1", ServerDefaultText = null }, Scope.Server));
            // SourceWord "local" gives the config-file label even when Server scope is asked for.
            Assert.Equal("Your config file (no server involved)", ViewModel.SourceText(s, Scope.Server));
            SettingRow readOnly = ViewModel.BuildRow(Mod("com.x", "X"), Setting("A", "B", kind: ValueKind.ReadOnly), Session("solo"), Scope.World);
            Assert.Equal(("This setting's type cannot be edited here.", "This mod's config file"), (readOnly.LockedReason, readOnly.SourceText));
        }

        [Fact]
        public void StatusLine_NamesTheWorldTheRoleAndTheRights()
        {
            // The result text is appended after another separator; an empty or null result adds
            // nothing.
            Assert.Equal("World: Midgard  |  hosting  |  you may change server settings  |  Saved",
                ViewModel.StatusLine(Session("host"), "Saved"));
            Assert.Equal("World: Midgard  |  client  |  you are an admin", ViewModel.StatusLine(Session("client"), ""));
            Assert.Equal("World: Midgard  |  client  |  you are not an admin", ViewModel.StatusLine(Session("client", canChange: false), null));
            Assert.Equal("No world loaded  |  not in a game", ViewModel.StatusLine(Session("none", "", false), ""));
            // An empty refusal reason is replaced with "no reason given.".
            Assert.Equal("Refused: no reason given.", ViewModel.ResultText(false, ""));
        }

        [Fact]
        public void FitToWidth_CutsWithDotsAndListNameDropsTheSuitePrefix()
        {
            // Each character counts as one unit of width.
            Func<string, float> length = t => t.Length;

            // "hello world" at width 8 becomes five characters plus "..."; at width 2 only "..."
            // remains, even though it is wider than 2.
            Assert.Equal("hello...", ViewModel.FitToWidth("hello world", length, 8));
            Assert.Equal("...", ViewModel.FitToWidth("hello world", length, 2));
            Assert.Equal("hello", ViewModel.FitToWidth("hello", length, 8));
            Assert.Equal("Example", ViewModel.ListName("PeldeBex Example", true));
            // The suite prefix is dropped only when the second argument is true and text follows
            // it.
            Assert.Equal("PeldeBex ", ViewModel.ListName("PeldeBex ", true));
            Assert.Equal("PeldeBex Example", ViewModel.ListName("PeldeBex Example", false));
        }
    }
}

/*
 * End-to-end tests drive a HostRun through scripted text commands, such as keys, clicks, typing,
 * entering or leaving a world and config sets, and assert on the lines it prints. Each test builds
 * a fresh host, may seed a config file with WithConfig before running, runs the script in order,
 * and then checks either whole output lines or the groups HostRun.Shows returns, indexed in the
 * order the show commands ran. Command order matters: most window actions are expected to work
 * only after "start Midgard", and several checks depend on an earlier toggle or edit.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Xunit;

namespace PeldeBex.Althing.Tests
{
    /// <summary>One test a job of the plugin, each driving the example host as a player would.</summary>
    public class JobTests
    {
        /// <summary>
        /// Holds two commands in one string, so every test here passes it through Lines, which
        /// splits it at the newline before Run receives it.
        /// </summary>
        private const string OpenExample = "key F6\nclick Example";

        /// <summary>
        /// Splits each argument at '\n' and keeps the argument order, so OpenExample becomes "key
        /// F6" and "click Example"; an argument without a newline passes through as one entry.
        /// </summary>
        private static List<string> Lines(params string[] commands) => commands.SelectMany(c => c.Split('\n')).ToList();

        [Fact]
        public void Load_WritesTheConfigFileAndAddsTheCommand()
        {
            // The host is kept in a variable because its ConfigFile path is read after the run.
            var host = new HostRun();
            // The script never enters a world, so any window or world output is absent and the
            // checks see only load-time lines and the console help listing.
            List<string> output = host.Run("console help");

            Assert.Contains("[Info] PeldeBex Althing: PeldeBex Althing 1.0.0 loaded. Open it with F6 in a world.", output);
            Assert.Contains(output, l => l.StartsWith("console: ") && l.Contains("althing"));
            // The file must exist with every default written even though the window was never
            // opened; each expected line below is one key with its default value.
            string file = File.ReadAllText(host.ConfigFile(HostRun.Althing));
            foreach (string line in new[] { "Enabled = true", "DebugLogging = false", "OpenKey = F6", "Scale = 1", "ShowOtherMods = true" })
                Assert.Contains(line, file);
        }

        [Fact]
        public void MasterSwitch_Off_LeavesNoWindowCommandOrPatches()
        {
            // Enabled = false is written before Run, so the plugin already reads it when it loads.
            List<string> output = new HostRun().WithConfig(HostRun.Althing, "[General]\nEnabled = false\n")
                .Run("start Midgard", "key F6", "show", "open", "console althing");

            Assert.Contains("[Info] PeldeBex Althing: Disabled in config. No patches, no command, no window.", output);
            // The one show lists nothing, so F6 and the "open" call drew no window.
            Assert.Empty(HostRun.Shows(output).Single());
            Assert.Contains("closed", output);
            Assert.Contains("console: Unknown command althing", output);
        }

        [Fact]
        public void Headless_DoesNothing()
        {
            // "-nographics" is passed as a launch argument ahead of the commands, which is the
            // headless case.
            List<string> output = new HostRun().RunWithArgs("-nographics", "start Midgard", "key F6", "show");

            Assert.Contains("[Info] PeldeBex Althing: Headless server. Nothing to do.", output);
            // No "loaded." line may appear at all, so the headless path ends before the normal
            // load message.
            Assert.DoesNotContain(output, l => l.Contains("loaded."));
            Assert.Empty(HostRun.Shows(output).Single());
        }

        [Fact]
        public void OpenAndClose_FollowTheKeysTheWorldAndTheGamePanels()
        {
            List<string> output = new HostRun().Run(
                "key F6", "show",
                "start Midgard", "panel inventory", "key F6", "show", "panel inventory",
                "key F6", "show", "key F6", "show", "key F6", "key Escape", "show",
                "key F6", "leave", "show");

            // The six shows map as follows: F6 before any world gives nothing; F6 while the
            // inventory panel is up stays closed; after the second "panel inventory" F6 opens it;
            // F6 again closes it; Escape closes a freshly opened window; leaving the world closes
            // it too.
            Assert.Equal(new[] { false, false, true, false, false, false }, HostRun.Shows(output).Select(s => s.Count > 0));
        }

        [Fact]
        public void OpenAndClose_TextBoxesAndKeyCaptureKeepTheWindowOpen()
        {
            // The open key is moved to K first, so later "key K" lines are both the toggle and
            // ordinary typing.
            List<string> output = new HostRun().Run(
                "start Midgard", "set " + HostRun.Althing + " Keys.OpenKey K local",
                "key K", "click Search mods", "key K", "show",
                "click K", "key Escape", "show", "click K", "key K", "show", "key K", "show");

            // Shows trace as: K pressed while the search box has focus leaves the window open;
            // clicking the K capture button and pressing Escape cancels capture without closing;
            // capturing K itself keeps it open; only a plain K press with nothing focused closes
            // it.
            Assert.Equal(new[] { true, true, true, false }, HostRun.Shows(output).Select(s => s.Count > 0));
        }

        [Fact]
        public void ConsoleCommand_TogglesTheWindowAndHidesTheConsole()
        {
            // The first "console althing" runs before any world, which is where the "Load into a
            // world first." answer comes from.
            List<string> output = new HostRun().Run(
                "console althing", "start Midgard", "panel console", "console althing", "show", "panel console", "console althing", "show");

            Assert.Contains("console: Load into a world first.", output);
            // The first toggle, issued with the console in front, opens the window; the second,
            // after bringing the console back, closes it.
            Assert.Equal(new[] { true, false }, HostRun.Shows(output).Select(s => s.Count > 0));
            // The console was in front; althing hid it, so the next toggle brings it back.
            Assert.Equal(2, output.Count(l => l == "console is in front."));
        }

        [Fact]
        public void InputBlock_SilencesTheGameWhileOpenAndTheFrameAfter()
        {
            // The three probes come after opening, right after closing, and one step later, which
            // tests that the block outlasts the close by one frame.
            List<string> output = new HostRun().Run("start Midgard", "key F6", "input", "key F6", "input", "input");
            List<string> probes = output.Where(l => l.StartsWith("Player.TakeInput")).ToList();

            const string blocked = "Player.TakeInput False, PlayerController.TakeInput False, GetKey(W) False, GetButton(Forward) False, scroll 0, mouse 0, cursor None";
            // Two blocked probes, the second taken just after the window closed, then one with
            // live input, where every probe reads as it would with no window.
            Assert.Equal(new[] { blocked, blocked,
                "Player.TakeInput True, PlayerController.TakeInput True, GetKey(W) True, GetButton(Forward) True, scroll 1, mouse 3, cursor Locked" }, probes);
        }

        [Fact]
        public void ModList_GroupsSearchesSelectsAndSwitches()
        {
            // Shows in order: the full list, search "lights", search "zzz", and the list after the
            // search is cleared and other mods are hidden; "click ON" then flips Example's own
            // switch before the final get.
            List<string> output = new HostRun().Run(Lines(
                "start Midgard", OpenExample, "show", "click Search mods", "type lights", "show", "type zzz", "show", "type ",
                "set " + HostRun.Althing + " Window.ShowOtherMods false local", "show", "click ON",
                "get " + HostRun.Example + " General.Enabled").ToArray());
            List<List<string>> shows = HostRun.Shows(output);

            // The ten lines from the PELDEBEX header give the grouped layout: suite mods with
            // short names and versions, Example's ON switch, then the OTHER MODS header with
            // Lanterns, whose line ends with the selected mod's full name.
            Assert.Equal(new[] { "PELDEBEX", "Althing", "v1.0.0", "Example", "v0.3.0", "ON", "OTHER MODS", "Lanterns", "v2.1.0", "PeldeBex Example" },
                shows[0].SkipWhile(l => l != "PELDEBEX").Take(10));
            // "lights" keeps Lanterns and drops Example, so the search reaches more than the mod
            // name.
            Assert.Contains("Lanterns", shows[1]);
            Assert.DoesNotContain("Example", shows[1]);
            Assert.Contains("No mods match.", shows[2]);
            Assert.DoesNotContain("OTHER MODS", shows[3]);
            // The last non-empty line that is not the Quit line is the get answer, which shows the
            // ON click wrote false into Example's General.Enabled.
            Assert.Equal("false", output.Last(l => l.Length > 0 && !l.StartsWith("Quit")));
        }

        [Fact]
        public void ModList_MarksASuiteModSwitchedOffInItsConfig()
        {
            // Seeding Example's own config with Enabled = false is what makes the list mark it as
            // off in its config.
            List<string> output = new HostRun().WithConfig(HostRun.Example, "[General]\nEnabled = false\n")
                .Run(Lines("start Midgard", OpenExample, "show").ToArray());

            List<string> shown = HostRun.Shows(output).Single();
            Assert.Contains("v0.3.0  (off in its config)", shown);
            Assert.Contains(shown, l => l.StartsWith("This mod is switched off in its own config file"));
        }

        [Fact]
        public void SettingsPane_ShowsSectionsScopesAndNotes()
        {
            // The first show is Example's pane; the second is Lanterns under a search that matches
            // none of its settings.
            List<string> output = new HostRun().Run(Lines(
                "start Midgard", OpenExample, "show", "click Lanterns", "click Search mods", "type zzz", "show").ToArray());
            List<List<string>> shows = HostRun.Shows(output);

            List<string> example = shows[0];
            // Section order must be General, then Rules, then Local.
            Assert.True(example.IndexOf("General") < example.IndexOf("Rules") && example.IndexOf("Rules") < example.IndexOf("Local"));
            Assert.Contains("Changes go to", example);
            Assert.Contains("Server default", example);
            Assert.Contains("How much a player can carry.", example);
            // Synced settings show their scope label and default on one line, here 300 for the
            // server default.
            Assert.Contains("Server default      default: 300", example);
            Assert.Contains("Your setting, this install only      default: true", example);
            List<string> lanterns = shows[1];
            Assert.Contains(ViewModel.OtherModsNote, lanterns);
            Assert.DoesNotContain("Changes go to", lanterns);
            Assert.Contains("No settings match your search.", lanterns);
        }

        [Fact]
        public void LocalEdits_AreWrittenToTheModsFile()
        {
            var host = new HostRun();
            // The clicks edit Lanterns' switch, mode dropdown, toggle key, count and greeting in
            // turn; 50 is typed into the count first and refused before 12 is typed and applied.
            List<string> output = host.Run(
                "start Midgard", "key F6", "click Lanterns",
                "click 2 ON", "click Steady   v", "click Pulse", "click L", "key J",
                "click 4", "type 50", "key Return", "show", "type 12", "click apply",
                "click Welcome home", "type Hello there", "click apply",
                "set " + HostRun.Lanterns + " Lights.Colour Green local", "show");
            List<List<string>> shows = HostRun.Shows(output);

            // 50 is refused with the range message, while the later 12 is accepted and saved.
            Assert.Contains("The largest allowed is 20.", shows[0]);
            // EndsWith is used because the status line carries other text before the "|  Refused"
            // part; the set to Green is rejected by the entry's list of allowed values.
            Assert.EndsWith("|  Refused: 'Green' is outside what this setting allows (Acceptable values: Amber, White, Blue).", shows[1].Last());
            string file = File.ReadAllText(host.ConfigFile(HostRun.Lanterns));
            // Colour = Amber shows the refused set left the stored value as it was.
            foreach (string line in new[] { "Enabled = false", "Mode = Pulse", "ToggleKey = J", "Count = 12", "Greeting = Hello there", "Colour = Amber" })
                Assert.Contains(line, file);
        }

        [Fact]
        public void SyncedEdits_GoToTheWorldOrTheServerAndShowTheAnswer()
        {
            string set = "set " + HostRun.Example + " Rules.CarryWeight ";
            // The run edits CarryWeight in a solo world, reads its source, sets and clears values
            // through the control calls, then rejoins as admin and as a plain client to check each
            // answer.
            List<string> output = new HostRun().Run(Lines(
                "start Midgard", OpenExample, "click 300", "type 500", "key Return", "show",
                "source " + HostRun.Example + " Rules.CarryWeight", set + "700 server", set + "_ clearworld",
                "get " + HostRun.Example + " Rules.CarryWeight", "leave",
                "start Midgard admin", "key F6", set + "400 world", "show", "leave", "start Midgard client", OpenExample, "show").ToArray());
            List<List<string>> shows = HostRun.Shows(output);

            // Typing 500 and pressing Return in the field stores a world value, and the status
            // line reports it.
            Assert.EndsWith("Rules.CarryWeight is 500 in this world.", shows[0].Last());
            Assert.Contains("world", output);
            Assert.Contains("accepted: Rules.CarryWeight is 700 by default on this server.", output);
            Assert.Contains("accepted: Rules.CarryWeight: this world follows the server default again.", output);
            // After the world value is cleared, get reports the 700 server default set just
            // before.
            Assert.Contains("700", output);
            // As admin the request is only sent on, so the answer is "Sending to the server..."
            // rather than a saved value.
            Assert.Contains("accepted: Sending to the server...", output);
            Assert.EndsWith("Rules.CarryWeight is 400 in this world.", shows[1].Last());
            // The third show, as a client, carries the note that only the host or an admin may
            // change it.
            Assert.Contains("The host or an admin sets this.", shows[2]);
        }

        [Fact]
        public void StatusLine_ShowsTheSessionAndTheResultUntilATooltipReplacesIt()
        {
            List<string> output = new HostRun().Run(Lines(
                "start Midgard host", OpenExample, "show", "click ON", "show").ToArray());
            List<List<string>> shows = HostRun.Shows(output);

            // Before any action the last line is the session summary: world, role and rights.
            Assert.Equal("World: Midgard  |  hosting  |  you may change server settings", shows[0].Last());
            // After clicking ON the last line is the switch's tooltip instead of the click's
            // result.
            Assert.Equal("Turn PeldeBex Example on (This world)", shows[1].Last());
        }

        [Fact]
        public void SizeAndScale_FollowTheScreenAndTheScaleSetting()
        {
            List<string> output = new HostRun().Run("start Midgard", "key F6", "show", "screen 1280 720", "show",
                "set " + HostRun.Althing + " Window.Scale 2 local", "show");
            List<string> windows = output.Where(l => l.StartsWith("Window at")).ToList();

            // At 1920 x 1080 the window is 1060 x 700 and centred: (1920-1060)/2 = 430 and
            // (1080-700)/2 = 190. At 1280 x 720 it shrinks by 2/3 (1060 to 706.67, shown as 707),
            // again centred. At scale 2 its left and top sit at 53 and its far edges land exactly
            // on 1280 and 720, since 53+1227 = 1280 and 53+667 = 720.
            Assert.Equal(new[]
            {
                "Window at 430,190, 1060 x 700 on a 1920 x 1080 screen",
                "Window at 287,127, 707 x 467 on a 1280 x 720 screen",
                "Window at 53,53, 1227 x 667 on a 1280 x 720 screen",
            }, windows);
        }

        [Fact]
        public void ControlCalls_AnswerAsTheWindowWould()
        {
            // Each control call prints one answer line, so the expected list can be matched
            // position by position after the first output line.
            List<string> output = new HostRun().Run(
                "canserver", "open", "start Midgard", "canserver", "open", "close", "mods",
                "keys " + HostRun.Lanterns, "get " + HostRun.Lanterns + " Lights.Count", "source " + HostRun.Example + " Rules.DayLength",
                "set " + HostRun.Lanterns + " Lights.Count 7 world", "get " + HostRun.Lanterns + " Lights.Count", "layout",
                "set " + HostRun.Althing + " Window.ShowOtherMods false local", "mods");

            // Before a world, canserver is False and "open" stays closed; in a solo world both
            // change. A world-scope set on Lanterns' local Count is saved to its config file, and
            // the next get reads 7.
            Assert.Equal(new[] { "False", "closed", "In world Midgard (solo).", "True", "open", "closed",
                HostRun.Althing, HostRun.Example, HostRun.Lanterns,
                "Lights.Enabled", "Lights.Count", "Lights.Brightness", "Lights.Mode", "Lights.Colour", "Lights.Greeting", "Keys.ToggleKey",
                "4", "server", "accepted: Saved to com.example.lanterns.cfg", "7" }, output.Skip(1).Take(20));
            // The three lines after them are the layout answer, each of which must parse as an
            // integer.
            Assert.All(output.Skip(21).Take(3), l => Assert.True(int.TryParse(l, out _)));
            // With other mods hidden, the second "mods" lists only the two suite mods, followed by
            // the quit line.
            Assert.Equal(new[] { HostRun.Althing, HostRun.Example, "Quit. Textures left: 0" }, output.Where(l => l.Length > 0).TakeLast(3));
        }

        [Fact]
        public void Shutdown_ClosesTheWindowAndFreesTheTextures()
        {
            // DebugLogging is switched on so that closing the still-open window at shutdown prints
            // a Debug line, and the quit line must report no textures left.
            List<string> output = new HostRun().WithConfig(HostRun.Althing, "[General]\nDebugLogging = true\n")
                .Run("start Midgard", "key F6", "show");

            Assert.Equal(new[] { "[Debug] PeldeBex Althing: Window closed.", "Quit. Textures left: 0" }, output.Where(l => l.Length > 0).TakeLast(2));
        }
    }
}

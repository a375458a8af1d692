/*
 * Tests of code that reads per-process state: the BepInEx plugin list and config path, AppDomain
 * data slots where synced-settings APIs are published under ConfigApiContract.DataKey, and Harmony
 * patches. All three classes join the "Process state" collection, whose parallel runs are
 * disabled, so they run one at a time. Each test that loads a plugin first points Paths.ConfigPath
 * at a fresh temporary folder, then binds entries or publishes a delegate dictionary and reads the
 * result back through ModCatalog, SyncedApi, AlthingControl or PatchGroup.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using PeldeBex.Core;
using UnityEngine;
using Xunit;

namespace PeldeBex.Althing.Tests
{
    /// <summary>The loaded-plugin list, the AppDomain data and Harmony are one per process.</summary>
    [CollectionDefinition("Process state", DisableParallelization = true)]
    public class ProcessState
    {
    }

    /// <summary>
    /// Empty plugin whose attribute supplies the guid, name and version the catalog reports; tests
    /// bind its config entries.
    /// </summary>
    [BepInPlugin("tests.catalog", "Catalog Test", "1.2.3")]
    public sealed class CatalogPlugin : BaseUnityPlugin
    {
    }

    /// <summary>
    /// Its guid receives a published API in the synced Build test, so its entries merge with synced
    /// keys.
    /// </summary>
    [BepInPlugin("tests.synced", "PeldeBex Synced Test", "1.0.0")]
    public sealed class SyncedPlugin : BaseUnityPlugin
    {
    }

    /// <summary>
    /// Gives an enum-typed entry, whose member names become the setting's options.
    /// </summary>
    public enum Mood { Calm, Wild }

    [Collection("Process state")]
    public class ModCatalogTests
    {
        private readonly ConfigFile _config;

        /// <summary>
        /// xUnit builds a new instance per test, so each test gets its own config folder with these
        /// four entries of different kinds: an int range, an enum, a string limited to a list, and
        /// a KeyCode.
        /// </summary>
        public ModCatalogTests()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "althing-tests", Guid.NewGuid().ToString("N"));
            _config = Chainloader.Load(typeof(CatalogPlugin)).Config;
            _config.Bind("Lights", "Count", 4, new ConfigDescription("How many.", new AcceptableValueRange<int>(1, 20)));
            _config.Bind("Lights", "Mood", Mood.Calm, "How they burn.");
            _config.Bind("Lights", "Colour", "Amber", new ConfigDescription("", new AcceptableValueList<string>("Amber", "White")));
            _config.Bind("Keys", "Toggle", KeyCode.L, "");
        }

        private static SettingDescription Find(string guid, string key)
        {
            // Rebuilds the whole catalog on every call, so each lookup reflects the current
            // config.
            return ModCatalog.Build().Single(m => m.Guid == guid).Settings.Single(s => s.FullKey == key);
        }

        [Fact]
        public void Build_DescribesALocalEntryFromItsConfig()
        {
            SettingDescription count = Find("tests.catalog", "Lights.Count");
            SettingDescription mood = Find("tests.catalog", "Lights.Mood");
            SettingDescription colour = Find("tests.catalog", "Lights.Colour");
            SettingDescription toggle = Find("tests.catalog", "Keys.Toggle");

            // The range bounds come back as doubles, and the default value is turned into text.
            Assert.Equal((ValueKind.Int, 1.0, 20.0, "4", "How many."), (count.Kind, count.Min.Value, count.Max.Value, count.DefaultText, count.Description));
            Assert.Equal(ValueKind.Enum, mood.Kind);
            Assert.Equal(new[] { "Calm", "Wild" }, mood.Options);
            Assert.Equal(new[] { "Amber", "White" }, colour.Options);
            Assert.Equal(ValueKind.Enum, colour.Kind);
            Assert.Equal((ValueKind.KeyCode, "L"), (toggle.Kind, toggle.LocalText));
            Assert.Equal("1.2.3", ModCatalog.Build().Single(m => m.Guid == "tests.catalog").Version);
        }

        [Fact]
        public void TrySetLocal_RefusesWhatTheEntryWouldNotTakeAndSavesTheRest()
        {
            Assert.False(ModCatalog.TrySetLocal("tests.catalog", "Lights.Size", "1", out string message));
            Assert.Equal("that mod has no setting named Lights.Size.", message);
            Assert.False(ModCatalog.TrySetLocal("tests.catalog", "Lights.Count", "many", out message));
            // Text that fails to parse as the entry's type is refused with its type name.
            Assert.Equal("'many' is not a valid Int32.", message);
            Assert.False(ModCatalog.TrySetLocal("tests.catalog", "Lights.Count", "30", out message));
            // A parsable value out of range is refused with the range's own description.
            Assert.Equal("'30' is outside what this setting allows (Acceptable value range: From 1 to 20).", message);

            // Lower-case "wild" is accepted and written as the member name Wild.
            Assert.True(ModCatalog.TrySetLocal("tests.catalog", "Lights.Mood", "wild", out message));
            Assert.Equal("Saved to tests.catalog.cfg", message);
            Assert.Contains("Mood = Wild", File.ReadAllText(_config.ConfigFilePath));
        }
    }

    [Collection("Process state")]
    public class SyncedApiTests
    {
        /// <summary>
        /// Static list recording every Request call as key=value@scope; the Apply test clears it
        /// before use.
        /// </summary>
        private static readonly List<string> Requests = new List<string>();

        /// <summary>Publishes an API under a guid of its own; Describe and Values answer per key.</summary>
        internal static string Publish(Dictionary<string, Delegate> api)
        {
            // A fresh guid per call keeps published APIs from colliding across tests.
            string guid = "tests.api." + Guid.NewGuid().ToString("N");
            // Stores the delegate dictionary in AppDomain data under the contract's key for that
            // guid, which is where SyncedApi.Find looks.
            AppDomain.CurrentDomain.SetData(ConfigApiContract.DataKey(guid), api);
            return guid;
        }

        internal static Dictionary<string, Delegate> Api(params string[] keys)
        {
            return new Dictionary<string, Delegate>
            {
                { "ApiVersion", (Func<int>)(() => 1) },
                { "Keys", (Func<string[]>)(() => keys) },
                { "Describe", (Func<string, string[]>)(key => new[] { key.EndsWith("Enabled") ? "Boolean" : "Single", "1", "Synced " + key, "", "0.5", "x" }) },
                { "Values", (Func<string, string[]>)(key => new[] { "1", "2", "3", "3", "world" }) },
                { "Request", (Func<string, string, string, bool>)((key, value, scope) => { Requests.Add(key + "=" + value + "@" + scope); return value != "bad"; }) },
                { "LastResult", (Func<string[]>)(() => new[] { "", "", "", "false", "the mod said no." }) },
            };
        }

        [Fact]
        public void Find_ReadsAMissingOrOtherVersionOfTheApiAsNone()
        {
            var other = Api();
            other["ApiVersion"] = (Func<int>)(() => 2);
            var none = Api();
            none.Remove("ApiVersion");

            // No data, another ApiVersion and a missing ApiVersion all give null.
            Assert.Null(SyncedApi.Find("tests.api.nothing"));
            Assert.Null(SyncedApi.Find(Publish(other)));
            Assert.Null(SyncedApi.Find(Publish(none)));
            Assert.NotNull(SyncedApi.Find(Publish(Api())));
        }

        [Fact]
        public void Calls_ReadAMissingOrThrowingDelegateAsNothingOffered()
        {
            var api = Api();
            api.Remove("Keys");
            api.Remove("Request");
            api["Describe"] = (Func<string, string[]>)(key => throw new InvalidOperationException());
            api["CanChangeServer"] = (Func<bool>)(() => throw new InvalidOperationException());
            api["Active"] = (Func<string>)(() => "yes");
            SyncedApi found = SyncedApi.Find(Publish(api));

            // A missing Keys gives no keys, a throwing delegate gives null or false, a missing
            // Request refuses, and Options is empty when Describe fails; Active is expected true.
            Assert.Empty(found.Keys);
            Assert.Null(found.Describe("General.Enabled"));
            Assert.False(found.CanChangeServer);
            Assert.True(found.Active);
            Assert.False(found.Request("General.Enabled", "true", "world"));
            Assert.Empty(found.Options("General.Enabled"));
        }

        [Fact]
        public void Build_DescribesASyncedSettingFromTheApi()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "althing-tests", Guid.NewGuid().ToString("N"));
            ConfigFile config = Chainloader.Load(typeof(SyncedPlugin)).Config;
            config.Bind("General", "Enabled", true, "");
            config.Bind("Local", "Hints", true, "");
            // Publishing under the plugin's own guid is what makes Build treat those keys as
            // synced.
            AppDomain.CurrentDomain.SetData(ConfigApiContract.DataKey("tests.synced"), Api("General.Enabled", "Rules.Speed"));

            ModDescription mod = ModCatalog.Build().Single(m => m.Guid == "tests.synced");

            // General.Enabled is both bound and published and appears once, as synced; the list is
            // ordered by full key.
            Assert.Equal(new[] { "General.Enabled", "Local.Hints", "Rules.Speed" }, mod.Settings.Select(s => s.FullKey));
            Assert.Equal(new[] { true, false, true }, mod.Settings.Select(s => s.IsSynced));
            SettingDescription speed = mod.Settings[2];
            Assert.Equal((ValueKind.Float, "Synced Rules.Speed", "2", "3", "world"), (speed.Kind, speed.Description, speed.ServerDefaultText, speed.WorldOverrideText, speed.SourceWord));
            // The unparsable maximum leaves Max without a value.
            Assert.Equal((0.5, false), (speed.Min.Value, speed.Max.HasValue));
            // The master switch must be the same object as the first setting.
            Assert.Same(mod.Settings[0], ViewModel.FindMasterSwitch(mod));
        }

        [Fact]
        public void Apply_SendsEachScopeWhereItBelongs()
        {
            Paths.ConfigPath = Path.Combine(Path.GetTempPath(), "althing-tests", Guid.NewGuid().ToString("N"));
            // Count is bound with no range, so 5 and 7 are accepted.
            Chainloader.Load(typeof(CatalogPlugin)).Config.Bind("Lights", "Count", 4, "");
            var local = new SettingDescription { Section = "Lights", Key = "Count" };
            string guid = Publish(Api("Rules.Speed"));
            var synced = new SettingDescription { Section = "Rules", Key = "Speed", IsSynced = true };
            Requests.Clear();

            // A local setting has no world value, so clearworld is refused before any write.
            Assert.False(AlthingControl.Apply("tests.catalog", local, "5", "clearworld"));
            Assert.Equal("Refused: this setting has no world value to clear.", AlthingControl.LastResult);
            // World scope on a local setting still writes the config entry.
            Assert.True(AlthingControl.Apply("tests.catalog", local, "5", "world"));
            Assert.Equal("5", ModCatalog.FindEntry("tests.catalog", "Lights.Count").GetSerializedValue());
            Assert.False(AlthingControl.Apply(guid, synced, "2", "everywhere"));
            Assert.Equal("Refused: the scope must be world, server, local, or clearworld.", AlthingControl.LastResult);
            // The scope is trimmed and lowercased before sending, as the recorded "world" shows.
            Assert.True(AlthingControl.Apply(guid, synced, "2", " World "));
            Assert.True(AlthingControl.Apply(guid, synced, "", "clearworld"));
            // The refusal reason comes from the API's LastResult.
            Assert.False(AlthingControl.Apply(guid, synced, "bad", "server"));
            Assert.Equal("Refused: the mod said no.", AlthingControl.LastResult);
            Assert.Equal(new[] { "Rules.Speed=2@world", "Rules.Speed=@clearworld", "Rules.Speed=bad@server" }, Requests);
            // Marked synced, but no API is published for this guid here, and the refusal is the
            // config entry's Int32 parse message.
            Assert.False(AlthingControl.Apply("tests.catalog", new SettingDescription { Section = "Lights", Key = "Count", IsSynced = true }, "30x", "local"));
            Assert.Equal("Refused: '30x' is not a valid Int32.", AlthingControl.LastResult);
        }
    }

    public class PatchTarget
    {
        /// <summary>
        /// NoInlining keeps the JIT from inlining Answer into callers, so the Harmony postfix is
        /// seen.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static int Answer() => 1;
    }

    [HarmonyPatch(typeof(PatchTarget), nameof(PatchTarget.Answer))]
    internal static class GoodPatch
    {
        /// <summary>
        /// Changes the returned 1 into 2, showing the patch took effect.
        /// </summary>
        private static void Postfix(ref int __result) => __result = 2;
    }

    /// <summary>
    /// Targets a method that does not exist, so patching this class fails.
    /// </summary>
    [HarmonyPatch(typeof(PatchTarget), "NoSuchMethod")]
    internal static class BadPatch
    {
        private static void Postfix()
        {
        }
    }

    [Collection("Process state")]
    public class PatchGroupTests
    {
        [Fact]
        public void Apply_WithOneBadClassLeavesNothingPatched()
        {
            var mod = new ModInfo("tests.patches", "Patch Test", "1.0.0");

            // One failing class fails the group, and GoodPatch is not left in place, so Answer
            // still returns 1.
            PatchGroup bad = PatchGroup.Apply(mod, "bad group", new[] { typeof(GoodPatch), typeof(BadPatch) });
            Assert.False(bad.Applied);
            Assert.Equal(1, PatchTarget.Answer());

            PatchGroup good = PatchGroup.Apply(mod, "good group", new[] { typeof(GoodPatch) });
            Assert.True(good.Applied);
            Assert.Equal(2, PatchTarget.Answer());
            // Unpatching by the group's Harmony id restores Answer for later tests.
            new Harmony(mod.HarmonyId("good group")).UnpatchAll(mod.HarmonyId("good group"));
        }
    }
}

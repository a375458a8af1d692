using System;
using System.Collections.Generic;

namespace PeldeBex.Althing
{
    /// <summary>One setting, described once per mod.</summary>
    internal sealed class SettingDescription
    {
        /// <summary>True when the owning mod offers the setting through its AppDomain API.</summary>
        public bool IsSynced;
        /// <summary>
        /// Either bound may be null when the source gives none or it does not parse.
        /// </summary>
        public double? Min;
        public double? Max;
        /// <summary>Null when there is no override for it.</summary>
        public string WorldOverrideText;

        /// <summary>
        /// Needs both bounds and a non-empty span. Equal bounds, e.g. 5 to 5, or a single bound,
        /// give no range.
        /// </summary>
        public bool HasRange => Min.HasValue && Max.HasValue && Max.Value > Min.Value;
        public bool HasWorldOverride => WorldOverrideText != null;

        public string Section = "";
        public string Key = "";
        public string Description = "";
        public string TypeName = "";
        public string DefaultText = "";
        public ValueKind Kind = ValueKind.Text;
        public string[] Options = Array.Empty<string>();

        /// <summary>This machine's value.</summary>
        public string LocalText = "";
        /// <summary>
        /// Filled only for synced settings. Local ones keep the empty default.
        /// </summary>
        public string ServerDefaultText = "";
        /// <summary>The value that applies right now.</summary>
        public string EffectiveText = "";
        /// <summary>The word the API reports for the effective value's source; "local" otherwise.</summary>
        public string SourceWord = "local";

        public string FullKey => Section + "." + Key;
    }

    /// <summary>One mod and everything it offers.</summary>
    internal sealed class ModDescription
    {
        /// <summary>
        /// GUIDs starting with this prefix are the suite's own mods. ShowOtherMods decides whether
        /// any others are listed.
        /// </summary>
        public const string SuitePrefix = "com.garletor.peldebex.";

        public bool IsSuite => Guid != null && Guid.StartsWith(SuitePrefix, StringComparison.Ordinal);

        public string Guid = "";
        public string Name = "";
        public string Version = "";
        public bool Active = true;
        /// <summary>
        /// Set from the API only; a mod without an API keeps true.
        /// </summary>
        public bool CanChangeServer = true;
        /// <summary>True when the mod publishes its API, so settings come from it rather than only from
        /// its local file.</summary>
        public bool HasSyncedApi;
        public List<SettingDescription> Settings = new List<SettingDescription>();
    }

    /// <summary>The session shown in the window.</summary>
    internal sealed class SessionDescription
    {
        public const string RoleNone = "none";
        public const string RoleSolo = "solo";
        public const string RoleHost = "host";
        public const string RoleDedicated = "dedicated";
        public const string RoleClient = "client";

        public string Role = RoleNone;
        public string WorldName = "";
        public bool CanChangeServer;
        /// <summary>
        /// A session counts as in a world whenever it has a non-empty world name, whatever its
        /// role.
        /// </summary>
        public bool InWorld => !string.IsNullOrEmpty(WorldName);
    }
}

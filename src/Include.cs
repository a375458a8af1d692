/*
 * Declares the constants and enums shared across the suite: the plugin's identity strings, the
 * scopes a synced setting is shown in, the kinds a setting value is sorted into, and the names and
 * array positions grouped under ConfigApiNames and DescribeIndex.
 */
using System;

namespace PeldeBex.Althing
{
    internal static class BuildInfo
    {
        public const string Guid = "com.garletor.peldebex.althing";
        public const string Name = "PeldeBex Althing";
        public const string Version = "1.0.0";
    }

    /// <summary>
    /// World shows a synced setting's effective value for the loaded world; Server shows the server
    /// default, falling back to the local config value.
    /// </summary>
    internal enum Scope
    {
        World,
        Server,
    }

    internal enum ValueKind
    {
        Bool,
        Int,
        Float,
        Enum,
        String,
        KeyCode,
        Text,
        /// <summary>
        /// ValueRules.Classify returns ReadOnly for a value that cannot be written back with its
        /// own type, and ViewModel marks such rows as not editable.
        /// </summary>
        ReadOnly,
    }
}

namespace PeldeBex.Core
{
    internal static class ConfigApiNames
    {
        public const string ApiVersion = "ApiVersion";
        public const string Guid = "Guid";
        public const string Name = "Name";
        public const string ModVersion = "ModVersion";
        public const string Active = "Active";
        public const string Keys = "Keys";
        public const string Describe = "Describe";
        public const string Options = "Options";
        public const string Values = "Values";
        public const string Connected = "Connected";
        public const string Role = "Role";
        public const string World = "World";
        public const string CanChangeServer = "CanChangeServer";
        public const string Request = "Request";
        public const string LastResult = "LastResult";
        public const string OnResult = "OnResult";
        public const string OnChanged = "OnChanged";
        public const string ChangeCounter = "ChangeCounter";
    }

    internal static class DescribeIndex
    {
        public const int TypeName = 0;
        public const int Default = 1;
        public const int Description = 2;
        public const int Acceptable = 3;
        public const int Min = 4;
        public const int Max = 5;
        /// <summary>
        /// Length is one past the last slot, Max at 5, so it counts the slots.
        /// </summary>
        public const int Length = 6;
    }
}

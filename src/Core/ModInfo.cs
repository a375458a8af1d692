namespace PeldeBex.Core
{
    /// <summary>A mod's id, name and version, as its BepInPlugin attribute gives them.</summary>
    internal sealed class ModInfo
    {
        public ModInfo(string guid, string name, string version)
        {
            Guid = guid;
            Name = name;
            Version = version;
        }

        public string Guid { get; }
        public string Name { get; }
        public string Version { get; }

        /// <summary>
        /// One Harmony id per mod and patch group, so a group can be removed without touching the
        /// mod's other groups.
        /// </summary>
        public string HarmonyId(string groupName)
        {
            return Guid + "/" + groupName;
        }
    }
}

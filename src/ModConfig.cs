/*
 * Binds Althing's own five settings in its BepInEx ConfigFile, under the General, Keys and Window
 * sections. Each field holds the ConfigEntry whose Value the rest of the plugin reads.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace PeldeBex.Althing
{
    /// <summary>Althing's own settings.</summary>
    internal sealed class ModConfig
    {
        /// <summary>
        /// These bounds go into the AcceptableValueRange for Scale, which limits the value BepInEx
        /// keeps and supplies the Min and Max the catalog shows.
        /// </summary>
        public const float MinScale = 0.6f;
        public const float MaxScale = 2f;

        public ConfigEntry<bool> Enabled;
        public ConfigEntry<bool> DebugLogging;
        public ConfigEntry<KeyCode> OpenKey;
        public ConfigEntry<float> Scale;
        public ConfigEntry<bool> ShowOtherMods;

        public ModConfig(ConfigFile file)
        {
            // Bind takes the value already stored in the file and falls back to the default given
            // here.
            Enabled = file.Bind("General", "Enabled", true,
                "Master switch. When false the mod applies no patches, adds no console command, and shows no window. Needs a restart.");
            DebugLogging = file.Bind("General", "DebugLogging", false,
                "Write detailed lines to the BepInEx log.");

            OpenKey = file.Bind("Keys", "OpenKey", KeyCode.F6,
                "Opens and closes the Althing window while you are in a world. Escape also closes it. The console command althing does the same.");

            Scale = file.Bind("Window", "Scale", 1f,
                new ConfigDescription("Window size on top of the automatic scaling by screen height. 0.6 to 2.",
                    new AcceptableValueRange<float>(MinScale, MaxScale)));
            ShowOtherMods = file.Bind("Window", "ShowOtherMods", true,
                "List other BepInEx mods too, and let you edit their settings. Off shows only PeldeBex mods.");
        }
    }
}

/*
 * Holds the patch-group names and the console command word, and All yields the Harmony id that
 * ModInfo.HarmonyId gives for each group.
 */
using System.Collections.Generic;
using PeldeBex.Core;

namespace PeldeBex.Althing
{
    /// <summary>Harmony instance ids and patch-group names.</summary>
    internal static class Names
    {
        public const string WindowGroup = "the settings window";
        public const string CommandGroup = "the althing command";

        public const string ConsoleCommand = "althing";

        public static IEnumerable<string> All(ModInfo mod)
        {
            yield return mod.HarmonyId(WindowGroup);
            yield return mod.HarmonyId(CommandGroup);
        }
    }
}

using System;
using HarmonyLib;

namespace PeldeBex.Core
{
    /// <summary>
    /// Patch classes that only make sense together. A group is all or nothing: when one class
    /// fails, what the group had already patched is removed again.
    /// </summary>
    internal sealed class PatchGroup
    {
        private PatchGroup(bool applied)
        {
            Applied = applied;
        }

        /// <summary>True when every patch class in the group was applied.</summary>
        public bool Applied { get; }

        public static PatchGroup Apply(ModInfo mod, string name, Type[] patchTypes)
        {
            var harmony = new Harmony(mod.HarmonyId(name));
            foreach (Type type in patchTypes)
            {
                try
                {
                    harmony.CreateClassProcessor(type).Patch();
                }
                catch (Exception e)
                {
                    Log.Error($"Could not apply {name}: {type.Name} failed ({(e.InnerException ?? e).Message}). Nothing of {name} stays applied.");
                    harmony.UnpatchAll(harmony.Id);
                    return new PatchGroup(false);
                }
            }

            Log.Debug($"Applied {name}.");
            return new PatchGroup(true);
        }
    }
}

/*
 * Serves as Althing's BepInEx entry point. Awake sets up the mod info, the config and logging.
 * Start decides whether the window runs: when the mod is disabled, the process is headless, or the
 * input patches fail, _active stays false. Update, OnGUI and OnDestroy forward to AlthingControl
 * only while _active is true. A failed command patch is only logged.
 */
using BepInEx;
using UnityEngine.Rendering;
using PeldeBex.Core;
using PeldeBex.Althing.Patches;

namespace PeldeBex.Althing
{
    /// <summary>
    /// One window lists the loaded mods, each behind its own button with its settings inside the
    /// panel. Open it with the configured key (F6 by default) or the console command althing; Escape
    /// closes it.
    /// </summary>
    [BepInPlugin("com.garletor.peldebex.althing", "PeldeBex Althing", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        internal static ModInfo Mod;
        internal static ModConfig Cfg;
        internal static PatchGroup Window;
        internal static PatchGroup Command;

        private bool _active;

        private void Awake()
        {
            Mod = new ModInfo("com.garletor.peldebex.althing", "PeldeBex Althing", "1.0.0");
            Cfg = new ModConfig(Config);

            // The debug flag is passed as a lambda, so each log call reads the current value.
            Log.Init(Logger, () => Cfg.DebugLogging.Value);
        }

        private void Start()
        {
            if (!Cfg.Enabled.Value) { Log.Info("Disabled in config. No patches, no command, no window."); return; }

            // Batch mode or a null graphics device means nothing is drawn, so there is no window
            // to show.
            if (UnityEngine.Application.isBatchMode || UnityEngine.SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                Log.Info("Headless server. Nothing to do.");
                return;
            }

            // The group names passed here match the constants in Names.
            Window = PatchGroup.Apply(Mod, "the settings window", AlthingPatches.WindowGroup);
            if (!Window.Applied)
            {
                Log.Error("The input patches could not be applied, so the window would let the game act on your keys. Althing stays off.");
                return;
            }

            Command = PatchGroup.Apply(Mod, "the althing command", AlthingPatches.CommandGroup);
            if (!Command.Applied)
                Log.Error($"The althing console command could not be added. The window still opens with {Cfg.OpenKey.Value}.");

            // AlthingControl starts only after the input patches are in place.
            AlthingControl.Init();
            _active = true;
            Log.Info($"{Mod.Name} {Mod.Version} loaded. Open it with {Cfg.OpenKey.Value} in a world.");
        }

        private void Update()
        {
            if (_active) AlthingControl.Update(UnityEngine.Time.unscaledTime);
        }

        private void OnGUI()
        {
            if (_active) AlthingControl.OnGui();
        }

        private void OnDestroy()
        {
            if (_active) AlthingControl.Shutdown();
        }
    }
}

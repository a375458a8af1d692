// A sample mod from outside the PeldeBex suite, standing in for the other mods a player has
// installed: a plain BepInEx plugin with one setting of each kind the window edits.
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace SampleMods
{
    public enum LightMode
    {
        Steady,
        Flicker,
        Pulse,
    }

    [BepInPlugin("com.example.lanterns", "Lanterns", "2.1.0")]
    public sealed class Lanterns : BaseUnityPlugin
    {
        private void Awake()
        {
            Config.Bind("Lights", "Enabled", true, "Hangs lanterns by the doors.");
            Config.Bind("Lights", "Count", 4, new ConfigDescription("Lanterns a house gets.", new AcceptableValueRange<int>(1, 20)));
            Config.Bind("Lights", "Brightness", 0.8f, "How bright a lantern burns.");
            Config.Bind("Lights", "Mode", LightMode.Steady, "How the flame moves.");
            Config.Bind("Lights", "Colour", "Amber", new ConfigDescription("The flame's colour.", new AcceptableValueList<string>("Amber", "White", "Blue")));
            Config.Bind("Lights", "Greeting", "Welcome home", "Written on the door sign.");
            Config.Bind("Keys", "ToggleKey", KeyCode.L, "Lights and puts out the nearest lantern.");
        }
    }
}

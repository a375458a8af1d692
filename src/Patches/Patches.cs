/*
 * Hooks game methods with Harmony so that, while AlthingControl.Blocking is set, ZInput reports no
 * keys, buttons, wheel or mouse movement and the player and its controller refuse input. ZInput
 * queries still pass through while AlthingInput.Bypass is nonzero, but the player input postfixes
 * do not consult it. A separate patch registers the console command after the terminal
 * initialises. The two type arrays let the patches be applied as separate groups.
 */
using HarmonyLib;

namespace PeldeBex.Althing.Patches
{
    // The patches come in two groups applied by type. The window group keeps the game from
    // acting on keys and mouse while the window blocks input; the command group registers the
    // console command once the terminal is set up.
    internal static class AlthingPatches
    {
        public static System.Type[] WindowGroup
        {
            get
            {
                // A new array is built on every read, so a caller that changes it does not affect
                // the next one.
                return new System.Type[]
                {
                    typeof(PlayerTakeInputPatch), typeof(ControllerTakeInputPatch), typeof(MouseCapturePatch),
                    typeof(KeyPatch), typeof(KeyDownPatch), typeof(KeyUpPatch),
                    typeof(ButtonPatch), typeof(ButtonDownPatch), typeof(ButtonUpPatch),
                    typeof(ScrollPatch), typeof(MouseDeltaPatch),
                };
            }
        }

        public static System.Type[] CommandGroup
        {
            get
            {
                return new System.Type[] { typeof(CommandPatch) };
            }
        }

        // Input queries are silenced while blocking, unless a bypass is open.
        private static bool Blocked
        {
            // Bypass is compared to zero rather than used as a flag, so any nonzero count opens
            // the bypass.
            get { return AlthingControl.Blocking && AlthingInput.Bypass == 0; }
        }

        // The player and its controller take no input while the window blocks it.
        [HarmonyPatch(typeof(Player), "TakeInput")]
        private static class PlayerTakeInputPatch
        {
            /// <summary>
            /// Runs after the original and overwrites its answer, so the original still executes;
            /// only Blocking is checked, so an open bypass leaves player input off.
            /// </summary>
            private static void Postfix(ref bool __result)
            {
                if (AlthingControl.Blocking) __result = false;
            }
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput")]
        private static class ControllerTakeInputPatch
        {
            private static void Postfix(ref bool __result)
            {
                if (AlthingControl.Blocking) __result = false;
            }
        }

        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class MouseCapturePatch
        {
            /// <summary>
            /// Returning false skips the game's own capture update entirely; in its place the
            /// cursor is unlocked and shown on each call while blocking.
            /// </summary>
            private static bool Prefix()
            {
                if (!AlthingControl.Blocking) return true;
                ZCursor.LockState = UnityEngine.CursorLockMode.None;
                ZCursor.Show();
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetKey")]
        private static class KeyPatch
        {
            /// <summary>
            /// A prefix that returns false skips the original method, so the __result set here is
            /// what the caller gets; every ZInput query below repeats this with its own neutral
            /// value.
            /// </summary>
            private static bool Prefix(ref bool __result)
            {
                if (!Blocked) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetKeyDown")]
        private static class KeyDownPatch
        {
            private static bool Prefix(ref bool __result)
            {
                if (!Blocked) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetKeyUp")]
        private static class KeyUpPatch
        {
            private static bool Prefix(ref bool __result)
            {
                if (!Blocked) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetButton")]
        private static class ButtonPatch
        {
            private static bool Prefix(ref bool __result)
            {
                if (!Blocked) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetButtonDown")]
        private static class ButtonDownPatch
        {
            private static bool Prefix(ref bool __result)
            {
                if (!Blocked) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetButtonUp")]
        private static class ButtonUpPatch
        {
            private static bool Prefix(ref bool __result)
            {
                if (!Blocked) return true;
                __result = false;
                return false;
            }
        }

        // The mouse wheel and mouse movement.
        [HarmonyPatch(typeof(ZInput), "GetMouseScrollWheel")]
        private static class ScrollPatch
        {
            private static bool Prefix(ref float __result)
            {
                if (!Blocked) return true;
                __result = 0f;
                return false;
            }
        }

        [HarmonyPatch(typeof(ZInput), "GetMouseDelta")]
        private static class MouseDeltaPatch
        {
            /// <summary>
            /// Vector2.zero makes whatever reads the delta see the mouse as still.
            /// </summary>
            private static bool Prefix(ref UnityEngine.Vector2 __result)
            {
                if (!Blocked) return true;
                __result = UnityEngine.Vector2.zero;
                return false;
            }
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class CommandPatch
        {
            /// <summary>
            /// Runs after every InitTerminal call, so RegisterCommand is reached each time the
            /// terminal is set up.
            /// </summary>
            private static void Postfix()
            {
                AlthingControl.RegisterCommand();
            }
        }
    }
}

namespace System.Runtime.CompilerServices
{
    /// <summary>
    /// The attribute carries only its argument in assembly metadata; the constructor keeps nothing,
    /// and AllowMultiple lets one assembly name several targets.
    /// </summary>
    [System.AttributeUsage(System.AttributeTargets.Assembly, AllowMultiple = true)]
    internal sealed class IgnoresAccessChecksToAttribute : System.Attribute
    {
        public IgnoresAccessChecksToAttribute(string assemblyName) { }
    }
}
